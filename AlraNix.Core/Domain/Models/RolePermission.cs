using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(RoleId), nameof(PermissionId))]
    [Table("RolePermission")]
    public class RolePermission : EntityBase
    {
        public int RoleId { get; set; }
        public int PermissionId { get; set; }

        [ForeignKey("RoleId"), InverseProperty("RolePermissions")] public virtual Role Role { get; set; }
        [ForeignKey("PermissionId"), InverseProperty("RolePermissions")] public virtual Permission Permission { get; set; }
    }
}
