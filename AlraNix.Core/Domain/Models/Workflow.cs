using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Маршрут (жизненный цикл) заявки: статусы и переходы между ними
    /// </summary>
    [Table("Workflow")]
    public class Workflow : EntityBase, INamedEntity
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        [InverseProperty("Workflow")]
        public virtual ICollection<WorkflowStatus> WorkflowStatuses { get; set; } = new HashSet<WorkflowStatus>();

        [InverseProperty("Workflow")]
        public virtual ICollection<WorkflowStatusMatrix> WorkflowStatusMatrix { get; set; } = new HashSet<WorkflowStatusMatrix>();

        [InverseProperty("Workflow")]
        public virtual ICollection<WorkflowRole> WorkflowRoles { get; set; } = new HashSet<WorkflowRole>();

        [InverseProperty("Workflow")]
        public virtual ICollection<NotificationRule> NotificationRules { get; set; } = new HashSet<NotificationRule>();
    }
}
