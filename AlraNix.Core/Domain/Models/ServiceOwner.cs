using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceId), nameof(UserId))]
    [Table("ServiceOwner")]
    public class ServiceOwner : EntityBase
    {
        public int ServiceId { get; set; }
        public int UserId { get; set; }
        public bool IsSubstitute { get; set; }
        public ServiceOwner CopyObject() => new ServiceOwner { UserId = UserId, IsSubstitute = IsSubstitute };
        [ForeignKey("ServiceId"), InverseProperty("ServiceOwners")] public virtual Service Service { get; set; }
        [ForeignKey("UserId"), InverseProperty("ServiceOwners")] public virtual User User { get; set; }
    }
}
