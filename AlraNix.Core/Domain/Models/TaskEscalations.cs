using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Сработавшее на заявке правило эскалации</summary>
    [Table("TaskEscalations")]
    [PrimaryKey(nameof(TaskId), nameof(ServiceEscalationRuleId))]
    public class TaskEscalations : EntityBase
    {
        public int TaskId { get; set; }
        public int ServiceEscalationRuleId { get; set; }
        public DateTime Date { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskEscalations")] public virtual Task Task { get; set; }
        [ForeignKey("ServiceEscalationRuleId")] public virtual ServiceEscalationRule ServiceEscalationRule { get; set; }
    }
}
