/*
 * Covers the read side of tasks: view models, permission and option lookups, SLA time checks,
 * lifetime, parent search, notifications, file downloads and workflow statuses. Most methods take
 * the caller's AlraNixDataContext and a principal or identity. CanView instead takes a loaded User
 * and permission strings, and GetPossibilityAddComment takes only task ids. The domain model is
 * written Models.Task because both System.Threading.Tasks and AlraNix.Domain.Models bring a Task
 * type into scope here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Security;

namespace AlraNix.Domain.Services
{
	public interface ITaskViewService
	{
		/// <summary>
		/// copyTaskId is nullable. error defaults to false, and maxExecutors and maxObservers each
		/// default to 5.
		/// </summary>
		Task<ITaskViewModel> GetTaskViewModelAsync(AlraNixDataContext dc, Models.Task dbTask, int? copyTaskId, ITaskSubmitModel submitModel,
			IAlraNixPrincipal principal, 
			bool error = false, int maxExecutors = 5, int maxObservers = 5);

		bool CanView(AlraNixDataContext dc, int taskId, User dbUser, string[] permissions, bool massIncidents);
		TaskPossiblePriorities GetPossiblePriorities(AlraNixDataContext dc, int taskId, IAlraNixPrincipal principal);
		bool GetPossibilityAddComment(int taskId, int[] taskIds);
		TaskPossibleStatuses GetPossibleStatuses(AlraNixDataContext dc, int taskId, int statusId, IAlraNixPrincipal principal);

		IEnumerable<TaskAttribute> GetTasksAttributes(AlraNixDataContext dc, int[] taskIds,
			int serviceId, IAlraNixPrincipal principal);

		SelectServiceViewModel GetSelectServiceViewModel(AlraNixDataContext dc,
			int? serviceId, int? oldServiceId, int? oldTypeId, bool create, 
			IAlraNixPrincipal principal, bool tariffHasTypes = true);

		DateTime GetEndOfDayWithSchedule(int serviceId, DateTime date, AlraNixDataContext dc, IAlraNixIdentity identity);

		// Метод для валидации дат реакции/резолюции/дедлайнов перед сабмит задачи
		string ValidateTaskTimeField(int taskId, int serviceId, DateTime? date, string field, AlraNixDataContext dc, IAlraNixPrincipal principal);

		// Сверяет введенные дату с расчётными значениями SL и возвращает информационную модель
		TaskTimeInfo GetTaskTimeInfo(int taskId, int serviceId, int statusId, DateTime? reactionPlan, DateTime? reactionFact,
			DateTime? deadline, DateTime? deadlineFact, AlraNixDataContext dc, IAlraNixPrincipal principal);

		// Пересчитывает реакцию и резолюцию по заданной дате и возвращает готовые значения для вставки в данные задачи
		TaskTimeInfo RecalculateReactionResolution(int taskId, int statusId, int serviceId, DateTime? recalculateDate, DateTime? reactionFact,
			DateTime? deadlineFact, AlraNixDataContext dc, IAlraNixPrincipal principal);

		TaskLifeTimeViewModel GetTaskLifeTimeFull(int id, AlraNixDataContext dc, IAlraNixPrincipal principal);

		JsonMessage SearchParentTask(string search, int taskId, bool searchById, string[] columns, bool isFullTextSearch,
			AlraNixDataContext dc, IAlraNixPrincipal principal);

		/// <summary>
		/// reverse defaults to false when omitted.
		/// </summary>
		JsonMessage GetTasksByIds(int[] ids, AlraNixDataContext dc, IAlraNixPrincipal principal, bool reverse = false);
		TaskNotificationsView GetTaskNotificationsView(int taskId, AlraNixDataContext dc, IAlraNixPrincipal principal);
		/// <summary>
		/// Returns one file as a string paired with a Stream, while GetAllTaskFiles returns a
		/// single Stream for a whole task.
		/// </summary>
		Tuple<string, Stream> GetTaskFile(AlraNixDataContext dc, int fileId, IAlraNixPrincipal principal);
		Stream GetAllTaskFiles(AlraNixDataContext dc, int taskId, IAlraNixPrincipal principal);
		StatusView[] GetWorkflowStatuses(AlraNixDataContext dc, int taskId, int workflowId, int serviceId, IAlraNixPrincipal principal);
		/// <summary>
		/// Beyond GetTaskViewModelAsync's inputs, takes a serviceRoleId and an edit token, keeps
		/// the same defaults of 5 executors and 5 observers, and adds a debug flag that defaults to
		/// false.
		/// </summary>
		Task<TaskInfoDto> GetTaskInfoViewModelAsync(AlraNixDataContext dc, Models.Task task, int serviceRoleId, int? copyTaskId,
			ITaskSubmitModel submitModel, EditTokenViewModel editToken, IAlraNixPrincipal principal, bool error = false,
			int maxExecutors = 5, int maxObservers = 5, bool debug = false);

		/// <summary>
		/// Returns the workflow part keyed by task id and type id, with the same edit token and
		/// debug flag.
		/// </summary>
		Task<TaskInfoWorkflowDto> GetTaskInfoWorkflowViewModelAsync(AlraNixDataContext dc, int taskId, int TaskTypeId, int serviceRoleId, EditTokenViewModel editToken, IAlraNixPrincipal principal, bool debug = false);
		Task<IdName> GetServiceLevel(AlraNixDataContext dc, int taskId);
	}
}
