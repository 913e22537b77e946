using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Specifications;

namespace AlraNix.Domain.Models
{
    [Table("Service")]
    public class Service : LocalizedEntityBase, INamedEntity
    {
        [Key] public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)] public int RootId { get; set; }
        public int Level { get; set; }
        public int? OrderNumber { get; set; }
        public string FullName { get; set; }
        public string BreadCrumbs { get; set; }
        public string Code { get; set; }
        public bool IsArchive { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsExternal { get; set; }
        public bool IsPublic { get; set; }
        public string ExternalUrl { get; set; }
        public string EmailFrom { get; set; }
        public int? SmtpId { get; set; }
        public int? ScheduleId { get; set; }
        public int? DefaultPriorityId { get; set; }
        public int? DeadlineChangeLimit { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }
        /// <summary>Set by the service form when the parent was changed.</summary>
        [NotMapped] public bool ParentServiceChanged { get; set; }
        [NotMapped] public bool HasChildren => Services.Any();
        [NotMapped] public string FullNameWithEscape => WebUtility.HtmlEncode(FullName);

        [ForeignKey("ParentId"), InverseProperty("Services")] public virtual Service Parent { get; set; }
        [InverseProperty("Parent")] public virtual ICollection<Service> Services { get; set; } = new HashSet<Service>();
        [ForeignKey("SmtpId")] public virtual Smtp Smtp { get; set; }
        [ForeignKey("ScheduleId")] public virtual Schedule Schedule { get; set; }
        [ForeignKey("DefaultPriorityId")] public virtual Priority Priority { get; set; }
        [InverseProperty("Service")] public virtual ICollection<ServiceUser> ServiceUsers { get; set; } = new HashSet<ServiceUser>();
        [InverseProperty("Service")] public virtual ICollection<ServiceCompany> ServiceCompanies { get; set; } = new HashSet<ServiceCompany>();
        [InverseProperty("Service")] public virtual ICollection<ServiceCategory> ServiceCategories { get; set; } = new HashSet<ServiceCategory>();
        [InverseProperty("Service")] public virtual ICollection<ServiceAsset> ServiceAssets { get; set; } = new HashSet<ServiceAsset>();
        [InverseProperty("Service")] public virtual ICollection<ServiceOwner> ServiceOwners { get; set; } = new HashSet<ServiceOwner>();
        [InverseProperty("Service")] public virtual ICollection<ServiceElected> ServiceElecteds { get; set; } = new HashSet<ServiceElected>();
        [InverseProperty("Service")] public virtual ICollection<ServiceTaskType> ServiceTaskTypes { get; set; } = new HashSet<ServiceTaskType>();
        [InverseProperty("Service")] public virtual ICollection<ServiceExecutorGroup> ServiceExecutorGroups { get; set; } = new HashSet<ServiceExecutorGroup>();
        [InverseProperty("Service")] public virtual ICollection<ServiceExecutorRule> ServiceExecutorRules { get; set; } = new HashSet<ServiceExecutorRule>();
        [InverseProperty("Service")] public virtual ICollection<ServiceStatusRule> ServiceStatusRules { get; set; } = new HashSet<ServiceStatusRule>();
        [InverseProperty("Service")] public virtual ICollection<ServiceEscalationRule> ServiceEscalationRules { get; set; } = new HashSet<ServiceEscalationRule>();
        [InverseProperty("Service")] public virtual ICollection<ServiceLevelRuleService> ServiceLevelRuleServices { get; set; } = new HashSet<ServiceLevelRuleService>();
        [InverseProperty("Service")] public virtual ICollection<WorkflowRuleService> WorkflowRuleServices { get; set; } = new HashSet<WorkflowRuleService>();
        [InverseProperty("Service")] public virtual ICollection<ExportTemplateTask> ExportTemplateTasks { get; set; } = new HashSet<ExportTemplateTask>();
        [InverseProperty("Service")] public virtual ICollection<KBFolderPermission> KBFolderPermissions { get; set; } = new HashSet<KBFolderPermission>();
        [InverseProperty("Service")] public virtual ICollection<NotificationRule> NotificationRules { get; set; } = new HashSet<NotificationRule>();

        /// <summary>Level, FullName and BreadCrumbs follow the parent; Path is kept by the database.</summary>
        public override void OnSaving(ChangeAction action, AlraNixDataContext dc)
        {
            if (action == ChangeAction.Delete) return;
            var parent = Parent ?? (ParentId.HasValue ? dc.Services.Find(ParentId.Value) : null);
            var name = NameXml != null ? NameXml.GetCurrentLanguageText() : Name;
            Level = parent == null ? 0 : parent.Level + 1;
            FullName = parent == null ? name : parent.FullName + " / " + name;
            BreadCrumbs = parent == null ? string.Empty : parent.FullName;
        }

        public string GetFullNameForTaskList() => FullName;

        /// <summary>True when the rule setting (WorkflowDefinitionRule, ServiceLevelDefinitionRule) names the service alone.</summary>
        public static bool IsServiceSettingOnly(Settings setting)
        {
            var parts = (setting?.Value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length == 1 && parts[0] == "Service";
        }

        /// <summary>Workflows whose rules name this service.</summary>
        public List<Workflow> GetListWorkflow(AlraNixDataContext dc) => WorkflowRule.GetWorkflowRules(dc, Id).Where(r => r.Workflow != null).Select(r => r.Workflow).Distinct().ToList();

        /// <summary>The first of the service's workflows.</summary>
        public Workflow GetWorkflow(AlraNixDataContext dc) => GetListWorkflow(dc).FirstOrDefault();

        public string GetWorkflowNames(AlraNixDataContext dc) => string.Join(", ", GetListWorkflow(dc).Select(w => w.Name));

        public IEnumerable<WorkflowRole> GetWorkflowRoles(IEnumerable<Workflow> workflows) => workflows.Where(w => w != null).SelectMany(w => w.WorkflowRoles).ToList();

        public IEnumerable<WorkflowRole> GetWorkflowRoles(AlraNixDataContext dc)
        {
            var ids = GetListWorkflow(dc).Select(w => w.Id).ToList();
            return dc.WorkflowRoles.Where(r => ids.Contains(r.WorkflowId)).ToList();
        }

        public IEnumerable<Status> GetListStatuses(AlraNixDataContext dc) => GetListStatuses(dc, GetListWorkflow(dc));

        /// <summary>Statuses used by the given workflows.</summary>
        public IEnumerable<Status> GetListStatuses(AlraNixDataContext dc, IEnumerable<Workflow> workflows)
        {
            var ids = workflows.Where(w => w != null).Select(w => w.Id).ToList();
            return dc.Status.Where(s => dc.WorkflowStatus.Any(ws => ids.Contains(ws.WorkflowId) && ws.StatusId == s.Id)).OrderBy(s => s.SortOrder).ToList();
        }

        /// <summary>Service levels whose rules name this service.</summary>
        public IEnumerable<ServiceLevel> GetListServiceLevel(AlraNixDataContext dc) =>
            ServiceLevelRule.GetServiceLevelRulesWithSetting(dc, Id, "Service").Where(r => r.ServiceLevel != null).Select(r => r.ServiceLevel).Distinct();

        /// <summary>Task types of the service that the user may create (ServiceTaskTypeSpecifications).</summary>
        public static IEnumerable<TaskType> GetTaskTypesByUserId(int userId, int serviceId, AlraNixDataContext dc) =>
            dc.ServiceTaskTypes.Where(ServiceTaskTypeSpecifications.ServiceTaskTypesByUser(dc, userId, serviceId).Predicate).Select(stt => stt.TaskType).ToList();

        /// <summary>Active categories of the service.</summary>
        public IEnumerable<Category> GetCategories(AlraNixDataContext dc) => dc.ServiceCategories.Where(sc => sc.ServiceId == Id && !sc.IsArchive).Select(sc => sc.Category).ToList();

        /// <summary>The user's role on this service.</summary>
        public Role GetUserRole(AlraNixDataContext dc, int userId) => dc.ServiceUserSimplyViews.Where(s => s.ServiceId == Id && s.UserId == userId).Select(s => s.Role).FirstOrDefault();

        /// <summary>Parent services from the root down to the direct parent.</summary>
        public List<Service> GenerateParentsList(AlraNixDataContext dc)
        {
            var ids = (Path ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Where(i => i != Id).ToList();
            var parents = dc.Services.Where(s => ids.Contains(s.Id)).ToList();
            return ids.Select(i => parents.FirstOrDefault(p => p.Id == i)).Where(p => p != null).ToList();
        }

        /// <summary>When workflows are set per service alone, binds the service to the workflow through its own rule.</summary>
        public void AddWorkflowRule(AlraNixDataContext dc, int workflowId)
        {
            if (workflowId == 0 || !IsServiceSettingOnly(dc.Settings.SingleOrDefault(m => m.Key == WorkflowRule.SettingKey))) return;
            foreach (var link in WorkflowRuleServices.Where(l => l.WorkflowRule.WorkflowId != workflowId).ToList())
            {
                if (link.WorkflowRule.WorkflowRuleServices.Count == 1) dc.WorkflowRules.Remove(link.WorkflowRule);
                WorkflowRuleServices.Remove(link);
                dc.WorkflowRuleServices.Remove(link);
            }
            if (WorkflowRuleServices.Count == 0)
                WorkflowRuleServices.Add(new WorkflowRuleService { WorkflowRule = new WorkflowRule { WorkflowId = workflowId, Weight = WorkflowRule.GetDefault().Weight } });
        }

        /// <summary>When service levels are set per service alone, binds the service to the level (0: none) through its own rule.</summary>
        public void AddServiceLevelRule(AlraNixDataContext dc, int serviceLevelId)
        {
            if (!IsServiceSettingOnly(dc.Settings.SingleOrDefault(m => m.Key == ServiceLevelRule.SettingKey))) return;
            int? levelId = serviceLevelId == 0 ? null : serviceLevelId;
            foreach (var link in ServiceLevelRuleServices.Where(l => l.ServiceLevelRule.ServiceLevelId != levelId).ToList())
            {
                if (link.ServiceLevelRule.ServiceLevelRuleServices.Count == 1) dc.ServiceLevelRules.Remove(link.ServiceLevelRule);
                ServiceLevelRuleServices.Remove(link);
                dc.ServiceLevelRuleServices.Remove(link);
            }
            if (ServiceLevelRuleServices.Count == 0)
                ServiceLevelRuleServices.Add(new ServiceLevelRuleService { ServiceLevelRule = new ServiceLevelRule { ServiceLevelId = levelId, Weight = ServiceLevelRule.GetDefault().Weight } });
        }

        /// <summary>Removes the rows that point at the service, before it is deleted.</summary>
        public void DeleteRelations(AlraNixDataContext dc)
        {
            dc.ServiceCategories.RemoveRange(dc.ServiceCategories.Where(x => x.ServiceId == Id));
            dc.ServiceAssets.RemoveRange(dc.ServiceAssets.Where(x => x.ServiceId == Id));
            dc.ServiceOwners.RemoveRange(dc.ServiceOwners.Where(x => x.ServiceId == Id));
            dc.ServiceElecteds.RemoveRange(dc.ServiceElecteds.Where(x => x.ServiceId == Id));
            dc.ServiceExecutorRules.RemoveRange(dc.ServiceExecutorRules.Where(x => x.ServiceId == Id));
            dc.ServiceTaskTypeWorkflowRoles.RemoveRange(dc.ServiceTaskTypeWorkflowRoles.Where(x => x.ServiceTaskType.ServiceId == Id));
            dc.ServiceTaskTypes.RemoveRange(dc.ServiceTaskTypes.Where(x => x.ServiceId == Id));
            dc.ServiceStatusRuleExecutors.RemoveRange(dc.ServiceStatusRuleExecutors.Where(x => x.ServiceStatusRule.ServiceId == Id));
            dc.ServiceStatusRules.RemoveRange(dc.ServiceStatusRules.Where(x => x.ServiceId == Id));
            dc.ServiceEscalationRuleUsers.RemoveRange(dc.ServiceEscalationRuleUsers.Where(x => x.ServiceEscalationRules.ServiceId == Id));
            dc.ServiceEscalationRules.RemoveRange(dc.ServiceEscalationRules.Where(x => x.ServiceId == Id));
            dc.WorkflowRuleServices.RemoveRange(dc.WorkflowRuleServices.Where(x => x.ServiceId == Id));
            dc.ServiceLevelRuleServices.RemoveRange(dc.ServiceLevelRuleServices.Where(x => x.ServiceId == Id));
            dc.ExportTemplateTasks.RemoveRange(dc.ExportTemplateTasks.Where(x => x.ServiceId == Id));
            dc.NotificationRules.RemoveRange(dc.NotificationRules.Where(x => x.ServiceId == Id));
            dc.KBFolderPermissions.RemoveRange(dc.KBFolderPermissions.Where(x => x.ServiceId == Id));
        }
    }
}
