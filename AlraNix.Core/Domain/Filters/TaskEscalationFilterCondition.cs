/*
 * Filters tasks by their links to escalation rules. Types 1 and 2 take a comma-separated list of
 * rule ids and require a link to any one or to every one of them. In Filter, types 3 and 4 ignore
 * the list and only test whether the task has any escalation link. Init reads the type and list
 * from "ftt" and "flt" request fields. Filter turns that state into a LINQ query, ToSQLString into
 * a SQL condition on an outer [t0] task row, and ToString into query-string pairs. Render writes a
 * type select and a multi-select of rules from a dictionary that must hold ServiceEscalationRule
 * rows.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using System;
using System.Web;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Specifications;
using AlraNix.Web.Toolkit;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Класс фильтра срабатывания задачи по связке задачи с правилами эскалации
    /// </summary>
    public class TaskEscalationFilterCondition : BaseFilterCondition, IFilterCondition<Task>
    {
        #region Public properties

        /// <summary>
        /// Наименование фильтруемолго столбца
        /// </summary>
        private string _column;

        /// <summary>
        /// Наименование фильтруемолго столбца
        /// </summary>
        public string Column
        {
            get => _column;
            set
            {
                _column = value;
                // Dots become underscores in _columnId, which ToString uses as the field-name
                // suffix.
                _columnId = value.Replace('.', '_');
            }
        }

        /// <summary>
        /// Признак активного фильтра
        /// </summary>
        public bool Active => _type == 3 || _type == 4 || ((_type > 0) && !string.IsNullOrEmpty(_value));

        #endregion

        #region Private fields

        /// <summary>
        /// Заголовок
        /// </summary>
        private readonly string _caption;

        /// <summary>
        /// Наименование колонки, учитывая иерархию объекта, заменяем точки на подчеркивания
        /// </summary>
        private string _columnId;

        /// <summary>
        /// Значение фильтра
        /// </summary>
        private string _value;

        /// <summary>
        /// Поле значения выпадающего списка
        /// </summary>
        private readonly string _valueField;

        /// <summary>
        /// Поле отображения выпадающего списка
        /// </summary>
        private readonly string _displayField;

        /// <summary>
        /// Список возможных значений
        /// </summary>
        private readonly IQueryable _dictionary;

        /// <summary>
        /// Виды фильтров
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "EscalationOneOfCondition", "по одному из правил"), ResourceHelper.GeneralResource("Filter", "EscalationAllCondition", "по всем правилам"), ResourceHelper.GeneralResource("Filter", "EscalationAnyCondition", "да"), ResourceHelper.GeneralResource("Filter", "EscalationNoCondition", "нет") };

        /// <summary>
        /// Тип фильтра
        /// </summary>
        private int _type;

        #endregion

        #region Constructors

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="column">Ключ столбца</param>
        /// <param name="caption">Название</param>
        /// <param name="dictionary">Справочник</param>
        public TaskEscalationFilterCondition(string column, string caption, IQueryable dictionary) : this(column, caption, dictionary, "Id", "Name")
        {
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="column">Ключ столбца</param>
        /// <param name="caption">Название</param>
        /// <param name="dictionary">Справочник</param>
        /// <param name="classes">стиль</param>
        public TaskEscalationFilterCondition(string column, string caption, IQueryable dictionary, string classes) : this(column, caption, dictionary, "Id", "Name", classes)
        {
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="column">Ключ столбца</param>
        /// <param name="caption">Название</param>
        /// <param name="dictionary">Справочник</param>
        /// <param name="valuefield">поле ИД</param>
        /// <param name="displayfield">поле отображаемого значения</param>
        public TaskEscalationFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield) : this(column, caption, dictionary, valuefield, displayfield, "")
        {
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="column">Ключ столбца</param>
        /// <param name="caption">Название</param>
        /// <param name="dictionary">Справочник</param>
        /// <param name="valuefield">поле ИД</param>
        /// <param name="displayfield">поле отображаемого значения</param>
        /// <param name="classes">стиль</param>
        public TaskEscalationFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield, string classes) : base(classes)
        {
            _column = column;
            // The fields are set directly rather than through Column, so a null column is accepted
            // here and gives a null _columnId.
            _columnId = column?.Replace('.', '_');
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
        }
        #endregion

        #region IFilterCondition<Task>
        /// <summary>
        /// Метод фильтрации
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            // Types 3 and 4 are checked before the value because they need no selected rules.
            // Render also hides the rule list for them.
            if (_type == 3)
                return list.Where(t => t.TaskEscalations.Any());
            if (_type == 4)
                return list.Where(t => !t.TaskEscalations.Any());

            // With no type set, or no value for types 1 and 2, the list is returned unfiltered.
            if (_type < 1 || string.IsNullOrEmpty(_value))
                return list;

            int[] ids = RequestHelper.GetIdsFromString(_value);
            if (ids.Length == 0) return list;
            // удаляем повторные
            ids = ids.Distinct().ToArray();

            // Repeated ids were removed above, so type 2 compares its match count with the number
            // of distinct rules. For "5,5,7", ids becomes [5,7] and two matching links are needed.
            switch (_type)
            {
                case 1: // Одно из
                    return list.Where(t =>
                        t.TaskEscalations.Any(tc => ids.Contains(tc.ServiceEscalationRuleId)));
                case 2: // Все из
                    // Type 2 counts the task's links whose rule id is in the list and requires
                    // exactly ids.Length. With ids [5,7], a task linked to rules 5 and 7 matches,
                    // while one linked only to rule 5 does not.
                    return list.Where(t => t.TaskEscalations.Count(tc => ids.Contains(tc.ServiceEscalationRuleId)) == ids.Length);
                default:
                    return list;
            }
        }

        /// <summary>
        /// Метод получения строки состояния фильтра
        /// </summary>
        /// <returns></returns>
        public string Render()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes)
                .Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
            // The first option, with value 0, is empty. The loop below numbers the labels from 1
            // in _types order, which gives the type numbers that Filter and ToSQLString switch on,
            // and marks the current _type as selected.
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
            for (var i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }

            sb.Append("</select></td>");

            // The parsed ids decide which rule options are marked as selected.
            var arr = RequestHelper.GetIdsFromString(_value);

            // The cast requires the dictionary to be an IQueryable of ServiceEscalationRule. Any
            // other source throws InvalidCastException here.
            var ds = (IQueryable<ServiceEscalationRule>)_dictionary;

            // For types 3 and 4 the rule list is wrapped in a hidden div, since those types take
            // no ids.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">",
                _column, _caption, (_type == 3 || _type == 4) ? "class=\"hidden\"" : "");
            // Each rule is read with its service's name, and shown as "rule name (service name)"
            // with both names HTML-encoded.
            foreach (var x in ds.AsQueryable().Select(x => new
            {
                x.Id,
                x.Name,
                ServiceName = x.Service.Name
            }))
            {
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {3}>{1} ({2})</option>", x.Id, HttpUtility.HtmlEncode(x.Name), HttpUtility.HtmlEncode(x.ServiceName), arr != null && arr.Contains(x.Id) ? "selected=\"true\"" : ""));
            }

            sb.Append("</select></div></td></tr></table></div>");

            return sb.ToString();
        }
        #endregion

        #region IFilterCondition
        /// <summary>
        /// Метод инита значений формы
        /// </summary>
        /// <param name="req"></param>
        public void Init(NameValueCollection req)
        {
            // The value is HTML-encoded as it is read. If the type field is empty, the value is
            // cleared and _type keeps its previous value. A type that is not a number makes
            // TryParse set _type to 0.
            _value = req["flt" + _column];
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                int.TryParse(req["ftt" + _column], out _type);
            }
            else
            {
                _value = null;
            }
        }

        /// <summary>
        /// Наименование группы
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Вывод в строковом представлении
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For _columnId "Rule", type 1 and value "5,7", this gives "fttRule=1&fltRule=5,7".
            return _type <= 0 ? string.Empty : $"ftt{_columnId}={_type}&flt{_columnId}={_value}";
        }

        /// <summary>
        /// Преобразование строкового представления в SQL-конструкцию
        /// </summary>
        /// <returns></returns>
        public string ToSQLString()
        {
            var sb = new StringBuilder();
            // No SQL is produced without a value or without parsed ids. In that case types 3 and 4
            // also return an empty string, unlike in Filter.
            if (_value != null)
            {
                var ids = RequestHelper.GetIdsFromString(_value);
                if (ids.Length > 0)
                {
                    // Types 1 and 3 require a matching escalation link. Type 2 requires links to all
                    // chosen rules. Type 4 requires that none exists.
                    if (_type == 2)
                    {
                        // Type 2 compares the number of distinct chosen ids with the number of
                        // distinct chosen rules the task links to. For "5,7,7", the left side is
                        // 2.
                        sb.Append("(").Append(ids.Distinct().Count().ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" = (SELECT COUNT(DISTINCT [tc].[ServiceEscalationRuleId]) FROM [dbo].[TaskEscalation] AS [tc]")
                            .Append(" WHERE ([tc].[ServiceEscalationRuleId]");
                    }
                    else if (_type < 4)
                    {
                        sb.Append("(EXISTS").Append("(SELECT NULL AS [EMPTY] FROM [dbo].[TaskEscalation] AS [tc]")
                            .Append(" WHERE ([tc].[ServiceEscalationRuleId]");
                    }
                    else
                    {
                        // отдельно обрабатываем Нет
                        sb.Append("(NOT EXISTS").Append("(SELECT NULL AS [EMPTY] FROM [dbo].[TaskEscalation] AS [tc]")
                            .Append(" WHERE ([tc].[ServiceEscalationRuleId]");
                    }
                    // Every type appends the same IN list. The types differ only in the prefix
                    // chosen above.
                    switch (_type)
                    {
                        case 1: // Одно из
                            sb.Append(" IN (");
                            break;
                        case 2: // Все из
                            sb.Append(" IN (");
                            break;
                        case 3: // Да
                            sb.Append(" IN (");
                            break;
                        case 4: // Нет
                            sb.Append(" IN (");
                            break;
                    }
                    foreach (var id in ids)
                    {
                        // Ids are written as quoted literals, so for [5,7] the text ends " '5',
                        // '7',". The trailing comma is removed next, before the brackets close and
                        // the subquery is correlated to [t0].
                        sb.Append(" '" + id.ToString() + "',");
                    }
                    if (sb.Length > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                        sb.Append(")) AND ([tc].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                }
            }

            return string.Empty;
        }
        #endregion
    }
}
