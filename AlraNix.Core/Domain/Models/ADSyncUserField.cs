using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ADSyncProfileId), nameof(UserFieldId))]
    [Table("ADSyncUserField")]
    public class ADSyncUserField : EntityBase
    {
        public int ADSyncProfileId { get; set; }
        public int UserFieldId { get; set; }
        public string Value { get; set; }
        [ForeignKey("ADSyncProfileId"), InverseProperty("ADSyncUserFields")] public virtual ADSyncProfile ADSyncProfile { get; set; }
        [ForeignKey("UserFieldId")] public virtual UserField UserField { get; set; }
    }
}
