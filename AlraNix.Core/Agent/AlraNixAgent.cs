/*
 * Applies automatic status changes to tasks and fills in missing service-level and deadline data.
 * AutomaticStatusChange reads five settings in one query and refreshes workflow assignments
 * through UpdateWorkflowIds, which calls a stored procedure and then reads the stored WorkflowId
 * values. For each selected task it runs the status's AutomaticStatuses trigger, asks for the next
 * status and passes it to ChangeStatus. ChangeStatus updates the closing date, executors,
 * observers, coordination chain, deadlines and lifetime history, then saves and retries on
 * concurrency conflicts. All of this goes through the shared _context, and InitAsync sets the
 * thread culture from the DefaultLanguage setting.
 */
using AutoMapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using FirebaseAdmin.Auth;
using AlraNix.Common.Domain;
using AlraNix.Common.Enums;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;
using Novell.Directory.Ldap;
using NPOI.HSSF.Util;
using NPOI.XSSF.UserModel;
using PushSharp.Apple;
using Microsoft.Graph;
using AlraNix.Agent.Services;
using Task = System.Threading.Tasks.Task;
using Status = AlraNix.Domain.Models.Status;

namespace AlraNix.Agent
{
    public partial class AlraNixAgent : IDisposable
    {
        #region Константы

        private const string MailBeeLicenseKey = "YOUR-MAILBEE-LICENSE-KEY";

        #endregion Константы

        /// <summary>
        /// Receives the logger passed to the constructor.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Main data context used by every method shown here; AutomaticStatusChange saves and
        /// detaches it once per task.
        /// </summary>
        private readonly AlraNixDataContext _context;

        /// <summary>
        /// Second context built from the same connection string and retry flag, kept apart from
        /// _context so its tracked entities do not mix with those of _context.
        /// </summary>
        private readonly AlraNixDataContext _adSyncContext;

        /// <summary>
        /// Third context on the same connection string, also separate from _context and
        /// _adSyncContext.
        /// </summary>
        private readonly AlraNixDataContext _adSyncProfileContext;

        /// <summary>
        /// Kept so that Log calls can be given the same connection string the contexts were built
        /// from.
        /// </summary>
        private readonly string _connectionString;

        private List<Guid> _guidCache;

        private List<Guid> _guidUserCache;

        private Dictionary<string, Tuple<string, string>> _usrLoginCache;

        private int _insertDeparments;
        private int _updateDeparments;
        private int _archiveDeparments;
        private int _deleteDeparments;
        private int _insertUsers;
        private int _updateUsers;
        private int _archiveUsers;
        private int _deleteUsers;
        private Company _rootDepartment;

        /// <summary>
        /// Starts one hour before construction, so any check of the form "an hour has passed since
        /// the last generation" is already satisfied on the first run.
        /// </summary>
        private DateTime _lastSubscribeGenerateTime = DateTime.Now.AddHours(-1);
        
        /// <summary>
        /// Call counter for AutomaticStatusChange. CheckLeftDaysBeforeDelete runs when the counter
        /// equals 60 and the counter then resets. Starting from 0, calls 1 to 60 only increment it,
        /// and call 61 triggers the check, so the check runs on every 61st call.
        /// </summary>
        public int SendNotificationOfClosedTaskTime = 0;
        // Паттерн проверки электронного адреса
        private readonly Regex _emailValidationRegex =
            new Regex(@"^([\w\!\#$\%\&\'\*\+\-\/\=\?\^\`{\|\}\~]+\.)*[\w\!\#$\%\&\'\*\+\-\/\=\?\^\`{\|\}\~]+@((((([a-zа-я0-9]{1}[a-zа-я0-9\-]{0,62}[a-zа-я0-9]{1})|[a-zа-я])\.)+[a-zа-я]{2,})|(\d{1,3}\.){3}\d{1,3}(\:\d{1,5})?)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Upper bound for the attempt argument of ChangeStatus. Attempts 0 to 3 are allowed, so a
        /// status change is submitted at most four times before a concurrency exception is
        /// rethrown.
        /// </summary>
        private const int AttemptsNumber = 3;
        private readonly ITaskService _taskService;
        private readonly ISettingsService _settingsService;
        private readonly ITaskAutoAssignService _taskAutoAssignService;
        private TaskFileService _taskFileService;
        /// <summary>
        /// Starts empty.
        /// </summary>
        private string _phoneregexp = "";

        /// <summary>
        /// Every context gets the same connection string and retry flag. The services are wired by
        /// hand: settings read through _context, and TaskService receives the settings and
        /// auto-assign services and null for its other two dependencies.
        /// </summary>
        public AlraNixAgent(string connectionString, ILogger logger, bool enableRetryOnFailure = false)
        {
                _context = new AlraNixDataContext(connectionString, enableRetryOnFailure);
                _logger = logger;
                _adSyncContext = new AlraNixDataContext(connectionString, enableRetryOnFailure);
                _adSyncProfileContext = new AlraNixDataContext(connectionString, enableRetryOnFailure);
                _connectionString = connectionString;
                _settingsService = new AgentSettingsService(_context);
                _taskFileService = new TaskFileService();
                _taskAutoAssignService = new TaskAutoAssignService();
                _taskService = new TaskService(_settingsService, null, _taskAutoAssignService, null);

        }

        /// <summary>
        /// Call before the other methods so that culture-dependent formatting and messages use the
        /// configured language.
        /// </summary>
        public async Task InitAsync()
        {
            await SetLanguage(_context);
        }

        /// <summary>
        /// Метод установки локализации
        /// </summary>
        /// <param name="lang">Комулятура</param>
        public static void SetLanguage(string lang)
        {
            // The name is lowercased before lookup. CreateSpecificCulture maps a neutral name such
            // as "ru" to a specific culture and throws for names it does not know. Culture and UI
            // culture are set to the same value.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(lang.ToLower());
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang.ToLower());
        }

        /// <summary>
        /// Метод установки локализации
        /// </summary>
        private static async Task SetLanguage(AlraNixDataContext context)
        {
            // Default used when the setting is missing, empty or cannot be read.
            var lang = "ru";
            try
            {
                var currentSetting = await context.Settings.FirstOrDefaultAsync(s => s.Key == "DefaultLanguage");

                // An empty or null Value counts as missing, so the fallback to "ru" applies in
                // that case too.
                lang = currentSetting != null && !string.IsNullOrEmpty(currentSetting.Value) ? currentSetting.Value : "ru";
            }
            catch
            {
                // Any exception from the query is swallowed. After a one-second pause the method
                // goes on with "ru", so a failed read never stops initialization.
                await Task.Delay(1000);
            }

            SetLanguage(lang);
        }

        /// <summary>
        /// Метод определяет статус для автоматической смены
        /// </summary>
        public async Task AutomaticStatusChange()
        {
            // Loads all five settings in one query. Each lookup below may return null if its key
            // is not stored.
            var currentSettings = (from s in _context.Settings
                                   where s.Key == SettingsKeys.AutomaticStatus || s.Key == SettingsKeys.ServiceDefault
                                         || s.Key == SettingsKeys.EvaluationDefault || s.Key == SettingsKeys.TriggerToDo
                                         || s.Key == SettingsKeys.TriggerReset
                                   select s).ToList();
            var currentSetting = currentSettings.FirstOrDefault(s => s.Key == SettingsKeys.AutomaticStatus);
            var serviceSetting = currentSettings.FirstOrDefault(s => s.Key == SettingsKeys.ServiceDefault);
            var evalSetting = currentSettings.FirstOrDefault(s => s.Key == SettingsKeys.EvaluationDefault);
            var triggerToDoSetting = currentSettings.FirstOrDefault(s => s.Key == SettingsKeys.TriggerToDo);
            var triggerResetSetting = currentSettings.FirstOrDefault(s => s.Key == SettingsKeys.TriggerReset);

            var taskIds = new List<int>();

            // UpdateWorkflowIds fills and returns the dictionary it is given. For an empty id list
            // it returns that empty dictionary at once, without running the stored procedure.
            var workflowIds = await UpdateWorkflowIds(_context, taskIds, new Dictionary<int, int>(), currentSetting).ConfigureAwait(false);

            var tasks = _context.Tasks.Where(t => taskIds.Contains(t.Id)).ToList();

            foreach (var loadedTask in tasks)
            {
                // Fetches the task again by id from the tracked context, so it reflects any state
                // left by earlier iterations before DetachAll.
                var task = _context.Tasks.First(t => t.Id == loadedTask.Id);
                var triggerToExecute = task.Status.Triggers.FirstOrDefault(t => t.Name == "AutomaticStatuses");
                // Pending changes are saved before the trigger runs, so the trigger's own changes
                // are submitted separately from them.
                if (triggerToExecute != null && _context.DetectChanges())
                {
                    await _context.SubmitChangesAsync(false);
                }
                if (triggerToExecute != null)
                {
                    // The trigger works on the context and the task. DetectChanges runs before the
                    // save so that changes made to tracked entities are picked up.
                    triggerToExecute.Execute(_context, task);
                    
                    _context.DetectChanges();

                    await _context.SubmitChangesAsync(false);
                }
                    
                // Tasks with no resolved workflow get 0, which GetNewStatus and ChangeStatus
                // receive as "no workflow".
                var workflowId = workflowIds.ContainsKey(task.Id) ? workflowIds[task.Id] : default;
                
                // The AutomaticStatus setting's value is parsed as an int and passed as the rule.
                // A value that is not numeric makes Convert.ToInt32 throw. A null result means the
                // task has no status to move to, and the task is skipped with no further changes.
                var newStatus = await GetNewStatus(_context, task, Convert.ToInt32(currentSetting.Value), workflowId, autostatus: true).ConfigureAwait(false);

                if (newStatus == null)
                {
                    continue;
                }

                Evaluation eval = null;

                if (newStatus.Status.IsFinal)
                {
                    // A default evaluation is looked up only for final statuses. ChangeStatus
                    // applies it only if the task has no evaluation yet.
                    eval = _context.Evaluations.FirstOrDefault(x => x.Id == Convert.ToInt32(evalSetting.Value));
                }
                // Смена сервиса при переходе в статус
                Service service = null;
                // Если в статусе не разрешена переадресация, сервис, при переходе в данный статус, не меняется
                var serviceStatusRule = _context.ServiceStatusRules.FirstOrDefault(s => s.Service.Id == task.Service1.Id && s.Status.Id == newStatus.Status.Id);

                // Если в статусе разрешена переадресация, меняем сервис при автоматической переадресации
                if (serviceStatusRule != null)
                {
                    // Both removal flags are read per task type, so tasks of different types may
                    // keep or drop executors and participants differently on an initial status.
                    bool removeExecutorsOnInitialStatus = SettingsHelper.GetCurrentBoolSetting(_context, SettingsKeys.RemoveExecutorsOnInitialStatus, task.TypeId, task.TaskType);

                    bool removeParticipantsOnInitialStatus = SettingsHelper.GetCurrentBoolSetting(_context, SettingsKeys.RemoveParticipantsOnInitialStatus, task.TypeId, task.TaskType);

                    service = serviceStatusRule.Service;
                    // меняем сервис только в том случае если текущий сервис и сервис, на который будет меняться сервис — не равны
                    if (service.Id != task.ServiceId)
                    {
                        task.ServiceId = service.Id;
                        task.Service1 = service;
                    }

                    ChangeStatus(task, newStatus.Status, "AutomaticStatuses", eval, currentSetting, workflowIds.ContainsKey(task.Id) ? workflowIds[task.Id] : default, serviceStatusRule, removeExecutorsOnInitialStatus, removeParticipantsOnInitialStatus);
                }
                else
                {
                    // Without a matching rule, an empty ServiceStatusRule is passed rather than
                    // null. Its presence still lets ChangeStatus run the executor and observer
                    // auto-assignment, using the rule's default delete flags and with both removal
                    // flags false.
                    ChangeStatus(task, newStatus.Status, "AutomaticStatuses", eval, currentSetting, workflowIds.ContainsKey(task.Id) ? workflowIds[task.Id] : default, new ServiceStatusRule(), false, false);
                }
                
                // Reset mode comes from the TriggerReset setting. 1 recalculates the time-to-do
                // properties, 2 clears the comment, status id and both dates, and any other value
                // leaves them unchanged.
                switch (triggerResetSetting.GetPlainValue<int>(0))
                {
                    case 1:
                        task.SetTimeToDoStatusProperties();
                        break;
                    case 2:
                        task.CommentBeforeTimeToDoFillStatus = null;
                        task.TimeToDoStatusId = null;
                        task.TimeToDoStatusEstimatedStartDate = null;
                        task.TimeToDoStatusRealStartDate = null;
                        break;
                    default:
                        break;
                }

                // A non-numeric TriggerToDo value leaves TimeToDoStatusId as it is.
                if (int.TryParse(triggerToDoSetting.Value, out var timeToDoStatusId))
                {
                    task.TimeToDoStatusId = timeToDoStatusId;
                }
                // The estimated start is the setting's ChangeDate plus its Offset, passed through
                // a string and parsed back. A null ChangeDate falls back to DateTime.MinValue
                // before the offset is added.
                if (DateTime.TryParse(triggerToDoSetting.ChangeDate.GetValueOrDefault().Add(triggerToDoSetting.Offset).ToString(CultureInfo.InvariantCulture), out var timeToDoStatusEstimatedStartDate))
                {
                    task.TimeToDoStatusEstimatedStartDate = timeToDoStatusEstimatedStartDate;
                }
                // The real start is the setting's ChangeDate passed through the same string round
                // trip, without the offset.
                if (DateTime.TryParse(triggerToDoSetting.ChangeDate.GetValueOrDefault().ToString(CultureInfo.InvariantCulture), out var timeToDoStatusRealStartDate))
                {
                    task.TimeToDoStatusRealStartDate = timeToDoStatusRealStartDate;
                }
                if (!string.IsNullOrEmpty(triggerToDoSetting.Description))
                {
                    task.CommentBeforeTimeToDoFillStatus = triggerToDoSetting.Description;
                }

                // Clearing the editor and marking CreateByAgent records the change as made by the
                // agent, not by a user.
                task.Editor = null;
                task.EditorId = null;
                task.CreateByAgent = true;

                await _context.SubmitChangesAsync(false, CancellationToken.None).ConfigureAwait(false);

                // Detaching after each save means the next task is loaded fresh, and stale
                // entities do not build up in the shared context.
                _context.DetachAll();
            }

            #region Проставление ServiceLevelId, ReactionDuration и ResolutionDuration

            // Second pass: tasks in non-final, non-external statuses that lack a service level,
            // reaction duration, resolution duration or deadline.
            taskIds = (from t in _context.Tasks
                       join st in _context.Statuses on t.StatusId equals st.Id
                       where !st.IsFinal
                             && (t.ServiceLevelId == null || t.ReactionDuration == null || t.ResolutionDuration == null || t.Deadline == null)
                             && !st.IsExternal
                       select t.Id).ToList();

            // Workflow ids are refreshed for this new id set. The result is not used later in this
            // pass.
            workflowIds = await UpdateWorkflowIds(_context, taskIds, new Dictionary<int, int>(), currentSetting).ConfigureAwait(false);

            tasks = _context.Tasks.Where(t => taskIds.Contains(t.Id)).ToList();

            foreach (var task in tasks)
            {
                if (task.ServiceLevel == null)
                {
                    // The level is chosen using the ServiceDefault setting. Navigation and id are
                    // both set, so the deadline calculation below sees the level right away.
                    var servicelevel = task.GetServiceLevel(_context, serviceSetting);
                    if (servicelevel != null)
                    {
                        task.ServiceLevelId = servicelevel.Id;
                        task.ServiceLevel = _context.ServiceLevels.Find(servicelevel.Id);
                    }
                    else
                    {
                        // A task with no level is logged as a warning and stays in the loop. The
                        // deadline calculation below then receives a null ServiceLevel.
                        Log("Не удалось поставить уровень обслуживания", 
                            "Cant set level", 
                            string.Empty, 
                            string.Empty,
                            EventLogType.Warning, 
                            _connectionString);
                    }
                }

                // Durations are recalculated only when at least one of them is missing, so values
                // that are already set are not overwritten.
                if (!task.ReactionDuration.HasValue || !task.ResolutionDuration.HasValue)
                {
                    _taskService.SetDeadlineAndReactionDuration(_context, task, task.ServiceLevel);
                }
            }

            #endregion

            // One save covers every task in the second pass.
            await _context.SubmitChangesAsync().ConfigureAwait(false);

            if (SendNotificationOfClosedTaskTime == 60)
            {
                SendNotificationOfClosedTaskTime = 0;
                await CheckLeftDaysBeforeDelete();
            }
            else
            {
                SendNotificationOfClosedTaskTime++;
            }
        }

        /// <summary>
        /// Проверка и обновление WorkflowId
        /// </summary>
        /// <param name="dc">Контекст</param>
        /// <param name="taskIds">Идентификаторы заявок</param>
        /// <param name="workflowIds">Значения WorkflowId заявок</param>
        /// <param name="currentSetting">Настройка AutomaticStatus</param>
        /// <returns>Обновленные значения ‎WorkflowId</returns>
        private static async Task<Dictionary<int, int>> UpdateWorkflowIds(AlraNixDataContext dc, List<int> taskIds, Dictionary<int, int> workflowIds, AlraNix.Domain.Models.Settings currentSetting)
        {
            // Nothing to resolve: the caller's dictionary is returned unchanged and the database
            // is not touched.
            if (!taskIds.Any())
            {
                return workflowIds;
            }

            using (var command = dc.CreateCommand())
            {
                command.CommandText = "uf_GetTaskWorkflow";
                command.CommandType = CommandType.StoredProcedure;
                // Task ids are sent as one comma-separated string; for example, ids 5 and 8 become
                // "5,8".
                command.Parameters.Add(new Npgsql.NpgsqlParameter("tasks", string.Join(",", taskIds)));
                // A missing setting or a non-numeric value sends rule 0.
                command.Parameters.Add(new Npgsql.NpgsqlParameter("rule", int.TryParse(currentSetting?.Value, out var rule) ? rule : 0));

                // The connection is opened and closed explicitly around the procedure call. The
                // affected-row count it returns is not used.
                dc.TryOpenConnection();
                var result = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                dc.TryCloseConnection();
                
                // Each requested id gets an entry of 0 first, so the caller finds every id even
                // when no workflow is found later.
                foreach (var task in taskIds)
                {
                    if (!workflowIds.ContainsKey(task))
                    {
                        workflowIds.Add(task, default);
                    }
                }
            }

            foreach (var id in taskIds)
            {
                // The workflow is read back from the task's list item after the procedure has run.
                var workflowId = dc.TaskListItems.FirstOrDefault(tli => tli.TaskId == id).WorkflowId;

                // Может такое быть? Может, но только в том случае, когда нет ни одного подходящего workflow или вообще нет ни одного workflow. Если потом будет добавлен подходящий workflow, то и WorkflowID будет вычислен в автоматическом режиме.
                if (workflowId == default(int)) 
                {
                    continue;
                }

                // A found workflow replaces the seeded 0 or a value the caller passed in.
                if (!workflowIds.ContainsKey(id))
                {
                    workflowIds.Add(id, workflowId);
                }
                else
                {
                    workflowIds[id] = workflowId;
                }
            }

            // This is the same dictionary instance the caller passed in, now filled.
            return workflowIds;
        }

        /// <summary>
        /// Moves a task to toStatus and saves it. This updates the closing date, assignees,
        /// coordination chain, deadlines, lifetime history and notifications. attempt counts
        /// retries after concurrency conflicts; callers start at 0.
        /// </summary>
        private void ChangeStatus(Domain.Models.Task task, Status toStatus, string comment, Evaluation defaultEval, Domain.Models.Settings current, int workflowId, ServiceStatusRule serviceStatusRule, bool removeExecutorsOnInitialStatus, bool removeParticipantsOnInitialStatus, int attempt = 0)
        {
            // The closing date is set only on a real transition into a final status, so
            // re-applying the same final status keeps the original date.
            if (toStatus.IsFinal && task.StatusId != toStatus.Id) // Если новый статус - завершающий и текущий не завершающий, то устанавливаем TaskClosedDate
            {
                task.Closed = DateTime.Now;
            }

            // StatusId 0 stands for a task with no status yet, whose Status must not be read.
            // Leaving a final status for a non-final one reopens the task.
            if (task.StatusId != 0 && !toStatus.IsFinal && task.Status.IsFinal)
            //Если текущий статус завершающий и новый нет, то TaskClosedDate обнуляем
            {
                task.Closed = null;
            }

            //предыдущий статус
            var status = task.Status;

            task.Status = toStatus;
            task.StatusId = toStatus.Id;
            task.SetWorkflowId(workflowId);

            // The previous timestamp is kept. After a concurrency conflict it is compared with the
            // reloaded value to decide whether a retry is safe.
            var lastStatusChangedDate = task.LastStatusChangedDate;

            task.LastStatusChangedDate = DateTime.Now; 

            // A local copy of the flags is passed by ref to the auto-assign calls. The result is
            // written back to ChangesObserver only after coordinators are handled.
            var notificationEvent = task.ChangesObserver.NotificationEvent;

            notificationEvent |= NotificationEvent.StatusChanged; // Заявка сменила статус исполнителем

            if (defaultEval != null && task.EvaluationId == null && toStatus.IsFinal)
            {
                task.EvaluationId = defaultEval.Id;
            }
            // запускаем автоматическое назначение исполнителей, если статусы не внешние. Внешние статусы настраиваются отдельно
            if (toStatus.IsExternal == false && serviceStatusRule != null)
            {
                _taskAutoAssignService.UpdateExecutorsOnChangeStatus(_context, task.TaskExecutors, toStatus, task.ServiceId,
                    serviceStatusRule.DeleteExecutors, removeExecutorsOnInitialStatus, ref notificationEvent);
                _taskAutoAssignService.UpdateObserversOnChangeStatus(_context, task.TaskParticipants, toStatus,
                    task.ServiceId, serviceStatusRule.DeleteObservers, removeParticipantsOnInitialStatus, ref notificationEvent, task.Creator.Company.Id);
                _taskAutoAssignService.UpdateExecutorGroupOnChangeStatus(_context, task, toStatus, task.ServiceId,
                    serviceStatusRule.DeleteExecutors, removeExecutorsOnInitialStatus, ref notificationEvent);
                // Executor and participant caches are rebuilt only when the auto-assign calls
                // reported a change.
                if ((notificationEvent & NotificationEvent.ExecutorsChanged)== NotificationEvent.ExecutorsChanged)
                {
                    TaskCacheHelper.CacheExecutors(task, _context);
                }
                if ((notificationEvent & NotificationEvent.ParticipantsChanged) == NotificationEvent.ParticipantsChanged)
                {
                    TaskCacheHelper.CacheParticipants(task, _context);
                }
            }
            //если новый статус согласующий, то добавляем информацию о согласующих
            if (toStatus.IsConcurrence)
            {
                // Each matrix becomes one coordination stage, whose coordinators are the users
                // allowed for that matrix's source status in this workflow.
                var matrixes = _taskService.GetWorkflowStatusMatrixesForCoordination(_context, toStatus.Id, workflowId);

                if (matrixes != null)
                {
                    var statuslist = matrixes.Select(m => new StatusCoordinator
                    {
                        StatusId = m.FromStatus.Id,
                        CoordinatorIds =
                            _taskService.GetPossibleCoordinators(_context, task, null, m.FromStatus.Id, workflowId).Select(c => c.Id)
                                .ToArray()
                    }).ToArray();

                    CoordinationList nextlist = null;
                    // The chain is built from the last stage to the first, so each new list points
                    // to the one built before it. For stages A, B and C, C gets no next list, B
                    // points to C and A points to B. nextlist ends as A, the head that becomes
                    // active.
                    foreach (var statusCoordinator in statuslist.Reverse())
                    {
                        var prevlist = nextlist;
                        nextlist = new CoordinationList
                        {
                            Created = DateTime.Now,
                            NextCoordinationList = prevlist,
                            TaskId = task.Id
                        };
                        // The list being filled is captured in clist so that each Coordinator
                        // refers to that list and not to whatever nextlist later points to.
                        var clist = nextlist;
                        // Users are loaded with ToArray before the Coordinator objects are built,
                        // so the projection runs in memory rather than in the query.
                        nextlist.Coordinators.AddRange(_context.Users.Where(u => statusCoordinator.CoordinatorIds.Contains(u.Id)).ToArray().Select(u =>
                            new Coordinator
                            {
                                CoordinationList = clist,
                                User = u,
                                UserId = u.Id,
                                TaskId = task.Id
                            }));
                    }
                    task.ActiveCoordinationList = nextlist;
                    task.ActiveCoordinationListId = nextlist.Id;
                    TaskCacheHelper.CacheCoordinators(task);
                    
                    notificationEvent |= NotificationEvent.CoordinatorsChanged;
                    task.ChangesObserver.NotificationEvent |= NotificationEvent.CoordinatorsChanged;
                }
            }

            // Writes back every flag gathered above, including the coordinator flag that was also
            // set directly on the observer.
            task.ChangesObserver.NotificationEvent = notificationEvent;

            // Расчет УО/РО ресолюцию после смены статуса
            ServiceLevel currentServiceLevel = task.GetServiceLevel(_context, current);
            //Делаем проверку: если перед изменением статуса, текущий статус был null, то даты не менялись - значит мы только создали заявку,
            //а в конструкторе уже расчитали сроки реакции и ресолюции. Их заново расчитывать не нужно. Скорее всего, срок ответа например был заполнен дабы не было просрочки 
            if (task.CurrentStatus == null || task.CurrentStatus.Id != toStatus.Id)
            {
                task.CheckReactionResolutionOverdue();
                var resetReaction = SettingsHelper.GetCurrentBoolSetting(_context, SettingsKeys.ResetReactionResolutionOnInitialStatus, task.TypeId, task.TaskType);
                int resetOnServiceChange = SettingsHelper.GetCurrentIntSetting(_context, SettingsKeys.ResetReactionResolutionOnServiceChange, task.TypeId, task.TaskType);
                _taskService.SetDeadlineAndReactionDuration(_context, task, currentServiceLevel, true, false, false, false, false, resetReaction, resetOnServiceChange, status);
            }
            
            // When no service level is found, 0 is stored.
            task.SetServiceLevelId(currentServiceLevel?.Id ?? 0);

            task.Editor = null;
            task.EditorId = null;
            task.Comment = comment;
           
            // clf and ne are passed by ref to AddLifetime, which may add flags. ne starts with
            // StatusChanged plus every flag gathered so far.
            var clf = ChangesForLifetime.None;
            var ne = NotificationEvent.StatusChanged;
            ne |= notificationEvent;

            task.CreateByAgent = true;

            _taskService.AddLifetime(_context, task, status, null, comment, false, ref clf, ref ne, oldFiles: task.Files);

            // When membership or the creator changed, the earlier values are read from the
            // database, which still holds the pre-save state, and stored on the last lifetime
            // entry.
            if (clf.HasFlag(ChangesForLifetime.CreatorChanged) || ne.HasFlag(NotificationEvent.ExecutorsChanged) ||
                ne.HasFlag(NotificationEvent.ParticipantsChanged) || ne.HasFlag(NotificationEvent.CoordinatorsChanged) ||
                ne.HasFlag(NotificationEvent.ExecutorGroupChanged))
            {
                var oldvalues = _context.Tasks.Where(s => s.Id == task.Id).Select(s =>
                    new
                    {
                        OldCreatorId = s.CreatorId,
                        OldExecutors = _context.uf_GetTaskExecutors(s.Id),
                        OldObservers = _context.uf_GetTaskObservers(s.Id),
                        OldExecutorGroupMembers = _context.uf_GetTaskExecutorGroupMembers(s.Id),
                        OldExecutorGroupOperators = _context.uf_GetTaskExecutorGroupOperator(s.Id),
                        OldCoordinators = _context.uf_GetTaskCoordinators(s.Id)
                    }).FirstOrDefault();
                var lt = task.TaskLifetimes.Last();
                if (clf.HasFlag(ChangesForLifetime.CreatorChanged))
                {
                    lt.OldCreatorId = oldvalues.OldCreatorId.ToString(CultureInfo.InvariantCulture);
                }
                if (ne.HasFlag(NotificationEvent.ExecutorsChanged))
                {
                    // Old ids are stored as a ", "-joined list; for example, users 3 and 7 give
                    // "3, 7".
                    lt.OldExecutorsIds = string.Join(", ", oldvalues.OldExecutors.ToXElement().GetUsers().Select(u => u.Id));
                }
                if (ne.HasFlag(NotificationEvent.ParticipantsChanged))
                {
                    lt.OldParticipantsIds = string.Join(", ", oldvalues.OldObservers.ToXElement().GetUsers().Select(u => u.Id));
                }
                if (ne.HasFlag(NotificationEvent.CoordinatorsChanged))
                {
                    lt.OldCoordinatorsIds = string.Join(", ", oldvalues.OldCoordinators.ToXElement().GetUsers().Select(u => u.Id));
                    if (toStatus.IsConcurrence)
                    {
                        lt.CoordinationList = task.ActiveCoordinationList;
                    }
                }
                if (ne.HasFlag(NotificationEvent.ExecutorGroupChanged))
                {
                    // Executor group values may be null when the task had no group, so each is
                    // checked before use.
                    if (oldvalues.OldExecutorGroupMembers != null)
                    {
                        lt.OldExecutorGroupMembersIds = string.Join(", ",
                            oldvalues.OldExecutorGroupMembers.ToXElement().GetUsers().Select(u => u.Id));
                    }

                    if (oldvalues.OldExecutorGroupOperators != null)
                    {
                        lt.OldExecutorGroupOperatorIds = string.Join(", ",
                            oldvalues.OldExecutorGroupOperators.ToXElement().GetUsers().Select(u => u.Id));
                    }
                }
            }

            try
            {
                List<string> lstconflicts = new List<string>();
                _context.DetectChanges(task);
                // ForcedSubmitChanges returns conflict descriptions instead of throwing for them.
                // These are logged as errors, and the status change then continues with
                // notifications.
                lstconflicts.AddRange(_context.ForcedSubmitChanges());
                // Проверка на конфликтные значения
                if (lstconflicts.Any())
                {
                    string ss = string.Join(Environment.NewLine, lstconflicts);
                    Log(string.Format("Ошибка при смене статуса: конфликтное значение в бд. Заявка #{0}", task.Id),
                        $"Error automatic status change: conflict exception. Task #{task.Id}", ss, ss, EventLogType.Error, _connectionString);
                }
                // Notifications are processed after the first save, and whatever they change is
                // saved by a second call.
                task.ProcessNotifications(false, _context, comment);
                _context.SubmitChanges();
                try
                {
                    // Child task sync failures are logged under the SyncChilds event type and
                    // swallowed, so they do not undo the saved status change.
                    _taskService.TaskChildSyncronization(_context, task, false, false, false, false, null, 0, null, null, false, ne);
                }
                catch (Exception exception)
                {
                    var descriptionRu = $"{exception.Message}{Environment.NewLine}{Environment.NewLine}{exception.StackTrace}";
                    Log($"Наряды. Ошибка синхронизации дочерних заявок. Родительская заявка № {task.Id}",
                        $"Complex orders. Error sync childs tasks. Parent task #{task.Id}", descriptionRu,
                        descriptionRu, EventLogType.SyncChilds, _connectionString);
                }
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Once attempt reaches AttemptsNumber, the concurrency exception goes to the
                // caller.
                if (attempt >= AttemptsNumber)
                {
                    throw;
                }

                // из-за одновременной работы агентов могут возникнуть конфликты.
                // перезагрузим измененную сущность для возможности разрешения конфликта
                ex.Entries.Single().Reload();

                //конфликт может быть разрешен, если после перезагрузки последнее изменение статуса остаётся таким же как до попытки сохранения, повторим попытку
                if (task.LastStatusChangedDate == lastStatusChangedDate)
                {
                    // After the reload, an unchanged LastStatusChangedDate means no other status
                    // change took place, so the whole change is applied again with the next
                    // attempt number. If the date differs, the method returns without retrying and
                    // leaves the reloaded state in place.
                    ChangeStatus(task, toStatus, comment, defaultEval, current, workflowId, serviceStatusRule,
                        removeExecutorsOnInitialStatus, removeParticipantsOnInitialStatus, ++attempt);
                }
            }
        }
    }
}
