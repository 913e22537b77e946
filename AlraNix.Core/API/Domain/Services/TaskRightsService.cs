/*
 * Builds the rights view a client uses to decide which task fields and actions to show, require or
 * allow for one service and task. The per-field settings come from the task view model.
 * Auto-assignment rules for that service are loaded once per call and matched to each status and
 * category by the local delegates. Per-status lists of required fields come from
 * StatusRequiredField, and are attached to the target statuses at the end of Get.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
	public class TaskRightsService : BaseService, ITaskRightsService
	{
		/// <summary>
		/// Source of the status-change assignment rules read in Get.
		/// </summary>
		private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;
		/// <summary>
		/// Source of the category rules applied when a task is created.
		/// </summary>
		private readonly ITaskAutoAssignService _taskAutoAssignService;

		public TaskRightsService(AlraNix.Domain.Services.ITaskService alraNixTaskService, ITaskAutoAssignService taskAutoAssignService)
		{
			_alraNixTaskService = alraNixTaskService;
			_taskAutoAssignService = taskAutoAssignService;
		}

		public TaskRightsView Get(AlraNixDataContext alraNixDataContext, IAlraNixIdentity identity, 
			int serviceid, int typeid, ITaskViewModel taskViewModel)
		{
			// The model's own service takes precedence over the serviceid argument, and every
			// later lookup uses this id.
			var serviceId = taskViewModel.Service != null ? taskViewModel.Service.Id : serviceid;

			GetPrioritySimpleView getPrioritySimpleView = priorityView =>
			new TaskPrioritySimpleView
			{
				Id = priorityView.Id,
				Name = priorityView.Name
			};

			GetServiceStageSimpleView getServiceStageSimpleView = serviceStageView =>
			new ServiceStageSimpleView
			{
				Id = serviceStageView.Id,
				Name = serviceStageView.Name,
				EndDate = serviceStageView.Date
			};

			// RequiredFields stays null for a status with no entry in the dictionary built by
			// StatusRequiredField.
			GetStatusSimpleView getStatusSimpleView = (statusView, requiredFields) =>
			new TaskStatusSimpleView
			{
				Id = statusView.Id,
				Name = statusView.Name,
				IsConcurrence = statusView.IsConcurrence,
				IsExternal = statusView.IsExternal,
				RequiredFields = requiredFields.Any(x => x.Key == statusView.Id) ? requiredFields[statusView.Id] : null
			};

			// Получение назначений исполнителей/наблюдателей по статусу.
			var statusRules =
			_alraNixTaskService.GetServiceStatusRuleExecutor(serviceId, alraNixDataContext).ToArray();
			// Filters the preloaded statusRules array instead of querying once per status.
			GetAutoAssignsStatusChange getAutoAssignsStatusChange = status =>
			{
				// Groups by rule and delete flags, so rows that differ only in executor or
				// observer collapse into one group.
				var autoAssingRulesForStatus =
				statusRules.Where(x => x.StatusId == status.Id)
				.GroupBy(x => new { x.RuleId, x.StatusId, x.StatusName, x.DeleteExecutors, x.DeleteObservers })
				.ToList();

				// A status with no rules gets only Id and Name, and the
				// StatusesWithAutoAssignUsers filter below then drops it.
				if (!autoAssingRulesForStatus.Any())
					return
					new AutoAssignsStatusChangeView
					{
						Id = status.Id,
						Name = status.Name
					};

				// Only the first group is used, so a second rule for the same status is ignored.
				var group = autoAssingRulesForStatus.First();

				// Only one executor group is kept, taken from the first row that has one.
				var groupExecutors =
				group
				.Where(x => x.ExecutorGroupId != null)
				.Select(x => new { Id = x.ExecutorGroupId, Name = x.ExecutorGroupName })
				.FirstOrDefault();

				// Archived executors are skipped here and archived observers below, so an inactive
				// user is never auto-assigned.
				var executors =
				group
				.Where(x => x.ExecutorId != null && x.ExecutorIsArchive == false)
				.Select(x => new { Id = x.ExecutorId, Name = x.ExecutorName })
				.ToList();

				var observers =
				group
				.Where(x => x.ObserverId != null && x.ObserverIsArchive == false)
				.Select(x => new { Id = x.ObserverId, Name = x.ObserverName })
				.ToList();

				// Ids and names are comma-joined in the same order, so the nth id matches the nth
				// name. An empty list becomes null rather than "".
				return new AutoAssignsStatusChangeView
				{
					DeleteExecutors = group.Key.DeleteExecutors,
					DeleteObservers = group.Key.DeleteObservers,
					ExecutorGroup = groupExecutors?.Name,
					ExecutorGroupId = groupExecutors?.Id,
					ExecutorIds = executors.Any() ? string.Join(",", executors.Select(x => x.Id)) : null,
					Executors = executors.Any() ? string.Join(",", executors.Select(x => x.Name)) : null,
					Id = group.Key.StatusId,
					Name = group.Key.StatusName,
					ObserverIds = observers.Any() ? string.Join(",", observers.Select(x => x.Id)) : null,
					Observers = observers.Any() ? string.Join(",", observers.Select(x => x.Name)) : null
				};
			};

			// Получение назначений исполнителей/наблюдателей при создании по категории.
			var categoryRules = _taskAutoAssignService.GetServiceExecutorRuleView(serviceId, alraNixDataContext).ToArray();
			// Unlike the status rules, all rows for a category are merged without grouping, so
			// several rules add up.
			GetAutoAssignsTaskCreate getAutoAssignsTaskCreate = category =>
			{
				var autoAssingRulesForCategory =
				categoryRules.Where(x => x.CategoryId == category.Id)
				.ToList();

				var groupExecutors =
				autoAssingRulesForCategory
				.Where(x => x.ExecutorGroupId != null)
				.Select(x => new { Id = x.ExecutorGroupId, Name = x.ExecutorGroupName })
				.FirstOrDefault();

				var executors =
				autoAssingRulesForCategory
				.Where(x => x.ExecutorId != null && x.ExecutorIsArchive == false)
				.Select(x => new { Id = x.ExecutorId, Name = x.ExecutorName })
				.ToList();

				var observers =
				autoAssingRulesForCategory
				.Where(x => x.ObserverId != null && x.ObserverIsArchive == false)
				.Select(x => new { Id = x.ObserverId, Name = x.ObserverName })
				.ToList();

				return new AutoAssignsTaskCreateView
				{
					ExecutorGroup = groupExecutors?.Name,
					ExecutorGroupId = groupExecutors?.Id,
					ExecutorIds = executors.Any() ? string.Join(",", executors.Select(x => x.Id)) : null,
					Executors = executors.Any() ? string.Join(",", executors.Select(x => x.Name)) : null,
					Id = category.Id,
					Name = category.Name,
					ObserverIds = observers.Any() ? string.Join(",", observers.Select(x => x.Id)) : null,
					Observers = observers.Any() ? string.Join(",", observers.Select(x => x.Name)) : null
				};
			};

			// First throws if the service id is not in the data context.
			var service = alraNixDataContext.Services.First(x => x.Id == serviceId);

			var t = taskViewModel.TaskRights;
			// Most field codes are the DisplayType value plus 4 when the field is required, so
			// DisplayType 1 with Required gives 5. Name also gets the 4 whenever it is displayed
			// at all. Rate takes the Expenses.Rate value and the Expenses required flag.
			// Categories and statuses whose views carry no assignment and no delete flag are left
			// out of the two auto-assign lists.
			var taskRightsView = new TaskRightsView
			{
				AssignExecutors = t.Executors.Add,
				AssignExecutorGroup = t.ExecutorGroup.Add,
				AssignCoordinators = t.Coordinators.Add,
				AssignItselfExecutor = t.Executors.AssignSelfExecutor,
				AssignItselfObserver = t.Observers.AssignSelfObserver,
				AssignObservers = t.Observers.Add,
				Assets = (int)t.Assets.DisplayType + (t.Assets.Required ? 4 : 0),
				CanBeExecutor = t.CanBeExecutor,
				Categories = (int)t.Categories.DisplayType + (t.Categories.Required ? 4 : 0),
				CategoriesWithAutoAssignUsers =
				service.GetCategories(alraNixDataContext).Select(c => getAutoAssignsTaskCreate(c))
				.Where(x => x.ExecutorGroupId != null || x.ExecutorIds != null || x.ObserverIds != null)
				.ToList(),
				ChangeCreator = t.Creator.DisplayType == FieldDisplayType.Edit,
				ChangeService = t.ChangeService,
				Comment = (int)t.Comment.DisplayType + (t.Comment.Required ? 4 : 0),
				CompletionStatus = (int)t.CompletionStatus.DisplayType + (t.CompletionStatus.Required ? 4 : 0),
				Deadline = (int)t.Deadline.DisplayType + (t.Deadline.Required ? 4 : 0),
				Description = (int)t.Description.DisplayType + (t.Description.Required ? 4 : 0),
				EditOthersExpenses = t.Expenses.EditOthersExpenses,
				Files = (int)t.Files.DisplayType + (t.Files.Required ? 4 : 0),
				Hours = (int)t.Expenses.DisplayType + (t.Expenses.Required ? 4 : 0),
				Name = (int)t.Name.DisplayType + (t.Name.Required || t.Name.DisplayType != FieldDisplayType.None ? 4 : 0),
				Priority = (int)t.Priority.DisplayType + (t.Priority.Required ? 4 : 0),
				Rate = (int)t.Expenses.Rate + (t.Expenses.Required ? 4 : 0),
				RemoveCoordinators = t.Coordinators.Remove,
				RemoveExecutorGroup = t.ExecutorGroup.Remove,
				RemoveExecutors = t.Executors.Remove,
				RemoveExpenses = (t.Expenses.CanEditExpense),
				RemoveObservers = t.Observers.Remove,
				ServiceStage = 0,
				StatusesWithAutoAssignUsers =
				service.GetListStatuses(alraNixDataContext).ToArray().Select(s => getAutoAssignsStatusChange(s))
				.Where(x =>
				x.ExecutorGroupId != null || x.ExecutorIds != null || x.ObserverIds != null
				|| x.DeleteExecutors == true || x.DeleteObservers == true)
				.ToList(),
				SystemFields = (int)t.SystemFields.DisplayType + (t.SystemFields.Required ? 4 : 0),
				TaskTypeFields =
				t.TaskTypeFields != null
					? t.TaskTypeFields
					.ToDictionary(i => i.Key, i => (int)i.Value.DisplayType + (i.Value.Required ? 4 : 0))
					: new Dictionary<int, int>(),
				ToPriorities =
				taskViewModel.Priorities.Select(p => getPrioritySimpleView(p)).ToList(),
				ToServiceStages = new List<ServiceStageSimpleView>(),
				ViewHistory = t.ViewHistory,
				Status = (int)t.Status.DisplayType + (t.Status.Required ? 4 : 0),

				CurrentUserId = identity.Id,
				HasExecutorGroup = taskViewModel.HasExecutorGroups,
				ViewExecutorGroup = taskViewModel.HasExecutorGroups && t.ExecutorGroup.DisplayType != FieldDisplayType.None,
				ViewObservers = t.Observers.DisplayType != FieldDisplayType.None,
				ViewExecutors = t.Executors.DisplayType != FieldDisplayType.None,
				ViewCreator = t.Creator.DisplayType != FieldDisplayType.None,
				ViewLifetime = t.TaskLifetime.DisplayType != FieldDisplayType.None,
				ViewExpenses = t.Expenses.DisplayType == FieldDisplayType.Edit || t.Expenses.DisplayType == FieldDisplayType.View
			};

			// Lists the ids of the task type fields defined for the model's type, so
			// StatusRequiredField can drop type fields that belong to other types.
			var fieldIds = alraNixDataContext.TaskTypeFields.Where(s => s.TypeId == taskViewModel.TypeId)
				.Select(s => s.Id).ToList();

			var dictionaryRequiredFields = StatusRequiredField(taskViewModel, fieldIds);
			// Set after construction because it needs the required-field dictionary computed just
			// above.
			taskRightsView.ToStatuses = taskViewModel.Statuses.Select(s => getStatusSimpleView(s, dictionaryRequiredFields)).ToList();

			return taskRightsView;
		}

		// Метод для получения полей, обязательных для заполнения в статусах.
		// Заполняем основные поля и поля типа задачи.
		private Dictionary<int, string> StatusRequiredField(ITaskViewModel model, List<int> fieldIds)
		{
			// Maps a target status id to a comma-separated list of the fields that must be filled
			// before moving to that status.
			var dictionary = new Dictionary<int, string>();
			var fromMainFields = model.RequiredMainFields.Select(x => new StatusRequiredFields
			{
				StatusId = x.ToStatusId,
				Fields = x.MainFields.Select(y => new HelpRequiredField
				{
					FieldId = y,
					IsMainField = true
				}).ToList()
			}).ToList();

			// Type-field rules are added to the same list, so one status can gather entries from
			// both sources.
			fromMainFields.AddRange(model.RequiredTypeFields.Select(x => new StatusRequiredFields
			{
				StatusId = x.ToStatusId,
				Fields = x.TaskTypeFieldId.Select(y => new HelpRequiredField
				{
					FieldId = y,
					IsMainField = false
				}).ToList()
			}));

			// Grouping by status means each key is added only once, so Add cannot hit a duplicate
			// key. Rules with a null status are skipped.
			foreach (var key in fromMainFields.GroupBy(x => x.StatusId))
			{
				// Main fields are always kept and written as their TaskMainFieldsEnum name. Type
				// fields are kept only if they belong to the model's type, and are written as
				// "Field" plus the id, so field 12 becomes "Field12". An undefined enum value
				// gives a null name, which interpolates as an empty string.
				if (key.Key != null)
					dictionary.Add(key.Key.Value,
						string.Join(",",
							key.SelectMany(x => x.Fields)
							.Where(s => s.IsMainField ||
							                                 fieldIds.Contains(s.FieldId))
								.Select(x => $"{(!x.IsMainField ? "Field" : "")}{(x.IsMainField ? System.Enum.GetName(typeof(TaskMainFieldsEnum), x.FieldId) : x.FieldId.ToString())}")));
			}
			return dictionary;
		}
	}
}
