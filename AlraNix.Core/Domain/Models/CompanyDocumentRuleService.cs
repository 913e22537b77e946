using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(CompanyDocumentRuleId), nameof(ServiceId))]
    [Table("CompanyDocumentRuleService")]
    public class CompanyDocumentRuleService : EntityBase
    {
        public int CompanyDocumentRuleId { get; set; }
        public int ServiceId { get; set; }

        [ForeignKey("CompanyDocumentRuleId"), InverseProperty("CompanyDocumentRuleServices")] public virtual CompanyDocumentRule CompanyDocumentRule { get; set; }
        [ForeignKey("ServiceId")] public virtual Service Service { get; set; }
    }
}
