using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using MimeKit;

namespace AlraNix.Domain.Models;

[Table("IMAccountRule")]
public class IMAccountRule : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int ImportMailAccountId { get; set; }
    public int ContextId { get; set; }
    public int Weight { get; set; }
    public int ServiceId { get; set; }
    public int? TaskTypeId { get; set; }
    public int? StatusId { get; set; }
    public int? PriorityId { get; set; }
    public int? ScheduleId { get; set; }
    [ForeignKey("ImportMailAccountId")]
    [InverseProperty("IMAccountRules")]
    public virtual ImportMailAccount ImportMailAccount { get; set; }
    [ForeignKey("ServiceId")]
    public virtual Service Service { get; set; }
    [ForeignKey("TaskTypeId")]
    public virtual TaskType TaskType { get; set; }
    [ForeignKey("StatusId")]
    [InverseProperty("IMAccountRules")]
    public virtual Status Status { get; set; }
    [ForeignKey("PriorityId")]
    public virtual Priority Priority { get; set; }
    [ForeignKey("ScheduleId")]
    public virtual Schedule Schedule { get; set; }
    [InverseProperty("IMAccountRule")]
    public virtual ICollection<IMAccountRuleTag> IMAccountRuleTags { get; set; } = new HashSet<IMAccountRuleTag>();
    [InverseProperty("IMAccountRule")]
    public virtual ICollection<IMAccountRuleCategory> IMAccountRuleCategories { get; set; } = new HashSet<IMAccountRuleCategory>();
    [InverseProperty("IMAccountRule")]
    public virtual ICollection<IMAccountRuleCompany> IMAccountRuleCompanies { get; set; } = new HashSet<IMAccountRuleCompany>();
    [InverseProperty("IMAccountRule")]
    public virtual ICollection<IMAccountRuleUser> IMAccountRuleUsers { get; set; } = new HashSet<IMAccountRuleUser>();

    /// <summary>Whether the mail of this user, with this subject and text, received then, falls under the rule (a rule with a schedule: within its working time).</summary>
    public bool IsSatisfied(User user, string subject, string body, DateTime? dateReceived)
    {
        if (Schedule != null && dateReceived.HasValue && !(Schedule.GetEstimatedTime(dateReceived.Value, dateReceived.Value.AddMinutes(1)) > TimeSpan.Zero)) return false;
        if (IMAccountRuleUsers.Count > 0 && !IMAccountRuleUsers.Any(u => u.UserId == user?.Id)) return false;
        if (IMAccountRuleCompanies.Count > 0 && !IMAccountRuleCompanies.Any(c => c.CompanyId == user?.CompanyId)) return false;
        var text = ContextId == (int)MailContextType.Subject ? subject : ContextId == (int)MailContextType.Content ? body : subject + " " + body;
        return IMAccountRuleTags.All(t => t.IMTag != null && (text ?? "").Contains(t.IMTag.Value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Task type of the rule, else the first type of the service.</summary>
    public async System.Threading.Tasks.Task<TaskType> GetTaskType(AlraNixDataContext dc, Service service)
    {
        if (TaskTypeId.HasValue) return await dc.TaskTypes.FirstOrDefaultAsync(t => t.Id == TaskTypeId);
        var sid = service?.Id ?? ServiceId;
        return await dc.ServiceTaskTypes.Where(s => s.ServiceId == sid).Select(s => s.TaskType).FirstOrDefaultAsync();
    }

    /// <summary>Priority of the rule, else the service default; an urgent or non-urgent mail takes the first or last priority.</summary>
    public Priority GetPriority(AlraNixDataContext dc, MessagePriority mailPriority, Service service)
    {
        if (PriorityId.HasValue) return dc.Priorities.FirstOrDefault(p => p.Id == PriorityId);
        var ordered = dc.Priorities.OrderBy(p => p.SortOrder);
        if (mailPriority == MessagePriority.Urgent) return ordered.FirstOrDefault();
        if (mailPriority == MessagePriority.NonUrgent) return ordered.LastOrDefault();
        return (service?.DefaultPriorityId != null ? dc.Priorities.FirstOrDefault(p => p.Id == service.DefaultPriorityId) : null) ?? ordered.FirstOrDefault();
    }
}
