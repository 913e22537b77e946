/*
 * Entity row in the WorkflowRuleAssetType table that pairs one workflow rule with one asset type
 * through two foreign key ids.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models;

[Table("WorkflowRuleAssetType")]
public class WorkflowRuleAssetType : EntityBase, IEntity
{
    public WorkflowRuleAssetType()
    {
    }

    [System.ComponentModel.DataAnnotations.Key]
    public int Id
    {
        get;
        set;
    }

    public int WorkflowRuleId
    {
        get;
        set;
    }

    /// <summary>
    /// Foreign key value behind the AssetType navigation below.
    /// </summary>
    public int AssetTypeId
    {
        get;
        set;
    }

    /// <summary>
    /// Virtual so the ORM can load the asset type lazily through AssetTypeId.
    /// </summary>
    [ForeignKey("AssetTypeId")]
    public virtual AssetType AssetType
    {
        get;
        set;
    }

    [ForeignKey("WorkflowRuleId")]
    public virtual WorkflowRule WorkflowRule
    {
        get;
        set;
    }
}
