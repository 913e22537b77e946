/*
 * Filters workflow rules by their categories, matched on Category.Path, from a comma-separated
 * list of paths. Type 1 matches the first path exactly, 2 matches it as a prefix, 3 matches any
 * listed path and 4 excludes all of them. Init reads the value and type from request keys built
 * from _columnId, which the Column setter derives, and the result is applied through Filter as
 * LINQ or through ToSQLString as an EXISTS subquery over a rule row aliased [t0].
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.Filters
{
    public class WorkflowRuleCategoryFilterCondition : BaseFilterCondition, IFilterCondition<WorkflowRule>
    {
        private readonly string _caption;
        private readonly IQueryable<Category> _dictionary;
        private readonly string _displayField;
        private readonly string _valueField;
        private const string AutoCompleteUrl = "category/Search";
        private const string SelectUrl = "category/SelectToFilter";
        private int _type;
        private string _value;
        private string _column;
        private string _columnId;

        public string Column
        {
            get { return this._column; }
            // Column must not be null, since Replace is called on it; dots become underscores, so
            // "a.b" gives request keys "ftta_b" and "flta_b".
            set
            {
                this._column = value;
                this._columnId = value.Replace('.', '_');
            }
        }

        public string Value { get { return this._value; } }
        public int Type { get { return this._type; } }

        public bool Active
        {
            get { return this._type > 0 && !string.IsNullOrEmpty(this._value); }
        }

        public string[] Types
        {
            get { return _types; }
            set { _types = value; }
        }

        /// <summary>
        /// Defaults to "Path" as value field and "FullName" as display field.
        /// </summary>
        public WorkflowRuleCategoryFilterCondition(string column, string caption,
                                          IQueryable<Category> dictionary)
            : this(column, caption, dictionary, "Path", "FullName")
        {
        }

        /// <summary>
        /// Labels follow type codes 1 to 4, which Filter and ToSQLString branch on.
        /// </summary>
        private string[] _types =
            {
                ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
                ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в")
            };

        public WorkflowRuleCategoryFilterCondition(string column, string caption,
                                          IQueryable<Category> dictionary, string valuefield,
                                          string displayfield)
        {
            this.Column = column;
            this._caption = caption;
            this._dictionary = dictionary;
            this._valueField = valuefield;
            this._displayField = displayfield;
        }

        public virtual IQueryable<WorkflowRule> Filter(IQueryable<WorkflowRule> list)
        {
            if (this.Type < 1 || string.IsNullOrEmpty(this.Value))
            {
                return list;
            }
            var ids = this.Value.Split(',');
            if (ids.Length == 0)
            {
                return list;
            }

            switch (this.Type)
            {
                case 1:
                    // Types 1 and 2 use only the first listed path.
                    return list.Where(t => t.WorkflowRuleCategories.Any(tc => tc.Category.Path == ids[0]));

                case 2:
                    // Prefix match on the path: "A/B" matches "A/B" and "A/B/C".
                    return list.Where(t => t.WorkflowRuleCategories.Any(tc => tc.Category.Path.StartsWith(ids[0])));

                case 3:
                    return list.Where(t => t.WorkflowRuleCategories.Any(tc => ids.Contains(tc.Category.Path)));

                case 4:
                    // Negated Any, so rules that have no categories at all also pass.
                    return list.Where(t => !t.WorkflowRuleCategories.Any(tc => ids.Contains(tc.Category.Path)));
            }
            return list;
        }

        public string Render()
        {
            var ids = !string.IsNullOrEmpty(this._value) ? this._value.Split(',') : new string[0];
            var valueSource = ids.Length == 0
                                  ? new DataTable()
                                  : this._dictionary.Where(x => ids.Contains(x.Path)).Select(
                                      s => new { s.Path, s.FullName }).EvalDataSource(this._displayField, this._valueField);

            return FilterHelper.RenderAutocomplete(this._caption, this._columnId, this._type, valueSource, this.Types,
                                                   this._displayField, this._valueField, false, "ftttree",
                                                   AutoCompleteUrl, SelectUrl);
        }

        public void Init(System.Collections.Specialized.NameValueCollection req)
        {
            // Unlike the task coordinator filter, the value is kept even without a type parameter,
            // and _type then keeps its earlier value.
            this._value = req["flt" + this._columnId];
            this._value = this._value != null ? System.Web.HttpUtility.HtmlEncode(this._value) : this._value;
            if (!string.IsNullOrEmpty(req["ftt" + this._columnId]))
            {
                int.TryParse(req["ftt" + this._columnId], out this._type);
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            return this._type <= 0 ? string.Empty : string.Format("ftt{0}={1}&flt{0}={2}", this._columnId, this._type, this._value);
        }

        public string ToSQLString()
        {
            var builder = new StringBuilder();
            if (this._value != null)
            {
                var ids = this._value.Split(',');
                if (ids.Length > 0)
                {

                    var innerSql = @"(SELECT NULL AS [EMPTY] FROM [dbo].[WorkflowRuleCategory] AS [tc]" +
                                   "INNER JOIN [dbo].[Category] AS [c] ON [c].[Id] = [tc].[CategoryId] WHERE ([c].[Path]";

                    // Types 1 to 3 use EXISTS, and type 4 uses NOT EXISTS over the same IN list,
                    // which mirrors the negated Any in Filter.
                    if (this.Type < 4)
                    {
                        builder.Append("(EXISTS").Append(innerSql);
                    }
                    else
                    {
                        builder.Append("(NOT EXISTS").Append(innerSql);
                    }

                    switch (this.Type)
                    {
                        case 1:
                            builder.Append(" = (");
                            break;
                        case 2:
                            // LIKE receives the path with a trailing wildcard, so child paths match too.
                            builder.Append(" LIKE (");
                            break;
                        case 3:
                            builder.Append(" IN (");
                            break;
                        case 4:
                            builder.Append(" IN (");
                            break;
                    }
                    // As in Filter, types 1 and 2 take only the first path.
                    foreach (var id in (this.Type == 1 || this.Type == 2) ? ids.Take(1) : ids)
                    {
                        // Single quotes are doubled inside each literal, and each item ends with a
                        // comma: for type 3 and the paths "a,b'c" this appends " 'a', 'b''c',".
                        builder.Append(" '" + id.Replace("'", "''") + (this.Type == 2 ? "%" : "") + "',");
                    }
                    if (builder.Length > 0)
                    {
                        // Drops the last comma, then closes the value list, WHERE, subquery and
                        // outer parentheses; type 1 with "X" gives "(EXISTS(... WHERE ([c].[Path]
                        // = ( 'X')) AND ([tc].[WorkflowRuleId] = [t0].[Id])))".
                        builder.Remove(builder.Length - 1, 1);
                        builder.Append(")) AND ([tc].[WorkflowRuleId] = [t0].[Id])))");
                        return builder.ToString();
                    }
                }
            }

            return string.Empty;
        }
    }
}
