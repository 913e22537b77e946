/*
 * Filters expense rows by an id-valued column against a chosen set of ids, either as a Dynamic
 * LINQ predicate or as SQL text. The operation code in _type comes from the select
 * "fttTaskExpensesExecutor" and the id list from "fltTaskExpensesExecutor"; both names are fixed
 * rather than derived from the column. Filter and ToSQLString share one mapping. Code 1 keeps rows
 * whose column equals any listed id, code 2 keeps rows equal to none of them, and codes 3 and 4
 * test for non-null and null. An id of 0 stands for the current user and is replaced by the user
 * id given to the constructor. Render lists candidate values from the supplied query and switches
 * to an autocomplete select when the list is long.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Mvc.FilterConditions;
using AlraNix.Mvc.ViewModels;
using AlraNix.Web.Toolkit;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;

namespace AlraNix.Mvc
{
    /// <summary>
    /// ФЛ по внешней выборке
    /// </summary>
    public class ExpensesExecutorFilterCondition : BaseFilterCondition, IExpensesFilterCondition
    {
        #region Знчения полей

        /// <summary>
        /// По полю
        /// </summary>
        private string _column;

        /// <summary>
        /// Заголовок в интерфейсе
        /// </summary>
        private readonly string _caption;

        /// <summary>
        /// Значение
        /// </summary>
        protected string _value;
        
        /// <summary>
        /// Поле автозаполнения
        /// </summary>
        private readonly string _autoCompleteUrl;

        /// <summary>
        /// Поле выбора
        /// </summary>
        private readonly string _selectUrl;

        /// <summary>
        /// Тип операции
        /// </summary>
        private readonly string[] _types =
        {
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
            ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
        };

        /// <summary>
        /// UserId текущего пользователя
        /// </summary>
        protected readonly int _userId;

        /// <summary>
        /// Поле ID
        /// </summary>
        private readonly string _valueField;
       
        /// <summary>
        /// Поле отображения
        /// </summary>
        private readonly string _displayField;

        /// <summary>
        /// Список возможных значений
        /// </summary>
        private readonly IQueryable _dictionary;

        /// <summary>
        /// Тип операции
        /// </summary>
        protected int _type;
        #endregion

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        /// <summary>
        /// Codes 3 and 4 need no ids; any other positive code is active only when the id text is
        /// non-empty.
        /// </summary>
        public bool Active
        {
            get { return _type == 3 || _type == 4 || ((_type > 0) && !String.IsNullOrEmpty(_value)); }
        }

        /// <summary>
        /// Shorter overloads default the value field to "Id", the display field to "Name" and the
        /// CSS classes to an empty string.
        /// </summary>
        public ExpensesExecutorFilterCondition(string column, string caption, IQueryable dictionary, int userid, string acurl, string selurl, string classes):
            this(column, caption, dictionary, userid, acurl, selurl, "Id", "Name", classes) { }

        public ExpensesExecutorFilterCondition(string column, string caption, IQueryable dictionary, int userid, string acurl, string selurl) :
            this(column, caption, dictionary, userid, acurl, selurl, "Id", "Name") { }

        public ExpensesExecutorFilterCondition(string column, string caption, IQueryable dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield) :
            this(column, caption, dictionary, userid, acurl, selurl, valuefield, displayfield, "") { }

        /// <summary>
        /// _type starts at 0, so a new instance is inactive until Init reads an operation.
        /// </summary>
        public ExpensesExecutorFilterCondition(string column, string caption, IQueryable dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield, string classes):
            base(classes)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            _userId = userid;
            _autoCompleteUrl = acurl;
            _selectUrl = selurl;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        /// <summary>
        /// Выполняет выборку из входного списка в соответствии с условием
        /// </summary>
        public IQueryable<TaskExpensePair> Filter(IQueryable<TaskExpensePair> list)
        {
            // Codes 3 and 4 ignore the id list entirely.
            if (_type == 3)
            {
                return list.Where(_column + "!=null");
            }

            if (_type == 4)
            {
                return list.Where(_column + "==null");
            }

            // Code 0 or no id text leaves the list as it is.
            if (_type < 1 || string.IsNullOrEmpty(_value))
            {
                return list;
            }

            // RequestHelper.GetIdsFromString turns the stored text into ints; a null or empty
            // result also leaves the list unfiltered.
            int[] ids = RequestHelper.GetIdsFromString(_value);

            if (ids != null && ids.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                // Code 1 becomes an OR of equalities, and every other code that reaches this point
                // becomes an AND of inequalities. For example, _value "0,5", _userId 42 and column
                // X give "X==42||X==5" for code 1 and "X!=42&&X!=5" for code 2.
                string operation = _type == 1 ? "==" : "!=";
                string bool_operation = _type == 1 ? "||" : "&&";
                foreach (int id in ids)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(bool_operation);
                    }

                    // Ids of 0 or below, including the current-user option that Render emits with
                    // value 0, are swapped for _userId.
                    sb.Append(_column).Append(operation).Append((id > 0) ? id : _userId);
                }
                return list.Where(sb.ToString());
            };

            return list;
        }

        /// <summary>
        /// Отрисовывает элемент диалога для формирования условия
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            // The help link comes from a resource with a fallback path and, unlike in the manual
            // filter, is always written.
            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes).Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption)
                .AppendFormat("&nbsp;<a class=\"small\" href=\"{0}\" onclick=\"openDialog('{0}'); return false;\">[?]</a></label></td>",
                    ResourceHelper.GeneralResource("Filter", "RelatedFilterHelp", "help/related_filter.htm"));
            // The leading empty option with value 0 clears the operation; the other option values
            // are index plus one, so they match the codes Filter checks.
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttrelation\" id=\"fttTaskExpensesExecutor\" name=\"fttTaskExpensesExecutor\"><option value=\"0\" />"));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(String.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], (_type == i + 1) ? " selected" : ""));
            }

            sb.Append("</select></td>");

            int[] values = RequestHelper.GetIdsFromString(_value);
            // DataBinder.EvalDataSource produces a DataTable whose rows are read below through
            // _valueField and _displayField.
            DataTable source = DataBinder.EvalDataSource(_dictionary, _displayField, _valueField);
            // More than ten candidates switches to autocomplete. The select then gets acurl and
            // selurl attributes, and only already selected rows become options. For example, 25
            // rows with ids 3 and 7 selected render just those two plus the current-user option.
            bool is_autocomplete = source.Rows.Count > 10;
            string style = _type == 8 || _type == 7 ? "class=\"hidden\"" : "";


            if (is_autocomplete)
                sb.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div {3}><select id=\"fltTaskExpensesExecutor\" name=\"fltTaskExpensesExecutor\" multiple=\"multiple\" title=\"{0}\" class=\"fltselect multipleselect\" acurl=\"{1}\" selurl=\"{2}\">", _caption, _autoCompleteUrl, _selectUrl, style);
            else
                sb.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div {1}><select id=\"fltTaskExpensesExecutor\" name=\"fltTaskExpensesExecutor\" multiple=\"multiple\" title=\"{0}\" class=\"fltselect multipleselect\">", _caption, style);

            // The current-user option always comes first with value 0, which Filter and
            // ToSQLString map to _userId.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<option value=\"0\" {0}>{1}</option>", values.Contains(0) ? " selected=\"selected\"" : "", ResourceHelper.GeneralResource("Filter", "CurrentUser", "Текущий пользователь"));

            foreach (DataRow row in source.Rows)
            {
                // Values go through Convert.ToInt32, so the value column must hold integers or
                // integer text.
                int val = Convert.ToInt32(row[_valueField], CultureInfo.InvariantCulture);
                bool is_selected = values.Contains(val);
                if (!is_autocomplete || is_selected)
                    sb.Append(String.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", Convert.ToString(row[_valueField], CultureInfo.InvariantCulture), System.Net.WebUtility.HtmlEncode(Convert.ToString(row[_displayField], CultureInfo.InvariantCulture)), (is_selected ? "selected=\"true\"" : "")));
            }

            sb.Append("</select></div></td></tr></table></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Инициализация из строки запроса
        /// </summary>
        /// <param name="req">array query</param>
        public void Init(NameValueCollection req)
        {
            // The keys are fixed. Several selected options arrive under one key, and
            // NameValueCollection joins them with commas into a single id string.
            _value = req[("fltTaskExpensesExecutor")];
            if (!String.IsNullOrEmpty(req[("fttTaskExpensesExecutor")]))
            {
                // The code is read only when the key is present, so an absent key keeps the
                // previous code; unparsable text sets it to 0 because TryParse writes zero on
                // failure.
                int.TryParse(req[("fttTaskExpensesExecutor")], out _type);
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            // Inactive codes serialise to nothing; otherwise the output uses the same two keys
            // Init reads, so it can be fed back in.
            if (_type <= 0)
            {
                return string.Empty;
            }

            return string.Format("fttTaskExpensesExecutor={1}&fltTaskExpensesExecutor={2}", _column, _type, _value);
        }

        /// <summary>
        /// Makes the same decisions as Filter, written as a SQL predicate on the [t0] alias;
        /// returns an empty string when there is nothing to apply.
        /// </summary>
        public string ToSQLString()
        {
            if (_type == 3)
            {
                return $"[t0].{_column} IS NOT NULL";
            }

            if (_type == 4)
            {
                return $"[t0].{_column} IS NULL";
            }

            if (_type < 1 || string.IsNullOrEmpty(_value))
            {
                return string.Empty;
            }

            int[] ids = RequestHelper.GetIdsFromString(_value);

            if (ids != null && ids.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                string operation = _type == 1 ? "=" : "<>";
                string bool_operation = _type == 1 ? " OR " : " AND ";
                foreach (int id in ids)
                {
                    // The first id opens a parenthesis and later ones add the joiner; ids 0 and 5
                    // with code 1 and _userId 42 give "([t0].X=42 OR [t0].X=5)".
                    sb.Append(sb.Length > 0 ? bool_operation : "(");

                    sb.Append("[t0].").Append(_column).Append(operation).Append((id > 0) ? id : _userId);
                }
                sb.Append(")");
                return sb.ToString();
            };

            return string.Empty;
        }
    }
}
