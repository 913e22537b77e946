using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("AssetType")]
public class AssetType : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public string Image16 { get; set; }
    public int? SortOrder { get; set; }
    public bool IsArchive { get; set; }
    public bool DisplayInventoryNumber { get; set; }
    public bool DisplayParentField { get; set; }
    public bool InventoryNumberInName { get; set; }
    public int? ExternalId { get; set; }
    [InverseProperty("AssetType")]
    public virtual ICollection<AssetTypeField> AssetTypeFields { get; set; } = new HashSet<AssetTypeField>();
    [InverseProperty("AssetType")]
    public virtual ICollection<Asset> Assets { get; set; } = new HashSet<Asset>();
}
