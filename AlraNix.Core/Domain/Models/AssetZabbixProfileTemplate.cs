using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models;

[PrimaryKey(nameof(ProfileId), nameof(TemplateId))]
[Table("AssetZabbixProfileTemplate")]
public class AssetZabbixProfileTemplate : EntityBase
{
    public int ProfileId { get; set; }
    public int TemplateId { get; set; }
    public string InventoryNumber { get; set; }
    public bool UpdateFields { get; set; }
    [ForeignKey("ProfileId")]
    public virtual AssetZabbixProfile AssetZabbixProfile { get; set; }
}
