using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("UserFile")]
    public class UserFile : EntityBase
    {
        [Key] public int Id { get; set; }
        public int UserId { get; set; }
        public int FieldId { get; set; }
        public string Name { get; set; }
        public byte[] Data { get; set; }
        [ForeignKey("UserId"), InverseProperty("UserFiles")] public virtual User User { get; set; }
    }
}
