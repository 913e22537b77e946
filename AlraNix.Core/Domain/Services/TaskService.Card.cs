using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// The task card and its parts: view model, statuses, priorities, lifetime, files, SLA information.
	/// </summary>
	public partial class TaskService
	{
		public virtual async Task<ITaskViewModel> GetTaskViewModelAsync(AlraNixDataContext dc, Task dbTask, int? copyTaskId, ITaskSubmitModel submitModel,
			IAlraNixPrincipal principal, bool error = false, int maxExecutors = 5, int maxObservers = 5)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var create = dbTask.Id == 0;
			if (!create && !dbTask.CanView(dc, identity)) throw new AlraNixWebException(403);
			var vm = new TaskViewModel();
			var source = dbTask;
			if (create)
			{
				var copy = copyTaskId > 0 ? await dc.Tasks.FirstOrDefaultAsync(t => t.Id == copyTaskId) : null;
				if (copy != null && copy.CanView(dc, identity))
				{
					CopyTaskFields(copy, dbTask);
					dbTask.Id = 0;
					dbTask.StatusId = 0;
					foreach (var e in copy.TaskExecutors) dbTask.TaskExecutors.Add(new TaskExecutor { Task = dbTask, UserId = e.UserId });
					foreach (var p in copy.TaskParticipants) dbTask.TaskParticipants.Add(new TaskParticipant { Task = dbTask, UserId = p.UserId });
					foreach (var c in copy.TaskCategories) dbTask.TaskCategories.Add(new TaskCategory { Task = dbTask, CategoryId = c.CategoryId });
					foreach (var a in copy.TaskAssets) dbTask.TaskAssets.Add(new TaskAsset { Task = dbTask, AssetId = a.AssetId });
				}
				if (submitModel != null)
				{
					if (submitModel.ServiceId > 0) dbTask.ServiceId = submitModel.ServiceId;
					if (submitModel.TypeId > 0) dbTask.TypeId = submitModel.TypeId;
					if (submitModel.ParentId > 0) dbTask.ParentId = submitModel.ParentId;
					if (!string.IsNullOrEmpty(submitModel.Description)) dbTask.Description = submitModel.Description;
					if (!string.IsNullOrEmpty(submitModel.Name)) dbTask.Name = submitModel.Name;
					if (submitModel.CreatorId > 0) dbTask.CreatorId = submitModel.CreatorId;
				}
				if (dbTask.ServiceId == 0) dbTask.ServiceId = dc.Users.Where(u => u.Id == identity.Id).Select(u => u.DefaultServiceId).FirstOrDefault() ?? 0;
				if (dbTask.CreatorId == 0) dbTask.CreatorId = identity.Id;
				var service = await dc.Services.FirstOrDefaultAsync(s => s.Id == dbTask.ServiceId);
				if (dbTask.TypeId == 0) dbTask.TypeId = dc.ServiceTaskTypes.Where(s => s.ServiceId == dbTask.ServiceId).OrderBy(s => s.TaskType.SortOrder).Select(s => s.TaskTypeId).FirstOrDefault();
				if (dbTask.PriorityId == 0) dbTask.PriorityId = service?.DefaultPriorityId ?? dc.Priorities.OrderBy(p => p.SortOrder).Select(p => p.Id).FirstOrDefault();
				dbTask.Created = dbTask.Now = DateTime.Now;
				var workflow = WorkflowRule.GetWorkflowFromTask(dc, dbTask, null);
				if (dbTask.StatusId == 0)
					dbTask.StatusId = workflow == null
						? dc.Status.Where(s => s.IsInitial).OrderBy(s => s.SortOrder).Select(s => s.Id).FirstOrDefault()
						: dc.WorkflowStatusMatrixes.Where(m => m.WorkflowId == workflow.Id && m.FromStatusId == null).Select(m => m.ToStatusId).FirstOrDefault();
				var level = dbTask.GetServiceLevel(dc);
				dbTask.Deadline ??= dbTask.GetDeadlineByPriority(level);
				dbTask.ReactionDate ??= dbTask.GetReactionDateByPriority(level);
			}
			else if (submitModel != null && submitModel.ServiceOrTaskTypeChanged)
			{
				// Change service: the card shows the chosen service and type, which its save then keeps.
				if (submitModel.ServiceId > 0) dbTask.ServiceId = submitModel.ServiceId;
				if (submitModel.TypeId > 0) dbTask.TypeId = submitModel.TypeId;
			}
			FillTaskViewModel(dc, vm, source, identity);
			if (error && submitModel != null)
			{
				CopyTaskFields(submitModel, vm);
				vm.ExecutorIds = submitModel.ExecutorIds ?? vm.ExecutorIds;
				vm.ObserverIds = submitModel.ParticipantIds ?? vm.ObserverIds;
				vm.CategoryIds = submitModel.CategoryIds ?? vm.CategoryIds;
				vm.AssetIds = submitModel.AssetIds ?? vm.AssetIds;
				vm.CurrentComment = submitModel.CurrentComment;
			}
			vm.ChildId = submitModel?.ChildId;
			vm.FewExecutors = (vm.ExecutorIds?.Length ?? 0) > maxExecutors;
			var ids = (vm.ExecutorIds ?? new int[0]).Concat(vm.ObserverIds ?? new int[0]).Distinct().ToList();
			var users = dc.Users.Where(u => ids.Contains(u.Id)).ToList();
			vm.PossibleExecutors = users.Where(u => vm.ExecutorIds.Contains(u.Id)).Select(u => (UserView)u).ToList();
			vm.PossibleObservers = users.Where(u => vm.ObserverIds.Contains(u.Id)).Select(u => (UserView)u).ToList();
			vm.Statuses = create
				? GetWorkflowData(0, dbTask.ServiceId, dbTask.PriorityId, null, dbTask.StatusId, dbTask.CreatorId, dbTask.TypeId, vm.AssetIds, vm.CategoryIds, dc, identity).Statuses
				: GetWorkflowStatuses(dc, dbTask.Id, vm.Workflow?.Id ?? 0, dbTask.ServiceId, principal);
			vm.Priorities = GetPossiblePriorities(dc, dbTask.Id, principal).Priorities;
			vm.Evaluation = dc.Evaluations.Where(e => !e.isArchive).OrderBy(e => e.Number).ToArray();
			vm.TaskRights = GetTaskRights(vm, create, identity.Id);
			if (!create)
			{
				vm.TaskLifetimeView = GetLifetimeShortView(dc, dbTask.Id, vm.CanEdit, dbTask.ServiceId, principal);
				vm.TaskLifetimeViewFull = GetTaskLifeTimeFull(dbTask.Id, dc, principal);
				// The card's full lifecycle lists the comments in the order set (LastCommentsOnTop); the Full history page keeps the newest on top.
				if (!vm.TaskConfigutation.LastCommentsOnTop) vm.TaskLifetimeViewFull.TaskLifeTimes = vm.TaskLifetimeViewFull.TaskLifeTimes.Reverse().ToList();
				TaskHelper.MarkAsRead(dbTask.Id, dc, identity);
			}
			return vm;
		}

		private static StatusView ToStatusView(Models.Status s) => new StatusView
		{
			Id = s.Id, NameXml = s.NameXml, IsConcurrence = s.IsConcurrence, IsExternal = s.IsExternal, SortOrder = s.SortOrder, Image16 = s.Image16, Image24 = s.Image24,
			IsFinal = s.IsFinal, IsInitial = s.IsInitial, IsFixed = s.IsFixed, IsDeadlineAccountingPaused = s.IsDeadlineAccountingPaused, IsCommentRequired = s.IsCommentRequired
		};

		/// <summary>The fields of the card read from the task and its relations.</summary>
		private void FillTaskViewModel(AlraNixDataContext dc, TaskViewModel vm, Task task, IAlraNixIdentity identity)
		{
			CopyTaskFields(task, vm);
			vm.Path = task.Path; vm.Hours = task.Hours; vm.Price = task.Price; vm.Changed = task.Changed; vm.Created = task.Created; vm.RootId = task.RootId;
			vm.EditorId = task.EditorId; vm.ResolutionOverdue = task.ResolutionOverdue; vm.ReactionOverdue = task.ReactionOverdue; vm.Comment = task.Comment;
			vm.ReactionTimeFact = task.ReactionTimeFact; vm.ResolutionTime = task.ResolutionTime; vm.ResolutionTimeFact = task.ResolutionTimeFact; vm.Closed = task.Closed;
			vm.Data = task.Data; vm.TaskFieldValues = task.TaskFieldValues.Where(v => !v.IsDeleted).Select(v => (TaskFieldValueView)v).ToList(); vm.TaskRepeatRuleId = task.TaskRepeatRuleId; vm.TaskRepeatRule = task.TaskRepeatRule;
			vm.Creator = task.Creator ?? dc.Users.Find(task.CreatorId);
			vm.Editor = task.EditorId.HasValue ? task.Editor ?? dc.Users.Find(task.EditorId.Value) : null;
			vm.Service = task.Service ?? dc.Services.Find(task.ServiceId);
			vm.ServiceFullName = vm.Service?.FullName;
			vm.ServiceBreadCrumbs = vm.Service?.BreadCrumbs;
			vm.Status = task.Status ?? dc.Status.Find(task.StatusId);
			vm.Priority = task.Priority ?? dc.Priorities.Find(task.PriorityId);
			vm.TaskType = task.TaskType ?? dc.TaskTypes.Find(task.TypeId);
			vm.TaskExecutorGroup = task.ExecutorGroupId.HasValue ? task.ExecutorGroup ?? dc.ExecutorGroups.Find(task.ExecutorGroupId.Value) : null;
			vm.ExecutorIds = task.TaskExecutors.Select(e => e.UserId).ToArray();
			vm.ObserverIds = task.TaskParticipants.Select(e => e.UserId).ToArray();
			vm.CategoryIds = task.TaskCategories.Select(c => c.CategoryId).ToArray();
			vm.Categories = task.TaskCategories.Select(c => c.Category ?? dc.Categories.Find(c.CategoryId)).ToList();
			vm.HasCategories = vm.CategoryIds.Length > 0;
			vm.AssetIds = task.TaskAssets.Select(a => a.AssetId).ToArray();
			vm.Assets = dc.Assets.Where(a => vm.AssetIds.Contains(a.Id)).Select(a => new TaskAssetView { Id = a.Id, Name = a.Name, InventoryNumber = a.InventoryNumber, AssetTypeImage16 = a.AssetType.Image16 }).ToList();
			vm.HasAssets = vm.AssetIds.Length > 0;
			vm.TaskFiles = task.Id == 0 ? new List<TaskFileView>() : dc.TaskFiles.Where(f => f.TaskId == task.Id && !f.IsDeleted)
				.Select(f => new TaskFileView { Id = f.Id, Name = f.Name, Created = f.Created, FieldId = f.FieldId, UserName = f.User.Name }).ToList();
			// The files of the type's File fields are listed by their field, not among the task's attachments.
			vm.TaskTypeFieldFiles = vm.TaskFiles.Where(f => f.FieldId != null).ToList();
			vm.TaskFiles = vm.TaskFiles.Where(f => f.FieldId == null).ToList();
			vm.TaskExpenses = task.TaskExpenses.Select(e => new TaskExpenseView { Id = e.Id, UserId = e.UserId, Date = e.Date, Minutes = e.Minutes, Rate = e.Rate, Comments = e.Comments, UserName = e.User?.Name }).ToList();
			vm.TimeZoneId = identity.TimeZoneId; vm.identityId = identity.Id;
			vm.ServiceRole = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == task.ServiceId && su.UserId == identity.Id && !su.IsDeleted).Select(su => su.Role).FirstOrDefault();
			vm.Permissions = vm.ServiceRole != null ? dc.GetPermissionsByRole(vm.ServiceRole.Id) : new string[0];
			vm.IsExecutor = vm.ExecutorIds.Contains(identity.Id);
			vm.IsObserver = vm.ObserverIds.Contains(identity.Id);
			vm.IsCoordinator = task.ActiveCoordinationList != null && task.ActiveCoordinationList.Coordinators.Any(c => c.UserId == identity.Id && !c.IsIncluded);
			vm.CoordinationListId = task.ActiveCoordinationListId;
			vm.CanEdit = task.Id == 0 || CanEdit(dc, identity, task.Id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, dc.Users.Find(identity.Id), false);
			vm.ReadOnly = !vm.CanEdit;
			vm.Workflow = task.GetWorkflow(dc);
			vm.ServiceLevel = task.ServiceLevel ?? task.GetServiceLevel(dc);
			vm.TypeSettingsValues = new TaskTypeCommonSettigs(dc, task.TypeId);
			vm.TaskTypeFields = dc.TaskTypeFields.Where(f => f.TypeId == task.TypeId).ToList();
			vm.TaskTypeComboBoxes = TaskTypeComboBox.GetActuals(dc).Where(c => c.TaskTypeField.TypeId == task.TypeId).ToList();
			vm.TaskMainFieldsPermissions = vm.ServiceRole != null ? dc.GetTaskTypeMainFieldPermissions(task.TypeId, vm.ServiceRole.Id) : new List<TaskMainFieldsPermissionView>();
			vm.TaskTree = task.Id == 0 ? new List<TaskTreeView>() : GetTaskTreeView(task.Id, true, dc, identity);
			var ts = vm.TypeSettingsValues;
			bool B(string key) => _settingsService.GetFromDatabase<bool>(key);
			vm.TaskConfigutation = new TaskViewConfiguration
			{
				TaskHasChild = task.Id > 0 && dc.Tasks.Any(t => t.ParentId == task.Id),
				TaskHasSibling = task.ParentId.HasValue && dc.Tasks.Any(t => t.ParentId == task.ParentId && t.Id != task.Id),
				IsMassIncedentEnabled = ts.MassIncident, LastCommentsOnTop = B("LastCommentsOnTop"), IsFullLifeCycle = B("FullInfoInLifeCycle"),
				ChangeStatusWhenAssignExecutor = _settingsService.GetFromDatabase("ChangeStatusWhenAssignExecutor"),
				OneCategoryOnTicket = ts.OneCategoryOnTicket, OneExecutorOnTicket = ts.OneExecutorOnTicket, ExecutorsFromExecutorGroup = ts.ExecutorsFromExecutorGroup,
				ExecutorWithoutRightOfRefusal = ts.ExecutorWithoutRightOfRefusal, CommentAboveLifeTime = B("CommentAboveLifeTime"), ExpendituresRequired = ts.ExpendituresRequired,
				MaxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5, MaxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5,
				ChangeListOfCoordinatorsInCoordinationProcess = B("ChangeListOfCoordinatorsInCoordinationProcess"), BlockTaskCreate = B("BlockTaskCreate"),
				WorkflowDefinitionRule = _settingsService.GetFromDatabase("WorkflowDefinitionRule") ?? "", ServiceLevelDefinitionRule = _settingsService.GetFromDatabase("ServiceLevelDefinitionRule") ?? "",
				HideComplete = !B("ShowCompleteFieldFromTaskForm"), HasCategories = vm.HasCategories
			};
			TaskFieldRights R(TaskMainFieldsEnum f) => GetTaskFileRights(vm.TaskMainFieldsPermissions.FirstOrDefault(p => p.Field == f), task.Id == 0, vm.CanEdit, false);
			vm.TaskRights = new TaskRights { Name = R(TaskMainFieldsEnum.Name), Description = R(TaskMainFieldsEnum.Description) };
		}

		public bool CanView(AlraNixDataContext dc, int taskId, User dbUser, string[] permissions, bool massIncidents)
		{
			if (dc.vw_TaskUsers.Any(tu => tu.TaskId == taskId && tu.UserId == dbUser.Id)) return true;
			var serviceId = dc.Tasks.Where(t => t.Id == taskId).Select(t => t.ServiceId).FirstOrDefault();
			return dc.ServiceUserSimplyViews.Any(su => su.ServiceId == serviceId && su.UserId == dbUser.Id && !su.IsDeleted && (massIncidents || su.Role.TypeId == (int)Role.Types.Executor));
		}

		public TaskPossiblePriorities GetPossiblePriorities(AlraNixDataContext dc, int taskId, IAlraNixPrincipal principal)
		{
			var task = taskId > 0 ? dc.Tasks.Find(taskId) : null;
			var level = task?.ServiceLevel ?? task?.GetServiceLevel(dc);
			var priorities = dc.Priorities.OrderBy(p => p.SortOrder).ToList();
			if (level != null && level.ServiceLevelPriorities.Any())
				priorities = priorities.Where(p => level.ServiceLevelPriorities.Any(lp => lp.PriorityId == p.Id)).ToList();
			return new TaskPossiblePriorities
			{
				TaskId = taskId,
				ServiceLevelId = level?.Id ?? 0,
				TaskInInitialStatus = task == null || task.Status.IsInitial,
				Priorities = priorities.Select(p => new PriorityView { Id = p.Id, NameXml = p.NameXml, Image16 = p.Image16, DescriptionXml = p.DescriptionXml }).ToList()
			};
		}

		public TaskPossibleStatuses GetPossibleStatuses(AlraNixDataContext dc, int taskId, int statusId, IAlraNixPrincipal principal)
		{
			var task = dc.Tasks.Find(taskId);
			var settings = new TaskTypeCommonSettigs(dc, task?.TypeId);
			var statuses = task == null ? new StatusView[0] : GetWorkflowStatuses(dc, taskId, task.GetWorkflow(dc)?.Id ?? 0, task.ServiceId, principal);
			return new TaskPossibleStatuses
			{
				TaskId = taskId,
				DependFromChilds = settings.StatusParentDependOnStatusChilds && task != null && dc.Tasks.Any(t => t.ParentId == taskId),
				Statuses = statuses.Where(s => s.Id != statusId).ToList()
			};
		}

		/// <summary>Statuses the user may move the task to by the workflow matrix, the current one first.</summary>
		public StatusView[] GetWorkflowStatuses(AlraNixDataContext dc, int taskId, int workflowId, int serviceId, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var task = dc.Tasks.Find(taskId);
			if (task == null) return new StatusView[0];
			if (workflowId <= 0) workflowId = task.GetWorkflow(dc)?.Id ?? 0;
			var roleId = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == identity.Id && !su.IsDeleted).Select(su => (int?)su.RoleId).FirstOrDefault();
			var roles = task.GetUserRolesOnTask(identity.Id, dc).ToList();
			var rows = dc.WorkflowStatusMatrixes.Include(m => m.ToStatus)
				.Where(m => m.WorkflowId == workflowId && m.FromStatusId == task.StatusId).ToList()
				.Where(m => m.UserId == null && m.RoleId == null && m.FunctionalRoleClassName == null || m.UserId == identity.Id || m.RoleId == roleId
					|| m.FunctionalRoleClassName != null && FunctionalRoleHelper.GetRolesByNames(new[] { m.FunctionalRoleClassName })?.Any(r => r.UsersInRoleQuery(dc, task, task.Creator).Any(u => u.Id == identity.Id)) == true)
				.ToList();
			var current = task.Status ?? dc.Status.Find(task.StatusId);
			var result = new List<StatusView> { ToStatusView(current) };
			foreach (var g in rows.GroupBy(m => m.ToStatusId).Where(g => g.Key != current.Id))
			{
				var v = ToStatusView(g.First().ToStatus);
				var button = g.FirstOrDefault(m => m.Button != null);
				v.IsButton = button != null;
				v.ButtonNameXml = button?.Button;
				v.IsCommentRequired = v.IsCommentRequired == true || g.Any(m => m.IsCommentRequired == true);
				result.Add(v);
			}
			return result.OrderBy(s => s.SortOrder).ToArray();
		}

		public IEnumerable<TaskAttribute> GetTasksAttributes(AlraNixDataContext dc, int[] taskIds, int serviceId, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var visited = dc.VisitedTasks.Where(v => v.UserId == identity.Id && taskIds.Contains(v.TaskId)).Select(v => new { v.TaskId, v.NewComments }).ToList();
			return taskIds.Select(id =>
			{
				var v = visited.FirstOrDefault(x => x.TaskId == id);
				return new TaskAttribute { TaskId = id, NewTask = v == null, NewComment = v != null && v.NewComments };
			}).ToList();
		}

		public SelectServiceViewModel GetSelectServiceViewModel(AlraNixDataContext dc, int? serviceId, int? oldServiceId, int? oldTypeId, bool create, IAlraNixPrincipal principal, bool tariffHasTypes = true)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var serviceIds = dc.ServiceUserSimplyViews.Where(su => su.UserId == identity.Id && !su.IsDeleted && !su.ServiceIsArchive
				&& (!create || su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "createtask"))).Select(su => su.ServiceId).Distinct().ToList();
			var services = dc.Services.Where(s => serviceIds.Contains(s.Id) && !s.IsArchive).OrderBy(s => s.OrderNumber).ToList();
			var types = tariffHasTypes
				? dc.ServiceTaskTypes.Where(st => serviceIds.Contains(st.ServiceId) && !st.TaskType.IsArchive).Include(st => st.TaskType).ToList()
					.Select(st => new ServiceTaskTypeView { Id = st.Id, ServiceId = st.ServiceId, TaskType = new TaskTypeView { Id = st.TaskTypeId, NameXml = st.TaskType.NameXml } }).ToList()
				: new List<ServiceTaskTypeView>();
			return new SelectServiceViewModel
			{
				Create = create,
				SelectedServiceId = serviceId,
				OldServiceId = oldServiceId,
				OldTypeId = oldTypeId,
				Services = services.Select(s => new ServiceView { Id = s.Id, NameXml = s.NameXml, DescriptionXml = s.DescriptionXml, Path = s.Path, ParentId = s.ParentId, SortOrder = s.OrderNumber, BreadCrumbs = s.BreadCrumbs, IsArchive = s.IsArchive }).ToList(),
				ServiceTaskTypes = types,
				SelectServiceWarning = services.Count == 0 ? ResourceHelper.GeneralResource("Task.NoServicesToCreate") : null
			};
		}

		/// <summary>Checks a reaction / resolution date against the task's creation; returns an error text or an empty string.</summary>
		public string ValidateTaskTimeField(int taskId, int serviceId, DateTime? date, string field, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			if (!date.HasValue) return string.Empty;
			var task = taskId > 0 ? dc.Tasks.Find(taskId) : null;
			var created = task?.Created ?? DateTime.Now;
			if (date.Value < created.AddMinutes(-1)) return ResourceHelper.GeneralResource("Task.DateLessThanCreated");
			if ((field ?? string.Empty).ToLower().Contains("fact") && date.Value > DateTime.Now.AddMinutes(1)) return ResourceHelper.GeneralResource("Task.FactDateInFuture");
			return string.Empty;
		}

		public TaskTimeInfo GetTaskTimeInfo(int taskId, int serviceId, int statusId, DateTime? reactionPlan, DateTime? reactionFact, DateTime? deadline, DateTime? deadlineFact,
			AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var task = dc.Tasks.Find(taskId);
			var schedule = GetSchedule(dc, serviceId);
			var created = task?.Created ?? DateTime.Now;
			TimeSpan? Span(DateTime? to) => to.HasValue ? schedule?.GetEstimatedTime(created, to.Value) ?? (to.Value - created) : null;
			var info = new TaskTimeInfo
			{
				ReactionOverdue = reactionPlan.HasValue ? (reactionFact ?? DateTime.Now) > reactionPlan : null,
				ResolutionOverdue = deadline.HasValue ? (deadlineFact ?? DateTime.Now) > deadline : null,
				ReactionChanged = task != null && task.ReactionDate != reactionPlan,
				ResolutionChanged = task != null && task.Deadline != deadline,
				PlanReactionTime = Span(reactionPlan), FactReactionTime = Span(reactionFact), PlanResolutionTime = Span(deadline), FactResolutionTime = Span(deadlineFact),
				Deadline = deadline, ReactionDate = reactionPlan
			};
			if (task != null && deadlineFact.HasValue)
				info.CleanAndTotalTime = string.Format(ResourceHelper.GeneralResource("Task.NetTimeTotalTime"),
					FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(dc, task, 1)), FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(dc, task, 0)));
			return info;
		}

		/// <summary>Reaction and resolution plan computed again from the given date by the task's service level.</summary>
		public TaskTimeInfo RecalculateReactionResolution(int taskId, int statusId, int serviceId, DateTime? recalculateDate, DateTime? reactionFact, DateTime? deadlineFact,
			AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var task = dc.Tasks.Find(taskId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.TicketNotFound"));
			var start = recalculateDate ?? DateTime.Now;
			var schedule = GetSchedule(dc, serviceId);
			var norm = task.GetServiceLevel(dc)?.ServiceLevelPriorities.FirstOrDefault(p => p.PriorityId == task.PriorityId);
			var reaction = norm != null ? AddWorkingMinutes(schedule, start, norm.ReactionTime) : task.ReactionDate;
			var deadline = norm != null ? AddWorkingMinutes(schedule, start, norm.ResolutionTime) : task.Deadline;
			var info = GetTaskTimeInfo(taskId, serviceId, statusId, reaction, reactionFact, deadline, deadlineFact, dc, principal);
			info.ReactionChanged = info.ResolutionChanged = true;
			return info;
		}

		private List<TaskLifetimeView> GetLifetimeViews(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity, bool lastOnTop)
		{
			var serviceId = dc.Tasks.Where(t => t.Id == taskId).Select(t => t.ServiceId).FirstOrDefault();
			var isClient = !dc.ServiceUserSimplyViews.Any(su => su.UserId == identity.Id && su.ServiceId == serviceId && su.Role.TypeId == (int)Role.Types.Executor);
			var q = dc.TaskLifetimes.Where(l => l.TaskId == taskId && (!isClient || l.IsPublic));
			q = lastOnTop ? q.OrderByDescending(l => l.Date).ThenByDescending(l => l.Id) : q.OrderBy(l => l.Date).ThenBy(l => l.Id);
			return q.Select(l => new TaskLifetimeView
			{
				Id = l.Id, TaskId = l.TaskId, Executors = l.Executors, Participants = l.Participants, IsPublic = l.IsPublic, StatusId = l.StatusId,
				StatusIsConcurrence = l.Status.IsConcurrence, StatusImage16 = l.Status.Image16, NameXml = l.Status.NameXml, Comments = l.Comments, UserName = l.User.Name,
				Changed = l.Date, Creator = l.Creator, TaskCoordinationListsId = l.CoordinationListId, UserId = l.EditorId, AddedFiles = l.AddedFiles, Color = l.Status.Color
			}).ToList();
		}

		public TaskLifetimeShortView GetLifetimeShortView(AlraNixDataContext dc, int taskId, bool edit, int serviceId, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var role = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == identity.Id).Select(su => su.Role).FirstOrDefault();
			var lastOnTop = _settingsService.GetFromDatabase<bool>("LastCommentsOnTop");
			var views = GetLifetimeViews(dc, taskId, identity, lastOnTop);
			var last = (lastOnTop ? views : views.AsEnumerable().Reverse()).FirstOrDefault(v => !string.IsNullOrEmpty(v.Comments));
			var timeout = role?.CommentEditTimeout ?? 0;
			if (last != null && last.UserId == identity.Id && timeout > 0 && last.Changed.AddMinutes(timeout) > DateTime.Now) last.IsCommentEditable = true;
			return new TaskLifetimeShortView
			{
				RoleTypeId = role?.TypeId ?? 0, TaskLifetimes = views, TimeZoneId = identity.TimeZoneId, CanEditLastComment = edit && last?.IsCommentEditable == true, CommentEditTimeout = timeout
			};
		}

		public TaskLifeTimeViewModel GetTaskLifeTimeFull(int id, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var task = dc.Tasks.Find(id);
			if (task == null || !task.CanView(dc, identity)) throw new AlraNixWebException(403);
			var isExecutor = dc.ServiceUserSimplyViews.Any(su => su.ServiceId == task.ServiceId && su.UserId == identity.Id && su.Role.TypeId == (int)Role.Types.Executor);
			var items = dc.TaskLifetimes.Where(l => l.TaskId == id && (isExecutor || l.IsPublic)).OrderByDescending(l => l.Date).ThenByDescending(l => l.Id)
				.Select(l => new TaskLifetimeFullView
				{
					Id = l.Id, TaskId = l.TaskId, TaskLifeTimeId = l.Id, Executors = l.Executors, ExecutorsGroup = l.ExecutorsGroup, Participants = l.Participants,
					IsPublic = l.IsPublic, StatusId = l.StatusId, StatusIsConcurrence = l.Status.IsConcurrence, StatusImage16 = l.Status.Image16, NameXml = l.Status.NameXml,
					Comments = l.Comments, UserName = l.User.Name, Date = l.Date, Changed = l.Date, Creator = l.Creator, TaskCoordinationListsId = l.CoordinationListId,
					UserId = l.EditorId, Files = l.Files, HasLifeTime = true, Color = l.Status.Color
				}).ToList();
			// Each version of the task (TaskHistory) gives its service, priority, deadline and categories to the row of the lifetime
			// record written with it; a version written without one (a change of these) gets its own row when GetTaskLifeTime finds
			// a change against the version before.
			TaskHistory previous = null;
			foreach (var h in dc.TaskHistories.Include(h => h.Service).Include(h => h.Priority).Include(h => h.Creator).Include(h => h.Editor).Include(h => h.ExecutorGroup)
				.Where(h => h.TaskId == id).OrderBy(h => h.Id).ToList())
			{
				var item = items.FirstOrDefault(l => l.HasLifeTime && l.TaskLifeTimeId == h.TaskLifetimeId) ?? new TaskLifetimeFullView
				{
					TaskId = id, Name = h.Name, Description = h.Description, Executors = h.Executors, ExecutorsGroup = h.ExecutorGroup?.Name ?? string.Empty, Participants = h.Participants,
					StatusId = h.StatusId, Creator = h.Creator.Name, Files = h.Files, UserName = h.Editor?.Name, UserId = h.EditorId, Date = h.Changed, Changed = h.Changed
				};
				item.ServiceId = h.ServiceId;
				item.ServiceNameXml = h.Service.NameXml;
				item.PriorityId = h.PriorityId;
				item.PriorityNameXml = h.Priority.NameXml;
				item.Deadline = h.Deadline;
				item.Categories = h.Categories;
				if (h.TaskLifetimeId == null && previous != null && item.GetTaskLifeTime(new StringBuilder(), previous, false, (int)(isExecutor ? RoleType.Executor : RoleType.Client)) != "") items.Add(item);
				previous = h;
			}
			return new TaskLifeTimeViewModel { TaskLifeTimes = items.OrderByDescending(l => l.Date).ToList(), LastOnTop = true, RoleType = isExecutor ? RoleType.Executor : RoleType.Client, IsFullLifeCycle = true };
		}

		public JsonMessage SearchParentTask(string search, int taskId, bool searchById, string[] columns, bool isFullTextSearch, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var query = FilterTasksByUser(dc, dc.Tasks, identity).Where(t => t.Id != taskId);
			if (searchById) query = int.TryParse(search, out var id) ? query.Where(t => t.Id == id) : query.Where(t => false);
			else query = Search(dc, query, search, 50, identity, !isFullTextSearch);
			var data = query.OrderByDescending(t => t.Id).Take(50).Select(t => new { t.Id, t.Name, t.ParentId, t.StatusId, t.ServiceId, t.Created }).ToList();
			return new JsonMessage { Data = data };
		}

		public JsonMessage GetTasksByIds(int[] ids, AlraNixDataContext dc, IAlraNixPrincipal principal, bool reverse = false)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var data = FilterTasksByUser(dc, dc.Tasks.Where(t => ids.Contains(t.Id)), identity)
				.Select(t => new { t.Id, t.Name, t.ParentId, t.StatusId, StatusImage = t.Status.Image16, t.Created }).ToList();
			return new JsonMessage { Data = reverse ? data.OrderByDescending(t => t.Id).ToList() : data.OrderBy(t => t.Id).ToList() };
		}

		/// <summary>Templates the task's related users get, by event and by status change.</summary>
		public TaskNotificationsView GetTaskNotificationsView(int taskId, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var task = dc.Tasks.Find(taskId);
			var user = dc.Users.Find(identity.Id);
			var byEvent = new Dictionary<NotificationEvent, List<NotificationTemplateType>>();
			var byStatus = new Dictionary<Models.Status, List<NotificationTemplateType>>();
			if (task == null || user == null) return new TaskNotificationsView { NotificationTypesOnEvent = byEvent, NotificationTypesOnStatusChange = byStatus };
			foreach (NotificationEvent e in Enum.GetValues(typeof(NotificationEvent)))
			{
				if (e == NotificationEvent.None) continue;
				var types = NotificationSender.NewGetTemplates(dc, user, task, e).Keys.ToList();
				if (types.Count > 0) byEvent[e] = types;
			}
			var workflow = task.GetWorkflow(dc);
			if (workflow != null)
				foreach (var status in dc.WorkflowStatus.Where(w => w.WorkflowId == workflow.Id).Select(w => w.Status).ToList())
				{
					var old = task.StatusId;
					task.StatusId = status.Id;
					var types = NotificationSender.NewGetTemplates(dc, user, task, NotificationEvent.StatusChanged).Keys.ToList();
					task.StatusId = old;
					if (types.Count > 0) byStatus[status] = types;
				}
			return new TaskNotificationsView { NotificationTypesOnEvent = byEvent, NotificationTypesOnStatusChange = byStatus };
		}

		public Tuple<string, Stream> GetTaskFile(AlraNixDataContext dc, int fileId, IAlraNixPrincipal principal)
		{
			var file = dc.TaskFiles.Include(f => f.Task).FirstOrDefault(f => f.Id == fileId) ?? throw new AlraNixWebException(404);
			if (!file.Task.CanView(dc, (IAlraNixIdentity)principal.Identity)) throw new AlraNixWebException(403);
			return Tuple.Create(file.Name, (Stream)new MemoryStream(FileData(file)));
		}

		/// <summary>The file's content: a File field's upload is stored LZMA-packed (TaskFileService.UploadFiles), one sent through the API as it came.</summary>
		private static byte[] FileData(TaskFile file)
		{
			if (file.FieldId == null || file.Data == null) return file.Data ?? new byte[0];
			try
			{
				return LZMA.Extractor.ExtractBytes(file.Data);
			}
			catch
			{
				return file.Data;
			}
		}

		public Stream GetAllTaskFiles(AlraNixDataContext dc, int taskId, IAlraNixPrincipal principal)
		{
			var task = dc.Tasks.Find(taskId) ?? throw new AlraNixWebException(404);
			if (!task.CanView(dc, (IAlraNixIdentity)principal.Identity)) throw new AlraNixWebException(403);
			var ms = new MemoryStream();
			using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
			{
				var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var f in dc.TaskFiles.Where(f => f.TaskId == taskId && !f.IsDeleted).OrderBy(f => f.Id))
				{
					var name = f.Name;
					for (var i = 1; !names.Add(name); i++) name = Path.GetFileNameWithoutExtension(f.Name) + $" ({i})" + Path.GetExtension(f.Name);
					using var s = zip.CreateEntry(name).Open();
					s.Write(FileData(f));
				}
			}
			ms.Position = 0;
			return ms;
		}

		public Task<TaskInfoWorkflowDto> GetTaskInfoWorkflowViewModelAsync(AlraNixDataContext dc, int taskId, int TaskTypeId, int serviceRoleId, EditTokenViewModel editToken,
			IAlraNixPrincipal principal, bool debug = false) =>
			GetTaskInfoAndWorkflowByTaskId(taskId, dc, principal, TaskTypeId, serviceRoleId, debug);

		public async Task<IdName> GetServiceLevel(AlraNixDataContext dc, int taskId)
		{
			var task = await dc.Tasks.FirstOrDefaultAsync(t => t.Id == taskId);
			var level = task == null ? null : task.ServiceLevel ?? task.GetServiceLevel(dc);
			return level == null ? null : new IdName { Id = level.Id, Name = level.Name };
		}
	}
}
