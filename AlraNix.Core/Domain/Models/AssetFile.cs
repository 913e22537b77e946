using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("AssetFile")]
public class AssetFile : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int AssetId { get; set; }
    public int FieldId { get; set; }
    public string Name { get; set; }
    public byte[] Data { get; set; }
    [ForeignKey("AssetId")]
    public virtual Asset Asset { get; set; }
}
