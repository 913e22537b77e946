using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("FilterNotificationRule")]
public class FilterNotificationRule : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int FilterId { get; set; }
    public int UserId { get; set; }
    public int PeriodId { get; set; }
    public bool SendEmpty { get; set; }
    [ForeignKey("FilterId")]
    [InverseProperty("FilterNotificationRule")]
    public virtual Filter Filter { get; set; }
    [ForeignKey("UserId")]
    public virtual User User { get; set; }
}
