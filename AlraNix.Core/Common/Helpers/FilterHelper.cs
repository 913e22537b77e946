/*
 * Helpers for a filter screen. One turns a named relative-date macro into the text of a boolean
 * expression over a field path. The other writes the HTML for an autocomplete filter row, with a
 * condition dropdown and a multi-select of values. The expression text refers to DateTime.Now and
 * DateTime.Today, so it is parsed and evaluated elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace AlraNix.Common.Helpers
{
    public static class FilterHelper
    {
        /// <summary>
        /// field.Value is the member path placed into the expression; field.Key decides the suffix
        /// and whether the result is wrapped in a task-expense condition.
        /// </summary>
        public static string GetTemplateTaskMacros(KeyValuePair<string, string> field, string macros, bool fromTaskExpenses = false)
        {
            string filterQuery = null;
            // These keys are used as the bare member and every other key is read through its
            // .Value member; Created counts only when fromTaskExpenses is set.
            string fieldValue = ((field.Key == "TaskExpensesDate" || field.Key == "TaskCreationDate" || (fromTaskExpenses && field.Key == "Created")) ? "" : ".Value");

            // Gives the offset from today back to the most recent Sunday, with a Sunday today
            // counting as a full week back: Wednesday (3) gives −3 and Sunday gives −7. Adding 1
            // lands on this week's Monday.
            int dayInWeek = (int)DateTime.Now.DayOfWeek == 0 ? -7 : -(int)DateTime.Now.DayOfWeek;
            int nextDayInWeek = dayInWeek + 7;

            switch (macros)
            {
                case "Yesterday":
                    filterQuery = string.Format("(DateTime.Now.Date.AddDays(-1) <= {0}{1} && DateTime.Now.Date >  {0}{1})", field.Value, fieldValue);
                    break;
                case "LastWeek":
                    // Last week runs from this Monday − 7 up to, but not including, this Monday;
                    // on a Wednesday the offsets are −9 and −2. The offsets are fixed numbers in
                    // the text, while DateTime.Today is read when the expression runs, so the text
                    // matches only the day it was built.
                    filterQuery = string.Format("(DateTime.Today.AddDays({2}) <= {0}{1}  &&  DateTime.Today.AddDays({3}) > {0}{1})", field.Value, fieldValue, dayInWeek - 6, dayInWeek + 1);
                    break;
                case "LastMonth":
                    // AddMonths(-1) handles the change of year, so in January this matches
                    // December of the previous year.
                    filterQuery = string.Format("(DateTime.Now.AddMonths(-1).Year == {0}{1}.Year && DateTime.Now.AddMonths(-1).Month == {0}{1}.Month)", field.Value, fieldValue);
                    break;
                case "LastYear":
                    filterQuery = string.Format("(DateTime.Now.Year - 1 == {0}{1}.Year)", field.Value, fieldValue);
                    break;
                case "Today":
                    filterQuery = string.Format("(DateTime.Now.Year == {0}{1}.Year && DateTime.Now.Month == {0}{1}.Month && DateTime.Now.Day == {0}{1}.Day)", field.Value, fieldValue);
                    break;
                case "CurrWeek":
                    // The current week runs from this Monday up to, but not including, next
                    // Monday; the offsets are −2 and 5 on a Wednesday and −6 and 1 on a Sunday.
                    filterQuery = string.Format("(DateTime.Today.AddDays({2}) <= ({0}{1}) &&  DateTime.Today.AddDays({3}) > {0}{1})", field.Value, fieldValue, dayInWeek + 1, nextDayInWeek + 1);
                    break;
                case "CurrMonth":
                    filterQuery = string.Format("(DateTime.Now.Year == {0}{1}.Year && DateTime.Now.Month == {0}{1}.Month)", field.Value, fieldValue);
                    break;
                case "CurrYear":
                    filterQuery = string.Format("(DateTime.Now.Year == {0}{1}.Year)", field.Value, fieldValue);
                    break;
            };

            // Here the date belongs to each expense, so the condition is nested in
            // TaskExpenses.Any. An unknown macro leaves filterQuery null, which string.Format
            // writes as empty, giving TaskExpenses.Any(); in every other case it returns null.
            if (!fromTaskExpenses && field.Key == "TaskExpensesDate")
            {
                filterQuery = string.Format("TaskExpenses.Any({0})", filterQuery);
            }

            return filterQuery;
        }

        public static string RenderAutocomplete(string caption, string columnId, int type, DataTable dt, string[] types,
            string displayField, string valueField, bool isConditionDisable, string classType, string autoCompleteUrl, string selectUrl, bool isHiddenValues = false, string classField = "", string attributesFoTable = "", bool hasCurrentUserOption = false, bool hasCurrentUser = false, bool autoQuery = false)
        {
            var filterRender = new StringBuilder();
            // The label gets caption as given, markup included; the title attribute below gets the
            // caption with its tags removed by FormatHelper.RemoveTags.
            filterRender.AppendFormat("<div class=\"filterfield {0}\"><table {1}><tr><td class=\"tdlabel\"><label>", classField, attributesFoTable).Append(caption).Append("</label></td>");

            // Option 0 is a blank entry and the condition types follow as values 1 to
            // types.Length. The type equal to type is marked selected, so a type of 0 selects
            // none.
            filterRender.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype {1}\" id=\"ftt{0}\" name=\"ftt{0}\" {2}><option value=\"0\" />", columnId, classType, isConditionDisable ? "disabled=\"true\"" : ""));
            for (int i = 0; i < types.Length; i++)
            {
                filterRender.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, types[i], type == i + 1 ? " selected" : ""));
            }

            filterRender.Append("</select></td>");
            // isHiddenValues hides the div around the value list, not the select itself.
            filterRender.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div {4}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect child-autoselect\" acurl=\"{2}\" selurl=\"{3}\" {5}>", columnId, FormatHelper.RemoveTags(caption), autoCompleteUrl, selectUrl, isHiddenValues ? "class=\"hidden\"" : "", autoQuery ? "autoQuery=\"True\"" : "");
            if (hasCurrentUserOption)
            {
                // The current-user entry uses value 0 and is selected when hasCurrentUser is set;
                // its text comes from ResourceHelper with the given default.
                filterRender.AppendFormat(CultureInfo.InvariantCulture, "<option value=\"0\" {0}>{1}</option>", hasCurrentUser ? " selected=\"selected\"" : "", ResourceHelper.GeneralResource("Filter", "CurrentUser", "Текущий пользователь"));
            }
            // Each row of dt becomes an option that is already selected, its value and text read
            // from valueField and displayField, converted with the invariant culture and
            // HTML-encoded; an empty table adds no options.
            foreach (DataRow r in dt.Rows)
            {
                filterRender.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" selected=\"true\">{1}</option>",
                                                    WebUtility.HtmlEncode(Convert.ToString(r[valueField], CultureInfo.InvariantCulture)),
                                                    WebUtility.HtmlEncode(Convert.ToString(r[displayField], CultureInfo.InvariantCulture))));
            }

            filterRender.Append("</select></div></td></tr></table></div>");
            return filterRender.ToString();
        }
    }
}
