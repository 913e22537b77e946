using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("IMAccountRuleTag")]
public class IMAccountRuleTag : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int IMAccountRuleId { get; set; }
    public int IMTagId { get; set; }
    [ForeignKey("IMAccountRuleId")]
    [InverseProperty("IMAccountRuleTags")]
    public virtual IMAccountRule IMAccountRule { get; set; }
    [ForeignKey("IMTagId")]
    public virtual IMTag IMTag { get; set; }
}
