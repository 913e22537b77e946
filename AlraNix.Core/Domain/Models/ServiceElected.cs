using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceId), nameof(UserId))]
    [Table("ServiceElected")]
    public class ServiceElected : EntityBase
    {
        public int ServiceId { get; set; }
        public int UserId { get; set; }
        public int SortOrder { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceElecteds")] public virtual Service Service { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}
