using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("UserDevice")]
    public class UserDevice : EntityBase
    {
        [Key] public int Id { get; set; }
        public int UserId { get; set; }
        public string RegistrationId { get; set; }
        public string Token { get; set; }
        public bool? IsInvalid { get; set; }
        /// <summary><see cref="UserDeviceTypeEnum"/></summary>
        public byte UserDeviceType { get; set; }
        [ForeignKey("UserId"), InverseProperty("UserDevices")] public virtual User User { get; set; }
    }
}
