using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("BotRuleCompany")]
public class BotRuleCompany : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int BotRuleId { get; set; }
    public int CompanyId { get; set; }
    [ForeignKey("BotRuleId")]
    [InverseProperty("BotRuleCompanies")]
    public virtual BotRule BotRule { get; set; }
    [ForeignKey("CompanyId")]
    public virtual Company Company { get; set; }
}
