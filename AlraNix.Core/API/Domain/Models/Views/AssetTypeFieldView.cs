/*
 * Describes one custom field of an asset type: its field type id, a required flag, a unit, a hint
 * and an optional list of allowed select values.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class AssetTypeFieldView
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int FieldTypeId { get; set; }
        public bool IsRequired { get; set; }
        public string? Unit { get; set; }
        public string? Hint { get; set; }
        public List<string>? FieldSelectValues { get; set; }
    }
}
