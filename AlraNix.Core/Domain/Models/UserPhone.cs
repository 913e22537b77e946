using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("UserPhone")]
    public class UserPhone : EntityBase
    {
        public UserPhone() { }

        public UserPhone(string phone, bool isMain, bool isMobile = false)
        {
            Phone = phone;
            IsMain = isMain;
            IsMobile = isMobile;
        }

        [Key] public int Id { get; set; }
        public int UserId { get; set; }
        public string Phone { get; set; }
        public bool? IsMain { get; set; }
        public bool? IsMobile { get; set; }
        [ForeignKey("UserId"), InverseProperty("UserPhones")] public virtual User User { get; set; }
    }
}
