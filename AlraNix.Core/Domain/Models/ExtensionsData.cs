using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("ExtensionsData")]
public class ExtensionsData : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int ExtensionId { get; set; }
    public string Data { get; set; }
    [ForeignKey("ExtensionId")]
    public virtual Extension Extension { get; set; }
}
