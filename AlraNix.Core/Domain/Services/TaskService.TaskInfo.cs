using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Security;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// The task card as JSON for the form script.
	/// </summary>
	public partial class TaskService
	{
		public virtual async Task<TaskInfoDto> GetTaskInfoViewModelAsync(AlraNixDataContext dc, Models.Task dbTask, int serviceRoleId, int? copyTaskId, ITaskSubmitModel submitModel,
			EditTokenViewModel editToken, IAlraNixPrincipal principal, bool error = false, int maxExecutors = 5, int maxObservers = 5, bool debug = false)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			var vm = (TaskViewModel)await GetTaskViewModelAsync(dc, dbTask, copyTaskId, submitModel, principal, error, maxExecutors, maxObservers);
			var tz = identity.TimeZoneId;
			string D(DateTime? d) => d.ConvertToTimeZone(tz).ToDateString();
			var executorIds = vm.ExecutorIds ?? new int[0];
			var observerIds = vm.ObserverIds ?? new int[0];
			return new TaskInfoDto
			{
				Id = vm.Id, TaskFormHubIsEnable = TaskFormHub.IsEnable, Name = vm.Name, Description = vm.Description, Creator = vm.Creator, ParentId = vm.ParentId,
				Deadline = D(vm.Deadline), ResolutionTimeLeft = vm.ResolutionTimeLeft, ReactionDate = D(vm.ReactionDate), ReactionDateFact = D(vm.ReactionDateFact),
				ResolutionDateFact = D(vm.ResolutionDateFact), ReactionTimeFact = vm.ReactionTimeFact.MinutesToHoursMinutes(), ResolutionTime = vm.ResolutionTime.MinutesToHoursMinutes(),
				ResolutionTimeFact = vm.ResolutionTimeFact.MinutesToHoursMinutes(), MassIncidents = vm.MassIncidents, CreatorIP = vm.CreatorIP, Closed = D(vm.Closed),
				ResolutionOverdue = vm.ResolutionOverdue, ReactionOverdue = vm.ReactionOverdue, Now = D(DateTime.Now), Created = D(vm.Created), CreatedText = vm.Created.ConvertToTimeZone(tz).ToSmartDateString(),
				TaskType = vm.TaskType == null ? null : new TaskTypeView { Id = vm.TaskType.Id, NameXml = vm.TaskType.NameXml },
				Assets = vm.Assets.Select(a => new AssetDto { Id = a.Id, Name = a.Name, AssetTypeImage16 = a.AssetTypeImage16 }).ToList(), HasAssets = vm.HasAssets,
				Categories = vm.Categories.Where(c => c != null).Select(c => new IdName { Id = c.Id, Name = c.Name }).ToList(), HasCategories = vm.HasCategories,
				Executors = (vm.PossibleExecutors ?? Enumerable.Empty<UserView>()).Where(u => executorIds.Contains(u.Id)).Select(u => (UserDto)(User)u).ToList(),
				Observers = (vm.PossibleObservers ?? Enumerable.Empty<UserView>()).Where(u => observerIds.Contains(u.Id)).Select(u => (UserDto)(User)u).ToList(),
				IsExecutor = vm.IsExecutor, IsObserver = vm.IsObserver, IsCoordinator = vm.IsCoordinator, Permissions = vm.Permissions, ReadOnly = vm.ReadOnly, CanEdit = vm.CanEdit,
				Priority = vm.Priority == null ? null : new PriorityView { Id = vm.Priority.Id, NameXml = vm.Priority.NameXml, Image16 = vm.Priority.Image16 },
				Service = vm.Service == null ? null : new ServiceView { Id = vm.Service.Id, NameXml = vm.Service.NameXml, Path = vm.Service.Path, ParentId = vm.Service.ParentId, BreadCrumbs = vm.Service.BreadCrumbs },
				ServiceLevel = vm.ServiceLevel == null ? null : new IdName { Id = vm.ServiceLevel.Id, Name = vm.ServiceLevel.Name },
				ServiceRoleTypeId = vm.ServiceRole?.TypeId ?? 0, ServiceRoleRate = vm.ServiceRole?.Rate ?? 0,
				Status = vm.Status == null ? null : ToStatusView(vm.Status),
				TaskExecutorGroup = vm.TaskExecutorGroup == null ? null : new IdNameHash { Id = vm.TaskExecutorGroup.Id, Name = vm.TaskExecutorGroup.Name },
				TaskExpenses = vm.TaskExpenses, TaskTree = vm.TaskTree, CoordinationListId = vm.CoordinationListId, TaskMainFieldsPermissions = vm.TaskMainFieldsPermissions,
				CopyTaskId = copyTaskId, Version = dbTask.Version, Issuer = dbTask.IssuerId.HasValue ? dc.Users.Find(dbTask.IssuerId.Value) : null, TaskToken = submitModel?.TaskToken ?? Guid.NewGuid().ToString(),
				IdentityId = identity.Id, IsCreator = vm.CreatorId == identity.Id, TaskFiles = vm.TaskFiles, TypeSettingsValues = vm.TypeSettingsValues,
				Changed = vm.Changed.HasValue ? vm.Changed.Value.ToString("o") : null, CompletionStatus = vm.CompletionStatus,
				TaskLifetimes = (vm.TaskLifetimeView as TaskLifetimeShortView)?.TaskLifetimes.Select(l => new TaskLifetimeDto(l, tz)).ToList()
			};
		}
			/// <summary>Transitions open to the user from the task's status (from none for a new task) by role, own rows and functional roles.</summary>
		private IQueryable<WorkflowStatusMatrix> GetTaskWorkflowStatusMatrixes(AlraNixDataContext dc, Models.Task task, User user, int roleId, int workflowId, IAlraNixIdentity identity)
		{
			var functionalRoles = FunctionalRoleHelper.GetUserRoleNames(dc, task, user).ToArray();
			var create = task.Id <= 0;
			var userId = user?.Id ?? identity.Id;
			var matrixes = dc.WorkflowStatusMatrixes.Where(m => m.WorkflowId == workflowId && m.AutoTransitionType == null && m.IsConcurrence == false
				&& (create ? m.FromStatusId == null : m.FromStatusId == task.StatusId)
				&& (m.RoleId == roleId || m.UserId == userId || m.FunctionalRoleClassName != null && functionalRoles.Contains(m.FunctionalRoleClassName)));
			if (create) return matrixes;
			var prevStatusId = dc.uf_GetTaskStatusTransitions(task.Id).OrderByDescending(t => t.ToStatusDate).Select(t => t.FromStatusId).FirstOrDefault();
			return matrixes.Where(m => m.RoleId == null || !m.WorkflowAdditionalConditions.Any()
				|| prevStatusId != null && m.WorkflowAdditionalConditions.Any(c => c.StatusId == prevStatusId));
		}

		/// <summary>State of each coordinator: agreed, refused (with or without a comment) or waiting.</summary>
		private IDictionary<UserView, TaskCoordinatorStatus> GetTaskCoordinatorStatuses(AlraNixDataContext dc, Models.Task task, Coordinator[] coordinators)
		{
			var ids = coordinators.Select(c => c.UserId).Distinct().ToList();
			var users = dc.Users.Where(u => ids.Contains(u.Id)).ToList();
			var commented = dc.TaskLifetimes.Where(l => l.TaskId == task.Id && l.CoordinationListId == task.ActiveCoordinationListId && l.Comments != null && l.EditorId.HasValue)
				.Select(l => l.EditorId.Value).Distinct().ToList();
			var result = new Dictionary<UserView, TaskCoordinatorStatus>();
			foreach (var c in coordinators.GroupBy(c => c.UserId).Select(g => g.First()))
			{
				var u = users.FirstOrDefault(x => x.Id == c.UserId);
				if (u == null) continue;
				var withComment = commented.Contains(c.UserId);
				result[u] = c.IsIncluded
					? c.IsCoordinated ? TaskCoordinatorStatus.CoordinatedTask : withComment ? TaskCoordinatorStatus.NotCoordinatedWithComment : TaskCoordinatorStatus.NotCoordinatedWithOutComment
					: withComment ? TaskCoordinatorStatus.WaitCoordinateWithComment : TaskCoordinatorStatus.WaitCoordinate;
			}
			return result;
		}
	}
}
