using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("BotRuleCategory")]
public class BotRuleCategory : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int BotRuleId { get; set; }
    public int CategoryId { get; set; }
    [ForeignKey("BotRuleId")]
    [InverseProperty("BotRuleCategories")]
    public virtual BotRule BotRule { get; set; }
    [ForeignKey("CategoryId")]
    public virtual Category Category { get; set; }
}
