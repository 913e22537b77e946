using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Статус, входящий в маршрут
    /// </summary>
    [Table("WorkflowStatus")]
    public class WorkflowStatus : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowId { get; set; }
        public int StatusId { get; set; }

        [ForeignKey("WorkflowId")]
        [InverseProperty("WorkflowStatuses")]
        public virtual Workflow Workflow { get; set; }

        [ForeignKey("StatusId")]
        [InverseProperty("WorkflowStatus")]
        public virtual Status Status { get; set; }

        [InverseProperty("WorkflowStatus")]
        public virtual ICollection<WorkflowStatusRecommendedAction> WorkflowStatusRecommendedActions { get; set; } = new HashSet<WorkflowStatusRecommendedAction>();
    }
}
