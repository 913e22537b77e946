using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("Watermark")]
public class Watermark : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public byte[] Image { get; set; }
}
