using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Основное поле (TaskMainFieldsEnum), обязательное для перехода
    /// </summary>
    [Table("WorkflowTransitionRequiredMainField")]
    public class WorkflowTransitionRequiredMainField : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowStatusMatrixId { get; set; }
        public int MainField { get; set; }

        [ForeignKey("WorkflowStatusMatrixId")]
        [InverseProperty("WorkflowTransitionRequiredMainFields")]
        public virtual WorkflowStatusMatrix WorkflowStatusMatrix { get; set; }
    }
}
