using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.Services;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    public partial class Task
    {
        private int? _loadedStatusId;

        public override void OnLoaded() => _loadedStatusId = StatusId;

        /// <summary>
        /// Raises Version and writes a TaskHistory record of this version; on a status change fills the
        /// old status of the new lifetime record.
        /// </summary>
        public override void OnSaving(ChangeAction action, AlraNixDataContext dc)
        {
            if (action == ChangeAction.Delete) return;
            var entry = dc.Entry(this);
            int? Old(string p) => action == ChangeAction.Insert ? null : (int?)entry.OriginalValues[p];
            var oldStatusId = Old(nameof(StatusId));
            var statusChanged = oldStatusId != StatusId;
            var oldStatusDate = action == ChangeAction.Insert ? null : (DateTime?)entry.OriginalValues[nameof(LastStatusChangedDate)];
            var modified = action == ChangeAction.Insert ? new List<string>()
                : entry.Properties.Where(p => p.IsModified).Select(p => p.Metadata.Name.ToLower()).ToList();
            if (statusChanged)
            {
                var lt = TaskLifetimes.LastOrDefault(l => l.Id == 0);
                if (lt != null && lt.OldStatusId == null && oldStatusId != null)
                {
                    lt.OldStatusId = oldStatusId;
                    lt.OldStatusDate = oldStatusDate ?? Created;
                }
            }
            Version++;
            TaskHistories.Add(new TaskHistory
            {
                Task = this, TaskLifetime = TaskLifetimes.LastOrDefault(l => l.Id == 0), Version = Version, TypeId = TypeId, Name = Name, Description = Description, Changed = Changed ?? Now,
                CreatorId = CreatorId, EditorId = EditorId, StatusId = StatusId, OldStatusId = oldStatusId,
                OldStatusDate = statusChanged ? oldStatusDate ?? (action == ChangeAction.Insert ? null : Created) : null,
                PriorityId = PriorityId, OldPriorityId = Old(nameof(PriorityId)), ServiceId = ServiceId, OldServiceId = Old(nameof(ServiceId)),
                Deadline = Deadline, EvaluationId = EvaluationId, ExecutorGroupId = ExecutorGroupId, Executors = Executors, Participants = Participants,
                Files = Files, Categories = Categories, Comment = Comment, BlocksChanged = string.Join(",", modified.Union(_changesObserver?.ChangedBlocks ?? new HashSet<string>())),
                IsStatusModified = statusChanged, IsTimeModified = modified.Contains("hours"), Time = DateTime.Now, UserTime = Hours,
                ParentId = ParentId, Path = Path, ResolutionTimeLeft = ResolutionTimeLeft, Created = Created, Coordinators = Coordinators, Hours = Hours, Price = Price,
                Assets = Assets, ReactionOverdue = ReactionOverdue, ResolutionOverdue = ResolutionOverdue, Closed = Closed, Escalated = Escalated, DataMapped = DataMapped,
                ResolutionDateFact = ResolutionDateFact, ReactionDate = ReactionDate, ReactionDateFact = ReactionDateFact, WorkflowId = _workflowId, ServiceLevelId = ServiceLevelId,
                MassIncidents = MassIncidents, CompletionStatus = CompletionStatus
            });
        }

        public override void OnSaved()
        {
            _loadedStatusId = StatusId;
            CurrentStatus = Status;
        }

        #region Files

        /// <summary>"id| name,id| name" → (id, name) pairs; entries without an id get 0.</summary>
        internal static List<KeyValuePair<int, string>> ParseFiles(string files)
        {
            if (string.IsNullOrWhiteSpace(files)) return new List<KeyValuePair<int, string>>();
            return files.Split(',').Where(s => !string.IsNullOrWhiteSpace(s) && s.Trim() != "...").Select(s =>
            {
                var i = s.IndexOf('|');
                return i > 0 && int.TryParse(s.Substring(0, i).Trim(), out var id)
                    ? new KeyValuePair<int, string>(id, s.Substring(i + 1).Trim())
                    : new KeyValuePair<int, string>(0, s.Trim());
            }).ToList();
        }

        private static string JoinFiles(IEnumerable<KeyValuePair<int, string>> files) =>
            string.Join(",", files.Select(f => f.Key == 0 ? f.Value : f.Key + "| " + f.Value));

        /// <summary>The file cache normalized to "id| name,id| name".</summary>
        public static string GetFileNames(string files) => JoinFiles(ParseFiles(files));

        /// <summary>Links to task/viewfile/{id}; newWindow opens them in a new window.</summary>
        public static string GetFileLinks(string files, bool newWindow) =>
            string.Join(", ", ParseFiles(files).Select(f => f.Key == 0 ? WebUtility.HtmlEncode(f.Value)
                : $"<a class=\"noul\" href=\"task/viewfile/{f.Key}\"{(newWindow ? " target=\"_blank\"" : "")}>{WebUtility.HtmlEncode(f.Value)}</a>"));

        /// <summary>The files of the cache not deleted by the given moment.</summary>
        public static string SelectCurrentNotDeletedFiles(string files, DateTime? date, AlraNixDataContext dc)
        {
            var list = ParseFiles(files);
            var ids = list.Select(f => f.Key).ToList();
            var deleted = dc.TaskFiles.Where(tf => ids.Contains(tf.Id) && tf.IsDeleted && (date == null || tf.DeletedDate == null || tf.DeletedDate <= date))
                .Select(tf => tf.Id).ToList();
            return JoinFiles(list.Where(f => !deleted.Contains(f.Key)));
        }

        /// <summary>Attachment icon class when the links name a file, else empty.</summary>
        public static string HasNotDeletedAttachmentsByFileLinks(string fileLinks, bool deleted = false) =>
            string.IsNullOrEmpty(fileLinks) || deleted ? string.Empty : "attachment";

        public static string HasNotDeletedAttachments(string files, bool deleted) =>
            HasNotDeletedAttachmentsByFileLinks(GetFileLinks(files, false), deleted);

        public static string HasNotCurrentDeletedAttachments(string files, DateTime? date, AlraNixDataContext dc) =>
            HasNotDeletedAttachmentsByFileLinks(GetFileLinks(SelectCurrentNotDeletedFiles(files, date, dc), false));

        public void AddTaskFile(TaskFile file)
        {
            file.Task = this;
            if (!TaskFiles.Contains(file)) TaskFiles.Add(file);
        }

        public TaskFile AddAttachment(byte[] data, string name, User user, int batch)
        {
            var file = new TaskFile { Data = data, Name = name, Created = DateTime.Now, CreatorId = user.Id, User = user, Batch = batch };
            AddTaskFile(file);
            return file;
        }

        private IEnumerable<TaskFile> NotDeletedFiles(bool lastBatchOnly)
        {
            var files = TaskFiles.Where(f => !f.IsDeleted).ToList();
            if (!lastBatchOnly) return files;
            var batch = files.Max(f => f.Batch);
            return files.Where(f => f.Id == 0 || f.Batch == batch);
        }

        /// <summary>(name, stored data) of the files; lastBatchOnly takes the files of the last upload.</summary>
        public ICollection<Tuple<string, byte[]>> GetFiles(bool lastBatchOnly) =>
            NotDeletedFiles(lastBatchOnly).Select(f => new Tuple<string, byte[]>(f.Name, f.Data)).ToList();

        public List<int> GetFileIds(bool lastBatchOnly) => NotDeletedFiles(lastBatchOnly).Select(f => f.Id).ToList();

        /// <summary>
        /// Files was cached before the save with predicted ids; recaches it with the ids the files got.
        /// True when it changed.
        /// </summary>
        public bool CheckAddedFiles(AlraNixDataContext dc)
        {
            var old = Files;
            var names = TaskFiles.Where(tf => !tf.IsDeleted && tf.FieldId == null).OrderBy(tf => tf.Id).Select(tf => tf.Id + "| " + tf.Name);
            Files = string.Join(",", names);
            return old != Files;
        }

        #endregion

        #region People

        public IEnumerable<User> GetExecutors(AlraNixDataContext dc) => TaskExecutors.Select(e => e.User ?? dc.Users.Find(e.UserId));

        public IEnumerable<User> GetObservers(AlraNixDataContext dc) => TaskParticipants.Select(e => e.User ?? dc.Users.Find(e.UserId));

        /// <summary>Coordinators of the active list who have not answered yet.</summary>
        public IEnumerable<User> GetCurrentCoordinators(AlraNixDataContext dc) =>
            ActiveCoordinationList?.Coordinators.Where(c => !c.IsIncluded).Select(c => c.User ?? dc.Users.Find(c.UserId)) ?? Enumerable.Empty<User>();

        public IEnumerable<int> GetExecutorGroupMembersIds(AlraNixDataContext dc) =>
            ExecutorGroupId == null ? Enumerable.Empty<int>() : dc.ExecutorGroupExecutors.Where(e => e.ExecutorGroupId == ExecutorGroupId && !e.IsGroupOperator).Select(e => e.UserId).ToList();

        public IEnumerable<int> GetExecutorGroupOperatorIds(AlraNixDataContext dc) =>
            ExecutorGroupId == null ? Enumerable.Empty<int>() : dc.ExecutorGroupExecutors.Where(e => e.ExecutorGroupId == ExecutorGroupId && e.IsGroupOperator).Select(e => e.UserId).ToList();

        /// <summary>Roles (UserRoleOnTask values) the user has on the task.</summary>
        public IEnumerable<int> GetUserRolesOnTask(int userId, AlraNixDataContext dc)
        {
            var roles = new List<int>();
            if (CreatorId == userId) roles.Add((int)UserRoleOnTask.Opener);
            if (TaskExecutors.Any(e => e.UserId == userId)) roles.Add((int)UserRoleOnTask.Executor);
            if (TaskParticipants.Any(e => e.UserId == userId)) roles.Add((int)UserRoleOnTask.Observer);
            if (ActiveCoordinationList != null && ActiveCoordinationList.Coordinators.Any(c => c.UserId == userId)) roles.Add((int)UserRoleOnTask.Coordinator);
            if (GetExecutorGroupMembersIds(dc).Contains(userId)) roles.Add((int)UserRoleOnTask.InExecutorGroup);
            if (GetExecutorGroupOperatorIds(dc).Contains(userId)) roles.Add((int)UserRoleOnTask.ExecutorsGroupOperator);
            return roles;
        }

        /// <summary>The user's roles on the task restricted to the roles named in the event.</summary>
        public IEnumerable<int> GetUserRoleOnTaskForEvent(int userId, AlraNixDataContext dc, RoleInEvent roleInEvent) =>
            GetUserRolesOnTask(userId, dc).Where(r => (UserRoleOnTask)r switch
            {
                UserRoleOnTask.Opener => roleInEvent.HasFlag(RoleInEvent.Opener),
                UserRoleOnTask.Executor => roleInEvent.HasFlag(RoleInEvent.Executor),
                UserRoleOnTask.Observer => roleInEvent.HasFlag(RoleInEvent.Participants),
                UserRoleOnTask.Coordinator => roleInEvent.HasFlag(RoleInEvent.Coordinator),
                _ => roleInEvent.HasFlag(RoleInEvent.ExecutorsGroup)
            }).ToList();

        /// <summary>
        /// Creator, executors, observers, coordinators and executor group people. Coordinators only
        /// for coordination events; withoutEditor leaves out the editor, onlyActive the archived users.
        /// </summary>
        public IEnumerable<User> GetRelatedUsers(AlraNixDataContext dc, NotificationEvent events = NotificationEvent.None, bool withoutEditor = false, bool onlyActive = false)
        {
            var ids = new List<int> { CreatorId };
            ids.AddRange(TaskExecutors.Select(e => e.UserId));
            ids.AddRange(TaskParticipants.Select(e => e.UserId));
            if (ActiveCoordinationList != null) ids.AddRange(ActiveCoordinationList.Coordinators.Select(c => c.UserId));
            ids.AddRange(GetExecutorGroupMembersIds(dc));
            ids.AddRange(GetExecutorGroupOperatorIds(dc));
            if (withoutEditor && EditorId != null) ids.Remove(EditorId.Value);
            ids = ids.Distinct().ToList();
            return dc.Users.Where(u => ids.Contains(u.Id) && (!onlyActive || !u.IsArchive)).ToList();
        }

        /// <summary>
        /// A user sees the task when he is linked to it or is an executor-role member of its service;
        /// a mass incident is seen by every member of the service.
        /// </summary>
        public bool CanView(AlraNixDataContext dc, IAlraNixIdentity identity)
        {
            if (identity == null) return false;
            if (Id == 0 || dc.vw_TaskUsers.Any(tu => tu.TaskId == Id && tu.UserId == identity.Id)) return true;
            return dc.ServiceUserSimplyViews.Any(su => su.ServiceId == ServiceId && su.UserId == identity.Id && (MassIncidents || su.Role.TypeId == (int)RoleType.Executor));
        }

        public static int[] AddDefaultServiceExecutors(AlraNixDataContext dc, Task task) =>
            new TaskAutoAssignService().GetDefaultExecutorIdsOnCreateTask(task.ServiceId, dc, task.TaskCategories.Select(c => c.CategoryId).ToArray());

        public static int[] AddDefaultServiceObservers(AlraNixDataContext dc, Task task) =>
            new TaskAutoAssignService().GetDefaultObserverIdsOnCreateTask(task.ServiceId, dc, task.Creator?.CompanyId, task.TaskCategories.Select(c => c.CategoryId).ToArray());

        public static ExecutorGroup AddDefaultServiceExecutorGroup(AlraNixDataContext dc, Task task) =>
            new TaskAutoAssignService().GetDefaultExecutorGroupOnCreateTask(task.ServiceId, dc, task.Creator?.CompanyId ?? 0, task.TaskCategories.Select(c => c.CategoryId).ToArray());

        /// <summary>Writes the current executors, group and observers (names and old ids) to the last new lifetime record.</summary>
        public void SaveUsersToLifetime()
        {
            var lt = TaskLifetimes.LastOrDefault(l => l.Id == 0);
            if (lt == null) TaskLifetimes.Add(lt = new TaskLifetime { Task = this, Date = Now, EditorId = EditorId });
            lt.Executors = Executors;
            lt.Participants = Participants;
            lt.ExecutorsGroup = ExecutorGroup?.Name;
            lt.OldExecutorsIds ??= string.Empty;
            lt.OldParticipantsIds ??= string.Empty;
        }

        /// <summary>Adds a lifetime record of the status set by the editor.</summary>
        public void SetStatusAndEditorToLifetime(int statusId, User editor)
        {
            TaskLifetimes.Add(new TaskLifetime
            {
                Task = this, Date = Now, StatusId = statusId, User = editor, EditorId = editor?.Id, OldStatusId = CurrentStatus?.Id,
                OldStatusDate = CurrentStatus != null ? LastStatusChangedDate : null
            });
        }

        public void AddTaskHistory(TaskHistory history)
        {
            history.Task = this;
            TaskHistories.Add(history);
        }

        #endregion

        #region Workflow, service level, deadlines

        /// <summary>The workflow stored for the task (TaskListItem), else the one the rules give.</summary>
        public Workflow GetWorkflow(AlraNixDataContext dc)
        {
            var wid = Id == 0 ? null : dc.TaskListItems.Where(t => t.TaskId == Id).Select(t => (int?)t.WorkflowId).FirstOrDefault();
            return (wid != null ? dc.Workflows.Find(wid.Value) : null) ?? WorkflowRule.GetWorkflowFromTask(dc, this, null);
        }

        private int? _workflowId;

        public void SetWorkflowId(int workflowId)
        {
            if (workflowId > 0) _workflowId = workflowId;
        }

        public void SetServiceLevelId(int serviceLevelId) => ServiceLevelId = serviceLevelId > 0 ? serviceLevelId : null;

        public void SetWorkflowAndServiceLevelChanged(AlraNixDataContext dc) =>
            SetWorkflowAndServiceLevelChanged(dc, _workflowId ?? WorkflowRule.GetWorkflowFromTask(dc, this, null)?.Id ?? 0, GetServiceLevel(dc)?.Id ?? 0);

        /// <summary>Stores the workflow of the task (TaskListItem) and its service level.</summary>
        public void SetWorkflowAndServiceLevelChanged(AlraNixDataContext dc, int workflowId, int serviceLevelId)
        {
            SetWorkflowId(workflowId);
            SetServiceLevelId(serviceLevelId);
            if (workflowId <= 0) return;
            var item = Id == 0 ? dc.TaskListItems.Local.FirstOrDefault(t => t.Task == this) : dc.TaskListItems.FirstOrDefault(t => t.TaskId == Id);
            if (item == null) dc.TaskListItems.Add(item = new TaskListItem { Task = this, TaskId = Id });
            item.WorkflowId = workflowId;
        }

        public ServiceLevel GetServiceLevel(AlraNixDataContext dc) => ServiceLevelRule.GetServiceLevelRulesFromTask(dc, this);

        public ServiceLevel GetServiceLevel(AlraNixDataContext dc, Settings setting) =>
            setting == null ? GetServiceLevel(dc) : ServiceLevelRule.GetServiceLevelRulesFromTask(dc, this, setting.Value);

        private ServiceLevelPriority LevelPriority(ServiceLevel level) => level?.ServiceLevelPriorities.FirstOrDefault(p => p.PriorityId == PriorityId);

        /// <summary>Creation time plus the resolution norm of the level for the priority; unchanged without a norm.</summary>
        public DateTime? GetDeadlineByPriority(ServiceLevel level)
        {
            var p = LevelPriority(level);
            return p == null ? Deadline : (Created == default ? Now : Created).AddMinutes(p.ResolutionTime);
        }

        public DateTime? GetReactionDateByPriority(ServiceLevel level)
        {
            var p = LevelPriority(level);
            return p == null ? ReactionDate : (Created == default ? Now : Created).AddMinutes(p.ReactionTime);
        }

        /// <summary>Sets the reaction / resolution norms and dates from the level for the priority.</summary>
        public void SetDeadlineAndReactionDuration(AlraNixDataContext dc, ServiceLevel level, NotificationEvent events, bool statusChanged, bool isService)
        {
            var p = LevelPriority(level);
            ReactionDuration = p?.ReactionTime;
            ResolutionDuration = p?.ResolutionTime;
            Deadline = GetDeadlineByPriority(level);
            ReactionDate = GetReactionDateByPriority(level);
        }

        /// <summary>Value of the field of the task's type that has this CustomFieldId.</summary>
        public string GetCustomAttribute(int customFieldId)
        {
            var f = TaskType?.TaskTypeFields.FirstOrDefault(x => x.CustomFieldId == customFieldId);
            return f == null ? string.Empty : GetAttribute(f.Id);
        }

        public Schedule GetSchedule(AlraNixDataContext dc) =>
            Service?.Schedule ?? dc?.Services.Where(s => s.Id == ServiceId).Select(s => s.Schedule).FirstOrDefault();

        /// <summary>Marks reaction / resolution overdue when their planned dates have passed without the fact.</summary>
        public void CheckReactionResolutionOverdue()
        {
            if (DontCheckReactionResolution) return;
            var now = DateTime.Now;
            ReactionOverdue = ReactionDate != null && (ReactionDateFact ?? now) > ReactionDate;
            ResolutionOverdue = Deadline != null && (ResolutionDateFact ?? now) > Deadline;
        }

        /// <summary>The task entered its to-do status: the real start is now.</summary>
        public void SetTimeToDoStatusProperties()
        {
            if (TimeToDoStatusId != null && TimeToDoStatusId == StatusId && TimeToDoStatusRealStartDate == null)
                TimeToDoStatusRealStartDate = DateTime.Now;
        }

        /// <summary>Fills the Data of a new task with the default values of its type's fields.</summary>
        public void SetDefaultFieldsDataOnCreate(AlraNixDataContext dc)
        {
            var fields = dc.TaskTypeFields.Where(f => f.TypeId == TypeId && f.DefaultValue != null && f.DefaultValue != "").ToList();
            if (fields.Count == 0) return;
            var data = Data ?? new XElement("data");
            foreach (var f in fields.Where(f => !data.Elements("field").Any(e => (string)e.Attribute("id") == f.Id.ToString())))
                data.Add(new XElement("field", new XAttribute("id", f.Id), f.DefaultValue));
            Data = data;
        }

        /// <summary>Value of an additional field: from TaskFieldValues, else from Data.</summary>
        public string GetAttribute(int fieldId)
        {
            var v = TaskFieldValues.FirstOrDefault(x => x.FieldId == fieldId && !x.IsDeleted);
            if (v != null)
                return v.Value ?? v.ComboboxId?.ToString() ?? v.NumericValue?.ToString(CultureInfo.InvariantCulture)
                    ?? v.DateValue?.ToString(CultureInfo.InvariantCulture) ?? v.BitValue?.ToString().ToLower() ?? string.Empty;
            return Data?.Elements("field").FirstOrDefault(e => (string)e.Attribute("id") == fieldId.ToString())?.Value ?? string.Empty;
        }

        public string GetAttribute(int fieldId, TaskTypeField field) => GetAttribute(field?.Id ?? fieldId);

        /// <summary>The value; a date field is given in the user's time zone.</summary>
        public string GetAttribute(int fieldId, TaskTypeField field, string timeZoneId, string systemPath = null, bool plain = false)
        {
            var v = GetAttribute(fieldId, field);
            if (field?.FieldType == FieldType.Date && !string.IsNullOrEmpty(v)
                && (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) || DateTime.TryParse(v, out d)))
                return d.ConvertToTimeZone(timeZoneId).ToDateString();
            return v;
        }

        #endregion

        #region Notifications and lifetimes

        /// <summary>Sends the notifications of the changes collected by ChangesObserver; isNew adds the assignment to the new task.</summary>
        public void ProcessNotifications(bool isNew, AlraNixDataContext dc, string comment)
        {
            var events = ChangesObserver.NotificationEvent;
            if (isNew) events |= NotificationEvent.AssignToTask;
            if (events == NotificationEvent.None) return;
            NotificationSender.ProcessNotification(dc, this, comment ?? string.Empty, events, ChangesObserver.UpdatedColumns);
        }

        private static bool SeesPrivate(User user) => user?.Role != null && user.Role.TypeId == (int)RoleType.Executor;

        private static string LifetimeLine(TaskLifetime l, string timeZoneId) =>
            $"{FormatHelper.ConvertToTimeZone(l.Date, timeZoneId):dd.MM.yyyy HH:mm} {l.User?.Name ?? "AlraNix"}: {FormatHelper.RemoveTags(l.Comments)}";

        private static IEnumerable<TaskLifetime> Comments(IEnumerable<TaskLifetime> lifetimes, User user) =>
            lifetimes.Where(l => !string.IsNullOrEmpty(l.Comments) && (l.IsPublic || SeesPrivate(user))).OrderByDescending(l => l.Date);

        /// <summary>Comments of each task, newest first, one per line.</summary>
        public static Dictionary<int, string> GetLifetimesString(IEnumerable<TaskLifetime> lifetimes, User user, int[] taskIds)
        {
            var list = lifetimes.ToList();
            return taskIds.Distinct().ToDictionary(id => id, id => string.Join(Environment.NewLine,
                Comments(list.Where(l => l.TaskId == id), user).Select(l => LifetimeLine(l, user?.TimeZone))));
        }

        /// <summary>Same as GetLifetimesString, html-encoded with line breaks.</summary>
        public static Dictionary<int, string> GetLifetimes(IEnumerable<TaskLifetime> lifetimes, User user, int[] taskIds) =>
            GetLifetimesString(lifetimes, user, taskIds).ToDictionary(p => p.Key, p => WebUtility.HtmlEncode(p.Value).Replace(Environment.NewLine, "<br/>"));

        public static string GetLifetimeString(AlraNixDataContext dc, User user, int taskId, string timeZoneId) =>
            string.Join(Environment.NewLine, Comments(dc.TaskLifetimes.Include(l => l.User).Where(l => l.TaskId == taskId).ToList(), user)
                .Select(l => LifetimeLine(l, timeZoneId)));

        /// <summary>The comments as html, each wrapped into the given link.</summary>
        public static string GetLifetime(AlraNixDataContext dc, User user, int taskId, string linkStart, string linkEnd, string timeZoneId) =>
            string.Join("<br/>", Comments(dc.TaskLifetimes.Include(l => l.User).Where(l => l.TaskId == taskId).ToList(), user)
                .Select(l => linkStart + WebUtility.HtmlEncode(LifetimeLine(l, timeZoneId)) + linkEnd));

        #endregion

        /// <summary>Messages gathered while the task is processed; not stored.</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped] public List<TaskLogMessage> Log { get; set; } = new List<TaskLogMessage>();

        /// <summary>A new, unsaved task with the same service, type, texts, people, categories, assets and fields,
        /// created now in the first initial status of the task's workflow (else in its current status).</summary>
        public Task Copy(AlraNixDataContext dc)
        {
            var task = dc.Tasks.CreateProxy();
            task.Name = Name; task.Description = Description; task.CreatorId = CreatorId; task.IssuerId = IssuerId;
            task.ServiceId = ServiceId; task.TypeId = TypeId; task.PriorityId = PriorityId; task.ParentId = ParentId;
            task.ExecutorGroupId = ExecutorGroupId; task.MassIncidents = MassIncidents; task.DataMapped = DataMapped;
            task.Created = DateTime.Now; task.Changed = task.Created;
            task.StatusId = GetWorkflow(dc)?.WorkflowStatuses.Where(s => s.Status.IsInitial).Select(s => (int?)s.StatusId).FirstOrDefault() ?? StatusId;
            task.Executors = Executors; task.Participants = Participants; task.Categories = Categories; task.Assets = Assets;
            task.TaskExecutors.AddRange(TaskExecutors.Select(e => new TaskExecutor { UserId = e.UserId }));
            task.TaskParticipants.AddRange(TaskParticipants.Select(e => new TaskParticipant { UserId = e.UserId }));
            task.TaskCategories.AddRange(TaskCategories.Select(c => new TaskCategory { CategoryId = c.CategoryId }));
            task.TaskAssets.AddRange(TaskAssets.Select(a => new TaskAsset { AssetId = a.AssetId }));
            task.TaskFieldValues.AddRange(TaskFieldValues.Where(v => v.DeleteDate == null).Select(v => new TaskFieldValues { FieldId = v.FieldId, Value = v.Value, NumericValue = v.NumericValue, DateValue = v.DateValue, BitValue = v.BitValue, ComboboxId = v.ComboboxId }));
            return task;
        }
    }
}
