namespace AlraNix.API.Domain.Models.Views
{
    public class AssetLinkTypeView
    {
        public int Id { get; set; }
        public int TypeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Image16 { get; set; }
        public int SortOrder { get; set; }
        public bool IsArchive { get; set; }
        public bool IsLocked { get; set; }
        public int LinkKeyId { get; set; }
    }
}
