using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("PermissionGroup")]
    public class PermissionGroup : EntityBase
    {
        [Key] public int Id { get; set; }
        public string Name { get; set; }
        [InverseProperty("PermissionGroup")] public virtual ICollection<Permission> Permissions { get; set; } = new HashSet<Permission>();
    }
}
