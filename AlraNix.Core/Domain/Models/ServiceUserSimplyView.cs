using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceId), nameof(UserId))]
    [Table("vw_ServiceUserSimplyView")]
    public class ServiceUserSimplyView : EntityBase
    {
        /// <summary>ServiceUser.Id, 0 when the user comes to the service through the company or a group.</summary>
        public int Id { get; set; }
        public int ServiceId { get; set; }
        public int UserId { get; set; }
        public int RoleId { get; set; }
        public int RoleType { get; set; }
        public bool IsDeleted { get; set; }
        public string UserName { get; set; }
        public bool IsArchive { get; set; }
        public int CompanyId { get; set; }
        public bool ServiceIsArchive { get; set; }
        [ForeignKey("ServiceId")] public virtual Service Service { get; set; }
        [ForeignKey("UserId"), InverseProperty("ServiceUserSimplyViews")] public virtual User User { get; set; }
        [ForeignKey("RoleId")] public virtual Role Role { get; set; }
        [ForeignKey("CompanyId")] public virtual Company Company { get; set; }
    }
}
