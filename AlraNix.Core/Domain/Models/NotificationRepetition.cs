using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("NotificationRepetition")]
public class NotificationRepetition : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int RuleId { get; set; }
    public int Event { get; set; }
    public int Interval { get; set; }
    [ForeignKey("RuleId")]
    public virtual NotificationRule NotificationRule { get; set; }
}
