using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("Gauge")]
public class Gauge : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public string Action { get; set; }
    public string Suffix { get; set; }
    public decimal TargetValue { get; set; }
    public decimal MaxValue { get; set; }
    public int Ticks { get; set; }
    public decimal GreenRangeStart { get; set; }
    public decimal GreenRangeEnd { get; set; }
    public decimal YellowRangeStart { get; set; }
    public decimal YellowRangeEnd { get; set; }
    public decimal RedRangeStart { get; set; }
    public decimal RedRangeEnd { get; set; }
    public bool ShowOnDashBoard { get; set; }
    public int ShowOrder { get; set; }
    public int? UserId { get; set; }
}
