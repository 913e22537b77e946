using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceUser")]
    public class ServiceUser : EntityBase
    {
        [Key] public int Id { get; set; }
        public int ServiceId { get; set; }
        public int UserId { get; set; }
        public int? RoleId { get; set; }
        public bool IsDeleted { get; set; }
        public bool DirectLink { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceUsers")] public virtual Service Service { get; set; }
        [ForeignKey("UserId"), InverseProperty("ServiceUsers")] public virtual User User { get; set; }
        [ForeignKey("RoleId")] public virtual Role Role { get; set; }
    }
}
