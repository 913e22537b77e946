using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceLevelRuleId), nameof(UserId))]
    [Table("ServiceLevelRuleUser")]
    public class ServiceLevelRuleUser : EntityBase
    {
        public int ServiceLevelRuleId { get; set; }
        public int UserId { get; set; }

        [ForeignKey("ServiceLevelRuleId"), InverseProperty("ServiceLevelRuleUsers")] public virtual ServiceLevelRule ServiceLevelRule { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}
