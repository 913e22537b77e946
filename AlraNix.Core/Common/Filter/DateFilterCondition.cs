/*
 * Filters one date column by a type code and up to two bounds. Init reads the bounds and the code
 * from the request; Filter then applies them to an IQueryable with Dynamic LINQ parameters, and
 * ToSQLString writes them as T-SQL DATEDIFF tests over [t0]. Render and ToString show the same
 * state as HTML inputs and as query-string pairs. Codes 1 to 5 mean equal, between inclusive,
 * between exclusive, defined and undefined. A bound with no hour or minute is widened to whole
 * days, while a bound with a time is compared exactly; both are moved from the user's time zone to
 * the server's before comparison.
 */
namespace AlraNix.Common.Filter
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using System.Text;
    using AlraNix.Common.Helpers;
    using AlraNix.Web.Toolkit;

    public class DateFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
    {
        protected string _column;
        protected readonly string Caption;
        /// <summary>
        /// True for a nullable date column: Filter then adds a null guard and unwraps .Value.
        /// </summary>
        protected bool Nullable;
        /// <summary>
        /// Zone in which the user typed the dates; null turns conversion off.
        /// </summary>
        protected readonly TimeZoneInfo UserTimeZoneInfo;
        /// <summary>
        /// Five labels, each posting its position plus one as the type code.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"), ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"), ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };
        protected DateTime Date1 = DateTime.MinValue; // Если меньше или равен этой дате, то не учитывать это условие
        /// <summary>
        /// MinValue means no upper bound.
        /// </summary>
        protected DateTime Date2 = DateTime.MinValue;

        /// <summary>
        /// 0 means no condition.
        /// </summary>
        protected int Type;

        public string Column
        {
            get => _column;
            set => _column = value;
        }

        /// <summary>
        /// Types 4 and 5 count as active without dates, as Filter applies them.
        /// </summary>
        public bool Active => Type > 0
                              && (Type == 4 || Type == 5 || Date1 != DateTime.MinValue || Date2 != DateTime.MinValue);

        /// <summary>
        /// Создание условия фильтрации периода дат
        /// </summary>
        public DateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo, bool nullable, string classes)
            : base(classes)
        {
            _column = column;
            Caption = caption;
            Nullable = nullable;
            UserTimeZoneInfo = userTimeZoneInfo;
        }

        /// <summary>
        /// Создание условия фильтрации периода дат
        /// </summary>
        public DateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo)
            : this(column, caption, userTimeZoneInfo, false, string.Empty)
        {
        }

        /// <summary>
        /// Создание условия фильтрации периода дат
        /// </summary>
        public DateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes)
            : this(column, caption, userTimeZoneInfo, false, classes)
        {
        }

        public DateFilterCondition(string column, string caption, TimeZoneInfo userTimeZoneInfo, bool nullable)
            : this(column, caption, userTimeZoneInfo, nullable, "")
        {
        }

        /// <summary>
        /// Вернуть считанный список, удовлетворяющий данному условию фильтрации
        /// </summary>
        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            // For a nullable column "Created" these make type 2 with both dates read "Created !=
            // null && Created.Value >= @0 && Created.Value < @1".
            string nullableOp = Nullable ? ".Value" : string.Empty;
            string nullVar = Nullable ? _column + " != null && " : string.Empty;
            // Types 4 and 5 ignore the dates, so they are tested before the check for empty
            // bounds.
            if (Type == 4)
            {
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} != null", _column, nullableOp, nullVar));
            }

            if (Type == 5)
            {
                // Compares the column itself with null, without .Value or the guard.
                return list.Where(string.Format(CultureInfo.InvariantCulture, "{0} == null", _column));
            }

            if (Date1 == DateTime.MinValue && Date2 == DateTime.MinValue)
            {
                return list;
            }

            // Only hours and minutes mark a bound as having a time, so 00:00:45 still counts as
            // date-only; both flags come from the user's values before conversion.
            bool isDate1Time = Date1.Hour > 0 || Date1.Minute > 0;
            bool isDate2Time = Date2.Hour > 0 || Date2.Minute > 0;

            DateTime rDate1 = new DateTime(Date1.Year, Date1.Month, Date1.Day, Date1.Hour, Date1.Minute, Date1.Second, Date1.Millisecond);
            DateTime rDate2 = new DateTime(Date2.Year, Date2.Month, Date2.Day, Date2.Hour, Date2.Minute, Date2.Second, rDate1.Millisecond);
            // Zone ids are compared case-insensitively, and equal zones skip the conversion.
            if (UserTimeZoneInfo != null
                && UserTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                rDate1 = FormatHelper.ConvertToTimeZone(Date1, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                rDate2 = FormatHelper.ConvertToTimeZone(Date2, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            // The switch tests the unconverted fields for MinValue, and the bounds reach the query
            // as the @0 and @1 parameters.
            switch (Type)
            {
                case 1:
                    if (Date1 == DateTime.MinValue)
                    {
                        return list;
                    }

                    if (!isDate1Time)
                    {
                        // A date-only equality covers the whole day: 10 March gives >= 10 March
                        // 00:00 and < 11 March 00:00.
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} >= @0 && {0}{1} < @1", _column, nullableOp, nullVar), rDate1, rDate1.AddDays(1));
                    }

                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} == @0", _column, nullableOp, nullVar), rDate1);

                // Between, inclusive.
                case 2:
                    // Equal bounds collapse to an equality test, as in type 1.
                    if (Date1 == Date2)
                    {
                        if (isDate1Time)
                        {
                            // This compares against the converted rDate1, like the other branches.
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} == @0", _column, nullableOp, nullVar), rDate1);
                        }

                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} >= @0 && {0}{1} < @1", _column, nullableOp, nullVar), rDate1, rDate1.AddDays(1));
                    }

                    if (Date1 == DateTime.MinValue)
                    {
                        if (isDate2Time)
                        {
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} <= @0", _column, nullableOp, nullVar), rDate2);
                        }

                        // A date-only upper bound includes its whole day: 12 March gives < 13
                        // March 00:00.
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} < @0", _column, nullableOp, nullVar), rDate2.AddDays(1));
                    }

                    if (Date2 == DateTime.MinValue)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} >= @0", _column, nullableOp, nullVar), rDate1);
                    }

                    if (isDate1Time || isDate2Time)
                    {
                        // When either bound carries a time, both ends are compared exactly and
                        // included.
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} >= @0 && {0}{1} <= @1", _column, nullableOp, nullVar), rDate1, rDate2);
                    }

                    // Two date-only bounds, 10 and 12 March, give >= 10 March 00:00 and < 13 March
                    // 00:00, so all three days match.
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} >= @0 && {0}{1} < @1", _column, nullableOp, nullVar), rDate1, rDate2.AddDays(1));

                // Between, exclusive.
                case 3:
                    if (Date1 == Date2)
                    {
                        if (isDate1Time)
                        {
                            return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} == @0", _column, nullableOp, nullVar), rDate1);
                        }

                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} >= @0 && {0}{1} < @1", _column, nullableOp, nullVar), rDate1, rDate1.AddDays(1));
                    }

                    if (Date1 == DateTime.MinValue)
                    {
                        // The upper bound's own value is excluded, so a date-only 12 March keeps
                        // only earlier days.
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} < @0", _column, nullableOp, nullVar), rDate2);
                    }

                    if (Date2 == DateTime.MinValue)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} > @0", _column, nullableOp, nullVar), rDate1);
                    }

                    if (isDate1Time || isDate2Time)
                    {
                        return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} > @0 && {0}{1} < @1", _column, nullableOp, nullVar), rDate1, rDate2);
                    }

                    // Both end days are dropped: 10 to 12 March gives >= 11 March and < 12 March,
                    // so only the 11th matches, and 10 to 11 March matches nothing.
                    return list.Where(string.Format(CultureInfo.InvariantCulture, "{2}{0}{1} >= @0 && {0}{1} < @1", _column, nullableOp, nullVar), rDate1.AddDays(1), rDate2);
            }

            // A type outside 1 to 5 leaves the query unchanged.
            return list;
        }

        /// <summary>
        /// Вернуть HTML компонент для фильтра
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            CultureInfo ci = CultureInfo.InvariantCulture;
            sb.Append(string.Format(ci, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}</label></td>", _column, Caption, _classes));
            sb.Append(string.Format(ci, "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(ci, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], Type == i + 1 ? " selected" : string.Empty));
            }

            sb.Append("</select></td>");
            // The first input is hidden for types 4 and 5, and the second bound's span is shown
            // only for types 2 and 3. The value attribute uses the display format, while the date
            // attribute uses the invariant form.
            sb.Append(string.Format(
                    ci,
                    "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" isdate=\"1\" date=\"{6}\" /> <span class=\"date2 {4}\"> {5} <input class=\"form-control datePicker date\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" isdate=\"1\" date=\"{7}\"/></span></td></tr></table></div>",
                    _column,
                    DateValue(Date1),
                    DateValue(Date2),
                    Type == 4 || Type == 5 ? "hidden" : string.Empty,
                    Type <= 1 || Type == 4
                    || Type == 5
                        ? "hidden"
                        : string.Empty,
                    ResourceHelper.GeneralResource("Filter", "And", "и"),
                    InvariantFormat(Date1),
                    InvariantFormat(Date2)));
            return sb.ToString();
        }

        /// <summary>
        /// An unset bound shows as an empty input.
        /// </summary>
        private static string DateValue(DateTime date) =>
            date == DateTime.MinValue
                ? string.Empty
                : FormatHelper.ToDateString(date);

        /// <summary>
        /// Same invariant form that ToString writes into links.
        /// </summary>
        private static string InvariantFormat(DateTime date) =>
            date == DateTime.MinValue
                ? string.Empty
                : FormatHelper.ToDateStringInvariant(date);

        /// <summary>
        /// Сделать инициализацию фильтра, на основании переданных параметров
        /// </summary>
        public void Init(System.Collections.Specialized.NameValueCollection req)
        {
            // A missing key keeps the bound's current value.
            if (!string.IsNullOrEmpty(req["flt1" + _column]))
            {
                // Dates are read as the input shows them, else in the invariant form of the links;
                // a failed parse sets the bound back to MinValue.
                Date1 = FormatHelper.ToFilterDate(req["flt1" + _column]);
            }

            if (!string.IsNullOrEmpty(req["flt2" + _column]))
            {
                Date2 = FormatHelper.ToFilterDate(req["flt2" + _column]);
            }

            // A non-numeric type makes TryParse store 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                int.TryParse(req["ftt" + _column], out Type);
            }
            else
            {
                // A missing type key clears both bounds, while Type keeps its value.
                Date1 = DateTime.MinValue;
                Date2 = DateTime.MinValue;
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            // Without a type, no pairs are written.
            if (Type <= 0)
            {
                return string.Empty;
            }

            // Date1 and Date2 hold the user's values as Init read them (Filter and ToSQLString move
            // copies to the server's zone), so the link holds them as they are.
            return string.Format("ftt{0}={1}&flt1{0}={2}&flt2{0}={3}", _column, Type, FormatHelper.ToDateStringInvariant(Date1), FormatHelper.ToDateStringInvariant(Date2));
        }

        public string ToSQLString()
        {
            // These locals shadow the fields for the rest of the method.
            DateTime Date1 = this.Date1;
            DateTime Date2 = this.Date2;
            // Types 4 and 5 need no dates.
            if (Type == 4)
            {
                return string.Format("[t0].{0} IS NOT NULL", _column);
            }

            if (Type == 5)
            {
                return string.Format("[t0].{0} IS NULL", _column);
            }

            // Date types with neither bound set add no condition.
            if (Date1 == DateTime.MinValue && Date2 == DateTime.MinValue)
            {
                return string.Empty;
            }

            bool isDate1Time = Date1.Hour > 0 || Date1.Minute > 0;
            bool isDate2Time = Date2.Hour > 0 || Date2.Minute > 0;

            // This converts local copies, so the fields keep the user's values between calls.
            if (UserTimeZoneInfo != null && UserTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                Date1 = FormatHelper.ConvertToTimeZone(Date1, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                Date2 = FormatHelper.ConvertToTimeZone(Date2, UserTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            // DATEDIFF with "n" counts minute boundaries from the column to the literal, which
            // CONVERT reads with style 103. A result of "<= 0" means the column is at or after the
            // literal, and "> 0" means it is before. Comparisons are therefore made to the minute.
            switch (Type)
            {
                case 1:
                    if (Date1 == DateTime.MinValue)
                    {
                        return string.Empty;
                    }

                    if (!isDate1Time)
                    {
                        // A date-only equality becomes >= Date1 and < Date1 plus one day.
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date1.AddDays(1)), FormatHelper.ToSqlDate(Date1));
                    }

                    // "= 0" matches rows in the same minute as Date1.
                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(Date1));

                case 2:
                    if (Date1 == Date2)
                    {
                        if (!isDate1Time)
                        {
                            return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date1.AddDays(1)), FormatHelper.ToSqlDate(Date1));
                        }

                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(Date1));
                    }

                    if (Date1 == DateTime.MinValue)
                    {
                        if (!isDate2Time)
                        {
                            // A date-only upper bound includes its whole day, through the next
                            // day's start.
                            return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date2.AddDays(1)));
                        }

                        // ">= 0" keeps rows up to and including Date2.
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0", "n", _column, FormatHelper.ToSqlDate(Date2));
                    }

                    if (Date2 == DateTime.MinValue)
                    {
                        // "<= 0" keeps rows from Date1 onward.
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) <= 0", "n", _column, FormatHelper.ToSqlDate(Date1));
                    }

                    if (isDate1Time || isDate2Time)
                    {
                        // Closed range, Date1 <= column <= Date2.
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) >= 0", "n", _column, FormatHelper.ToSqlDate(Date2), FormatHelper.ToSqlDate(Date1));
                    }

                    // Date-only inclusive range that ends before the day after Date2.
                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date2.AddDays(1)), FormatHelper.ToSqlDate(Date1));

                case 3:
                    if (Date1 == Date2)
                    {
                        if (!isDate1Time)
                        {
                            return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date1.AddDays(1)), FormatHelper.ToSqlDate(Date1));
                        }

                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) = 0", "n", _column, FormatHelper.ToSqlDate(Date1));
                    }

                    if (Date1 == DateTime.MinValue)
                    {
                        // Keeps rows strictly before Date2.
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date2));
                    }

                    if (Date2 == DateTime.MinValue)
                    {
                        // "< 0" keeps rows strictly after Date1.
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) < 0", "n", _column, FormatHelper.ToSqlDate(Date1));
                    }

                    if (isDate1Time || isDate2Time)
                    {
                        // Open range, Date1 < column < Date2.
                        return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) < 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date2), FormatHelper.ToSqlDate(Date1));
                    }

                    // Date-only exclusive range, from the day after Date1 up to the start of
                    // Date2, the same as in Filter.
                    return string.Format("DATEDIFF({0},[t0].{1},CONVERT(datetime,'{3}',103)) <= 0 AND DATEDIFF({0},[t0].{1},CONVERT(datetime,'{2}',103)) > 0", "n", _column, FormatHelper.ToSqlDate(Date2), FormatHelper.ToSqlDate(Date1.AddDays(1)));
            }

            // A type outside 1 to 5 adds no condition.
            return string.Empty;
        }
    }
}
