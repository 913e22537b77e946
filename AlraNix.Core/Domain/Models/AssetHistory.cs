using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models;

[Table("AssetHistory")]
public class AssetHistory : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int AssetId { get; set; }
    public int TypeId { get; set; }
    public int ParentId { get; set; }
    public string Name { get; set; }
    public string InventoryNumber { get; set; }
    public string Comment { get; set; }
    public bool IsArchive { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Changed { get; set; }
    public DateTime? LastSyncDate { get; set; }
    public int? CreatorId { get; set; }
    public int? EditorId { get; set; }
    public int? OwnerId { get; set; }
    public string LinkEvents { get; set; }
    [Column("Data", TypeName = "xml")]
    public string DataMapped { get; set; }
    [NotMapped]
    public XElement Data { get => DataMapped.ToXml(); set => DataMapped = value?.ToString(); }
    [ForeignKey("AssetId")]
    public virtual Asset Asset { get; set; }
    [ForeignKey("TypeId")]
    public virtual AssetType AssetType { get; set; }
    [ForeignKey("CreatorId")]
    public virtual User Creator { get; set; }
    [ForeignKey("EditorId")]
    public virtual User Editor { get; set; }
    [ForeignKey("OwnerId")]
    public virtual User Owner { get; set; }
}
