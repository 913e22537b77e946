/*
 * Four strings for group and category ids, with a separate Data-prefixed pair.
 */
namespace AlraNix.Domain.ViewModels.Dto
{
    public class UserMetadataDto
    {
        public string DataGroupIds { get; set; }
        public string DataCategoryIds { get; set; }

        public string GroupIds { get; set; }
        public string CategoryIds { get; set; }
    }
}
