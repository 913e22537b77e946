using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ExecutorGroupId), nameof(CompanyId))]
    [Table("ExecutorGroupCompany")]
    public class ExecutorGroupCompany : EntityBase
    {
        public int ExecutorGroupId { get; set; }
        public int CompanyId { get; set; }

        [ForeignKey("ExecutorGroupId"), InverseProperty("ExecutorGroupCompanies")] public virtual ExecutorGroup ExecutorGroup { get; set; }
        [ForeignKey("CompanyId")] public virtual Company Company { get; set; }
    }
}
