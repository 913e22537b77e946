using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceId), nameof(AssetId))]
    [Table("ServiceAsset")]
    public class ServiceAsset : EntityBase
    {
        public int ServiceId { get; set; }
        public int AssetId { get; set; }

        [ForeignKey("ServiceId"), InverseProperty("ServiceAssets")] public virtual Service Service { get; set; }
        [ForeignKey("AssetId")] public virtual Asset Asset { get; set; }
    }
}
