/*
 * Entity row in the WorkflowRuleTaskType table that pairs one workflow rule with one task type
 * through two foreign key ids.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models;

[Table("WorkflowRuleTaskType")]
public class WorkflowRuleTaskType : EntityBase, IEntity
{
    public WorkflowRuleTaskType()
    {
    }

    [System.ComponentModel.DataAnnotations.Key]
    public int Id
    {
        get;
        set;
    }

    public int WorkflowRuleId
    {
        get;
        set;
    }

    /// <summary>
    /// Foreign key value behind the TaskType navigation below.
    /// </summary>
    public int TaskTypeId
    {
        get;
        set;
    }

    /// <summary>
    /// Virtual so the ORM can load the task type lazily through TaskTypeId.
    /// </summary>
    [ForeignKey("TaskTypeId")]
    public virtual TaskType TaskType
    {
        get;
        set;
    }

    [ForeignKey("WorkflowRuleId")]
    public virtual WorkflowRule WorkflowRule
    {
        get;
        set;
    }
}
