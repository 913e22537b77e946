using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Дополнительное поле, обязательное для перехода
    /// </summary>
    [Table("WorkflowTransitionRequiredTaskTypeField")]
    public class WorkflowTransitionRequiredTaskTypeField : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowStatusMatrixId { get; set; }
        public int TaskTypeFieldId { get; set; }

        [ForeignKey("WorkflowStatusMatrixId")]
        [InverseProperty("WorkflowTransitionRequiredTaskTypeFields")]
        public virtual WorkflowStatusMatrix WorkflowStatusMatrix { get; set; }

        [ForeignKey("TaskTypeFieldId")]
        public virtual TaskTypeField TaskTypeField { get; set; }
    }
}
