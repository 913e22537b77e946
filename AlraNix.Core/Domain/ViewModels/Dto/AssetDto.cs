/*
 * An IdName asset entry extended with an AssetTypeImage16 string.
 */
namespace AlraNix.Domain.ViewModels.Dto
{
    public class AssetDto : IdName
    {
        public string AssetTypeImage16 { get; set; }
    }
}
