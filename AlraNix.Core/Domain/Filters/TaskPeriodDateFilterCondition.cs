/*
 * Holds one date condition on a Task column and turns it into either a Dynamic LINQ predicate or a
 * SQL Server WHERE fragment. Render writes a type select and two date inputs, and Init reads the
 * same posted names back into Type, Date1 and Date2. Filter, CustomFilter, ToSQLString and
 * CustomToString then work from that state, so Init has to run first for posted input to take
 * effect. Type 1 is equal, 2 between inclusive, 3 between exclusive, 4 value present and 5 value
 * absent, and 0 means no condition. Filter, CustomFilter and ToSQLString convert copies of the
 * dates from the user's zone when it differs from the server's.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    public class TaskPeriodDateFilterCondition : BaseFilterCondition, IFilterCondition<Models.Task>
    {
        /// <summary>
        /// Names the rendered and posted HTML fields (flt1, flt2 and ftt plus this name), while
        /// _column is what the query expressions and SQL fragments refer to.
        /// </summary>
        private readonly string _fieldName;
        protected string _column;
        protected readonly string Caption;
        /// <summary>
        /// Besides choosing the .Value form in predicates, this makes CustomFilter drop rows with
        /// no value before comparing.
        /// </summary>
        protected bool Nullable;
        /// <summary>
        /// MinValue stands for a blank input: DateValue and InvariantFormat render it as an empty
        /// string, and the query methods treat it as an open end of the range.
        /// </summary>
        protected DateTime Date1 = DateTime.MinValue;
        protected DateTime Date2 = DateTime.MinValue;
        /// <summary>
        /// When null, or when its Id matches the server's local zone ignoring case, the dates are
        /// compared as entered, without conversion.
        /// </summary>
        protected readonly TimeZoneInfo UserTimeZoneInfo;
        /// <summary>
        /// Order matters: entry i is rendered as option value i + 1, which is the Type code the
        /// query methods switch on.
        /// </summary>
        private readonly string[] _types = {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"),
            ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
        };

        /// <summary>
        /// 0 is the value of the blank first option and switches the condition off; the query
        /// methods leave the list unchanged for it and for any code outside 1 to 5.
        /// </summary>
        protected int Type;

        public string Column
        {
            get => _column;
            set => _column = value;
        }

        /// <summary>
        /// Types 4 and 5 need no dates and count as active without one, as Filter and CustomFilter
        /// apply them so; the other types need a date.
        /// </summary>
        public bool Active => Type > 0 && (Type == 4 || Type == 5 || Date1 != DateTime.MinValue || Date2 != DateTime.MinValue);

        /// <summary>
        /// The other constructors all forward here, defaulting nullable to false and classes to
        /// empty where they omit them.
        /// </summary>
        public TaskPeriodDateFilterCondition(string fieldName, string column, string caption,
            TimeZoneInfo userTimeZoneInfo, bool nullable, string classes)
            : base(classes)
        {
            _fieldName = fieldName;
            _column = column;
            Caption = caption;
            Nullable = nullable;
            UserTimeZoneInfo = userTimeZoneInfo;
        }

        public TaskPeriodDateFilterCondition(string fieldName, string column, string caption, TimeZoneInfo userTimeZoneInfo)
            : this(fieldName, column, caption, userTimeZoneInfo, false, "")
        {
        }

        public TaskPeriodDateFilterCondition(string fieldName, string column, string caption,
            TimeZoneInfo userTimeZoneInfo, string classes)
            : this(fieldName, column, caption, userTimeZoneInfo, false, classes)
        {
        }

        public TaskPeriodDateFilterCondition(string fieldName, string column, string caption,
            TimeZoneInfo userTimeZoneInfo, bool nullable)
            : this(fieldName, column, caption, userTimeZoneInfo, nullable, "")
        {
        }

        /// <summary>
        /// Passes a null zone, so a condition built this way compares dates without conversion.
        /// </summary>
        public TaskPeriodDateFilterCondition() : this(string.Empty, string.Empty, string.Empty, null, false, string.Empty)
        {
        }

        /// <summary>
        /// Returns the list narrowed by the first matching branch: null tests for types 4 and 5, no
        /// change when both dates are blank, then a branch per type chosen by which dates are set
        /// and whether they carry a time of day.
        /// </summary>
        public IQueryable<Models.Task> Filter(IQueryable<Models.Task> list)
        {
            // With a nullable column the dynamic expression compares through .Value. Types 4 and 5
            // below test the column itself for null.
            var valueAccessor = Nullable ? ".Value" : "";
            if (Type == 4)
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} != null", _column));
            if (Type == 5)
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == null", _column));
            if (Date1 == DateTime.MinValue && Date2 == DateTime.MinValue)
                return list;

            // A date counts as carrying a time only when its hour or minute is nonzero, so 00:00
            // means the whole day and seconds alone are ignored. The flags come from the stored
            // dates before conversion, so a whole-day entry keeps its 24-hour window even if
            // conversion gives it a nonzero hour.
            var date1TimeDefined = (Date1.Hour > 0 || Date1.Minute > 0);
            var date2TimeDefined = (Date2.Hour > 0 || Date2.Minute > 0);
            var date1 = new DateTime(Date1.Year, Date1.Month, Date1.Day, Date1.Hour, Date1.Minute, Date1.Second, Date1.Millisecond);
            var date2 = new DateTime(Date2.Year, Date2.Month, Date2.Day, Date2.Hour, Date2.Minute, Date2.Second, date1.Millisecond);

            // Zone ids are compared after ToLower, so ids differing only by case skip conversion;
            // when converting, both calls read the stored fields and replace the locals.
            if (UserTimeZoneInfo != null && UserTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                date1 = FormatHelper.ConvertToTimeZone(Date1, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                date2 = FormatHelper.ConvertToTimeZone(Date2, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            switch (Type)
            {
                // Equal: a blank Date1 gives no filter even when Date2 is set. A date-only value
                // becomes the half-open window [date1, date1 + 1 day), so D at 00:00 keeps every
                // time on D, while a value with a time such as 14:30 must match exactly.
                case 1:
                    if (Date1 == DateTime.MinValue)
                        return list;
                    if (!date1TimeDefined)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date1.AddDays(1.0));
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, valueAccessor), date1);
                // Inclusive range; the same value in both inputs behaves like Equal.
                case 2:
                    if (Date1 == Date2)
                    {
                        if (date1TimeDefined)
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, valueAccessor), date1);
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date1.AddDays(1.0));
                    }

                    // With only Date2 set and no time, the bound moves to the next midnight so the
                    // whole last day is kept; with a time it stays a closed bound.
                    if (Date1 == DateTime.MinValue)
                    {
                        if (date2TimeDefined)
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} <= @0", _column, valueAccessor), date2);
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, valueAccessor), date2.AddDays(1.0));
                    }

                    if (Date2 == DateTime.MinValue)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0", _column, valueAccessor), date1);
                    // With both set, a time on either end makes both bounds closed; two date-only
                    // values move the end to the next midnight, so D1 to D2 keeps all of D2.
                    if (date1TimeDefined || date2TimeDefined)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} <= @1", _column, valueAccessor), date1, date2);
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date2.AddDays(1.0));
                // Exclusive range: equal dates still fall back to Equal rather than matching
                // nothing, and a single set date gives a strict bound on its own side.
                case 3:
                    if (Date1 == Date2)
                    {
                        if (date1TimeDefined)
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, valueAccessor), date1);
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date1.AddDays(1.0));
                    }

                    if (Date1 == DateTime.MinValue)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, valueAccessor), date2);
                    if (Date2 == DateTime.MinValue)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0", _column, valueAccessor), date1);
                    if (date1TimeDefined || date2TimeDefined)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0 && {0}{1} < @1", _column, valueAccessor), date1, date2);
                    // For two date-only values the lower bound is midnight after Date1 and is
                    // strict, so a value at exactly that midnight is left out, as is every time on
                    // Date2.
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0 && {0}{1} < @1", _column, valueAccessor), date1.AddDays(1.0), date2);
            }

            return list;
        }

        /// <summary>
        /// Runs the same branches as Filter but differs in two places: for a nullable column it
        /// first keeps only rows that have a value, and in the date-only exclusive range the lower
        /// bound at midnight after Date1 is inclusive.
        /// </summary>
        public IQueryable<Models.Task> CustomFilter(IQueryable<Models.Task> list)
        {
            var valueAccessor = Nullable ? ".Value" : "";
            if (Type == 4)
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} != null", _column));
            if (Type == 5)
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == null", _column));
            if (Date1 == DateTime.MinValue && Date2 == DateTime.MinValue)
                return list;

            var date1TimeDefined = (Date1.Hour > 0 || Date1.Minute > 0);
            var date2TimeDefined = (Date2.Hour > 0 || Date2.Minute > 0);
            var date1 = new DateTime(Date1.Year, Date1.Month, Date1.Day, Date1.Hour, Date1.Minute, Date1.Second, Date1.Millisecond);
            var date2 = new DateTime(Date2.Year, Date2.Month, Date2.Day, Date2.Hour, Date2.Minute, Date2.Second, date1.Millisecond);

            if (UserTimeZoneInfo != null && UserTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                date1 = FormatHelper.ConvertToTimeZone(Date1, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                date2 = FormatHelper.ConvertToTimeZone(Date2, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            // Dropping null rows here means the .Value reads in the predicates below only run on
            // rows that have a value; types 4 and 5 have already returned by this point.
            if (!string.IsNullOrEmpty(valueAccessor))
            {
                list = list.Where($"{_column}.HasValue");
            }

            switch (Type)
            {
                case 1:
                    if (Date1 == DateTime.MinValue)
                        return list;
                    if (date1TimeDefined)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, valueAccessor), date1);
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date1.AddDays(1.0));
                case 2:
                    if (Date1 == Date2)
                    {
                        if (!date1TimeDefined)
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date1.AddDays(1.0));
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, valueAccessor), date1);
                    }

                    if (Date1 == DateTime.MinValue)
                    {
                        if (!date2TimeDefined)
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, valueAccessor), date2.AddDays(1.0));
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} <= @0", _column, valueAccessor), date2);
                    }

                    if (Date2 == DateTime.MinValue)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0", _column, valueAccessor), date1);
                    if (date1TimeDefined || date2TimeDefined)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} <= @1", _column, valueAccessor), date1, date2);
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date2.AddDays(1.0));
                case 3:
                    if (Date1 == Date2)
                    {
                        if (!date1TimeDefined)
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1, date1.AddDays(1.0));
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} == @0", _column, valueAccessor), date1);
                    }

                    if (Date1 == DateTime.MinValue)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} < @0", _column, valueAccessor), date2);
                    if (Date2 == DateTime.MinValue)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0", _column, valueAccessor), date1);
                    if (date1TimeDefined || date2TimeDefined)
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} > @0 && {0}{1} < @1", _column, valueAccessor), date1, date2);
                    // Keeps values from midnight after Date1, inclusive, up to but not including
                    // midnight starting Date2, the same window ToSQLString gives for this case.
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{0}{1} >= @0 && {0}{1} < @1", _column, valueAccessor), date1.AddDays(1.0), date2);
            }

            return list;
        }

        /// <summary>
        /// Writes one filter field as HTML whose input names are the ones Init reads. The first
        /// date input is hidden for types 4 and 5, which need no date; the second, with its joining
        /// word, is hidden for types up to 1 and for 4 and 5, so it shows for the range types 2 and
        /// 3.
        /// </summary>
        public string Render()
        {
            var sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            sb.Append(string.Format(ci, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}</label></td>",
                _fieldName, Caption, _classes));
            // The blank first option carries value 0, so choosing it posts a Type that switches
            // the condition off.
            sb.Append(string.Format(ci,
                "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />",
                _fieldName));
            for (var i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(
                    ci,
                    "<option value=\"{0}\" {2}>{1}</option>",
                    i + 1,
                    _types[i],
                    Type == i + 1 ? " selected" : ""
                ));
            }

            sb.Append("</select></td>");
            // The value attribute holds the date in display form and the date attribute in
            // invariant form; both are empty for a blank date.
            sb.Append(string.Format(ci,
                "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" isdate=\"1\" date=\"{6}\" /> <span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" isdate=\"1\" date=\"{7}\"/></span></td></tr></table></div>",
                _fieldName, DateValue(Date1), DateValue(Date2), Type == 4 || Type == 5 ? "hidden" : "", Type <= 1 || Type == 4 || Type == 5 ? "hidden" : "", ResourceHelper.GeneralResource("Filter", "And", "и"),
                InvariantFormat(Date1), InvariantFormat(Date2)));

            return sb.ToString();
        }

        /// <summary>
        /// Display form for the input's value; MinValue maps to an empty string so a blank date
        /// renders as an empty box.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue)
                return "";
            return FormatHelper.ToDateString(date);
        }

        /// <summary>
        /// Invariant form for the date attribute, with the same empty result for MinValue.
        /// </summary>
        private static string InvariantFormat(DateTime date)
        {
            if (date == DateTime.MinValue)
                return "";
            return FormatHelper.ToDateStringInvariant(date);
        }

        /// <summary>
        /// Reads the three posted fields, named by prefix plus field name: flt1 and flt2 for the
        /// dates and ftt for the type. Dates are read as the inputs show them, else in the
        /// invariant form. A field that is missing, empty or fails to parse leaves the current
        /// value in place, and a failed parse of a date writes MinValue.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            // The keys match the id and name attributes Render writes.
            if (!string.IsNullOrEmpty(req["flt1" + _fieldName]))
                Date1 = FormatHelper.ToFilterDate(req["flt1" + _fieldName]);
            if (!string.IsNullOrEmpty(req["flt2" + _fieldName]))
                Date2 = FormatHelper.ToFilterDate(req["flt2" + _fieldName]);
            if (!string.IsNullOrEmpty(req["ftt" + _fieldName]))
                int.TryParse(req["ftt" + _fieldName], out Type);
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            // Gives no text for this condition; CustomToString is the form that carries Type and
            // both dates.
            return string.Empty;
        }

        /// <summary>
        /// Serialises the condition as query-string pairs keyed by the column, not the field name.
        /// The dates are written as they are, in the user's zone as Init read them (Filter moves
        /// copies to the server's zone), so the string posted again carries the dates typed.
        /// </summary>
        public string CustomToString()
        {
            // A Type of 0 or below writes nothing, so an inactive condition adds no pairs. Other
            // types write both dates even when blank, through ToDateStringInvariant directly
            // rather than InvariantFormat, so MinValue is not turned into an empty string here.
            if (Type <= 0)
                return string.Empty;

            // Init looks up keys built from the field name, so this string reads back into an
            // equal condition only where the field name and the column are the same.
            return string.Format("ftt{0}={1}&flt1{0}={2}&flt2{0}={3}", _column, Type,
                FormatHelper.ToDateStringInvariant(Date1),
                FormatHelper.ToDateStringInvariant(Date2));
        }

        /// <summary>
        /// Builds the WHERE fragment against the column under the alias [t0], or an empty string
        /// when there is nothing to filter. Each test is DATEDIFF in minutes ('n') from the column
        /// to a date parsed by CONVERT style 103, which reads day/month/year text, so matching is
        /// to the minute: DATEDIFF(n, col, X) &gt; 0 means the column falls in an earlier minute
        /// than X, and = 0 the same minute.
        /// </summary>
        public string ToSQLString()
        {
            if (Type == 4)
                return string.Format("[t0].{0} IS NOT NULL", _column);
            if (Type == 5)
                return string.Format("[t0].{0} IS NULL", _column);
            if (Date1 == DateTime.MinValue && Date2 == DateTime.MinValue)
                return string.Empty;

            var date1TimeDefined = (Date1.Hour > 0 || Date1.Minute > 0);
            var date2TimeDefined = (Date2.Hour > 0 || Date2.Minute > 0);

            // As in Filter, the local-zone values go into locals, so the stored Date1 and Date2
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
                // Placeholders {2} and {3} are swapped against argument order: {3} is the start
                // and {2} the next midnight, so the text reads column at or after date1 and before
                // date1 + 1 day. A value with a time matches any column value in the same minute,
                // not only the exact instant as in Filter.
                case 1:
                    if (Date1 == DateTime.MinValue)
                        return string.Empty;
                    if (!date1TimeDefined)
                        return string.Format(
                            "DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                            "n", _column, FormatHelper.ToSqlDate(date1.AddDays(1.0)), FormatHelper.ToSqlDate(date1));
                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column,
                        FormatHelper.ToSqlDate(date1));
                case 2:
                    if (Date1 == Date2)
                    {
                        if (!date1TimeDefined)
                            return string.Format(
                                "DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                                "n", _column, FormatHelper.ToSqlDate(date1.AddDays(1.0)), FormatHelper.ToSqlDate(date1));
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column,
                            FormatHelper.ToSqlDate(date1));
                    }

                    // Only Date2 set: a date-only end becomes "before the next midnight", and an
                    // end with a time keeps column values up to and including its minute.
                    if (Date1 == DateTime.MinValue)
                    {
                        if (!date2TimeDefined)
                            return
                                string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column,
                                    FormatHelper.ToSqlDate(date2.AddDays(1.0)));
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0", "n", _column,
                            FormatHelper.ToSqlDate(date2));
                    }

                    // Only Date1 set: a DATEDIFF of at most 0 keeps the start minute and
                    // everything after it.
                    if (Date2 == DateTime.MinValue)
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) <= 0", "n", _column,
                            FormatHelper.ToSqlDate(date1));
                    // Here {3} is date1 and {2} is date2, giving date1 <= column <= date2 by
                    // minute; the date-only form below moves the end to date2 + 1 day and makes it
                    // strict.
                    if (date1TimeDefined || date2TimeDefined)
                        return string.Format(
                            "DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0",
                            "n", _column, FormatHelper.ToSqlDate(date2), FormatHelper.ToSqlDate(date1));
                    return string.Format(
                        "DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                        "n", _column, FormatHelper.ToSqlDate(date2.AddDays(1.0)), FormatHelper.ToSqlDate(date1));
                // Exclusive range, reading as in Filter: equal dates fall back to Equal, a lone
                // Date2 gives "before date2" and a lone Date1 gives "after date1".
                case 3:
                    if (Date1 == Date2)
                    {
                        if (!date1TimeDefined)
                            return string.Format(
                                "DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                                "n", _column, FormatHelper.ToSqlDate(date1.AddDays(1.0)), FormatHelper.ToSqlDate(date1));
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column,
                            FormatHelper.ToSqlDate(date1));
                    }

                    if (Date1 == DateTime.MinValue)
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column,
                            FormatHelper.ToSqlDate(date2));
                    if (Date2 == DateTime.MinValue)
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) < 0", "n", _column,
                            FormatHelper.ToSqlDate(date1));
                    if (date1TimeDefined || date2TimeDefined)
                        return string.Format(
                            "DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) < 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                            "n", _column, FormatHelper.ToSqlDate(date2), FormatHelper.ToSqlDate(date1));
                    // For date-only ends, {3} is date1 + 1 day with an inclusive test and {2} is
                    // date2 with a strict one, so the window starts at midnight after Date1 and
                    // ends before Date2, as in CustomFilter.
                    return string.Format(
                        "DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0",
                        "n", _column, FormatHelper.ToSqlDate(date2), FormatHelper.ToSqlDate(date1.AddDays(1.0)));
            }

            return string.Empty;
        }
    }
}
