using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Models
{
    [Table("CompanyDocumentRule")]
    public class CompanyDocumentRule : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
        public int CompanyDocumentId { get; set; }
        [ForeignKey("CompanyDocumentId"), InverseProperty("CompanyDocumentRules")] public virtual CompanyDocument CompanyDocument { get; set; }
        [InverseProperty("CompanyDocumentRule")] public virtual ICollection<CompanyDocumentRuleService> CompanyDocumentRuleServices { get; set; } = new HashSet<CompanyDocumentRuleService>();
        [InverseProperty("CompanyDocumentRule")] public virtual ICollection<CompanyDocumentRuleTaskType> CompanyDocumentRuleTaskTypes { get; set; } = new HashSet<CompanyDocumentRuleTaskType>();

        /// <summary>Services of the rule with their child services; a rule without services covers the company's services.</summary>
        public IEnumerable<int> GetCurrentServiceAndRelationsIds(AlraNixDataContext dc)
        {
            var ids = CompanyDocumentRuleServices.Select(s => s.ServiceId).ToList();
            if (ids.Count == 0)
            {
                var companyId = CompanyDocument?.CompanyId ?? dc.CompanyDocuments.Where(d => d.Id == CompanyDocumentId).Select(d => d.CompanyId).FirstOrDefault();
                ids = dc.ServiceCompanies.Where(sc => sc.CompanyId == companyId).Select(sc => sc.ServiceId).ToList();
            }
            var paths = dc.Services.Where(s => ids.Contains(s.Id)).Select(s => s.Path).ToList();
            return dc.Services.Where(s => ids.Contains(s.Id) || paths.Any(p => s.Path.StartsWith(p))).Select(s => s.Id).ToList();
        }

        /// <summary>Tasks of the company (and its departments) on the services in the current period; taskTypeId 0: any type, null: tasks without a type.</summary>
        public static int GetTasksCount(AlraNixDataContext dc, IEnumerable<int> serviceIds, int? taskTypeId, int periodTypeId, int companyId)
        {
            var ids = serviceIds.ToList();
            var path = dc.Companies.Where(c => c.Id == companyId).Select(c => c.Path).FirstOrDefault() ?? companyId + "|";
            var query = dc.Tasks.Where(t => ids.Contains(t.ServiceId) && t.Creator.Company.Path.StartsWith(path));
            if (taskTypeId == null) query = query.Where(t => t.TypeId == null);
            else if (taskTypeId != 0) query = query.Where(t => t.TypeId == taskTypeId);
            var now = DateTime.Now;
            DateTime? from = periodTypeId == (int)RulePeriodType.MonthNumber ? new DateTime(now.Year, now.Month, 1)
                : periodTypeId == (int)RulePeriodType.QuarterlyNumber ? new DateTime(now.Year, (now.Month - 1) / 3 * 3 + 1, 1) : null;
            if (from.HasValue) query = query.Where(t => t.Created >= from.Value);
            return query.Count();
        }

        public void SetServices(bool isAllService, int[] serviceIds)
        {
            var ids = isAllService || serviceIds == null ? new int[0] : serviceIds;
            foreach (var s in CompanyDocumentRuleServices.Where(s => !ids.Contains(s.ServiceId)).ToList()) CompanyDocumentRuleServices.Remove(s);
            foreach (var id in ids.Where(id => CompanyDocumentRuleServices.All(s => s.ServiceId != id))) CompanyDocumentRuleServices.Add(new CompanyDocumentRuleService { ServiceId = id });
        }

        /// <summary>Replaces the task type lines: one line for all types, or one per detail (TaskTypeId 0: tasks without a type).</summary>
        public void SetRules(bool isAllTaskType, CompanyDocumentRuleDetails allTaskTypeDetails, List<CompanyDocumentRuleDetails> details)
        {
            CompanyDocumentRuleTaskTypes.Clear();
            var lines = isAllTaskType ? new List<CompanyDocumentRuleDetails> { allTaskTypeDetails ?? new CompanyDocumentRuleDetails() } : details ?? new List<CompanyDocumentRuleDetails>();
            foreach (var d in lines)
            {
                CompanyDocumentRuleTaskTypes.Add(new CompanyDocumentRuleTaskType
                {
                    TaskTypeId = isAllTaskType || d.TaskTypeId == 0 ? null : d.TaskTypeId,
                    IsNoneTaskType = !isAllTaskType && d.TaskTypeId == 0,
                    Count = d.IsUnlimited ? null : d.Count,
                    PeriodTypeId = d.PeriodTypeId
                });
            }
        }

        /// <summary>A service may be in one rule per company; a rule for all services may be the only one.</summary>
        public void CheckServiceUnique(AlraNixDataContext dc, string error)
        {
            var companyId = dc.CompanyDocuments.Where(d => d.Id == CompanyDocumentId).Select(d => d.CompanyId).FirstOrDefault();
            var others = dc.CompanyDocumentRules.Where(r => r.Id != Id && r.CompanyDocument.CompanyId == companyId)
            .Select(r => r.CompanyDocumentRuleServices.Select(s => s.ServiceId).ToList()).ToList();
            var mine = CompanyDocumentRuleServices.Select(s => s.ServiceId).ToList();
            if (others.Any(o => mine.Count == 0 || o.Count == 0 || o.Intersect(mine).Any())) throw new Exception(error);
        }

        public void CheckTaskTypeUnique(string error)
        {
            if (CompanyDocumentRuleTaskTypes.GroupBy(t => new { t.TaskTypeId, t.IsNoneTaskType }).Any(g => g.Count() > 1)) throw new Exception(error);
        }

        public void CheckCount(IEnumerable<CompanyDocumentRuleTaskType> lines, string error)
        {
            if (lines.Any(l => l.Count <= 0)) throw new Exception(error);
        }
    }
}
