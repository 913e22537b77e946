/*
 * Describes one user field: type id and type name, a sort order kept as a string, display and
 * short names, combobox values and a hint.
 */
namespace AlraNix.Domain.ViewModels
{
    public class UserFieldDetails
    {
        public int Id { get; set; }
        public int FieldTypeId { get; set; }
        public string SortOrder { get; set; }
        public string Name { get; set; }
        public string ComboboxValues { get; set; }
        public string FieldType { get; set; }
        public string Hint { get; set; }
        public string ShortName { get; set; }
    }
}
