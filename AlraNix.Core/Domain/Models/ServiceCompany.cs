using AlraNix.Common.Domain;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceId), nameof(CompanyId))]
    [Table("ServiceCompany")]
    public class ServiceCompany : EntityBase, IEntity
    {
        public int ServiceId { get; set; }
        public int CompanyId { get; set; }
        [NotMapped] public int Id => CompanyId;

        [ForeignKey("ServiceId"), InverseProperty("ServiceCompanies")] public virtual Service Service { get; set; }
        [ForeignKey("CompanyId"), InverseProperty("ServiceCompanies")] public virtual Company Company { get; set; }
    }
}
