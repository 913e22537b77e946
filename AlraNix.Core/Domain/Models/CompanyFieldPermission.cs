using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(RoleId), nameof(FieldId))]
    [Table("CompanyFieldPermission")]
    public class CompanyFieldPermission : EntityBase, IFieldPermission
    {
        public int RoleId { get; set; }
        public int FieldId { get; set; }
        public bool Deny { get; set; }
        [ForeignKey("RoleId")] public virtual Role Role { get; set; }
        [ForeignKey("FieldId")] public virtual CompanyField Field { get; set; }
    }
}
