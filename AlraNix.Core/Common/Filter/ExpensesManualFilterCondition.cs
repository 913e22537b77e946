/*
 * Lets a user type a free-form Dynamic LINQ predicate over TaskExpensePair rows and applies it as
 * a filter. Init reads the raw text from the request key "flt" plus the column name. Render writes
 * a textarea under that same key, so a submitted form comes back to Init, and ToString rebuilds
 * the matching query fragment. Filter first rewrites short field names to their Task-prefixed
 * paths and date macros to templates from FilterHelper, then hands the result to Where.
 * ToSQLString skips those rewrites and passes the raw text through SqlInjectionScreeningModule
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;
using AlraNix.Common.Helpers;
using System.Globalization;
using System.Collections.Specialized;
using System.Net;
using AlraNix.Common.Modules;
using AlraNix.Mvc.FilterConditions;
using AlraNix.Mvc.ViewModels;
using AlraNix.Security;
using AlraNix.Helpers;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// ФЛ произвольного Where по полю
    /// </summary>
    public class ExpensesManualFilterCondition:BaseFilterCondition, IExpensesFilterCondition
    {
        /// <summary>
        /// Suffix of the request key and of the textarea id and name; Init, Render and ToString
        /// must see the same value for a submitted form to round-trip.
        /// </summary>
        private string _column;  // Поле
        private readonly string _caption; // Заголовок в интерфейсе
        /// <summary>
        /// Raw predicate text as entered; null or empty means the condition is off. Filter rewrites
        /// a local copy, so the rewrites never show up in Render, ToString or ToSQLString.
        /// </summary>
        protected string Value; // выражение Where
        /// <summary>
        /// When set, Filter returns the list untouched whatever Value holds.
        /// </summary>
        private readonly bool _showSqlHelp;
        /// <summary>
        /// Identity of the current request's user; the as-cast yields null when the identity is not
        /// an IAlraNixIdentity.
        /// </summary>
        protected IAlraNixIdentity User => AppServicesHelper.HttpContext_Current.User.Identity as IAlraNixIdentity;

        /// <summary>
        /// Поле
        /// </summary>
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        /// <summary>
        /// Активно ли условие
        /// </summary>
        public bool Active
        {
            // Only emptiness is checked, so text made of spaces alone still counts as active.
            get { return !String.IsNullOrEmpty(Value); }
        }

        public ExpensesManualFilterCondition(string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
        }

        public ExpensesManualFilterCondition(string column, string caption, string classes, bool showSqlHelp = false, bool showCompanyHelp = false)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _showSqlHelp = showSqlHelp;
        }

        #region Инициализация

        /// <summary>
        /// Инициализация из строки запроса
        /// </summary>
        /// <param name="req">array query</param>
        public void Init(NameValueCollection req)
        {
            // A missing key gives null and leaves the condition inactive; a key sent several times
            // arrives from NameValueCollection as its values joined with commas.
            Value = req[("flt" + _column)];
        }

        public string GroupName { get; set; }

        #endregion

        #region Фильтрация

        /// <summary>
        /// Фильтрация по типу
        /// </summary>
        public virtual IQueryable<TaskExpensePair> Filter(IQueryable<TaskExpensePair> list)
        {
            if (_showSqlHelp)
            {
                return list;
            }

            // Rewrites run only on non-empty text: field names are prefixed first, then date
            // macros are expanded, and the final string is what Dynamic LINQ parses.
            string expression = Value;
            if (!String.IsNullOrEmpty(expression))
            {
                expression = ReplaceFieldNames(expression);
                expression = ReplaceTaskMacroses(expression);
            }

            // The string is parsed by this Where call, so a predicate Dynamic LINQ cannot parse
            // fails here rather than when the query runs.
            return !String.IsNullOrEmpty(expression) ? list.Where(expression) : list;
        }

        /// <summary>
        /// Добавляет префикс Task. к названиям полей заявки
        /// </summary>
        public string ReplaceFieldNames(string Value)
        {
            Dictionary<string, string> ReplaceList = new Dictionary<string, string>
            {
                { "TaskFiles", "Task.TaskFiles" },
                { "TaskAdditionalFields", "Task.TaskAdditionalFields" },
            };

            foreach (KeyValuePair<string, string> item in ReplaceList)
            {
                // The pattern also consumes any whitespace after the name, so "TaskFiles .Any()"
                // becomes "Task.TaskFiles.Any()".
                Value = Regex.Replace(Value, String.Format("{0}(\\s*)", item.Key), item.Value);
            }

            return Value;
        }

        /// <summary>
        /// Конвертирует макрсы выражений в соответствующие параметры
        /// </summary>
        public string ReplaceTaskMacroses(string Value)
        {
            // Macro suffixes recognised after any field name in the map below.
            string[] macros = new[]
            {
                "Yesterday", "LastWeek", "LastMonth", "LastYear", "Today", "CurrWeek", "CurrMonth", "CurrYear"
            };

            // Maps both the Task-prefixed names and their bare synonyms to the member paths on
            // TaskExpensePair.
            Dictionary<string, string> ReplaceList = new Dictionary<string, string>
            {
                { "TaskExpensesDate", "TaskExpense.Date" },
                { "TaskCreationDate", "Task.Created" },
                { "TaskChangedDate", "Task.Changed" },
                { "TaskReactionDate", "Task.ReactionDate" },
                { "TaskDeadlineDate", "Task.Deadline" },
                { "TaskClosedDate", "Task.Closed" },
                { "TaskLastStatusChangedDate", "Task.LastStatusChangedDate" },
                //синонимы полей (без префиксов)
                { "Deadline", "Task.Deadline" },
                { "Created", "Task.Created" },
                { "Changed", "Task.Changed" },
                { "ReactionDate", "Task.ReactionDate" },
                { "Closed", "Task.Closed" },
                { "LastStatusChangedDate", "Task.LastStatusChangedDate" },
                { "CompletionStatus", "Task.CompletionStatus" },
                { "Hours", "Task.Hours" },
                { "Price", "Task.Price" },
            };

            // Every field is tried with every macro; a match of field, optional spaces, a dot,
            // optional spaces and the macro, such as "Created . Today", is replaced by what
            // FilterHelper.GetTemplateTaskMacros builds for that field pair and macro.
            foreach (KeyValuePair<string, string> item in ReplaceList)
                foreach (var macro in macros)
                {
                    Value = Regex.Replace(
                        Value,
                        String.Format("{0}(\\s*)\\.(\\s*){1}", item.Key, macro),
                        FilterHelper.GetTemplateTaskMacros(item, macro, true));
                }

            return Value;
        }

        #endregion

        /// <summary>
        /// Emits the label, an optional help link and the textarea; the link is left out when the
        /// resource lookup returns an empty string.
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}", _column, _caption, _classes));
            string helpLink = ResourceHelper.GeneralResource("Filter", "ManualExpensesFilterHelp", "help/manual_expenses.htm");
            if (!string.IsNullOrEmpty(helpLink))
            {
                sb.AppendFormat("&nbsp;<a class=\"small\" href=\"{0}\" onclick=\"openDialog('{0}'); return false;\">[?]</a>",
                    helpLink);
            }

            sb.Append("</label></td>");
            // The stored predicate is HTML-encoded, so quotes and angle brackets show verbatim
            // inside the textarea.
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<td><textarea class=\"manualfilter\" id=\"flt{0}\" name=\"flt{0}\">{1}</textarea></td></tr></table></div>", _column, WebUtility.HtmlEncode(Value)));
            return sb.ToString();
        }

        public override string ToString()
        {
            if (!String.IsNullOrEmpty(Value))
            {
                // Uses the same key Init reads; an inactive condition contributes an empty string.
                return string.Format("flt{0}={1}", _column, Value);
            }
            return String.Empty;
        }

        public string GetColumn()
        {
            // Normalises a null column to an empty string for callers.
            if (!String.IsNullOrEmpty(_column))
            {
                return _column;
            }
            else
            {
                return "";
            }
        }

        public string GetValue()
        {
            // Normalises a null value to an empty string for callers.
            if (!String.IsNullOrEmpty(Value))
            {
                return Value;
            }
            else
            {
                return "";
            }
        }

        public string ToSQLString()
        {
            // Returns whatever SqlInjectionScreeningModule.Process yields for the raw Value; none
            // of Filter's field or macro rewrites are applied here.
            return new SqlInjectionScreeningModule().Process(Value);
        }
    }
}
