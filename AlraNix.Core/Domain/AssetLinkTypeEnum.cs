/*
 * Three asset link kinds, numbered 1 to 3: asset, user, department.
 */
#nullable disable
namespace AlraNix.Domain
{
    public enum AssetLinkTypeEnum
    {
        AssetAsset = 1,
        AssetUser = 2,
        AssetDepartment = 3
    }
}
