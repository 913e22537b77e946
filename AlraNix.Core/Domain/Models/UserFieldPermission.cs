using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(RoleId), nameof(FieldId))]
    [Table("UserFieldPermission")]
    public class UserFieldPermission : EntityBase, IFieldPermission
    {
        public int RoleId { get; set; }
        public int FieldId { get; set; }
        [NotMapped] public int UserFieldId { get => FieldId; set => FieldId = value; }
        public bool Deny { get; set; }
        public bool? AllowView { get; set; }
        [ForeignKey("RoleId")] public virtual Role Role { get; set; }
        [ForeignKey("FieldId")] public virtual UserField UserField { get; set; }
    }
}
