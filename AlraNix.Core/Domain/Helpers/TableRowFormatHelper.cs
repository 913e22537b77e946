using System;
using System.Collections.Specialized;
using System.Linq;
using AlraNix.Common.Table;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Проставляет нужные HTML-теги для форматированных данных таблицы
    /// </summary>
    public static class TableRowFormatHelper
    {
        /// <summary>
        /// Добавляет в ячейку таблицы ссылку на заявку
        /// </summary>
        /// <param name="format">Формат данных в таблице</param>
        /// <param name="column">Колонка таблицы</param>
        /// <returns>Формат данных в таблице</returns>
        public static string AddLinkToTaskCell(string format, Column column)
        {
            // The first "<a" and the next ">" bound the anchor's attributes; the anchor tags are
            // then stripped and the cell text is rewrapped in a fresh link that keeps those
            // attributes.
            string property = null;
            if (format != null && format.Contains("<a"))
            {
                property = format.Substring(format.IndexOf("<a", StringComparison.Ordinal) + 2);
                property = property.Substring(0, property.IndexOf(">", StringComparison.Ordinal));
                // Every "</a>" in the cell is removed, not only the one closing the first anchor.
                format = format.Replace("<a" + property + ">", "").Replace("</a>", "");
            }

            var link = string.Empty;
            if (string.IsNullOrEmpty(property))
            {
                // "{@Id}" and "{@columnId}" stay literal placeholders for the table renderer to
                // fill per row; with no format, the cell shows the raw column value.
                link = $"<a class=\"openlink\" href=\"{"Task"}/view/{"{@Id}"}\"><span id=\"{"{@Id}"}\">&nbsp;{format ?? ("{@" + column.Id + "}")}</span></a>";
            }
            else
            {
                // Kept attributes have ".ivp" removed wherever it occurs, e.g. href="x.ivp/1"
                // becomes href="x/1".
                link = $"<a class=\"openlink\" {property.Replace(".ivp", "")}><span id=\"{"{@Id}"}\">&nbsp;{format ?? ("{@" + column.Id + "}")}</span></a>";
            }

            return link;
        }

        /// <summary>
        /// Вычисляет ссылку на выбранное свойство
        /// </summary>
        /// <param name="format">Форматирование, уже вычисленное с учетом шаблонов и т.д.</param>
        /// <param name="tableState">Частичная модель, описывающая поведение данных таблицы</param>
        /// <param name="href">Ссылка по умолчанию</param>
        /// <param name="property">Свойства ссылки, например, ссылка action (чтобы получить href="#")</param>
        /// <returns>Формат данных таблицы</returns>
        public static NameValueCollection AddLinksToCell(this NameValueCollection format, TableState tableState, string href = null, string property = null)
        {
            // Url columns are skipped so they keep their own markup; every other visible column is
            // wrapped, and the collection is changed in place.
            foreach (var column in tableState.VisibleColumns.Where(c => c.Type != ColumnType.Url))
            {
                var propertyString = string.Empty;
                // An existing anchor wins over href and property: its attributes are reused as
                // they stand.
                if (format[column.Id] != null && format[column.Id].Contains("<a"))
                {
                    propertyString = format[column.Id].Substring(format[column.Id].IndexOf("<a", StringComparison.Ordinal) + 2);
                    propertyString = propertyString.Substring(0, propertyString.IndexOf(">", StringComparison.Ordinal));
                    format[column.Id] = format[column.Id].Replace("<a" + propertyString + ">", "").Replace("</a>", "");
                }

                var link = string.Empty;
                if (string.IsNullOrEmpty(propertyString))
                {
                    if (string.IsNullOrEmpty(href))
                    {
                        if (string.IsNullOrEmpty(property))
                        {
                            link = $"<a class=\"openlink\" href=\"{tableState.ControllerName}/view/{"{@Id}"}\"><span id=\"{"{@Id}"}\">&nbsp;{format[column.Id] ?? ("{@" + column.Id + "}")}</span></a>";
                        }
                        else
                        {
                            // With only property given, href is "#" so the link relies on the
                            // extra attributes, e.g. an action handler; {0} in them is the row id.
                            link = $"<a class=\"openlink\" href=\"#\" " + string.Format(property, "{@Id}") + $"><span id=\"{"{@Id}"}\">&nbsp;{format[column.Id] ?? ("{@" + column.Id + "}")}</span></a>";
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(property))
                        {
                            // href is a prefix joined directly to the id, so it must end with its
                            // own separator, e.g. "Task/view/" gives "Task/view/{@Id}".
                            link = $"<a class=\"openlink\" href=\"{href}{"{@Id}"}\"><span id=\"{"{@Id}"}\">&nbsp;{format[column.Id] ?? ("{@" + column.Id + "}")}</span></a>";
                        }
                        else
                        {
                            link = $"<a class=\"openlink\" href=\"{href}{"{@Id}"}\" " + string.Format(property, "{@Id}") + $"><span id=\"{"{@Id}"}\">&nbsp;{format[column.Id] ?? ("{@" + column.Id + "}")}</span></a>";
                        }
                    }
                }
                else
                {
                    link = $"<a class=\"openlink\" {propertyString}><span id=\"{"{@Id}"}\">&nbsp;{format[column.Id] ?? ("{@" + column.Id + "}")}</span></a>";
                }

                format[column.Id] = link;
            }

            return format;
        }
    }
}
