/*
 * Narrows a Company query to companies with at least one active contract document whose DateEnd
 * falls on one day, within an inclusive range, or within an exclusive range. It can also express
 * the same choice as a SQL WHERE fragment over [t0] and the configured column. Init loads the
 * condition type and up to two dates from request fields named ftt, flt1 and flt2 plus the column.
 * Filter, Render, ToString and ToSQLString then read that shared state. A DateTime.MinValue date
 * means that bound is unset, so either date alone gives an open range.
 */
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlraNix.Domain.Filters
{
    public class ContractActiveDateEndFilterCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        /// <summary>
        /// Used as the suffix of the request keys and HTML ids, and as the SQL column name in
        /// ToSQLString.
        /// </summary>
        private string _column;
        public string Column { get => _column; set => _column = value; }
        private readonly string _caption;
        private readonly bool _nullable;
        /// <summary>
        /// Condition type: 1 is the same day, 2 is between inclusive and 3 is between exclusive; 0
        /// or any other value makes Filter return the list unchanged. Values 4 and 5 are acted on
        /// only by Render, which hides the date inputs, and by ToSQLString, which tests the column
        /// for NOT NULL and NULL.
        /// </summary>
        private int _type = 0;
        public bool Active => _type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue);
        private DateTime _date1 = DateTime.MinValue, _date2 = DateTime.MinValue;
        /// <summary>
        /// Index i is rendered as option value i + 1, so this order must match the _type numbering.
        /// </summary>
        private readonly string[] _types = new string[]
        {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"),ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно")
        };

        public ContractActiveDateEndFilterCondition(string column, string caption, bool nullable, string classes) : base(classes)
        {
            _column = column; _caption = caption; _nullable = nullable;
        }
        public ContractActiveDateEndFilterCondition(string column, string caption) : this(column, caption, false, "")
        {
        }
        public ContractActiveDateEndFilterCondition(string column, string caption, string classes) : this(column, caption, false, classes)
        {
        }
        public ContractActiveDateEndFilterCondition(string column, string caption, bool nullable) : this(column, caption, nullable, "")
        {
        }

        /// <summary>
        /// Dates are cut to midnight, and each inclusive bound becomes a half-open day range on
        /// DateEnd, so any time within the end day still matches.
        /// </summary>
        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return list;

            // The equality and unset checks below compare the untruncated fields, while the
            // lambdas use these midnight copies.
            var date1 = new DateTime(_date1.Year, _date1.Month, _date1.Day);
            var date2 = new DateTime(_date2.Year, _date2.Month, _date2.Day);

            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue) return list;
                    // Example: date1 15.04 keeps a DateEnd from 15.04 00:00 up to but not
                    // including 16.04 00:00.
                    return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd >= date1 && cd.DateEnd < date1.AddDays(1)));
                case 2:
                    if (_date1 == _date2)
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd >= date1 && cd.DateEnd < date1.AddDays(1)));
                    // With only the upper bound set, every DateEnd before the midnight after date2
                    // is kept.
                    if (_date1 == DateTime.MinValue)
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd < date2.AddDays(1)));
                    if (_date2 == DateTime.MinValue)
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd >= date1));
                    return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd >= date1 && cd.DateEnd < date2.AddDays(1)));
                case 3:
                    // Equal bounds keep that single day, as in the inclusive case; the two-bound
                    // range below would be empty for them.
                    if (_date1 == _date2)
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd >= date1 && cd.DateEnd < date1.AddDays(1)));
                    if (_date1 == DateTime.MinValue)
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd < date2));
                    // With only date1 set, any DateEnd later than midnight of date1 is kept.
                    if (_date2 == DateTime.MinValue)
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd > date1));
                    // Both days are excluded: date1 01.03 and date2 05.03 keep DateEnd from 02.03
                    // 00:00 up to but not including 05.03 00:00, so date2's day is not kept.
                    return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive == true && cd.DateEnd >= date1.AddDays(1) && cd.DateEnd < date2));
                default: return list;
            }
        }
        /// <summary>
        /// Emits the filter field: a label with a hover hint popup, a select of the condition
        /// types, and two date inputs, the second inside a span that is shown only for range types.
        /// </summary>
        public string Render()
        {
            var builder = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            builder.Append(string.Format(ci, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}&nbsp;<a class=\"small\" href=\"#\"onmouseover=\"$('#dateendhint').show();\" onmouseout=\"$('#dateendhint').hide();\" onclick=\"return false;\">[?]</a></label>", _column, _caption, _classes));
            builder.Append("<div class=\"popupwrapper3 indent20 hidden\" id=\"dateendhint\">")
                      .Append("<div class=\"popup\">")
                      .Append("<div class=\"details\">");
            builder.Append("<span>").Append(ResourceHelper.GeneralResource("Filter.ContractDateEnd")).Append("</span>");

            builder.Append("</div></div></div></td>");
            //верх
            builder.Append(string.Format(ci, "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
            for (var i = 0; i < _types.Length; i++)
            {
                builder.Append(string.Format(ci, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }
            builder.Append("</select></td>");
            // The first input is hidden for types 4 and 5, and the second bound's span is also
            // hidden for types 0 and 1. Each input carries the display date as its value and the
            // invariant date in its date attribute.
            builder.Append(string.Format(ci, "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" isdate=\"1\" date=\"{6}\" /> <span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" isdate=\"1\" date=\"{7}\"/></span></td></tr></table></div>", _column, DateValue(_date1), DateValue(_date2), _type == 4 || _type == 5 ? "hidden" : "", (_type <= 1 || _type == 4 || _type == 5) ? "hidden" : "", ResourceHelper.GeneralResource("Filter", "And", "и"), InvariantFormat(_date1), InvariantFormat(_date2)));
            return builder.ToString();
        }
        /// <summary>
        /// Unset dates render as empty inputs rather than as the MinValue date.
        /// </summary>
        private static string DateValue(DateTime date) { if (date == DateTime.MinValue) return ""; return FormatHelper.ToDateString(date.BeginOfDay()); }
        private static string InvariantFormat(DateTime date) { if (date == DateTime.MinValue) return ""; return FormatHelper.ToDateStringInvariant(date); }

        /// <summary>
        /// Only keys present and non-empty in the request overwrite a field, so earlier values
        /// remain for absent keys.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            // Dates are parsed day-first, so 05.03 is read as the fifth of March.
            var ci = new CultureInfo("ru-RU");

            // A failed TryParse sets the field to DateTime.MinValue, which the rest of the class
            // treats as an unset bound.
            if (!string.IsNullOrEmpty(req["flt1" + _column])) DateTime.TryParse(req["flt1" + _column], ci.DateTimeFormat, DateTimeStyles.None, out _date1);
            if (!string.IsNullOrEmpty(req["flt2" + _column])) DateTime.TryParse(req["flt2" + _column], ci.DateTimeFormat, DateTimeStyles.None, out _date2);
            // A non-numeric type becomes 0, which disables the condition.
            if (!string.IsNullOrEmpty(req["ftt" + _column])) int.TryParse(req["ftt" + _column], out _type);
        }
        public string GroupName { get; set; }
        /// <summary>
        /// Serializes the state as query-string pairs with the keys Init reads, or as nothing when
        /// no type is chosen. Both dates are formatted even when unset.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0) return string.Empty;
            var date1 = _date1;
            var date2 = _date2;
            return string.Format("ftt{0}={1}&flt1{0}={2}&flt2{0}={3}", _column, _type, FormatHelper.ToDateString(date1), FormatHelper.ToDateString(date2));
        }
        /// <summary>
        /// Builds a SQL Server condition on [t0] and the column. DATEDIFF in minutes from the
        /// column value to a given date is positive when the column is earlier, and CONVERT style
        /// 103 reads the date as day/month/year. An empty result means no condition.
        /// </summary>
        public string ToSQLString()
        {
            if (_type == 4) return string.Format("[t0].{0} IS NOT NULL", _column);
            if (_type == 5) return string.Format("[t0].{0} IS NULL", _column);
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return string.Empty;
            // Where a branch checks these flags, a bound with a nonzero hour or minute is compared
            // to the minute; otherwise it is widened to its whole day.
            var isExactTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            var isExactTime2 = _date2.Hour > 0 || _date2.Minute > 0;
            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue) return string.Empty;

                    // Example: date1 10.06 00:00 gives DATEDIFF to 11.06 > 0 and DATEDIFF to 10.06
                    // <= 0, which keeps values from 10.06 00:00 up to but not including 11.06.
                    return isExactTime1 ? string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(_date1)) : string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date1.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                case 2:
                    if (_date1 == _date2)
                    {
                        return isExactTime1 ? string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(_date1)) : string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date1.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        // An exact upper time keeps values up to that minute; a whole day keeps
                        // values before the next midnight.
                        return isExactTime2 ? string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0", "n", _column, FormatHelper.ToSqlDate(_date2)) : string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date2.AddDays(1)));
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) <= 0", "n", _column, FormatHelper.ToSqlDate(_date1));
                    }

                    // With both bounds, values run from date1 through date2's minute, or through
                    // the end of date2's day when neither bound has a time.
                    return (isExactTime1 | isExactTime2) ?
                                string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0", "n", _column, FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1)) :
                                string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date2.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                case 3:
                    if (_date1 == _date2)
                    {
                        return isExactTime1 ? string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(_date1)) : string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date1.AddDays(1)), FormatHelper.ToSqlDate(_date1));
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date2));
                    }
                    if (_date2 == DateTime.MinValue) return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) < 0", "n", _column, FormatHelper.ToSqlDate(_date1));
                    // Exact times exclude both bound minutes. Otherwise values run from the day
                    // after date1 to before date2, the same range as Filter's case 3.
                    return (isExactTime1 | isExactTime2) ? string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) < 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1)) :
                        string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1.AddDays(1)));
                default:
                    return string.Empty;
            }
        }
    }
}
