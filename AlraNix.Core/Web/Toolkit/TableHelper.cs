using System;

namespace AlraNix.Web.Toolkit
{
    /// <summary>
    /// Классфиксированного средства для работаы с таблицами c сутностями
    /// </summary>
    public static class TableHelper
    {
        /// <summary>
        /// Drawing cell with optional class
        /// </summary>
        /// <param name="value">Cell value</param>
        /// <returns>String with the cell</returns>
        public static string RenderTD(object value)
        {
            return RenderTD(value, null);
        }

        /// <summary>
        /// Drawing cell with optional class
        /// </summary>
        /// <param name="value">Cell value</param>
        /// <param name="classes">Classes</param>
        /// <returns>String with the cell</returns>
        public static string RenderTD(object value, string classes)
        {
            string val = "&nbsp;";
            // Null and DBNull render as a non-breaking space so the cell keeps its height. Other
            // values are HTML-encoded before insertion.
            if (value != null && value != System.DBNull.Value) val = System.Net.WebUtility.HtmlEncode(value.ToString());

            // The class attribute is emitted only when classes is not empty; otherwise the tag
            // keeps a trailing space.
            return string.Format("<td {0}>{1}</td>",
                !string.IsNullOrEmpty(classes) ? "class=\"" + classes + "\"" : "",
                val);
        }
    }
}
