/*
 * Snapshot of one status transition taken from a TaskHistory row, with the service schedule
 * attached.
 */
using System;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels;

public class StatusChangeViewModel
{
    public int TaskId { get; set; }

    public Schedule Schedule { get; set; }

    public Status OldStatus { get; set; }

    public DateTime OldStatusDate { get; set; }

    public Status NewStatus { get; set; }

    public DateTime NewStatusDate { get; set; }

    public bool Included { get; set; }

    public StatusChangeViewModel(TaskHistory taskHistory)
    {
        TaskId = taskHistory.TaskId;
        // Walks Task.Service.Schedule, so the history's task and service must be loaded and
        // non-null.
        Schedule = taskHistory.Task.Service.Schedule;
        OldStatus = taskHistory.OldStatus;
        // A missing old date becomes default(DateTime), which is DateTime.MinValue.
        OldStatusDate = taskHistory.OldStatusDate.GetValueOrDefault();
        NewStatus = taskHistory.Status;
        NewStatusDate = taskHistory.Changed;
        Included = false;
    }
}
