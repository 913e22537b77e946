/*
 * Builds HTML markup as plain strings for form inputs, select lists, links, checkboxes, radios,
 * sortable column headers and schedule pickers. It also formats dates and decimals, turns URLs in
 * text into links, looks up localized resources, renders a Razor view to a string and stores JSON
 * in TempData. Overload chains fill in defaults and funnel into one full method per control, so
 * markup changes belong in the last overload of each chain. The Select family first turns any data
 * source into a DataTable through DataBinder, then reads column 0 as the option value and column 1
 * as its text. Everything is static; ResourceHelper supplies every localized string and
 * AppServicesHelper supplies the view engine and temp-data provider.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using AngleSharp.Io;

using AlraNix.Common;
using AlraNix.Helpers;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;

namespace AlraNix.Web.Toolkit {
    /// <summary>
    /// EscapeQuotes, ReplaceUrlsWithLinks, Put and Get are extension methods, so the class must
    /// stay static and non-nested.
    /// </summary>
    public static class HtmlHelper {
        /// <summary>
        /// Replaces only double quotes with &amp;quot;, so the result fits inside a double-quoted
        /// attribute; angle brackets and ampersands pass through, e.g. a"b becomes a&amp;quot;b.
        /// Null and empty input come back as given.
        /// </summary>
        public static string EscapeQuotes(this string val) {
            if (string.IsNullOrEmpty(val)) return val;
            return val.Replace("\"", "&quot;");
        }

        /// <summary>
        /// Drops the time of day and prints day.month.year with invariant culture, e.g. 14:30 on
        /// the fifth of March gives 05.03 followed by the year; a null date yields an empty string,
        /// not null.
        /// </summary>
        public static string GetDate(DateTime? date) {
            if (date.HasValue) {
                var d = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day);
                return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            return "";
        }

        /// <summary>
        /// Encodes only &lt; and &gt;, leaving quotes and ampersands unchanged; null or empty input
        /// is returned as is.
        /// </summary>
        public static string EscapeHtml(string val) {
            return string.IsNullOrEmpty(val) ? val : val.Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Text-input shortcuts forward to the int-maxlength Input overload with no class, a
        /// maxlength of 0 (attribute left out) and the field enabled.
        /// </summary>
        public static string TextInput(string id, object value) {
            return Input("text", id, value, "", 0, false);
        }

        public static string TextInput(string id, object value, string classes, int maxlength) {
            return Input("text", id, value, classes, maxlength, false);
        }

        public static string TextInput(string id, object value, string classes, int maxlength, bool disabled) {
            return Input("text", id, value, classes, maxlength, disabled);
        }

        /// <summary>
        /// Hidden fields use the same Input builder with maxlength 0, so no length attribute is
        /// written.
        /// </summary>
        public static string HiddenInput(string id, object value, string classes) {
            return Input("hidden", id, value, classes, 0, false);
        }

        public static string HiddenInput(string id, object value) {
            return Input("hidden", id, value, null, 0, false);
        }

        /// <summary>
        /// Writes id and name with the same text, so the posted field key equals the element id.
        /// maxlength is added only above zero, class only when non-empty, and disabled="true" only
        /// when set. For example type text, id Name and value 5 give &lt;input id="Name"
        /// name="Name" type="text" value="5"/&gt;.
        /// </summary>
        public static string Input(string type, string id, object value, string classes, int maxlength, bool disabled) {
            var sb = new StringBuilder();
            sb.Append("<input id=\"").Append(id).Append("\" name=\"").Append(id).Append("\" type=\"").Append(type).Append("\"");
            if (maxlength > 0) sb.Append("maxlength=\"").Append(maxlength).Append("\"");
            // Convert.ToString turns null into an empty string, so a null value omits the value
            // attribute entirely; double quotes inside the value become &quot;.
            if (!string.IsNullOrEmpty(Convert.ToString(value))) sb.Append(" value=\"").Append(Convert.ToString(value).Replace("\"", "&quot;")).Append("\"");
            if (!string.IsNullOrEmpty(classes)) sb.Append(" class=\"").Append(classes).Append("\"");
            if (disabled) sb.Append(" disabled=\"true\"");
            sb.Append("/>");
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as the maxlength overload, but a caller-supplied attribute string is
        /// appended straight after the type attribute, so it must bring its own leading space and
        /// quoting.
        /// </summary>
        public static string Input(string type, string id, object value, string classes, string customattributes, bool disabled) {
            var sb = new StringBuilder();
            sb.Append("<input id=\"").Append(id).Append("\" name=\"").Append(id).Append("\" type=\"").Append(type).Append("\"");
            if (!string.IsNullOrEmpty(customattributes)) sb.Append(customattributes);
            if (!string.IsNullOrEmpty(Convert.ToString(value))) sb.Append(" value=\"").Append(Convert.ToString(value).Replace("\"", "&quot;")).Append("\"");
            if (!string.IsNullOrEmpty(classes)) sb.Append(" class=\"").Append(classes).Append("\"");
            if (disabled) sb.Append(" disabled=\"true\"");
            sb.Append("/>");
            return sb.ToString();

        }

        /// <summary>
        /// Passing 0 rows and 0 cols makes the full overload leave both attributes out.
        /// </summary>
        public static string TextArea(string id, object value, string classes) {
            return TextArea(id, value, classes, 0, 0);
        }

        /// <summary>
        /// Each optional attribute becomes an empty string when absent, so the format always fills
        /// its three slots and only leaves extra blanks. The content is HTML-encoded, so a&lt;b
        /// shows literally, and a null value gives an empty textarea.
        /// </summary>
        public static string TextArea(string id, object value, string classes, int rows, int cols) {
            var selclass = string.IsNullOrEmpty(classes) ? "" : "class=\"" + classes + "\"";
            var selrows = rows > 0 ? " rows=\"" + rows + "\"" : "";
            var selcols = cols > 0 ? " cols=\"" + cols + "\"" : "";
            return string.Format("<textarea id=\"{0}\" name=\"{0}\" {1} {2} {3}>{4}</textarea>", id, selclass, selrows, selcols, HttpUtility.HtmlEncode(Convert.ToString(value)));
        }

        /// <summary>Генерация выпадающего списка</summary>
        public static string Select(
            string id, object dataSource, string textField, string valueField, object selectedValue, string classes) {
            // The short forms pass empty first-option text and value, so an empty leading <option>
            // is still rendered; only the exact firstText NONE suppresses it.
            return Select(id, dataSource, textField, valueField, selectedValue, classes, "", "", false, false);
        }

        /// <summary>
        /// readOnly alone renders the select disabled and, because disabled stays false, also
        /// writes a hidden field carrying selectedValue.
        /// </summary>
        public static string Select(string id, object dataSource, string textField, string valueField, object selectedValue, string classes, bool readOnly) {
            return Select(id, dataSource, textField, valueField, selectedValue, classes, "", "", readOnly, false);
        }

        /// <summary>
        /// With readOnly and disabled both true, the select is disabled and no hidden field is
        /// written, so nothing is posted under this id.
        /// </summary>
        public static string Select(
          string id, object dataSource, string textField, string valueField, object selectedValue, string classes, bool readOnly, bool disabled) {
            return Select(id, dataSource, textField, valueField, selectedValue, classes, "", "", readOnly, disabled);
        }

        public static string Select(string id, object dataSource, string textField, string valueField, object selectedValue,
            string classes, string firstText, string firstValue, bool readOnly) {
            return Select(id, dataSource, textField, valueField, selectedValue, classes, firstText, firstValue, readOnly, false);
        }

        /// <summary>
        /// addParams defaults to empty, adding no extra attributes to the select tag.
        /// </summary>
        public static string Select(string id, object dataSource, string textField, string valueField, object selectedValue,
            string classes, string firstText, string firstValue, bool readOnly, bool disabled) {
            return Select(id, dataSource, textField, valueField, selectedValue, classes, firstText, firstValue, readOnly, disabled, "");
        }

        /// <summary>
        /// Converts the data source into a DataTable with DataBinder.EvalDataSource, using the text
        /// and value field names, then hands it to the table-based overload.
        /// </summary>
        public static string Select(string id, object dataSource, string textField, string valueField, object selectedValue,
            string classes, string firstText, string firstValue, bool readOnly, bool disabled, string addParams) {
            var dt = DataBinder.EvalDataSource(dataSource, textField, valueField);
            return Select(id, dataSource, textField, valueField, selectedValue, classes,
                  firstText, firstValue, readOnly, disabled, addParams, dt);
        }

        /// <summary>
        /// Writes the opening tag, an optional leading option, one option per table row and, for
        /// read-only lists, a hidden copy of the selection. Column 0 of each row is the value and
        /// column 1 the displayed text, so the table needs at least two columns in that order.
        /// readOnly is what renders the select disabled; the disabled argument only decides whether
        /// the hidden field is added.
        /// </summary>
        public static string Select(string id, object dataSource, string textField, string valueField, object selectedValue,
            string classes, string firstText, string firstValue, bool readOnly, bool disabled, string addParams, DataTable table) {
            var sb = new StringBuilder();
            sb.Append("<select id=\"").Append(id).Append("\" name=\"").Append(id).Append("\"");
            if (!string.IsNullOrEmpty(classes)) sb.Append(" class=\"").Append(classes).Append("\"");
            if (!string.IsNullOrEmpty(addParams)) sb.Append(" ").Append(addParams);

            if (readOnly) sb.Append(" disabled=\"true\"");
            sb.Append(" autocomplete=\"off\"");
            sb.Append(">");

            // Any firstText other than the exact string NONE, including null or empty, emits a
            // leading option; its value and text are written without encoding.
            if (firstText != "NONE")
                sb.AppendFormat("<option value=\"{0}\">{1}</option>", firstValue, firstText);

            // Each option goes on its own tab-indented line; the selected slot is either empty or
            // selected="true" with surrounding spaces.
            string OPTION_TEMPLATE = "\t\t<option value=\"{0}\" {1}>{2}</option>" + Environment.NewLine;
            foreach (DataRow row in table.Rows) {
                var selected = string.Empty;
                // Option text is fully HTML-encoded, while the value only has its double quotes
                // escaped.
                var text = HttpUtility.HtmlEncode(row[1].ToString());

                var value = EscapeQuotes(row[0].ToString());
                // Compares the quote-escaped, trimmed strings, so a row value 7 matches a
                // selectedValue of int 7 or " 7 ". Several rows with equal values would all be
                // marked selected, and a null selectedValue selects nothing.
                if (selectedValue != null && value.Trim() == EscapeQuotes(selectedValue.ToString()).Trim())
                    selected = " selected=\"true\" ";

                sb.AppendFormat(OPTION_TEMPLATE, value, selected, text);
            }
            sb.Append("</select>");
            // The hidden input takes the select's name but not its id and encodes the value; a
            // null selectedValue posts an empty string.
            if (readOnly && !disabled) { // иначе выбранное значение не будет передано
                sb.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", id, HttpUtility.HtmlEncode(Convert.ToString(selectedValue)));
            }
            return sb.ToString();
        }

        /// <summary>Генерация выпадающего списка с поиском по словарю Ресурсов</summary>
        public static string SelectResource(string id, object dataSource, string textField, string valueField, object selectedValue,
          string classes, string firstText = null, string firstValue = null, bool readOnly = false, bool disabled = false, string addParams = null, DataTable table = null) {
            // Produces the same markup as the table-based Select but treats each row's column 1 as
            // a dotted ClassName.ResourceName key and resolves it through Resource. Every row's
            // text must hold exactly one dot, or Resource throws ArgumentException and the whole
            // list fails. The optional firstText defaults to null, which is not NONE, so an empty
            // leading option appears unless NONE is passed.
            table = DataBinder.EvalDataSource(dataSource, textField, valueField);
            var sb = new StringBuilder();
            sb.Append("<select id=\"").Append(id).Append("\" name=\"").Append(id).Append("\"");
            if (!string.IsNullOrEmpty(classes)) 
                sb.Append(" class=\"").Append(classes).Append("\"");

            if (!string.IsNullOrEmpty(addParams))
                sb.Append(" ").Append(addParams);

            if (readOnly) 
                sb.Append(" disabled=\"true\"");

            sb.Append(" autocomplete=\"off\"");
            sb.Append(">");

            if (firstText != "NONE")
                sb.AppendFormat("<option value=\"{0}\">{1}</option>", firstValue, firstText);

            string OPTION_TEMPLATE = "\t\t<option value=\"{0}\" {1}>{2}</option>" + Environment.NewLine;
            int i = 1;
            foreach (DataRow row in table.Rows) {
                var selected = string.Empty;

                // Every [?] substring in the resolved text is removed before HTML encoding, e.g. a
                // resolved Open[?] is shown as Open.
                var text = HttpUtility.HtmlEncode(Resource(row[1].ToString()).Replace("[?]", string.Empty));

                var value = EscapeQuotes(row[0].ToString());
                if (selectedValue != null && value.Trim() == EscapeQuotes(selectedValue.ToString()).Trim())
                    selected = " selected=\"true\" ";

                sb.AppendFormat(OPTION_TEMPLATE, value, selected, text);
                i++;
            }
            sb.Append("</select>");
            if (readOnly && !disabled) { // иначе выбранное значение не будет передано
                sb.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", id, HttpUtility.HtmlEncode(Convert.ToString(selectedValue)));
            }
            return sb.ToString();
        }

        /// Генерация выпадающего деревовидного списка
        public static string TreeViewSelect(string id, object dataSource, string textField, string valueField, object selectedValue,
          string classes, string firstText, string firstValue, bool readOnly, bool disabled, string addParams) {
            // Builds the table with EvalDataSourceForTreeView and an extra Level field name, then
            // renders it with the ordinary table-based Select, so the order and text DataBinder
            // places in columns 0 and 1 decide what the list looks like.
            var dt = DataBinder.EvalDataSourceForTreeView(dataSource, textField, valueField, "Level");
            return Select(id, dataSource, textField, valueField, selectedValue, classes,
                firstText, firstValue, readOnly, disabled, addParams, dt);
        }

        /// <summary>
        /// Integer selections become invariant-culture strings so they can be compared with the row
        /// values' text; a null array becomes empty, meaning nothing is selected. isAll is false
        /// here, so an empty selection shows the Select caption.
        /// </summary>
        public static string MultipleSelect(string id, object dataSource, string textField, string valueField, int[] selectedValues, string classes, bool readOnly, string labelForTitle = "") {
            if (selectedValues == null) selectedValues = new int[] { };
            return MultipleSelect(id, dataSource, textField, valueField, selectedValues.Select(s => s.ToString(CultureInfo.InvariantCulture)).ToArray(), classes, readOnly, false, labelForTitle);
        }

        /// <summary>
        /// Same conversion with isAll passed along; labelForTitle and isAll sit in swapped
        /// positions compared with the string overload.
        /// </summary>
        public static string MultipleSelect(string id, object dataSource, string textField, string valueField, int[] selectedValues, string classes, bool readOnly, string labelForTitle, bool isAll) {
            if (selectedValues == null) selectedValues = new int[] { };
            return MultipleSelect(id, dataSource, textField, valueField, selectedValues.Select(s => s.ToString(CultureInfo.InvariantCulture)).ToArray(), classes, readOnly, isAll, labelForTitle);
        }

        /// <summary>
        /// Renders a multi-select carrying the hidden class and, unless classes contain nolink,
        /// prepends a title div whose link shows the selected texts and carries the select id in
        /// data-target-id. Read-only lists also get one hidden input per selected value.
        /// </summary>
        public static string MultipleSelect(string id, object dataSource, string textField, string valueField, string[] selectedValues, string classes, bool readOnly, bool isAll, string labelForTitle = "") {
            var sb = new StringBuilder();
            sb.Append("<select id=\"").Append(id).Append("\" name=\"").Append(id).Append("\"");
            // hidden is always the first class, and classes is appended even when null, giving
            // class="hidden ".
            sb.Append(" class=\"hidden ").Append(classes).Append("\"");
            if (readOnly) sb.Append(" disabled=\"true\"");
            sb.Append(" multiple=\"true\" autocomplete=\"off\">");

            string optionTemplate = "\t\t<option value=\"{0}\" {1}>{2}</option>" + Environment.NewLine;
            var dt = DataBinder.EvalDataSource(dataSource, textField, valueField);

            var selectedList = new List<string>();

            foreach (DataRow row in dt.Rows) {
                var selected = string.Empty;
                var text = row[1].ToString();
                var value = row[0].ToString();
                // Matching is exact, case-sensitive string equality with no trimming, unlike
                // Select; matched texts are collected in row order for the caption.
                if (selectedValues != null && selectedValues.Any(obj => value == obj)) {
                    selectedList.Add(text);
                    selected = " selected=\"true\" ";
                }

                // Here both value and text are HTML-encoded, whereas Select only escapes quotes in
                // values.
                sb.AppendFormat(optionTemplate, HttpUtility.HtmlEncode(value), selected, HttpUtility.HtmlEncode(text));
            }
            sb.Append("</select>");

            string shortAdd = "";
            // A class containing inline-block adds the inline modifier, e.g. classes "x
            // inline-block" produce the title class "checklisttitle inline".
            if (classes != null && classes.IndexOf("inline-block", StringComparison.Ordinal) != -1) { shortAdd += " inline"; }

            // Both checks are ordinal substring searches, so any class text containing nolink
            // skips the title.
            if (classes == null || classes.IndexOf("nolink", StringComparison.Ordinal) < 0) {
                // Caption priority is the comma-joined selected texts, then the All resource when
                // isAll is set, then the Select resource; the third arguments are the default
                // values passed to ResourceHelper.
                var selCaption = (selectedList.Count > 0) ? string.Join(", ", selectedList.ToArray()) : isAll ? Resource("Common", "All", "Все") : Resource("Common", "Select", "Выбрать");
                // Long captions are cut to 90 characters before encoding, e.g. a 120-character
                // join becomes 90 characters plus ..., 93 in all; encoding afterwards keeps
                // entities from being split.
                if (selCaption.Length > 90) selCaption = selCaption.Substring(0, 90) + "...";
                selCaption = HttpUtility.HtmlEncode(selCaption);

                // With rows, a read-only list gets plain NotDefined text instead of a link, even
                // when items are selected, while an editable list gets the linked caption plus an
                // optional label span; with no rows the title always says NotDefined.
                if (dt.Rows.Count > 0) {
                    // Inserting at position 0 places the title ahead of the select markup already
                    // built.
                    sb.Insert(0, (readOnly) ? Resource("Common", "NotDefined", "Не заданы") : string.Format(
                        "<div class=\"checklisttitle{0}\">{3}<a data-target-id=\"{2}\" href=\"#\" title=\"{1}\">{1}</a></div>",
                        shortAdd, selCaption, id, !string.IsNullOrEmpty(labelForTitle) ? "<span class=\"checkTitleName\">" + labelForTitle + "</span>" : ""));
                }
                else {
                    sb.Insert(0, string.Format("<div class=\"checklisttitle{0}\">{1}</div>", shortAdd, Resource("Common", "NotDefined", "Не заданы")));
                }
            }

            // Each passed value gets its own hidden input under the select's name, including
            // values that matched no row.
            if (readOnly && selectedValues != null) {
                foreach (string value in selectedValues) {
                    sb.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", id, HttpUtility.HtmlEncode(value));
                }
            }

            return sb.ToString();
        }

        public static string Link(string href, string text) {
            return Link(href, text, null, null);
        }

        public static string Link(string href, string text, string classes) {
            return Link(href, text, classes, null);
        }

        /// <summary>
        /// href, text, classes and target are inserted without encoding, so text may carry markup;
        /// target and class are added only when non-empty.
        /// </summary>
        public static string Link(string href, string text, string classes, string target) {
            var sb = new StringBuilder();
            sb.Append("<a href=\"" + href + "\"");
            if (!string.IsNullOrEmpty(target)) sb.Append(" target=\"").Append(target).Append("\"");
            if (!string.IsNullOrEmpty(classes)) sb.Append(" class=\"").Append(classes).Append("\"");
            sb.Append(">").Append(text).Append("</a>");
            return sb.ToString();
        }

        /// <summary>
        /// The nullable-selected overloads treat null as unchecked; every path ends in the
        /// six-argument bool overload.
        /// </summary>
        public static string Checkbox(string id, object value) {
            return Checkbox(id, value, null, false);
        }

        public static string Checkbox(string id, object value, string classes, bool selected) {
            return Checkbox(id, value, classes, selected, false);
        }

        public static string Checkbox(string id, object value, string classes, bool? selected) {
            return Checkbox(id, value, classes, selected ?? false, false);
        }

        public static string Checkbox(string id, object value, string classes, bool selected, bool multiple) {
            return Checkbox(id, value, classes, selected, multiple, null);
        }

        public static string Checkbox(string id, object value, string classes, bool? selected, bool multiple) {
            return Checkbox(id, value, classes, selected ?? false, multiple, null);
        }

        public static string Checkbox(string id, object value, string classes, bool? selected, bool multiple, string addparams) {
            return Checkbox(id, value, classes, selected ?? false, multiple, addparams);
        }

        /// <summary>
        /// The name is always id, so several boxes share one posted key; with multiple set, the
        /// element id becomes id plus the value text, e.g. id Role and value 3 give Role3. The
        /// format always writes the class, checked and addparams slots, leaving blanks when they
        /// are empty.
        /// </summary>
        public static string Checkbox(string id, object value, string classes, bool selected, bool multiple, string addparams) {
            var dynId = id + (value != null ? value.ToString() : null);
            var selClasses = string.IsNullOrEmpty(classes) ? "" : "class=\"" + classes + "\"";
            var selSelected = selected ? " checked" : "";
            return string.Format("<input type=\"checkbox\" id=\"{0}\" name=\"{1}\" value=\"{2}\" {3} {4} {5}/>", multiple ? dynId : id, id, HttpUtility.HtmlEncode(Convert.ToString(value)), selClasses, selSelected, addparams);
        }

        /// <summary>
        /// The label's for attribute points at the plain id, so it matches the box only when
        /// multiple is false; the label text goes in unencoded.
        /// </summary>
        public static string CheckboxWithLabel(string id, object value, string lable, string classes, bool? selected, bool multiple, string addparams) {
            var checkbox = Checkbox(id, value, classes, selected ?? false, multiple, addparams);
            return $"{checkbox}<label for=\"{id}\" class=\"center-label user-select-none \">{lable}</label>";
        }

        /// <summary>
        /// classes is written into the tag as a raw attribute string, not wrapped in class="...",
        /// so it must already be a full attribute such as class="btn"; onclick and text are
        /// inserted unencoded.
        /// </summary>
        public static string Button(string type, string id, string onclick, string text, string classes) {
            string selClasses = !string.IsNullOrEmpty(classes) ? classes : "";
            return string.Format(
              "<button type=\"{0}\" id=\"{1}\" name=\"{1}\" onclick=\"{2}\" {3}>{4}</button>",
              type, id, onclick, selClasses, text);
        }

        /// <summary>
        /// The id is name plus the encoded value, e.g. name Mode and value 2 give Mode2, so radios
        /// in one group share the name but get distinct ids.
        /// </summary>
        public static string Radio(string name, object value, bool selected) {
            var selSelected = selected ? " checked" : "";
            return string.Format(
                "<input type=\"radio\" id=\"{0}{1}\" name=\"{0}\" value=\"{1}\" {2} />",
                name, HttpUtility.HtmlEncode(Convert.ToString(value)), selSelected);
        }

        public static string Radio(string name, object value, bool selected, string label) {
            return Radio(name, value, selected, label, null);
        }

        public static string Radio(string name, object value, bool selected, string label, string classes) {
            return Radio(name, value, selected, label, classes, null);
        }

        /// <summary>
        /// The label wraps the input and targets the same name-plus-value id; class is always
        /// written (empty when classes is null), and the label text and addparams go in unencoded.
        /// </summary>
        public static string Radio(string name, object value, bool selected, string label, string classes, string addparams) {
            var selSelected = selected ? " checked" : "";
            var selClasses = string.IsNullOrEmpty(classes) ? "" : classes;
            return string.Format(
                "<label class=\"radio\" for=\"{0}{1}\"><input type=\"radio\" id=\"{0}{1}\" name=\"{0}\" value=\"{1}\" {2} class=\"{4}\" {5}/>{3}</label>",
                name, HttpUtility.HtmlEncode(Convert.ToString(value)), selSelected, label, selClasses, addparams);
        }

        /// <summary>
        /// Opens an &lt;li&gt; without closing it; the caller writes the content and the closing
        /// tag.
        /// </summary>
        public static string ListItem(string id, string classes) {
            return string.Format("<li id=\"{0}\" class=\"{1}\">", id, classes);
        }

        /// <summary>
        /// Picks the sort marker class from the current orderby text: any occurrence of column
        /// gives asc, and a match of the descending form overrides it with desc. For a multi-column
        /// key each comma gets desc before it, e.g. column a,b is searched as "a desc,b desc".
        /// Matching is by substring of orderby, and the link calls a page-level orderby function
        /// with the column.
        /// </summary>
        public static string ColumnHeader(string column, string name, string orderby) {
            string order = string.Empty;
            if (!string.IsNullOrEmpty(orderby)) {
                if (orderby.Contains(column)) order = "asc";
                if (orderby.Contains(column.Replace(",", " desc,") + " desc")) order = "desc";
            }

            return string.Format("<a href=\"javascript:orderby('{0}')\" class=\"{2}\">{1}</a>", column, name, order);
        }

        /// <summary>
        /// Whole numbers print with no decimals in invariant culture, e.g. 12.00m gives 12; others
        /// use the current culture's f format with its default decimal digits, e.g. 3.456 gives
        /// 3.46 under en-US and 3,46 under ru-RU.
        /// </summary>
        public static string FormatDecimal(decimal dec, int digits) {
            decimal val = Math.Truncate(dec);
            if (dec - val == 0) {
                return val.ToString(CultureInfo.InvariantCulture);
            }
            return string.Format(CultureInfo.CurrentCulture, "{0:f}", dec);
        }

        /// <summary>
        /// A null value stays null rather than becoming an empty string.
        /// </summary>
        public static string FormatDecimal(decimal? dec, int digits) {
            if (dec.HasValue) {
                return FormatDecimal(dec.Value, digits);
            }
            return null;
        }

        /// <summary>
        /// Parses with en-US rules, so a dot is the decimal separator and commas group digits, e.g.
        /// "1,234.5" becomes 1234.5 and prints as 1234.50 under en-US. A failed parse leaves zero,
        /// so unparsable or null text returns "0".
        /// </summary>
        public static string FormatDecimal(string dec, int digits) {
            decimal val;
            decimal.TryParse(dec, NumberStyles.Number, new CultureInfo("en-US"), out val);
            decimal int_val = Math.Truncate(val);
            if (val - int_val == 0) {
                return int_val.ToString(CultureInfo.InvariantCulture);
            }
            return string.Format(CultureInfo.CurrentCulture, "{0:f}", val);
        }

        /// <summary>
        /// Runs two passes. The first wraps URLs followed by ., ,, ; or ) and then whitespace,
        /// leaving that punctuation outside the link. The second wraps the remaining URLs that are
        /// not preceded by a quote or &gt;, which skips the href and link text the first pass
        /// produced. The appended space lets a URL at the very end still meet the first pattern's
        /// lookahead, and it stays in the returned string.
        /// </summary>
        public static string ReplaceUrlsWithLinks(this string text) {
            text += " ";
            Regex urlRegex = new Regex(@"(http(s)?://([а-яА-яa-zA-Z0-9\-\.])+([а-яА-яa-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))", RegexOptions.IgnoreCase);
            Regex urlRegex2 = new Regex(@"((?<![\""\>])http(s)?://([а-яА-яa-zA-Z0-9\-\.])+([а-яА-яa-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))", RegexOptions.IgnoreCase);
            var res = urlRegex.Replace(text, @"<a href=""$1"">$1</a>");
            return urlRegex2.Replace(res, @"<a href=""$1"">$1</a>");
        }

        /// <summary>
        /// Expects exactly one dot, e.g. TaskRepeat.Monday splits into class TaskRepeat and name
        /// Monday; no dot or several dots throw ArgumentException, and a null key throws from
        /// Split.
        /// </summary>
        public static string Resource(string classResourceKey) {
            var keys = classResourceKey.Split('.');
            if (keys == null || keys.Length != 2)
                throw new ArgumentException(string.Format("{0} is not valid resource key. Provide key in \"ResourceClass.ResourceName\" format!", classResourceKey));
            return Resource(keys[0], keys[1]);
        }

        public static string Resource(string classKey, string resourceKey) {
            return Resource(classKey, resourceKey, null);
        }

        /// <summary>
        /// All lookups go to the AlraNix.Resources set through ResourceHelper; the two-argument
        /// form passes a null default.
        /// </summary>
        public static string Resource(string classKey, string resourceKey, string defaultValue) {
            return ResourceHelper.Resource("AlraNix.Resources", classKey, resourceKey, defaultValue);
        }

        #region MonthDays

        public static string MonthDays() {
            return MonthDays(null);
        }

        /// <summary>
        /// Lays out days 1 to 31 as four full rows of seven, then a row holding 29 to 31 and a
        /// four-cell filler. Each div's id and text are the day number, and it gets class checked
        /// when that number appears in the comma-separated selection. Entries must match exactly,
        /// so "1, 2" marks 1 but not 2 because of the space.
        /// </summary>
        public static string MonthDays(string selectedValues) {
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(selectedValues)) {
                list = selectedValues.Split(',').ToList();
            }

            var value = 1;
            var sb = new StringBuilder();
            sb.Append("<table id=\"calendartable\" class=\"calendar\">");
            for (int i = 0; i < 4; i++) {
                sb.Append("<tr>");
                for (int j = 0; j < 7; j++) {
                    sb.Append(string.Format("<td><div id=\"{0}\" {1}>{0}</div></td>", value, list.Contains(value.ToString(CultureInfo.InvariantCulture)) ? "class=\"checked\"" : ""));
                    value++;
                }
                sb.Append("</tr>");
            }
            sb.Append("<tr>");
            for (int j = 0; j < 3; j++) {
                sb.Append(string.Format("<td><div id=\"{0}\" {1}>{0}</div></td>", value, list.Contains(value.ToString(CultureInfo.InvariantCulture)) ? "class=\"checked\"" : ""));
                value++;
            }
            sb.Append("<td colspan=\"4\"></td>");
            sb.Append("</tr>");
            sb.Append("</table>");
            return sb.ToString();
        }

        #endregion

        #region WeekDays

        public static string WeekDays() {
            return WeekDays(null);
        }

        /// <summary>
        /// Monday to Saturday use ids 1 to 6 and Sunday uses 0, the same numbers System.DayOfWeek
        /// uses, while the display still starts with Monday; labels come from TaskRepeat resources
        /// and selection matching works as in MonthDays.
        /// </summary>
        public static string WeekDays(string selectedValues) {
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(selectedValues)) {
                list = selectedValues.Split(',').ToList();
            }

            var sb = new StringBuilder();
            sb.Append("<table id=\"weekdaystable\" class=\"weekdaystable\"><tr>");
            sb.Append(string.Format("<td><div id=\"1\" {1}>{0}</div></td>", Resource("TaskRepeat.Monday"), list.Contains("1") ? "class=\"checked\"" : ""));
            sb.Append(string.Format("<td><div id=\"2\" {1}>{0}</div></td>", Resource("TaskRepeat.Tuesday"), list.Contains("2") ? "class=\"checked\"" : ""));
            sb.Append(string.Format("<td><div id=\"3\" {1}>{0}</div></td>", Resource("TaskRepeat.Wednesday"), list.Contains("3") ? "class=\"checked\"" : ""));
            sb.Append(string.Format("<td><div id=\"4\" {1}>{0}</div></td>", Resource("TaskRepeat.Thursday"), list.Contains("4") ? "class=\"checked\"" : ""));
            sb.Append(string.Format("<td><div id=\"5\" {1}>{0}</div></td>", Resource("TaskRepeat.Friday"), list.Contains("5") ? "class=\"checked\"" : ""));
            sb.Append(string.Format("<td><div id=\"6\" {1}>{0}</div></td>", Resource("TaskRepeat.Saturday"), list.Contains("6") ? "class=\"checked\"" : ""));
            sb.Append(string.Format("<td><div id=\"0\" {1}>{0}</div></td>", Resource("TaskRepeat.Sunday"), list.Contains("0") ? "class=\"checked\"" : ""));
            sb.Append("</tr></table>");
            return sb.ToString();
        }

        #endregion

        #region AnnuallyDays

        public static string AnnuallyDays() {
            return AnnuallyDays(null);
        }

        /// <summary>
        /// Unlike the other pickers, an empty string is split too, giving one empty entry that
        /// simply fails parsing. Each entry is read as day.month, e.g. 5.3 is the fifth of March;
        /// entries without exactly one dot, non-numeric parts or impossible days are dropped
        /// without notice. Dates are deduplicated and sorted by month, then day, before rendering.
        /// </summary>
        public static string AnnuallyDays(string selectedValues) {
            List<string> list = new List<string>();
            if (selectedValues != null) {
                list = selectedValues.Split(',').ToList();
            }

            var sb = new StringBuilder();
            sb.Append("<ul id=\"ulannuallydays\">");

            var dates = new List<DateTime>();
            foreach (string s in list) {
                string[] datestr = s.Split('.');
                if (datestr.Length == 2) {
                    var day = 0;
                    var month = 0;
                    if (int.TryParse(datestr[0], out day) && int.TryParse(datestr[1], out month)) {
                        try {
                            // A fixed leap year lets 29.2 through; an invalid day or month makes
                            // the constructor throw, and the empty catch skips that entry.
                            var d = new DateTime(2024, month, day);
                            dates.Add(d);
                        }
                        catch {

                        }

                    }
                }
            }

            foreach (DateTime date in dates.Distinct().OrderBy(s => s)) {
                // The li id is day_month, e.g. 5_3, and the text uses the d MMMM pattern in the
                // current culture; the trash link calls a page-level removeDate.
                sb.AppendFormat("<li id=\"{0}_{1}\">{2:d MMMM}<span class=\"hover\"><a onclick=\"removeDate($(this)); return false;\"><img src=\"img/trash.gif\"></a></span></li>", date.Day, date.Month, date);
            }

            sb.Append("</ul>");
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Strips quotes, commas, apostrophes, brackets, spaces, underscores and dots, e.g. "St.
        /// John's [A]" becomes StJohnsA; a null input throws.
        /// </summary>
        public static string ShortLiName(string li) {
            return EscapeQuotes(li.Replace("\"", "").Replace(",", "").Replace("'", "").Replace("[", "").Replace("]", "").Replace(" ", "").Replace("_", "").Replace(".", ""));
        }

        public static string ShortNameAttr(string li) {
            return string.Format(" shortname=\"{0}\"", ShortLiName(li));
        }

        /// <summary>
        /// Writes the same shortname attribute as ShortNameAttr but keeps the text, replacing
        /// double quotes with %22 and commas with %20, e.g. a,b becomes a%20b.
        /// </summary>
        public static string NameAttr(string li) {
            return string.Format(" shortname=\"{0}\"", EscapeQuotes(li.Replace("\"", "%22").Replace(",", "%20")));
        }

        public static string FormatUrl(string val) {
            var res = EscapeQuotes(val);
            try {
                var uri = new UriBuilder(res);
                return uri.Uri.AbsoluteUri;
            }
            catch (Exception) {
                return res;
            }
        }

        /// <summary>
        /// Renders a view outside a controller: it builds a bare ActionContext, finds the view by
        /// name through the registered IRazorViewEngine and writes it synchronously into a
        /// StringWriter. The model goes in a fresh ViewDataDictionary, and hamlViewData travels
        /// under the HamlViewData key.
        /// </summary>
        public static string RenderRazorView<TModel>(HttpContext context, string controllerName, string viewName, TModel model, ViewData hamlViewData) {
            ActionContext actionContext = GetDefaultActionContext(context);
            var provider = AppServicesHelper.Services.GetService<IRazorViewEngine>();
            var tempDataProvider = AppServicesHelper.Services.GetService<ITempDataProvider>();

            var viewResult = provider.FindView(actionContext, viewName, false);
            // A missing view throws InvalidOperationException naming the view rather than
            // returning empty text.
            if (!viewResult.Success) {
                throw new InvalidOperationException("Не нашел view= " + viewName);
            }

            var view = viewResult.View;
            using (var stringWriter = new StringWriter()) {

                // Empty metadata and model state are enough here, since the view data carries only
                // the model and the one extra entry added below.
                ViewDataDictionary<TModel> vdd =
                      new ViewDataDictionary<TModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) {
                          Model = model
                      };
                vdd.TemplateInfo.HtmlFieldPrefix = "";

                // Temp data is built for the current request through the registered provider, so
                // the view can read and write TempData as usual.
                var viewContext = new ViewContext(actionContext, view,
                      vdd,
                      new TempDataDictionary(context, tempDataProvider), stringWriter, new HtmlHelperOptions()){
                    HttpContext = context
                };
                viewContext.ViewData["HamlViewData"] = hamlViewData;
                viewContext.Writer = stringWriter;
                // GetAwaiter().GetResult blocks until rendering ends and rethrows the view's own
                // exception rather than an AggregateException.
                view.RenderAsync(viewContext).GetAwaiter().GetResult();
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Empty route data and a blank descriptor carry no controller or action values, so view
        /// lookup depends only on the name given.
        /// </summary>
        public static ActionContext GetDefaultActionContext(HttpContext context) {
            return new ActionContext(context, new RouteData(), new ActionDescriptor());
        }

        /// <summary>
        /// Stores value as a JSON string under key, the form Get reads back; a serialization
        /// failure is swallowed and leaves the key as it was.
        /// </summary>
        public static void Put<T>(this ITempDataDictionary tempData, string key, T value) where T : class {
            try {
                tempData[key] = JsonConvert.SerializeObject(value);
            }
            catch {}
        }

        /// <summary>
        /// Reads the key without throwing when it is absent, then deserializes the string into T; a
        /// missing key, a null entry, a non-string entry or bad JSON all give null. Reading through
        /// TryGetValue marks the entry as read, so TempData removes it at the end of the request
        /// unless it is kept.
        /// </summary>
        public static T Get<T>(this ITempDataDictionary tempData, string key) where T : class {
            var o = tempData;

            object status;
            o.TryGetValue(key, out status);

            try {
                return status == null ? null : JsonConvert.DeserializeObject<T>((string)status);
            }
            catch {
                return null;
            }
        }
    }
}
