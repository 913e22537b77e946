using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Дополнительное условие перехода: статус, из которого заявка пришла в текущий
    /// </summary>
    [Table("WorkflowAdditionalCondition")]
    public class WorkflowAdditionalCondition : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowStatusMatrixId { get; set; }
        public int StatusId { get; set; }

        [ForeignKey("WorkflowStatusMatrixId")]
        [InverseProperty("WorkflowAdditionalConditions")]
        public virtual WorkflowStatusMatrix WorkflowStatusMatrix { get; set; }

        [ForeignKey("StatusId")]
        public virtual Status Status { get; set; }
    }
}
