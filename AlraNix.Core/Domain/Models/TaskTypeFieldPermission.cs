using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Права роли на дополнительное поле: CanEdit null - скрыто, false - просмотр, true - изменение
    /// </summary>
    [PrimaryKey(nameof(FieldId), nameof(RoleId))]
    [Table("TaskTypeFieldPermission")]
    public class TaskTypeFieldPermission : EntityBase, IFieldPermission
    {
        public int FieldId { get; set; }
        public int RoleId { get; set; }
        public bool? CanEdit { get; set; }
        public bool CanInput { get; set; }

        /// <summary>
        /// Designer form: a denied role does not see the field.
        /// </summary>
        [NotMapped]
        public bool Deny { get => CanEdit == null; set => CanEdit = value ? null : true; }

        [ForeignKey("FieldId")]
        [InverseProperty("TaskTypeFieldPermissions")]
        public virtual TaskTypeField TaskTypeField { get; set; }

        [ForeignKey("RoleId")]
        public virtual Role Role { get; set; }
    }
}
