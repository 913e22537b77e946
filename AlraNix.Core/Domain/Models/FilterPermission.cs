using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("FilterPermission")]
public class FilterPermission : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int FilterId { get; set; }
    public int? UserId { get; set; }
    public int? RoleId { get; set; }
    [ForeignKey("FilterId")]
    [InverseProperty("FilterPermissions")]
    public virtual Filter Filter { get; set; }
    [ForeignKey("UserId")]
    public virtual User User { get; set; }
    [ForeignKey("RoleId")]
    public virtual Role Role { get; set; }
}
