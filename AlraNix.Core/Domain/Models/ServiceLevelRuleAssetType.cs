using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceLevelRuleId), nameof(AssetTypeId))]
    [Table("ServiceLevelRuleAssetType")]
    public class ServiceLevelRuleAssetType : EntityBase
    {
        public int ServiceLevelRuleId { get; set; }
        public int AssetTypeId { get; set; }

        [ForeignKey("ServiceLevelRuleId"), InverseProperty("ServiceLevelRuleAssetTypes")] public virtual ServiceLevelRule ServiceLevelRule { get; set; }
        [ForeignKey("AssetTypeId")] public virtual AssetType AssetType { get; set; }
    }
}
