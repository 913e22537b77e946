/*
 * Gathers everything a ticket screen needs for one user and role: the matching workflow, the
 * statuses the ticket can move to, the fields each move requires, priorities, approval
 * (coordination) details, reminder, export template and evaluation data, timing totals and a
 * recommended action. The user and the ticket are loaded first. A missing ticket row becomes an
 * unsaved ticket of the passed type. Candidate workflows come from the ticket's service, type,
 * assets and categories, and the first one is used. The transition rows for that workflow feed
 * both the status list and the required-field lists. If the role is not attached to the workflow,
 * the method returns early with only an error message. Otherwise it marks the ticket read and
 * saves the changes before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Helpers;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using IdName = AlraNix.Domain.ViewModels.IdName;
using Priority = AlraNix.Domain.Models.Priority;
using Status = AlraNix.Domain.Models.Status;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
	public partial class TaskService : ITaskService, ITaskCoordinationService, ITaskListService, ITaskViewService
	{
		/// <summary>
		/// A taskId with no matching row is treated as creating a ticket. TaskTypeId sets the type
		/// of that new ticket and also filters which transitions report required type fields.
		/// serviceRoleId is the role checked against the workflow's roles.
		/// </summary>
		public async Task<TaskInfoWorkflowDto> GetTaskInfoAndWorkflowByTaskId(int taskId, AlraNixDataContext dc, System.Security.Principal.IPrincipal principal, int TaskTypeId, int serviceRoleId, bool debug)
		{
			var logList = new List<string>();
			var stopwatch = new Stopwatch();
			if (debug)
			{
				stopwatch.Start();
			}
			var dt = DateTime.Now;
			void Log(string label)
			{
			}

			Log("init");
			// The cast requires the principal's identity to implement IAlraNixIdentity; any other
			// identity type throws InvalidCastException here.
			var identity = (IAlraNixIdentity)principal.Identity;
			var user = await dc.Users.FirstOrDefaultAsync(s => s.Id == identity.Id);

			Log("user");

			// A ticket being created (no row yet) is matched as a new ticket of the passed type.
			var dbTask = await dc.Tasks.FirstOrDefaultAsync(s => s.Id == taskId) ?? new Task { TypeId = TaskTypeId };
			Log("dbTask");
			var assetIds = await dc.TaskAssets.Where(s => s.TaskId == dbTask.Id).Select(s => s.AssetId).ToArrayAsync();
			Log("assetIds");
			// Category ids are read only when the ticket's Categories text is non-blank; otherwise
			// no categories are passed to workflow matching.
			var categoryIds = !String.IsNullOrWhiteSpace(dbTask.Categories) ? await dc.TaskCategories.Where(s => s.TaskId == dbTask.Id).Select(s => s.CategoryId).ToArrayAsync() : new int[] { };
			Log("categoryIds");
			// Only the first matching workflow is used, and workflow.Id is read below without a
			// null check, so at least one workflow must match.
			var workflow = WorkflowRule.GetWorkflowsWithAssetIds(dc, dbTask.ServiceId, dbTask.TypeId, assetIds, categoryIds).FirstOrDefault();
			Log("WorkflowRule.GetWorkflowsWithAssetIds");

			var result = new TaskInfoWorkflowDto();
			var isCreate = dbTask.Id == 0;

			Log("workflow");
			// toStatus is queried again further down (the required-field lists use ToListAsync on
			// it), so each use runs its own database query.
			var toStatus = GetTaskWorkflowStatusMatrixes(dc, dbTask, user, serviceRoleId, workflow.Id, identity);
			Log("GetTaskWorkflowStatusMatrixes");


			// A comment is required when the target status demands one. It is also required when
			// all of these hold: the row has no functional role class, the ticket already exists,
			// the row requires a comment, the row is not user-specific, and no row for the same
			// workflow and from/to pair names the current user.
			var toStatusViews = toStatus.Select(wsm => new StatusView
			{
				ButtonNameXml = wsm.Button,
				Id = wsm.ToStatus.Id,
				IsButton = wsm.Button != null,
				NameXml = wsm.ToStatus.NameXml,
				IsConcurrence = wsm.ToStatus.IsConcurrence,
				IsExternal = wsm.ToStatus.IsExternal,
				SortOrder = wsm.ToStatus.SortOrder,
				IsFinal = wsm.ToStatus.IsFinal,
				IsInitial = wsm.ToStatus.IsInitial,
				IsFixed = wsm.ToStatus.IsFixed,
				IsCommentRequired = wsm.ToStatus.IsCommentRequired || (wsm.FunctionalRoleClassName == null && (taskId > 0 && wsm.IsCommentRequired == true && !wsm.UserId.HasValue && !dc.WorkflowStatusMatrixes.Any(wsu => wsu.WorkflowId == wsm.WorkflowId && wsu.FromStatusId == wsm.FromStatusId && wsu.ToStatusId == wsm.ToStatusId && wsu.UserId == identity.Id))),
			}).ToList();

			// When several rows lead to the same status and any of them carries a button, every
			// view of that status is marked as a button with that button's name. The survivor of
			// the later DistinctBy therefore keeps the button, whichever duplicate it is.
			foreach (var buttonStatus in toStatusViews.Where(v => v.IsButton).DistinctBy(v => v.Id).OrderBy(v => v.SortOrder))
			{
				foreach (var toOld in toStatusViews.Where(v => v.Id == buttonStatus.Id))
				{
					toOld.IsButton = true;
					toOld.ButtonNameXml = buttonStatus.ButtonNameXml;
				}
			}


			Log("toStatusViews");

			// A row qualifies when it has a source status and at least one required field of the
			// passed type. TaskTypeFieldId still lists all of the row's required type-field ids,
			// not just those of that type.
			result.RequiredTypeFields = await toStatus.Where(x => x.FromStatusId != null && x.WorkflowTransitionRequiredTaskTypeFields.Any(t => t.TaskTypeField.TypeId == TaskTypeId)).Select(x => new TaskTypeFieldRequiredForStatusMatrix
			{
				FromStatusId = x.FromStatusId,
				ToStatusId = x.ToStatusId,
				WorkflowId = x.WorkflowId,
				TaskTypeFieldId = x.WorkflowTransitionRequiredTaskTypeFields.Select(f => f.TaskTypeFieldId).ToArray()
			}).ToListAsync();

			// Same shape as above, for main (non-type) fields: only rows with a source status and
			// at least one required main field are kept.
			result.RequiredMainFields = await toStatus.Where(x => x.FromStatusId != null && x.WorkflowTransitionRequiredMainFields.Any()).Select(x => new MainFieldRequiredForStatusMatrix
			{
				FromStatusId = x.FromStatusId,
				ToStatusId = x.ToStatusId,
				WorkflowId = x.WorkflowId,
				MainFields = x.WorkflowTransitionRequiredMainFields.Select(f => f.MainField).ToArray()
			}).ToListAsync();
			Log("обязательность полей для перехода");



			// For an existing ticket the initial status is put first. Because DistinctBy keeps the
			// first occurrence, this plain view replaces any transition view to the initial
			// status, including its button data.
			var initialStatus = dc.GetStatuses().FirstOrDefault(s => s.IsInitial);
			if (!isCreate)
			{
				toStatusViews.Insert(0, new StatusView
				{
					Id = initialStatus.Id,
					NameXml = initialStatus.NameXml,
					IsConcurrence = initialStatus.IsConcurrence,
					IsExternal = initialStatus.IsExternal,
					IsFinal = initialStatus.IsFinal,
					IsDeadlineAccountingPaused = initialStatus.IsDeadlineAccountingPaused,
					IsCommentRequired = initialStatus.IsCommentRequired,
					IsFixed = initialStatus.IsFixed,
					IsInitial = initialStatus.IsInitial,
				});
			}

			Log("GetStatuses");

			// Access depends only on whether the role is linked to the chosen workflow. On failure
			// the result carries Errors (and DebugLog in debug mode) but no statuses, priorities
			// or other data.
			var hasAccessToWorkFlow = await dc.WorkflowRoles.AnyAsync(wr => wr.WorkflowId == workflow.Id && wr.RoleId == serviceRoleId);
			if (!hasAccessToWorkFlow)
			{
				var currentRole = await dc.Roles.FirstOrDefaultAsync(s => s.Id == serviceRoleId);

				// The create message gets user, role and workflow names; the edit message gets the
				// ticket id before them.
				var error = isCreate ? String.Format(ResourceHelper.GeneralResource("Task.NoValidWorkflowForUserOnCreateTask"), user.Name, currentRole.Name, workflow.Name)
					: String.Format(ResourceHelper.GeneralResource("Task.NoValidWorkflowForUserOnEditTask"), dbTask.Id, user.Name, currentRole.Name, workflow.Name);


				var otladkaTitleRu = isCreate ? "Нельзя создать заявку. Неправильно настроен бизнес-процесс." : "Нельзя открыть заявку. Неправильно настроен бизнес-процесс.";
				var otladkaTitleEn = isCreate ? "You can not create a ticket. Incorrectly configured business process." : "You can not open the ticket. Incorrectly configured business process.";
				var otladkaDescriptionRu = isCreate ? $"Неправильно настроен бизнес-процесс. Пользователь {user.Name}. Роли {currentRole.Name} нет на бизнес-процессе {workflow.Name}." : $"Заявка №{dbTask.Id}. Пользователь {user.Name}. Роли {currentRole.Name} нет на бизнес-процессе {workflow.Name}.";
				var otladkaDescriptionEn = isCreate ? $"Incorrectly configured business process. {user.Name}. Roles {currentRole.Name} is not on business process {workflow.Name}." : $"Ticket № {dbTask.Id}. User {user.Name}. Role {currentRole.Name} is not in the business process {workflow.Name}.";
				WriteToLogHelper.Log(otladkaTitleRu, otladkaTitleEn, otladkaDescriptionRu, otladkaDescriptionEn);
				result.Errors = error;
				if (debug)
				{
					// This early exit reports elapsed time in seconds, while the normal exit
					// reports milliseconds.
					logList.Add($"Сформировали, заняло: {(DateTime.Now - dt).TotalSeconds}");
					stopwatch.Stop();
					result.DebugLog = string.Join("\n", logList);
				}
				return result;
			}

			// Duplicates by status id are dropped keeping the first, then the list is ordered by
			// SortOrder for display.
			toStatusViews = toStatusViews.DistinctBy(v => v.Id).OrderBy(v => v.SortOrder).ToList();

			result.Workflow = new IdName { Id = workflow.Id, Name = workflow.Name };
			result.Statuses = toStatusViews;
			result.Priorities = dc.Priorities.OrderBy(p => p.SortOrder).Select(p =>
				new PriorityView
				{
					Id = p.Id,
					DescriptionXml = p.DescriptionXml,
					Image16 = p.Image16,
					NameXml = p.NameXml
				}).ToList();

			Log("WorkflowRoles");

			//Добавим выбор согласующих
			if (!isCreate && dbTask.Status.IsConcurrence)
			{
				if (dbTask.ActiveCoordinationListId.HasValue)
				{
					var coordinators = dc.Coordinators.Where(c => c.CoordinationListId == dbTask.ActiveCoordinationListId).ToArray();
					//Получим подходящий шаг согласования
					var wsm = dc.WorkflowStatusMatrixes.FirstOrDefault(wsm => wsm.WorkflowId == workflow.Id
																			  && wsm.FromStatusId == dbTask.StatusId &&
																			  wsm.IsConcurrence);

					if (wsm != null)
					{
						// When some coordinators are already included, the list is narrowed to
						// them plus the next group to be added. Otherwise every coordinator on the
						// list is used.
						if (coordinators.Any(c => c.IsIncluded))
						{
							var excCoordinatorsIncluded = coordinators.Where(c => c.IsIncluded).ToList();
							// previousSortOrder is the highest SortOrder among included
							// coordinators, or 0 when all of theirs are null.
							var previousSortOrder = excCoordinatorsIncluded.Select(c => c.SortOrder).OrderByDescending(c => c).FirstOrDefault().GetValueOrDefault();

							var additionalCoordinators = new List<Coordinator>();
							if (wsm.ConcurrenceType == (int)ConcurrenceType.SequentialWithReturn)
							{
								// The next group is the lowest SortOrder above previousSortOrder
								// among coordinators not yet included. For example, included
								// orders 1 and 2 with pending orders 2, 3 and 3 give previous 2
								// and next 3, adding both order-3 coordinators. When nothing lies
								// above, it falls back to 1.
								var nextSortOrder = coordinators.Where(c => !c.IsIncluded && c.SortOrder > previousSortOrder).Select(c => c.SortOrder).OrderBy(c => c).FirstOrDefault() ?? 1;
								additionalCoordinators = coordinators.Where(c => !c.IsIncluded && c.SortOrder == nextSortOrder).ToList();
							}
							if (wsm.ConcurrenceType == (int)ConcurrenceType.Serial)
							{
								// Unlike the case above, the previous position is ignored: the
								// lowest SortOrder among all pending coordinators is taken, again
								// defaulting to 1.
								var nextSortOrder = coordinators.Where(c => !c.IsIncluded).Select(c => c.SortOrder).OrderBy(c => c).FirstOrDefault() ?? 1;
								additionalCoordinators = coordinators.Where(c => !c.IsIncluded && c.SortOrder == nextSortOrder).ToList();
							}

							additionalCoordinators.AddRange(excCoordinatorsIncluded);
							coordinators = additionalCoordinators.ToArray();
						}
						result.TaskCoordinatorStatuses = GetTaskCoordinatorStatuses(dc, dbTask, coordinators)?.Select(x => new TaskCoordinatorStatusDto { User = x.Key, Status = x.Value }).ToList();
						result.IsCoordinatedByCurrentUser = coordinators.Any(c => c.UserId == identity.Id);

						//Навигация по таскам
						var taskIds = dc.Tasks.Where(t => t.ServiceId == dbTask.ServiceId && t.Status.IsConcurrence &&
															t.ActiveCoordinationList.Coordinators.Any(c => c.UserId == identity.Id && !c.IsCoordinated))
							.OrderByDescending(t => t.Changed).Select(t => t.Id).ToList();
						var position = taskIds.FindIndex(t => t == dbTask.Id);
						var nexttask = dbTask.Id;
						var previoustask = dbTask.Id;
						// Navigation wraps around. With ids [9, 7, 5] and current 7, previous is 9
						// and next is 5. With current 9, previous is 5 and next is 7. A ticket not
						// in the list is treated as position 0. An empty list leaves both equal to
						// the current id.
						if (taskIds.Count > 0)
						{
							if (position < 0) position = 0;
							previoustask = position == 0 ? taskIds[taskIds.Count - 1] : taskIds[position - 1];
							nexttask = position == taskIds.Count - 1 ? taskIds[0] : taskIds[position + 1];
						}
						result.PriviouseTaskId = previoustask;
						result.NextTaskId = nexttask;

						//На случай когда согласующий уже не нужен
						var isCoordinator = coordinators.Any(c => c.UserId == identity.Id);
						var coordinatorTaskRoleId = ((int)TaskRoleConstants.Coordinator).ToString(CultureInfo.InvariantCulture);
						// TaskRoleTypes is a comma-separated list of task role ids, matched as
						// invariant-culture strings. This action applies only when the user is
						// among the narrowed coordinators.
						var recommendedAction = dc.WorkflowStatusRecommendedActions.FirstOrDefault(a => a.WorkflowStatus.StatusId == dbTask.StatusId && a.WorkflowStatus.WorkflowId == workflow.Id
								&& (isCoordinator && dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(sdf => sdf.part == coordinatorTaskRoleId)));

						if (recommendedAction != null)
						{
							result.RecommendedAction = recommendedAction.RecommendedAction;
						}
						if (isCoordinator)
						{
							result.IsCoordinator = true;
						}
					}
				}
			}
			Log("Получим согласующих по заявке");

			result.IsReminderCreated = await dc.TaskRemind.AnyAsync(r => r.UserId == identity.Id && r.TaskId == dbTask.Id);
			Log("Напоминания");



			// templateType.Id is read without a null check, so a template type for tasks must
			// exist.
			var templateType = dc.ExportTemplateTypes.FirstOrDefault(model => model.Id == (int)ExportTemplateTypeEnum.Tasks);
			result.ListExportTemplates = Models.ExportTemplate.GetListTemplates(dc, templateType.Id, dbTask.Id)?.Select(x => new IdName { Id = x.Key, Name = x.Value }).ToList();
			result.ListExportTemplateTypeId = templateType.Id;
			result.EncodedId = FormatHelper.EncodeRsa(dbTask.Id);
			Log("templates");


			result.Evaluation = (await dc.Evaluations.Where(e => !e.isArchive).OrderByDescending(e => e.Number).ToArrayAsync())
				.Select(e => new EvaluationView(e)).ToArray();
			result.EvaluationId = dbTask.EvaluationId;


			var timeReaction = "";
			var timeService = "";
			// Times are computed only for a resolved ticket. CleanAndTotalTime is set only when
			// both formatted times are non-empty.
			if (dbTask.ResolutionDateFact != null)
			{
				timeReaction = FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(dc, dbTask, (int)ExecutionTimeType.Execution));
				timeService = FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(dc, dbTask, (int)ExecutionTimeType.Solution));
			}
			if (!string.IsNullOrEmpty(timeService) && !string.IsNullOrEmpty(timeReaction))
			{
				result.CleanAndTotalTime = string.Format(ResourceHelper.GeneralResource("Task.NetTimeTotalTime"), timeReaction, timeService);
			}
			Log("CleanTime TotalTime");

			//Если пользователь создатель заявки, то
			var isCreator = dbTask.CreatorId == identity.Id;

			//Если пользователь исполнитель по заявке, то
			var isExecutor = await dc.TaskExecutors.AnyAsync(s => s.TaskId == dbTask.Id && s.UserId == identity.Id)
				|| (dbTask.ExecutorGroupId is not null && await dc.ExecutorGroupExecutors.AnyAsync(ege => ege.ExecutorGroupId == dbTask.ExecutorGroupId && ege.UserId == identity.Id));

			// Executor status counts either a direct assignment or membership in the ticket's
			// executor group. These three flags pick the recommended action below.
			var isObserver = await dc.TaskParticipants.AnyAsync(s => s.TaskId == dbTask.Id && s.UserId == identity.Id);

			// This runs after the coordinator block, so a match here overwrites a coordinator
			// recommendation; when nothing matches, the earlier one stays.
			if (!isCreate)
			{
				var taskRoleOpenerId = ((int)TaskRoleConstants.Opener).ToString(CultureInfo.InvariantCulture);
				var taskRoleExecutorId = ((int)TaskRoleConstants.Executor).ToString(CultureInfo.InvariantCulture);
				var taskRoleObserverId = ((int)TaskRoleConstants.Observer).ToString(CultureInfo.InvariantCulture);
				var recommendedAction = dc.WorkflowStatusRecommendedActions.FirstOrDefault(a => a.WorkflowStatus.StatusId == dbTask.StatusId && a.WorkflowStatus.WorkflowId == workflow.Id
					&& ((isCreator && dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(s => s.part == taskRoleOpenerId))
						|| (isExecutor && dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(s => s.part == taskRoleExecutorId))
						|| (isObserver && dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(s => s.part == taskRoleObserverId)))
					);
				if (recommendedAction != null)
				{
					result.RecommendedAction = recommendedAction.RecommendedAction;
				}
			}

			Log("Рекомендованное действие");

			// Marking as read is saved by the SubmitChanges that follows. Everything before it
			// only reads. A ticket being created has no row to mark.
			if (!isCreate)
			{
				TaskHelper.MarkAsRead(dbTask, dc, identity);
			}
			Log("MarkAsRead");
			dc.SubmitChanges();

			Log("SubmitChanges");


			// In debug mode DebugLog is built from logList joined by newlines and ends with the
			// total elapsed time.
			if (debug)
			{
				logList.Add($"Сформировали, заняло: {(DateTime.Now - dt).TotalMilliseconds}");
				stopwatch.Stop();
				result.DebugLog = string.Join("\n", logList);
			}
			return result;

		}
	}
}
