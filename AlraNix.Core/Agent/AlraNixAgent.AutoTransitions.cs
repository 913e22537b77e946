/*
 * Moves tasks to a new status automatically, driven by workflow status-matrix rows that have an
 * auto-transition type and a positive time in minutes. For each row it selects tasks in the row's
 * from-status that are due, either by time since their last status change or by how near their
 * deadline is. It drops tasks whose service schedule does not match, then keeps only tasks whose
 * resolved workflow equals the row's workflow. Up to 200 of these per row are passed to
 * ChangeStatus with a generated comment, and a failure on one task is logged before moving on to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using Schedule = AlraNix.Domain.Models.Schedule;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Agent;

public partial class AlraNixAgent : IDisposable
{
    public async System.Threading.Tasks.Task UpdateTransactions()
    {
        // Rows with a null or non-positive Time are excluded here, so the later casts of Time to
        // int can assume a value.
        List<WorkflowStatusMatrix> transactions = await _context.WorkflowStatusMatrixes
            .Where(wsm => wsm.AutoTransitionType != null && wsm.Time != null && wsm.Time > 0).ToListAsync();

        if (transactions.Count == 0) return;

        int[] workflowIds = transactions.Select(x => x.WorkflowId).Distinct().ToArray();

        var rule = await _context.Settings.SingleOrDefaultAsync(m => m.Key == "WorkflowDefinitionRule");
        var intervalSettings =
            await _context.Settings.SingleOrDefaultAsync(m => m.Key == "ServiceLevelDefinitionRule");

        // If the setting is missing or is not an integer, TryParse leaves zero, no evaluation is
        // loaded and ChangeStatus receives null.
        int taskEvaluationId = 0;
        int.TryParse(await _context.Settings.Where(s => s.Key == "DefaultTaskEvaluationId").Select(x => x.Value)
            .FirstOrDefaultAsync(), out taskEvaluationId);
        Evaluation? objEvaluation =
            taskEvaluationId == 0 ? null : await _context.Evaluations.FirstOrDefaultAsync(x => x.Id == taskEvaluationId);

        // Shared across all rows: each UpdateWorkflowIds call receives the map built so far and
        // its result replaces it. ChangeStatus later reads a task's workflow from this map.
        Dictionary<int, int> workflows = new Dictionary<int, int>();

        foreach (var transition in transactions)
        {
            int workflowId = transition.WorkflowId;
            int? fromStatusId = transition.FromStatusId;
            Status toStatus = transition.ToStatus;
            IQueryable<Task> tasks = _context.Tasks.Where(t => t.StatusId == fromStatusId);
            DateTime now = DateTime.Now;
            // Cutoff for the Status type: with Time 90 at 12:00, tasks whose last status change
            // was at or before 10:30 qualify.
            DateTime dateTransaction = now.AddMinutes(-(int)transition.Time);

            List<IdIdDate> datesTasks_1;
            switch (transition.AutoTransitionType)
            {
                case (int)AutoTransitionType.Status:
                    datesTasks_1 = await tasks.Where(t => t.LastStatusChangedDate.HasValue &&
                                                          t.LastStatusChangedDate.Value <= dateTransaction)
                        .Select(s => new IdIdDate
                        {
                            Id = s.Id, Id_1 = s.ServiceId, Date_1 = s.LastStatusChangedDate
                        }).ToListAsync();
                    break;
                case (int)AutoTransitionType.Deadline:
                    // A BeforeDeadline task qualifies once its deadline is no more than the rule's
                    // time away from now, and tasks without a deadline never qualify.
                    DateTime deadlineTransaction = now.AddMinutes((int)transition.Time);
                    datesTasks_1 = await tasks.Where(t => t.Deadline.HasValue && t.Deadline.Value <= deadlineTransaction)
                        .Select(s => new IdIdDate
                        {
                            Id = s.Id, Id_1 = s.ServiceId, Date_1 = s.Deadline
                        }).ToListAsync();
                    break;
                // Rows of any other type are skipped without touching tasks.
                default:
                    continue;
            }

            List<int> serviceIds = datesTasks_1.Select(s => (int)s.Id_1).Distinct().ToList();
            Dictionary<int, Schedule> shedules = await _context.Services.Where(s =>
                    s.ScheduleId != null && serviceIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Schedule);
            // A task is dropped when its service has a schedule, the task has a date, and the
            // schedule resolved for that date has an Id other than Time*60 (5400 for Time 90).
            // Tasks without a scheduled service or a date stay in the list.
            List<int> inappropriate = datesTasks_1.Select(c => new
                {
                    task = c,
                    schedule = c.Id_1 == null || !shedules.ContainsKey((int)c.Id_1) || c.Date_1 == null
                        ? null
                        : shedules[(int)c.Id_1].GetSchedule((DateTime)c.Date_1)
                })
                .Where(c => c.schedule != null && c.schedule.Id != ((int)transition.Time * 60)).Select(c => c.task.Id)
                .ToList();
            datesTasks_1 = datesTasks_1.Where(t => !inappropriate.Contains(t.Id)).ToList();
            List<int> ids = datesTasks_1.Select(s => (int)s.Id).ToList();

            if (ids.Any())
            {
                var localWorkflows = await UpdateWorkflowIds(_context, ids, workflows, rule);
                workflows = localWorkflows;

                // Only tasks mapped to this row's workflow are kept, so a row does not move tasks
                // of another workflow.
                var tasksDictionaries = localWorkflows
                    .Where(w => w.Value == workflowId)
                    .ToDictionary(w => w.Key, w => w.Value);

                // At most 200 tasks move per row in one run; the rest qualify again on a later run
                // while they remain in the from-status.
                ids = tasksDictionaries.Select(s => (int)s.Key).Take(200).ToList();

                if (ids.Any())
                {
                    // Filtering through the from-status query again keeps out map entries added
                    // while handling earlier rows.
                    var changeTasks = tasks.Where(t => ids.Contains(t.Id)).ToList();

                    // The localized text falls back to the built-in string. Time 150 renders as 2
                    // hours and 30 minutes.
                    var comment = string.Format(
                        ResourceHelper.GeneralResource("Task", "AutomaticStatusChange",
                            "Заявка автоматически переведена в статус \"{0}\" по истечении {1} часов {2} минут"),
                        transition.ToStatus.Name, (int)TimeSpan.FromMinutes((int)transition.Time!).TotalHours,
                        TimeSpan.FromMinutes((int)transition.Time!).Minutes);

                    foreach (var task in changeTasks)
                    {
                        try
                        {
                            // Null when the task's service has no rule for the target status.
                            var serviceStatusRule = await _context.ServiceStatusRules.Where(s => s.ServiceId == task.ServiceId)
                                .FirstOrDefaultAsync(s => s.StatusId == toStatus.Id);

                            bool removeParticipantsOnInitialStatus =
                                SettingsHelper.GetCurrentBoolSetting(_context, "RemoveParticipantsOnInitialStatus",
                                    task.TypeId, task.TaskType);
                            bool removeExecutorsOnServiceChange =
                                SettingsHelper.GetCurrentBoolSetting(_context, "RemoveExecutorsOnServiceChange",
                                    task.TypeId, task.TaskType);
                            // First throws if the task has no workflow entry; the catch below then
                            // skips only this task.
                            ChangeStatus(task, toStatus, comment, objEvaluation, intervalSettings,
                                workflows.First(t => t.Key == task.Id).Value, serviceStatusRule,
                                removeExecutorsOnServiceChange, removeParticipantsOnInitialStatus, 0);
                            _context.Entry(task).State = EntityState.Detached;
                        }
                        catch (Exception e)
                        {
                            // Detach old task for save others tasks
                            _context.Entry(task).State = EntityState.Detached;

                            // The error is logged in both Russian and English, and the loop
                            // continues with the next task.
                            Log("Ошибка в модуле автоматической смены статуса", "Error in automatic status change module",
                                $"Заявка № {task.Id}. Ошибка при автоматической смене статуса. {e.Message}. Inner Exception: {e.InnerException}",
                                $"Task №{task.Id} Error on automatic satus change. {e.Message}\n{e.StackTrace}",
                                EventLogType.Error, _connectionString);
                        }
                    }
                }
            }
        }
    }
}
