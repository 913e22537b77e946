using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Переход маршрута из статуса FromStatusId (null - при создании) в ToStatusId для роли,
    /// пользователя или функциональной роли; автопереход или согласование.
    /// </summary>
    [Table("WorkflowStatusMatrix")]
    public class WorkflowStatusMatrix : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowId { get; set; }
        public int? FromStatusId { get; set; }
        public int ToStatusId { get; set; }
        public int? RoleId { get; set; }
        public int? UserId { get; set; }
        public string FunctionalRoleClassName { get; set; }
        public bool IsConcurrence { get; set; }

        /// <summary>
        /// <see cref="Models.ConcurrenceType"/>
        /// </summary>
        public int? ConcurrenceType { get; set; }

        /// <summary>
        /// Автопереход (AutomaticTransitionType); null - обычный переход
        /// </summary>
        public int? AutoTransitionType { get; set; }

        /// <summary>
        /// Время автоперехода в минутах
        /// </summary>
        public int? Time { get; set; }

        public bool? IsCommentRequired { get; set; }

        /// <summary>
        /// Название кнопки перехода
        /// </summary>
        [NotMapped]
        public XElement Button { get => ButtonMapped.ToXml(); set => ButtonMapped = value?.ToString(); }

        [Column("Button", TypeName = "xml")]
        public string ButtonMapped { get; set; }

        [ForeignKey("WorkflowId")]
        [InverseProperty("WorkflowStatusMatrix")]
        public virtual Workflow Workflow { get; set; }

        [ForeignKey("FromStatusId")]
        [InverseProperty("WorkflowStatusMatrixes")]
        public virtual Status FromStatus { get; set; }

        [ForeignKey("ToStatusId")]
        [InverseProperty("WorkflowStatusMatrixes1")]
        public virtual Status ToStatus { get; set; }

        [ForeignKey("RoleId")]
        public virtual Role Role { get; set; }

        [ForeignKey("UserId")]
        public virtual User User { get; set; }

        [InverseProperty("WorkflowStatusMatrix")]
        public virtual ICollection<WorkflowAdditionalCondition> WorkflowAdditionalConditions { get; set; } = new HashSet<WorkflowAdditionalCondition>();

        [InverseProperty("WorkflowStatusMatrix")]
        public virtual ICollection<WorkflowTransitionRequiredTaskTypeField> WorkflowTransitionRequiredTaskTypeFields { get; set; } = new HashSet<WorkflowTransitionRequiredTaskTypeField>();

        [InverseProperty("WorkflowStatusMatrix")]
        public virtual ICollection<WorkflowTransitionRequiredMainField> WorkflowTransitionRequiredMainFields { get; set; } = new HashSet<WorkflowTransitionRequiredMainField>();
    }
}
