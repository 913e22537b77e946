/*
 * Marks tasks whose resolution deadline or reaction date has passed as overdue, saves each one,
 * and sends the matching notification. Two passes run in order over the same base query,
 * resolution first and then reaction, with the change tracker cleared between them. A failure on
 * one task is logged and the loop moves on to the next.
 */
using System;
using System.Linq;
using AlraNix.Domain;
using AlraNix.Domain.Notifications;
using Microsoft.EntityFrameworkCore;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Agent
{
    public partial class AlraNixAgent : IDisposable
    {
        private async Task LockRequestCheck()
        {
            // Base query, not yet run and reused by both passes: tasks in a status that is neither
            // final nor fixed, plus any task whose status pauses deadline accounting.
            var activeTasks = _context.Tasks
                .Where(t => (!t.Status.IsFinal && !t.Status.IsFixed) || t.Status.IsDeadlineAccountingPaused);
            // Intersected with the base query below, these ids drop tasks in paused statuses from
            // the resolution pass only.
            var statusIds = await _context.Status
            .Where(s => !s.IsFinal && !s.IsFixed && !s.IsDeadlineAccountingPaused)
            .Select(s => s.Id)
            .ToListAsync();
            var dt = DateTime.Now;

            // Runs lazily while the loop saves. A ResolutionOverdue of false is treated like null,
            // so only tasks not yet marked are picked.
            var tasks = activeTasks
                .Where(t => t.Deadline != null && (t.ResolutionOverdue == null || t.ResolutionOverdue == false)
                    && statusIds.Contains(t.StatusId) && t.Deadline <= dt);
            foreach (var task in tasks)
            {
                // Set on every task of this pass, before the save inside the try.
                task.DontCheckReactionResolution = true;
                try
                {
                    if (task.Deadline <= DateTime.Now)
                    {
                        task.ResolutionOverdue = true;
                        task.Comment = null;
                        task.EditorId = null;
                        task.SetWorkflowAndServiceLevelChanged(_context);
                        task.CreateByAgent = true;
                        await _context.SubmitChangesAsync();
                        NotificationSender.ProcessNotification(_context, task, "", NotificationEvent.DeadlineReached, UpdatedColumns.DeadlineChanged);
                        // Detaching after the notification keeps finished tasks out of the tracker
                        // for later saves.
                        _context.Entry(task).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    }
                }
                catch (Exception e)
                {
                    // The message carries the task id in both languages, and the loop continues
                    // with the next task.
                    AlraNixAgent.Log("Ошибка при проверке срока реакции/выполнения", "Error checking reaction/resolution",
                        $"Ошибка генерации уведомления о просроченном времени выполнении по заявке №{task.Id}: {e.Message}", $"Error generating notification about resolution overdue for ticket №{task.Id}: {e.Message}",
                        EventLogType.ErrorExceptionThrown, _connectionString);

                }
            }
            // Drops whatever is still tracked, such as a task whose save failed, before the
            // reaction pass.
            _context.ChangeTracker.Clear();
            dt = DateTime.Now;
            // Unlike the resolution pass, this keeps paused-status tasks and requires
            // ReactionOverdue to be null. The lifetime count keeps tasks with at most one status
            // entry dated no earlier than a minute before creation. Entries at 10:00 and 10:30 for
            // a task created at 10:00 give 2, so it is skipped.
            var reactionTasks = await activeTasks
               .Where(t => t.ReactionDate != null && t.ReactionOverdue == null && t.ReactionDate <= dt
                   && t.TaskLifetimes.Count(tl => tl.StatusId != null && tl.Date.AddMinutes(1) >= t.Created) <= 1)
               .ToListAsync();

            foreach (var task in reactionTasks)
            {
                try
                {
                    if (task.ReactionDate <= DateTime.Now)
                    {
                        task.ReactionOverdue = true;
                        task.Comment = null;
                        task.EditorId = null;
                        task.SetWorkflowAndServiceLevelChanged(_context);
                        task.CreateByAgent = true;
                        await _context.SubmitChangesAsync();
                        NotificationSender.ProcessNotification(_context, task, "", NotificationEvent.ReactionReached, UpdatedColumns.ReactionChanged);
                        _context.Entry(task).State = Microsoft.EntityFrameworkCore.EntityState.Detached;

                    }
                }
                catch (Exception e)
                {
                    AlraNixAgent.Log("Ошибка при проверке срока реакции/выполнения", "Error checking reaction/resolution",
                        $"Ошибка генерации уведомления о просроченном времени реакции по заявке №{task.Id}: {e.Message}", $"Error generating notification about reaction overdue for ticket №{task.Id}: {e.Message}",
                        EventLogType.ErrorExceptionThrown, _connectionString);

                }
            }
        }
    }
}
