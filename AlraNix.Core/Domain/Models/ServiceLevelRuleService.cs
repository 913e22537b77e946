using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceLevelRuleId), nameof(ServiceId))]
    [Table("ServiceLevelRuleService")]
    public class ServiceLevelRuleService : EntityBase
    {
        public int ServiceLevelRuleId { get; set; }
        public int ServiceId { get; set; }

        [ForeignKey("ServiceLevelRuleId"), InverseProperty("ServiceLevelRuleServices")] public virtual ServiceLevelRule ServiceLevelRule { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceLevelRuleServices")] public virtual Service Service { get; set; }
    }
}
