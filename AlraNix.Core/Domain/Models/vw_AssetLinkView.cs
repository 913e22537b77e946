using System;
using AlraNix.Common.Domain;

namespace AlraNix.Domain.Models;

public class vw_AssetLinkView : IEntity
{
    public int Id { get; set; }
    public int FirstAssetId { get; set; }
    public string FirstAssetFullName { get; set; }
    public int LinkTypeId { get; set; }
    public string LinkDescription { get; set; }
    public int? SecondObjectId { get; set; }
    public string SecondObjectFullName { get; set; }
    public int SecondObjectType { get; set; }
    public int? SecondAssetId { get; set; }
    public int? SecondUserId { get; set; }
    public int? SecondDepartmentId { get; set; }
    public int? CreatorId { get; set; }
    public DateTime Created { get; set; }
    public int? EditorId { get; set; }
    public DateTime? Changed { get; set; }
    public Asset FirstAsset { get; set; }
    public Asset SecondAsset { get; set; }
    public Company SecondCompany { get; set; }
    public User SecondUser { get; set; }
    public User Creator { get; set; }
    public User Editor { get; set; }
    public AssetLinkType AssetLinkType { get; set; }
}
