using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models
{
    [Table("UserData")]
    public class UserData : EntityBase
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)] public int UserId { get; set; }
        [NotMapped] public System.Xml.Linq.XElement Data { get => DataMapped.ToXml(); set => DataMapped = value?.ToString(); }
        [Column("Data", TypeName = "xml")] public string DataMapped { get; set; }
        [ForeignKey("UserId"), InverseProperty("UserData")] public virtual User User { get; set; }
    }
}
