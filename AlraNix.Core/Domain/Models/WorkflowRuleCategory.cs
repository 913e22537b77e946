using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Категория правила определения маршрута
    /// </summary>
    [Table("WorkflowRuleCategory")]
    public class WorkflowRuleCategory : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowRuleId { get; set; }
        public int CategoryId { get; set; }

        [ForeignKey("CategoryId")]
        public virtual Category Category { get; set; }

        [ForeignKey("WorkflowRuleId")]
        [InverseProperty("WorkflowRuleCategories")]
        public virtual WorkflowRule WorkflowRule { get; set; }
    }
}
