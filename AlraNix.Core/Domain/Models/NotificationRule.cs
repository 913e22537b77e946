using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models;

[Table("NotificationRule")]
public class NotificationRule : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    /// <summary>The role on the task (Task.UserRoleOnTask: opener -1, executor -2, ...), not a Role row.</summary>
    public int RoleId { get; set; }
    public int? ServiceId { get; set; }
    public int? WorkflowId { get; set; }
    public int? UserId { get; set; }
    public bool TaskChanged { get; set; }
    public bool StatusChanged { get; set; }
    public bool NewComments { get; set; }
    public bool DeadlineReached { get; set; }
    public bool ReactionReached { get; set; }
    public bool TaskCoordinated { get; set; }
    public bool TaskEvaluated { get; set; }
    public bool ParticipantsChanged { get; set; }
    public bool AssignToTask { get; set; }
    public bool CoordinatorsChanged { get; set; }
    public bool ExecutorsChanged { get; set; }
    public bool ExecutorGroupChanged { get; set; }
    [ForeignKey("ServiceId")]
    [InverseProperty("NotificationRules")]
    public virtual Service Service { get; set; }
    [ForeignKey("WorkflowId")]
    [InverseProperty("NotificationRules")]
    public virtual Workflow Workflow { get; set; }
    [ForeignKey("UserId")]
    [InverseProperty("NotificationRules")]
    public virtual User User { get; set; }
    [InverseProperty("NotificationRule")]
    public virtual ICollection<NotificationRuleTemplate> NotificationRuleTemplates { get; set; } = new HashSet<NotificationRuleTemplate>();
    [InverseProperty("NotificationRule")]
    public virtual ICollection<NotificationRepetition> NotificationRepetitions { get; set; } = new HashSet<NotificationRepetition>();

    /// <summary>Copy of the flags and links, without id and templates.</summary>
    public NotificationRule CopyObject() => new NotificationRule
    {
        RoleId = RoleId, ServiceId = ServiceId, WorkflowId = WorkflowId, UserId = UserId, TaskChanged = TaskChanged, StatusChanged = StatusChanged,
        NewComments = NewComments, DeadlineReached = DeadlineReached, ReactionReached = ReactionReached, TaskCoordinated = TaskCoordinated,
        TaskEvaluated = TaskEvaluated, ParticipantsChanged = ParticipantsChanged, AssignToTask = AssignToTask, CoordinatorsChanged = CoordinatorsChanged,
        ExecutorsChanged = ExecutorsChanged, ExecutorGroupChanged = ExecutorGroupChanged
    };

    /// <summary>A new rule starts from the next level up for its role: a user rule from the service rule, a service rule from the workflow rule.</summary>
    public void SetParentRule(AlraNixDataContext dc, Service service, Workflow workflow) => CopyFrom(
        (UserId.HasValue && service != null ? dc.NotificationRules.FirstOrDefault(r => r.RoleId == RoleId && r.ServiceId == service.Id && r.UserId == null) : null)
        ?? (workflow != null ? dc.NotificationRules.FirstOrDefault(r => r.RoleId == RoleId && r.WorkflowId == workflow.Id && r.ServiceId == null && r.UserId == null) : null));

    /// <summary>Opened from the task list: the user's own service rule first, then the levels above.</summary>
    public void GetParentRuleFromTaskList(AlraNixDataContext dc, Service service, Workflow workflow)
    {
        var own = service != null && UserId.HasValue ? dc.NotificationRules.FirstOrDefault(r => r.RoleId == RoleId && r.ServiceId == service.Id && r.UserId == UserId && r.Id != Id) : null;
        if (own != null) CopyFrom(own); else SetParentRule(dc, service, workflow);
    }

    private void CopyFrom(NotificationRule p)
    {
        if (p == null) return;
        var c = p.CopyObject();
        (TaskChanged, StatusChanged, NewComments, DeadlineReached, ReactionReached, TaskCoordinated) = (c.TaskChanged, c.StatusChanged, c.NewComments, c.DeadlineReached, c.ReactionReached, c.TaskCoordinated);
        (TaskEvaluated, ParticipantsChanged, AssignToTask, CoordinatorsChanged, ExecutorsChanged, ExecutorGroupChanged) = (c.TaskEvaluated, c.ParticipantsChanged, c.AssignToTask, c.CoordinatorsChanged, c.ExecutorsChanged, c.ExecutorGroupChanged);
        foreach (var t in p.NotificationRuleTemplates) NotificationRuleTemplates.Add(t.CopyObject());
    }
}
