/*
 * Saves a create or edit of a task submitted from the task form or the API, and returns an
 * UpdateTaskResult holding the saved task. It checks access and concurrency, maps the submit model
 * onto the tracked task, and updates categories, assets, executors, observers, files, coordination
 * lists, attributes, comments, expenses and deadlines. Along the way it collects NotificationEvent
 * and UpdatedColumns flags through ref parameters. If the change set is not empty, it saves inside
 * a ReadCommitted transaction, then syncs child and parent tasks and queues notification mail.
 * Call events and complex-order tasks are handled last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using System.ComponentModel;

using LinqKit;

using AutoMapper;

using Microsoft.EntityFrameworkCore;

using AlraNix.Domain.Interfaces;
using AlraNix.Security;
using AlraNix.Domain.Security;
using AlraNix.Common.BaseService;
using AlraNix.Domain.Data;
using AlraNix.Common.Exceptions;
using AlraNix.Mvc.ViewModels.TaskViewModels;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.Services.Base;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Interfaces.Task;
using AlraNix.Domain.Notifications.Events;
using AlraNix.Domain.Processes;
using AlraNix.Domain.Hubs.TaskExpenditureHub;
using ResourceHelper = AlraNix.Helpers.ResourceHelper;
namespace AlraNix.Domain.Services;

public partial class TaskService : ITaskService, ITaskCoordinationService, ITaskListService, ITaskViewService
{
	public async Task<UpdateTaskResult> SubmitTask(IAlraNixData dc, Models.Task task, ITaskSubmitModel submitModel, IPrincipal principal, TaskSubmitEnums.SubmitFrom submitFrom, bool recalculateFromApi, bool isFromApi, int? mailId, bool oldBrowser, bool tryMainFiled)
	{
		if (task == null)
		{
			throw new ArgumentNullException("task");
		}

		if (submitModel == null)
		{
			throw new ArgumentNullException("submitModel");
		}

		// A new task that is not yet tracked is added to the context once; the Local check keeps a
		// second submit of the same object from adding it twice.
		if (task.Id == 0 && !dc.Tasks.Local.Contains(task))
		{
			dc.Tasks.Add(task);
		}

		task.ChangesObserver.MergeBlocksChanged(submitModel.BlocksChanged);
		// A task with no stored categories gets the categoryids block marked as changed whenever
		// the model carries category ids, so SaveCategories runs for it later.
		if (string.IsNullOrWhiteSpace(task.Categories) && submitModel.CategoryIds != null && submitModel.CategoryIds.Length != 0 && !task.ChangesObserver.ChangedBlocks.Contains("categoryids"))
		{
			task.ChangesObserver.ChangedBlocks.Add(TaskSubmitEnums.categoryids);
		}

		// The history snapshot is taken before the submit model is mapped onto the task, so it
		// reflects the task as loaded.
		var tHistory = task.Cast<TaskHistory>();
		if (string.IsNullOrEmpty(submitModel.CurrentComment))
		{
			submitModel.Comment = submitModel.CurrentComment;
		}

		var vm = new UpdateTaskResult();
		var tchangesForLifetime = ChangesForLifetime.None;
		var tnotificationEvent = NotificationEvent.None;
		var tupdatedColumns = UpdatedColumns.None;
		var tdeadlineChanged = false;
		var treactionChanged = false;
		var tserviceChanged = false;
		var ttypeChange = false;
		var tisReactionChanged = false;
		var tisDeadlineChanged = false;
		// Only an AlraNixIdentity is accepted; any other principal identity is treated as not
		// logged in.
		var identity = principal.Identity as AlraNixIdentity;
		var create = task.Id <= 0;
		if (identity == null)
		{
			throw new SecurityException("User not logged in the system");
		}

		var editor = await dc.Users.FirstOrDefaultAsync((User u) => u.Id == identity.Id);
		vm.Task = task;
		var ttimeZoneId = identity.TimeZoneId;
		// Optimistic check for existing tasks: the Changed stamp the client loaded must match the
		// stored one within one second. For example, a stored 10:00:02 against a submitted
		// 10:00:00 differs by 2 s and throws, naming the last editor or "AlraNix".
		if (!create && (submitFrom != 0 || !TaskFormHub.IsEnable) && submitModel.Changed.HasValue && task.Changed.HasValue)
		{
			var timeSpan = submitModel.Changed.Value - task.Changed.Value;
			if (Math.Abs(timeSpan.TotalSeconds) > 1.0)
			{
				throw new ConcurrentTaskException(string.Format(ResourceHelper.GeneralResource("Task.ConcurrentTaskException"), task.Editor == null ? "AlraNix" : task.Editor.Name, task.Changed.ConvertToTimeZone(ttimeZoneId).ToDateString()));
			}
		}

		// An existing task may be edited by users who pass CanEdit, who are participants of the
		// task, or who are coordinators on its active coordination list. A missing list id is
		// compared as 0.
		var canEdit = !create && CanEdit(dc, identity, task.Id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, editor);
		var flag = !create && !canEdit;
		if (flag)
		{
			var flag2 = await dc.TaskParticipants.AnyAsync((TaskParticipant tp) => tp.UserId == identity.Id && tp.TaskId == task.Id);
			if (!flag2)
			{
				var flag3 = await dc.Coordinators.AnyAsync((Coordinator c) => c.UserId == identity.Id && c.CoordinationListId == task.ActiveCoordinationListId.GetValueOrDefault());
				flag = !flag3;
			}
			else
			{
				flag = false;
			}
		}

		if (flag)
		{
			throw new AlraNixWebException(403);
		}

		var oldStatusId = task.StatusId;
		var oldTypeId = task.TypeId;
		var files = task.Files;
		// A coordinated submit keeps the current status whatever status the model carries.
		if (submitModel.IsCoordinated)
		{
			submitModel.StatusId = oldStatusId;
		}

		// Status is loaded only for a positive status id, so it is null when the task has no
		// status yet.
		var taskStatus = ((oldStatusId <= 0) ? null : (await dc.Status.FirstOrDefaultAsync((Models.Status x) => x.Id == oldStatusId)));
		var deadline = task.Deadline;
		if (!create && taskStatus.IsDeadlineAccountingPaused && !taskStatus.IsFinal && NeededCalculateSLA(dc, task, submitModel))
		{
			GetReactionAndResolutionDates(submitModel.ServiceId, submitModel.PriorityId, submitModel.Id, submitModel.CreatorId, submitModel.TypeId, submitModel.AssetIds, submitModel.CategoryIds, dc, identity);
		}

		// Records which tracked properties the mapping step changes. It is attached after date
		// normalization and detached right after DetectChanges, so only changes made by the
		// mapping and by DetectChanges set these flags.
		PropertyChangedEventHandler covalue = delegate(object s, PropertyChangedEventArgs e)
		{
			var text = e.PropertyName.ToLower();
			switch (text)
			{
			case "deadline":
				tdeadlineChanged = true;
				break;
			case "reactiondate":
				treactionChanged = true;
				break;
			case "serviceid":
				tserviceChanged = true;
				break;
			case "typeid":
				ttypeChange = true;
				break;
			}
		};
		task.NormalizationTaskDateTimeFields();
		task.PropertyChanged += covalue;
		EventTask ctaskEvent = null;
		if (!create && _taskCallEventService.Enabled)
		{
			ctaskEvent = _taskCallEventService.ConvertToEventTask(task);
		}

		// The model's service wins when it is positive; otherwise the task keeps its current
		// service.
		var cnewServiceId = ((submitModel.ServiceId > 0) ? submitModel.ServiceId : task.ServiceId);
		var cservice = await dc.Services.FirstOrDefaultAsync((Models.Service s) => s.Id == cnewServiceId);
		if (cservice == null)
		{
			throw new ArgumentException(ResourceHelper.GeneralResource("Task.ServicesNotSpecified"));
		}

		// The user must hold a non-deleted role in the target service; that role drives the field
		// permissions, rates and access used below.
		var role = await dc.ServiceUserSimplyViews.FirstOrDefaultAsync((ServiceUserSimplyView su) => su.ServiceId == cnewServiceId && su.UserId == identity.Id && !su.IsDeleted);
		if (role == null)
		{
			throw new AlraNixWebException(403);
		}

		var ctaskType = await dc.TaskTypes.FirstOrDefaultAsync((Models.TaskType tt) => tt.Id == submitModel.TypeId);
		var newType = ctaskType;
		if (newType == null)
		{
			throw new ArgumentException(ResourceHelper.GeneralResource("Task.ServicesNotSpecified"));
		}

		// Builds an editability map keyed by main field. Each main field of the new type starts as
		// true and becomes false when the role has no permission row for it. For example, fields
		// {5,7} with a permission only on 7 give {5:false, 7:true}. cdic and ctdic are the same
		// dictionary.
		var mfSettings = newType.TaskTypeMainFields.DistinctBy((TaskTypeMainField x) => x.MainField);
		var cdic = mfSettings.ToDictionary((TaskTypeMainField x) => x.MainField, (TaskTypeMainField x) => true);
		var ctdic = cdic;
		List<TaskTypeMainFieldPermission> ttmfp = (from mfp in dc.TaskTypeMainFieldPermissions
			where mfp.TaskTypeMainField.TaskTypeId == newType.Id && mfp.RoleId == role.Role.Id
			select mfp).ToList();
		foreach (KeyValuePair<int, bool> item in mfSettings.SelectMany((TaskTypeMainField x) => ttmfp.Exists((TaskTypeMainFieldPermission y) => y.TaskTypeMainField.MainField == x.MainField)
			? Enumerable.Empty<KeyValuePair<int, bool>>()
			: new[] { new KeyValuePair<int, bool>(x.MainField, false) }).ToDictionary(x => x.Key, x => x.Value))
		{
			ctdic[item.Key] = item.Value;
		}

		var tserviceidIsEqual = task.ServiceId == submitModel.ServiceId && task.TypeId == submitModel.TypeId;
		if (!create)
		{
			// The model's reaction date and deadline are kept before validation so the code can
			// tell whether ValidateSubmitModel changed them.
			DateTime? reactionDate = submitModel.ReactionDate;
			var deadline2 = submitModel.Deadline;
			TaskMappingHelper.ValidateSubmitModel(submitModel, task, ctdic, taskStatus, identity, tserviceidIsEqual, isFromApi);
			if (reactionDate != submitModel.ReactionDate)
			{
				tisReactionChanged = true;
			}

			if (deadline2 != submitModel.Deadline)
			{
				tisDeadlineChanged = true;
			}
		}

		var comment = submitModel.CurrentComment + "[INTERNAL]";
		// When an existing task's stored comment equals the new comment, with or without the
		// "[INTERNAL]" suffix, the task's Changed stamp is set to now.
		if (!create && !string.IsNullOrEmpty(submitModel.CurrentComment) && (task.Comment == comment || task.Comment == submitModel.CurrentComment))
		{
			task.Changed = DateTime.Now;
		}

		// AutoMapper copies the submit model onto the tracked task. DetectChanges then raises the
		// property notifications that set the change flags above.
		task = (Models.Task)_mapper.Map<ITask, ITask>((ITask)submitModel, (ITask)task);
		dc.DetectChanges(task);
		task.PropertyChanged -= covalue;
		// On create, the client's deadline counts only if the deadline block was marked changed
		// and main field 5 is not denied, or if the submit came from the API. Otherwise the flag
		// is cleared and a priority-based deadline is computed further down.
		if (create && (submitModel.BlocksChanged == null || !submitModel.BlocksChanged.Contains("deadline") || (ctdic.ContainsKey(5) && !ctdic[5])) && submitFrom != TaskSubmitEnums.SubmitFrom.Api)
		{
			tdeadlineChanged = false;
		}

		task.Name = FormatHelper.RemoveTags(task.Name);
		// A block is saved when the client marked it changed, on every create, or when the role
		// may edit the main field behind the block.
		Func<string, bool> fieldChanged = delegate(string blockName)
		{
			if (submitModel.BlocksChanged != null && submitModel.BlocksChanged.Contains(blockName))
			{
				return true;
			}

			return create || (ctdic.ContainsKey(submitModel.GetMainFieldByBlockName(blockName)) && ctdic[submitModel.GetMainFieldByBlockName(blockName)]);
		};
		task.TaskTypeSettings = new TaskTypeCommonSettigs(dc, task.TypeId);
		// When mapping changed the service and the type settings ask for it, the priority is reset
		// to the service's priority.
		if (tserviceChanged && task.TaskTypeSettings.ResetPriorityOnServiceChange)
		{
			task.Priority = task.Service.Priority;
		}

		task.EditorId = editor.Id;
		task.Editor = editor;
		task.Creator = await dc.Users.FirstAsync((User u) => u.Id == task.CreatorId);
		if (create)
		{
			task.IssuerId = identity.Id;
		}

		// True when this submit changes the status; it decides whether coordination,
		// mandatory-field checks and lifetime handling treat this as a status transition.
		var tisConcurrentCoordination = oldStatusId != task.StatusId;
		var flag4 = create && CanEdit(dc, identity, task.Id, task.CreatorId, task.ExecutorGroupId, task.ServiceId, editor, true);
		if (create && !flag4)
		{
			throw new AlraNixWebException(403);
		}

		var access = dc.GetPermissionsByRole(role.Role.Id);
		task.CurrentStatus = await dc.Status.FirstOrDefaultAsync((Models.Status s) => s.Id == task.StatusId);
		task.Status = task.CurrentStatus;
		task.Service = await dc.Services.FirstOrDefaultAsync((Models.Service x) => x.Id == task.ServiceId);
		// A new task cannot be created on a service that still has non-archived child services.
		if (create && dc.Services.Any((Models.Service x) => x.ParentId == task.Service.Id && !x.IsArchive))
		{
			throw new Exception(string.Format(ResourceHelper.GeneralResource("Task.CantCreateTaskOnParentService"), task.Service.Name));
		}

		if (create && (task.Service.IsArchive || dc.TaskTypes.Any((Models.TaskType s) => s.Id == task.TypeId && s.IsArchive)))
		{
			throw new Exception(ResourceHelper.GeneralResource("Task.CreateByArchiveException"));
		}

		if (fieldChanged(TaskSubmitEnums.categoryids))
		{
			SaveCategories(dc, task, submitModel.CategoryIds, ref tupdatedColumns, ref tnotificationEvent);
		}

		if (fieldChanged(TaskSubmitEnums.assetids))
		{
			SaveAssets(dc, task, submitModel.AssetIds, editor);
		}

		DeleteNotExistExecutorGroup(dc, task);
		// Executors are saved when their block changed, or when an earlier step has already
		// flagged ExecutorGroupChanged.
		if (fieldChanged(TaskSubmitEnums.taskexecutors) || tnotificationEvent.HasFlag(NotificationEvent.ExecutorGroupChanged))
		{
			SaveExecutors(dc, task, submitModel.ExecutorIds, ref tnotificationEvent);
		}

		CantChangeStatusOtherThanInitial(dc, task, tisConcurrentCoordination);
		if (fieldChanged(TaskSubmitEnums.taskparticipants))
		{
			SaveObservers(dc, task, submitModel.ParticipantIds, ref tnotificationEvent);
		}

		// Whether the role may edit main field 7; this value gates file deletion, uploads and
		// screenshot saving.
		var flag5 = ctdic[7];
		DeleteFiles(dc, task, submitModel.DeletedFiles, oldTypeId, ref tnotificationEvent, ref tupdatedColumns, flag5);
		if (string.IsNullOrWhiteSpace(task.Name) && !string.IsNullOrWhiteSpace(task.Description))
		{
			// An empty name is filled from the description, cut to 59 characters when the
			// description has 60 or more. A 100-character description gives its first 59
			// characters; a 40-character one is used whole.
			task.Name = task.Description.Substring(0, (task.Description.Length >= 60) ? 59 : task.Description.Length);
		}

		var workflow = task.GetWorkflow(dc);
		// The resulting status must belong to the workflow of the task's service and type.
		if (!await dc.WorkflowStatus.AnyAsync((WorkflowStatus wfs) => wfs.StatusId == task.StatusId && wfs.WorkflowId == workflow.Id))
		{
			throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Task.StatusNotBusinessProcessService"), task.Status.Name, task.Service.Name, workflow.Name));
		}

		// flag6 is true when the task leaves a coordination status for a non-coordination one.
		// Coordinators are saved and coordination is applied on that transition, and also when an
		// existing task stays in a coordination status.
		var flag6 = taskStatus != null && taskStatus.IsConcurrence && !task.Status.IsConcurrence && tisConcurrentCoordination;
		if (flag6 || (!tisConcurrentCoordination && !create && task.Status != null && task.Status.IsConcurrence))
		{
			SaveCoordinators(dc, task, submitModel.CoordinatorIds, ref tnotificationEvent, principal);
			CoordinateTask(dc, task, submitModel.IsCoordinated, identity.Id, ref tnotificationEvent, flag6);
		}

		// Entering a coordination status, or creating in one, builds coordination lists unless the
		// status change is forced. Lists come from the workflow through GetCoordinationListFromApi
		// when the model supplies no StatusCoordinators, and from the supplied lists otherwise.
		if ((create || tisConcurrentCoordination) && task.Status.IsConcurrence && !submitModel.IsChangeStatusForced)
		{
			if (submitModel.StatusCoordinators == null)
			{
				GetCoordinationListFromApi(dc, workflow.Id, task, submitModel.CoordinatorIds ?? new int[0], principal, ref tnotificationEvent);
			}
			else
			{
				CreateCoorinationLists(dc, task, submitModel.StatusCoordinators, principal, ref tnotificationEvent);
			}
		}

		// Leaving coordination for a normal status clears the active list and the coordinators.
		if (tisConcurrentCoordination && !task.Status.IsConcurrence)
		{
			task.ActiveCoordinationList = null;
			task.Coordinators = null;
		}

		var flag7 = tnotificationEvent.HasFlag(NotificationEvent.TaskCoordinated);
		// Mandatory-field checks on a status change apply only when the previous status was
		// neither final nor a coordination status.
		var flag8 = taskStatus != null && !taskStatus.IsFinal && !taskStatus.IsConcurrence;
		var ctryMainFiled = flag8;
		if (tisConcurrentCoordination && !create && ctryMainFiled)
		{
			IsMainFieldRequiredOnStatusChange(task, workflow, taskStatus, task.StatusId, role.Role.Id);
		}

		// Category (main field 6) and asset (main field 8) requirements are checked only when the
		// caller passes tryMainFiled as false. FirstAsync throws if the type lacks either main
		// field row.
		if (!tryMainFiled)
		{
			var tt = await dc.TaskTypeMainFields.FirstAsync((TaskTypeMainField x) => x.TaskTypeId == task.TypeId && x.MainField == 6);
			CheckCategoryRequired(dc, task, taskStatus, role.Role.Id, tt, workflow, task.StatusId);
			var tt2 = await dc.TaskTypeMainFields.FirstAsync((TaskTypeMainField x) => x.TaskTypeId == task.TypeId && x.MainField == 8);
			CheckAssetRequired(dc, task, taskStatus, role.Role.Id, tt2, workflow, task.StatusId);
		}

		if (task.TypeId > 0)
		{
			var list2 = await dc.TaskTypeFields.Where((TaskTypeField x) => x.TaskType.Id == task.TypeId).ToListAsync();
			if (!create && tisConcurrentCoordination && ctryMainFiled)
			{
				IsAdditionalFieldRequiredOnStatusChange(task, taskStatus, workflow, submitModel.TaskTypeFieldValues, task.StatusId, role.Role.Id);
			}

			// On a type change, values of the old type's field type 6 fields are moved to the new
			// type's File fields. For each new file field, the first old field still holding
			// non-deleted values is chosen. Its values and task files are re-pointed to the new
			// field. Because the moved values no longer carry the old id, the next new file field
			// picks up the next old field that still has values.
			if (ttypeChange)
			{
				List<TaskTypeField> list3 = dc.TaskTypeFields.Where((TaskTypeField s) => s.FieldTypeId == 6 && s.TypeId == oldTypeId).ToList();
				var list = list2.Where((TaskTypeField s) => s.FieldType == FieldType.File).ToList();
				foreach (var tf in list)
				{
					var oldField = list3.Where((TaskTypeField s) => !task.TaskFieldValues.Where((TaskFieldValues e) => !e.IsDeleted && e.FieldId == s.Id).IsNullOrEmpty()).FirstOrDefault();
					if (oldField == null)
					{
						continue;
					}

					var list4 = task.TaskFieldValues.Where((TaskFieldValues e) => !e.IsDeleted && e.FieldId == oldField.Id);
					foreach (var item2 in list4)
					{
						if (item2 == null)
						{
							continue;
						}

						item2.TaskTypeField = tf;
						item2.FieldId = tf.Id;
						var list5 = await (from s in dc.TaskFiles
							where s.TaskId == task.Id && s.FieldId != null && !s.IsDeleted && s.FieldId == oldField.Id
							select s.Id).ToListAsync();
						if (list5.Any())
						{
							// The task files are re-pointed with a direct SQL update by id list,
							// outside the change tracker.
							dc.ExecuteCommand($"update \"TaskFile\" set \"FieldId\"={tf.Id} where \"TaskId\"={task.Id} and \"Id\" in ({string.Join(',', list5)});");
						}
					}
				}
			}

			SaveAttributes(dc, task, list2, submitModel.TaskTypeFieldValues, identity, ref tnotificationEvent, isFromApi, oldStatusId);
		}
		else
		{
			task.Data = null;
		}

		if (!create && tdeadlineChanged)
		{
			var ttDeadlineChangeLimit = task.Service.DeadlineChangeLimit;
			// Counts the distinct non-null deadlines in the task's history. With a limit of 3, a
			// history holding four different deadlines throws.
			if (ttDeadlineChangeLimit.HasValue && await (from h in dc.TaskHistories
				where h.TaskId == task.Id && h.Deadline.HasValue
				group h by h.Deadline).CountAsync() > task.Service.DeadlineChangeLimit)
			{
				throw new ArgumentException(ResourceHelper.GeneralResource("Task.DeadlineChangeLimitExceeded"));
			}
		}

		// A role type id of 1 sets the incident flag passed to the deadline and reaction
		// calculations.
		var tisIncident = role.Role.TypeId == 1;
		var tServiceLevel = task.GetServiceLevel(dc);
		if (create && !tdeadlineChanged)
		{
			// New tasks without an accepted client deadline get one computed from the service,
			// priority and service level, starting from now.
			task.Deadline = TaskService.GetDeadlineByPriority(task.Service, true, DateTime.Now, task.PriorityId, tServiceLevel).ToLocalKind();
		}

		// The initial remaining resolution time is computed once, while neither status pauses
		// deadline accounting with a value already set, and only if the task is not marked
		// overdue.
		if (!task.ResolutionTimeLeft.HasValue && (task.Status.IsDeadlineAccountingPaused || (taskStatus != null && taskStatus.IsDeadlineAccountingPaused)) && (!task.ResolutionOverdue.HasValue || !task.ResolutionOverdue.Value))
		{
			TaskService.CalculateResolutionTimeLeftInitial(dc, task);
		}

		if (_fileTaskService != null)
		{
			var num = _settingsService.GetFromDatabase<int>("maxfilesize");
			var tt3 = await dc.TaskTypeMainFields.FirstAsync((TaskTypeMainField x) => x.TaskTypeId == task.TypeId && x.MainField == 7);
			// Upload permission is true when the role has any permission row on main field 7; the
			// existing-files argument is true only for edits of tasks that already have files.
			_fileTaskService.UploadFiles(dc, task, num, ref tnotificationEvent, ref tupdatedColumns, identity, submitModel.FileTokens, tt3.TaskTypeMainFieldPermissions.Any((TaskTypeMainFieldPermission p) => p.RoleId == role.Role.Id), !create && task.Files != null && task.Files.Any(), flag5, oldBrowser);
		}

		var empty = "";
		// Leaving coordination prefixes a [SYSTEM] reject note. Otherwise a TaskCoordinated event
		// prefixes a [SYSTEM] coordinated note. Otherwise the plain current comment, or an empty
		// string, is used.
		empty = ((!flag6) ? (flag7 ? ("[SYSTEM]" + string.Format(ResourceHelper.GeneralResource("Task.ConcurrentComment"), identity.Name) + "[/SYSTEM]" + submitModel.CurrentComment) : (submitModel.CurrentComment ?? "")) : ("[SYSTEM]" + string.Format(ResourceHelper.GeneralResource("Task.ConcurrentRejectComment"), identity.Name) + "[/SYSTEM]" + submitModel.CurrentComment));
		if (!create)
		{
			if (!string.IsNullOrEmpty(submitModel.EditedComment))
			{
				// An edited comment replaces the latest commented lifetime entry only when the
				// role has a positive edit timeout. The entry must also be by this user, flagged
				// as edited in time, and have different text. The old text is kept as
				// OriginalComment and a history row records the change.
				if ((role.Role.CommentEditTimeout ?? 0) > 0)
				{
					var tlt = (from e in task.TaskLifetimes.Where((TaskLifetime e) => !string.IsNullOrEmpty(e.Comments))
						orderby e.Date
						select e).Last();
					if (tlt != null && tlt.EditorId == identity.Id && submitModel.CommentEditedInTime > 0 && tlt.Comments != submitModel.EditedComment)
					{
						var now = DateTime.Now;
						tlt.OriginalComment = tlt.Comments;
						tlt.Comments = submitModel.EditedComment;
						tlt.CommentEditDate = now;
						var thistory = tHistory;
						thistory.Comment = submitModel.EditedComment;
						thistory.Changed = now;
						task.AddTaskHistory(thistory);
					}
				}
			}
		}

		// Only a non-empty comment that is not a system comment raises NewComments.
		if (!string.IsNullOrEmpty(empty) && !IsSystemComment(empty))
		{
			tnotificationEvent |= NotificationEvent.NewComments;
		}

		// The file list captured before mapping is passed so the lifetime entry can compare
		// against the files the task had on load.
		AddLifetime(dc, task, taskStatus, identity, empty, submitModel.PrivateComment, ref tchangesForLifetime, ref tnotificationEvent, false, files);
		if (_fileTaskService != null && flag5)
		{
			_fileTaskService.SaveScreenshots(dc, task, ref tnotificationEvent, ref tupdatedColumns, identity);
		}

		SaveExpenses(dc, task, access, submitModel.Expenses, submitModel.AddExpenses, role.Role.Rate, identity, ref tupdatedColumns, ref tnotificationEvent);
		CheckExpendituresRequired(task, task.TaskTypeSettings.ExpendituresRequired);
		var ttRemoveParticipantsOnInitialStatus = task.TaskTypeSettings.RemoveParticipantsOnInitialStatus;
		var ttRemoveExecutorsOnServiceChange = task.TaskTypeSettings.RemoveExecutorsOnServiceChange;
		var resetReactionInitial = task.TaskTypeSettings.ResetReactionResolutionOnInitialStatus;
		var resetReactionDateOnServiceChange = (int)task.TaskTypeSettings.ResetReactionResolutionOnServiceChange;
		SetDefaultEvaluation(dc, task);
		// Reaction and deadline are recalculated only when validation itself altered them; the
		// duration step below runs on every submit.
		if (tisReactionChanged || tisDeadlineChanged)
		{
			RecalculateDeadlineAndReaction(task, tServiceLevel, create, tserviceChanged || ttypeChange, tisDeadlineChanged, tisReactionChanged, task.TaskTypeSettings.ResetReactionResolutionOnServiceChange, identity);
		}

		SetDeadlineAndReactionDuration(dc, task, tServiceLevel, tisConcurrentCoordination, tserviceChanged, tdeadlineChanged || tisDeadlineChanged, treactionChanged || tisReactionChanged, tisIncident, resetReactionInitial, resetReactionDateOnServiceChange, taskStatus, ttypeChange);
		task.SetWorkflowAndServiceLevelChanged(dc, workflow.Id, tServiceLevel?.Id ?? 0);
		CheckTaskState(dc, task, workflow, create, tserviceChanged, tdeadlineChanged, submitModel.HasComment, identity, role.Role, oldStatusId, oldTypeId, ref tnotificationEvent);
		// Closed is stamped when the task enters a final status or is created in one, and cleared
		// when an existing task leaves a final status.
		if (task.CurrentStatus.IsFinal && (create || task.CurrentStatus.Id != taskStatus.Id))
		{
			task.Closed = DateTime.Now;
		}

		if (!create && !task.CurrentStatus.IsFinal && taskStatus.IsFinal)
		{
			task.Closed = null;
		}

		if (oldTypeId != task.TypeId)
		{
			await TryMergeFileFields(dc, task, oldTypeId, identity);
		}
		BeforeTaskSubmitChanges(dc, task, access, role, editor, workflow, tServiceLevel, principal);
		var changeSet = dc.GetChangeSet();
		// Nothing is written, and no notification is queued, when the change set has no inserts,
		// updates or deletes.
		if (changeSet.Updates.Count > 0 || changeSet.Inserts.Count > 0 || changeSet.Deletes.Count > 0)
		{
			var num2 = 0;
			try
			{
				if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
				{
					dc.Database.GetDbConnection().Open();
				}

				using (var transaction = await dc.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted))
				{
					try
					{
						// Moving into an external status requires executors chosen from email in
						// the model's external contractors. Without them the submit throws inside
						// the transaction, which rolls back.
						if (tisConcurrentCoordination && task.Status.IsExternal)
						{
							if (submitModel.ExternalContractors.ExecutorFromEmailId != null)
							{
								var externalChecker = new TaskHelper.ExternalSystemNumberTemplateChecker(dc);
								var selfChecker = new TaskHelper.SelfSystemNumberTemplateChecker(dc);
								foreach (var exExecutor in submitModel.ExternalContractors.ExecutorFromEmailId)
								{
									CreateNotificationForExternalContractors(dc, task, exExecutor, tnotificationEvent, submitModel.ExternalContractors, access, principal, selfChecker, externalChecker);
								}
							}
							else
							{
								throw new ArgumentException(ResourceHelper.GeneralResource("Errors.TaskExternalNoSelect"));
							}
						}

						// The first save assigns the task id that the coordination, child-link and
						// commit steps below depend on.
						await dc.SubmitChangesAsync();
						if ((!create && !tisConcurrentCoordination && task.Status.IsConcurrence) || (!create && tisConcurrentCoordination && task.Status.IsConcurrence && submitModel.IsChangeStatusForced))
						{
							AutomaticStatusChangeInCoordination(dc, task, workflow, editor, tServiceLevel, tisIncident, resetReactionInitial, resetReactionDateOnServiceChange, ttRemoveParticipantsOnInitialStatus, ttRemoveExecutorsOnServiceChange, ref tnotificationEvent, principal, submitModel.IsChangeStatusForced);
						}

						if (task.ActiveCoordinationListId.HasValue)
						{
							SetTaskIdToCoordination(dc, task);
						}

						// Linking a child: the task takes over the child's previous parent, if
						// any, and the child then points to this task.
						if (submitModel.ChildId.GetValueOrDefault() > 0)
						{
							var task5 = dc.Tasks.FirstOrDefault((Models.Task tsk) => tsk.Id == submitModel.ChildId);
							if (task5 != null && task5.ParentId.HasValue)
							{
								task.ParentId = task5.ParentId;
							}

							if (task5 != null)
							{
								task5.ParentId = task.Id;
							}
						}

						BeforeTaskTransactionCommit(dc, task, access, role, editor, workflow, tServiceLevel, principal);
						await transaction.CommitAsync();
					}
					catch (Exception)
					{
						await transaction.RollbackAsync();
						throw;
					}
				}

				// Child synchronization and parent/child status and deadline propagation run only
				// after the transaction has committed.
				TaskChildSyncronization(dc, task, create, submitModel.HasComment && submitModel.CommentToAllChild, task.TaskTypeSettings.StatusChildDependOnStatusParent, task.TaskTypeSettings.DeadlineChildDependOnDeadlineParent, editor, role.Role.Id, identity, submitModel.Comment, submitModel.PrivateComment, tnotificationEvent);
				if (!create)
				{
					if (task.TaskTypeSettings.StatusChildDependOnStatusParent)
					{
						AutomaticChangeChildStatus(dc, task, editor, identity);
					}

					if (task.ParentId.HasValue && task.TaskTypeSettings.StatusParentDependOnStatusChilds)
					{
						AutomaticChangeParentStatus(dc, task, editor, identity);
					}
				}

				if (task.Deadline.HasValue && ((!create && deadline != task.Deadline) || create))
				{
					AutomaticChangeParentDeadline(dc, task);
				}

				// The editor gets a visited entry for the task the first time, saved separately.
				if (!await dc.VisitedTasks.AnyAsync((VisitedTask vt) => vt.TaskId == task.Id && vt.UserId == identity.Id))
				{
					dc.VisitedTasks.Add(new VisitedTask
					{
						TaskId = task.Id,
						UserId = identity.Id,
						NewComments = false,
						TaskView = DateTime.Now
					});
					await dc.SubmitChangesAsync();
				}
			}
			catch (DbUpdateConcurrencyException)
			{
				num2 = 1;
			}

			if (num2 == 1)
			{
				var tas = await dc.Tasks.Where((Models.Task x) => x.Id == task.Id).Select(x => new
				{
					EditorName = x.Editor.Name,
					Changed = x.Changed
				}).FirstAsync();
				throw new ConcurrentTaskException(string.Format(ResourceHelper.GeneralResource("Task.ConcurrentTaskException"), tas.EditorName ?? "AlraNix", tas.Changed.ConvertToTimeZone(ttimeZoneId).ToDateString()));
			}

			// Mail is queued with all event and column flags gathered during the submit.
			AsyncGenerateNotificationMail(task.Id, tnotificationEvent, tupdatedColumns, create, submitModel.CurrentComment, submitModel.PrivateComment);
		}

		// Call events report creation, or an update pairing the snapshot taken before mapping with
		// the saved state.
		if (_taskCallEventService.Enabled)
		{
			if (create)
			{
				_taskCallEventService.OnTaskCreated(task, submitModel);
			}
			else
			{
				_taskCallEventService.OnTaskUpdated(ctaskEvent, _taskCallEventService.ConvertToEventTask(task, submitModel));
			}
		}

		// Complex-order tasks are created after the main task is saved, and any exceptions they
		// produce are stored on the result.
		vm.ComplexOrderExceptions = await CreateComplexOrderTasks(dc, principal, editor, vm.Task, submitModel.ComplexOrderTemplates);
		return vm;
	}
}
