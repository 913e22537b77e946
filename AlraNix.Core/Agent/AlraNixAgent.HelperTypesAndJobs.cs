using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlraNix.Agent.Services;
using AlraNix.Domain;
using AlraNix.Domain.ADsync;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Mail;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using Task = System.Threading.Tasks.Task;
using DomainTask = AlraNix.Domain.Models.Task;
using Settings = AlraNix.Domain.Models.Settings;
using Sms = AlraNix.Domain.Sms.Sms;

namespace AlraNix.Agent
{
    /// <summary>The status an automatic transition leads to, with the transition itself.</summary>
    public class NewStatus
    {
        public Status Status { get; set; }
        public WorkflowStatusMatrix Transition { get; set; }
    }

    /// <summary>Keys of the Settings table read by the automatic status change.</summary>
    public static class SettingsKeys
    {
        public const string AutomaticStatus = WorkflowRule.SettingKey, ServiceDefault = "ServiceLevelDefinitionRule",
            EvaluationDefault = "DefaultTaskEvaluationId", TriggerToDo = "TriggerToDo", TriggerReset = "TriggerReset",
            RemoveExecutorsOnInitialStatus = "RemoveExecutorsOnInitialStatus", RemoveParticipantsOnInitialStatus = "RemoveParticipantsOnInitialStatus",
            ResetReactionResolutionOnInitialStatus = "ResetReactionResolutionOnInitialStatus", ResetReactionResolutionOnServiceChange = "ResetReactionResolutionOnServiceChange";
    }

    /// <summary>A named action a status runs when the agent moves a task into it.</summary>
    public class StatusTrigger
    {
        public string Name { get; set; }
        public Action<AlraNixDataContext, DomainTask> Action { get; set; }
        public void Execute(AlraNixDataContext dc, DomainTask task) => Action?.Invoke(dc, task);
    }

    public static class AgentSettingsExtensions
    {
        /// <summary>The value converted to T; the default when the setting is missing or not convertible.</summary>
        public static T GetPlainValue<T>(this Settings setting, T defaultValue)
        {
            if (string.IsNullOrEmpty(setting?.Value)) return defaultValue;
            try { return (T)System.Convert.ChangeType(setting.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return defaultValue; }
        }

        extension(Settings setting)
        {
            public DateTime? ChangeDate => setting.Changed;
            public string Description => Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? setting.DescriptionRU : setting.DescriptionEN;
            public TimeSpan Offset => TimeSpan.Zero;
        }

        extension(Status status)
        {
            public IEnumerable<StatusTrigger> Triggers => Enumerable.Empty<StatusTrigger>();
        }
    }

    public partial class AlraNixAgent
    {
        public void Dispose()
        {
            _context?.Dispose();
            _adSyncContext?.Dispose();
            _adSyncProfileContext?.Dispose();
        }

        /// <summary>Writes a row of the event log of the given database and returns its id (0 if it failed).</summary>
        public static int Log(string nameRU, string nameEN, string descriptionRU, string descriptionEN, EventLogType type, string connectionString)
        {
            try
            {
                using var dc = new AlraNixDataContext(connectionString);
                var log = new EventLog
                {
                    Date = DateTime.Now, TypeId = (int)type,
                    Name_RU = (nameRU ?? "").Length > 99 ? nameRU[..99] : nameRU ?? "", Name_EN = (nameEN ?? "").Length > 99 ? nameEN[..99] : nameEN ?? "",
                    Description_RU = descriptionRU ?? nameRU, Description_EN = descriptionEN ?? nameEN
                };
                dc.EventLog.Add(log);
                dc.SaveChanges();
                return log.Id;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private bool ContextHasChanges() => _context.ChangeTracker.HasChanges();

        private static string ExtractEmailFromRecipient(string recipient) => ElvetixSmtpClient.ExtractEmailFrom(recipient).mail?.Trim() ?? "";

        private static bool ValidateEmail(string email) => !string.IsNullOrEmpty(email) && ElvetixSmtpClient.ValidateEmail(email);

        /// <summary>Reads the rows of a raw query into T (a tuple or a type whose constructor takes the columns in order).</summary>
        private static async Task<List<T>> getListByRawSql<T>(string sql, AlraNixDataContext dc)
        {
            var result = new List<T>();
            using var command = dc.CreateCommand();
            command.CommandText = sql;
            dc.TryOpenConnection();
            try
            {
                using DbDataReader reader = await command.ExecuteReaderAsync();
                var types = typeof(T).IsGenericType ? typeof(T).GetGenericArguments() : new[] { typeof(T) };
                while (await reader.ReadAsync())
                {
                    var values = types.Select((t, i) => reader.IsDBNull(i) ? null : System.Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(t) ?? t)).ToArray();
                    result.Add(types.Length == 1 && !typeof(T).IsGenericType ? (T)values[0] : (T)Activator.CreateInstance(typeof(T), values));
                }
            }
            finally
            {
                dc.TryCloseConnection();
            }
            return result;
        }

        /// <summary>
        /// Mails the import error back to the sender of the mail (a row in Notification, sent by the
        /// notification job), when the error asks for it.
        /// </summary>
        public static void ReturnImportMailErrorToSender(ImportMailAccount account, string connectionString, ImportMailException exception, string language, MimeMessage email)
        {
            var sender = email?.From.OfType<MailboxAddress>().FirstOrDefault()?.Address;
            if (!exception.SendToSender || !ValidateEmail(sender) || string.Equals(sender, account.Account, StringComparison.OrdinalIgnoreCase))
                return;

            var ru = (language ?? "ru").StartsWith("ru", StringComparison.OrdinalIgnoreCase);
            using var dc = new AlraNixDataContext(connectionString);
            dc.Notifications.Add(new Notification
            {
                Recipient = sender,
                Subject = "Re: " + email.Subject,
                Title = email.Subject,
                Body = (ru ? exception.ExceptionMessageRu : exception.ExceptionMessageEn) ?? exception.Message,
                EmailFrom = ValidateEmail(account.Account) ? account.Account : null,
                InsertDate = DateTime.Now
            });
            dc.SaveChanges();
        }

        /// <summary>
        /// The transition out of the task's status in its workflow (any workflow when none is known);
        /// with autostatus only an automatic one by time in status whose time has run out.
        /// </summary>
        private static async Task<NewStatus> GetNewStatus(AlraNixDataContext dc, DomainTask task, int rule, int workflowId, bool autostatus = false)
        {
            var transitions = await dc.WorkflowStatusMatrixes.Include(w => w.ToStatus)
                .Where(w => w.FromStatusId == task.StatusId && (workflowId == 0 || w.WorkflowId == workflowId)
                            && (!autostatus || w.AutoTransitionType == (int)AutoTransitionType.Status && w.Time != null))
                .OrderBy(w => w.Id).ToListAsync();
            var since = task.LastStatusChangedDate ?? task.Created;
            var transition = transitions.FirstOrDefault(w => !autostatus || since.AddMinutes(w.Time.Value) <= DateTime.Now);
            return transition == null ? null : new NewStatus { Status = transition.ToStatus, Transition = transition };
        }

        /// <summary>No rule in this database says what is to be deleted, so there is nothing to check.</summary>
        private Task CheckLeftDaysBeforeDelete() => Task.CompletedTask;

        /// <summary>Marks the tasks past their reaction or resolution time and notifies (J5).</summary>
        public Task CheckReactionResolutionDate() => LockRequestCheck();

        /// <summary>Sends the due notifications (e-mail), and, when it is time, turns the due task reminders into notifications.</summary>
        public async Task<bool> SendNotificationAndRemind(int notificationOlder, int? countFailedConnection, bool fireReminder)
        {
            var result = false;
            if (fireReminder)
                result = await CreateReminderNotifications();
            using var mc = new ElvetixSmtpClient(_connectionString, countFailedConnection);
            return await SendNotifications(mc, notificationOlder) || result;
        }

        private async Task<bool> CreateReminderNotifications()
        {
            var now = DateTime.Now;
            var reminds = await _context.TaskRemind.Include(r => r.User).Where(r => r.Date <= now).ToListAsync();
            foreach (var remind in reminds)
            {
                if (ValidateEmail(remind.User?.Email) && !remind.User.IsArchive)
                    _context.Notifications.Add(new Notification { Recipient = remind.User.Email, Subject = remind.Subject, Title = remind.Subject, Body = remind.Massage, TaskId = remind.TaskId, InsertDate = now });
                _context.TaskRemind.Remove(remind);
            }
            await _context.SaveChangesAsync();
            return reminds.Count > 0;
        }

        /// <summary>Sends the unsent SMS notifications through the first enabled gateway.</summary>
        public bool SendSmsNotification(int notificationOlder)
        {
            var notifications = _context.Notifications.Where(n => n.IsSent == null && n.IsSms).Take(1000).ToList();
            if (notifications.Count == 0) return false;
            var gateway = _context.SmsGateways.FirstOrDefault(g => !g.Disabled);
            var older = DateTime.Now.AddDays(-notificationOlder);
            foreach (var notification in notifications)
            {
                try
                {
                    if (gateway == null)
                        throw new SmsException("SMS шлюз не настроен", "SMS gateway is not set", EventLogType.SendingSMSWarning);
                    if (notification.InsertDate < older)
                        throw new SmsException($"SMS уведомление №{notification.Id} создано слишком давно", $"SMS notification №{notification.Id} is too old", EventLogType.SendingSMSWarning);
                    if (gateway.Name == "MTC")
                        Sms.PostSms(Sms.GeneratePostDataForMts(notification, gateway), gateway, notification);
                    else if (gateway.Name == "MTC Маркетолог")
                        Sms.PostSmsAsJson(Sms.GeneratePostDataForMtsMarketolog(notification, gateway), gateway, notification);
                    else
                        Sms.PostSmsXml(Sms.GenerateFromXml(notification, System.IO.Path.Combine(AppContext.BaseDirectory, "xml", "sms"), gateway), gateway, notification);
                    notification.IsSent = true;
                    notification.SentDate = DateTime.Now;
                }
                catch (SmsException e)
                {
                    notification.IsSent = false;
                    Log("Ошибка при отправке SMS", "Error sending SMS", e.ExceptionMessageRu, e.ExceptionMessageEn, e.EventLogType, _connectionString);
                }
                _context.SaveChanges();
            }
            return true;
        }

        /// <summary>
        /// Escalates the open tasks past their resolution (or reaction) time once per escalation rule
        /// of their service: the rule's executors join the task, the other members are notified.
        /// </summary>
        public async Task CheckAutomaticEscalation()
        {
            var rules = await _context.ServiceEscalationRules.Include(r => r.ServiceEscalationRuleUsers).ToListAsync();
            var template = await _context.NotificationTemplates.FirstOrDefaultAsync(t => t.TypeId == (int)TemplateType.TaskNotification);
            foreach (var rule in rules)
            {
                // Ids only: each task is loaded in its turn, as DetachAll below detaches whatever the context holds.
                var taskIds = await _context.Tasks.Where(t => t.ServiceId == rule.ServiceId && !t.Status.IsFinal
                        && (t.ResolutionOverdue == true || t.ReactionOverdue == true)
                        && !t.TaskEscalations.Any(e => e.ServiceEscalationRuleId == rule.Id)).Select(t => t.Id).Take(200).ToListAsync();
                foreach (var taskId in taskIds)
                {
                    var task = await _context.Tasks.FirstAsync(t => t.Id == taskId);
                    try
                    {
                        var users = new List<User>();
                        var executors = new List<User>();
                        foreach (var member in rule.ServiceEscalationRuleUsers)
                        {
                            var found = new List<User>();
                            if (member.UserId.HasValue) found.AddRange(_context.Users.Where(u => u.Id == member.UserId));
                            if (member.RoleId.HasValue) found.AddRange(_context.Users.Where(u => u.RoleId == member.RoleId && !u.IsArchive));
                            if (member.RoleOnTaskId == (int)DomainTask.UserRoleOnTask.Opener && task.Creator != null) found.Add(task.Creator);
                            if (member.RoleOnTaskId == (int)DomainTask.UserRoleOnTask.Executor) found.AddRange(task.TaskExecutors.Select(e => e.User));
                            if (member.FunctionalRoleId == (int)EscalationFunctionalRole.ExecutorManager)
                                found.AddRange(task.TaskExecutors.Select(e => e.User.Manager).Where(m => m != null));
                            (member.IsExecutor == true ? executors : users).AddRange(found);
                        }
                        foreach (var user in executors.Distinct().Where(u => task.TaskExecutors.All(e => e.UserId != u.Id)))
                            task.TaskExecutors.Add(new TaskExecutor(task, user));
                        // The mails below name the executors from the task's cache of them.
                        Domain.Helpers.TaskCacheHelper.CacheExecutors(task, _context);
                        _context.TaskEscalations.Add(new TaskEscalations { TaskId = task.Id, ServiceEscalationRuleId = rule.Id, Date = DateTime.Now });
                        task.Escalated = true;
                        task.CreateByAgent = true;
                        task.EditorId = null;
                        await _context.SubmitChangesAsync();
                        if (executors.Any())
                            NotificationSender.ProcessNotification(_context, task, "", NotificationEvent.ExecutorsChanged, UpdatedColumns.None);
                        var others = users.Distinct().Where(u => !u.IsArchive).ToArray();
                        if (others.Any() && template != null)
                            NotificationSender.ProcessNotification(_context, task, "", NotificationEvent.TaskChanged, UpdatedColumns.None, others, template, true, rule.Name);
                        await _context.SubmitChangesAsync();
                    }
                    catch (Exception e)
                    {
                        Log("Ошибка автоматической эскалации", "Automatic escalation error", $"Заявка №{task.Id}, правило \"{rule.Name}\": {e.Message}",
                            $"Task №{task.Id}, rule \"{rule.Name}\": {e.Message}", EventLogType.EscalationError, _connectionString);
                    }
                    finally
                    {
                        _context.DetachAll();
                    }
                }
            }
        }

        /// <summary>Creates the tasks of the active repeat rules whose next creation date has come.</summary>
        public void GenerateRepeatedTasks()
        {
            var now = DateTime.Now;
            var ruleIds = _context.TaskRepeatRule.Where(r => r.Active && r.NextCreateDate != null && r.NextCreateDate <= now).Select(r => r.Id).ToList();
            foreach (var id in ruleIds)
            {
                var rule = _context.TaskRepeatRule.First(r => r.Id == id);
                // A rule that stopped for a while catches up, at most 10 tasks in one pass.
                for (var i = 0; i < 10 && rule.Active && rule.NextCreateDate <= now; i++)
                {
                    var errors = rule.GenerateTasks(_context, 1, _taskService);
                    foreach (var error in errors)
                        Log("Ошибка создания повторяющейся заявки", "Repeat task creation error", error.ExceptionMessageRu, error.ExceptionMessageEn, error.EventLogType, _connectionString);
                    if (errors.Any()) break;
                }
            }
        }

        /// <summary>
        /// Mails the saved-filter subscriptions that are due: hourly ones every call, daily ones in the
        /// hour of sendTime ("HH:mm"), weekly ones on Mondays, monthly ones on the 1st; all with force.
        /// </summary>
        public async Task GenerateSubscribeNotifications(string sendTime, bool useAD, string username, string domain, string password, bool force)
        {
            var now = DateTime.Now;
            var hour = TimeSpan.TryParse(sendTime, out var time) ? time.Hours : 9;
            var template = await _context.NotificationTemplates.FirstOrDefaultAsync(t => t.TypeId == (int)TemplateType.Subscribe);
            if (template == null) return;
            var daily = now.Hour == hour && (now - _lastSubscribeGenerateTime).TotalMinutes >= 60;
            var rules = await _context.FilterNotificationRule.Include(r => r.Filter).Include(r => r.User).ThenInclude(u => u.Company)
                .Where(r => !r.User.IsArchive && r.User.Email != null).ToListAsync();
            foreach (var rule in rules)
            {
                var due = force || rule.PeriodId == (int)SubscribePeriod.Hour
                    || daily && (rule.PeriodId == (int)SubscribePeriod.Day || rule.PeriodId == (int)SubscribePeriod.Week && now.DayOfWeek == DayOfWeek.Monday
                        || rule.PeriodId == (int)SubscribePeriod.Month && now.Day == 1);
                if (!due || !ValidateEmail(rule.User.Email)) continue;
                try
                {
                    var mail = new NotificationSubscribeMail(rule, template, rule.User.CurrentLanguage ?? "ru");
                    _context.Notifications.Add(new Notification { Recipient = mail.Recipient, Subject = mail.Subject, Title = mail.Subject, Body = mail.Body, InsertDate = now });
                }
                catch (Exception e)
                {
                    Log("Ошибка рассылки по подписке", "Subscription mail error", $"Фильтр №{rule.FilterId}: {e.Message}", $"Filter №{rule.FilterId}: {e.Message}", EventLogType.CreateNotificationError, _connectionString);
                }
            }
            await _context.SaveChangesAsync();
            if (daily) _lastSubscribeGenerateTime = now;
        }

        /// <summary>
        /// Whether the event log holds at least count errors in the last day (dateType 0 or 1), week (2)
        /// or month (3).
        /// </summary>
        public bool SendNotificationErrors(int count, int dateType)
        {
            if (count <= 0) return false;
            var from = dateType == 3 ? DateTime.Now.AddMonths(-1) : dateType == 2 ? DateTime.Now.AddDays(-7) : DateTime.Now.AddDays(-1);
            var errorTypes = Enum.GetValues<EventLogType>().Where(t => t.ToString().Contains("Error") || t == EventLogType.Critical).Select(t => (int)t).ToList();
            return _context.EventLog.Count(l => l.Date >= from && errorTypes.Contains(l.TypeId)) >= count;
        }

        /// <summary>Sends the pending push notifications to the iOS, Android and web devices.</summary>
        public async Task SendPushNotifications(int pushTaskDeleteDelay, string appleCertificate, string androidCertificate, string fireBaseAndroidConfigFile, string fireBaseWebConfigFile)
        {
            await new PushNotificationService(_context, _connectionString, pushTaskDeleteDelay, appleCertificate, androidCertificate, fireBaseAndroidConfigFile, fireBaseWebConfigFile).SendAsync();
        }

        /// <summary>Deletes the rows of a table older than the given number of days.</summary>
        public async Task<int> StartClearTableProcedure(ClearTable table, int olderDays, string ConnectionString, int ConnectionTimeout)
        {
            using var dc = new AlraNixDataContext(ConnectionString ?? _connectionString);
            dc.Database.SetCommandTimeout(ConnectionTimeout > 0 ? ConnectionTimeout : 30);
            var date = DateTime.Now.AddDays(-olderDays);
            try
            {
                switch (table)
                {
                    case ClearTable.Notification:
                        await dc.Set<NotificationAttachment>().Where(a => a.Notification.InsertDate < date).ExecuteDeleteAsync();
                        return await dc.Notifications.Where(n => n.InsertDate < date).ExecuteDeleteAsync();
                    case ClearTable.EventLog:
                        await dc.ImportMails.Where(m => m.LogId != null && m.EventLog.Date < date).ExecuteUpdateAsync(s => s.SetProperty(m => m.LogId, (int?)null));
                        return await dc.EventLog.Where(l => l.Date < date).ExecuteDeleteAsync();
                    case ClearTable.ImportMail:
                        var count = await dc.ImportMails.Where(m => m.Date < date).ExecuteDeleteAsync();
                        await dc.Set<ImportMailMessageFile>().Where(f => !dc.ImportMails.Any(m => m.MailFileId == f.Id)).ExecuteDeleteAsync();
                        return count;
                    case ClearTable.PushNotification:
                        await dc.PushNotificationDevices.Where(d => d.PushNotification.InsertDate < date).ExecuteDeleteAsync();
                        return await dc.PushNotifications.Where(p => p.InsertDate < date).ExecuteDeleteAsync();
                    case ClearTable.TaskFile:
                        return await dc.TaskFiles.Where(f => f.IsDeleted && (f.DeletedDate ?? f.Created) < date).ExecuteDeleteAsync();
                    case ClearTable.TaskRemind:
                        return await dc.TaskRemind.Where(r => r.Date < date).ExecuteDeleteAsync();
                }
            }
            catch (Exception e)
            {
                Log("Ошибка очистки таблицы", "Table purge error", $"{table}: {e.Message}", $"{table}: {e.Message}", EventLogType.ServiceMaintenanceInfo, ConnectionString ?? _connectionString);
            }
            return 0;
        }

        /// <summary>
        /// Imports the departments (companies) and users of every enabled AD sync profile that is due
        /// (once a day at its ScheduleTime, or on a manual request, or with force).
        /// </summary>
        public void SynchronizeWithActiveDirectory(bool force)
        {
            var now = DateTime.Now;
            foreach (var profile in _adSyncContext.ADSyncProfiles.Include(p => p.ADSyncExcludedGroups).Where(p => p.Enabled).ToList())
            {
                var due = force || profile.ManualSyncRequired == true
                    || profile.ScheduleTime.HasValue && (profile.LastScheduleSync == null || (now - profile.LastScheduleSync.Value).TotalHours >= 24) && now.TimeOfDay >= profile.ScheduleTime.Value.TimeOfDay;
                if (!due) continue;
                _insertDeparments = _updateDeparments = _insertUsers = _updateUsers = _archiveUsers = 0;
                try
                {
                    _rootDepartment = profile.CompanyId.HasValue ? _adSyncContext.Companies.FirstOrDefault(c => c.Id == profile.CompanyId) : null;
                    var excluded = profile.ADSyncExcludedGroups.Select(g => g.Guid).ToList();
                    var departments = ADUser.FillOrganizationStructure(profile, true, excluded).ToList();
                    _guidCache = new List<Guid>();
                    _guidUserCache = new List<Guid>();
                    foreach (var department in departments)
                        SyncDepartment(profile, department, _rootDepartment);
                    if (profile.TestMode != true)
                    {
                        foreach (var user in _adSyncContext.Users.Where(u => u.ADGuid != null && !u.IsArchive && u.Company.ADGuid != null).ToList()
                                     .Where(u => !_guidUserCache.Contains(u.ADGuid.Value) && _guidCache.Contains(u.Company.ADGuid.Value)))
                        {
                            user.IsArchive = true;
                            _archiveUsers++;
                        }
                        _adSyncContext.SaveChanges();
                    }
                    var p = _adSyncProfileContext.ADSyncProfiles.First(x => x.Id == profile.Id);
                    p.LastScheduleSync = now;
                    p.ManualSyncRequired = false;
                    _adSyncProfileContext.SaveChanges();
                    Log("Синхронизация с AD завершена", "AD synchronization is finished",
                        $"Профиль \"{profile.Name}\": подразделений добавлено {_insertDeparments}, обновлено {_updateDeparments}; пользователей добавлено {_insertUsers}, обновлено {_updateUsers}, в архиве {_archiveUsers}",
                        $"Profile \"{profile.Name}\": departments added {_insertDeparments}, updated {_updateDeparments}; users added {_insertUsers}, updated {_updateUsers}, archived {_archiveUsers}",
                        EventLogType.ADSyncWarning, _connectionString);
                }
                catch (Exception e)
                {
                    _adSyncContext.DetachAll();
                    Log("Ошибка синхронизации с AD", "AD synchronization error", $"Профиль \"{profile.Name}\": {e.Message}", $"Profile \"{profile.Name}\": {e.Message}", EventLogType.ADSyncError, _connectionString);
                }
            }
        }

        private void SyncDepartment(ADSyncProfile profile, ADDepartment department, Company parent)
        {
            if (department.ForExclude) return;
            var company = parent;
            // The directory root without an entry of its own is only a holder of the departments.
            if (profile.DepartmentsSyncDisabled != true && department.Guid != Guid.Empty)
            {
                company = _adSyncContext.Companies.FirstOrDefault(c => c.ADGuid == department.Guid);
                if (company == null)
                {
                    company = new Company { Name = department.Name, ADGuid = department.Guid, ParentId = parent?.Id, Level = (parent?.Level ?? 0) + 1, TypeId = parent?.TypeId ?? 1, DefaultRoleId = profile.UserRoleId ?? parent?.DefaultRoleId, Changed = DateTime.Now };
                    _adSyncContext.Companies.Add(company);
                    _insertDeparments++;
                }
                else if (!profile.DepartmentsUpdateDisabled && (company.Name != department.Name || company.IsArchive))
                {
                    company.Name = department.Name;
                    company.IsArchive = false;
                    company.Changed = DateTime.Now;
                    _updateDeparments++;
                }
                if (profile.TestMode != true) _adSyncContext.SaveChanges();
                _guidCache.Add(department.Guid);
            }

            foreach (var employee in department.Employees ?? Enumerable.Empty<ADDepartmentUser>())
            {
                if (company == null || _guidUserCache.Contains(employee.Guid)) continue;
                _guidUserCache.Add(employee.Guid);
                var user = _adSyncContext.Users.FirstOrDefault(u => u.ADGuid == employee.Guid)
                           ?? (string.IsNullOrEmpty(employee.Login) ? null : _adSyncContext.Users.FirstOrDefault(u => u.ADGuid == null && u.Login.ToLower() == employee.Login.ToLower()));
                if (user == null)
                {
                    if (employee.Disabled) continue;
                    var roleId = profile.UserRoleId ?? company.DefaultRoleId;
                    if (roleId == null) continue;
                    user = new User { RoleId = roleId.Value, CurrentLanguage = "ru" };
                    _adSyncContext.Users.Add(user);
                    _insertUsers++;
                }
                else
                {
                    _updateUsers++;
                }
                user.ADGuid = employee.Guid;
                user.Name = employee.Name;
                user.Login = employee.Login;
                user.Email = employee.Email ?? user.Email;
                user.Phone = employee.Phone ?? user.Phone;
                user.MobilePhone = employee.MobilePhone ?? user.MobilePhone;
                user.Position = employee.Position ?? user.Position;
                user.Company = company;
                user.IsArchive = employee.Disabled;
                user.Changed = DateTime.Now;
            }
            if (profile.TestMode != true) _adSyncContext.SaveChanges();

            foreach (var child in department.Children ?? new List<ADDepartment>())
                SyncDepartment(profile, child, company);
        }
    }
}
