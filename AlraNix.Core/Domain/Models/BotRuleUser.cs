using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("BotRuleUser")]
public class BotRuleUser : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int BotRuleId { get; set; }
    public int UserId { get; set; }
    [ForeignKey("BotRuleId")]
    [InverseProperty("BotRuleUsers")]
    public virtual BotRule BotRule { get; set; }
    [ForeignKey("UserId")]
    public virtual User User { get; set; }
}
