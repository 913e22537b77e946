/*
 * Computes time totals and counts for tasks from their status history. The time overloads take
 * status-change rows whose previous status matches a condition. Each row's span is clipped to a
 * reporting interval and measured against the service schedule when one exists. The spans are then
 * summed in minutes, optionally averaged over the task count. The count method takes each task's
 * newest history row, filters it by status and then by condition, and counts what remains. Both
 * paths append the ids of the tasks they matched to a caller-owned comma-separated string passed
 * by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Helpers;

public static class TaskTimeHelper
{
    /// <summary>
    /// Single-task shortcut: wraps the task in a one-element queryable with an unbounded interval
    /// and no averaging, and discards the collected ids.
    /// </summary>
    public static long? GetResultTimeByTaskHistories(AlraNixDataContext dc, Models.Task task, int condition = 0)
    {
        List<Models.Task> tasks = new() { task };
        string taskIds = "";
        return GetResultTimeByTaskHistories(dc, tasks.AsQueryable(),
            new Interval<DateTime>(DateTime.MinValue, DateTime.MaxValue), false, ref taskIds, condition);
    }

    public static long? GetResultTimeByTaskHistories(AlraNixDataContext dc, IQueryable<Models.Task> tasks,
        Interval<DateTime> interval, bool isAverage, ref string taskIds, int condition = 0)
    {
        List<TimeSpan> timeSpans = new();
        var taskInfo = tasks.Select(t => new { t.Id, t.Service.Schedule }).ToArray();

        var statusDurations = new List<int>();

        // Condition 1 keeps spans in statuses where deadline accounting runs, 0 keeps paused
        // spans, and any other value keeps both; every branch drops rows with no previous status
        // or whose previous status is final or fixed.
        var statusDurationResult = condition switch
        {
            1 => tasks.SelectMany(t => t.TaskLifetimes
                .Where(tl => tl.OldStatusId != null && !tl.OldStatus.IsFinal && !tl.OldStatus.IsFixed &&
                             !tl.OldStatus.IsDeadlineAccountingPaused)
                .Select(sd => new
                {
                    t.Id,
                    t.Service.Schedule,
                    sd.OldStatusDate,
                    NewStatusDate = sd.Date
                })),
            0 => tasks.SelectMany(t => t.TaskLifetimes
                .Where(tl => tl.OldStatusId != null && !tl.OldStatus.IsFinal && !tl.OldStatus.IsFixed &&
                             tl.OldStatus.IsDeadlineAccountingPaused)
                .Select(sd => new
                {
                    t.Id,
                    t.Service.Schedule,
                    sd.OldStatusDate,
                    NewStatusDate = sd.Date
                })),
            _ => tasks.SelectMany(t => t.TaskLifetimes
                .Where(tl => tl.OldStatusId != null && !tl.OldStatus.IsFinal && !tl.OldStatus.IsFixed)
                .Select(sd => new
                {
                    t.Id,
                    t.Service.Schedule,
                    sd.OldStatusDate,
                    NewStatusDate = sd.Date
                }))
        };

        foreach (var item in statusDurationResult)
        {
            // A lifetime row with no start date is measured from DateTime.MinValue. The span is
            // clipped to the interval before it is measured.
            var statusDuration =
                GetStatusDuration(interval, item.Schedule,
                    new Interval<DateTime>(item.OldStatusDate ?? DateTime.MinValue, item.NewStatusDate));
            timeSpans.Add(statusDuration);
            statusDurations.Add(item.Id);
        }

        // Distinct ids are appended after a leading comma, so an empty string becomes e.g. ",3,7"
        // and a later call adds ",9".
        if (statusDurations.Any())
        {
            var stringTaskIds = string.Join(",",
                statusDurations
                    .Distinct()
                    .Select(r => r)
                    .ToArray());
            taskIds += "," + stringTaskIds;
        }

        if (timeSpans.Count == 0)
            return null;
        double totalMinutes = timeSpans.Sum(m => m.TotalMinutes);
        // A total between 0 and 1 minute is raised to 1 so a short nonzero span does not report as
        // zero; e.g. 0.4 becomes 1, 0 stays 0, and 2.6 is left for Convert.ToInt64 to round to 3.
        totalMinutes = totalMinutes > 1 ? totalMinutes : (totalMinutes > 0 ? 1 : 0);
        if (isAverage)
            return (long)(totalMinutes / tasks.Count());
        return Convert.ToInt64(totalMinutes);
    }

    private static TimeSpan GetStatusDuration(Interval<DateTime> interval, Schedule? schedule,
        Interval<DateTime> statusDuration)
    {
        // Intersects the status span with the interval; when they do not overlap, min ends up
        // after max and the negative result is turned into zero below.
        var min = statusDuration.Min > interval.Min ? statusDuration.Min : interval.Min;
        var max = statusDuration.Max < interval.Max ? statusDuration.Max : interval.Max;
        // With a schedule the duration comes from GetEstimatedTime, which may return null; without
        // one it is the plain wall-clock difference.
        var result = schedule != null
            ? schedule.GetEstimatedTime(min, max)
            : max - min;
        return result is null or { TotalMinutes: <= 0 } ? new TimeSpan(0) : result.Value;
    }

    public static long GetCountByTaskHistories(AlraNixDataContext dc, IQueryable<Models.Task> tasks,
        Interval<DateTime> interval, ref string taskIds, int condition = 0)
    {
        var currenttaskIds = string.Join(",",
            tasks
                .Select(t => t.Id)
                .ToList());

        // The ids are joined and matched in the database by splitting the string with
        // SDF_SplitString and comparing each part to the id's text; each task yields its history
        // row with the highest Id, or null if it has none.
        var taskHistories = dc.Tasks
            .Where(t => dc.SDF_SplitString(currenttaskIds, ',').Any(s => s.part == t.Id.ToString()))
            .Select(t => t.TaskHistories.OrderByDescending(th => th.Id).FirstOrDefault());

        return GetTaskHistoryCountByCondition(taskHistories!, interval, ref taskIds, condition);
    }

    private static long GetTaskHistoryCountByCondition(IQueryable<TaskHistory> taskHistories, Interval<DateTime> interval,
        ref string taskIds, int condition = 0)
    {
        // The status filter runs first and the switch narrows further; condition 6 uses only the
        // status filter and 10 only the deadline filter.
        taskHistories = FilterTaskHistoriesByStatus(taskHistories, condition);
        switch (condition)
        {
            // Keeps resolutions dated inside the interval that are not marked overdue.
            case 5: // fixed
                taskHistories = taskHistories.Where(x =>
                    x.ResolutionDateFact.HasValue && x.ResolutionDateFact.Value >= interval.Min &&
                    x.ResolutionDateFact.Value <= interval.Max &&
                    (!x.ResolutionOverdue.HasValue || !x.ResolutionOverdue.Value));
                break;
            // Keeps overdue rows regardless of the interval.
            case 7:
                taskHistories = taskHistories.Where(x => x.ResolutionOverdue.HasValue && x.ResolutionOverdue.Value);
                break;
            case 8: //группа Закрыта выполнена
                taskHistories = taskHistories.Where(x => x.Status.IsFinal);
                break;
            case 10: //группа просрочена
                taskHistories = taskHistories.Where(x =>
                    x.Deadline.HasValue && x.Deadline.Value >= interval.Min && x.Deadline.Value <= interval.Max &&
                    x.ResolutionOverdue.HasValue
                    && x.ResolutionOverdue.Value);
                break;
            default:
                break;
        }

        // Uses a ", " separator, so with no rows only ", " is appended; the query is executed here
        // for the ids and again by Count.
        taskIds += ", " + string.Join(",",
            taskHistories
                .Select(t => t.TaskId)
                .ToList());

        return taskHistories.Count();
    }

    private static IQueryable<TaskHistory> FilterTaskHistoriesByStatus(IQueryable<TaskHistory> taskHistories,
        int condition = 0)
    {
        return condition switch
        {
            5 => taskHistories.Where(th => th.Status != null && th.Status.IsFixed && th.Status.IsFinal),
            7 => taskHistories.Where(th => th.Status != null && !th.Status.IsFixed && !th.Status.IsFinal && !th.Status.IsInitial),
            6 => taskHistories.Where(th => th.Status != null && th.Status.IsFixed),
            8 => taskHistories.Where(th => th.Status != null && th.Status.IsFixed && th.Status.IsFinal),
            _ => taskHistories,
        };
    }
}
