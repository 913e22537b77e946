/*
 * Turns a chosen comparison type and up to two dates into a Dynamic LINQ predicate, an HTML form
 * fragment and a raw SQL condition. Init reads the type and dates back from posted fields whose
 * names Render emits ("ftt", "flt1" and "flt2" followed by the column), and ToString writes the
 * same keys as a query string, so all three must agree on that naming. Filter and ToSQLString
 * branch on the shared state. _type selects equal (1), between inclusive (2), between exclusive
 * (3), set (4) or not set (5), and DateTime.MinValue in either date means that bound is absent. A
 * date whose hour and minute are both zero is treated as a whole day rather than an instant.
 */
using AlraNix.Common.Helpers;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;

namespace AlraNix.Common.Filter
{
    public class DateSimpleFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
    {
        /// <summary>
        /// Used verbatim inside the Dynamic LINQ text, the SQL text and the form field names, so it
        /// must be a valid property and column name.
        /// </summary>
        private string _column;
        public string Column
        {
            get => _column;
            set => _column = value;
        }

        private readonly string _caption;
        /// <summary>
        /// When true, comparisons go through Column.Value so a nullable date property can be
        /// compared with a plain DateTime parameter.
        /// </summary>
        private readonly bool _nullable;

        /// <summary>
        /// 0 means no condition is chosen; Init sets it from the "ftt" field, and a value that
        /// fails to parse becomes 0.
        /// </summary>
        private int _type;

        public bool Active
        {
            // True for the set and not set types, or when a type is chosen and at least one date
            // is set; DateTime.MinValue marks an unset date.
            get { return _type == 4 || _type == 5 || (_type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue)); }
        }

        /// <summary>
        /// Both dates start unset, and Init replaces them only when the matching field is
        /// non-empty.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue,
            _date2 = DateTime.MinValue;

        /// <summary>
        /// Option captions; index i is rendered as option value i + 1, so this order fixes what
        /// _type 1 to 5 mean throughout the class.
        /// </summary>
        private readonly string[] _types = {
            ResourceHelper.GeneralResource("Filter","Equal","равно"),
            ResourceHelper.GeneralResource("Filter","BetweenInc","между, включительно"),
            ResourceHelper.GeneralResource("Filter","BetweenExc","между, исключительно"),
            ResourceHelper.GeneralResource("Filter","Defined","задано"),
            ResourceHelper.GeneralResource("Filter","Undefined","не задано")
        };

        public DateSimpleFilterCondition(string column, string caption, bool nullable, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            _nullable = nullable;
        }

        public DateSimpleFilterCondition(string column, string caption)
            : this(column, caption, false, "")
        {
        }

        public DateSimpleFilterCondition(string column, string caption, string classes)
            : this(column, caption, false, classes)
        {
        }

        public DateSimpleFilterCondition(string column, string caption, bool nullable)
            : this(column, caption, nullable, "")
        {
        }

        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            // Appended after the column name in every date comparison below; types 4 and 5 test
            // the column itself against null.
            var nullableValue = _nullable ? ".Value" : "";
            if (_type == 4)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} != null", _column));
            }
            if (_type == 5)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == null", _column));
            }
            // With neither date set, types 1 to 3 have nothing to compare against.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return list;
            }
            // Only hour and minute are checked, so a value with seconds but zero hour and minute
            // still counts as a whole day.
            bool date1HasTime = (_date1.Hour > 0 || _date1.Minute > 0), date2HasTime = (_date2.Hour > 0 || _date2.Minute > 0);
            var date1 = new DateTime(_date1.Year, _date1.Month, _date1.Day, _date1.Hour, _date1.Minute, _date1.Second, _date1.Millisecond);
            var date2 = new DateTime(_date2.Year, _date2.Month, _date2.Day, _date2.Hour, _date2.Minute, _date2.Second, date1.Millisecond);
            switch (_type)
            {
                // Equal. A whole day D matches D <= x < D + 1 day, so every time within that day
                // passes, while a value with a time matches only that exact instant.
                case 1:
                    if (_date1 == DateTime.MinValue) return list;
                    if (date1HasTime)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} == @0", _column, null, nullableValue), date1);
                    }
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} >= @0 && {0}{2} < @1", _column, null, nullableValue), date1, date1.AddDays(1));
                // Between, inclusive. Equal dates collapse to the single-day rule, a missing lower
                // bound leaves only an upper bound, and a missing upper bound leaves only a lower
                // one.
                case 2:
                    if (_date1 == _date2)
                    {
                        if (date1HasTime)
                        {
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} == @0", _column, null, nullableValue), _date1);
                        }
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} >= @0 && {0}{2} < @1", _column, null, nullableValue), date1, date1.AddDays(1));
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        if (date2HasTime)
                        {
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} <= @0", _column, null, nullableValue), date2);
                        }
                        // A whole-day upper bound D2 includes all of D2 by comparing with < D2 + 1
                        // day.
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} < @0", _column, null, nullableValue), date2.AddDays(1));
                    }
                    if (_date2 == DateTime.MinValue) return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} >= @0", _column, null, nullableValue), date1);
                    // If either bound carries a time, the range is closed at both instants.
                    // Otherwise the last day is made inclusive through the extra day: D1 and D2 at
                    // midnight give D1 <= x < D2 + 1 day.
                    if (date1HasTime || date2HasTime)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} >= @0 && {0}{2} <= @1", _column, null, nullableValue), date1, date2);
                    }
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{2} >= @0 && {0}{2} < @1", _column, null, nullableValue), date1, date2.AddDays(1));
                // Between, exclusive, with strict < and > for one-sided bounds. For two whole days
                // the range starts the day after D1 and stops before D2, so for D1 on day 1 and D2
                // on day 4 only days 2 and 3 remain.
                case 3:
                    if (_date1 == _date2)
                    {
                        if (date1HasTime)
                        {
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, nullableValue), _date1);
                        }
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, nullableValue), date1, date1.AddDays(1));
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, nullableValue), date2);
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0", _column, nullableValue), date1);
                    }
                    if (date1HasTime || date2HasTime)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0 && {0}{1} < @1", _column, nullableValue), date1, date2);
                    }
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, nullableValue), date1.AddDays(1), date2);

                default:
                    return list;
            }
        }


        /// <summary>
        /// Builds a label, a select listing every type with the current one marked selected, and
        /// two text inputs. The first input is hidden for types 4 and 5, and the span holding the
        /// second is hidden unless type 2 or 3 is chosen.
        /// </summary>
        public string Render()
        {
            var result = new StringBuilder();
            CultureInfo info = CultureInfo.InvariantCulture;
            result.Append(string.Format(info, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}</label></td>",
                _column, _caption, _classes));
            // The leading option with value 0 stands for no condition.
            result.Append(string.Format(info, "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}\" name=\"ftt{0}\">" +
                                     "<option value=\"0\" />", _column));

            for (var i = 0; i < _types.Length; i++)
            {
                result.Append(string.Format(info, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }

            result.Append("</select></td>");


            // Each input's value holds the date from FormatHelper.ToDateString, and its date
            // attribute holds ToDateStringInvariant; an unset date gives an empty string for both.
            result.Append(string.Format(info, "<td class=\"tdvalue\">" +
                                                   "<input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" isdate=\"1\" date=\"{6}\" />" +
                                              " <span class=\"date2 {4}\"> {5} <input class=\"form-control datePicker date\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" isdate=\"1\" date=\"{7}\"/></span></td></tr></table></div>", _column,
                DateValue(_date1), DateValue(_date2), _type == 4 || _type == 5 ? "hidden" : "",
                _type <= 1 || _type == 4 || _type == 5 ? "hidden" : "", ResourceHelper.GeneralResource("Filter", "And", "и"),
                InvariantFormat(_date1), InvariantFormat(_date2)));


            return result.ToString();
        }

        private static string InvariantFormat(DateTime date)
        {
            if (date == DateTime.MinValue) return "";
            return FormatHelper.ToDateStringInvariant(date);
        }

        private static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue) return "";
            return FormatHelper.ToDateString(date);
        }

        /// <summary>
        /// Dates are parsed with ru-RU date conventions. A failed parse leaves the field at
        /// DateTime.MinValue, which means unset, and absent or empty fields keep their previous
        /// values.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            var culture = new CultureInfo("ru-RU");
            if (!string.IsNullOrEmpty(req["flt1" + _column]))
            {
                DateTime.TryParse(req["flt1" + _column], culture.DateTimeFormat, DateTimeStyles.None, out _date1);
            }
            if (!string.IsNullOrEmpty(req["flt2" + _column]))
            {
                DateTime.TryParse(req["flt2" + _column], culture.DateTimeFormat, DateTimeStyles.None, out _date2);
            }
            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                int.TryParse(req["ftt" + _column], out _type);
            }
        }

        /// <summary>
        /// Имя группы фильтров (для объединения фильтров по ИЛИ)
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Empty when no type is chosen. Otherwise it writes the ftt, flt1 and flt2 keys that Init
        /// reads, passing both dates through ToDateString even when they are unset.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0) return string.Empty;
            DateTime date1 = _date1;
            DateTime date2 = _date2;
            return string.Format("ftt{0}={1}&flt1{0}={2}&flt2{0}={3}", this._column, this._type,
                FormatHelper.ToDateString(date1), FormatHelper.ToDateString(date2));
        }

        /// <summary>
        /// Builds a condition on [t0].column using DATEDIFF in minutes ("n"), which is positive
        /// when the column is earlier than the literal and negative when later. Literals come from
        /// FormatHelper.ToSqlDate and are read by CONVERT with style 103 (dd/mm/yyyy). Returns
        /// empty when no condition applies.
        /// </summary>
        public string ToSQLString()
        {
            if (_type == 4)
            {
                return string.Format("[t0].{0} IS NOT NULL", _column);
            }
            if (_type == 5)
            {
                return string.Format("[t0].{0} IS NULL", _column);
            }

            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return string.Empty;
            }
            bool date1HasTime = (_date1.Hour > 0 || _date1.Minute > 0), date2HasTime = (_date2.Hour > 0 || _date2.Minute > 0);
            switch (_type)
            {
                // For a whole day D, DATEDIFF against D <= 0 keeps rows at or after D, and
                // DATEDIFF against D + 1 day > 0 keeps rows before the next day. With a time, = 0
                // matches the same minute.
                case 1:
                    if (_date1 == DateTime.MinValue) return string.Empty;
                    if (!date1HasTime)
                    {
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                            "n", _column, FormatHelper.ToSqlDate(_date1.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                    }
                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(_date1));

                case 2:
                    if (_date1 == _date2)
                    {
                        if (date1HasTime)
                        {
                            return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(_date1));
                        }
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                            "n", _column, FormatHelper.ToSqlDate(_date1.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                    }
                    // Only an upper bound. A whole day D2 keeps rows before D2 + 1 day, and a
                    // timed D2 keeps rows at or before that minute.
                    if (_date1 == DateTime.MinValue)
                    {
		                if (!date2HasTime) {
		                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date2.AddDays(1)));
		                } else {
		                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0", "n", _column, FormatHelper.ToSqlDate(_date2));
		                }
                    }
                    // Only a lower bound: rows at or after D1, to the minute.
                    if (_date2 == DateTime.MinValue)
                    {
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) <= 0", "n", _column, FormatHelper.ToSqlDate(_date1));
                    }
                    if (date1HasTime || date2HasTime)
                    {
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0",
                            "n", _column, FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
                    }
                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                        "n", _column, FormatHelper.ToSqlDate(_date2.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                // Between, exclusive, with the same branch order as case 3 in Filter and strict <
                // 0 or > 0 for the one-sided bounds.
                case 3:
                    if (_date1 == _date2)
                    {
                        if (!date1HasTime)
                        {
                            return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                                "n", _column, FormatHelper.ToSqlDate(_date1.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                        }
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(_date1));
                    }
                    if (_date1 == DateTime.MinValue)
                    {
		                return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date2));
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) < 0", "n", _column, FormatHelper.ToSqlDate(_date1));
                    }
                    if (date1HasTime || date2HasTime)
                    {
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) < 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                            "n", _column, FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
                    }
                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                        "n", _column, FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1.AddDays(1)));
                default:
                    return string.Empty;
            }
        }
    }
}
