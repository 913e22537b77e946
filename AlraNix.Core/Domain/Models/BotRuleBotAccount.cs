using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("BotRuleBotAccount")]
public class BotRuleBotAccount : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int BotRuleId { get; set; }
    public int BotAccountId { get; set; }
    [ForeignKey("BotRuleId")]
    [InverseProperty("BotRuleBotAccounts")]
    public virtual BotRule BotRule { get; set; }
    [ForeignKey("BotAccountId")]
    [InverseProperty("BotRuleBotAccounts")]
    public virtual BotAccount BotAccount { get; set; }
}
