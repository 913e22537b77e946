/*
 * Computes report indicators for a set of tasks over a date interval and formats them for display.
 * GetIndicatorValueByName maps an indicator name to one Get* method. Most of these narrow an
 * IQueryable<Task> with PreFilterData, count or aggregate the result, and append the matching task
 * ids to the ref string taskIds. Ratio and average indicators add up counts from the root query
 * and from each query in childTasks. GetIndicatorFormatterByName picks a formatter that turns a
 * raw value into a drill-down link carrying those ids, or into plain text.
 */
using AlraNix.Common.Enums;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Mvc.ViewModels;
using AlraNix.Web.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Mvc.Helpers
{
    public static class IndicatorHelpers
    {
        /// <summary>
        /// Cache of final status ids, shared by every caller for the whole process.
        /// GetIndicatorValueByName fills it on first use. If the database has no final statuses,
        /// the list stays empty and is queried again on each dispatch.
        /// </summary>
        private static List<int> _endStatuses = new List<int>();

        /// <summary>
        /// Returns null for a null group. Otherwise returns Name when it is set, or else parses
        /// NameXml and takes its text for the current language.
        /// </summary>
        public static string GetName(this GroupInRowModel reportDesignerGroup)
        {
            if (reportDesignerGroup == null) return null;
            return reportDesignerGroup.Name ?? XElementExtensions.ToXml(reportDesignerGroup.NameXml).GetCurrentLanguageText();
        }

        /// <summary>
        /// Keeps tasks whose Created date lies in the interval, inclusive at both ends. Ids of
        /// matching child tasks are appended first and root ids last. Only the root tasks are
        /// counted in the return value. Every append adds a leading comma, so taskIds that starts
        /// as null becomes ",4,9" for ids 4 and 9. An empty set appends a lone comma.
        /// </summary>
        public static long GetNewTasksCount(IQueryable<Task> tasks, Interval<DateTime> interval,
            IQueryable<IQueryable<Task>> childTasks, ref string taskIds)
        {
            tasks = tasks.Where(t => t.Created >= interval.Min && t.Created <= interval.Max);

            if (childTasks != null)
            {
                foreach (var item in childTasks)
                {
                    var filteredChildTasks = item.Where(t => t.Created >= interval.Min && t.Created <= interval.Max);
                    taskIds += "," +
                               string.Join(",", filteredChildTasks.Select(t => t.Id).ToList());
                }
            }

            taskIds += "," + string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// Loads every expense in the interval into memory, so the user filter below runs on the
        /// list, not in the database. A positive itemId keeps only that user's expenses. Otherwise
        /// an expense counts only if its user is an executor of the expense's task. Minutes are
        /// divided by 60, so expenses of 90 and 30 minutes give 2 hours. Ids are appended for all
        /// passed tasks, including those with no matching expense.
        /// </summary>
        public static decimal? GetHours(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds, int itemId)
        {
            var dates = tasks.SelectMany(x => x.TaskExpenses.Where(e => e.Date >= interval.Min &&
                                                                        e.Date <= interval.Max)).ToList();
            dates = itemId > 0
                ? dates.Where(e => e.UserId == itemId).ToList()
                : dates.Where(e => e.Task.TaskExecutors.Any(te => te.UserId == e.UserId)).ToList();
            // Enumerable.Sum over decimal? skips null items and yields 0 for an empty list, so the
            // ?? 0 below only normalises the type.
            var minutes = dates.Sum(e => { const int h = 60; return (decimal?)e.Minutes / (decimal?)h; });
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return minutes ?? 0;
        }

        /// <summary>
        /// Same selection as GetHours, but each expense is weighted by its Rate. For example, 90
        /// minutes at rate 40 gives 1.5 × 40 = 60. Expenses whose Rate or Minutes is null drop out
        /// of the sum.
        /// </summary>
        public static decimal? GetBudget(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds, int itemId)
        {
            var dates = tasks.SelectMany(x => x.TaskExpenses.Where(e => e.Date >= interval.Min &&
                                                                        e.Date <= interval.Max)).ToList();
            dates = itemId > 0
                ? dates.Where(e => e.UserId == itemId).ToList()
                : dates.Where(e => e.Task.TaskExecutors.Any(te => te.UserId == e.UserId)).ToList();
            var minutes = dates.Sum(e => { const int h = 60; return (decimal?)e.Minutes * e.Rate / (decimal?)h; });
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return minutes ?? 0;
        }

        /// <summary>
        /// Averages Evaluation.Number over closed, final, fixed tasks that have an evaluation,
        /// across the root query and every child query. Only root ids go into taskIds. Roots
        /// scoring 4 and 5 plus one child scoring 3 give 12 / 3 = 4.
        /// </summary>
        public static decimal? GetAverageEvaluation(IQueryable<Task> tasks, IQueryable<IQueryable<Task>> childTasks,
                    Interval<DateTime> interval, ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 11);
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());

            var numSum = tasks.Where(x => x.Evaluation != null).Sum(y => (decimal?)y.Evaluation.Number);
            var count = (decimal?)tasks.Where(x => x.Evaluation != null).Count();

            if (childTasks != null)
            {
                foreach (var childTaskList in childTasks)
                {
                    var filteredChildTasks = PreFilterData(childTaskList, interval, 11);
                    numSum = numSum + filteredChildTasks.Where(x => x.Evaluation != null).Sum(y => (decimal?)y.Evaluation.Number);
                    var childCount = (decimal?)filteredChildTasks.Where(x => x.Evaluation != null).Count();
                    count = count + childCount;
                }
            }

            // The count > 0 guard avoids dividing by zero and returns 0 when no task in any query
            // has an evaluation.
            var rate = count > 0 ? numSum / count : 0;

            return rate ?? 0;
        }

        /// <summary>
        /// Counts transition records whose Date lies in the interval, inclusive. Each record
        /// appends its TaskId, so a task with several transitions appears several times. The
        /// filtered sequence is enumerated twice, once for the ids and once for the count.
        /// </summary>
        public static long GetTransitionsDates(List<TransitionViewModel> taskLifetimes, Interval<DateTime> interval,
                    ref string taskIds)
        {
            var filteredTaskLifetimes =
                taskLifetimes.Where(tl => tl.Date >= interval.Min && tl.Date <= interval.Max);
            taskIds += "," + string.Join(",", filteredTaskLifetimes.Select(t => t.TaskId).ToList());
            return filteredTaskLifetimes.Count();
        }

        /// <summary>
        /// Restricts to tasks closed in the interval with a final and fixed status (condition 1).
        /// The time value and the appended ids then come from TaskTimeHelper.
        /// </summary>
        public static long? GetClearResolutionTimeFact(AlraNixDataContext dc, IQueryable<Task> tasks,
                    Interval<DateTime> interval, ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 1);
            return TaskTimeHelper.GetResultTimeByTaskHistories(dc, tasks, interval, false, ref taskIds, 1);
        }

        /// <summary>
        /// Uses the same closed-in-interval filter (condition 2) but passes a different mode value
        /// to TaskTimeHelper.
        /// </summary>
        public static long? GetClientReactionTimeFact(AlraNixDataContext dc, IQueryable<Task> tasks,
                    Interval<DateTime> interval, ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 2);

            return TaskTimeHelper.GetResultTimeByTaskHistories(dc, tasks, interval, false, ref taskIds,
                2);
        }

        /// <summary>
        /// Filters with the default condition 0 and passes mode 0 to TaskTimeHelper.
        /// </summary>
        public static long? GetResolutionTimeFact(AlraNixDataContext dc, IQueryable<Task> tasks,
            Interval<DateTime> interval, ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval);
            return TaskTimeHelper.GetResultTimeByTaskHistories(dc, tasks, interval, false, ref taskIds, 0);
        }

        public static double? GetAverageTimeFact(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            IQueryable<IQueryable<Task>> childTasks, ref string taskIds)
        {
            var clearTime = Convert.ToDouble(GetClearResolutionTimeFact(dc, tasks, interval, ref taskIds));
            var total = GetTotalExecuted(null, tasks, interval, ref taskIds);

            if (childTasks != null)
            {
                foreach (var item in childTasks)
                {
                    clearTime += Convert.ToDouble(GetClearResolutionTimeFact(dc, item, interval, ref taskIds));
                    total += GetTotalExecuted(null, item, interval, ref taskIds);
                }
            }

            var ratio = total != 0 ? clearTime / total : 0;
            return ratio;
        }

        /// <summary>
        /// Picks tasks with a lifetime entry that has both old and new status ids. The old status
        /// must not match a status that is neither final nor fixed, and the new status must be
        /// neither final nor fixed. The task must then also be closed, final and fixed in the
        /// interval (condition 0). Ids are de-duplicated before counting, so a task reopened twice
        /// counts once.
        /// </summary>
        public static long GetReOpen(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
                    IQueryable<IQueryable<Task>> childTasks, ref string taskIds)
        {
            var preFilteredData = tasks.Where(s => s.TaskLifetimes.Any(tl => tl.StatusId != null && tl.OldStatusId != null &&
                                                                            !dc.Status.Any(ss => ss.Id == tl.OldStatusId &&
                                                                            !ss.IsFinal && !ss.IsFixed) &&
                                                                            dc.Status.Any(ss => ss.Id == tl.StatusId && !ss.IsFinal && !ss.IsFixed)));

            var ids = PreFilterData(preFilteredData, interval).Select(s => s.Id).Distinct().ToArray();
            taskIds += "," + string.Join(",", ids);
            return ids.Count();
        }

        /// <summary>
        /// Condition 5 keeps closed, final, fixed tasks in the interval that are not flagged
        /// ResolutionOverdue. A null flag counts as on time.
        /// </summary>
        public static long GetCompletedOnTime(AlraNixDataContext dc, IQueryable<Task> tasks,
            Interval<DateTime> interval, ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 5);
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// Gives the on-time share of executed tasks as a percentage. For example, 8 on time out of
        /// 10 executed gives 80. Both helpers append ids, so on-time ids appear twice in taskIds.
        /// Returns 0 when nothing was executed.
        /// </summary>
        public static double GetCompletedOnTimePercent(AlraNixDataContext dc, IQueryable<Task> tasks, IQueryable<IQueryable<Task>> childTasks,
                    Interval<DateTime> interval, ref string taskIds)
        {
            var overdues = GetCompletedOnTime(dc, tasks, interval, ref taskIds);
            var total = GetTotalExecuted(dc, tasks, interval, ref taskIds);

            if (childTasks != null)
            {
                foreach (var item in childTasks)
                {
                    overdues += GetCompletedOnTime(dc, item, interval, ref taskIds);
                    total += GetTotalExecuted(dc, item, interval, ref taskIds);
                }
            }

            return total > 0 ? ((double)overdues / (double)total) * 100 : 0;
        }

        /// <summary>
        /// Condition 7 filters on Deadline rather than Closed. It counts tasks whose deadline falls
        /// in the interval, whose status is not final, fixed or initial, and whose
        /// ResolutionOverdue flag is true.
        /// </summary>
        public static long GetOverdueCount(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 7);
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// Counts tasks closed in the interval with a final and fixed status (condition 6). Setting
        /// detalisation to false returns the count without touching taskIds.
        /// </summary>
        public static long GetTotalExecuted(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds, bool detalisation = true)
        {
            tasks = PreFilterData(tasks, interval, 6);

            if (detalisation)
                taskIds += "," +
                           string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// Starts from on-time completions (condition 5) and keeps those with ResolutionTimeFact at
        /// or below the "immediatelytime" setting.
        /// </summary>
        public static long GetCompletedImmediately(AlraNixDataContext dc, IQueryable<Task> tasks,
            Interval<DateTime> interval, ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 5);

            int immediatelyTime = 0;
            // If the setting is missing or not an integer, TryParse leaves the threshold at 0.
            // Then only tasks with ResolutionTimeFact of 0 or less match, and tasks with a null
            // ResolutionTimeFact never match.
            int.TryParse(new SettingsService().GetFromDatabase("immediatelytime"), out immediatelyTime);

            tasks = tasks.Where(x => x.ResolutionTimeFact <= immediatelyTime);

            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// On-time completions (condition 5) are counted by TaskTimeHelper with mode 8, which also
        /// appends the ids.
        /// </summary>
        public static long GetClosedSuccessfully(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 5);
            return TaskTimeHelper.GetCountByTaskHistories(dc, tasks, interval, ref taskIds,
                8);
        }

        /// <summary>
        /// Condition 9 counts closed, final, fixed tasks in the interval whose ReactionOverdue flag
        /// is true.
        /// </summary>
        public static long GetOverdueReaction(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 9);
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// Condition 10 is the same closed-task filter but checks ResolutionOverdue instead of
        /// ReactionOverdue.
        /// </summary>
        public static long GetOverdueExecution(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval, 10);
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// Despite the name, this counts tasks that are closed in the interval with a final and
        /// fixed status (condition 0). It does not count transition records.
        /// </summary>
        public static long GetTransitionsCount(AlraNixDataContext dc, IQueryable<Task> tasks, Interval<DateTime> interval,
            ref string taskIds)
        {
            tasks = PreFilterData(tasks, interval);
            taskIds += "," +
                       string.Join(",", tasks.Select(t => t.Id).ToList());
            return tasks.Count();
        }

        /// <summary>
        /// The percentage of executed tasks whose reaction was not overdue, over the root and child
        /// queries. For example, 10 executed with 2 overdue gives (10 - 2) / 10 × 100 = 80. Returns
        /// 0 when nothing was executed.
        /// </summary>
        public static double ReactionInTimePercent(AlraNixDataContext dc, IQueryable<Task> tasks, IQueryable<IQueryable<Task>> childTasks,
            Interval<DateTime> interval, ref string taskIds)
        {
            var overdues = GetOverdueReaction(dc, tasks, interval, ref taskIds);
            var total = GetTotalExecuted(dc, tasks, interval, ref taskIds);

            if (childTasks != null)
            {
                foreach (var item in childTasks)
                {
                    overdues += GetOverdueReaction(dc, item, interval, ref taskIds);
                    total += GetTotalExecuted(null, item, interval, ref taskIds);
                }
            }

            return total > 0 ? ((double)(total - overdues) / total) * 100 : 0;
        }

        /// <summary>
        /// Executed tasks divided by executed plus still-open overdue tasks, as a percentage. For
        /// example, 9 executed and 3 overdue give 9 / 12 × 100 = 75. The guard returns 0 when both
        /// counts are zero.
        /// </summary>
        public static decimal GetItil(AlraNixDataContext dc, IQueryable<Task> tasks, IQueryable<IQueryable<Task>> childTasks,
                    Interval<DateTime> interval, ref string taskIds)
        {
            var totalExecuted = GetTotalExecuted(dc, tasks, interval, ref taskIds);
            var overduedCount = GetOverdueCount(dc, tasks, interval, ref taskIds);

            if (childTasks != null)
            {
                foreach (var item in childTasks)
                {
                    totalExecuted += GetTotalExecuted(dc, item, interval, ref taskIds);
                    overduedCount += GetOverdueCount(dc, item, interval, ref taskIds);
                }
            }

            return totalExecuted + overduedCount > 0 ? ((decimal)totalExecuted / ((decimal)totalExecuted + overduedCount)) * 100 : 0;
        }

        /// <summary>
        /// Executed tasks over executed plus overdue reactions plus overdue executions. Overdue
        /// tasks also meet the executed filter, so they count in both places. For example, 6
        /// executed with 1 overdue reaction and 1 overdue execution gives 6 / 8 × 100 = 75.
        /// </summary>
        public static decimal GetQualityOfService(AlraNixDataContext dc, IQueryable<Task> tasks, IQueryable<IQueryable<Task>> childTasks,
                    Interval<DateTime> interval, ref string taskIds)
        {
            var totalExecuted = GetTotalExecuted(null, tasks, interval, ref taskIds);
            var overdueReaction = GetOverdueReaction(null, tasks, interval, ref taskIds);
            var overdueExecution = GetOverdueExecution(null, tasks, interval, ref taskIds);

            if (childTasks != null)
            {
                foreach (var item in childTasks)
                {
                    totalExecuted += GetTotalExecuted(dc, item, interval, ref taskIds);
                    overdueReaction += GetOverdueReaction(null, item, interval, ref taskIds);
                    overdueExecution += GetOverdueExecution(null, item, interval, ref taskIds);
                }
            }

            return totalExecuted + overdueReaction + overdueExecution > 0 ? ((decimal)totalExecuted / ((decimal)totalExecuted + overdueReaction + overdueExecution)) * 100 : 0;
        }

        /// <summary>
        /// Reopened tasks as a percentage of executed tasks. Executed ids are not appended
        /// (detalisation false, passed positionally for children), so taskIds holds only the
        /// reopened ids. For example, 2 reopened out of 8 executed gives 25. Returns 0 when nothing
        /// was executed.
        /// </summary>
        public static decimal GetReOpenPercent(AlraNixDataContext dc, IQueryable<Task> tasks, IQueryable<IQueryable<Task>> childTasks,
                    Interval<DateTime> interval, ref string taskIds)
        {
            var reOpen = GetReOpen(dc, tasks, interval, childTasks, ref taskIds);
            var total = GetTotalExecuted(null, tasks, interval, ref taskIds, detalisation: false);

            if (childTasks != null)
            {
                foreach (var item in childTasks)
                {
                    // Passes null for childTasks so that each child query is counted only as its
                    // own root.
                    reOpen += GetReOpen(dc, item, interval, null, ref taskIds);
                    total += GetTotalExecuted(dc, item, interval, ref taskIds, false);
                }
            }

            return total > 0 ? ((decimal)reOpen / (decimal)total) * 100 : 0;
        }

        public static object GetIndicatorValueByName(AlraNixDataContext dc, string indicatorName,
            IQueryable<Task> tasks, Interval<DateTime> interval, IQueryable<IQueryable<Task>> childTasks,
            ref string taskIds, int itemId = 0)
        {
            // Resets taskIds so the caller gets only this indicator's ids. The Get* methods then
            // append to it.
            taskIds = null;

            if (_endStatuses.Count == 0)
            {
                _endStatuses = dc.Status.Where(s => s.IsFinal).Select(s => s.Id).ToList();
            }
            // Each case returns its value boxed, so the runtime type is long, long?, double,
            // double? or decimal?, depending on the method. itemId reaches only Hours and Budget.
            // Any name without a case, such as "StatusChange", throws InvalidOperationException.
            switch (indicatorName)
            {
                case "NewTasksCount":
                    return GetNewTasksCount(tasks, interval, childTasks, ref taskIds);
                case "ClearResolutionTimeFact":
                    return GetClearResolutionTimeFact(dc, tasks, interval, ref taskIds);
                case "ClientReactionTimeFact":
                    return GetClientReactionTimeFact(dc, tasks, interval, ref taskIds);
                case "ResolutionTimeFact":
                    return GetResolutionTimeFact(dc, tasks, interval, ref taskIds);
                case "TotalExecuted":
                    return GetTotalExecuted(dc, tasks, interval, ref taskIds);
                case "AverageTimeFact":
                    return GetAverageTimeFact(dc, tasks, interval, childTasks, ref taskIds);
                case "OverdueExecution":
                    return GetOverdueExecution(dc, tasks, interval, ref taskIds);
                case "CompletedOnTime":
                    return GetCompletedOnTime(dc, tasks, interval, ref taskIds);
                case "CompletedOnTimePercent":
                    return GetCompletedOnTimePercent(dc, tasks, childTasks, interval, ref taskIds);
                case "OverdueReaction":
                    return GetOverdueReaction(dc, tasks, interval, ref taskIds);
                case "ReactionInTimePercent":
                    return ReactionInTimePercent(dc, tasks, childTasks, interval, ref taskIds);
                case "OverdueCount":
                    return GetOverdueCount(dc, tasks, interval, ref taskIds);
                case "ITIL":
                    return GetItil(dc, tasks, childTasks, interval, ref taskIds);
                case "QualityOfService":
                    return GetQualityOfService(dc, tasks, childTasks, interval, ref taskIds);
                case "ReOpen":
                    return GetReOpen(dc, tasks, interval, childTasks, ref taskIds);
                case "ReOpenPercent":
                    return GetReOpenPercent(dc, tasks, childTasks, interval, ref taskIds);
                case "Hours":
                    return GetHours(dc, tasks, interval, ref taskIds, itemId);
                case "Budget":
                    return GetBudget(dc, tasks, interval, ref taskIds, itemId);
                case "AverageEvaluation":
                    return GetAverageEvaluation(tasks, childTasks, interval, ref taskIds);
                case "CompletedImmediately":
                    return GetCompletedImmediately(dc, tasks, interval, ref taskIds);
                case "ClosedSuccessfully":
                    return GetClosedSuccessfully(dc, tasks, interval, ref taskIds);
                case "TransitionsCount":
                    return GetTransitionsCount(dc, tasks, interval, ref taskIds);
                default:
                    throw new InvalidOperationException($"parameter {indicatorName} not found");
            }

        }

        /// <summary>
        /// Resets taskIds and counts the transition records in the interval. The result depends
        /// only on taskLifetimes and interval.
        /// </summary>
        public static object GetIndicatorValueByInstance(AlraNixDataContext dc, List<TransitionViewModel> taskLifetimes,
                    Interval<DateTime> interval, IQueryable<IQueryable<Task>> childTasks, ref string taskIds,
                    int itemId = 0)
        {
            taskIds = null;
            return GetTransitionsDates(taskLifetimes, interval, ref taskIds);
        }

        /// <summary>
        /// Returns a composed IQueryable, so later Where, Select and Count calls run as one
        /// database query. Every date range includes both ends. Conditions 1, 2 and 6 use the same
        /// filter as 0. Condition 13 keeps tasks that have an expense dated in the interval. Any
        /// other value, such as 3 or 8, returns the tasks unfiltered.
        /// </summary>
        private static IQueryable<Task> PreFilterData(IQueryable<Task> tasks, Interval<DateTime> interval, int condition = 0)
        {
            switch (condition)
            {
                case 0:
                    return tasks.Where(t => t.Status.IsFinal && t.Status.IsFixed &&
                    t.Closed.HasValue &&
                    t.Closed >= interval.Min &&
                    t.Closed <= interval.Max);
                case 5: //CompletedOnTime
                    return tasks.Where(x =>
                    x.Status.IsFixed &&
                    x.Status.IsFinal &&
                    x.Closed.HasValue &&
                    x.Closed >= interval.Min &&
                    x.Closed <= interval.Max &&
                    (!x.ResolutionOverdue.HasValue ||
                    (x.ResolutionOverdue.HasValue && !x.ResolutionOverdue.Value)));
                // Unlike the other conditions, this one keeps only tasks that are still open.
                case 7: //OverdueCount
                    return tasks.Where(x =>
                    x.Deadline.HasValue &&
                    x.Deadline >= interval.Min &&
                    x.Deadline <= interval.Max &&
                    !x.Status.IsFinal &&
                    !x.Status.IsFixed &&
                    !x.Status.IsInitial &&
                    x.ResolutionOverdue.HasValue && x.ResolutionOverdue.Value);
                // Checks only the reaction flag. A task can match here and under condition 10.
                case 9: //OverdueReaction
                    return tasks.Where(t => t.Status.IsFixed && t.Status.IsFinal &&
                    t.ReactionOverdue.HasValue && t.ReactionOverdue.Value &&
                    t.Closed.HasValue &&
                    t.Closed >= interval.Min &&
                    t.Closed <= interval.Max);
                case 10: //OverdueExecution
                    return tasks.Where(t => t.Status.IsFinal && t.Status.IsFixed &&
                    t.Closed.HasValue &&
                    t.Closed >= interval.Min &&
                    t.Closed <= interval.Max &&
                    t.ResolutionOverdue.HasValue && t.ResolutionOverdue.Value);
                case 11: // AverageEvaluation
                    return tasks.Where(x => x.Status.IsFinal &&
                    x.Status.IsFixed &&
                    x.Closed.HasValue &&
                    x.Closed >= interval.Min &&
                    x.Closed <= interval.Max &&
                    x.Evaluation != null);
                case 1: // ClearResolutionTimeFact
                    return tasks.Where(x => x.Status.IsFinal && x.Status.IsFixed && x.Closed.HasValue &&
                    x.Closed >= interval.Min && x.Closed <= interval.Max);
                case 2: // ClientReactionTimeFact
                    return tasks.Where(x => x.Status.IsFinal && x.Status.IsFixed && x.Closed.HasValue &&
                    x.Closed >= interval.Min &&
                    x.Closed <= interval.Max);
                case 6: // TotalExecuted
                    return tasks.Where(x => x.Status.IsFinal && x.Status.IsFixed && x.Closed.HasValue &&
                    x.Closed >= interval.Min && x.Closed <= interval.Max);
                case 13:
                    return tasks.Where(x =>
                    x.TaskExpenses.Any(y => y.Date >= interval.Min && y.Date <= interval.Max));
                default:
                    break;
            }
            return tasks;
        }

        /// <summary>
        /// Builds three formatters and picks one by indicator name. Time indicators get a clickable
        /// time string. Listed count and percent indicators get a clickable number. All others,
        /// such as Hours, Budget and TransitionsCount, get a plain rounded number. When isExcel is
        /// true, the link markup becomes "{0}", so the value is written without HTML. The hidden
        /// input carries ids and the optional path and i attributes for getReportDetalization.
        /// </summary>
        public static Func<object, object> GetIndicatorFormatterByName(string indicatorName, string ids, string path, string colId, bool isExcel)
        {
            var clickableFormatter = new Func<object, object>(rawobject =>
            {
                if (rawobject == null)
                    return null;
                // Convert.ToInt64 rounds fractional values to the nearest integer, with ties going
                // to the even value. For example, an average of 90.5 minutes becomes 90 and 91.5
                // becomes 92.
                var minutes = Convert.ToInt64(rawobject);
                return string.Format(!isExcel ? "<a href=\"#\" onclick=\"getReportDetalization(this); return false;\">{0}</a>" +
                     "<input class=\"ids\" type=\"hidden\" value='" + ids + "'" +
                     (path != null ? $" path='{path}'" : "") +
                     (colId != null ? $" i='{colId}'" : "") + ">" : "{0}", TimeFormatter(minutes));
            });
            var nonclickableFormatter = new Func<object, object>(rawobject =>
            {
                if (rawobject == null)
                    return null;
                // Rounds to two decimals, and "G29" drops trailing zeros. For example, 3.456
                // becomes "3.46" and 2.50 becomes "2.5".
                return Math.Round(Convert.ToDecimal(rawobject), 2).ToString("G29");
            });
            var percentClickableFormatter = new Func<object, object>(rawobject =>
            {
                if (rawobject == null)
                    return null;
                var number = Math.Round(Convert.ToDecimal(rawobject), 2);
                var resultFormat = !isExcel ? "<a href=\"#\" onclick=\"getReportDetalization(this); return false;\">{0}</a>" +
                             "<input class=\"ids\" type=\"hidden\" value='" + ids + "'" +
                             (path != null ? $" path='{path}'" : "") +
                             (colId != null ? $" i='{colId}'" : "") + ">" : "{0}";
                // Only values above zero are wrapped in the link. Zero or negative values are
                // shown as plain text with no drill-down.
                return number > 0 ? string.Format(resultFormat, number.ToString("G29")) : number.ToString("G29");
            });

            var formatters = new List<string>() { "ClearResolutionTimeFact",
                "ClientReactionTimeFact",
                "ResolutionTimeFact",
                "AverageTimeFact" };
            var percentFormatters = new List<string>
            {
                "CompletedOnTime",
                "CompletedOnTimePercent",
                "CompletedImmediately",
                "ReactionInTimePercent",
                "OverdueCount",
                "TotalExecuted",
                "ClosedSuccessfully",
                "OverdueReaction",
                "OverdueExecution",
                "NewTasksCount",
                "AverageEvaluation",
                "ReOpen",
                "ReOpenPercent",
                "QualityOfService",
                "ITIL",
                "StatusChange"
            };

            // Time indicators are checked first. The two lists share no names, so the order of the
            // checks does not change the result.
            if (formatters.Contains(indicatorName))
                return clickableFormatter;
            return percentFormatters.Contains(indicatorName) ? percentClickableFormatter : nonclickableFormatter;
        }

        /// <summary>
        /// Returns true exactly for the seven ratio and average indicators in the list. Each of
        /// them combines counts from the root query and the child queries instead of returning a
        /// single count.
        /// </summary>
        public static bool IsNotCalculateRoot(string indicatorName)
        {
            return (new List<string>
            {
                "AverageTimeFact",
                "CompletedOnTimePercent",
                "ReactionInTimePercent",
                "ITIL",
                "QualityOfService",
                "ReOpenPercent",
                "AverageEvaluation"
            }).Contains(indicatorName);
        }

        /// <summary>
        /// Returns an empty string for null. Values under 24 hours, including negative ones, go to
        /// FormatHelper.MinutesToHoursMinutes. Longer values become days, the localized days label,
        /// then hours and minutes. For example, 1565 minutes gives 1 day, floor(125 / 60) = 2 hours
        /// and 1565 − 120 − 1440 = 5 minutes, rendered from parts 1, 2 and 5.
        /// </summary>
        private static string TimeFormatter(long? minutes)
        {
            if (!minutes.HasValue)
            {
                return string.Empty;
            }
            var hours = (int)Math.Floor(minutes.Value / 60.0);
            if (hours >= 24)
            {
                var days = (int)Math.Floor(minutes.Value / 1440.0);
                var leftHours = ((int)Math.Floor((minutes.Value - (1440 * days))
                    / 60.0));
                var min = (int)minutes.Value - (60 * leftHours) - (1440 * days);

                return days + " " + HtmlHelper.Resource("Reports.TimeDays") + " " +
                       FormatHelper.AddLeadingZero(leftHours, 2)
                       + ":" + FormatHelper.AddLeadingZero(min, 2);
            }
            return FormatHelper.MinutesToHoursMinutes(minutes);
        }
    }
}
