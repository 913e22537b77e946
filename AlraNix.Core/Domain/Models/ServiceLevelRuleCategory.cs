using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceLevelRuleId), nameof(CategoryId))]
    [Table("ServiceLevelRuleCategory")]
    public class ServiceLevelRuleCategory : EntityBase
    {
        public int ServiceLevelRuleId { get; set; }
        public int CategoryId { get; set; }

        [ForeignKey("ServiceLevelRuleId"), InverseProperty("ServiceLevelRuleCategories")] public virtual ServiceLevelRule ServiceLevelRule { get; set; }
        [ForeignKey("CategoryId")] public virtual Category Category { get; set; }
    }
}
