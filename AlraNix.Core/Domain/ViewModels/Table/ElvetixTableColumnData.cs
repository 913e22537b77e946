/*
 * A table cell value with a CSS class string.
 */
using Newtonsoft.Json;

namespace AlraNix.Domain.ViewModels.Table
{
    public class ElvetixTableColumnData
    {
        public object Value { get; set; }
        public string Css { get; set; }

        /// <summary>
        /// The value's text, or an empty string when Value is null.
        /// </summary>
        public override string ToString()
            => Value?.ToString() ?? "";
    }
}
