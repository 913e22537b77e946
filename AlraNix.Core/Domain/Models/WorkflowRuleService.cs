using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Сервис правила определения маршрута
    /// </summary>
    [Table("WorkflowRuleService")]
    public class WorkflowRuleService : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowRuleId { get; set; }
        public int ServiceId { get; set; }

        [ForeignKey("ServiceId")]
        public virtual Service Service { get; set; }

        [ForeignKey("WorkflowRuleId")]
        [InverseProperty("WorkflowRuleServices")]
        public virtual WorkflowRule WorkflowRule { get; set; }
    }
}
