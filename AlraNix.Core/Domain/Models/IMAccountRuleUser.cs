using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("IMAccountRuleUser")]
public class IMAccountRuleUser : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int IMAccountRuleId { get; set; }
    public int UserId { get; set; }
    [ForeignKey("IMAccountRuleId")]
    [InverseProperty("IMAccountRuleUsers")]
    public virtual IMAccountRule IMAccountRule { get; set; }
    [ForeignKey("UserId")]
    public virtual User User { get; set; }
}
