/*
 * Turns submitted report settings into a list of date intervals, and holds the cell and row shapes
 * a report table is built from. ReportDesignerPeriod reads its fields from a name/value collection
 * in the constructor. GetCurrentIntervals then builds Quantity consecutive periods of the chosen
 * type, oldest first, ending with the one that holds ReportPeriodStartDate. Each period runs from
 * midnight to 23:59:59 on its last day, with weeks taken from GetWeek and quarters from GetQuerter
 * and GetQuarterInterval. ReportTableCell pairs a raw value with an optional formatter, and the
 * two row classes nest into trees through ChildRows.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Enums;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace AlraNix.Mvc.ViewModels
{ 
    /// <summary>
    /// Plain data holder for one grouping row; its Tasks query stays deferred as an IQueryable
    /// until something enumerates it.
    /// </summary>
    public sealed class GroupInRowModel : IEntity
    {
        public int Id { get; set; }

        public ReportGroupProperty GroupProperty { get; set; }

        public string Name { get; set; }
        public string NameXml { get; set; }

        public IQueryable<Domain.Models.Task> Tasks { get;  set; }

        public IEnumerable<TaskLifetime> TaskLifetimes { get; set; }

        public string Path { get; set; }

        public bool HasChild { get; set; }

        public int? ParentId { get; set; }
    }

    public class ReportDesignerPeriod
    {
        private int _quantity;
        private DateTime _reportPeriodStartDate;
        /// <summary>
        /// Fields that are missing from state or fail to parse keep their defaults: Quantity 3, and
        /// dates at DateTime.MinValue. Dates are parsed with the invariant culture and cut to
        /// midnight.
        /// </summary>
        public ReportDesignerPeriod(NameValueCollection state)
        {
            Quantity = 3;

            if (DateTime.TryParse(state["tb_startdate"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var startDate))
            {
                StartDate = startDate.Date;
            }

            if (DateTime.TryParse(state["tb_enddate"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDate))
            {
                EndDate = endDate.Date;
            }

            // A missing tb_period_type means Days, but any name that matches no ReportPeriodType
            // member, ignoring case, makes Enum.Parse throw.
            var periodType = state["tb_period_type"] ?? "Days";
            Type = (ReportPeriodType)Enum.Parse(typeof(ReportPeriodType), periodType, true);

            if (int.TryParse(state["tb_quantity"], out var quantity))
            {
                Quantity = quantity;
            }

            if (DateTime.TryParse(state["tb_startreportdate"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var _reportPeriodStartDate))
            {
                ReportPeriodStartDate = _reportPeriodStartDate.Date;
            }
        }

        public ReportPeriodType Type { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime ReportPeriodStartDate
        {
            get
            {
                // A date that was never parsed stays at DateTime.MinValue. It is reported as
                // today's date instead, so the periods count back from the current day.
                return _reportPeriodStartDate == DateTime.MinValue ? DateTime.Today : _reportPeriodStartDate;
            }
            set
            {
                _reportPeriodStartDate = value;
            }
        }
        public int Quantity
        {
            get
            {
                return _quantity;
            }
            set
            {
                // Negative input is stored as its magnitude, so -4 becomes 4; int.MinValue has no
                // positive counterpart and makes Math.Abs throw OverflowException.
                _quantity = Math.Abs(value);
            }
        }

        /// <summary>
        /// Maps a month to its quarter number, 1 to 4; for May, (5 - 1) / 3 + 1 = 2.
        /// </summary>
        private static int GetQuerter(DateTime date)
        {
            return (date.Month - 1) / 3 + 1;
        }

        /// <summary>
        /// Returns the quarter from its first day at midnight to its last day at 23:59:59, so
        /// quarter 2 runs from 1 April to 30 June 23:59:59. Any number outside 1 to 4 gives null.
        /// </summary>
        private static Interval<DateTime> GetQuarterInterval(int querter, int year)
        {
            switch (querter)
            {
                case 1:
                    return new Interval<DateTime>(new DateTime(year, 1, 1), new DateTime(year, 4, 1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59));

                case 2:
                    return new Interval<DateTime>(new DateTime(year, 4, 1), new DateTime(year, 7, 1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59));

                case 3:
                    return new Interval<DateTime>(new DateTime(year, 7, 1), new DateTime(year, 10, 1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59));

                case 4:
                    return new Interval<DateTime>(new DateTime(year, 10, 1), new DateTime(year + 1, 1, 1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59));
            }

            return null;
        }

        public IEnumerable<Interval<DateTime>> GetCurrentIntervals()
        {
            var maxDateTime = ReportPeriodStartDate.Date;
            // The upper bound is the last second of the start day, and the cases below take its
            // date, month or year from it.
            maxDateTime = new DateTime(maxDateTime.Year, maxDateTime.Month, maxDateTime.Day, 23, 59, 59);

            var intervals = new List<Interval<DateTime>>();
            switch (Type)
            {
                case ReportPeriodType.Days:

                    // Counts i down so the oldest day is added first; Quantity 3 with a start on
                    // the 10th gives the 8th, 9th and 10th, and Quantity 0 gives an empty list.
                    for (int i = Quantity - 1; i >= 0; i--)
                    {
                        var min = maxDateTime.Date.AddDays(-i);
                        var max = min.AddHours(23).AddMinutes(59).AddSeconds(59);
                        intervals.Add(new Interval<DateTime>(min, max));
                    }

                    return intervals;

                case ReportPeriodType.Weeks:

                    for (int i = 0; i < Quantity; i++)
                    {
                        // Each later week is found from the day before the previous week's Monday,
                        // which is the preceding Sunday. The list is built newest first and then
                        // reversed.
                        intervals.Add(i == 0 ? GetWeek(maxDateTime) : GetWeek(intervals[i - 1].Min.AddDays(-1)));
                    }

                    intervals.Reverse();
                    return intervals;

                case ReportPeriodType.Months:

                    for (int i = Quantity - 1; i >= 0; i--)
                    {
                        // Anchored at the first of the start month, so AddMonths never has to
                        // clamp the day; Quantity 2 with a start in March gives all of February,
                        // then all of March.
                        var min = new DateTime(maxDateTime.Year, maxDateTime.Month, 1).AddMonths(-i);
                        var max = min.AddMonths(1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59);
                        intervals.Add(new Interval<DateTime>(min, max));
                    }

                    return intervals;

                case ReportPeriodType.Quarters:

                    // Without this guard, Quantity 0 would still yield the current quarter.
                    if (Quantity > 0)
                    {
                        var quarterIntercal = GetQuarterInterval(GetQuerter(maxDateTime), maxDateTime.Year);
                        intervals.Insert(0, quarterIntercal);

                        for (int i = 1; i < Quantity; i++)
                        {
                            // The previous quarter begins three months before this one's start and
                            // ends one second before it, so from quarter 2 this yields 1 January
                            // to 31 March 23:59:59. Inserting at index 0 keeps the oldest first.
                            quarterIntercal = new Interval<DateTime>(quarterIntercal.Min.AddMonths(-3), quarterIntercal.Min.AddSeconds(-1));
                            intervals.Insert(0, quarterIntercal);
                        }
                    }

                    return intervals;

                case ReportPeriodType.Years:

                    for (int i = Quantity - 1; i >= 0; i--)
                    {
                        // Quantity 2 gives the whole previous calendar year, then the current one.
                        var min = new DateTime(maxDateTime.Year, 1, 1).AddYears(-i);
                        var max = min.AddYears(1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59);
                        intervals.Add(new Interval<DateTime>(min, max));
                    }

                    return intervals;

                case ReportPeriodType.Period:
                    // Uses StartDate and EndDate alone and ignores Quantity and
                    // ReportPeriodStartDate; a date that was never parsed stays DateTime.MinValue.
                    var l = new List<Interval<DateTime>>();
                    l.Add(new Interval<DateTime>(StartDate.Date, new DateTime(EndDate.Year, EndDate.Month, EndDate.Day, 23, 59, 59)));
                    return l;

                default:
                    // Reached by any ReportPeriodType value that the cases above do not name.
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns the Monday-to-Sunday week holding date, from Monday at midnight to Sunday at
        /// 23:59:59. Each case moves begin back to Monday and end forward to Sunday by offsets that
        /// sum to six days; for a Wednesday, begin goes back 2 days and end goes forward 4.
        /// </summary>
        private static Interval<DateTime> GetWeek(DateTime date)
        {
            var dayOfWeek = date.DayOfWeek;

            var begin = date.Date;
            var end = begin.AddHours(23).AddMinutes(59).AddSeconds(59);

            switch (dayOfWeek)
            {
                case DayOfWeek.Monday:
                    end = end.AddDays(6);
                    return new Interval<DateTime>(begin, end);

                case DayOfWeek.Tuesday:
                    begin = begin.AddDays(-1).Date;
                    end = end.AddDays(5);
                    return new Interval<DateTime>(begin, end);

                case DayOfWeek.Wednesday:
                    begin = begin.AddDays(-2).Date;
                    end = end.AddDays(4);
                    return new Interval<DateTime>(begin, end);

                case DayOfWeek.Thursday:
                    begin = begin.AddDays(-3).Date;
                    end = end.AddDays(3);
                    return new Interval<DateTime>(begin, end);

                case DayOfWeek.Friday:
                    begin = begin.AddDays(-4).Date;
                    end = end.AddDays(2);
                    return new Interval<DateTime>(begin, end);

                case DayOfWeek.Saturday:
                    begin = begin.AddDays(-5).Date;
                    end = end.AddDays(1);
                    return new Interval<DateTime>(begin, end);

                case DayOfWeek.Sunday:
                    // Sunday is the last day of the week, so end already lies on it and only begin
                    // moves back six days.
                    begin = date.AddDays(-6).Date;
                    return new Interval<DateTime>(begin, end);

                default:
                    throw new InvalidOperationException();
            }
        }
    }

    public class ReportTableCell
    {
        public string IndicatorId { get; set; }
        public Object RawValue { get; set; }
        public object FormatedValue
        {
            // Worked out on every read; with no Format set, the raw value is returned unchanged.
            get
            {
                return Format == null ? RawValue : Format(RawValue);
            }
        }
        public Func<Object, Object> Format { get; set; }
        public Interval<DateTime> Interval { get; set; }
    }

    public class ReportTableGroupingRow
    {
        /// <summary>
        /// Cells and ChildRows start as empty lists that can be added to at once; Source stays null
        /// until it is assigned.
        /// </summary>
        public ReportTableGroupingRow()
        {
            Cells = new List<ReportTableCell>();
            ChildRows = new List<ReportTableGroupingRow>();
        }

        public IList<ReportTableCell> Cells { get; set; }

        public IList<TransitionViewModel> Source { get; set; }

        public IList<ReportTableGroupingRow> ChildRows { get; set; }
    }
    public class ReportTableRow
    {
        public ReportTableRow()
        {
            Cells = new List<ReportTableCell>();
            // ChildRows starts as an empty array, which has a fixed size, so Add on it throws
            // NotSupportedException; a new list must be assigned before children are added.
            ChildRows = new ReportTableRow[0];
        }

        public IList<ReportTableCell> Cells { get; set; }

        public GroupInRowModel Source { get; set; }

        public IList<ReportTableRow> ChildRows { get; set; }
    }
}
