/*
 * Filters expense rows on a numeric column with seven operations: equal, greater, lower, in a
 * list, between, defined and undefined, coded 1 to 7 in that order. Init reads the operation from
 * "ftt" plus SafeColumn and its operands from "flt1" and "flt2". For the list operation flt1 is
 * kept as raw text in _values; otherwise both fields are parsed to ints. The stored operands are
 * in entered units, and the Value1 and Value2 getters scale them by _multiplier. Filter and
 * ToSQLString therefore compare in column units, while Render and ToString echo the numbers as
 * entered. Filter builds a Dynamic LINQ predicate with bound parameters; ToSQLString writes the
 * same test as SQL text on the [t0] alias.
 */
using System;
using System.Linq;
using System.Text;
using System.Linq.Dynamic.Core;
using AlraNix.Common.Helpers;
using System.Globalization;
using System.Collections.Specialized;
using System.Net;
using AlraNix.Mvc.FilterConditions;
using AlraNix.Mvc.ViewModels;
using AlraNix.Common.Filter;

namespace AlraNix.Mvc
{
    /// <summary>
    /// ФЛ по числовому полю
    /// </summary>
    public class ExpensesNumericFilterCondition:BaseFilterCondition, IExpensesFilterCondition
    {
        #region Член класса

        /// <summary>
        /// Свойство
        /// </summary>
        private string _column;
        /// <summary>
        /// Заголовок на форме
        /// </summary>
        private readonly string _caption;
        /// <summary>
        /// может ли быть пустое значение
        /// </summary>
        private readonly bool _nullable;
        /// <summary>
        /// Значение 1 - многоцелевое - значения фильтра
        /// </summary>
        private int _value1;
        /// <summary>
        /// Значение 2 - значение max
        /// </summary>
        private int _value2;
        /// <summary>
        /// Операция сравнения
        /// </summary>
        private int _type;
        /// <summary>
        /// Числовой множитель
        /// </summary>
        private readonly int _multiplier;
        /// <summary>
        /// Raw id-list text used only by code 4, held apart from the two int operands.
        /// </summary>
        private string _values = string.Empty;

        /// <summary>
        /// Position plus one is the operation code used throughout this class, so reordering this
        /// array changes what each code means.
        /// </summary>
        private readonly string[] _types =
        {
            ResourceHelper.GeneralResource("Filter", "Equal","равно"),
            ResourceHelper.GeneralResource("Filter", "Greater","больше"),
            ResourceHelper.GeneralResource("Filter", "Lower","меньше"),
            ResourceHelper.GeneralResource("Filter", "IsIn","входит в"),
            ResourceHelper.GeneralResource("Filter", "Between", "между"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
        };
        #endregion

        #region Свойства

        /// <summary>
        /// Getter scales the entered number into column units; multiplier 60 and an entered 2 give
        /// 120.
        /// </summary>
        private int Value1
        {
            get { return _value1 * _multiplier; }
            set { _value1 = value * _multiplier; }
        }

        private int Value2
        {
            get { return _value2 * _multiplier; }
            set { _value2 = value * _multiplier; }
        }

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
            // Any positive code is active even with no operand entered; the operands then stay at
            // their default of 0.
            get { return _type > 0; }
        }

        public string SafeColumn
        {
            // Form ids and request keys use this form, so "Task.Hours" becomes "Task_Hours" and
            // Render and Init agree on names.
            get { return Column.Replace('.', '_'); }
        }
        #endregion

        #region Конструкторы

        /// <summary>
        /// The multiplier defaults to 1, leaving values unscaled; _type starts at 0, so new
        /// instances are inactive.
        /// </summary>
        public ExpensesNumericFilterCondition(string column, string caption, bool nullable, string classes, int multiplier = 1):
            base(classes)
        {
            _column = column;
            _caption = caption;
            _nullable = nullable;
            _multiplier = multiplier;
        }

        public ExpensesNumericFilterCondition(string column, string caption):this(column, caption, false) { }

        public ExpensesNumericFilterCondition(string column, string caption, bool nullable):
            this(column, caption, nullable, "") { }

        public ExpensesNumericFilterCondition(string column, string caption, string classes) :
            this(column, caption, false, classes) { }

        #endregion

        #region Фильтрация

        public IQueryable<TaskExpensePair> Filter(IQueryable<TaskExpensePair> list)
        {
            // For nullable columns the comparisons go through .Value, while the null tests for
            // codes 6 and 7 use the bare column.
            string nullablePostfix = _nullable ? ".Value" : "";
            if (_type == 6) return list.Where(String.Format(CultureInfo.InvariantCulture, "{0} != null", _column));
            if (_type == 7) return list.Where(String.Format(CultureInfo.InvariantCulture, "{0} == null", _column));
            switch (_type)
            {
                case 1:
                    // Operands are bound as @0 and @1 parameters rather than written into the
                    // expression text.
                    return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, nullablePostfix), Value1);
                case 2:
                    return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} > @0", _column, nullablePostfix), Value1);
                case 3:
                    return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, nullablePostfix), Value1);
                case 4:
                    int[] ids = RequestHelper.GetIdsFromString(_values);
                    // An empty id list matches no rows rather than all of them.
                    if (ids.Length == 0)
                    {
                        return list.Where(e => false);
                    }
                    StringBuilder sb = new StringBuilder();
                    foreach (int id in ids)
                    {
                        sb.Append(sb.Length > 0 ? (" || ") : "(");
                        // Ids are scaled inline; _values "1,3", multiplier 60 and nullable column
                        // Task.Hours give "(Task.Hours.Value==60 || Task.Hours.Value==180)".
                        sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}=={2}", _column, nullablePostfix, id * _multiplier);
                    }

                    sb.Append(")");
                    return list.Where(sb.ToString());
                case 5:
                    // Between is inclusive at both ends, so a first operand larger than the second
                    // matches no rows.
                    return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} <= @1", _column, nullablePostfix), Value1, Value2);
                default:
                    return list;
            }
        }
        #endregion
        #region Вывод
        /// <summary>
        /// Вывод на форму
        /// </summary>
        /// <returns>Html кода</returns>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}</label></td>", SafeColumn, _caption, _classes));
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttnumeric\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", SafeColumn));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(String.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], (_type == i + 1) ? " selected" : ""));
            }
            sb.Append("</select></td>");
            // The first input shows _value1 for codes 1, 2, 3 and 5, the encoded _values text for
            // 4 and nothing otherwise. The span with the second input is visible only for 5, and
            // the first input gets the hidden class for 6 and 7. Unscaled numbers are shown, and
            // Init stores them back unchanged.
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input class=\"form-control numeric {5} {6}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" /> <span class=\"numeric2 {3}\"> {5} <input class=\"numeric\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" /></span><span class=\"numeric3 {4}\">{6}</span></td></tr></table></div>", SafeColumn, _type > 0 && _type != 6 && _type != 7 && _type != 4 ? _value1.ToString(CultureInfo.InvariantCulture) : (_type == 4 ? WebUtility.HtmlEncode(_values) : ""), _type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : "", _type == 5 ? "" : "hidden", _type == 4 ? "" : "hidden", _type == 4 ? "width150px" : "", _type == 6 || _type == 7 ? "hidden" : ""));
            return sb.ToString();
        }
        #endregion
        #region Инициализация

        /// <summary>
        /// Инициализация из строки запроса
        /// </summary>
        /// <param name="req">array query</param>
        public void Init(NameValueCollection req)
        {
            // The code is read first because it decides how flt1 is interpreted.
            if (!string.IsNullOrEmpty(req[("ftt" + SafeColumn)]))
            {
                int.TryParse(req[("ftt" + SafeColumn)], out _type);
            }

            if (_type == 4)
            {
                // The list text is kept as entered; it is parsed into ids only in Filter and
                // ToSQLString.
                _values = req[("flt1" + SafeColumn)];
            }
            else
            {
                if (!string.IsNullOrEmpty(req[("flt1" + SafeColumn)]))
                {
                    int val;
                    // A failed parse leaves 0 in val, so bad input becomes an operand of 0; absent
                    // keys keep the previous operand.
                    int.TryParse(req[("flt1" + SafeColumn)], out val);
                    _value1 = val;
                }
                if (!string.IsNullOrEmpty(req["flt2" + SafeColumn]))
                {
                    int val;
                    int.TryParse(req[("flt2" + SafeColumn)], out val);
                    _value2 = val;
                }
            }
        }

        public string GroupName { get; set; }
        #endregion

        public override string ToString()
        {
            if (_type <= 0)
            {
                return string.Empty;
            }

            // Uses Init's keys and writes unscaled operands, so feeding the output back to Init
            // reproduces the same state.
            return _type == 4
                    ? string.Format("ftt{0}={1}&flt1{0}={2}", SafeColumn, _type, _values)
                    : string.Format("ftt{0}={1}&flt1{0}={2}&flt2{0}={3}", SafeColumn, _type, _value1, _value2);
        }

        public string ToSQLString()
        {
            // Same codes as Filter; scaled operands are interpolated as ints, and no .Value step
            // is used in SQL.
            if (_type == 6) return string.Format("[t0].{0} IS NOT NULL", _column);
            if (_type == 7) return string.Format("[t0].{0} IS NULL", _column);

            switch (_type)
            {
                case 1:
                    return $"[t0].{_column} = {Value1}";
                case 2:
                    return $"[t0].{_column} > {Value1}";
                case 3:
                    return $"[t0].{_column} < {Value1}";
                case 4:
                    int[] ids = RequestHelper.GetIdsFromString(_values);
                    if (ids.Length == 0)
                    {
                        // An always-false predicate, matching Filter's empty-list case.
                        return "(1=0)";
                    }
                    StringBuilder sb = new StringBuilder();
                    foreach (int id in ids)
                    {
                        sb.Append(sb.Length > 0 ? " OR " : "(");
                        sb.AppendFormat(CultureInfo.InvariantCulture, "[t0].{0}={1}", _column, id* _multiplier);
                    }

                    sb.Append(")");
                    return sb.ToString();
                case 5:
                    // An inclusive range, like Filter's code 5.
                    return $"[t0].{_column} >= {Value1} AND [t0].{_column} <= {Value2}";
                default:
                    return string.Empty;
            }
        }
    }
}
