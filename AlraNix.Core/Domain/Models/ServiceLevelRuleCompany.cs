using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceLevelRuleId), nameof(CompanyId))]
    [Table("ServiceLevelRuleCompany")]
    public class ServiceLevelRuleCompany : EntityBase
    {
        public int ServiceLevelRuleId { get; set; }
        public int CompanyId { get; set; }

        [ForeignKey("ServiceLevelRuleId"), InverseProperty("ServiceLevelRuleCompanies")] public virtual ServiceLevelRule ServiceLevelRule { get; set; }
        [ForeignKey("CompanyId")] public virtual Company Company { get; set; }
    }
}
