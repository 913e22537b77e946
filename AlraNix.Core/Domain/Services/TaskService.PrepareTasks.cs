/*
 * Builds the TaskDetails rows for a task table from a task query. PrepareTasks materializes the
 * query and resolves owner and performer names, then takes one of two paths. When the table state
 * has visible custom columns, it attaches per-task custom column values read from metadata service
 * values, adds at most one extra row for a tx code object that is not among the tasks, and returns
 * early. Otherwise it attaches names, evaluations, template data, priority and statuses. The
 * custom column path also writes txCodeField, TaskTxCodes, TaskTxCodeList and ValueQueryTasks on
 * the service instance, so their values outlive the call.
 */
#region

using System.Linq.Expressions;
using AlraNix.Common.Helpers;
using AlraNix.Common.Linq;
using AlraNix.Common.Models;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Events;
using AlraNix.Domain.ExportModels;
using AlraNix.Domain.ExportModels.TaskFilter;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.SettingModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Infrastructure;
using AlraNix.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using AlraNix.Mvc.Infrastructure;
using TaskFilter = AlraNix.Domain.ExportModels.TaskFilter.TaskFilter;

#endregion

namespace AlraNix.Domain.Services;

public partial class TaskService : ITaskService, ITaskCoordinationService, ITaskListService, ITaskViewService
{
    /// <summary>
    /// taskQuery is executed several times: it is materialized here, read again for user ids and
    /// for taskList, and nested as an id subquery. It should therefore return the same rows each
    /// time. dc is cast to DataContext for MetadataServiceValues and Evaluations, so any other
    /// AlraNixDataContext makes the cast throw.
    /// </summary>
    private async Task<List<TaskDetails>> PrepareTasks(IQueryable<Models.Task> taskQuery,
        TableState tableState,
        IAlraNixIdentity identity,
        AlraNixDataContext dc, string userTimeZoneId)
    {
        var tasks = await taskQuery
            .ToListAsync();

        // With no rows the Select yields an empty list, so callers get an empty List rather than
        // null, and no further queries run.
        if (tasks.Count == 0)
            return tasks.Select(task => new TaskDetails
            {
                Task = task
            }).ToList();

        // Owner ids and non-null performer ids go into one array, duplicates included. They are
        // resolved in a single GetUsers call to the map used by the final projection.
        var usersId = taskQuery.Select(t => t.OwnerId).ToList();
        usersId.AddRange(taskQuery.Where(t => t.PerformerId.HasValue).Select(t => t.PerformerId.Value).ToList());

        var users = await helperService.GetUsers(dc, identity, usersId.ToArray());

        // A column counts only if it is both visible and custom. Its ColumnId is matched against
        // metadata service ids below.
        var customColumns =
            tableState.Columns.Where(c => c.Value is { IsVisible: true, IsCustom: true }).ToArray();
        // When any such column exists, the method returns from inside this block. The rows it
        // builds then carry only Task, TaskCustomColumns and TaskTxCodes, with no owner,
        // performer, evaluation, template, priority or status data.
        if (customColumns.Length > 0 && tasks.Count > 0)
        {
            // The Task metadata services behind the visible custom columns, loaded once without
            // tracking. They drive both the ValueQueryTasks cache and each row's columns.
            var taskMetadataServices = dc.MetadataServices
                .AsNoTracking()
                .Where(ms => ms.MetadataType == MetadataType.Task)
                .Where(ms => customColumns.Select(c => c.Value.ColumnId).ToArray().Contains(ms.Id))
                .ToList();

            var customColumnsIds = customColumns.Select(c => c.Value.ColumnId).ToList();
            // Deferred query for those services' values on the listed tasks. It captures the
            // customColumnsIds variable itself, so reassigning that variable further down changes
            // which ids it filters on when it finally runs.
            var queryTaskMetadataServiceValue = ((DataContext)dc).MetadataServiceValues
                .Where(msv => customColumnsIds.Contains(msv.MetadataServiceId))
                .Where(msv => taskQuery.Select(t => t.Id).ToArray().Contains(msv.ObjectId));

            // SingleOrDefault throws if more than one loaded service has the TxCode usage type.
            // With none, txCodeField is null, and TaskTxCodes and TaskTxCodeList keep whatever
            // they held before.
            txCodeField = taskMetadataServices.SingleOrDefault(c => c.MetadataUsageType == MetadataUsageType.TxCode);
            if (txCodeField != null)
            {
                var txCodesQuery = queryTaskMetadataServiceValue
                    .Where(msv => msv.MetadataServiceId == txCodeField.Id);
                var txCodes = txCodesQuery.ToList();
                // TaskTxCodes holds every task id that has a tx code value. TaskTxCodeList is the
                // part kept by helperService.FilterTaskLdapTxCode, and its dw members are compared
                // with task ids below.
                TaskTxCodes = txCodes.Select(c => c.ObjectId).ToList();
                TaskTxCodeList = await txCodes.FilterToListAsync(helperService.FilterTaskLdapTxCode);

                // Removing the tx code service id takes effect in queryTaskMetadataServiceValue
                // when it executes further down, so tx code values are not loaded with the other
                // column values.
                customColumnsIds = customColumnsIds.Where(ccId => ccId != txCodeField.Id).ToList();
            }

            // Services whose task type matches none of the loaded tasks are skipped, and only
            // ListOfValues services cache anything.
            taskMetadataServices.ForEach(tpc =>
            {
                if (!tasks.Select(o => o.TaskTypeId).Contains(tpc.TaskTypeId)) return;

                var serviceQuery = ((DataContext)dc)
                    .MetadataServiceValues
                    .Where(msv => msv.MetadataServiceId == tpc.Id)
                    .Where(msv => taskQuery.Select(t => t.Id).ToArray().Contains(msv.ObjectId));

                switch (tpc.FieldType)
                {
                    case FieldType.ListOfValues:
                    {
                        // The entry for this service id is replaced on every call. dw takes the
                        // task id and dx the stored value, and int.Parse throws if that value is
                        // not an integer.
                        ValueQueryTasks[tpc.Id] = serviceQuery.Select(i => new dy<int, int>
                        {
                            dw = i.ObjectId,
                            dx = int.Parse(i.FieldValue)
                        }).ToList();
                    }
                        break;
                }
            });

            var notLdapTasks1 = new List<TaskDetails>();
            var notLdapTasks = new List<Models.Task>();
            // Each filtered tx code entry whose dw is not a loaded task id becomes a placeholder
            // with a null Task and the id as text. For example, dw 42 with no task 42 gives
            // TaskTxCodes "42".
            if (TaskTxCodeList != null)
                foreach (var taskId in TaskTxCodeList.Where(c =>
                             !tasks.Exists(e => e.Id == c.dw)))
                {
                    notLdapTasks1.Add(new TaskDetails { Task = null, TaskTxCodes = taskId.dw.ToString() });
                    notLdapTasks.Add(new Models.Task());
                }

            // The remaining column values are loaded in one query and then searched in memory for
            // each task and service.
            var queryMetadataServices = queryTaskMetadataServiceValue.ToList();

            var taskList = new List<TaskDetails>();
            // taskQuery runs again here, so row order follows this second execution.
            taskQuery
                .ToList()
                .ForEach(task =>
                {
                    // The placeholder text is compared with the task id as text. The result is
                    // null when no placeholder has this id, and the TxCode case relies on that.
                    var notLdapTask = notLdapTasks1.Find(o => o.TaskTxCodes == task.Id.ToString());
                    taskList.Add(new TaskDetails
                    {
                        Task = task,
                        TaskCustomColumns = taskMetadataServices.Where(tpc => tpc.TaskTypeId == task.TaskTypeId)
                            .Select(tpc =>
                            {
                                // The first stored value for this task and service, or null when
                                // none exists; each case below handles null.
                                var metadataServiceValue = queryMetadataServices
                                    .Where(msv => msv.ObjectId == task.Id)
                                    .FirstOrDefault(msv => msv.MetadataServiceId == tpc.Id);
                                switch (tpc.FieldType)
                                {
                                    // A missing value gives TimeSpan.Zero. A stored "01:30:00"
                                    // parses to one hour thirty minutes, and text that cannot be
                                    // parsed throws.
                                    case FieldType.Duration:
                                        return new TaskCustomColumn
                                        {
                                            MetadataServiceId = tpc.Id,
                                            FieldValue = metadataServiceValue?.FieldValue,
                                            DurationValue = new TaskCustomColumn.Duration(
                                                metadataServiceValue == null
                                                    ? TimeSpan.Zero
                                                    : TimeSpan.Parse(metadataServiceValue.FieldValue))
                                        };
                                    case FieldType.ListOfValues:
                                    {
                                        if (metadataServiceValue == null)
                                            return new TaskCustomColumn
                                            {
                                                MetadataServiceId = tpc.Id
                                            };

                                        // Each list-of-values cell issues its own lookup, matching
                                        // the value list id as text against the stored value. With
                                        // no match the name is empty but the key is kept.
                                        var sqlValue = dc.ValueLists.AsNoTracking()
                                            .FirstOrDefault(v => v.Id.ToString() == metadataServiceValue.FieldValue);

                                        return new TaskCustomColumn
                                        {
                                            MetadataServiceId = tpc.Id,
                                            FieldValue = metadataServiceValue.FieldValue,
                                            ListOfValues = new TaskCustomColumn.ValueList
                                            {
                                                ValueListKey = metadataServiceValue.FieldValue,
                                                ValueListName = sqlValue?.ValueListName ?? ""
                                            }
                                        };
                                    }
                                    default:
                                        return new TaskCustomColumn
                                        {
                                            MetadataServiceId = tpc.Id,
                                            FieldValue = metadataServiceValue?.FieldValue
                                        };

                                    case FieldType.TxCode:
                                        // Without a placeholder for this task, the stored value is
                                        // shown. A placeholder whose text equals the task id
                                        // blanks the cell instead.
                                        if (notLdapTask?.TaskTxCodes != task.Id.ToString())
                                            return new TaskCustomColumn
                                            {
                                                MetadataServiceId = tpc.Id,
                                                FieldValue = metadataServiceValue?.FieldValue
                                            };

                                        return new TaskCustomColumn
                                        {
                                            MetadataServiceId = tpc.Id,
                                            FieldValue = ""
                                        };
                                }
                            }).ToArray()
                    });
                });

            // Only the first placeholder whose id text is not "0" is appended, and it carries the
            // placeholder's null Task.
            if (txCodeField != null && TaskTxCodeList.Count > 0)
            {
                var notLdapTask = notLdapTasks1.Find(o => o.TaskTxCodes != "0");
                if (notLdapTask != null)
                taskList.Add(new TaskDetails
                {
                    Task = notLdapTask.Task,
                    TaskTxCodes = notLdapTask.TaskTxCodes,
                    TaskCustomColumns = taskMetadataServices.Select(tpc =>
                    {
                        // The value is matched on object id alone, converting the placeholder text
                        // back with helperService.ToInt. Every column therefore takes the first
                        // value stored for that object.
                        var metadataServiceValue = queryMetadataServices.FirstOrDefault(msv =>
                            msv.ObjectId == helperService.ToInt(notLdapTask.TaskTxCodes));
                        switch (tpc.FieldType)
                        {
                            case FieldType.Duration:
                                return new TaskCustomColumn
                                {
                                    MetadataServiceId = tpc.Id,
                                    FieldValue = metadataServiceValue?.FieldValue,
                                    DurationValue = new TaskCustomColumn.Duration(
                                        metadataServiceValue == null
                                            ? TimeSpan.Zero
                                            : TimeSpan.Parse(metadataServiceValue.FieldValue))
                                };
                            case FieldType.ListOfValues:
                            {
                                if (metadataServiceValue == null)
                                    return new TaskCustomColumn
                                    {
                                        MetadataServiceId = tpc.Id
                                    };

                                var sqlValue = dc.ValueLists.AsNoTracking()
                                    .FirstOrDefault(v => v.Id.ToString() == metadataServiceValue.FieldValue);

                                return new TaskCustomColumn
                                {
                                    MetadataServiceId = tpc.Id,
                                    FieldValue = metadataServiceValue.FieldValue,
                                    ListOfValues = new TaskCustomColumn.ValueList
                                    {
                                        ValueListKey = metadataServiceValue.FieldValue,
                                        ValueListName = sqlValue?.ValueListName ?? ""
                                    }
                                };
                            }

                            // The tx code cell is always blank in this row.
                            case FieldType.TxCode:
                                return new TaskCustomColumn
                                {
                                    MetadataServiceId = tpc.Id,
                                    FieldValue = ""
                                };

                            default:
                                return new TaskCustomColumn
                                {
                                    MetadataServiceId = tpc.Id,
                                    FieldValue = metadataServiceValue?.FieldValue
                                };
                        }
                    }).ToArray()
                });
            }

            return taskList;
        }

        // Task evaluations for the listed tasks are loaded once; each row takes the first one for
        // its id, or null.
        var evaluations = await
            ((DataContext)dc)
            .Evaluations
            .AsNoTracking()
            .Where(e => taskQuery.Select(t => t.Id).ToArray().Contains(e.ObjectId))
            .Where(e => e.ObjectType == EvaluationObjectType.Task)
            .ToListAsync();

        // These lookups are fetched once for the whole list. Template metadata services, priority
        // and statuses are then shared by every row rather than picked per task.
        var tt = GetMetadataTaskTypeNotShowMainFields(tasks, dc);
        var templateTasks = await GetTemplateServices(tasks, identity, dc);
        var templateMetadataServices = GetTemplateMetadataServices(tasks, dc);
        var priority = await GetPriority(tasks, dc);
        var status = await GetStatuses(tasks, dc);
        // Names missing from the user map become empty strings. A task with no performer looks up
        // key 0, which gives "" unless the map holds that key.
        return tasks.Select(task => new TaskDetails
        {
            Task = task,
            TaskOwner = users.TryGetValue(task.OwnerId, out var value) ? value : "",
            TaskPerformer = users.TryGetValue(task.PerformerId ?? 0, out var value2) ? value2 : "",
            Evaluation = evaluations.FirstOrDefault(e => e.ObjectId == task.Id),
            TaskTypeNotShowMainFields = tt.FirstOrDefault(ttn => ttn.TaskTypeId == task.TaskTypeId),
            TemplateTask = templateTasks.FirstOrDefault(t => t.Id == task.TemplateId),
            TemplateTaskMetadataServices = templateMetadataServices,
            Priority = priority,
            Statuses = status
        }).ToList();
    }
}
