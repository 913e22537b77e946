namespace AlraNix.API.Domain.Models.Views
{
    /// <summary>A setting row with both languages, before one is chosen.</summary>
    public class SettingsViewCache
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public int FieldTypeId { get; set; }
        public string NameEn { get; set; }
        public string NameRu { get; set; }
        public string DescriptionEn { get; set; }
        public string DescriptionRu { get; set; }
    }
}
