using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Security;

namespace AlraNix.Domain.Models;

[Table("AssetLink")]
public class AssetLink : EntityBase, IEntity
{
    public enum LinkEvent { AddedAssetLink = 1, ChangedAssetLink = 2, DeletedAssetLink = 3, Delete = 4 }
    [Key]
    public int Id { get; set; }
    public int FirstAssetId { get; set; }
    public int LinkTypeId { get; set; }
    public int? SecondAssetId { get; set; }
    public int? SecondUserId { get; set; }
    public int? SecondDepartmentId { get; set; }
    public string Description { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Changed { get; set; }
    public int? CreatorId { get; set; }
    public int? EditorId { get; set; }
    [ForeignKey("FirstAssetId")]
    [InverseProperty("AssetLinks")]
    public virtual Asset FirstAsset { get; set; }
    [ForeignKey("SecondAssetId")]
    [InverseProperty("SecondAssetLinks")]
    public virtual Asset SecondAsset { get; set; }
    [ForeignKey("SecondUserId")]
    [InverseProperty("AssetLinks")]
    public virtual User SecondUser { get; set; }
    [ForeignKey("SecondDepartmentId")]
    [InverseProperty("AssetLinks")]
    public virtual Company SecondCompany { get; set; }
    [ForeignKey("LinkTypeId")]
    public virtual AssetLinkType AssetLinkType { get; set; }
    [ForeignKey("CreatorId")]
    public virtual User Creator { get; set; }
    [ForeignKey("EditorId")]
    public virtual User Editor { get; set; }

    /// <summary>Second object of the link as id, name and kind.</summary>
    public (int Id, string Name, SecondObjectType Type) GetSecondObject() =>
        SecondAssetId != null ? (SecondAssetId.Value, SecondAsset?.GenerateFullName(true), SecondObjectType.Asset)
        : SecondUserId != null ? (SecondUserId.Value, SecondUser?.Name, SecondObjectType.User)
        : (SecondDepartmentId ?? 0, SecondCompany?.Name, SecondObjectType.Department);

    public string GetSecondAssetType() => SecondAsset?.AssetType?.Name ?? "";

    public static string GetSecondAssetType(vw_AssetLinkView link) => link.SecondAsset?.AssetType?.Name ?? "";

    /// <summary>Kinds of second object offered: assets always, users and departments unless the settings switch them off.</summary>
    public static Dictionary<int, string> GetAssetLinkTypeEnumAsDictionary(Dictionary<string, string> dbSettings) =>
        Enum.GetValues(typeof(AssetLinkTypeEnum)).Cast<AssetLinkTypeEnum>()
            .Where(t => dbSettings == null || !dbSettings.TryGetValue("AssetLinkType" + t, out var v) || v != "0")
            .ToDictionary(t => (int)t, t => ResourceHelper.GeneralResource("AssetLink." + t));

    /// <summary>Links whose first asset the user may see.</summary>
    public static IQueryable<AssetLink> CanView(IQueryable<AssetLink> links, AlraNixDataContext dc, User user)
    {
        var visible = dc.Assets.Where(AlraNix.Domain.Specifications.AssetSpecification.AssetByUser(dc, user).Predicate).Select(a => a.Id);
        return links.Where(l => visible.Contains(l.FirstAssetId));
    }

    /// <summary>Rows of the link view whose first asset the user may see.</summary>
    public static IQueryable<vw_AssetLinkView> CanView(IQueryable<vw_AssetLinkView> links, AlraNixDataContext dc, User user)
    {
        var visible = dc.Assets.Where(AlraNix.Domain.Specifications.AssetSpecification.AssetByUser(dc, user).Predicate).Select(a => a.Id);
        return links.Where(l => visible.Contains(l.FirstAssetId));
    }

    /// <summary>Writes the link event into the history of the linked assets.</summary>
    public void AddLinkEvents(AlraNixDataContext dc, IAlraNixIdentity identity, LinkEvent linkEvent)
    {
        var text = $"{linkEvent}|{AssetLinkType?.Name}|{GetSecondObject().Name}";
        foreach (var asset in new[] { FirstAsset, SecondAsset }.Where(a => a != null))
        {
            var history = LINQHelper.Cast<AssetHistory>(asset);
            history.AssetId = asset.Id;
            history.ParentId = asset.ParentId ?? 0;
            history.Changed = DateTime.Now;
            history.EditorId = identity.Id;
            history.LinkEvents = text;
            dc.AssetHistories.Add(history);
        }
    }
}
