/*
 * Flat description of a custom company field: its type id and type name, sort order, names, hint
 * and combobox values. SortOrder is held as a string.
 */
namespace AlraNix.Domain.ViewModels
{
	public class CompanyFieldDetails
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
