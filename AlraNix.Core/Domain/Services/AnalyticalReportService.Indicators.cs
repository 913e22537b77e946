/*
 * Computes the analytical report's indicators for one time interval and builds the report table's
 * columns. GetIndicatorValueByName is the entry point: for each indicator name it asks
 * GetIndicatorQueryByName for the matching task subset, then counts, averages or sums it and
 * returns the raw number with a display string. GetIndicatorQueryByName mostly delegates to
 * PreFilterData, which holds the shared status and date filters. The CompletedImmediately query
 * reads the instance field immediatelyTime, so GetIndicatorValueByName must set that field before
 * building the query. The remaining private helpers format durations and row names, and
 * InitDataTable creates an empty DataTable with one column per interval.
 */
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    public partial class AnalyticalReportService : BaseReportService<Models.Task, AnalyticalReportParam>
    {
        /// <summary>
        /// Maps an indicator name to a filtered, still unexecuted query over tasks, so the caller
        /// can count or aggregate it later. Several names share one PreFilterData filter and differ
        /// only in how GetIndicatorValueByName aggregates the result.
        /// </summary>
        public IQueryable<Models.Task> GetIndicatorQueryByName(AlraNixDataContext dc, string indicatorName, IQueryable<Models.Task> tasks, Interval<DateTime> interval)
        {
            switch (indicatorName)
            {
                case "NewTasksCount":
                    // New tasks are selected by creation time, with both interval ends included,
                    // rather than by closing time.
                    return tasks.Where(t => t.Created >= interval.Min && t.Created <= interval.Max);
                case "ClearResolutionTimeFact":
                    return PreFilterData(tasks, interval, ReportTypeEnum.ClearResolutionTimeFact);
                case "ClientReactionTimeFact":
                    return PreFilterData(tasks, interval, ReportTypeEnum.ClientReactionTimeFact);
                case "ResolutionTimeFact":
                    return PreFilterData(tasks, interval, ReportTypeEnum.ResolutionTimeFact);
                case "TotalExecuted":
                    return PreFilterData(tasks, interval, ReportTypeEnum.TotalExecuted);
                case "AverageTimeFact":
                    // AverageTimeFact, CompletedOnTimePercent, ReactionInTimePercent and
                    // ReOpenPercent all use the TotalExecuted set: tasks in a final and fixed
                    // status, closed within the interval.
                    return PreFilterData(tasks, interval, ReportTypeEnum.TotalExecuted);
                case "OverdueExecution":
                    return PreFilterData(tasks, interval, ReportTypeEnum.OverdueExecution);
                case "CompletedOnTime":
                    return PreFilterData(tasks, interval, ReportTypeEnum.CompletedOnTime);
                case "CompletedOnTimePercent":
                    return PreFilterData(tasks, interval, ReportTypeEnum.TotalExecuted);
                case "OverdueReaction":
                    return PreFilterData(tasks, interval, ReportTypeEnum.OverdueReaction);
                case "ReactionInTimePercent":
                    return PreFilterData(tasks, interval, ReportTypeEnum.TotalExecuted);
                case "OverdueCount":
                    return PreFilterData(tasks, interval, ReportTypeEnum.OverdueCount);
                case "ITIL":
                    return PreFilterData(tasks, interval, ReportTypeEnum.ResolutionTimeFact);
                case "QualityOfService":
                    return PreFilterData(tasks, interval, ReportTypeEnum.ResolutionTimeFact);
                case "ReOpen":
                    // Keeps closed tasks that have a lifetime entry moving from a status that is
                    // neither final nor fixed to a status that is final or fixed, or that has no
                    // matching row in Status. Entries with a null old or new status are ignored.
                    return PreFilterData(tasks, interval, ReportTypeEnum.ResolutionTimeFact).Where(s => s.TaskLifetimes.Any(tl => tl.StatusId != null && tl.OldStatusId != null && dc.Status.Any(ss => ss.Id == tl.OldStatusId && !ss.IsFinal && !ss.IsFixed) && !dc.Status.Any(ss => ss.Id == tl.StatusId && !ss.IsFinal && !ss.IsFixed)));
                case "ReOpenPercent":
                    return PreFilterData(tasks, interval, ReportTypeEnum.TotalExecuted);
                case "Hours":
                    // Hours and Budget keep a task if at least one of its expenses falls in the
                    // interval, whatever the task's status.
                    return tasks.Where(x => x.TaskExpenses.Any(e => e.Date >= interval.Min && e.Date <= interval.Max));
                case "Budget":
                    return tasks.Where(x => x.TaskExpenses.Any(e => e.Date >= interval.Min && e.Date <= interval.Max));
                case "AverageEvaluation":
                    return PreFilterData(tasks, interval, ReportTypeEnum.AverageEvaluation);
                case "CompletedImmediately":
                    tasks = PreFilterData(tasks, interval, ReportTypeEnum.CompletedOnTime);
                    // immediatelyTime is an instance field set by GetIndicatorValueByName just
                    // before this call; building the query without setting it first uses whatever
                    // value the field already holds.
                    tasks = tasks.Where(x => x.ResolutionTimeFact <= immediatelyTime);
                    return tasks;
                default:
                    // An unknown name yields an empty query instead of the unfiltered tasks.
                    return tasks.Where(s => false);
            }
        }
        /// <summary>
        /// Returns the indicator's numeric value, boxed as object, together with its display text.
        /// Unknown names give 0 and an empty string.
        /// </summary>
        public async Task<Tuple<object, string>> GetIndicatorValueByName(AlraNixDataContext dc, string indicatorName, IQueryable<Models.Task> tasks, Interval<DateTime> interval, int itemId = 0)
        {
            switch (indicatorName)
            {
                case "NewTasksCount":
                    var innerQuery = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);

                    // Count runs synchronously, then up to five task ids are fetched and joined
                    // with ", " as the display text, in whatever order the database returns them.
                    return Tuple.Create(innerQuery.Count() as object, string.Join(", ",
                                        await innerQuery.Select(x => x.Id).Take(5).ToListAsync()).ToString());

                case "ClearResolutionTimeFact":
                    // DefaultIfEmpty adds one null task when nothing matches, and the selector
                    // maps it to 0, so an empty set averages to 0 minutes.
                    var time = decimal.Round((decimal)
                        GetIndicatorQueryByName(dc, indicatorName, tasks, interval).DefaultIfEmpty()
                            .Average(t => t == null ? 0 : t.ResolutionTimeFact), 2);
                    // Values above one day are split into whole days, whole hours and the
                    // remaining minutes, which may keep a fraction. For example, 1530.5 gives 1
                    // day, 1 hour and 30.5 minutes; exactly 1440 falls through to the hours branch
                    // as 24 hours and 0 minutes.
                    if (time > 1440)
                    {
                        decimal days = Math.Floor(time / 1440);
                        decimal hours = Math.Floor((time - days * 1440) / 60);
                        decimal minutes = time - days * 1440 - hours * 60;
                        return Tuple.Create((object)time, string.Concat(days, "д. ", hours, " ч. ", minutes, " мин."));
                    }
                    if (time > 60)
                    {
                        decimal hours = Math.Floor(time / 60);
                        decimal minutes = time - hours * 60;
                        return Tuple.Create((object)time, string.Concat(hours, " ч. ", minutes, " мин."));
                    }
                    return Tuple.Create((object)time, string.Concat(time, " мин."));
                case "ClientReactionTimeFact":
                    // Averages the reaction time over closed tasks and always shows it in minutes,
                    // without splitting it into days or hours.
                    var result = decimal.Round((decimal)GetIndicatorQueryByName(dc, indicatorName, tasks, interval).DefaultIfEmpty()
                        .Average(t => t == null ? 0 : t.ReactionTimeFact), 2);
                    return Tuple.Create((object)result, string.Concat(result, " мин."));
                case "ResolutionTimeFact":
                    var resolutionTime = decimal.Round((decimal)
                        GetIndicatorQueryByName(dc, indicatorName, tasks, interval).DefaultIfEmpty()
                            .Average(t => t == null ? 0 : t.ResolutionTimeFact), 2);
                    if (resolutionTime > 1440)
                    {
                        decimal days = Math.Floor(resolutionTime / 1440);
                        decimal hours = Math.Floor((resolutionTime - days * 1440) / 60);
                        decimal minutes = resolutionTime - days * 1440 - hours * 60;
                        return Tuple.Create((object)resolutionTime, days + "д. " + hours + " ч. " + minutes + " мин.");
                    }
                    if (resolutionTime > 60)
                    {
                        decimal hours = Math.Floor(resolutionTime / 60);
                        decimal minutes = resolutionTime - hours * 60;
                        return Tuple.Create((object)resolutionTime, string.Concat(hours, " ч. ", minutes, " мин."));
                    }
                    return Tuple.Create((object)resolutionTime, string.Concat(resolutionTime, " мин."));
                case "TotalExecuted":
                    // Counts closed tasks in the interval; the text appends the " ч." suffix to
                    // the count.
                    int total = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    return Tuple.Create(total as object, total + " ч.");
                case "AverageTimeFact":
                    var averageTime = Math.Round((double)
                        GetIndicatorQueryByName(dc, indicatorName, tasks, interval).DefaultIfEmpty()
                        .Average(t => t == null ? 0 : t.ResolutionTimeFact), 1);
                    // The averaged value is in minutes, so 1530 becomes 1
                    // day, 01 hour and 30 minutes.
                    var averageTimeSpan = TimeSpan.FromMinutes(averageTime);

                    // Only a span of more than 24 hours shows days, so exactly 24 hours prints as
                    // "24 ч. 00 м.".
                    if (averageTimeSpan.TotalHours > 24)
                    {
                        return Tuple.Create((object)averageTime,
                            ((int)averageTimeSpan.TotalDays).ToString() + " д. "
                                + string.Format("{0:D2}", averageTimeSpan.Hours) + " ч. "
                                + string.Format("{0:D2}", averageTimeSpan.Minutes) + " м.");
                    }

                    return Tuple.Create((object)averageTime, string.Concat((int)averageTimeSpan.TotalHours, " ч. ",
                        string.Format("{0:D2}", averageTimeSpan.Minutes), " м."));
                case "OverdueExecution":
                    int overdueCount = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    return Tuple.Create(overdueCount as object, string.Concat(overdueCount, " шт."));
                case "CompletedOnTime":
                    int onTimeCount = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    return Tuple.Create(onTimeCount as object, string.Concat(onTimeCount, " шт."));
                case "CompletedOnTimePercent":
                    // Defaults to 100 percent when nothing was executed, which also avoids
                    // dividing by zero.
                    decimal percent = 100;
                    int executedCount = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    if (executedCount != 0)
                    {
                        // The inner call applies the TotalExecuted filter on top of the
                        // CompletedOnTime filter, so the numerator is the on-time subset of
                        // executed tasks. The division is on integers before rounding, so 2 of 3
                        // gives 66.
                        percent = decimal.Round(100 * (
                             GetIndicatorQueryByName(dc, indicatorName, PreFilterData(tasks, interval, ReportTypeEnum.CompletedOnTime), interval).Count()) / executedCount, 2);
                    }
                    return Tuple.Create((object)percent, string.Concat(percent, " %"));
                case "OverdueReaction":
                    int overdueReactionCount = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    return Tuple.Create(overdueReactionCount as object, string.Concat(overdueReactionCount, " шт."));
                case "ReactionInTimePercent":
                    decimal percentInTime = 100;
                    int totalReaction = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    if (totalReaction != 0)
                    {
                        // In-time reactions are the executed tasks minus those with an overdue
                        // reaction. For example, 10 executed with 3 overdue gives 700 / 10 = 70.
                        percentInTime = decimal.Round(100 * (
                            totalReaction - PreFilterData(tasks, interval, ReportTypeEnum.OverdueReaction).Count()
                        ) / totalReaction, 2);
                    }
                    return Tuple.Create((object)percentInTime, string.Concat(percentInTime, " %"));
                case "OverdueCount":
                    int onGoingOverdueCount = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    return Tuple.Create(onGoingOverdueCount as object, string.Concat(onGoingOverdueCount, " шт."));
                case "ITIL":
                    // FirstAsync throws if no indicator row has the keyword ITIL; the target is
                    // multiplied by 60 below to compare it with durations in minutes.
                    var target = (await dc.Indicators.FirstAsync(i => i.Keyword == "ITIL")).Target;
                    // Averages the minutes between Opened and Closed, skipping tasks without both
                    // dates. If no task has both dates, the average is null and becomes 0.
                    var factualTimeGreatly = (GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Select(s =>
                         s.Opened.HasValue && s.Closed.HasValue ? (double?)(s.Closed.Value - s.Opened.Value).TotalMinutes : null)
                         .DefaultIfEmpty().Average()) ?? 0;

                    // A zero target is replaced by 1 so the division below cannot be by zero.
                    if (target == 0M)
                        target = 1;

                    // A positive average gives (1 − average / (60 × target)) × 100. For example,
                    // target 2 and an average of 60 minutes gives 50; an average above 120 gives a
                    // negative value. A zero average gives 100, and any other value gives 0.
                    var itilPercent = factualTimeGreatly > 0
                        ? decimal.Round((decimal)(1 - factualTimeGreatly / (double)(60 * target)) * 100, 2)
                        : factualTimeGreatly == 0
                            ? 100
                            : 0;

                    // The text says the target is met only when the percentage is exactly 100,
                    // which in practice means a zero average.
                    return Tuple.Create((object)itilPercent, itilPercent == 100 ? ResourceHelper.GeneralResource("Reports.ITILSatisfies") : ResourceHelper.GeneralResource("Reports.ITILNotSatisfies"));

                case "QualityOfService":
                    // Like ITIL, this requires an indicator row with the keyword QualityOfService
                    // and replaces a zero target with 1.
                    var target1 = (await dc.Indicators.FirstAsync(i => i.Keyword == "QualityOfService")).Target;

                    if (target1 == 0)
                        target1 = 1;

                    // The average resolution time as a percentage of 60 × target, capped at 100.
                    // For example, an average of 90 minutes with target 1 gives 150, which is
                    // shown as 100.
                    var result2 = decimal.Round(Math.Min(((decimal?)GetIndicatorQueryByName(dc, indicatorName, tasks, interval)
                        .Average(t => t == null ? 0 : t.ResolutionTimeFact) ?? 0) / (60 * target1) * 100, 100), 2);

                    return Tuple.Create((object)result2, string.Concat(result2, " %"));
                case "ReOpen":
                    int ReOpenCount = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    return Tuple.Create(ReOpenCount as object, string.Concat(ReOpenCount, " шт."));
                case "ReOpenPercent":
                    decimal percentReOpen = 100;
                    // The denominator is the TotalExecuted set and the numerator the ReOpen set.
                    // Both use the same closed-in-interval filter, so the result lies between 0
                    // and 100, using the same integer division as the other percentages.
                    int totalReOpen = GetIndicatorQueryByName(dc, indicatorName, tasks, interval).Count();
                    if (totalReOpen != 0)
                    {
                        percentReOpen = decimal.Round(100 * (
                            GetIndicatorQueryByName(dc, "ReOpen", tasks, interval).Count()
                        ) / totalReOpen, 2);
                    }
                    return Tuple.Create((object)percentReOpen, string.Concat(percentReOpen, " %"));
                case "Hours":
                    // Only expenses dated within the interval are summed, not every expense of the
                    // selected tasks. Minutes are divided by 60m to get decimal hours, and an
                    // empty set sums to 0.
                    decimal hoursWork = GetIndicatorQueryByName(dc, indicatorName, tasks, interval)
                        .SelectMany(s => s.TaskExpenses).Where(s => s.Date >= interval.Min && s.Date <= interval.Max)
                        .DefaultIfEmpty().Sum(s => s == null ? 0 : s.Minutes / 60m);
                    return Tuple.Create((object)hoursWork, string.Concat(hoursWork, " ч."));
                case "Budget":
                    // Each expense costs its hours times its hourly rate.
                    var expences = GetIndicatorQueryByName(dc, indicatorName, tasks, interval)
                             .SelectMany(s => s.TaskExpenses).Where(s => s.Date >= interval.Min && s.Date <= interval.Max).Select(s => new { cost = s.Minutes / 60m * s.Rate }).AsEnumerable();

                    // The total is rounded to whole units.
                    decimal budget = decimal.Round(expences.DefaultIfEmpty().Sum(s => s == null ? 0 : s.cost), 0);
                    return Tuple.Create((object)budget, string.Concat(budget, " руб."));
                case "AverageEvaluation":
                    // The prefilter already drops tasks without an evaluation, so the null branch
                    // only yields 0 when nothing matches. The average is rounded to one decimal
                    // place.
                    decimal average = decimal.Round((decimal?)GetIndicatorQueryByName(dc, indicatorName, tasks, interval).DefaultIfEmpty().Average(t => t == null || t.Evaluation == null ? 0 : t.Evaluation.Number) ?? 0, 1);
                    return Tuple.Create((object)average, string.Concat(average, " ", ResourceHelper.GeneralResource("Reports.MarkTheProvision")));
                case "CompletedImmediately":
                    // A missing CompleteImmediately indicator gives a null target, which becomes 0
                    // before ToMinutes converts it into the threshold stored in immediatelyTime.
                    var immediatelyTarget = await dc.Indicators.Where(i => i.Keyword == "CompleteImmediately")
                         .Select(i => (decimal?)i.Target).FirstOrDefaultAsync();

                    this.immediatelyTime = (immediatelyTarget ?? 0).ToMinutes();

                    // The query is built only after immediatelyTime is set, because
                    // CompletedImmediately keeps on-time tasks whose ResolutionTimeFact is at most
                    // that threshold.
                    var count = GetIndicatorQueryByName(dc, "CompletedImmediately", tasks, interval).Count();

                    return Tuple.Create((object)count, count + " ч.");
                default:
                    return new Tuple<object, string>(0, "");

            }
        }
        /// <summary>
        /// Holds the shared filters. Most cases keep tasks in a status that is both final and fixed
        /// and closed within the interval, with both ends included, and some add an overdue or
        /// evaluation check. Any enum value without a case returns the tasks unfiltered.
        /// </summary>
        private static IQueryable<Models.Task> PreFilterData(IQueryable<Models.Task> tasks, Interval<DateTime> interval, ReportTypeEnum condition = ReportTypeEnum.ResolutionTimeFact)
        {
            switch (condition)
            {
                case ReportTypeEnum.ResolutionTimeFact:
                    return tasks.Where(t => t.Status.IsFinal && t.Status.IsFixed && t.Closed.HasValue && t.Closed >= interval.Min && t.Closed <= interval.Max);
                case ReportTypeEnum.CompletedOnTime:
                    // A task counts as on time when ResolutionOverdue is null or false.
                    return tasks.Where(x => x.Status.IsFixed && x.Status.IsFinal && x.Closed.HasValue && x.Closed >= interval.Min && x.Closed <= interval.Max && (!x.ResolutionOverdue.HasValue || (x.ResolutionOverdue.HasValue && !(bool)x.ResolutionOverdue)));
                case ReportTypeEnum.OverdueCount:
                    // Unlike the other cases, this selects open tasks: the deadline falls in the
                    // interval, the status is not final, fixed or initial, and resolution is
                    // marked overdue.
                    return tasks.Where(x => x.Deadline.HasValue && x.Deadline >= interval.Min && x.Deadline <= interval.Max && !x.Status.IsFinal && !x.Status.IsFixed && !x.Status.IsInitial && x.ResolutionOverdue.HasValue && x.ResolutionOverdue.Value);
                case ReportTypeEnum.OverdueReaction:
                    return tasks.Where(t => t.Status.IsFixed && t.Status.IsFinal && t.ReactionOverdue.HasValue && t.ReactionOverdue.Value && t.Closed.HasValue && t.Closed >= interval.Min && t.Closed <= interval.Max);
                case ReportTypeEnum.OverdueExecution:
                    return tasks.Where(t => t.Status.IsFinal && t.Status.IsFixed && t.Closed.HasValue && t.Closed >= interval.Min && t.Closed <= interval.Max && t.ResolutionOverdue.HasValue && t.ResolutionOverdue.Value);
                case ReportTypeEnum.AverageEvaluation:
                    return tasks.Where(x => x.Status.IsFinal && x.Status.IsFixed && x.Closed.HasValue && x.Closed >= interval.Min && x.Closed <= interval.Max && x.Evaluation != null);
                case ReportTypeEnum.ClearResolutionTimeFact:
                    return tasks.Where(x => x.Status.IsFinal && x.Status.IsFixed && x.Closed.HasValue && x.Closed >= interval.Min && x.Closed <= interval.Max);
                case ReportTypeEnum.ClientReactionTimeFact:
                    return tasks.Where(x => x.Status.IsFinal && x.Status.IsFixed && x.Closed.HasValue && x.Closed >= interval.Min && x.Closed <= interval.Max);
                case ReportTypeEnum.TotalExecuted:
                    return tasks.Where(x => x.Status.IsFinal && x.Status.IsFixed && x.Closed.HasValue && x.Closed >= interval.Min && x.Closed <= interval.Max);
                // This matches the expense filter GetIndicatorQueryByName applies directly for
                // Hours and Budget.
                case ReportTypeEnum.Hours:
                    return tasks.Where(x => x.TaskExpenses.Any(y => y.Date >= interval.Min && y.Date <= interval.Max));
                default:
                    return tasks;
            }
        }
        /// <summary>
        /// Formats a minute count. Null gives an empty string; under 24 hours the result comes from
        /// MinutesToHoursMinutes. Otherwise it shows days plus hours and minutes passed through
        /// AddLeadingZero, so 1530 gives 1 day, hour 1 and minute 30.
        /// </summary>
        private static string TimeFormatter(long? minutes)
        {
            if (minutes == null)
            {
                return string.Empty;
            }
            var hours = (int)Math.Floor((double)minutes / 60);

            if (hours >= 24)
            {
                // Days are recomputed from the raw minutes, and the hours and minutes that remain
                // after removing them are derived from the days.
                var days = (int)Math.Floor((double)minutes / 1440);
                hours = (int)Math.Floor(((double)(minutes - days * 1440)) / 60);
                var mins = (int)minutes - hours * 60 - days * 1440;

                return $"{days} {ResourceHelper.GeneralResource("Reports.TimeDays")} {hours.AddLeadingZero(2)}:{mins.AddLeadingZero(2)}";
            }

            return minutes.MinutesToHoursMinutes();
        }
        /// <summary>
        /// Strips markup with RemoveTags and then removes the literal "[?]" hint marker. Null,
        /// empty or whitespace titles are returned unchanged.
        /// </summary>
        private static string RemoveHint(string title)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title.RemoveTags().Replace("[?]", string.Empty);
            }

            return title;
        }
        /// <summary>
        /// Prefixes a row name with an indent for its depth in the hierarchy.
        /// </summary>
        private static string GetName(AnalyticalReportViewModel entity, bool isExcel)
        {
            var name = entity.Name;
            string indent = string.Empty;
            if (!string.IsNullOrEmpty(entity.Path))
            {
                // The depth is the count of '|' in Path minus one. For example, "|a|b|" has three
                // separators and gives depth 2.
                int num = entity.Path.Count((c) => c == '|') - 1;
                // HTML output uses a spacer image 15 pixels wide per level, except 10 pixels at
                // depth 1, followed by a child marker. Depth 2 gives a 30-pixel spacer.
                indent = num <= 0
                    ? ""
                    : "<img src=\"img/_.gif\" width=\"" + (object)((num == 1 ? num * 15 - 5 : num * 15)) + "\" height=\"1\" /><img src=\"img/children.png\"/>";

                if (isExcel)
                {
                    // Excel output replaces the HTML with plain spaces: three per level, or two at
                    // depth 1.
                    indent = num <= 0
                        ? string.Empty
                        : string.Join("", System.Linq.Enumerable.Repeat(' ', num == 1 ? num * 3 - 1 : num * 3));
                }

            }

            return indent + name;
        }

        /// <summary>
        /// Sets up only the column layout of the report table, a name column, one column per
        /// interval and an optional chart column, and assigns it to the view model. No rows are
        /// added here.
        /// </summary>
        protected override void InitDataTable(AlraNixDataContext dc, ReportViewModel<AnalyticalReportParam> vm, TableState tableState, IAlraNixPrincipal principal, IQueryable query = null)
        {
            var dTable = new DataTable();
            // The table is attached to the view model before its columns are added, so the view
            // model and this method share the same DataTable instance.
            vm.TableData.Data = dTable;

            var visibleColumns = tableState.VisibleColumns;
            var systemColumns = tableState.SystemColumns;
            var primaryKeys = tableState.PrimaryKey;

            var ColumnType = typeof(ElvetixTableColumnData);

            var param = vm.Param;

            // The first column holds the indicator name, and every column uses
            // ElvetixTableColumnData cells.
            var dColumn = new DataColumn("Name", ColumnType) { Caption = ResourceHelper.GeneralResource("Reports", "Indecator") };
            dTable.Columns.Add(dColumn);
            var intervals = param.GetCurrentIntervals().ToList();

            var intervalIndex = 0;
            foreach (var interval in intervals)
            {
                // Interval columns are named Interval0, Interval1 and so on in the order
                // GetCurrentIntervals returns them, and param.GenerateName builds each caption.
                dColumn = new DataColumn($"Interval{intervalIndex++}", ColumnType) { Caption = param.GenerateName(interval) };
                dTable.Columns.Add(dColumn);
            }

            // For report type 2, the group name becomes the title of the first visible column
            // other than Name, or null if there is none.
            if (param.ReportType == 2)
            {
                param.GroupName = visibleColumns.Where(c => c.Id != "Name" && c.Visible).Select(s => s.Title).FirstOrDefault();
            }
            // The chart column is added only when the instance's _isExcel flag is false.
            if (!_isExcel)
            {
                dColumn = new DataColumn("Column1", ColumnType) { Caption = ResourceHelper.GeneralResource("Reports.Chart") };
                dTable.Columns.Add(dColumn);
            }
        }

    }
}
