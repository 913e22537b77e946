using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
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
	/// Saving a task: create, edit, status, SLA.
	/// </summary>
	public partial class TaskService
	{
		public TaskService(ISettingsService settingsService, ITaskFileService fileTaskService, ITaskAutoAssignService taskAutoAssignService, IMapper mapper)
		{
			_settingsService = settingsService;
			_fileTaskService = fileTaskService;
			_taskAutoAssignService = taskAutoAssignService;
			_mapper = mapper;
			_taskCallEventService = new TaskCallEventService();
		}

		public ITaskSubmitModel GetTaskSubmitModel(Task task)
		{
			var m = new TaskSubmitModel { Changed = task.Changed, Comment = task.Comment, TaskRepeatRuleId = task.TaskRepeatRuleId };
			CopyTaskFields(task, m);
			m.ExecutorIds = task.TaskExecutors.Select(e => e.UserId).ToArray();
			m.ParticipantIds = task.TaskParticipants.Select(e => e.UserId).ToArray();
			m.CategoryIds = task.TaskCategories.Select(e => e.CategoryId).ToArray();
			m.AssetIds = task.TaskAssets.Select(e => e.AssetId).ToArray();
			m.CoordinatorIds = new int[0];
			return m;
		}

		private static void CopyTaskFields(ITask from, ITask to)
		{
			to.Id = from.Id; to.Name = from.Name; to.Description = from.Description; to.CreatorId = from.CreatorId; to.PriorityId = from.PriorityId;
			to.StatusId = from.StatusId; to.ServiceId = from.ServiceId; to.ParentId = from.ParentId; to.Deadline = from.Deadline;
			to.ResolutionTimeLeft = from.ResolutionTimeLeft; to.CompletionStatus = from.CompletionStatus; to.ReactionDate = from.ReactionDate;
			to.TypeId = from.TypeId; to.EvaluationId = from.EvaluationId; to.MassIncidents = from.MassIncidents; to.ReactionDateFact = from.ReactionDateFact;
			to.ResolutionDateFact = from.ResolutionDateFact; to.ExecutorGroupId = from.ExecutorGroupId; to.CreatorIP = from.CreatorIP; to.Escalated = from.Escalated;
		}

		public virtual async Task<UpdateTaskResult> UpdateTask(AlraNixDataContext dc, Task task, TaskSubmitEnums.SubmitFrom submitFrom, ITaskSubmitModel submitModel,
			IAlraNixPrincipal principal, bool oldBrowser = true, bool recalculateFromApi = false, bool isFromApi = false, bool tryMainFiled = false)
		{
			if (task == null) throw new ArgumentNullException(nameof(task));
			if (submitModel == null) throw new ArgumentNullException(nameof(submitModel));
			var identity = principal?.Identity as IAlraNixIdentity ?? throw new System.Security.SecurityException("User not logged in the system");
			var create = task.Id <= 0;
			if (create && !dc.Tasks.Local.Contains(task)) dc.Tasks.Add(task);
			task.ChangesObserver.MergeBlocksChanged(submitModel.BlocksChanged);
			var result = new UpdateTaskResult { Task = task, ComplexOrderExceptions = new List<string>() };
			var changes = default(ChangesForLifetime);
			var events = NotificationEvent.None;
			var columns = UpdatedColumns.None;
			var editor = await dc.Users.FirstAsync(u => u.Id == identity.Id);

			if (!create && submitModel.Changed.HasValue && task.Changed.HasValue && Math.Abs((submitModel.Changed.Value - task.Changed.Value).TotalSeconds) > 1)
				throw new ConcurrentTaskException(string.Format(ResourceHelper.GeneralResource("Task.ConcurrentTaskException"), task.Editor?.Name ?? "AlraNix", task.Changed.ConvertToTimeZone(identity.TimeZoneId).ToDateString()));
			if (!create && !CanEdit(dc, identity, task.Id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, editor, false)
				&& !dc.TaskParticipants.Any(tp => tp.UserId == identity.Id && tp.TaskId == task.Id)
				&& !dc.Coordinators.Any(c => c.UserId == identity.Id && c.CoordinationListId == task.ActiveCoordinationListId))
				throw new AlraNixWebException(403);

			var oldStatusId = task.StatusId;
			var oldTypeId = task.TypeId;
			var oldCreatorId = task.CreatorId;
			var oldFiles = task.Files;
			var oldDeadline = task.Deadline;
			if (submitModel.IsCoordinated) submitModel.StatusId = oldStatusId;
			var oldStatus = oldStatusId <= 0 ? null : await dc.Status.FirstOrDefaultAsync(s => s.Id == oldStatusId);

			bool deadlineChanged = false, reactionChanged = false, serviceChanged = false, typeChanged = false;
			PropertyChangedEventHandler watch = (s, e) =>
			{
				switch (e.PropertyName.ToLower())
				{
					case "deadline": deadlineChanged = true; break;
					case "reactiondate": reactionChanged = true; break;
					case "serviceid": serviceChanged = !create; break;
					case "typeid": typeChanged = !create; break;
				}
			};
			var eventTask = !create && _taskCallEventService.Enabled ? _taskCallEventService.ConvertToEventTask(task, null) : null;
			var newServiceId = submitModel.ServiceId > 0 ? submitModel.ServiceId : task.ServiceId;
			var service = await dc.Services.FirstOrDefaultAsync(s => s.Id == newServiceId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.ServicesNotSpecified"));
			var serviceUser = await dc.ServiceUserSimplyViews.Include(su => su.Role).FirstOrDefaultAsync(su => su.ServiceId == newServiceId && su.UserId == identity.Id && !su.IsDeleted)
				?? throw new AlraNixWebException(403);
			var taskType = await dc.TaskTypes.FirstOrDefaultAsync(t => t.Id == (submitModel.TypeId > 0 ? submitModel.TypeId : task.TypeId))
				?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.ServicesNotSpecified"));
			bool FieldChanged(string block) => create || submitModel.BlocksChanged == null || submitModel.BlocksChanged.Contains(block);

			// The main fields the role may not change are put back from the task; the statuses it may move to are read before the move.
			var mainFields = dc.GetTaskTypeMainFieldPermissions(taskType.Id, serviceUser.RoleId);
			if (!create)
				TaskMappingHelper.ValidateSubmitModel(submitModel, task, Enum.GetValues<TaskMainFieldsEnum>().ToDictionary(f => (int)f, f => GetTaskFileRights(mainFields.FirstOrDefault(p => p.Field == f), false, true, false).DisplayType == FieldDisplayType.Edit),
					oldStatus, identity, task.ServiceId == newServiceId && task.TypeId == taskType.Id, isFromApi);
			var statuses = create ? null : GetWorkflowStatuses(dc, task.Id, 0, task.ServiceId, principal);
			task.PropertyChanged += watch;
			var comment = submitModel.CurrentComment;
			task.Name = FormatHelper.RemoveTags(submitModel.Name);
			task.Description = submitModel.Description;
			if (submitModel.CreatorId > 0) task.CreatorId = submitModel.CreatorId;
			else if (create) task.CreatorId = identity.Id;
			if (submitModel.PriorityId > 0) task.PriorityId = submitModel.PriorityId;
			else if (create) task.PriorityId = service.DefaultPriorityId ?? dc.Priorities.OrderBy(p => p.SortOrder).Select(p => p.Id).First();
			task.ServiceId = newServiceId;
			task.TypeId = taskType.Id;
			task.ParentId = submitModel.ParentId;
			if (FieldChanged(TaskSubmitEnums.deadline) || submitModel.Deadline.HasValue) task.Deadline = submitModel.Deadline ?? task.Deadline;
			if (submitModel.ReactionDate.HasValue) task.ReactionDate = submitModel.ReactionDate;
			task.ReactionDateFact = submitModel.ReactionDateFact ?? task.ReactionDateFact;
			task.ResolutionDateFact = submitModel.ResolutionDateFact ?? task.ResolutionDateFact;
			task.CompletionStatus = submitModel.CompletionStatus;
			var evaluationId = submitModel.EvaluationId ?? task.EvaluationId;
			task.MassIncidents = submitModel.MassIncidents;
			task.ExecutorGroupId = submitModel.ExecutorGroupId;
			task.Escalated = submitModel.Escalated ?? task.Escalated;
			task.TaskRepeatRuleId = submitModel.TaskRepeatRuleId ?? task.TaskRepeatRuleId;
			if (create) task.CreatorIP = submitModel.CreatorIP;
			task.StatusId = submitModel.StatusId > 0 ? submitModel.StatusId : task.StatusId;
			if (task.StatusId <= 0) task.StatusId = dc.Status.Where(s => s.IsInitial).OrderBy(s => s.SortOrder).Select(s => s.Id).First();
			task.PropertyChanged -= watch;
			if (create && submitFrom != TaskSubmitEnums.SubmitFrom.Api && (submitModel.BlocksChanged == null || !submitModel.BlocksChanged.Contains(TaskSubmitEnums.deadline)))
				deadlineChanged = false;
			if (string.IsNullOrWhiteSpace(task.Name) && !string.IsNullOrWhiteSpace(task.Description))
				task.Name = task.Description.Substring(0, Math.Min(59, task.Description.Length));

			var settings = new TaskTypeCommonSettigs(dc, task.TypeId);
			task.Now = DateTime.Now;
			task.Editor = editor;
			task.EditorId = editor.Id;
			task.Changed = task.Now;
			task.Creator = await dc.Users.FirstAsync(u => u.Id == task.CreatorId);
			if (create)
			{
				task.Created = task.Now;
				task.IssuerId ??= identity.Id;
				if (!CanEdit(dc, identity, 0, task.CreatorId, task.ExecutorGroupId, task.ServiceId, editor, true)) throw new AlraNixWebException(403);
				if (dc.Services.Any(s => s.ParentId == service.Id && !s.IsArchive))
					throw new Exception(string.Format(ResourceHelper.GeneralResource("Task.CantCreateTaskOnParentService"), service.Name));
				if (service.IsArchive || taskType.IsArchive) throw new Exception(ResourceHelper.GeneralResource("Task.CreateByArchiveException"));
			}
			else if (oldCreatorId != task.CreatorId) changes |= ChangesForLifetime.CreatorChanged;
			if (serviceChanged && settings.ResetPriorityOnServiceChange && service.DefaultPriorityId.HasValue) task.PriorityId = service.DefaultPriorityId.Value;
			var statusChanged = create || oldStatusId != task.StatusId;
			task.Service = service;
			task.CurrentStatus = task.Status = await dc.Status.FirstAsync(s => s.Id == task.StatusId);
			if (statusChanged && statuses != null && !statuses.Any(s => s.Id == task.StatusId))
				throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.StatusTransitionNotAllowed"), task.Status.Name));

			if (FieldChanged(TaskSubmitEnums.categoryids) && submitModel.CategoryIds != null)
				SaveCategories(dc, task, submitModel.CategoryIds, ref columns, ref events);
			if (FieldChanged(TaskSubmitEnums.assetids) && submitModel.AssetIds != null)
				SaveAssets(dc, task, submitModel.AssetIds, ref columns);
			if (create && !task.ExecutorGroupId.HasValue)
				SaveExecutorGroupOnCreateTask(dc, task, task.TaskCategories.Select(c => c.CategoryId).ToArray(), ref events);
			if ((FieldChanged(TaskSubmitEnums.taskexecutors) || events.HasFlag(NotificationEvent.ExecutorGroupChanged)) && submitModel.ExecutorIds != null)
				SaveExecutors(dc, task, create && submitModel.ExecutorIds.Length == 0 ? Task.AddDefaultServiceExecutors(dc, task) : submitModel.ExecutorIds, ref events);
			CantChangeStatusOtherThanInitial(dc, task, statusChanged && !create);
			if (FieldChanged(TaskSubmitEnums.taskparticipants) && submitModel.ParticipantIds != null)
				SaveObservers(dc, task, create && submitModel.ParticipantIds.Length == 0 ? Task.AddDefaultServiceObservers(dc, task) : submitModel.ParticipantIds, ref events);
			if (!string.IsNullOrWhiteSpace(submitModel.DeletedFiles))
				DeleteFiles(dc, task, submitModel.DeletedFiles, ref events, ref columns);

			var workflow = task.GetWorkflow(dc);
			if (workflow != null && !dc.WorkflowStatus.Any(w => w.StatusId == task.StatusId && w.WorkflowId == workflow.Id))
				throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.StatusNotBusinessProcessService"), task.Status.Name, service.Name, workflow.Name));
			if (statusChanged && task.Status.IsConcurrence && !submitModel.IsChangeStatusForced)
				StartCoordination(dc, task, submitModel.CoordinatorIds ?? new int[0], identity, ref events);
			else if (!create && submitModel.IsCoordinated && task.Status.IsConcurrence)
				Coordinate(dc, task, identity, ref events);
			else if (!create && task.Status.IsConcurrence && task.ActiveCoordinationList != null && submitModel.CoordinatorIds?.Length > 0 && _settingsService.GetFromDatabase<bool>("ChangeListOfCoordinatorsInCoordinationProcess"))
				ChangeCoordinators(dc, task, submitModel.CoordinatorIds, ref events);
			if (statusChanged && !task.Status.IsConcurrence && task.ActiveCoordinationListId.HasValue)
			{
				// The list that was left ends here; the key is cleared with the reference, which EF does not do for an unloaded one.
				task.ActiveCoordinationList.Closed ??= DateTime.Now;
				task.ActiveCoordinationListId = null;
				task.ActiveCoordinationList = null;
			}

			if (!tryMainFiled)
			{
				CheckCategoryRequired(dc, task, oldStatus, serviceUser.RoleId, taskType.TaskTypeMainFields.FirstOrDefault(f => f.MainField == (int)TaskMainFieldsEnum.Categories), workflow, oldStatusId);
				CheckAssetRequired(dc, task, oldStatus, serviceUser.RoleId, taskType.TaskTypeMainFields.FirstOrDefault(f => f.MainField == (int)TaskMainFieldsEnum.Assets), workflow, oldStatusId);
			}
			if (submitModel.TaskTypeFieldValues != null) SaveAttributes(dc, task, submitModel.TaskTypeFieldValues, serviceUser.RoleId, ref events);
			if (!create && deadlineChanged && service.DeadlineChangeLimit.HasValue
				&& dc.TaskHistories.Where(h => h.TaskId == task.Id && h.Deadline.HasValue).Select(h => h.Deadline).Distinct().Count() > service.DeadlineChangeLimit)
				throw new ArgumentException(ResourceHelper.GeneralResource("Task.DeadlineChangeLimitExceeded"));

			var serviceLevel = task.GetServiceLevel(dc);
			if (_fileTaskService != null && submitModel.FileTokens != null && submitModel.FileTokens.Any())
				_fileTaskService.UploadFiles(dc, task, _settingsService?.GetFromDatabase<int>("maxfilesize") ?? 0, ref events, ref columns, identity, submitModel.FileTokens, false, !create && !string.IsNullOrEmpty(task.Files), true, oldBrowser);
			// The type's required fields (TaskTypeListService's check) and those the transition into the new status requires must hold a value;
			// a field the role can't edit is not asked for.
			var fields = dc.TaskTypeFields.Where(f => f.TypeId == task.TypeId).ToList();
			var filled = task.TaskFieldValues.Where(v => !v.IsDeleted && !string.IsNullOrEmpty(v.Value)).Select(v => v.FieldId).Concat(task.TaskFiles.Where(f => !f.IsDeleted && f.FieldId.HasValue).Select(f => f.FieldId.Value))
				.Concat(fields.Where(f => GetTaskTypeFieldDisplay(f, serviceUser.RoleId, create, true) != FieldDisplayType.Edit).Select(f => f.Id)).ToList();
			var transitionFields = workflow == null || !statusChanged || create ? new List<int>() : dc.WorkflowTransitionRequiredTaskTypeFields.Where(r => r.WorkflowStatusMatrix.WorkflowId == workflow.Id
				&& r.WorkflowStatusMatrix.ToStatusId == task.StatusId && (r.WorkflowStatusMatrix.FromStatusId == null || r.WorkflowStatusMatrix.FromStatusId == oldStatusId) && r.TaskTypeField.TypeId == task.TypeId).Select(r => r.TaskTypeFieldId).ToList();
			if (!new TaskTypeListService(_mapper).CheckTaskTypeRequiredFields(task.TypeId, false, true, identity, null, filled).AddFieldsValid || transitionFields.Any(f => !filled.Contains(f)))
				throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.FieldRequired"),
					string.Join(", ", fields.Where(f => !filled.Contains(f.Id) && (f.IsRequired || transitionFields.Contains(f.Id))).Select(f => f.Name))));
			if (!create && !string.IsNullOrEmpty(submitModel.EditedComment) && submitModel.CommentEditedInTime > 0)
				EditLastComment(dc, identity, task.Id, submitModel.EditedComment, task.Changed ?? DateTime.Now, task.Version, true);
			if (!string.IsNullOrWhiteSpace(comment) && !IsSystemComment(comment)) events |= NotificationEvent.NewComments;
			task.Comment = string.IsNullOrWhiteSpace(comment) ? task.Comment : comment;
			if (!string.IsNullOrWhiteSpace(comment)) task.DateComment = task.Now;
			if (!create) events |= task.ChangesObserver.NotificationEvent;
			if (!create) columns |= task.ChangesObserver.UpdatedColumns;
			AddLifetime(dc, task, oldStatus, identity, comment, submitModel.PrivateComment, ref changes, ref events, false, oldFiles);
			if (submitModel.AddExpenses != null || submitModel.Expenses != null)
				SaveExpenses(dc, task, submitModel.Expenses, submitModel.AddExpenses, serviceUser.Role?.Rate ?? editor.Rate, identity, ref columns, ref events);
			CheckExpendituresRequired(task, settings.ExpendituresRequired && statusChanged && task.Status.IsFinal);
			if (recalculateFromApi) { deadlineChanged = false; reactionChanged = false; }
			SetDeadlineAndReactionDuration(dc, task, serviceLevel, statusChanged, serviceChanged || typeChanged, deadlineChanged, reactionChanged, serviceUser.Role?.TypeId == (int)Role.Types.Executor,
				settings.ResetReactionResolutionOnInitialStatus, (int)settings.ResetReactionResolutionOnServiceChange, oldStatus, typeChanged);
			if (workflow != null) task.SetWorkflowAndServiceLevelChanged(dc, workflow.Id, serviceLevel?.Id ?? 0);
			CheckTaskState(dc, task, workflow, create, serviceChanged, deadlineChanged, submitModel.HasComment, identity, serviceUser.Role, oldStatusId, oldTypeId, ref events);
			if (task.Status.IsFinal && statusChanged) task.Closed = task.Now;
			if (!create && !task.Status.IsFinal && oldStatus != null && oldStatus.IsFinal) task.Closed = null;
			BeforeTaskSubmitChanges(dc, task, dc.GetPermissionsByRole(serviceUser.RoleId), serviceUser, editor, workflow, serviceLevel, principal);

			try
			{
				using (var tr = dc.Database.CurrentTransaction == null ? await dc.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted) : null)
				{
					await dc.SubmitChangesAsync();
					if (submitModel.ChildId > 0)
					{
						var child = dc.Tasks.FirstOrDefault(t => t.Id == submitModel.ChildId);
						if (child != null)
						{
							if (child.ParentId.HasValue) task.ParentId = child.ParentId;
							child.ParentId = task.Id;
							await dc.SubmitChangesAsync();
						}
					}
					if (tr != null) await tr.CommitAsync();
				}
			}
			catch (DbUpdateConcurrencyException)
			{
				var t = await dc.Tasks.AsNoTracking().Where(x => x.Id == task.Id).Select(x => new { x.Editor.Name, x.Changed }).FirstAsync();
				throw new ConcurrentTaskException(string.Format(ResourceHelper.GeneralResource("Task.ConcurrentTaskException"), t.Name ?? "AlraNix", t.Changed.ConvertToTimeZone(identity.TimeZoneId).ToDateString()));
			}
			if (evaluationId.HasValue && evaluationId != task.EvaluationId) EvaluateTask(dc, task, evaluationId.Value, null, identity);
			TaskChildSyncronization(dc, task, create, submitModel.HasComment && submitModel.CommentToAllChild, settings.StatusChildDependOnStatusParent && statusChanged,
				settings.DeadlineChildDependOnDeadlineParent && oldDeadline != task.Deadline, editor, serviceUser.RoleId, identity, comment, submitModel.PrivateComment, events);
			if (!dc.VisitedTasks.Any(v => v.TaskId == task.Id && v.UserId == identity.Id))
			{
				dc.VisitedTasks.Add(new VisitedTask { TaskId = task.Id, UserId = identity.Id, NewComments = false, TaskView = DateTime.Now });
				dc.SubmitChanges();
			}
			AsyncGenerateNotificationMail(task.Id, events, columns, create, comment, submitModel.PrivateComment);
			if (_taskCallEventService.Enabled)
			{
				if (create) _taskCallEventService.OnTaskCreated(task, submitModel);
				else _taskCallEventService.OnTaskUpdated(eventTask, _taskCallEventService.ConvertToEventTask(task, submitModel));
			}
			return result;
		}

		private static bool IsSystemComment(string comment) => comment != null && comment.StartsWith("[SYSTEM]") && comment.EndsWith("[/SYSTEM]");

		protected virtual void CheckCategoryRequired(AlraNixDataContext dc, Task task, Status status, int serviceRoleId, TaskTypeMainField categoryField, Workflow workflow, int oldStatusId)
		{
			if (IsMainFieldRequired(dc, task, serviceRoleId, categoryField, workflow, oldStatusId) && !task.TaskCategories.Any())
				throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.FieldRequired"), ResourceHelper.GeneralResource("Task.Categories")));
		}

		protected virtual void CheckAssetRequired(AlraNixDataContext dc, Task task, Status status, int serviceRoleId, TaskTypeMainField assetField, Workflow workflow, int oldStatusId)
		{
			if (IsMainFieldRequired(dc, task, serviceRoleId, assetField, workflow, oldStatusId) && !task.TaskAssets.Any())
				throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.FieldRequired"), ResourceHelper.GeneralResource("Task.Actives")));
		}

		/// <summary>Required by the field's permission for the role, or by the transition into the task's status.</summary>
		private static bool IsMainFieldRequired(AlraNixDataContext dc, Task task, int serviceRoleId, TaskTypeMainField field, Workflow workflow, int oldStatusId)
		{
			if (field == null) return false;
			if (field.TaskTypeMainFieldPermissions.Any(p => p.RoleId == serviceRoleId && p.IsRequired)) return true;
			return workflow != null && oldStatusId != task.StatusId && dc.WorkflowTransitionRequiredMainFields.Any(r => r.MainField == field.MainField
				&& r.WorkflowStatusMatrix.WorkflowId == workflow.Id && r.WorkflowStatusMatrix.ToStatusId == task.StatusId
				&& (r.WorkflowStatusMatrix.FromStatusId == null || r.WorkflowStatusMatrix.FromStatusId == oldStatusId));
		}

		protected virtual void CheckExpendituresRequired(Task task, bool isExpensesRequired)
		{
			if (isExpensesRequired && !task.TaskExpenses.Any())
				throw new ArgumentException(ResourceHelper.GeneralResource("Task.ExpendituresRequired"));
		}

		/// <summary>Hook for derived services, called just before the changes are written.</summary>
		protected virtual void BeforeTaskSubmitChanges(AlraNixDataContext dc, Task task, string[] permissions, ServiceUserSimplyView serviceUser, User user,
			Workflow workflow, ServiceLevel servicelevel, IAlraNixPrincipal principal)
		{
		}

		public void CantChangeStatusOtherThanInitial(AlraNixDataContext dc, Task task, bool statusChanged)
		{
			if (!statusChanged || task.Status == null || task.Status.IsInitial) return;
			var settings = new TaskTypeCommonSettigs(dc, task.TypeId);
			if (settings.CanChangeStatusOtherThanInitial == CanChangeStatusOtherThanInitialEnum.Executor && !task.TaskExecutors.Any()
				|| settings.CanChangeStatusOtherThanInitial == CanChangeStatusOtherThanInitialEnum.ExecutorOrGroup && !task.TaskExecutors.Any() && task.ExecutorGroupId == null)
				throw new ArgumentException(ResourceHelper.GeneralResource("Task.CantChangeStatusOtherThanInitial"));
		}

		public void CheckTaskState(AlraNixDataContext dc, Task task, Workflow workflow, bool create, bool serviceChanged, bool deadlineChanged,
			bool hasComment, IAlraNixIdentity identity, Role role, int oldStatusId, int oldTypeId, ref NotificationEvent notificationEvent)
		{
			var settings = new TaskTypeCommonSettigs(dc, task.TypeId);
			if (!create && serviceChanged && settings.ChangeServiceCommentRequired && !hasComment)
				throw new ArgumentException(ResourceHelper.GeneralResource("Task.ChangeServiceCommentRequired"));
			if (!create && deadlineChanged && settings.ChangeDeadlineCommentRequired && !hasComment)
				throw new ArgumentException(ResourceHelper.GeneralResource("Task.ChangeDeadlineCommentRequired"));
			if (!create && oldStatusId != task.StatusId)
			{
				var status = task.Status?.Id == task.StatusId ? task.Status : dc.Status.Find(task.StatusId);
				if (status.IsCommentRequired && !hasComment)
					throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.CommentRequired"), status.Name));
				if (workflow != null && !dc.WorkflowStatusMatrixes.Any(m => m.WorkflowId == workflow.Id && (m.FromStatusId == oldStatusId || m.FromStatusId == null) && m.ToStatusId == task.StatusId))
					throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.StatusTransitionNotAllowed"), status.Name));
				notificationEvent |= NotificationEvent.StatusChanged;
				if (status.IsInitial && settings.RemoveParticipantsOnInitialStatus && task.TaskParticipants.Any())
					SaveObservers(dc, task, new int[0], ref notificationEvent);
				ApplyServiceStatusRule(dc, task, ref notificationEvent);
			}
			if (!create && serviceChanged && settings.RemoveExecutorsOnServiceChange && task.TaskExecutors.Any())
				SaveExecutors(dc, task, new int[0], ref notificationEvent);
			if (!create && oldTypeId != task.TypeId) notificationEvent |= NotificationEvent.TaskChanged;
			if (create) notificationEvent |= NotificationEvent.TaskChanged;
		}

		/// <summary>Service status rules: on entering a status drop executors / observers and assign those of the rule.</summary>
		private void ApplyServiceStatusRule(AlraNixDataContext dc, Task task, ref NotificationEvent notificationEvent)
		{
			var rule = dc.ServiceStatusRules.Include(r => r.ServiceStatusRuleExecutors).FirstOrDefault(r => r.ServiceId == task.ServiceId && r.StatusId == task.StatusId);
			if (rule == null) return;
			var executors = rule.ServiceStatusRuleExecutors.Where(e => e.ExecutorId.HasValue).Select(e => e.ExecutorId.Value);
			var observers = rule.ServiceStatusRuleExecutors.Where(e => e.ObserverId.HasValue).Select(e => e.ObserverId.Value);
			var group = rule.ServiceStatusRuleExecutors.Select(e => e.ExecutorGroupId).FirstOrDefault(g => g.HasValue);
			if (group.HasValue && task.ExecutorGroupId != group) { task.ExecutorGroupId = group; notificationEvent |= NotificationEvent.ExecutorGroupChanged; }
			if (rule.DeleteExecutors || executors.Any())
				SaveExecutors(dc, task, (rule.DeleteExecutors ? executors : task.TaskExecutors.Select(e => e.UserId).Union(executors)).ToArray(), ref notificationEvent);
			if (rule.DeleteObservers || observers.Any())
				SaveObservers(dc, task, (rule.DeleteObservers ? observers : task.TaskParticipants.Select(e => e.UserId).Union(observers)).ToArray(), ref notificationEvent);
		}

		public void SetDeadlineAndReactionDuration(AlraNixDataContext dc, Task task, ServiceLevel serviceLevel, bool statusChanged, bool serviceChanged, bool deadlineChanged,
			bool reactionChanged, bool isExecutor, bool resetReactionResolutionOnInitialStatus, int resetReactionResolutionOnServiceChange, Status oldStatus, bool typeChange = false)
		{
			var status = task.Status?.Id == task.StatusId ? task.Status : dc.Status.Find(task.StatusId);
			var schedule = GetSchedule(dc, task.ServiceId);
			var norm = serviceLevel?.ServiceLevelPriorities.FirstOrDefault(p => p.PriorityId == task.PriorityId);
			var create = task.Id == 0;
			var reset = statusChanged && status.IsInitial && resetReactionResolutionOnInitialStatus && !create
				|| serviceChanged && resetReactionResolutionOnServiceChange > 0;
			if (reset)
			{
				task.ReactionDateFact = null;
				task.ResolutionDateFact = null;
				task.ReactionOverdue = null;
				task.ResolutionOverdue = null;
			}
			var start = reset || create ? task.Now : task.Created;
			task.ReactionDuration = norm?.ReactionTime;
			task.ResolutionDuration = norm?.ResolutionTime;
			if (norm != null)
			{
				if (!deadlineChanged && (create || reset || task.Deadline == null || serviceChanged)) task.Deadline = AddWorkingMinutes(schedule, start, norm.ResolutionTime);
				if (!reactionChanged && (create || reset || task.ReactionDate == null || serviceChanged)) task.ReactionDate = AddWorkingMinutes(schedule, start, norm.ReactionTime);
			}
			// reaction is the first move of an executor out of the initial status
			if (!task.ReactionDateFact.HasValue && statusChanged && !create && !status.IsInitial && oldStatus != null && oldStatus.IsInitial)
				task.ReactionDateFact = task.Now;
			if (status.IsFinal && statusChanged && !task.ResolutionDateFact.HasValue) task.ResolutionDateFact = task.Now;
			if (!status.IsFinal && statusChanged && oldStatus != null && oldStatus.IsFinal) task.ResolutionDateFact = null;
			if (status.IsDeadlineAccountingPaused && task.Deadline.HasValue && !task.ResolutionTimeLeft.HasValue)
				task.ResolutionTimeLeft = (schedule?.GetEstimatedTime(task.Now, task.Deadline.Value) ?? (task.Deadline.Value - task.Now)).TotalMinutes;
			else if (!status.IsDeadlineAccountingPaused && oldStatus != null && oldStatus.IsDeadlineAccountingPaused && task.ResolutionTimeLeft.HasValue)
			{
				task.Deadline = AddWorkingMinutes(schedule, task.Now, (int)task.ResolutionTimeLeft.Value);
				task.ResolutionTimeLeft = null;
			}
			task.ReactionTime = CalculateReactionTime(task, schedule);
			task.ResolutionTime = CalculateResolutionTime(task, schedule);
			task.ReactionTimeFact = WorkingMinutes(task.Created, task.ReactionDateFact, schedule);
			task.ResolutionTimeFact = WorkingMinutes(task.Created, task.ResolutionDateFact, schedule);
			if (task.ReactionDate.HasValue) task.ReactionOverdue = (task.ReactionDateFact ?? task.Now) > task.ReactionDate;
			if (task.Deadline.HasValue && !status.IsDeadlineAccountingPaused) task.ResolutionOverdue = (task.ResolutionDateFact ?? task.Now) > task.Deadline;
		}

		/// <summary>Working minutes from creation to the planned reaction; null without a plan.</summary>
		public int? CalculateReactionTime(Task task, Schedule schedule) => WorkingMinutes(task.Created == default ? task.Now : task.Created, task.ReactionDate, schedule);

		/// <summary>Working minutes from creation to the deadline; null without one.</summary>
		public int? CalculateResolutionTime(Task task, Schedule schedule) => WorkingMinutes(task.Created == default ? task.Now : task.Created, task.Deadline, schedule);

		public void SetDeadlineAndReactionDuration(AlraNixDataContext dc, Task task, ServiceLevel serviceLevel)
		{
			var norm = serviceLevel?.ServiceLevelPriorities.FirstOrDefault(p => p.PriorityId == task.PriorityId);
			if (norm == null) return;
			var schedule = GetSchedule(dc, task.ServiceId);
			task.ReactionDuration = norm.ReactionTime;
			task.ResolutionDuration = norm.ResolutionTime;
			task.ReactionDate ??= AddWorkingMinutes(schedule, task.Created, norm.ReactionTime);
			task.Deadline ??= AddWorkingMinutes(schedule, task.Created, norm.ResolutionTime);
		}

		private static int? WorkingMinutes(DateTime from, DateTime? to, Schedule schedule)
		{
			if (!to.HasValue || from == default) return null;
			var span = schedule?.GetEstimatedTime(from, to.Value) ?? (to.Value > from ? to.Value - from : TimeSpan.Zero);
			return (int)Math.Round(span.TotalMinutes);
		}

		private static Schedule GetSchedule(AlraNixDataContext dc, int serviceId) =>
			dc.Services.Where(s => s.Id == serviceId).Select(s => s.Schedule).FirstOrDefault();

		/// <summary>Moment that lies the given working minutes after start by the schedule; plain minutes without one.</summary>
		private static DateTime AddWorkingMinutes(Schedule schedule, DateTime start, int minutes)
		{
			if (schedule == null || minutes <= 0) return start.AddMinutes(Math.Max(minutes, 0));
			var left = TimeSpan.FromMinutes(minutes);
			var day = start.Date;
			for (var i = 0; i < 3660 && left > TimeSpan.Zero; i++, day = day.AddDays(1))
			{
				var h = schedule.GetWorkingHours(day, false);
				if (h?.TimeStart == null || h.TimeEnd == null) continue;
				var parts = new List<Tuple<DateTime, DateTime>>();
				DateTime s = day + h.TimeStart.Value.TimeOfDay, e = day + h.TimeEnd.Value.TimeOfDay;
				if (h.BreakStart.HasValue && h.BreakEnd.HasValue)
				{
					parts.Add(Tuple.Create(s, day + h.BreakStart.Value.TimeOfDay));
					parts.Add(Tuple.Create(day + h.BreakEnd.Value.TimeOfDay, e));
				}
				else parts.Add(Tuple.Create(s, e));
				foreach (var p in parts)
				{
					var from = p.Item1 > start ? p.Item1 : start;
					if (p.Item2 <= from) continue;
					var len = p.Item2 - from;
					if (len >= left) return from + left;
					left -= len;
				}
			}
			return start.AddMinutes(minutes);
		}

		public string GetEstimatedDeadline(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity)
		{
			var task = dc.Tasks.Find(taskId);
			if (task?.Deadline == null) return string.Empty;
			var deadline = task.ResolutionTimeLeft.HasValue ? AddWorkingMinutes(GetSchedule(dc, task.ServiceId), DateTime.Now, (int)task.ResolutionTimeLeft.Value) : task.Deadline.Value;
			return deadline.ConvertToTimeZone(identity.TimeZoneId).ToDateString();
		}

		public DateTime GetEndOfDayWithSchedule(int serviceId, DateTime date, AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			var h = GetSchedule(dc, serviceId)?.GetWorkingHours(date, false);
			return h?.TimeEnd != null ? date.Date + h.TimeEnd.Value.TimeOfDay : date.Date.AddDays(1).AddMinutes(-1);
		}
	}
}
