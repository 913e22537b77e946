/*
 * Filters service level rules by their linked companies, comparing company Path against a
 * comma-separated list taken from the request. Init fills Value and the type code from request
 * keys built from the column id. Filter and ToSQLString then express the same four comparisons as
 * a LINQ predicate and as an EXISTS or NOT EXISTS SQL fragment over the ServiceLevelRuleCompany
 * link table. Render looks up the chosen companies to show their names in an autocomplete control
 * served by the company search and select endpoints. ToString writes the state back as query
 * parameters.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.Filters
{
    public class ServiceLevelRuleCompanyFilterCondition : BaseFilterCondition, IFilterCondition<ServiceLevelRule>
    {
        private const string AutoCompleteUrl = "company.ivp/Search";

        private const string SelectUrl = "company.ivp/SelectList";

        private string _column;

        private readonly string _caption;

        private readonly string _valueField;

        private readonly string _displayField;

        private readonly IQueryable<Company> _dictionary;
        private int _type;
        private string[] _types = { ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                               ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
                               ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                               ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в")};

        /// <summary>
        /// Колонка по которой фильтруем
        /// </summary>
        public string Column { get { return _column; } set { _column = value; _columnId = value.Replace('.', '_'); } }

        /// <summary>
        /// Значение фильтра
        /// </summary>
        public string Value { get; private set; }
        /// <summary>
        /// Request-key form of Column, with every dot replaced by an underscore; Column must not be
        /// null, since its setter calls Replace on the value.
        /// </summary>
        string _columnId;

        /// <summary>
        /// Тип фильтра подробнее смотреть в WF.Filters.ftType
        /// </summary>
        public int Type { get { return _type; } }

        /// <summary>
        /// Возвращает true, если фильтр активен.
        /// </summary>
        public bool Active { get { return (_type > 0 && !string.IsNullOrEmpty(Value)); } }

        /// <summary>
        /// Должен вовзращать виды фильтров используемых для данного фильтра
        /// если null то берется стандартный набор WF.Filter.GetStandartTypeOfFilters(false)
        /// </summary>
        public string[] Types { get { return _types; } set { _types = value; } }

        /// <summary>
        /// Uses Path as the stored value and FullName as the display text, matching the two
        /// properties Render projects.
        /// </summary>
        public ServiceLevelRuleCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary) : this(column, caption, dictionary, "Path", "FullName") { }

        /// <summary>
        /// Protected, so outside code reaches it only through the three-argument constructor or
        /// from a subclass.
        /// </summary>
        protected ServiceLevelRuleCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield)
        {
            Column = column;
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        /// <summary>
        /// Возвращает отфильтрованный список.
        /// </summary>
        /// <param name="list">Не отфильтрованный список.</param>
        /// <returns></returns>
        public IQueryable<ServiceLevelRule> Filter(IQueryable<ServiceLevelRule> list)
        {
            // Same condition as Active being false: with no usable type or value the rules pass
            // through untouched.
            if (Type < 1 || String.IsNullOrEmpty(Value))
            {
                return list;
            }
            var ids = Value.Split(',');
            if (ids.Length == 0)
            {
                return list;
            }
            switch (Type)
            {
                case 1:
                    // Type 1 is an exact match on the first listed Path; any further entries are
                    // ignored.
                    return list.Where(t => t.ServiceLevelRuleCompanies.Any(tc => tc.Company.Path == ids[0]));
                case 2:
                    // Type 2 keeps rules linked to the company or to any company whose Path starts
                    // with it, e.g. "05" also matches "05.12".
                    return list.Where(t => t.ServiceLevelRuleCompanies.Any(tc => tc.Company.Path.StartsWith(ids[0])));
                case 3:
                    // Types 3 and 4 test membership against every listed Path; type 4 is the
                    // negation, so rules without companies always pass it.
                    return list.Where(t => t.ServiceLevelRuleCompanies.Any(tc => ids.Contains(tc.Company.Path)));
                case 4:
                    return list.Where(t => !t.ServiceLevelRuleCompanies.Any(tc => ids.Contains(tc.Company.Path)));
            }
            return list;
        }

        public String Render()
        {
            var currentids = !string.IsNullOrEmpty(Value) ? Value.Split(',') : new string[] { };
            // Only the selected paths are fetched, and the projection carries just Path and
            // FullName, so the field names handed to EvalDataSource must be among these.
            var tempvalues = currentids.Length == 0 ? new DataTable() : _dictionary.Where(x => currentids.Contains(x.Path)).Select(s => new { s.Path, FullName = s.FullName }).EvalDataSource(_displayField, _valueField);
            return FilterHelper.RenderAutocomplete(_caption, _columnId, _type, tempvalues, _types, _displayField, _valueField, false, "fttsmalltree", AutoCompleteUrl, SelectUrl, false, "", "", false, false, false);
        }

        public void Init(NameValueCollection req)
        {
            Value = req["flt" + _columnId];
            // Stores the request value HTML-encoded; a missing parameter leaves Value null, which
            // Active treats as inactive.
            Value = (Value != null) ? HttpUtility.HtmlEncode(Value) : Value;
            if (!String.IsNullOrEmpty(req["ftt" + _columnId]))
            {
                // A non-numeric ftt value makes TryParse write 0 into _type, turning the filter
                // off; an absent one leaves _type as it was.
                Int32.TryParse(req["ftt" + _columnId], out _type);
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            if (_type > 0)
            {
                // For column id "Company_Path", type 4 and Value "x" this yields
                // "fttCompany_Path=4&fltCompany_Path=x", the keys Init reads.
                return string.Format("ftt{0}={1}&flt{0}={2}", _columnId, _type, Value);
            }
            return string.Empty;
        }

        public string ToSQLString()
        {
            var result = new System.Text.StringBuilder();
            if (Value != null)
            {
                var tempValues = Value.Split(',');
                if (tempValues.Length != 0)
                {
                    // Correlated subquery on the link table; the outer query must alias the rule
                    // table as t0 for the closing join condition to resolve.
                    var sql = "(SELECT NULL AS [EMPTY] FROM [dbo].[ServiceLevelRuleCompany] AS [tc]INNER JOIN [dbo].[Company] AS [c] ON [c].[Id] = [tc].[CompanyId] WHERE ([c].[Path]";
                    if (_type < 4)
                        result.Append("(EXISTS").Append(sql);

                    else
                        result.Append("(NOT EXISTS").Append(sql);

                    switch (_type)
                    {
                        case 1:
                            result.Append(" = (");
                            break;
                        case 2:
                            result.Append(" LIKE (");
                            break;
                        case 3:
                            result.Append(" IN (");
                            break;
                        case 4:
                            result.Append(" IN (");
                            break;
                    }
                    // Types 1 and 2 emit a single value, matching Filter's use of ids[0]; types 3
                    // and 4 emit the whole list.
                    foreach (var temp in (_type < 3 ? tempValues.Take(1) : tempValues))
                    {
                        // Single quotes are doubled inside each literal, and type 2 adds % so LIKE
                        // matches by prefix, e.g. "A.B" becomes 'A.B%'.
                        result.Append(" '" + temp.Replace("'", "''") + (_type == 2 ? "%" : "") + "',");
                    }
                    if (result.Length > 0)
                    {
                        // Removes the trailing comma left by the loop, then closes the list and
                        // adds the [t0].[Id] correlation, e.g. type 3 with "a,b" gives IN ( 'a',
                        // 'b')).
                        result.Remove(result.Length - 1, 1);
                        result.Append(")) AND ([tc].[ServiceLevelRuleId] = [t0].[Id])))");
                        return result.ToString();
                    }
                }
            }
            return string.Empty;
        }
    }
}
