using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Status = AlraNix.Domain.Models.Status;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Status, lifetime, executors, observers, categories and the list (mass) actions.
	/// </summary>
	public partial class TaskService
	{
		public void ChangeStatus(AlraNixDataContext dc, Task task, Status toStatus, User dbUser, IAlraNixIdentity identity, string comment)
		{
			var oldStatus = task.Status ?? dc.Status.Find(task.StatusId);
			if (oldStatus?.Id == toStatus.Id) return;
			var events = NotificationEvent.StatusChanged;
			var changes = default(ChangesForLifetime);
			var workflow = task.GetWorkflow(dc);
			var role = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == task.ServiceId && su.UserId == dbUser.Id).Select(su => su.Role).FirstOrDefault();
			task.Now = DateTime.Now;
			task.StatusId = toStatus.Id;
			task.Status = task.CurrentStatus = toStatus;
			task.Editor = dbUser;
			task.EditorId = dbUser.Id;
			task.Changed = task.Now;
			if (!string.IsNullOrWhiteSpace(comment)) { task.Comment = comment; task.DateComment = task.Now; events |= NotificationEvent.NewComments; }
			CheckTaskState(dc, task, workflow, false, false, false, !string.IsNullOrWhiteSpace(comment), identity, role, oldStatus?.Id ?? 0, task.TypeId, ref events);
			var settings = new TaskTypeCommonSettigs(dc, task.TypeId);
			SetDeadlineAndReactionDuration(dc, task, task.GetServiceLevel(dc), true, false, false, false, role?.TypeId == (int)Role.Types.Executor,
				settings.ResetReactionResolutionOnInitialStatus, (int)settings.ResetReactionResolutionOnServiceChange, oldStatus);
			if (toStatus.IsFinal) task.Closed = task.Now;
			else if (oldStatus?.IsFinal == true) task.Closed = null;
			AddLifetime(dc, task, oldStatus, identity, comment, false, ref changes, ref events);
			dc.SubmitChanges();
			AsyncGenerateNotificationMail(task.Id, events, UpdatedColumns.None, false, comment, false);
		}

		public void AddLifetime(AlraNixDataContext dc, Task task, Status oldStatus, IAlraNixIdentity identity, string comment, bool privateComment,
			ref ChangesForLifetime changesForLifetime, ref NotificationEvent notificationEvent, bool fromAgent = false, string oldFiles = null)
		{
			var create = task.Id == 0;
			var statusChanged = create || oldStatus == null || oldStatus.Id != task.StatusId;
			var usersChanged = (notificationEvent & (NotificationEvent.ExecutorsChanged | NotificationEvent.ParticipantsChanged | NotificationEvent.ExecutorGroupChanged)) != 0;
			var addedFiles = Task.ParseFiles(task.Files).Where(f => !Task.ParseFiles(oldFiles).Any(o => o.Key == f.Key && o.Value == f.Value)).ToList();
			if (!statusChanged && string.IsNullOrWhiteSpace(comment) && !usersChanged && changesForLifetime == default(ChangesForLifetime) && addedFiles.Count == 0) return;
			if (statusChanged) notificationEvent |= create ? NotificationEvent.None : NotificationEvent.StatusChanged;
			var lt = task.TaskLifetimes.LastOrDefault(l => l.Id == 0);
			if (lt == null) task.TaskLifetimes.Add(lt = new TaskLifetime { Task = task });
			lt.Date = task.Now == default ? DateTime.Now : task.Now;
			lt.EditorId = fromAgent ? task.EditorId : identity?.Id ?? task.EditorId;
			lt.Comments = string.IsNullOrWhiteSpace(comment) ? null : comment;
			lt.IsPublic = !privateComment;
			lt.StatusId = statusChanged ? task.StatusId : null;
			if (statusChanged && oldStatus != null && !create)
			{
				lt.OldStatusId = oldStatus.Id;
				lt.OldStatusDate = task.LastStatusChangedDate ?? task.Created;
			}
			if (statusChanged) task.LastStatusChangedDate = lt.Date;
			lt.CoordinationListId = task.ActiveCoordinationListId;
			lt.Creator = task.Creator?.Name;
			if (changesForLifetime.HasFlag(ChangesForLifetime.CreatorChanged)) lt.OldCreatorId = task.CreatorId.ToString();
			lt.Executors = task.Executors;
			lt.Participants = task.Participants;
			lt.ExecutorsGroup = task.ExecutorGroup?.Name ?? (task.ExecutorGroupId.HasValue ? dc.ExecutorGroups.Where(g => g.Id == task.ExecutorGroupId).Select(g => g.Name).FirstOrDefault() : null);
			// The old ids are read from the database, which holds the task as it was before this change is saved.
			lt.OldExecutorsIds = string.Join(",", dc.uf_GetTaskExecutors(task.Id).ToXElement().GetUsers().Select(u => u.Id));
			lt.OldParticipantsIds = string.Join(",", dc.uf_GetTaskObservers(task.Id).ToXElement().GetUsers().Select(u => u.Id));
			lt.OldExecutorGroupMembersIds = string.Join(",", dc.uf_GetTaskExecutorGroupMembers(task.Id).ToXElement().GetUsers().Select(u => u.Id));
			lt.OldExecutorGroupOperatorIds = string.Join(",", dc.uf_GetTaskExecutorGroupOperator(task.Id).ToXElement().GetUsers().Select(u => u.Id));
			lt.Files = task.Files;
			lt.AddedFiles = addedFiles.Count == 0 ? null : string.Join(",", addedFiles.Select(f => f.Key + "| " + f.Value));
		}

		public void SaveExecutors(AlraNixDataContext dc, Task task, int[] executorIds, ref NotificationEvent notificationEvent)
		{
			executorIds = (executorIds ?? new int[0]).Where(i => i > 0).Distinct().ToArray();
			if (new TaskTypeCommonSettigs(dc, task.TypeId).OneExecutorOnTicket && executorIds.Length > 1) executorIds = executorIds.Take(1).ToArray();
			var removed = task.TaskExecutors.Where(e => !executorIds.Contains(e.UserId)).ToList();
			var added = executorIds.Where(id => task.TaskExecutors.All(e => e.UserId != id)).ToList();
			if (removed.Count == 0 && added.Count == 0) return;
			foreach (var e in removed) { task.TaskExecutors.Remove(e); if (task.Id > 0) dc.TaskExecutors.Remove(e); }
			foreach (var id in added) task.TaskExecutors.Add(new TaskExecutor { Task = task, UserId = id, User = dc.Users.Find(id) });
			task.CacheExecutors(dc);
			notificationEvent |= NotificationEvent.ExecutorsChanged;
			if (added.Count > 0) notificationEvent |= NotificationEvent.AssignToTask;
			task.ChangesObserver.ChangedBlocks.Add(Enums.TaskSubmitEnums.taskexecutors);
		}

		public void SaveObservers(AlraNixDataContext dc, Task task, int[] observerIds, ref NotificationEvent notificationEvent)
		{
			observerIds = (observerIds ?? new int[0]).Where(i => i > 0).Distinct().ToArray();
			var removed = task.TaskParticipants.Where(e => !observerIds.Contains(e.UserId)).ToList();
			var added = observerIds.Where(id => task.TaskParticipants.All(e => e.UserId != id)).ToList();
			if (removed.Count == 0 && added.Count == 0) return;
			foreach (var e in removed) { task.TaskParticipants.Remove(e); if (task.Id > 0) dc.TaskParticipants.Remove(e); }
			foreach (var id in added) task.TaskParticipants.Add(new TaskParticipant { Task = task, UserId = id, User = dc.Users.Find(id) });
			task.CacheParticipants(dc);
			notificationEvent |= NotificationEvent.ParticipantsChanged;
			task.ChangesObserver.ChangedBlocks.Add(Enums.TaskSubmitEnums.taskparticipants);
		}

		public void SaveCategories(AlraNixDataContext dc, Task task, int[] categoryIds, ref UpdatedColumns updatedColumns, ref NotificationEvent notificationEvent)
		{
			categoryIds = (categoryIds ?? new int[0]).Where(i => i > 0).Distinct().ToArray();
			if (new TaskTypeCommonSettigs(dc, task.TypeId).OneCategoryOnTicket && categoryIds.Length > 1) categoryIds = categoryIds.Take(1).ToArray();
			var removed = task.TaskCategories.Where(c => !categoryIds.Contains(c.CategoryId)).ToList();
			var added = categoryIds.Where(id => task.TaskCategories.All(c => c.CategoryId != id)).ToList();
			if (removed.Count == 0 && added.Count == 0) return;
			foreach (var c in removed) { task.TaskCategories.Remove(c); if (task.Id > 0) dc.TaskCategories.Remove(c); }
			foreach (var id in added) task.TaskCategories.Add(new TaskCategory { Task = task, CategoryId = id, Category = dc.Categories.Find(id) });
			task.CacheCategories(dc);
			updatedColumns |= UpdatedColumns.CategoriesChanged;
			notificationEvent |= NotificationEvent.TaskChanged;
		}

		private void SaveAssets(AlraNixDataContext dc, Task task, int[] assetIds, ref UpdatedColumns updatedColumns)
		{
			assetIds = (assetIds ?? new int[0]).Where(i => i > 0).Distinct().ToArray();
			var removed = task.TaskAssets.Where(a => !assetIds.Contains(a.AssetId)).ToList();
			var added = assetIds.Where(id => task.TaskAssets.All(a => a.AssetId != id)).ToList();
			if (removed.Count == 0 && added.Count == 0) return;
			foreach (var a in removed) { task.TaskAssets.Remove(a); if (task.Id > 0) dc.TaskAssets.Remove(a); }
			foreach (var id in added) task.TaskAssets.Add(new TaskAsset { Task = task, AssetId = id, Asset = dc.Assets.Find(id) });
			task.CacheAssets(dc);
		}

		public void SaveExecutorGroupOnCreateTask(AlraNixDataContext dc, Task task, int[] categoryIds, ref NotificationEvent notificationEvent)
		{
			var group = _taskAutoAssignService != null
				? _taskAutoAssignService.GetDefaultExecutorGroupOnCreateTask(task.ServiceId, dc, task.Creator?.CompanyId ?? 0, categoryIds ?? new int[0])
				: Task.AddDefaultServiceExecutorGroup(dc, task);
			if (group == null) return;
			task.ExecutorGroupId = group.Id;
			task.ExecutorGroup = group;
			task.CacheExecutorGroup(dc);
			notificationEvent |= NotificationEvent.ExecutorGroupChanged;
		}

		private void DeleteFiles(AlraNixDataContext dc, Task task, string deletedFiles, ref NotificationEvent notificationEvent, ref UpdatedColumns updatedColumns)
		{
			var ids = deletedFiles.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s.Trim(), out var i) ? i : 0).Where(i => i > 0).ToList();
			var files = dc.TaskFiles.Where(f => f.TaskId == task.Id && ids.Contains(f.Id) && !f.IsDeleted).ToList();
			if (files.Count == 0) return;
			foreach (var f in files) { f.IsDeleted = true; f.DeletedDate = DateTime.Now; }
			task.CacheFiles(dc);
			updatedColumns |= UpdatedColumns.FileListChanged;
			notificationEvent |= NotificationEvent.TaskChanged;
		}

		/// <summary>Values of the task type's fields: one actual TaskFieldValues row per field, the old one marked deleted.</summary>
		private void SaveAttributes(AlraNixDataContext dc, Task task, IDictionary<int, string> values, int roleId, ref NotificationEvent notificationEvent)
		{
			var fields = dc.TaskTypeFields.Where(f => f.TypeId == task.TypeId).ToList();
			var changed = false;
			// A field the role may only see, or not see, keeps its stored value whatever is posted.
			foreach (var f in fields.Where(f => values.ContainsKey(f.Id) && GetTaskTypeFieldDisplay(f, roleId, task.Id == 0, true) == FieldDisplayType.Edit))
			{
				// A number typed with a decimal comma is stored with a point, as the user field save does.
				var value = f.FieldType == FieldType.Numeric ? FormatHelper.ToInvariantNumber(values[f.Id]) : values[f.Id];
				var old = task.TaskFieldValues.FirstOrDefault(v => v.FieldId == f.Id && !v.IsDeleted);
				// A File field's input posts an empty value when no file is chosen: the field keeps the names of its files.
				if (old?.Value == value || (old == null || f.FieldType == FieldType.File) && string.IsNullOrEmpty(value)) continue;
				if (old != null) { old.IsDeleted = true; old.DeleteDate = DateTime.Now; }
				var nv = new TaskFieldValues { Task = task, FieldId = f.Id, Value = value };
				if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) nv.NumericValue = d;
				if (DateTime.TryParse(value, out var dt)) nv.DateValue = dt;
				if (bool.TryParse(value, out var b)) nv.BitValue = b;
				if (f.FieldType == FieldType.Select && int.TryParse(value, out var cb)) nv.ComboboxId = cb;
				task.TaskFieldValues.Add(nv);
				changed = true;
			}
			if (changed) notificationEvent |= NotificationEvent.TaskChanged;
		}

		private void SaveExpenses(AlraNixDataContext dc, Task task, ExpensesView[] expenses, ExpensesView addExpenses, decimal? rate, IAlraNixIdentity identity,
			ref UpdatedColumns updatedColumns, ref NotificationEvent notificationEvent)
		{
			var now = DateTime.Now;
			if (expenses != null)
				foreach (var ev in expenses.Where(e => e.Id > 0))
				{
					var ex = task.TaskExpenses.FirstOrDefault(e => e.Id == ev.Id);
					if (ex == null || ex.Minutes == ev.Minutes && ex.Comments == ev.Comments && ex.Date == (ev.Date ?? ex.Date)) continue;
					ex.Minutes = ev.Minutes; ex.Comments = ev.Comments; ex.Date = ev.Date ?? ex.Date; ex.Changed = now; ex.EditorId = identity.Id;
					updatedColumns |= UpdatedColumns.TaskExpensesChanged;
				}
			if (addExpenses != null && addExpenses.Minutes > 0)
			{
				task.TaskExpenses.Add(new TaskExpense
				{
					Task = task, UserId = addExpenses.UserId ?? identity.Id, Date = addExpenses.Date ?? now, Minutes = addExpenses.Minutes, Rate = addExpenses.Rate ?? rate ?? 0,
					Comments = addExpenses.Comments, Created = now, CreatorId = identity.Id
				});
				updatedColumns |= UpdatedColumns.TaskExpensesChanged;
			}
			if (updatedColumns.HasFlag(UpdatedColumns.TaskExpensesChanged))
			{
				task.Hours = Math.Round(task.TaskExpenses.Sum(e => e.Minutes) / 60m, 2);
				notificationEvent |= NotificationEvent.TaskChanged;
			}
		}

		/// <summary>Opens a coordination list of the chosen (or the matrix's) coordinators on entering a coordination status.</summary>
		private void StartCoordination(AlraNixDataContext dc, Task task, int[] coordinatorIds, IAlraNixIdentity identity, ref NotificationEvent notificationEvent)
		{
			var ids = coordinatorIds.Where(i => i > 0).Distinct().ToList();
			if (ids.Count == 0)
			{
				var workflow = task.GetWorkflow(dc);
				if (workflow != null && task.Creator != null)
					ids = GetPossibleCoordinators(dc, task, task.Creator, task.StatusId, workflow.Id).Select(u => u.Id).ToList();
			}
			if (ids.Count == 0) throw new ArgumentException(ResourceHelper.GeneralResource("Task.CoordinatorsNotSpecified"));
			var list = new CoordinationList { Task = task, InitiatorId = identity.Id, Created = DateTime.Now };
			var order = 0;
			foreach (var id in ids) list.Coordinators.Add(new Coordinator { CoordinationList = list, Task = task, UserId = id, SortOrder = order++ });
			dc.CoordinationLists.Add(list);
			task.ActiveCoordinationList = list;
			task.Coordinators = string.Join(", ", dc.Users.Where(u => ids.Contains(u.Id)).Select(u => u.Name));
			notificationEvent |= NotificationEvent.CoordinatorsChanged | NotificationEvent.CurrentCoordinatorsNotification;
		}

		/// <summary>During a coordination (setting ChangeListOfCoordinatorsInCoordinationProcess): the chosen coordinators replace those who have not answered.</summary>
		private void ChangeCoordinators(AlraNixDataContext dc, Task task, int[] coordinatorIds, ref NotificationEvent notificationEvent)
		{
			var list = task.ActiveCoordinationList;
			var ids = coordinatorIds.Where(i => i > 0).Distinct().ToList();
			foreach (var c in list.Coordinators.Where(c => !c.IsIncluded && !ids.Contains(c.UserId)).ToList()) list.Coordinators.Remove(c);
			var order = list.Coordinators.Max(c => c.SortOrder) ?? 0;
			foreach (var id in ids.Where(i => !list.Coordinators.Any(c => c.UserId == i))) list.Coordinators.Add(new Coordinator { CoordinationList = list, Task = task, UserId = id, SortOrder = ++order });
			ids = list.Coordinators.Select(c => c.UserId).ToList();
			task.Coordinators = string.Join(", ", dc.Users.Where(u => ids.Contains(u.Id)).Select(u => u.Name));
			notificationEvent |= NotificationEvent.CoordinatorsChanged | NotificationEvent.CurrentCoordinatorsNotification;
		}

		/// <summary>The current user agrees; when all have agreed the list is closed.</summary>
		private void Coordinate(AlraNixDataContext dc, Task task, IAlraNixIdentity identity, ref NotificationEvent notificationEvent)
		{
			var list = task.ActiveCoordinationList;
			var me = list?.Coordinators.FirstOrDefault(c => c.UserId == identity.Id && !c.IsIncluded);
			if (me == null) return;
			me.IsCoordinated = true;
			me.IsIncluded = true;
			me.Changed = DateTime.Now;
			notificationEvent |= NotificationEvent.TaskCoordinated;
			if (list.Coordinators.All(c => c.IsIncluded)) list.Closed = DateTime.Now;
		}

		public Status ChangeTaskStatus(int taskId, int statusId, string comment, AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			var task = dc.Tasks.Find(taskId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.TicketNotFound"));
			var user = dc.Users.Find(identity.Id);
			if (!CanEdit(dc, identity, taskId, task.CreatorId, task.ExecutorGroupId, task.ServiceId, user, false)) throw new AlraNixWebException(403);
			var status = dc.Status.Find(statusId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.Status"));
			ChangeStatus(dc, task, status, user, identity, comment);
			return status;
		}

		public string ChangeTasksStatuses(int[] taskIds, int statusId, string comment, AlraNixDataContext dc, IAlraNixIdentity identity) =>
			ForEachTask(taskIds, id => ChangeTaskStatus(id, statusId, comment, dc, identity), dc);

		public string ChangeTasksPriorities(int[] taskIds, int priorityId, AlraNixDataContext dc, IAlraNixIdentity identity) => ForEachTask(taskIds, id =>
		{
			var task = dc.Tasks.Find(id);
			var user = dc.Users.Find(identity.Id);
			if (!CanEdit(dc, identity, id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, user, false)) throw new AlraNixWebException(403);
			if (task.PriorityId == priorityId) return;
			task.Now = DateTime.Now;
			task.PriorityId = priorityId;
			task.Editor = user; task.EditorId = user.Id; task.Changed = task.Now;
			var settings = new TaskTypeCommonSettigs(dc, task.TypeId);
			SetDeadlineAndReactionDuration(dc, task, task.GetServiceLevel(dc), false, true, false, false, false, false, (int)settings.ResetReactionResolutionOnServiceChange, task.Status);
			dc.SubmitChanges();
			AsyncGenerateNotificationMail(task.Id, NotificationEvent.TaskChanged, UpdatedColumns.PriorityChanged, false, null, false);
		}, dc);

		/// <summary>Runs the action per task; returns the errors, one line per failed task, or an empty string.</summary>
		private static string ForEachTask(IEnumerable<int> taskIds, Action<int> action, AlraNixDataContext dc)
		{
			var errors = new List<string>();
			foreach (var id in taskIds ?? new int[0])
			{
				try { action(id); }
				catch (Exception ex)
				{
					dc.DiscardChanges();
					errors.Add($"#{id}: {(ex is AlraNixWebException ? ResourceHelper.GeneralResource("Errors.AccessDenied") : ex.Message)}");
				}
			}
			return string.Join("<br/>", errors);
		}

		public void AddComentTaskList(int taskId, int[] taskIds, string comment, IAlraNixIdentity identity)
		{
			using var dc = new AlraNixDataContext();
			var ids = (taskIds ?? new int[0]).Union(taskId > 0 ? new[] { taskId } : new int[0]).Distinct();
			foreach (var id in ids)
			{
				var task = dc.Tasks.Find(id);
				if (task == null || !task.CanView(dc, identity)) continue;
				var events = NotificationEvent.NewComments;
				var changes = default(ChangesForLifetime);
				task.Now = DateTime.Now;
				task.Comment = comment; task.DateComment = task.Now; task.EditorId = identity.Id; task.Changed = task.Now;
				AddLifetime(dc, task, task.Status, identity, comment, false, ref changes, ref events);
				dc.SubmitChanges();
				AsyncGenerateNotificationMail(id, events, UpdatedColumns.None, false, comment, false);
			}
		}

		public bool GetPossibilityAddComment(int taskId, int[] taskIds) => taskId > 0 || taskIds != null && taskIds.Length > 0;

		public string SaveExecutorsToManyTask(int[] taskIds, int[] executorIds, int serviceId, AlraNixDataContext dc, IAlraNixIdentity identity) => ForEachTask(taskIds, id =>
		{
			var task = dc.Tasks.Find(id);
			var user = dc.Users.Find(identity.Id);
			if (!CanEdit(dc, identity, id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, user, false)) throw new AlraNixWebException(403);
			var events = NotificationEvent.None;
			var changes = default(ChangesForLifetime);
			task.Now = DateTime.Now;
			SaveExecutors(dc, task, executorIds, ref events);
			if (events == NotificationEvent.None) return;
			task.EditorId = user.Id; task.Changed = task.Now;
			AddLifetime(dc, task, task.Status, identity, null, false, ref changes, ref events);
			dc.SubmitChanges();
			AsyncGenerateNotificationMail(id, events, UpdatedColumns.None, false, null, false);
		}, dc);

		public string SaveExecutorGroupToManyTask(int[] taskIds, int executorGroupId, int serviceId, AlraNixDataContext dc, IAlraNixIdentity identity) => ForEachTask(taskIds, id =>
		{
			var task = dc.Tasks.Find(id);
			var user = dc.Users.Find(identity.Id);
			if (!CanEdit(dc, identity, id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, user, false)) throw new AlraNixWebException(403);
			int? groupId = executorGroupId > 0 ? executorGroupId : null;
			if (task.ExecutorGroupId == groupId) return;
			var events = NotificationEvent.ExecutorGroupChanged;
			var changes = default(ChangesForLifetime);
			task.Now = DateTime.Now;
			task.ExecutorGroupId = groupId;
			task.ExecutorGroup = groupId.HasValue ? dc.ExecutorGroups.Find(groupId.Value) : null;
			if (task.ExecutorGroup != null) task.CacheExecutorGroup(dc);
			task.EditorId = user.Id; task.Changed = task.Now;
			AddLifetime(dc, task, task.Status, identity, null, false, ref changes, ref events);
			dc.SubmitChanges();
			AsyncGenerateNotificationMail(id, events, UpdatedColumns.None, false, null, false);
		}, dc);

		public void MarkTasksAsRead(int[] taskIds, AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			foreach (var id in taskIds ?? new int[0]) TaskHelper.MarkAsRead(id, dc, identity);
		}

		/// <summary>Deletes the tasks the user may delete (the ones he may edit); returns the deleted ids.</summary>
		public int[] Delete(int[] taskIds, IAlraNixIdentity identity)
		{
			using var dc = new AlraNixDataContext();
			var user = dc.Users.Find(identity.Id);
			var deleted = new List<int>();
			foreach (var task in dc.Tasks.Where(t => taskIds.Contains(t.Id)).ToList())
			{
				if (!CanEdit(dc, identity, task.Id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, user, false)) continue;
				foreach (var child in dc.Tasks.Where(t => t.ParentId == task.Id)) child.ParentId = task.ParentId;
				dc.TaskExecutors.RemoveRange(dc.TaskExecutors.Where(e => e.TaskId == task.Id));
				dc.TaskParticipants.RemoveRange(dc.TaskParticipants.Where(e => e.TaskId == task.Id));
				dc.TaskCategories.RemoveRange(dc.TaskCategories.Where(e => e.TaskId == task.Id));
				dc.TaskAssets.RemoveRange(dc.TaskAssets.Where(e => e.TaskId == task.Id));
				dc.TaskListItems.RemoveRange(dc.TaskListItems.Where(e => e.TaskId == task.Id));
				dc.VisitedTasks.RemoveRange(dc.VisitedTasks.Where(e => e.TaskId == task.Id));
				dc.Tasks.Remove(task);
				deleted.Add(task.Id);
			}
			dc.SubmitChanges();
			if (deleted.Count > 0 && _taskCallEventService.Enabled) _taskCallEventService.OnTaskDeleted(deleted.ToArray());
			return taskIds.Except(deleted).ToArray();
		}

		public JsonMessage EditLastComment(AlraNixDataContext dc, IAlraNixIdentity identity, int taskId, string comment, DateTime changed, int version, bool madeInTime = false)
		{
			var task = dc.Tasks.Find(taskId);
			if (task == null) return new JsonMessage(false) { Description = ResourceHelper.GeneralResource("Task.TicketNotFound") };
			if (!madeInTime && (task.Version != version && version > 0 || task.Changed.HasValue && Math.Abs((task.Changed.Value - changed).TotalSeconds) > 1))
				return new JsonMessage(false) { Description = string.Format(ResourceHelper.GeneralResource("Task.ConcurrentTaskException"), task.Editor?.Name, task.Changed.ToDateString()) };
			var timeout = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == task.ServiceId && su.UserId == identity.Id).Select(su => su.Role.CommentEditTimeout).FirstOrDefault() ?? 0;
			var last = dc.TaskLifetimes.Where(l => l.TaskId == taskId && l.Comments != null).OrderByDescending(l => l.Date).ThenByDescending(l => l.Id).FirstOrDefault();
			if (last == null || last.EditorId != identity.Id || timeout <= 0 || !madeInTime && last.Date.AddMinutes(timeout) < DateTime.Now)
				return new JsonMessage(false) { Description = ResourceHelper.GeneralResource("Task.CommentEditTimeExpired") };
			last.Comments = comment;
			if (task.Comment != null) task.Comment = comment;
			task.Changed = DateTime.Now;
			dc.SubmitChanges();
			return new JsonMessage { Data = task.Changed };
		}

		public Task EvaluateTask(AlraNixDataContext dc, Task task, int evaluationId, string comment, IAlraNixIdentity identity)
		{
			var evaluation = dc.Evaluations.Find(evaluationId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.EvaluationError"));
			var events = NotificationEvent.TaskEvaluated;
			var changes = default(ChangesForLifetime);
			task.Now = DateTime.Now;
			task.EvaluationId = evaluation.Id;
			task.EditorId = identity.Id;
			task.Changed = task.Now;
			var text = $"[SYSTEM]{ResourceHelper.GeneralResource("Task.Evaluation")}: {evaluation.Name}[/SYSTEM]" + comment;
			if (!string.IsNullOrWhiteSpace(comment)) { task.Comment = comment; task.DateComment = task.Now; events |= NotificationEvent.NewComments; }
			AddLifetime(dc, task, task.Status, identity, text, false, ref changes, ref events);
			dc.SubmitChanges();
			AsyncGenerateNotificationMail(task.Id, events, UpdatedColumns.None, false, comment, false);
			return task;
		}

		/// <summary>Evaluation (and optional status) from the e-mail link; returns the message to show.</summary>
		public string ChangeStatusSetMark(string etid, string comment)
		{
			int userId = 0, taskId = 0, evaluationId = 0, statusId = 0;
			var error = TaskHelper.ParseEvaluationFromMailId(etid, ref userId, ref taskId, ref evaluationId, ref statusId);
			if (error != null) return error;
			try
			{
				using var dc = new AlraNixDataContext();
				var task = dc.Tasks.Find(taskId);
				var user = dc.Users.Find(userId);
				if (task == null || user == null || task.CreatorId != userId) return ResourceHelper.GeneralResource("Task.EvaluationError");
				var identity = new MailIdentity(user);
				if (statusId > 0 && task.StatusId != statusId) ChangeStatus(dc, task, dc.Status.Find(statusId), user, identity, comment);
				if (evaluationId > 0) EvaluateTask(dc, task, evaluationId, statusId > 0 ? null : comment, identity);
				return ResourceHelper.GeneralResource("Task.EvaluationSuccess");
			}
			catch (Exception ex) { return ex.Message; }
		}

		public bool IsCommentRequiredForEvaluation(string etid)
		{
			int userId = 0, taskId = 0, evaluationId = 0, statusId = 0;
			if (TaskHelper.ParseEvaluationFromMailId(etid, ref userId, ref taskId, ref evaluationId, ref statusId) != null) return false;
			using var dc = new AlraNixDataContext();
			return statusId > 0 && dc.Status.Any(s => s.Id == statusId && s.IsCommentRequired);
		}

		public bool IsEvaluationInvolved(string etid)
		{
			int userId = 0, taskId = 0, evaluationId = 0, statusId = 0;
			return TaskHelper.ParseEvaluationFromMailId(etid, ref userId, ref taskId, ref evaluationId, ref statusId) == null && evaluationId > 0;
		}

		/// <summary>The identity of the user who answers from an e-mail link.</summary>
		private sealed class MailIdentity : IAlraNixIdentity
		{
			public MailIdentity(User u) { Id = u.Id; RoleId = u.RoleId; CompanyId = u.CompanyId; Name = u.Name; Login = u.Login; TimeZoneId = u.TimeZone; Language = u.CurrentLanguage; }
			public void SetPrincipal(System.Security.Claims.ClaimsPrincipal user, bool rememberMe) { }
			public System.Security.Claims.ClaimsPrincipal GetPrincipal() => null;
			public string[] Roles => new string[0];
			public int Id { get; set; }
			public int RoleId { get; set; }
			public int CompanyId { get; set; }
			public string TimeZoneId { get; set; }
			public string Language { get; set; }
			public string Login { get; set; }
			public string Password { get; set; }
			public decimal? Rate { get; set; }
			public string DbName { get; set; }
			public string Name { get; }
			public string AuthenticationType => "Mail";
			public bool IsAuthenticated => true;
		}

		public DateTime? RemoveExpenses(int id, DateTime changed, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var expense = dc.TaskExpenses.Find(id) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.TicketNotFound"));
			var task = dc.Tasks.Find(expense.TaskId);
			if (expense.UserId != identity.Id && !identity.HasPermissionOnService("editothersexpenses", dc, task.ServiceId)) throw new AlraNixWebException(403);
			if (task.Changed.HasValue && Math.Abs((task.Changed.Value - changed).TotalSeconds) > 1)
				throw new ConcurrentTaskException(string.Format(ResourceHelper.GeneralResource("Task.ConcurrentTaskException"), task.Editor?.Name, task.Changed.ToDateString()));
			task.TaskExpenses.Remove(expense);
			dc.TaskExpenses.Remove(expense);
			task.Hours = Math.Round(task.TaskExpenses.Sum(e => e.Minutes) / 60m, 2);
			task.EditorId = identity.Id;
			task.Changed = DateTime.Now;
			dc.SubmitChanges();
			return task.Changed;
		}

		public void GenerateNotificationMail(string connectionString, int taskId, NotificationEvent notificationEvent, UpdatedColumns updatedColumns, bool create, string comment, bool privateComment)
		{
			if (notificationEvent == NotificationEvent.None && !create) return;
			using var dc = new AlraNixDataContext(connectionString);
			var task = dc.Tasks.Find(taskId);
			if (task == null) return;
			if (create) notificationEvent |= NotificationEvent.AssignToTask;
			NotificationSender.ProcessNotification(dc, task, privateComment ? null : comment, notificationEvent, updatedColumns);
		}

		public void AsyncGenerateNotificationMail(int taskId, NotificationEvent notificationEvent, UpdatedColumns updatedColumns, bool create, string comment, bool privateComment)
		{
			var cs = AlraNixDataContext.ConnectionString;
			System.Threading.Tasks.Task.Run(() =>
			{
				try { GenerateNotificationMail(cs, taskId, notificationEvent, updatedColumns, create, comment, privateComment); }
				catch (Exception ex) { WriteToLogHelper.Log("Ошибка при отправке уведомлений", "Notification error", ex.ToString(), ex.ToString()); }
			});
		}

		public void TaskChildSyncronization(AlraNixDataContext dc, Task task, bool create, bool commentToChildren, bool changeChildStatus, bool changeChildDeadline,
			User dbUser, int serviceRoleId, IAlraNixIdentity identity, string comment = null, bool privatecomment = false, NotificationEvent parentNotificationEvent = NotificationEvent.None)
		{
			if (create || !(commentToChildren || changeChildStatus || changeChildDeadline)) return;
			foreach (var child in dc.Tasks.Where(t => t.ParentId == task.Id).ToList())
			{
				var events = NotificationEvent.None;
				var changes = default(ChangesForLifetime);
				var oldStatus = child.Status;
				child.Now = DateTime.Now;
				if (changeChildDeadline && child.Deadline != task.Deadline) { child.Deadline = task.Deadline; events |= NotificationEvent.TaskChanged; }
				if (changeChildStatus && child.StatusId != task.StatusId && dc.WorkflowStatus.Any(w => w.StatusId == task.StatusId && w.WorkflowId == (child.GetWorkflow(dc) == null ? 0 : child.GetWorkflow(dc).Id)))
				{
					child.StatusId = task.StatusId;
					child.Status = child.CurrentStatus = task.Status;
					if (task.Status.IsFinal) child.Closed = child.Now;
					events |= NotificationEvent.StatusChanged;
				}
				var text = commentToChildren ? comment : null;
				if (!string.IsNullOrWhiteSpace(text)) { child.Comment = text; child.DateComment = child.Now; events |= NotificationEvent.NewComments; }
				if (events == NotificationEvent.None) continue;
				child.EditorId = dbUser.Id; child.Changed = child.Now;
				AddLifetime(dc, child, oldStatus, identity, text, privatecomment, ref changes, ref events);
				dc.SubmitChanges();
				AsyncGenerateNotificationMail(child.Id, events, UpdatedColumns.None, false, text, privatecomment);
			}
		}
	}
}
