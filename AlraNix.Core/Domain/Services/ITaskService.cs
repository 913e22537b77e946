/*
 * Combines the coordination, list and view task contracts and adds editing, status changes,
 * lifetime entries, notifications, SLA and workflow lookups, binding and merging, categories,
 * executors, observers, reminders and search. Most methods take an AlraNixDataContext from the
 * caller, so several calls can share one context. Several save steps take NotificationEvent,
 * UpdatedColumns or ChangesForLifetime by ref. A caller can therefore accumulate them across
 * SaveCategories, SaveExecutors, SaveObservers, AddLifetime or CheckTaskState and pass the result
 * to GenerateNotificationMail.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
	public interface ITaskService : ITaskCoordinationService, ITaskListService, ITaskViewService
	{
		string ChangeStatusSetMark(string etid, string comment);
		/// <summary>
		/// The changed time and version travel with the new comment text, and madeInTime is false
		/// when the caller omits it.
		/// </summary>
		JsonMessage EditLastComment(AlraNixDataContext dc, IAlraNixIdentity identity, int taskId, string comment, System.DateTime changed, int version, bool madeInTime = false);
		/// <summary>
		/// IsCommentRequiredForEvaluation and IsEvaluationInvolved take the same etid string as
		/// ChangeStatusSetMark, with no data context or identity.
		/// </summary>
		bool IsCommentRequiredForEvaluation(string etid);
		bool IsEvaluationInvolved(string etid);
		/// <summary>
		/// Works from task ids and the identity alone, without a caller-supplied data context, and
		/// returns an int array.
		/// </summary>
		int[] Delete(int[] taskIds, IAlraNixIdentity identity);
		/// <summary>
		/// Turns a stored Task into the ITaskSubmitModel shape that UpdateTask and
		/// GetTaskViewModelAsync accept.
		/// </summary>
		ITaskSubmitModel GetTaskSubmitModel(Task task);

		/// <summary>
		/// Task&lt;UpdateTaskResult&gt; is System.Threading.Tasks.Task&lt;T&gt;, because the Task
		/// alias has no type parameters and applies only to the bare name, as in the task
		/// parameter. A call that omits the optional flags passes oldBrowser as true and
		/// recalculateFromApi, isFromApi and tryMainFiled as false.
		/// </summary>
		Task<UpdateTaskResult> UpdateTask(AlraNixDataContext dc, Task task, TaskSubmitEnums.SubmitFrom submitFrom,
			ITaskSubmitModel submitModel, IAlraNixPrincipal principal, bool oldBrowser = true,
			bool recalculateFromApi = false, bool isFromApi = false, bool tryMainFiled = false);

		/// <summary>
		/// This overload works from ids and allows a null executorGroupId. The next takes an
		/// already loaded Service, precomputed executor and executor group membership flags, and
		/// the user's permission strings.
		/// </summary>
		bool CanEdit(AlraNixDataContext dc, IAlraNixIdentity identity, int taskId, int creatorId, int? executorGroupId, int serviceId, User dbUser, bool create);
		bool CanEdit(AlraNixDataContext dc, IAlraNixIdentity identity, bool create, int taskId, int creatorId, Service service, User dbUser, bool isInTaskExecutor, bool isInExecutorGroup, string[] permissions);

		/// <summary>
		/// GenerateNotificationMail receives an explicit connection string.
		/// AsyncGenerateNotificationMail takes none and returns void rather than a Task, so its
		/// caller cannot await its completion.
		/// </summary>
		void GenerateNotificationMail(string connectionString, int taskId, NotificationEvent notificationEvent, UpdatedColumns updatedColumns,
			bool create, string comment, bool privateComment);
		void AsyncGenerateNotificationMail(int taskId, NotificationEvent notificationEvent, UpdatedColumns updatedColumns,
			bool create, string comment, bool privateComment);

		void ChangeStatus(AlraNixDataContext dc, Task task, Status toStatus, User dbUser, IAlraNixIdentity identity, string comment);
		void CantChangeStatusOtherThanInitial(AlraNixDataContext dc, Task task, bool statusChanged);
		/// <summary>
		/// oldStatus and oldFiles carry the state before the edit. changesForLifetime and
		/// notificationEvent are ref, so the values the caller keeps using can be changed.
		/// fromAgent defaults to false and oldFiles to null.
		/// </summary>
		void AddLifetime(AlraNixDataContext dc, Task task, Status oldStatus, IAlraNixIdentity identity, string comment,
			bool privateComment, ref ChangesForLifetime changesForLifetime, ref NotificationEvent notificationEvent, bool fromAgent = false, string oldFiles = null);

		/// <summary>
		/// Gets both the create flag and the service, deadline and comment change flags, along with
		/// the old status and type ids, and can alter notificationEvent through its ref parameter.
		/// </summary>
		void CheckTaskState(AlraNixDataContext dc, Task task, Workflow workflow, bool create, bool serviceChanged, bool deadlineChanged,
			bool hasComment, IAlraNixIdentity identity, Role role, int oldStatusId, int oldTypeId,
			ref NotificationEvent notificationEvent);

		/// <summary>
		/// Like the other bulk methods here, takes an array of task ids and returns a string, while
		/// the single-task ChangeTaskStatus below returns a Status.
		/// </summary>
		string ChangeTasksPriorities(int[] taskIds, int priorityId, AlraNixDataContext dc, IAlraNixIdentity identity);

		Status ChangeTaskStatus(int taskId, int statusId, string comment, AlraNixDataContext dc,
			IAlraNixIdentity identity);

		string ChangeTasksStatuses(int[] taskIds, int statusId, string comment, AlraNixDataContext dc, IAlraNixIdentity identity);

		/// <summary>
		/// Takes the same taskId and taskIds pair as GetPossibilityAddComment in ITaskViewService,
		/// and no data context.
		/// </summary>
		void AddComentTaskList(int taskId, int[] taskIds, string comment,
			IAlraNixIdentity identity);

		/// <summary>
		/// One serviceId covers the whole batch of task ids in the call.
		/// </summary>
		string SaveExecutorsToManyTask(int[] taskIds, int[] executorIds,
			int serviceId,
			AlraNixDataContext dc, IAlraNixIdentity identity);

		string SaveExecutorGroupToManyTask(int[] taskIds, int executorGroupId,
			int serviceId,
			AlraNixDataContext dc, IAlraNixIdentity identity);

		void MarkTasksAsRead(int[] taskIds, AlraNixDataContext dc, IAlraNixIdentity identity);
		UpdateTaskOnStatusChangeView GetUpdateTaskViewOnStatusChange(int serviceId, int statusId, int creatorId, int? typeid, IAlraNixIdentity identity, AlraNixDataContext dc);
		/// <summary>
		/// Returns an IQueryable, so nothing runs until it is enumerated, and dc must not be
		/// disposed before then.
		/// </summary>
		IQueryable<ServiceStatusRuleExecutorView> GetServiceStatusRuleExecutor(int serviceId, AlraNixDataContext dc);

		/// <summary>
		/// GetReactionAndResolutionDates, GetWorkflowData and GetWorkflowAndSLA share nullable
		/// taskId, creatorId and taskTypeId plus asset and category id arrays. The two workflow
		/// methods also take the old workflow id and a status id, and GetWorkflowAndSLA adds a
		/// TaskFieldEnum field.
		/// </summary>
		SLAView GetReactionAndResolutionDates(int serviceId, int priorityId, int? taskId,
			int? creatorId, int? taskTypeId, int[] assetIds, int[] categoryIds, AlraNixDataContext dc, IAlraNixIdentity identity);
		WorkflowDataView GetWorkflowData(int oldWorkflowId, int serviceId, int priorityId, int? taskId,
			 int statusId, int? creatorId, int? taskTypeId, int[] assetIds, int[] categoryIds, AlraNixDataContext dc, IAlraNixIdentity identity);
		WorkflowSLAView GetWorkflowAndSLA(TaskFieldEnum field, int oldWorkflowId, int serviceId, int priorityId, int? taskId,
			 int statusId, int? creatorId, int? taskTypeId, int[] assetIds, int[] categoryIds, AlraNixDataContext dc, IAlraNixIdentity identity);

		string GetEstimatedDeadline(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity);
		System.DateTime? RemoveExpenses(int id, System.DateTime changed, AlraNixDataContext dc, IAlraNixPrincipal principal);
		TaskLifetimeShortView GetLifetimeShortView(AlraNixDataContext dc, int taskId, bool edit, int serviceId, IAlraNixPrincipal principal);
		/// <summary>
		/// Returns the domain Task model, because the bare name Task resolves to the alias.
		/// </summary>
		Task EvaluateTask(AlraNixDataContext dc, Task task, int evaluationId, string comment, IAlraNixIdentity identity);
		void BindTask(int currentTaskId, int selectedTaskId, AlraNixDataContext dc, IAlraNixPrincipal principal, bool isBindToParent);
		void UnbindTaskFromParent(int id, AlraNixDataContext dc, IAlraNixPrincipal principal);
		/// <summary>
		/// One overload merges a single task id and the other an array, both into the same
		/// parentId.
		/// </summary>
		void MergeToParent(int mergedTaskId, int parentId, AlraNixDataContext dc, IAlraNixPrincipal principal);
		void MergeToParent(int[] mergedTaskIds, int parentId, AlraNixDataContext dc, IAlraNixPrincipal principal);
		void SetMassIncidents(Task task, bool massIncidents, AlraNixDataContext dc, IAlraNixPrincipal principal);

		JsonMessage GetUsersNotOnService(AlraNixDataContext dc, int taskId, int newServiceId);

		/// <summary>
		/// updatedColumns and notificationEvent are ref, so this call adds to values the caller
		/// later passes on.
		/// </summary>
		void SaveCategories(AlraNixDataContext dc, Task task, int[] categoryIds, ref UpdatedColumns updatedColumns,
			ref NotificationEvent notificationEvent);
		void SaveExecutors(AlraNixDataContext dc, Task task, int[] executorIds, ref NotificationEvent notificationEvent);
		bool CanAssignSelfExecutor(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity);
		void SaveExecutorGroupOnCreateTask(AlraNixDataContext dc, Task task, int[] categoryIds, ref NotificationEvent notificationEvent);

		void SaveObservers(AlraNixDataContext dc, Task task, int[] observerIds,
			ref NotificationEvent notificationEvent);

		/// <summary>
		/// The long overload takes one flag per kind of change.
		/// resetReactionResolutionOnServiceChange is an int while
		/// resetReactionResolutionOnInitialStatus is a bool, and typeChange defaults to false. The
		/// short overload takes only the context, task and service level.
		/// </summary>
		void SetDeadlineAndReactionDuration(AlraNixDataContext dc, Task task, ServiceLevel serviceLevel, bool statusChanged,
			bool serviceChanged, bool deadlineChanged, bool reactionChanged, bool isExecutor, bool resetReactionResolutionOnInitialStatus, int resetReactionResolutionOnServiceChange, Status oldStatus, bool typeChange = false);
		void SetDeadlineAndReactionDuration(AlraNixDataContext dc, Task task, ServiceLevel serviceLevel);

		/// <summary>
		/// The async overload starts from a view model and principal. The synchronous one starts
		/// from a main field permission view and explicit create and permission flags.
		/// </summary>
		Task<TaskFieldRights> GetTaskFileRights(SimplyfiedTaskViewModel model, AlraNixDataContext dc, IAlraNixPrincipal principal);

		TaskFieldRights GetTaskFileRights(TaskMainFieldsPermissionView fileField, bool create, bool isCanAddFiles, bool isFieldFullPermission);

		/// <summary>
		/// Both read the task against a Schedule and return int?, so a caller must handle null.
		/// </summary>
		int? CalculateReactionTime(Task task, Schedule schedule);
		int? CalculateResolutionTime(Task task, Schedule schedule);

		List<object> NewSearchSuggestions(AlraNixDataContext dc, string q, int top, string queryType, IAlraNixPrincipal principal);
		/// <summary>
		/// The flags cover comments, status and deadline for child tasks. comment defaults to null,
		/// privatecomment to false and parentNotificationEvent to NotificationEvent.None.
		/// </summary>
		void TaskChildSyncronization(AlraNixDataContext dc, Task task, bool create, bool commentToChildren,
			bool changeChildStatus, bool changeChildDeadline, User dbUser, int serviceRoleId, IAlraNixIdentity identity, string comment = null, bool privatecomment = false,
			NotificationEvent parentNotificationEvent = NotificationEvent.None);
		/// <summary>
		/// SetCategories and UnsetCategories take lists of task ids and category ids, and submit
		/// defaults to false.
		/// </summary>
		TasksChooseCategoryResult SetCategories(AlraNixDataContext dc, List<int> tids, List<int> cids, IAlraNixIdentity identity, bool submit = false);
		TasksChooseCategoryResult UnsetCategories(AlraNixDataContext dc, List<int> tids, List<int> cids, IAlraNixIdentity identity, bool submit = false);

		/// <summary>
		/// Unlike most members, takes no data context and returns two object arrays in a Tuple.
		/// </summary>
		System.Tuple<object[], object[]> GetSlaWorkflowSettingsFromDatabase();

		List<SuggestionView> FindExpensesExecutors(AlraNixDataContext dc, string q, int taskId, IAlraNixPrincipal principal,
			IAlraNixIdentity identity);

		List<SuggestionView> FindAssets(AlraNixDataContext dc, string searchString, int serviceid,
			IAlraNixIdentity identity, bool isFromApi = false);

		List<SuggestionView> FindCategories(AlraNixDataContext dc, string searchString, int serviceId,
			IAlraNixIdentity identity, bool isFromApi = false);

		RemindOnTask GetRemindModel(AlraNixDataContext dc, int taskId, IAlraNixIdentity identity);

		void SaveRemindOnTask(AlraNixDataContext dc, int taskId, string subject, string message,
			System.DateTime planDate, string remindTime, int remindId, IAlraNixIdentity identity);

		void RemoveRemindOnTask(AlraNixDataContext dc, int remindId, IAlraNixIdentity identity);

		/// <summary>
		/// Takes ids as an IQueryable&lt;int&gt; and maps int keys to bool?, so an entry can hold
		/// null as well as true or false.
		/// </summary>
		Dictionary<int, bool?> GetAvailableUserDictionary(AlraNixDataContext dc,
			IQueryable<int> ids, System.DateTime date);
		/// <summary>
		/// The Find*Query methods return IQueryable, so callers can add filtering or paging before
		/// the query runs, and dc must still be live at that point.
		/// </summary>
		IQueryable<User> FindExecutorQuery(AlraNixDataContext dc, string search, int serviceId, int executorgroup, IAlraNixPrincipal principal);

		IQueryable<User> FindObserversQuery(AlraNixDataContext dc,
			string search, int serviceId, IAlraNixPrincipal principal);

		IQueryable<ExecutorGroup> FindExecutorGroupQuery(AlraNixDataContext dc, string search, int serviceId);

		IQueryable<User> FindCreatorsQuery(AlraNixDataContext dc, string search,
			int serviceId, IAlraNixPrincipal principal);

		bool CanAssignExecutor(AlraNixDataContext dc, int taskId, int userId, int? executorgroupid, int? typeId, IAlraNixIdentity identity);
	}
}
