/*
 * One setting as key and value strings, with a field type id, display name and description.
 */
#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class SettingsView
    {
        public string? Key { set; get; }
        public string? Value { set; get; }
        public int FieldTypeId { set; get; }
        public string? Name { set; get; }
        public string? Description { set; get; }
    }
}
