/*
 * Computes, for one task, the total or average minutes spent in earlier statuses, using the task
 * service's schedule. A query selects status-change records by condition code, and
 * GetStatusDuration turns each record into a duration. The minutes are then summed and, if asked,
 * divided by the record count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services;

public partial class TaskReportService : BaseReportService<Models.Task, TaskReportParam>
{
    #region reports

    public static async Task<long?> GetTaskAverageStatusDuration(AlraNixDataContext dc, int taskId, int condition, bool isAverage = false)
    {
        var range = new Interval<DateTime>(DateTime.MinValue, DateTime.MaxValue);

        var durations = new List<TimeSpan>();

        var query = dc.Tasks
            .Where(t => t.Id == taskId);

        // Condition 0 keeps every non-final, non-fixed old status. Condition 1 also drops statuses
        // that pause deadline accounting, and any other value keeps only those pausing statuses.
        var bases = condition switch
        {
            0 => query.SelectMany(t => t.TaskLifetimes.Where(tl => tl.OldStatusId != null && !tl.OldStatus.IsFinal && !tl.OldStatus.IsFixed)
                .Select(sd => new
                {
                    t.Id,
                    t.Service.Schedule,
                    sd.OldStatusDate,
                    NewStatusDate = sd.Date
                })),
            1 => query.SelectMany(t => t.TaskLifetimes.Where(tl => tl.OldStatusId != null && !tl.OldStatus.IsFinal && !tl.OldStatus.IsFixed && !tl.OldStatus.IsDeadlineAccountingPaused)
                .Select(sd => new
                {
                    t.Id,
                    t.Service.Schedule,
                    sd.OldStatusDate,
                    NewStatusDate = sd.Date
                })),
            _ => query.SelectMany(t => t.TaskLifetimes.Where(tl => tl.OldStatusId != null && !tl.OldStatus.IsFinal && !tl.OldStatus.IsFixed && tl.OldStatus.IsDeadlineAccountingPaused)
                .Select(sd => new
                {
                    t.Id,
                    t.Service.Schedule,
                    sd.OldStatusDate,
                    NewStatusDate = sd.Date
                }))
        };

        var statuses = await bases.ToListAsync();

        foreach (var s in statuses)
        {
            // A missing OldStatusDate becomes DateTime.MinValue, so that interval starts at the
            // earliest possible date.
            var duration = GetStatusDuration(range, s.Schedule, new Interval<DateTime>(s.OldStatusDate.GetValueOrDefault(), s.NewStatusDate));
                
            durations.Add(duration);
        }

        // Null, not zero, signals that no matching status records were found.
        if (durations.Count == 0)
            return null;

        var minutes = durations.Sum(m => m.TotalMinutes);
            
        minutes = minutes > 1 ? minutes : minutes > 0 ? 1 : 0; // минимальное значение для продолжительности в минутах(1)
            
        // Convert.ToInt64 rounds the total to the nearest whole number, halves to even, while the
        // average cast truncates: 90 minutes over 4 records gives 22.5, returned as 22.
        return !isAverage ? Convert.ToInt64(minutes) : (long)(minutes / durations.Count) ;
    }

    #endregion
}
