/*
 * Date-range helpers that take a period code matching the DatePeriod values and snap a DateTime to
 * the start or end of the Monday-to-Sunday week, calendar month, calendar quarter or year that
 * contains it. GetFirstDate and GetLastDate return those bounds, and Add returns the same kind of
 * end bound pushed to 23:59:59.999 through EndOfDay. Each method repeats the quarter logic inline
 * by testing the month against the ranges 1–3, 4–6, 7–9 and 10–12. A period code with no matching
 * case, including Day in the two bound methods, returns the input unchanged.
 */
using System;

namespace AlraNix.Common.Helpers
{
    public static class ExtentionMethods
    {
        /// <summary>
        /// Values start at 1, so Week is 2 and Year is 5; callers pass these as plain ints, and
        /// each switch compares them against the cast values.
        /// </summary>
        public enum DatePeriod { Day = 1, Week, Month, Quarter, Year }

        /// <summary>
        /// Получить начальную точку интервала
        /// </summary>
        public static DateTime GetFirstDate(this DateTime date, int period)
        {
            // Week, Month, Quarter and Year produce a bound; any other code, Day included, reaches
            // the final return with the date and its time untouched.
            switch (period)
            {
                // Weeks start on Monday. DayOfWeek gives Sunday as 0, so Sunday steps back 6 days
                // and any other day steps back (day − 1); a Wednesday (3) goes back 2 days.
                // AddDays keeps the time of day, while the other cases return midnight.
                case (int)DatePeriod.Week:
                    if (Convert.ToInt32(date.DayOfWeek) == 0)
                        return date.AddDays(-6);
                    else if (Convert.ToInt32(date.DayOfWeek) == 1)
                        return date;
                    else
                        return date.AddDays(-Convert.ToInt32(date.DayOfWeek) + 1);

                case (int)DatePeriod.Month:
                    // A new value is built from the year and month, so the result is midnight on
                    // the 1st and the time part is dropped.
                    return new DateTime(date.Year, date.Month, 1);

                case (int)DatePeriod.Quarter:
                    // The month is always 1–12, so one branch returns the first day of its quarter
                    // at midnight; month 8 gives the first of July.
                    if (date.Month > 0 && date.Month <= 3)
                        return new DateTime(date.Year, 1, 1);
                    else if (date.Month > 3 && date.Month <= 6)
                        return new DateTime(date.Year, 4, 1);
                    else if (date.Month > 6 && date.Month <= 9)
                        return new DateTime(date.Year, 7, 1);
                    else if (date.Month > 9 && date.Month <= 12)
                        return new DateTime(date.Year, 10, 1);
                    break;
                case (int)DatePeriod.Year:
                    return new DateTime(date.Year, 1, 1);
            }

            return date;
        }

        /// <summary>
        /// Получить конечную точку интервала
        /// </summary>
        public static DateTime GetLastDate(this DateTime date, int period)
        {
            switch (period)
            {
                case (int)DatePeriod.Week:
                    // Sunday (0) is already the end of the week; any other day moves ahead (7 −
                    // day) days and keeps its time. A Wednesday (3) moves 4 days to Sunday.
                    if (Convert.ToInt32(date.DayOfWeek) != 0)
                        return date.AddDays(7 - Convert.ToInt32(date.DayOfWeek));
                    return date;

                case (int)DatePeriod.Month:
                    // Returns the last day of the month at midnight; the DaysInMonth extension
                    // below gives the day count, so February gives 28 or 29.
                    return new DateTime(date.Year, date.Month, DaysInMonth(date));

                case (int)DatePeriod.Quarter:
                    if (date.Month > 0 && date.Month <= 3)
                    {
                        // Each branch builds the first of the quarter's last month only to get
                        // that month's length from DaysInMonth, then returns its last day at
                        // midnight; month 5 gives the 30th of June.
                        var dt = new DateTime(date.Year, 3, 1);
                        return new DateTime(dt.Year, dt.Month, DaysInMonth(dt));
                    }
                    else if (date.Month > 3 && date.Month <= 6)
                    {
                        var dt = new DateTime(date.Year, 6, 1);
                        return new DateTime(dt.Year, dt.Month, DaysInMonth(dt));
                    }
                    else if (date.Month > 6 && date.Month <= 9)
                    {
                        var dt = new DateTime(date.Year, 9, 1);
                        return new DateTime(dt.Year, dt.Month, DaysInMonth(dt));
                    }
                    else if (date.Month > 9 && date.Month <= 12)
                    {
                        var dt = new DateTime(date.Year, 12, 1);
                        return new DateTime(dt.Year, dt.Month, DaysInMonth(dt));
                    }
                    break;
                case (int)DatePeriod.Year:
                    // The year uses the same approach: the first of December yields 31 days, so
                    // the result is the last day of the year at midnight.
                    var dtYear = new DateTime(date.Year, 12, 1);
                    return new DateTime(dtYear.Year, dtYear.Month, DaysInMonth(dtYear));
            }

            return date;
        }

        /// <summary>
        /// Get days in year
        /// </summary>
        public static int DaysInYear(this DateTime date)
        {
            // Summing the twelve month lengths gives 365, or 366 in a leap year.
            int cnt = 0;
            for (int i = 1; i <= 12; i++)
                cnt += DateTime.DaysInMonth(date.Year, i);
            return cnt;
        }


        /// <summary>
        /// Get days in quarter
        /// </summary>
        public static int DaysInQuarter(this DateTime date)
        {
            // Returns the days from this date to the last day of its quarter, not counting the
            // date itself. Day 41 of a non-leap year, against the 31st of March at day 90, gives
            // 49. The last day of the quarter gives 0.
            if (date.Month > 0 && date.Month <= 3)
            {
                var dt = new DateTime(date.Year, 3, DateTime.DaysInMonth(date.Year, 3));
                return dt.DayOfYear - date.DayOfYear;
            }
            else if (date.Month > 3 && date.Month <= 6)
            {
                var dt = new DateTime(date.Year, 6, DateTime.DaysInMonth(date.Year, 6));
                return dt.DayOfYear - date.DayOfYear;
            }
            else if (date.Month > 6 && date.Month <= 9)
            {
                var dt = new DateTime(date.Year, 9, DateTime.DaysInMonth(date.Year, 9));
                return dt.DayOfYear - date.DayOfYear;
            }
            else if (date.Month > 9 && date.Month <= 12)
            {
                var dt = new DateTime(date.Year, 12, DateTime.DaysInMonth(date.Year, 12));
                return dt.DayOfYear - date.DayOfYear;
            }
            return 0;
        }

        public static int DaysInMonth(this DateTime date)
        {
            return DateTime.DaysInMonth(date.Year, date.Month);
        }

        public static int DaysInMonth(this DateTime? date)
        {
            // A null date gives 0 instead of throwing.
            if (date != null)
                return DaysInMonth(date.Value);
            return 0;
        }

        public static DateTime BeginOfDay(this DateTime date)
        {
            // Rebuilding the value from its date parts sets the time to midnight and leaves
            // DateTimeKind as Unspecified.
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0);
        }

        public static DateTime EndOfDay(this DateTime date)
        {
            // The end of the day is taken as its last whole millisecond, 23:59:59.999, and Kind is
            // also Unspecified here.
            return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, 999);
        }

        public static DateTime? BeginOfDay(this DateTime? date)
        {
            // A value at exact midnight is returned as midnight; a value with a time part, or
            // null, is passed through as given.
            if (date != null && date.Value.Date == date.Value)
                return date.Value.Date + new TimeSpan(0, 0, 0, 0, 0);

            return date;
        }

        public static DateTime? EndOfDay(this DateTime? date)
        {
            // A value at exact midnight stands for a whole day and moves to 23:59:59.999 of that
            // day; a value with a time part, or null, is passed through.
            if (date != null && date.Value.Date == date.Value)
                return date.Value.Date + new TimeSpan(0, 23, 59, 59, 999);

            return date;
        }

        /// <summary>
        /// Returns the end of the period that contains the date, set to 23:59:59.999 by EndOfDay;
        /// an unknown code returns the date unchanged, time included.
        /// </summary>
        public static DateTime Add(this DateTime date, int period)
        {
            switch (period)
            {
                // Day only stretches the date to the end of the same day.
                case (int)DatePeriod.Day:
                    return date.EndOfDay();

                case (int)DatePeriod.Week:
                    if (Convert.ToInt32(date.DayOfWeek) != 0)
                        return date.AddDays(7 - Convert.ToInt32(date.DayOfWeek)).EndOfDay();
                    return date.EndOfDay();

                case (int)DatePeriod.Month:
                    // Adds the days left in the month, so day 10 of a 30-day month moves 20 days
                    // to day 30; on the last day only the time moves to the end of the day.
                    if (date.Day != date.DaysInMonth())
                        return date.AddDays(DateTime.DaysInMonth(date.Year, date.Month) - date.Day).EndOfDay();

                    return date.EndOfDay();

                case (int)DatePeriod.Quarter:
                    // Moves forward by the day-of-year gap to the last day of the quarter; this
                    // works because both dates are in the same year.
                    if (date.Month > 0 && date.Month <= 3)
                    {
                        var dt = new DateTime(date.Year, 3, DateTime.DaysInMonth(date.Year, 3));
                        return date.AddDays(dt.DayOfYear - date.DayOfYear).EndOfDay();
                    }
                    else if (date.Month > 3 && date.Month <= 6)
                    {
                        var dt = new DateTime(date.Year, 6, DateTime.DaysInMonth(date.Year, 6));
                        return date.AddDays(dt.DayOfYear - date.DayOfYear).EndOfDay();
                    }
                    else if (date.Month > 6 && date.Month <= 9)
                    {
                        var dt = new DateTime(date.Year, 9, DateTime.DaysInMonth(date.Year, 9));
                        return date.AddDays(dt.DayOfYear - date.DayOfYear).EndOfDay();
                    }
                    else if (date.Month > 9 && date.Month <= 12)
                    {
                        var dt = new DateTime(date.Year, 12, DateTime.DaysInMonth(date.Year, 12));
                        return date.AddDays(dt.DayOfYear - date.DayOfYear).EndOfDay();
                    }
                    break;
                case (int)DatePeriod.Year:
                    // Adds the days left in the year, so day 100 of a 366-day year moves 266 days
                    // to day 366.
                    if (date.DayOfYear != date.DaysInYear())
                        return date.AddDays(date.DaysInYear() - date.DayOfYear).EndOfDay();
                    return date.EndOfDay();
            }

            return date;
        }
    }
}
