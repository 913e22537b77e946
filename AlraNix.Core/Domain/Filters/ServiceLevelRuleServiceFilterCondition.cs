/*
 * Filters ServiceLevelRule queries by the services linked to each rule, matching selected Path
 * strings. Init reads the filter type from the request key "ftt" plus the column id and a
 * comma-separated list of paths from "flt" plus the column id. Filter applies that state as a LINQ
 * condition, and ToSQLString builds the matching EXISTS or NOT EXISTS SQL fragment. ToString
 * writes the state back as query-string pairs. Render builds an autocomplete widget and looks up
 * the selected paths in the service dictionary to show their names.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Common.Filter;
using System.Collections.Specialized;
using System;
using System.Text;
using System.Data;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Фильтр ServiceLevelRule по Service
    /// </summary>
    public class ServiceLevelRuleServiceFilterCondition : BaseFilterCondition, IFilterCondition<ServiceLevelRule>
    {
        private string _column;

        /// <summary>
        /// Имя поля сущности, по которому производится фильтрация
        /// </summary>
        public string Column
        {
            get
            {
                return _column;
            }
            set
            {
                _column = value;
                // The column id replaces dots with underscores and is used in request keys and
                // element ids, so column "Service.Path" gives keys "fltService_Path" and
                // "fttService_Path". The column must not be null, because Replace is called on it.
                _columnId = value.Replace('.', '_');
            }
        }

        private readonly string _caption;
        private readonly string _valueField;
        private readonly string _displayField;
        /// <summary>
        /// Zero means no filter. Values 1 to 4 are the positions in _types plus one. Only Init sets
        /// it, and a failed TryParse writes 0.
        /// </summary>
        private int _type;
        /// <summary>
        /// Способ фильтра
        /// </summary>
        public int Type => _type;

        /// <summary>
        /// Строка значений для фильтра
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Признак фильтрации (SessionHelper или запрос на странице)
        /// </summary>
        public bool Active => _type > 0 && !string.IsNullOrEmpty(Value);

        /// <summary>
        /// Only Render reads it, to turn the selected paths into display rows.
        /// </summary>
        private readonly IQueryable<Service> _dictionary;

        private string _columnId;

        public string[] Types { get => _types; set => _types = value; }

        /// <summary>
        /// The order fixes the numbering: position plus one is the Type value that Filter and
        /// ToSQLString switch on.
        /// </summary>
        private string[] _types = new[]
        {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
            ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в")
        };

        private const string AutoCompleteUrl = "service.ivp/Search";
        private const string SelectUrl = "service.ivp/SelectList";

        /// <summary>
        /// Uses Path as the value field and FullName as the display field.
        /// </summary>
        public ServiceLevelRuleServiceFilterCondition(string column, string caption, IQueryable<Service> dictionary)
            : this(column, caption, dictionary, "Path", "FullName")
        { }

        public ServiceLevelRuleServiceFilterCondition(string column, string caption, IQueryable<Service> dictionary, string valuefield, string displayfield)
        {
            Column = column;
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        public IQueryable<ServiceLevelRule> Filter(IQueryable<ServiceLevelRule> list)
        {
            if (Type < 1 || string.IsNullOrEmpty(Value)) { return list; }
            // For example, Value "01,02" gives ids ["01", "02"].
            var ids = Value.Split(',');
            if (ids.Length == 0) { return list; }

            switch (Type)
            {
                // Types 1 and 2 use only the first id. Type 2 keeps rules with a linked Path that
                // starts with it, so "01.02" matches both "01.02" and "01.02.05".
                case 1: return list.Where(t => t.ServiceLevelRuleServices.Any(tc => tc.Service.Path == ids[0]));
                case 2: return list.Where(t => t.ServiceLevelRuleServices.Any(tc => tc.Service.Path.StartsWith(ids[0])));
                // Type 3 keeps rules with any linked path in the list. Type 4 keeps rules with
                // none in the list, including rules that have no linked services.
                case 3: return list.Where(t => t.ServiceLevelRuleServices.Any(tc => ids.Contains(tc.Service.Path)));
                case 4: return list.Where(t => !t.ServiceLevelRuleServices.Any(tc => ids.Contains(tc.Service.Path)));
                default: return list;
            }
        }

        public string Render()
        {
            var ids = !string.IsNullOrEmpty(Value) ? Value.Split(',') : new string[0];
            // With an empty Value the dictionary is not queried and an empty DataTable is passed.
            // Otherwise only Path and FullName of the matching services are projected.
            var dt = ids.Length == 0 ? new DataTable() : _dictionary.Where(x => ids.Contains(x.Path)).Select(s => new { s.Path, s.FullName }).EvalDataSource(_displayField, _valueField);
            return FilterHelper.RenderAutocomplete(_caption, _columnId, _type, dt, _types, _displayField, _valueField,
                false, "fttsmalltree", AutoCompleteUrl, SelectUrl);
        }

        public void Init(NameValueCollection req)
        {
            Value = req["flt" + _columnId];
            // The HTML-encoded form is what Filter compares, Render looks up and ToString echoes.
            Value = Value != null ? System.Web.HttpUtility.HtmlEncode(Value) : Value;
            // If the type key is missing or empty, the previous type is kept.
            if (!string.IsNullOrEmpty(req["ftt" + _columnId]))
            {
                int.TryParse(req["ftt" + _columnId], out _type);
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            if (_type > 0)
            {
                // For example, type 3 and Value "a,b" give
                // "fttService_Path=3&fltService_Path=a,b".
                return $"ftt{_columnId}={_type}&flt{_columnId}={Value}";
            }
            return string.Empty;
        }

        public string ToSQLString()
        {
            var sql = new StringBuilder();
            if (Value != null)
            {
                var ids = Value.Split(',');
                if (ids.Length != 0)
                {
                    // The fragment ends by comparing with [t0].[Id], so the enclosing SQL must
                    // alias the ServiceLevelRule table as [t0].
                    string query = "(SELECT NULL AS [EMPTY] FROM [dbo].[ServiceLevelRuleService] AS [tc]INNER JOIN [dbo].[Service] AS [c] ON [c].[Id] = [tc].[ServiceId] WHERE ([c].[Path]";

                    // Types 1 to 3 test that a matching link exists. Type 4 tests that none
                    // exists.
                    if (_type < 4)
                    {
                        sql.Append("(EXISTS").Append(query);
                    }
                    else
                    {
                        sql.Append("(NOT EXISTS").Append(query);
                    }

                    switch (Type)
                    {
                        case 1: sql.Append(" = ("); break;
                        case 2: sql.Append(" LIKE ("); break;
                        case 3: sql.Append(" IN ("); break; // Входит в
                        case 4: sql.Append(" IN ("); break; // Не входит
                    }

                    // Types 1 and 2 emit only the first id, as Filter does.
                    foreach (var id in Type < 3 ? ids.Take(1) : ids)
                    {
                        // Single quotes are doubled for SQL. Type 2 adds "%" so LIKE matches the
                        // prefix, so type 3 with "a,b'c" gives " IN ( 'a', 'b''c',".
                        sql.Append($" '{id.Replace("'", "''")}{(Type == 2 ? "%" : "")}',");
                    }

                    // Удаляем последнюю ","
                    if (sql.Length > 0)
                    {
                        // This drops the trailing comma after the last item. For type 1 with "x"
                        // the fragment ends "= ( 'x')) AND ([tc].[ServiceLevelRuleId] =
                        // [t0].[Id])))".
                        sql.Remove(sql.Length - 1, 1);
                        sql.Append(")) AND ([tc].[ServiceLevelRuleId] = [t0].[Id])))");

                        return sql.ToString();
                    }
                }
            }

            return string.Empty;
        }
    }
}
