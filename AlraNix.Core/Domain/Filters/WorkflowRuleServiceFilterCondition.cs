/*
 * Filters workflow rules by the services linked to them, comparing the service Path string, and
 * also renders its own autocomplete control, round-trips its state through query-string parameters
 * and builds an equivalent SQL fragment. Init must run first, because it reads the value and the
 * condition type from the request under keys built from the column name. Filter, Render, ToString
 * and ToSQLString all read that state. Value holds comma-separated paths, and Type picks the
 * comparison: 1 equal, 2 prefix, 3 in the list, 4 not in the list.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Web;
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// фильтр по услугам
    /// </summary>
    public class WorkflowRuleServiceFilterCondition : BaseFilterCondition, IFilterCondition<WorkflowRule>
    {
        private string _column;
        private readonly string _caption;
        private string _value;
        private readonly string _valueField;
        private readonly string _displayField;

        private readonly IQueryable<Service> _dictionary;

        /// <summary>
        /// The labels are listed in the same order as Type cases 1 to 4 in Filter.
        /// </summary>
        private string[] _types = new[]
            {
                ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
                ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
                
            };

        /// <summary>
        /// Both URLs are passed unchanged to FilterHelper.RenderAutocomplete.
        /// </summary>
        private const string AutoCompleteUrl = "service.ivp/Search";
        private const string SelectUrl = "service.ivp/SelectList";

        #region Propperties

        /// <summary>
        /// _type stays 0 until Init parses one, and 0 counts as inactive in every method below.
        /// </summary>
        private int _type;
        private string _columnId;

        /// <summary>
        /// колонка в базе данных
        /// </summary>
        public string Column
        {
            get { return _column; }
            set
            {
                _column = value;
                // Dots are replaced so that a column "Service.Path" gives "Service_Path", which
                // becomes the suffix of the flt and ftt request keys; a null column throws here.
                _columnId = value.Replace('.', '_');
            }
        }

        /// <summary>
        /// Значение
        /// </summary>
        public string Value
        {
            get { return _value; }
        }

        /// <summary>
        /// тип условия
        /// </summary>
        public int Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Имя группы
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Активны ли условия
        /// </summary>
        public bool Active
        {
            // Needs both a positive type and a non-empty value, the same test Filter uses before
            // it filters anything.
            get { return _type > 0 && !string.IsNullOrEmpty(_value); }
        }

        /// <summary>
        /// Типы условий
        /// </summary>
        public string[] Types { get { return _types; } set { _types = value; } }

        #endregion

        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="column">имя колонки</param>
        /// <param name="caption">имя выводимое на экран</param>
        /// <param name="dictionary">готовая выборка по которой будет проверяться фильтр</param>
        public WorkflowRuleServiceFilterCondition(string column, string caption, IQueryable<Service> dictionary)
            : this(column, caption, dictionary, "Path", "FullName")
        {
        }

        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="column">имя колонки</param>
        /// <param name="caption">имя выводимое на экран</param>
        /// <param name="dictionary">готовая выборка по которой будет проверяться фильтр</param>
        /// <param name="valuefield">имя поля со значением</param>
        /// <param name="displayfield">имя поля выводимого на экран</param>
        public WorkflowRuleServiceFilterCondition(string column, string caption, IQueryable<Service> dictionary, string valuefield, string displayfield)
        {
            // Assigning through the Column property, not _column, also fills _columnId.
            Column = column;
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        /// <summary>
        /// осуществляет фильтрацию
        /// </summary>
        /// <param name="list">данные</param>
        /// <returns>выборка удовлетворяющая условиию фильтра</returns>
        public IQueryable<WorkflowRule> Filter(IQueryable<WorkflowRule> list)
        {
            // Nothing is filtered until Init has supplied a positive type and a value.
            if (Type < 1 || string.IsNullOrEmpty(Value))
            {
                return list;
            }

            // Paths are compared as raw split strings: "a,b" gives ["a","b"], and spaces are not
            // trimmed.
            var ids = Value.Split(',');

            if (ids.Length == 0)
            {
                return list;
            }

            switch (Type)
            {
                case 1:
                    // Type 1 keeps rules linked to a service whose Path equals the first path; any
                    // further paths are ignored.
                    return list.Where(t => t.WorkflowRuleServices.Any(tc => tc.Service.Path == ids[0]));
                case 2:
                    // Type 2 is a plain prefix test on the first path: with ids[0] "12", a service
                    // path "123" matches as well.
                    return list.Where(t => t.WorkflowRuleServices.Any(tc => tc.Service.Path.StartsWith(ids[0])));
                case 3:
                    // Type 3 keeps rules linked to a service whose Path is any of the listed
                    // paths.
                    return list.Where(t => t.WorkflowRuleServices.Any(tc => ids.Contains(tc.Service.Path)));
                case 4:
                    // Type 4 keeps rules linked to none of the listed paths, including rules that
                    // have no linked services at all.
                    return list.Where(t => !t.WorkflowRuleServices.Any(tc => ids.Contains(tc.Service.Path)));
                default:
                    return list;
            }
        }

        /// <summary>
        /// генерирует HTML код
        /// </summary>
        /// <returns>HTML код</returns>
        public string Render()
        {
            // An empty value yields no ids, and Render then passes an empty DataTable instead of
            // querying the dictionary.
            var ids = (!string.IsNullOrEmpty(_value)
                           ? _value.Split(',')
                           : new string[] {});

            // The selected paths are looked up in the dictionary and projected to only Path and
            // FullName, which are the default value and display fields.
            var val =
                ids.Length == 0
                    ? new DataTable()
                    : DataBinder.EvalDataSource(_dictionary
                        .Where(x => ids.Contains(x.Path))
                        .Select(s => new { s.Path, s.FullName }),
                        _displayField, _valueField);

            return FilterHelper.RenderAutocomplete(_caption, _columnId, _type, val, Types, _displayField, _valueField, false,
                                                   "fttsmalltree", AutoCompleteUrl, SelectUrl);
        }

        /// <summary>
        /// инициализирует из параметров запроса
        /// </summary>
        /// <param name="req"></param>
        public void Init(NameValueCollection req)
        {
            // The value key is "flt" plus _columnId and the type key is "ftt" plus _columnId, the
            // same pair that ToString writes back.
            _value = req["flt" + _columnId];
            // The value is HTML-encoded as it is read, so Filter and ToSQLString compare the
            // encoded form of the paths.
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;

            if (!string.IsNullOrEmpty(req["ftt" + _columnId]))
            {
                // A missing ftt key leaves _type unchanged, while an unparsable one sets it to 0
                // through TryParse.
                int.TryParse(req["ftt" + _columnId], out _type);
            }
        }

        /// <summary>
        /// Представление в виде строки
        /// </summary>
        /// <returns>Фильтр в виде строки</returns>
        public override string ToString()
        {
            // Column "Service.Path", type 3 and value "a,b" give
            // "fttService_Path=3&fltService_Path=a,b"; an inactive type gives an empty string.
            return Type > 0 ? string.Format("ftt{0}={1}&flt{0}={2}", _columnId, Type, Value) : string.Empty;
        }

        /// <summary>
        /// Получить текст SQL запроса.
        /// </summary>
        /// <returns>SQL запрос.</returns>
        public string ToSQLString()
        {
            // Builds an EXISTS subquery over WorkflowRuleService joined to Service and correlated
            // to the outer rule row.
            var sb = new StringBuilder();

            if (this.Value != null)
            {
                var ids = this.Value.Split(',');

                if (ids.Length > 0)
                {
                    const string inner = "(SELECT NULL AS [EMPTY] FROM [dbo].[WorkflowRuleService] AS [tc]INNER JOIN [dbo].[Service] AS [c] ON [c].[Id] = [tc].[ServiceId] WHERE ([c].[Path]";

                    // Types below 4 use EXISTS; type 4 alone wraps the same IN list in NOT EXISTS,
                    // matching the negated Any in Filter.
                    if (this._type < 4)
                    {
                        sb.Append("(EXISTS").Append(inner);
                    }
                    else
                    {
                        sb.Append("(NOT EXISTS").Append(inner);
                    }

                    switch (this.Type)
                    {
                        case 1:
                            sb.Append(" = (");
                            break;
                        case 2:
                            sb.Append(" LIKE (");
                            break;
                        case 3:
                            sb.Append(" IN (");
                            break;
                        case 4:
                            sb.Append(" IN (");
                            break;
                    }

                    // Types 1 and 2 emit only the first path, as Filter does.
                    foreach (var id in (this.Type == 1 || this.Type == 2) ? ids.Take(1) : ids)
                    {
                        // Each path is quoted, with any single quotes doubled, and type 2 adds a
                        // trailing % wildcard: type 2 with "ab" appends " 'ab%',".
                        sb.Append(" '" + id.Replace("'", "''") + (this.Type == 2 ? "%" : string.Empty) + "',");
                    }

                    if (sb.Length > 0)
                    {
                        // Drops the trailing comma left by the last path, then closes the value
                        // list, the subquery's WHERE and the EXISTS group.
                        sb.Remove(sb.Length - 1, 1);

                        // Ties the subquery to the outer rule row, which the enclosing query must
                        // alias as [t0].
                        sb.Append(")) AND ([tc].[WorkflowRuleId] = [t0].[Id])))");

                        return sb.ToString();
                    }
                }
            }

            // A null value gives an empty string, meaning no SQL condition is added.
            return string.Empty;
        }
    }
}
