using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace AlraNix.Mvc.Infrastructure
{
    /// <summary>
    /// A select list item that carries extra attributes for its option tag (an anonymous object,
    /// property names with '_' written as '-', e.g. data_level becomes data-level).
    /// </summary>
    public class ActionSelectListItem : SelectListItem
    {
        public object OptionAttributes { get; set; }
    }

    public static class ActionSelectListExtensions
    {
        public static IEnumerable<ActionSelectListItem> ToActonSelectList<T>(this IEnumerable<T> source, Func<T, object> value, Func<T, object> text,
            Func<T, bool> selected, Func<T, object> optionAttributes)
        {
            return source.Select(x => new ActionSelectListItem
            {
                Value = Convert.ToString(value(x), System.Globalization.CultureInfo.InvariantCulture),
                Text = Convert.ToString(text(x), System.Globalization.CultureInfo.InvariantCulture),
                Selected = selected != null && selected(x),
                OptionAttributes = optionAttributes?.Invoke(x)
            }).ToList();
        }
    }
}
