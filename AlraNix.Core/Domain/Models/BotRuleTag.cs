using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("BotRuleTag")]
public class BotRuleTag : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int BotRuleId { get; set; }
    public int IMTagId { get; set; }
    [ForeignKey("BotRuleId")]
    [InverseProperty("BotRuleTags")]
    public virtual BotRule BotRule { get; set; }
    [ForeignKey("IMTagId")]
    public virtual IMTag IMTag { get; set; }
}
