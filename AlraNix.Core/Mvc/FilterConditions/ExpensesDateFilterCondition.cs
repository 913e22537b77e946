/*
 * Holds one date filter on a column of TaskExpensePair rows. Init reads a condition type and up to
 * two dates from request values keyed by the column name; Render writes form fields under those
 * same keys, and ToString writes them back as a query string. Filter turns the state into a
 * Dynamic LINQ predicate on an IQueryable, and ToSQLString builds a similar condition as SQL
 * Server text against the alias [t0]. DateTime.MinValue marks an unset date and type 0 means no
 * condition, so until Init sets a type nothing is filtered. Both Filter and ToSQLString shift
 * copies of the dates from the user's time zone to the server's before comparing.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Mvc.ViewModels;

namespace AlraNix.Mvc.FilterConditions
{
    /// <summary>
    /// Condition types are 1 equal, 2 between inclusive, 3 between exclusive, 4 defined and 5
    /// undefined, the numbers Render posts as option index plus one.
    /// </summary>
    public class ExpensesDateFilterCondition : BaseFilterCondition, IExpensesFilterCondition
    {
        /// <summary>
        /// Changing the column also changes the request keys Init reads, the field ids Render
        /// writes and the column named in both predicates.
        /// </summary>
        public string Column { get => _column; set => _column = value; }

        /// <summary>
        /// Types 4 and 5 never use the dates and count as active without one, as Filter applies
        /// them so; the other types need a date.
        /// </summary>
        public bool Active => Type > 0
                                       && (Type == 4 || Type == 5 || Date1 != DateTime.MinValue || Date2 != DateTime.MinValue);

        protected string _column;
        protected readonly string Caption;
        /// <summary>
        /// MinValue means no date was entered.
        /// </summary>
        protected DateTime Date1 = DateTime.MinValue;
        protected DateTime Date2 = DateTime.MinValue;
        /// <summary>
        /// When true, Filter compares column.Value so Dynamic LINQ reaches the date inside a
        /// nullable column; ToSQLString does not use it.
        /// </summary>
        protected bool Nullable;
        /// <summary>
        /// Null, or a zone whose id matches the server's ignoring case, skips the time zone
        /// conversion.
        /// </summary>
        protected readonly TimeZoneInfo UserTimeZoneInfo;
        /// <summary>
        /// 0 means no condition: Filter returns the list unchanged, ToSQLString and ToString return
        /// an empty string.
        /// </summary>
        protected int Type = 0;

        /// <summary>
        /// Index i holds the label for Type i + 1, so this order must match the case numbers in
        /// Filter and ToSQLString.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                                             ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"),
                                             ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"),
                                             ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                             ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
                                            };

        /// <summary>
        /// The shorter overloads pass false for nullable and an empty class list.
        /// </summary>
        public ExpensesDateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo, bool nullable, string classes)
            : base(classes)
        {
            _column = column;
            Caption = caption;
            Nullable = nullable;
            UserTimeZoneInfo = userTimeZoneInfo;
        }

        public ExpensesDateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo)
            : this(column, caption, userTimeZoneInfo, false, "")
        { }

        public ExpensesDateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes)
            : this(column, caption, userTimeZoneInfo, false, classes)
        { }

        public ExpensesDateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo, bool nullable)
            : this(column, caption, userTimeZoneInfo, nullable, "")
        { }

        public IQueryable<TaskExpensePair> Filter(IQueryable<TaskExpensePair> list)
        {
            // Only the comparisons use this suffix; the null tests for types 4 and 5 apply to the
            // column itself.
            var value = Nullable ? ".Value" : "";
            if (Type == 4)
                return list.Where(String.Format(CultureInfo.InvariantCulture, "{0} != null", _column));
            if (Type == 5)
                return list.Where(String.Format(CultureInfo.InvariantCulture, "{0} == null", _column));

            if (Date1 == DateTime.MinValue && Date2 == DateTime.MinValue)
                return list;

            // A value counts as carrying a time only if its hour or minute is nonzero, so seconds
            // alone are ignored. The test reads the user's values before any zone shift, so a
            // date-only entry stays date-only.
            var d1time = Date1.Hour > 0 || Date1.Minute > 0;
            var d2time = Date2.Hour > 0 || Date2.Minute > 0;

            // Copy with Kind Unspecified and any ticks below a millisecond dropped.
            var date1 = new DateTime(Date1.Year, Date1.Month, Date1.Day, Date1.Hour, Date1.Minute, Date1.Second, Date1.Millisecond);
            var date2 = new DateTime(Date2.Year, Date2.Month, Date2.Day, Date2.Hour, Date2.Minute, Date2.Second, date1.Millisecond);
            // The MinValue tests below use the stored fields, not these converted copies, so an
            // unset date is recognized whatever the conversion returns for it.
            if (UserTimeZoneInfo != null && UserTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                date1 = FormatHelper.ConvertToTimeZone(Date1, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                date2 = FormatHelper.ConvertToTimeZone(Date2, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }
            switch (Type)
            {
                // Equal: a timed date such as 10:30 matches only values equal to that instant to
                // the tick.
                case 1:
                    if (Date1 == DateTime.MinValue)
                        return list;

                    // если время не задано, то интервал от 00:00 до 00:00 следующего дня
                    if (!d1time)
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, value), date1.Date, date1.Date.AddDays(1));
                    return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, value), date1);
                // Between inclusive. Equal bounds fall back to the whole-day or single-instant
                // match of type 1.
                case 2:
                    if (Date1 == Date2)
                    {
                        if (d1time)
                            return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, value), date1);
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, value), date1, date1.AddDays(1));
                    }
                    // Only an upper bound: a date-only bound keeps all of its day by comparing
                    // below the next midnight.
                    if (Date1 == DateTime.MinValue) // Date2 <> DateTime.MinValue
                    {
                        if (d2time)
                            return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} <= @0", _column, value), date2);
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, value), date2.AddDays(1));
                    }
                    // Only a lower bound, inclusive from the date's midnight or its time.
                    if (Date2 == DateTime.MinValue) // Date1 <> DateTime.MinValue
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0", _column, value), date1);

                    // If either bound has a time, both are compared inclusively as instants.
                    // Otherwise the upper bound moves to the next midnight: days 10 and 13 without
                    // times pass values from day 10 00:00 up to, not including, day 14 00:00.
                    if (d1time | d2time)
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} <= @1", _column, value), date1, date2);
                    return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, value), date1, date2.AddDays(1));
                // Between exclusive. Equal bounds still match that day or instant, as in type 1,
                // rather than nothing.
                case 3:
                    if (Date1 == Date2)
                    {
                        if (d1time)
                            return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, value), date1);
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, value), date1, date1.AddDays(1));
                    }
                    if (Date1 == DateTime.MinValue) // Date2 <> DateTime.MinValue
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, value), date2);
                    if (Date2 == DateTime.MinValue) // Date1 <> DateTime.MinValue
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} > @0", _column, value), date1);

                    // With dates only, both end days are left out: days 10 and 13 give >= day 11
                    // 00:00 and < day 13 00:00, so only days 11 and 12 pass.
                    if (d1time | d2time)
                        return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} > @0 && {0}{1} < @1", _column, value), date1, date2);
                    return list.Where(String.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, value), date1.AddDays(1), date2);
            }

            // Reached for type 0 and any unknown type number.
            return list;
        }

        /// <summary>
        /// Field names ftt, flt1 and flt2 plus the column are the keys Init reads, so posting this
        /// form feeds Init directly.
        /// </summary>
        public string Render()
        {
            var sb = new StringBuilder();

            var culture = CultureInfo.InvariantCulture;
            sb.Append(String.Format(culture, "<div class=\"filterfield {2}\">" +
                                            "<table width=\"100%\">" +
                                              "<tr>" +
                                                "<td class=\"tdlabel\">" +
                                                  "<label for=\"flt1{0}\">{1}</label>" +
                                                "</td>", _column, Caption, _classes));
            sb.Append(String.Format(culture, "<td class=\"tdcondition\">" +
                                                  "<select class=\"form-control flttype fttdate\" id=\"ftt{0}\" name=\"ftt{0}\">" +
                                                    "<option value=\"0\" />", _column));
            // Options 1 to 5 follow the empty option 0, and the one equal to Type is marked
            // selected.
            for (var i = 0; i < _types.Length; i++)
                sb.Append(String.Format(culture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], Type == i + 1 ? " selected" : ""));

            sb.Append("</select></td>");
            // The first input is hidden for types 4 and 5, which need no date; the second, with
            // its "and" label, shows only for types 2 and 3. Each value attribute holds the
            // display form of the date and the date attribute the invariant form, both empty when
            // unset.
            sb.Append(String.Format(culture, "<td class=\"tdvalue\">" +
                                                  "<input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" isdate=\"1\" date=\"{6}\" /> " +
                                                  "<span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" isdate=\"1\" date=\"{7}\"/></span>" +
                                                "</td>" +
                                              "</tr>" +
                                            "</table>" +
                                          "</div>", _column,
                                                 DateValue(Date1),
                                                 DateValue(Date2),
                                                 Type == 4 || Type == 5 ? "hidden" : "",
                                                 Type <= 1 || Type == 4 || Type == 5 ? "hidden" : "",
                                                 ResourceHelper.GeneralResource("Filter", "And", "и"),
                                                 InvariantFormat(Date1),
                                                 InvariantFormat(Date2)
                                                ));
            return sb.ToString();
        }

        /// <summary>
        /// An unset date gives an empty input rather than the text of MinValue.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            return date == DateTime.MinValue ? "" : date.ToDateString();
        }

        private static string InvariantFormat(DateTime date)
        {
            return date == DateTime.MinValue ? "" : date.ToDateStringInvariant();
        }

        /// <summary>
        /// Dates are read as the inputs show them, else in the invariant form ToString writes. A
        /// value that fails to parse resets the date to MinValue or the type to 0. Absent or empty
        /// keys leave the current values untouched.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            // Each key is checked on its own, so a request can change the type without resending
            // the dates, or one date without the other.
            if (!string.IsNullOrEmpty(req[$"flt1{_column}"]))
                Date1 = FormatHelper.ToFilterDate(req[$"flt1{_column}"]);

            if (!string.IsNullOrEmpty(req[$"flt2{_column}"]))
                Date2 = FormatHelper.ToFilterDate(req[$"flt2{_column}"]);

            if (!string.IsNullOrEmpty(req[$"ftt{_column}"]))
                int.TryParse(req[$"ftt{_column}"], out Type);
        }

        public string GroupName { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // A zero or negative type leaves nothing to carry.
            if (Type <= 0) return string.Empty;

            // Date1 and Date2 hold the dates in the user's zone, as Init read them (Filter and
            // ToSQLString move copies to the server's zone), so a query string built here reads
            // back through Init as the dates the user typed. Both dates are always written,
            // including unset ones, using the invariant format that Init parses.
            return $"ftt{_column}={Type}&flt1{_column}={Date1.ToDateStringInvariant()}&flt2{_column}={Date2.ToDateStringInvariant()}";
        }

        /// <summary>
        /// Compares at minute resolution through DATEDIFF(n, column, bound): &lt;= 0 means the
        /// column is at or after the bound's minute, &gt; 0 before it, and = 0 in the same minute.
        /// Style 103 makes CONVERT read the bound text as day/month/year. An empty result means no
        /// condition.
        /// </summary>
        public string ToSQLString()
        {
            if (Type == 4)
                return $"[t0].{_column} IS NOT NULL";
            if (Type == 5)
                return $"[t0].{_column} IS NULL";

            if (Date1 == DateTime.MinValue && Date2 == DateTime.MinValue)
                return string.Empty;

            var d1time = Date1.Hour > 0 || Date1.Minute > 0;
            var d2time = Date2.Hour > 0 || Date2.Minute > 0;

            // As in Filter, the server-local values go into locals, so the stored Date1 and Date2
            // keep the user's dates for later calls.
            var date1 = Date1;
            var date2 = Date2;
            if (UserTimeZoneInfo != null && UserTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                date1 = FormatHelper.ConvertToTimeZone(Date1, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                date2 = FormatHelper.ConvertToTimeZone(Date2, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            switch (Type)
            {
                // A timed date here matches any value in the same minute, not only the exact
                // instant as Filter does.
                case 1:
                    if (Date1 == DateTime.MinValue)
                        return string.Empty;
                    // если время не задано, то интервал от 00:00 до 00:00 следующего дня
                    if (!d1time)
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.AddDays(1).ToSqlDate()}',103)) > 0";
                    return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) = 0";
                case 2:
                    if (date1 == date2)
                    {
                        if (!d1time)
                            return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.AddDays(1).ToSqlDate()}',103)) > 0";
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) = 0";
                    }
                    // Upper bound only: a date-only bound compares against the next midnight so
                    // its whole day is kept.
                    if (Date1 == DateTime.MinValue) // Date2 <> DateTime.MinValue
                    {
                        if (!d2time)
                            return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date2.AddDays(1).ToSqlDate()}',103)) > 0";
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date2.ToSqlDate()}',103)) >= 0";
                    }
                    if (Date2 == DateTime.MinValue) // Date1 <> DateTime.MinValue
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) <= 0";
                    // If either bound has a time both ends are inclusive minutes; otherwise the
                    // upper end is the next midnight, exclusive.
                    if (d1time | d2time)
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date2.ToSqlDate()}',103)) >= 0";
                    return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date2.AddDays(1).ToSqlDate()}',103)) > 0";
                // Between exclusive; equal bounds still reduce to the type 1 match.
                case 3:
                    if (date1 == date2)
                    {
                        if (!d1time)
                            return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.AddDays(1).ToSqlDate()}',103)) > 0";
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) = 0";
                    }
                    // Strict comparisons for open ranges: > 0 keeps values before date2's minute,
                    // < 0 values after date1's minute.
                    if (Date1 == DateTime.MinValue) // Date2 <> DateTime.MinValue
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date2.ToSqlDate()}',103)) > 0";
                    if (Date2 == DateTime.MinValue) // Date1 <> DateTime.MinValue
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) < 0";
                    if (d1time | d2time)
                        return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.ToSqlDate()}',103)) < 0 AND DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date2.ToSqlDate()}',103)) > 0";
                    // Dates only: from the day after Date1 up to the start of Date2, the same days
                    // Filter keeps for this type.
                    return $"DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date1.AddDays(1).ToSqlDate()}',103)) <= 0 AND DATEDIFF(n,[t0].{_column},CONVERT(datetime,'{date2.ToSqlDate()}',103)) > 0";
            }

            // Reached for type 0 and any unknown type number.
            return string.Empty;
        }
    }
}
