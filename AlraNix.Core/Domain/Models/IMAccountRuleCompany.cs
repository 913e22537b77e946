using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("IMAccountRuleCompany")]
public class IMAccountRuleCompany : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int IMAccountRuleId { get; set; }
    public int CompanyId { get; set; }
    [ForeignKey("IMAccountRuleId")]
    [InverseProperty("IMAccountRuleCompanies")]
    public virtual IMAccountRule IMAccountRule { get; set; }
    [ForeignKey("CompanyId")]
    public virtual Company Company { get; set; }
}
