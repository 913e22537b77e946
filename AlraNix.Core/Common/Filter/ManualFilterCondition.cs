/*
 * Lets a user type a whole Dynamic LINQ predicate into a textarea and applies it as-is to a query.
 * Init takes the text from the request, and Filter runs it through Where. For task entities,
 * Filter first expands date shortcuts such as "TaskCreationDate.Today" via ReplaceTaskMacroses.
 * Render shows the text with an entity-specific help link, ToString round-trips it as a
 * query-string pair, and ToSQLString passes it through SqlInjectionScreeningModule.
 */
using AlraNix.Common.Exceptions;
using AlraNix.Common.Modules;
using AlraNix.Common.Helpers;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraNix.Common.Filter
{
    public class ManualFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity> where TEntity : class, new()
    {
        private string _column;

        private readonly string _caption;
        /// <summary>
        /// The raw predicate text. A null or empty value means the condition is inactive.
        /// </summary>
        protected string Value;
        protected IAlraNixIdentity User { get; set; }
        private readonly bool _showSqlHelp;

        private readonly EntityTypes _entityType;

        public string Column
        {
            get
            {
                return _column;
            }
            set
            {
                _column = value;
            }
        }

        public bool Active
        {
            get
            {
                return !string.IsNullOrEmpty(Value);
            }
        }

        public ManualFilterCondition(string column, string caption, string classes, EntityTypes entityType)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _entityType = entityType;
        }

        /// <summary>
        /// This constructor leaves _entityType at its default, unlike the one above.
        /// </summary>
        public ManualFilterCondition(string column, string caption, string classes, bool showSqlHelp = false, bool showCompanyHelp = false)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _showSqlHelp = showSqlHelp;
        }

        /// <summary>
        /// The key uses _column unchanged, without replacing dots. Render names the textarea the
        /// same way, so a posted form maps back here.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            Value = req["flt" + _column];
        }

        public string GroupName { get; set; }

        /// <summary>
        /// When _showSqlHelp is set, the query is returned unfiltered and Value is not applied
        /// here.
        /// </summary>
        public virtual IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            if (_showSqlHelp)
            {
                return list;
            }
            if (!string.IsNullOrEmpty(Value))
            {
                // Value itself is overwritten with the expanded text, so later calls to Render,
                // ToString and ToSQLString see the expanded form.
                if (_entityType == EntityTypes.Task)
                    Value = ReplaceTaskMacroses(Value);
            }
            try
            {
                return string.IsNullOrEmpty(Value) ? list : list.Where(Value);
            }
            catch (Exception)
            {
                throw new AlraNixFilterException();
            }
        }

        /// <summary>
        /// Each of the seven column aliases is tried with each of the eight period words. For
        /// example, "TaskChangedDate . LastWeek" matches because spaces around the dot are allowed.
        /// The match is replaced by FilterHelper.GetTemplateTaskMacros for the pair
        /// ("TaskChangedDate", "Changed") and "LastWeek".
        /// </summary>
        public string ReplaceTaskMacroses(string Value)
        {
            string[] types = new string[] {
                "Yesterday",
                "LastWeek",
                "LastMonth",
                "LastYear",
                "Today",
                "CurrWeek",
                "CurrMonth",
                "CurrYear"
            };

            Dictionary<string, string> cols = new Dictionary<string, string>
            {
                { "TaskExpensesDate", "Date" },
                { "TaskCreationDate", "Created" },
                { "TaskChangedDate", "Changed" },
                { "TaskReactionDate", "ReactionDate" },
                { "TaskDeadlineDate", "Deadline" },
                { "TaskClosedDate", "Closed" },
                { "TaskLastStatusChangedDate", "LastStatusChangedDate" }
            };

            foreach (var col in cols)
            {
                foreach (var type in types)
                {
                    // The pattern is not anchored, so text that merely starts with an alias and
                    // period word is also rewritten. The template goes through Regex.Replace
                    // substitution syntax, so a "$" in it is not taken literally.
                    Value = Regex.Replace(Value, $@"{col.Key}(\s*)\.(\s*){type}", AlraNix.Common.Helpers.FilterHelper.GetTemplateTaskMacros(col, type, false));
                }
            }
            return Value;
        }

        public string Render()
        {
            StringBuilder result = new StringBuilder();

            result.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}", _column, _caption, _classes));
            string helpFilename;

            // Each entity type has its own help page name from ResourceHelper. For other types the
            // name is empty and no "[?]" link is written.
            switch (_entityType)
            {
                case EntityTypes.Task:
                    helpFilename = ResourceHelper.GeneralResource("Filter", "ManualFilterHelp", "help/ru/manual_filter.htm");
                    break;
                case EntityTypes.Company:
                    helpFilename = ResourceHelper.GeneralResource("Filter", "ManualCompanyFilterHelp", "help/ru/manual_company.htm");
                    break;
                case EntityTypes.Asset:
                    helpFilename = ResourceHelper.GeneralResource("Filter", "ManualAssetFilterHelp", "help/manual_asset.htm");
                    break;
                default:
                    helpFilename = string.Empty;
                    break;
            }

            if (!string.IsNullOrEmpty(helpFilename))
            {
                result.AppendFormat("&nbsp;<a class=\"small\" href=\"{0}\" onclick=\"openDialog('{0}'); return false;\">[?]</a>", helpFilename);
            }
            result.Append("</label></td>");
            // Value is HTML-encoded here because it is user-typed text echoed back into the page.
            result.Append(string.Format(CultureInfo.InvariantCulture, "<td><textarea class=\"form-control manualfilter\" id=\"flt{0}\" name=\"flt{0}\">{1}</textarea></td></tr></table></div>",
                                                _column, System.Net.WebUtility.HtmlEncode(Value)));

            return result.ToString();
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Value))
            {
                return string.Format("flt{0}={1}", _column, Value);
            }
            return string.Empty;
        }

        /// <summary>
        /// GetColumn and GetValue turn null into "" for callers.
        /// </summary>
        public string GetColumn()
        {
            return (string.IsNullOrEmpty(_column)) ? "" : _column;
        }

        public string GetValue()
        {
            return (string.IsNullOrEmpty(Value)) ? "" : Value;
        }

        /// <summary>
        /// Returns whatever SqlInjectionScreeningModule.Process gives back for Value.
        /// </summary>
        public string ToSQLString()
        {
            SqlInjectionScreeningModule sqlInjectionScreeningModule = new SqlInjectionScreeningModule();
            return sqlInjectionScreeningModule.Process(Value);
        }
    }
}
