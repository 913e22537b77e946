using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// SLA and workflow on the form, rights, hierarchy, categories of many tasks, pickers, reminders.
	/// </summary>
	public partial class TaskService
	{
		public SLAView GetReactionAndResolutionDates(int serviceId, int priorityId, int? taskId, int? creatorId, int? taskTypeId, int[] assetIds, int[] categoryIds,
			AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			var task = taskId > 0 ? dc.Tasks.Find(taskId.Value) : null;
			var level = ServiceLevelRule.GetServiceLevelWithParams(dc, serviceId, creatorId ?? task?.CreatorId ?? identity.Id, taskTypeId ?? task?.TypeId ?? 0, assetIds ?? new int[0], categoryIds ?? new int[0]);
			var norm = level?.ServiceLevelPriorities.FirstOrDefault(p => p.PriorityId == priorityId);
			var view = new SLAView { ServiceLevelName = level?.Name };
			if (norm == null) return view;
			var schedule = GetSchedule(dc, serviceId);
			var start = task?.Created ?? DateTime.Now;
			view.ReactionTime = AddWorkingMinutes(schedule, start, norm.ReactionTime);
			view.ResolutionTime = AddWorkingMinutes(schedule, start, norm.ResolutionTime);
			if (task?.Status != null && task.Status.IsDeadlineAccountingPaused) view.ResolutionTimeLeft = task.ResolutionTimeLeft;
			return view;
		}

		public WorkflowDataView GetWorkflowData(int oldWorkflowId, int serviceId, int priorityId, int? taskId, int statusId, int? creatorId, int? taskTypeId, int[] assetIds,
			int[] categoryIds, AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			var workflow = WorkflowRule.GetWorkflowsWithAssetIds(dc, serviceId, taskTypeId ?? 0, assetIds ?? new int[0], categoryIds ?? new int[0]).FirstOrDefault();
			var view = new WorkflowDataView { WorkflowId = workflow?.Id ?? 0, WorkflowName = workflow?.Name, SelectedStatusId = statusId, Statuses = new StatusView[0] };
			if (workflow == null) return view;
			var inWorkflow = dc.WorkflowStatus.Where(w => w.WorkflowId == workflow.Id).Select(w => w.StatusId).ToList();
			var create = !(taskId > 0);
			var ids = create || !inWorkflow.Contains(statusId)
				? dc.WorkflowStatusMatrixes.Where(m => m.WorkflowId == workflow.Id && m.FromStatusId == null).Select(m => m.ToStatusId).Distinct().ToList()
				: dc.WorkflowStatusMatrixes.Where(m => m.WorkflowId == workflow.Id && m.FromStatusId == statusId).Select(m => m.ToStatusId).Distinct().ToList();
			if (ids.Count == 0) ids = dc.Status.Where(s => s.IsInitial && inWorkflow.Contains(s.Id)).Select(s => s.Id).ToList();
			if (!create && inWorkflow.Contains(statusId) && !ids.Contains(statusId)) ids.Insert(0, statusId);
			view.Statuses = dc.Status.Where(s => ids.Contains(s.Id)).OrderBy(s => s.SortOrder).ToList().Select(ToStatusView).ToArray();
			view.SelectedStatusId = workflow.Id == oldWorkflowId && ids.Contains(statusId) || ids.Contains(statusId) ? statusId : view.Statuses.Select(s => s.Id).FirstOrDefault();
			return view;
		}

		public WorkflowSLAView GetWorkflowAndSLA(TaskFieldEnum field, int oldWorkflowId, int serviceId, int priorityId, int? taskId, int statusId, int? creatorId, int? taskTypeId,
			int[] assetIds, int[] categoryIds, AlraNixDataContext dc, IAlraNixIdentity identity)
		{
			var settings = GetSlaWorkflowSettingsFromDatabase();
			var view = new WorkflowSLAView
			{
				CalculateSLAData = field == TaskFieldEnum.Priority || field == TaskFieldEnum.Service || settings.Item1.Contains(field),
				CalculateWorkflowData = field == TaskFieldEnum.Service || settings.Item2.Contains(field)
			};
			if (view.CalculateSLAData)
				view.SLAData = GetReactionAndResolutionDates(serviceId, priorityId, taskId, creatorId, taskTypeId, assetIds, categoryIds, dc, identity);
			if (view.CalculateWorkflowData)
				view.WorkflowData = GetWorkflowData(oldWorkflowId, serviceId, priorityId, taskId, statusId, creatorId, taskTypeId, assetIds, categoryIds, dc, identity);
			return view;
		}

		/// <summary>The task fields the SLA rule (Item1) and the workflow rule (Item2) are defined by, from the settings.</summary>
		public Tuple<object[], object[]> GetSlaWorkflowSettingsFromDatabase()
		{
			using var dc = new AlraNixDataContext();
			object[] Parse(string value) => Enum.GetValues(typeof(TaskFieldEnum)).Cast<TaskFieldEnum>()
				.Where(f => value != null && value.Contains(f.ToString())).Cast<object>().ToArray();
			return Tuple.Create(Parse(dc.GetSettingByKey(ServiceLevelRule.SettingKey)), Parse(dc.GetSettingByKey(WorkflowRule.SettingKey)));
		}

		public UpdateTaskOnStatusChangeView GetUpdateTaskViewOnStatusChange(int serviceId, int statusId, int creatorId, int? typeid, IAlraNixIdentity identity, AlraNixDataContext dc)
		{
			var rules = GetServiceStatusRuleExecutor(serviceId, dc).Where(r => r.StatusId == statusId).ToList();
			var settings = new TaskTypeCommonSettigs(dc, typeid);
			var executorIds = rules.Where(r => r.ExecutorId.HasValue).Select(r => r.ExecutorId.Value).Distinct().ToList();
			var observerIds = rules.Where(r => r.ObserverId.HasValue).Select(r => r.ObserverId.Value).Distinct().ToList();
			var users = dc.Users.Where(u => executorIds.Contains(u.Id) || observerIds.Contains(u.Id)).ToList();
			var group = rules.FirstOrDefault(r => r.ExecutorGroupId.HasValue);
			return new UpdateTaskOnStatusChangeView
			{
				StatusId = statusId,
				DeleteExecutors = rules.Any(r => r.DeleteExecutors),
				DeleteObservers = rules.Any(r => r.DeleteObservers),
				ExpendituresRequired = settings.ExpendituresRequired && dc.Status.Any(s => s.Id == statusId && s.IsFinal),
				Executors = users.Where(u => executorIds.Contains(u.Id)).Select(u => (UserView)u).ToArray(),
				Observers = users.Where(u => observerIds.Contains(u.Id)).Select(u => (UserView)u).ToArray(),
				ExecutorGroup = group == null ? null : new ExecutorGroupView { Id = group.ExecutorGroupId.Value, Name = group.ExecutorGroupName },
				CanRemoveExecutors = identity.HasPermissionOnService("assignotherexecutors", dc, serviceId),
				CanRemoveObservers = true,
				CanRemoveExecutorGroup = identity.HasPermissionOnService("assignotherexecutors", dc, serviceId)
			};
		}

		public IQueryable<ServiceStatusRuleExecutorView> GetServiceStatusRuleExecutor(int serviceId, AlraNixDataContext dc) =>
			from r in dc.ServiceStatusRules
			where r.ServiceId == serviceId
			from e in r.ServiceStatusRuleExecutors.DefaultIfEmpty()
			select new ServiceStatusRuleExecutorView
			{
				RuleId = r.Id, StatusId = r.StatusId, StatusNameXml = r.Status.NameXml, DeleteExecutors = r.DeleteExecutors, DeleteObservers = r.DeleteObservers,
				ExecutorId = e.ExecutorId, ExecutorIsArchive = e.ExecutorId == null ? null : dc.Users.Where(u => u.Id == e.ExecutorId).Select(u => (bool?)u.IsArchive).FirstOrDefault(),
				ExecutorName = dc.Users.Where(u => u.Id == e.ExecutorId).Select(u => u.Name).FirstOrDefault(),
				ExecutorCompanyName = dc.Users.Where(u => u.Id == e.ExecutorId).Select(u => u.Company.Name).FirstOrDefault(),
				ExecutorGroupId = e.ExecutorGroupId, ExecutorGroupName = dc.ExecutorGroups.Where(g => g.Id == e.ExecutorGroupId).Select(g => g.Name).FirstOrDefault(),
				ObserverId = e.ObserverId, ObserverName = dc.Users.Where(u => u.Id == e.ObserverId).Select(u => u.Name).FirstOrDefault(),
				ObserverCompanyName = dc.Users.Where(u => u.Id == e.ObserverId).Select(u => u.Company.Name).FirstOrDefault(),
				ObserverIsArchive = e.ObserverId == null ? null : dc.Users.Where(u => u.Id == e.ObserverId).Select(u => (bool?)u.IsArchive).FirstOrDefault()
			};

		public bool CanEdit(AlraNixDataContext dc, IAlraNixIdentity identity, int taskId, int creatorId, int? executorGroupId, int serviceId, User dbUser, bool create)
		{
			var su = dc.ServiceUserSimplyViews.Where(s => s.ServiceId == serviceId && s.UserId == identity.Id && !s.IsDeleted).Select(s => new { s.RoleId, s.Role.TypeId }).FirstOrDefault();
			if (su == null) return false;
			var permissions = dc.GetPermissionsByRole(su.RoleId);
			var service = dc.Services.Find(serviceId);
			var isExecutor = taskId > 0 && dc.TaskExecutors.Any(e => e.TaskId == taskId && e.UserId == identity.Id);
			var inGroup = executorGroupId.HasValue && dc.ExecutorGroupExecutors.Any(e => e.ExecutorGroupId == executorGroupId && e.UserId == identity.Id);
			return CanEdit(dc, identity, create, taskId, creatorId, service, dbUser, isExecutor, inGroup, permissions) || !create && su.TypeId == (int)Role.Types.Executor;
		}

		public bool CanEdit(AlraNixDataContext dc, IAlraNixIdentity identity, bool create, int taskId, int creatorId, Service service, User dbUser, bool isInTaskExecutor,
			bool isInExecutorGroup, string[] permissions)
		{
			permissions ??= new string[0];
			if (create) return service != null && !service.IsArchive && (permissions.Contains("createtask") || permissions.Contains("execute"));
			return creatorId == identity.Id || isInTaskExecutor || isInExecutorGroup || permissions.Contains("execute");
		}

		public bool CanAssignSelfExecutor(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity)
		{
			var task = dc.Tasks.Find(taskId);
			return task != null && !task.TaskExecutors.Any(e => e.UserId == identity.Id)
				&& identity.HasPermissionOnService("assignselfexecutor", dc, task.ServiceId) && identity.HasPermissionOnService("execute", dc, task.ServiceId);
		}

		public bool CanAssignExecutor(AlraNixDataContext dc, int taskId, int userId, int? executorgroupid, int? typeId, IAlraNixIdentity identity)
		{
			var task = dc.Tasks.Find(taskId);
			if (task == null) return false;
			var mayExecute = dc.ServiceUserSimplyViews.Any(su => su.ServiceId == task.ServiceId && su.UserId == userId && !su.IsDeleted
				&& su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute"));
			if (!mayExecute) return false;
			if (executorgroupid > 0 && new TaskTypeCommonSettigs(dc, typeId ?? task.TypeId).ExecutorsFromExecutorGroup
				&& !dc.ExecutorGroupExecutors.Any(e => e.ExecutorGroupId == executorgroupid && e.UserId == userId)) return false;
			return identity.HasPermissionOnService(userId == identity.Id ? "assignselfexecutor" : "assignotherexecutors", dc, task.ServiceId);
		}

		public async Task<TaskFieldRights> GetTaskFileRights(SimplyfiedTaskViewModel model, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var roleId = await dc.ServiceUserSimplyViews.Where(su => su.ServiceId == model.ServiceId && su.UserId == identity.Id && !su.IsDeleted).Select(su => (int?)su.RoleId).FirstOrDefaultAsync();
			if (roleId == null) return null;
			var field = dc.GetTaskTypeMainFieldPermissions(model.TypeId, roleId.Value).FirstOrDefault(f => f.Field == TaskMainFieldsEnum.Files);
			var create = model.Id <= 0;
			var canEdit = create || CanEdit(dc, identity, model.Id, dc.Tasks.Where(t => t.Id == model.Id).Select(t => t.CreatorId).FirstOrDefault(), null, model.ServiceId, null, false);
			return GetTaskFileRights(field, create, canEdit, field?.FiedlRolePermision?.CanEdit == true);
		}

		public TaskFieldRights GetTaskFileRights(TaskMainFieldsPermissionView fileField, bool create, bool isCanAddFiles, bool isFieldFullPermission)
		{
			var p = fileField?.FiedlRolePermision;
			var display = fileField == null ? (isCanAddFiles ? FieldDisplayType.Edit : FieldDisplayType.View)
				: p == null ? FieldDisplayType.None
				: (create ? p.CanCreate : isCanAddFiles && (p.CanEdit == true || isFieldFullPermission)) ? FieldDisplayType.Edit : FieldDisplayType.View;
			return new TaskFieldRights
			{
				DisplayType = display, Required = p?.IsRequired == true,
				HasCustomName = !string.IsNullOrEmpty(fileField?.Name), CustomName = fileField?.Name,
				HasHint = !string.IsNullOrEmpty(fileField?.Hint), Hint = fileField?.Hint,
				HasDefaultValue = !string.IsNullOrEmpty(fileField?.DefaultValue), DefaultValue = fileField?.DefaultValue
			};
		}

		public void BindTask(int currentTaskId, int selectedTaskId, AlraNixDataContext dc, IAlraNixPrincipal principal, bool isBindToParent)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var child = dc.Tasks.Find(isBindToParent ? currentTaskId : selectedTaskId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.TicketNotFound"));
			var parent = dc.Tasks.Find(isBindToParent ? selectedTaskId : currentTaskId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.TicketNotFound"));
			if (!child.CanView(dc, identity) || !parent.CanView(dc, identity)) throw new AlraNixWebException(403);
			for (var p = parent; p != null; p = p.ParentId.HasValue ? dc.Tasks.Find(p.ParentId.Value) : null)
				if (p.Id == child.Id) throw new ArgumentException(ResourceHelper.GeneralResource("Task.CyclicBinding"));
			child.ParentId = parent.Id;
			child.EditorId = identity.Id;
			child.Changed = DateTime.Now;
			dc.SubmitChanges();
		}

		public void UnbindTaskFromParent(int id, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var task = dc.Tasks.Find(id) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.TicketNotFound"));
			if (!task.CanView(dc, identity)) throw new AlraNixWebException(403);
			task.ParentId = null;
			task.EditorId = identity.Id;
			task.Changed = DateTime.Now;
			dc.SubmitChanges();
		}

		public void MergeToParent(int mergedTaskId, int parentId, AlraNixDataContext dc, IAlraNixPrincipal principal) =>
			MergeToParent(new[] { mergedTaskId }, parentId, dc, principal);

		/// <summary>The merged tasks become children of the parent, get a comment about it and are closed by the final status of their workflow.</summary>
		public void MergeToParent(int[] mergedTaskIds, int parentId, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var user = dc.Users.Find(identity.Id);
			var parent = dc.Tasks.Find(parentId) ?? throw new ArgumentException(ResourceHelper.GeneralResource("Task.TicketNotFound"));
			foreach (var id in mergedTaskIds.Where(i => i != parentId))
			{
				var task = dc.Tasks.Find(id);
				if (task == null || !CanEdit(dc, identity, id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, user, false)) continue;
				task.ParentId = parent.Id;
				var comment = $"[SYSTEM]{string.Format(ResourceHelper.GeneralResource("Task.MergedTo"), parent.Id)}[/SYSTEM]";
				var workflowId = task.GetWorkflow(dc)?.Id ?? 0;
				var final = dc.WorkflowStatus.Where(w => w.WorkflowId == workflowId && w.Status.IsFinal && dc.WorkflowStatusMatrixes.Any(m => m.WorkflowId == workflowId && (m.FromStatusId == task.StatusId || m.FromStatusId == null) && m.ToStatusId == w.StatusId)).Select(w => w.Status).FirstOrDefault();
				if (final != null && task.StatusId != final.Id) ChangeStatus(dc, task, final, user, identity, comment);
				else
				{
					var events = NotificationEvent.None;
					var changes = default(ChangesForLifetime);
					task.Now = DateTime.Now; task.EditorId = user.Id; task.Changed = task.Now;
					AddLifetime(dc, task, task.Status, identity, comment, false, ref changes, ref events);
					dc.SubmitChanges();
				}
			}
		}

		public void SetMassIncidents(Task task, bool massIncidents, AlraNixDataContext dc, IAlraNixPrincipal principal)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			if (!CanEdit(dc, identity, task.Id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, dc.Users.Find(identity.Id), false)) throw new AlraNixWebException(403);
			task.MassIncidents = massIncidents;
			task.EditorId = identity.Id;
			task.Changed = DateTime.Now;
			dc.SubmitChanges();
		}

		/// <summary>Names of the task's creator, executors and observers who are not members of the new service.</summary>
		public JsonMessage GetUsersNotOnService(AlraNixDataContext dc, int taskId, int newServiceId)
		{
			var task = dc.Tasks.Find(taskId);
			if (task == null) return new JsonMessage { Data = new string[0] };
			var ids = new[] { task.CreatorId }.Concat(task.TaskExecutors.Select(e => e.UserId)).Concat(task.TaskParticipants.Select(e => e.UserId)).Distinct().ToList();
			var members = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == newServiceId && ids.Contains(su.UserId) && !su.IsDeleted).Select(su => su.UserId).ToList();
			return new JsonMessage { Data = dc.Users.Where(u => ids.Contains(u.Id) && !members.Contains(u.Id)).Select(u => u.Name).ToList() };
		}

		public List<object> NewSearchSuggestions(AlraNixDataContext dc, string q, int top, string queryType, IAlraNixPrincipal principal)
		{
			if (string.IsNullOrWhiteSpace(q) || top <= 0) return new List<object>();
			var model = TaskSearchHelper.GetQueryModel(dc, q, queryType, principal);
			if (model?.Query == null) return new List<object>();
			var category = string.IsNullOrEmpty(model.ResourceName) ? queryType : ResourceHelper.GeneralResource(model.ResourceName);
			return model.Query.Take(top).ToList().Select(r => (object)new SuggestionView { value = r.Name, data = new SuggestionSearchData { id = Convert.ToString(r.Id), idvalue = Convert.ToString(r.Id), tagname = r.Name, type = queryType, tagresource = category } }).ToList();
		}

		public TasksChooseCategoryResult SetCategories(AlraNixDataContext dc, List<int> tids, List<int> cids, IAlraNixIdentity identity, bool submit = false) =>
			ChooseCategories(dc, tids, cids, identity, submit, TasksChooseCategoryResult.NewSetInstance(tids?.Count ?? 0));

		public TasksChooseCategoryResult UnsetCategories(AlraNixDataContext dc, List<int> tids, List<int> cids, IAlraNixIdentity identity, bool submit = false) =>
			ChooseCategories(dc, tids, cids, identity, submit, TasksChooseCategoryResult.NewUnsetInstance(tids?.Count ?? 0));

		private TasksChooseCategoryResult ChooseCategories(AlraNixDataContext dc, List<int> tids, List<int> cids, IAlraNixIdentity identity, bool submit, TasksChooseCategoryResult result)
		{
			var set = result.Type == TasksChooseCategoryResult.ActionType.Set;
			var user = dc.Users.Find(identity.Id);
			foreach (var id in tids ?? new List<int>())
			{
				try
				{
					var task = dc.Tasks.Find(id);
					if (task == null || !CanEdit(dc, identity, id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, user, false))
					{
						result.TaskErrors.Add(new TasksChooseCategoryResult.ErrorData(id, TasksChooseCategoryResult.ErrorDataType.TaskTypeNoPermissions));
						continue;
					}
					var allowed = dc.ServiceCategories.Where(sc => sc.ServiceId == task.ServiceId && !sc.IsArchive).Select(sc => sc.CategoryId).ToList();
					var current = task.TaskCategories.Select(c => c.CategoryId).ToList();
					var ok = (cids ?? new List<int>()).Where(c => !set || allowed.Contains(c)).ToList();
					var bad = (cids ?? new List<int>()).Except(ok).ToList();
					var target = set ? current.Union(ok).ToArray() : current.Except(ok).ToArray();
					var columns = UpdatedColumns.None;
					var events = NotificationEvent.None;
					var changes = default(ChangesForLifetime);
					task.Now = DateTime.Now;
					SaveCategories(dc, task, target, ref columns, ref events);
					if (submit && columns != UpdatedColumns.None)
					{
						task.EditorId = identity.Id; task.Changed = task.Now;
						task.SetWorkflowAndServiceLevelChanged(dc);
						AddLifetime(dc, task, task.Status, identity, null, false, ref changes, ref events);
						dc.SubmitChanges();
					}
					if (bad.Count == 0) result.TaskSuccess.Add(id);
					else result.TaskErrors.Add(new TasksChooseCategoryResult.ErrorCategoryData(id, TasksChooseCategoryResult.ErrorDataType.CustomError,
						ResourceHelper.GeneralResource("Task.CategoryNotInService"), ok.Select(c => Tuple.Create(c, dc.Categories.Find(c)?.Name)).ToList(),
						bad.Select(c => Tuple.Create(c, dc.Categories.Find(c)?.Name)).ToList()));
				}
				catch (Exception ex)
				{
					dc.DiscardChanges();
					result.TaskErrors.Add(new TasksChooseCategoryResult.ErrorData(id, TasksChooseCategoryResult.ErrorDataType.Exception, ex.Message));
				}
			}
			return result;
		}

		public List<SuggestionView> FindExpensesExecutors(AlraNixDataContext dc, string q, int taskId, IAlraNixPrincipal principal, IAlraNixIdentity identity)
		{
			var serviceId = dc.Tasks.Where(t => t.Id == taskId).Select(t => t.ServiceId).FirstOrDefault();
			var mayOthers = identity.HasPermissionOnService("editothersexpenses", dc, serviceId);
			return FindExecutorQuery(dc, q, serviceId, 0, principal).Where(u => mayOthers || u.Id == identity.Id).OrderBy(u => u.Name).Take(20)
				.Select(u => new { u.Id, u.Name, u.Rate }).ToList()
				.Select(u => new SuggestionView { value = u.Name, data = new ExpensesSuggestionData { id = u.Id, rate = u.Rate ?? 0 } }).ToList();
		}

		public List<SuggestionView> FindAssets(AlraNixDataContext dc, string searchString, int serviceid, IAlraNixIdentity identity, bool isFromApi = false)
		{
			var query = dc.Assets.Where(a => !a.IsArchive);
			if (dc.ServiceAssets.Any(sa => sa.ServiceId == serviceid)) query = query.Where(a => dc.ServiceAssets.Any(sa => sa.ServiceId == serviceid && sa.AssetId == a.Id));
			if (!string.IsNullOrWhiteSpace(searchString))
				query = query.Where(a => EF.Functions.ILike(a.Name, "%" + searchString + "%") || EF.Functions.ILike(a.InventoryNumber, "%" + searchString + "%"));
			return query.OrderBy(a => a.Name).Take(isFromApi ? 100 : 20).Select(a => new { a.Id, a.Name, a.InventoryNumber }).ToList()
				.Select(a => new SuggestionView { value = string.IsNullOrEmpty(a.InventoryNumber) ? a.Name : $"{a.Name} ({a.InventoryNumber})", data = new SuggestionBaseData { id = a.Id } }).ToList();
		}

		public List<SuggestionView> FindCategories(AlraNixDataContext dc, string searchString, int serviceId, IAlraNixIdentity identity, bool isFromApi = false)
		{
			var categories = dc.ServiceCategories.Where(sc => sc.ServiceId == serviceId && !sc.IsArchive).Select(sc => sc.Category).ToList();
			return categories.Where(c => string.IsNullOrWhiteSpace(searchString) || (c.Name ?? string.Empty).Contains(searchString, StringComparison.OrdinalIgnoreCase))
				.OrderBy(c => c.Name).Take(isFromApi ? 100 : 20).Select(c => new SuggestionView { value = c.Name, data = new SuggestionCategoryData { cid = c.Id } }).ToList();
		}

		public RemindOnTask GetRemindModel(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity)
		{
			var r = dc.TaskRemind.Where(x => x.TaskId == taskId && x.UserId == identity.Id).OrderByDescending(x => x.Id).FirstOrDefault();
			var date = (r?.Date ?? DateTime.Now.AddHours(1)).ConvertToTimeZone(identity.TimeZoneId);
			return new RemindOnTask
			{
				Id = r?.Id ?? 0, TaskId = taskId, UserId = identity.Id, PlanDate = date, StrPlanDate = date.ToString("dd.MM.yyyy"), StrRemindTime = date.ToString("HH:mm"),
				Subject = r?.Subject ?? dc.Tasks.Where(t => t.Id == taskId).Select(t => "#" + t.Id + " " + t.Name).FirstOrDefault(), Message = r?.Massage, IsSent = r != null ? false : null
			};
		}

		public void SaveRemindOnTask(AlraNixDataContext dc, int taskId, string subject, string message, DateTime planDate, string remindTime, int remindId, IAlraNixIdentity identity)
		{
			var date = (FormatHelper.ParseTime(planDate, remindTime) ?? planDate).ConvertToTimeZone(identity.TimeZoneId, TimeZoneInfo.Local.Id);
			var r = remindId > 0 ? dc.TaskRemind.FirstOrDefault(x => x.Id == remindId && x.UserId == identity.Id) : null;
			if (r == null) dc.TaskRemind.Add(r = new TaskRemind { TaskId = taskId, UserId = identity.Id });
			r.Date = date;
			r.Subject = subject;
			r.Massage = message;
			dc.SubmitChanges();
		}

		public void RemoveRemindOnTask(AlraNixDataContext dc, int remindId, IAlraNixIdentity identity)
		{
			var r = dc.TaskRemind.FirstOrDefault(x => x.Id == remindId && x.UserId == identity.Id);
			if (r == null) return;
			dc.TaskRemind.Remove(r);
			dc.SubmitChanges();
		}

		/// <summary>true when the user works at the date by his confirmed schedule, false when not, null without a schedule.</summary>
		public Dictionary<int, bool?> GetAvailableUserDictionary(AlraNixDataContext dc, IQueryable<int> ids, DateTime date)
		{
			var list = ids.Distinct().ToList();
			var schedules = dc.UserSchedules.Where(us => list.Contains(us.UserId) && us.IsConfirmed).Include(us => us.Schedule).ToList();
			return list.ToDictionary(id => id, id =>
			{
				var s = schedules.FirstOrDefault(us => us.UserId == id)?.Schedule;
				if (s == null) return (bool?)null;
				var h = s.GetWorkingHours(date, true);
				return h?.TimeStart != null && h.TimeEnd != null && date.TimeOfDay >= h.TimeStart.Value.TimeOfDay && date.TimeOfDay <= h.TimeEnd.Value.TimeOfDay;
			});
		}

		private static IQueryable<User> FindServiceUsers(AlraNixDataContext dc, string search, int serviceId, string permission)
		{
			var q = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && !su.IsDeleted && !su.User.IsArchive);
			if (permission != null) q = q.Where(su => su.Role.RolePermissions.Any(rp => rp.Permission.Alias == permission));
			var users = q.Select(su => su.User).Distinct();
			return string.IsNullOrWhiteSpace(search) ? users : users.Where(u => EF.Functions.ILike(u.Name, "%" + search + "%") || EF.Functions.ILike(u.Email, "%" + search + "%"));
		}

		public IQueryable<User> FindExecutorQuery(AlraNixDataContext dc, string search, int serviceId, int executorgroup, IAlraNixPrincipal principal)
		{
			var users = FindServiceUsers(dc, search, serviceId, "execute");
			return executorgroup > 0 ? users.Where(u => dc.ExecutorGroupExecutors.Any(e => e.ExecutorGroupId == executorgroup && e.UserId == u.Id)) : users;
		}

		public IQueryable<User> FindObserversQuery(AlraNixDataContext dc, string search, int serviceId, IAlraNixPrincipal principal) =>
			FindServiceUsers(dc, search, serviceId, null);

		public IQueryable<ExecutorGroup> FindExecutorGroupQuery(AlraNixDataContext dc, string search, int serviceId)
		{
			var q = dc.ServiceExecutorGroups.Where(s => s.ServiceId == serviceId && !s.ExecutorGroup.IsArchive).Select(s => s.ExecutorGroup);
			return string.IsNullOrWhiteSpace(search) ? q : q.Where(g => EF.Functions.ILike(g.Name, "%" + search + "%"));
		}

		public IQueryable<User> FindCreatorsQuery(AlraNixDataContext dc, string search, int serviceId, IAlraNixPrincipal principal) =>
			FindServiceUsers(dc, search, serviceId, null);
	}
}
