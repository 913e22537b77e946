using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("IMAccountRuleCategory")]
public class IMAccountRuleCategory : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int IMAccountRuleId { get; set; }
    public int CategoryId { get; set; }
    [ForeignKey("IMAccountRuleId")]
    [InverseProperty("IMAccountRuleCategories")]
    public virtual IMAccountRule IMAccountRule { get; set; }
    [ForeignKey("CategoryId")]
    public virtual Category Category { get; set; }
}
