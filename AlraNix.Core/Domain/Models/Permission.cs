using AlraNix.Common.Domain;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("Permission")]
    public class Permission : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
        [Required] public string Alias { get; set; }
        public string NameRU { get; set; }
        public string NameEN { get; set; }
        public int? PermissionGroupId { get; set; }
        [ForeignKey("PermissionGroupId")] public virtual PermissionGroup PermissionGroup { get; set; }
        [InverseProperty("Permission")] public virtual ICollection<RolePermission> RolePermissions { get; set; } = new HashSet<RolePermission>();
    }
}
