using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Права роли на основное поле типа заявки
    /// </summary>
    [Table("TaskTypeMainFieldPermission")]
    public class TaskTypeMainFieldPermission : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int TaskTypeMainFieldId { get; set; }
        public int RoleId { get; set; }
        public bool CanCreate { get; set; }
        public bool? CanEdit { get; set; }
        public bool IsRequired { get; set; }

        [ForeignKey("TaskTypeMainFieldId")]
        [InverseProperty("TaskTypeMainFieldPermissions")]
        public virtual TaskTypeMainField TaskTypeMainField { get; set; }

        [ForeignKey("RoleId")]
        public virtual Role Role { get; set; }
    }
}
