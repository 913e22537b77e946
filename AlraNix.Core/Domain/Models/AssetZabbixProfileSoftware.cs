using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("AssetZabbixProfileSoftware")]
public class AssetZabbixProfileSoftware : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int ProfileId { get; set; }
    public int? ParentId { get; set; }
    public string Name { get; set; }
    public string ZabbixName { get; set; }
    public bool? IsAsset { get; set; }
    public bool IsGroup { get; set; }
    [ForeignKey("ProfileId")]
    public virtual AssetZabbixProfile AssetZabbixProfile { get; set; }
    [ForeignKey("ParentId")]
    public virtual AssetZabbixProfileSoftware Parent { get; set; }
    [InverseProperty("Parent")]
    public virtual ICollection<AssetZabbixProfileSoftware> Software { get; set; } = new HashSet<AssetZabbixProfileSoftware>();
}
