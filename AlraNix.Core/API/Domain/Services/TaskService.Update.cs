/*
 * Applies a partial edit to an existing task from a dynamic JSON payload. The stored task is first
 * turned into a submit model, and only the properties present and non-null in the payload
 * overwrite it, so absent properties keep their stored values. Members named like "Field17" become
 * task-type field values and are recorded in the task's changes observer. When the service or type
 * changes, the status changes, or the categories change in an initial status, the executor group,
 * executors and observers the caller left out are refilled from defaults. The model then goes to
 * the meeting-specific or the general update service, chosen by the task type's controller name,
 * and the reloaded view is returned through Get.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common.Helpers;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc.Filters;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.API.Domain.Services
{
    public partial class TaskService : BaseService, ITaskService
    {
        /// <summary>
        /// Редактирование заявки
        /// </summary>
        /// <param name="taskEdit">Параметры создания заявки</param>
        /// <exception cref="Exception"></exception>
        public async Task<TaskFormView> Update(
            AlraNixDataContext alraNixDataContext,
            IAlraNixPrincipal principal,
            ITaskRightsService taskRightsService,
            dynamic taskEdit)
        {
            int taskId = 0;

            // Id may arrive as a JSON number or string, and ToString covers both: "42" parses to
            // 42, while "abc" or a missing Id throws before anything is read from the database.
            if (taskEdit.Id == null || !int.TryParse(taskEdit.Id.ToString(), out taskId))
            {
                throw new Exception("The task is not found");
            }

            // Initialised here because it is later passed as the out target of bool.TryParse when
            // the Coordinate flag is read.
            bool isCoordinated = false;

            // The loaded entity is the object later handed to the update service; changed field
            // names are recorded on its ChangesObserver.
            var task = alraNixDataContext.Tasks.FirstOrDefault(x => x.Id == taskId);

            if (task == null)
            {
                throw new Exception("The task is not found");
            }

            // The submit model starts as a copy of the stored task's values, which is what lets
            // every unsupplied property keep its current value.
            var submitTaskModel = _alraNixTaskService.GetTaskSubmitModel(task);

            // Captured before any edit so the category check further down compares the stored set
            // with the requested one.
            var oldCategoryIds = alraNixDataContext.TaskCategories.Where(s => s.TaskId == task.Id)
                .Select(s => s.CategoryId).ToList();

            // The payload must be a dynamic object whose underlying value is a Newtonsoft JObject;
            // anything else throws ArgumentException.
            var expandoObject = taskEdit as IDynamicMetaObjectProvider;

            if (expandoObject == null)
            {
                throw new ArgumentException();
            }

            // The meta object is only used to list the payload's member names, including the Field
            // members that have no fixed property name.
            var meta = expandoObject.GetMetaObject(System.Linq.Expressions.Expression.Constant(expandoObject));
            var allMembers = meta.GetDynamicMemberNames();

            // Field values are read through the JObject by their exact member name, because those
            // names are only known at run time.
            var newtonObj = meta.Value as Newtonsoft.Json.Linq.JObject;

            if (newtonObj == null)
            {
                throw new ArgumentException();
            }

            var taskTypeFieldValues = new Dictionary<int, string>();

            // Matching is case-insensitive. Remove(0, 5) strips the five-letter prefix, so
            // "Field17" gives id 17 and "FieldX" is skipped. Two members that reduce to the same
            // id, such as "Field17" and "field17", make Add throw.
            var taskTypeFieldMembers = allMembers.Where(x => x.ToUpper().StartsWith("FIELD"));
            foreach (var taskTypeFieldMember in taskTypeFieldMembers)
            {
                var fieldIdStr = taskTypeFieldMember.Remove(0, 5);
                int fieldId;
                if (int.TryParse(fieldIdStr, out fieldId))
                {
                    taskTypeFieldValues.Add(fieldId, newtonObj.GetValue(taskTypeFieldMember).ToString());
                    // Lower-cased member names such as "field17" mark which field blocks changed.
                    task.ChangesObserver.ChangedBlocks.Add(taskTypeFieldMember.ToLower());
                }
            }

            // The identity's TimeZoneId is used below to convert every incoming date into server
            // local time.
            var userIdentity = (IAlraNixIdentity) principal.Identity;

            // Each flag is true only when the property exists and is non-null, so a missing
            // property and an explicit JSON null both mean leave unchanged.
            bool updateAssetIds = taskEdit.AssetIds != null;
            bool updateCategoryIds = taskEdit.CategoryIds != null;
            // Comment and Name use an emptiness test instead, so an empty string never clears the
            // name or adds a blank comment.
            bool updateComment = !String.IsNullOrEmpty((string) taskEdit.Comment);
            bool updateCompletionStatus = taskEdit.CompletionStatus != null;
            bool updateCoordinatorIds = taskEdit.CoordinatorIds != null;
            bool updateCreatorId = taskEdit.CreatorId != null;
            bool updateDeadline = taskEdit.Deadline != null;
            bool updateDescription = taskEdit.Description != null;
            bool updateDeletedFileIds = taskEdit.DeletedFileIds != null;
            bool updateExecutorIds = taskEdit.ExecutorIds != null;
            bool updateExecutorGroupId = taskEdit.ExecutorGroupId != null;
            bool updateEvaluationId = taskEdit.EvaluationId != null;
            bool updateIsMassIncident = taskEdit.IsMassIncident != null;
            bool updatePrivateComment = taskEdit.IsPrivateComment != null;
            bool updateName = !String.IsNullOrEmpty((string) taskEdit.Name);
            bool updateObserverIds = taskEdit.ObserverIds != null;
            bool updateParentId = taskEdit.ParentId != null;
            bool updatePriorityId = taskEdit.PriorityId != null;
            bool updateReactionDate = taskEdit.ReactionDate != null;
            bool updateReactionFactDate = taskEdit.ReactionDateFact != null;
            bool updateResolutionFactDate = taskEdit.ResolutionDateFact != null;
            bool updateServiceId = taskEdit.ServiceId != null;
            bool updateStatusId = taskEdit.StatusId != null;

            // True when at least one Field member parsed to an id.
            var updateTaskFields = taskTypeFieldValues?.Any() is true;

            bool updateTypeId = taskEdit.TypeId != null;

            // DeletedFiles is applied later than DeletedFileIds, so when both are sent the
            // DeletedFiles string ends up in the model.
            bool deleteFiles = taskEdit.DeletedFiles != null;
            string rawFileTokens = taskEdit.FileTokens != null ? (string) taskEdit.FileTokens : null;
            bool addFiles = !string.IsNullOrEmpty(rawFileTokens);

            // Coordination is on only when Coordinate is a string that bool.TryParse reads as
            // true, for example "true" or "True". Any other value leaves it false.
            isCoordinated = taskEdit.Coordinate != null
                            && bool.TryParse((string) taskEdit.Coordinate, out isCoordinated)
                            && isCoordinated;

            // The status is checked before any other change. A non-numeric status throws, and the
            // database lookup runs only when the id differs from the stored one.
            if (updateStatusId)
            {
                int taskStatusId = 0;
                if (!int.TryParse(taskEdit.StatusId.ToString(), out taskStatusId))
                {
                    throw new Exception("Статус - обязательное поле для заявки.");
                }
                if (task.StatusId != taskStatusId)
                {
                    var taskStatus = alraNixDataContext.Status.FirstOrDefault(x => x.Id == taskStatusId);
                    if (taskStatus == null)
                    {
                        throw new Exception("Указанный статус не существует.");
                    }
                }
            }

            if (updateAssetIds)
            {
                // An explicit empty array clears the list; the fallback to an empty array also
                // covers a value the helper returns as null.
                submitTaskModel.AssetIds = ObjectHelpers.DynamicToInt32Array(taskEdit.AssetIds) ?? new int[0];
            }

            if (updateCategoryIds)
            {
                submitTaskModel.CategoryIds = ObjectHelpers.DynamicToInt32Array(taskEdit.CategoryIds) ?? new int[0];
            }

            if (updateComment)
            {
                submitTaskModel.CurrentComment = taskEdit.Comment;
            }

            if (updateCompletionStatus)
            {
                submitTaskModel.CompletionStatus = ObjectHelpers.DynamicToNullableInt32(taskEdit.CompletionStatus);
            }

            if (updateCoordinatorIds)
            {
                submitTaskModel.CoordinatorIds = ObjectHelpers.DynamicToInt32Array(taskEdit.CoordinatorIds) ?? new int[0];
            }

            if (updateCreatorId)
            {
                submitTaskModel.CreatorId = taskEdit.CreatorId;
            }

            if (isCoordinated)
            {
                submitTaskModel.IsCoordinated = true;
            }

            if (updateDeadline)
            {
                submitTaskModel.Deadline = ObjectHelpers.DynamicToNullableDateTime(taskEdit.Deadline,
                    userIdentity.TimeZoneId, TimeZoneInfo.Local.Id);
            }

            if (updateDescription)
            {
                // An empty Description is stored as null, clearing it.
                submitTaskModel.Description = taskEdit.Description != string.Empty ? taskEdit.Description : null;
            }

            if (updateDeletedFileIds)
            {
                submitTaskModel.DeletedFiles = taskEdit.DeletedFileIds;
            }

            if (updateExecutorIds)
            {
                submitTaskModel.ExecutorIds = ObjectHelpers.DynamicToInt32Array(taskEdit.ExecutorIds) ?? new int[0];
            }

            if (updateEvaluationId)
            {
                submitTaskModel.EvaluationId = ObjectHelpers.DynamicToNullableInt32(taskEdit.EvaluationId);
            }

            if (updateIsMassIncident)
            {
                submitTaskModel.MassIncidents = taskEdit.IsMassIncident;
            }

            // A comment sent without IsPrivateComment is private by default. The concurrence rule
            // further down can still force it public.
            if (updatePrivateComment)
            {
                submitTaskModel.PrivateComment = taskEdit.IsPrivateComment;
            }
            else if (updateComment)
            {
                submitTaskModel.PrivateComment = true;
            }

            if (updateName)
            {
                submitTaskModel.Name = taskEdit.Name;
            }

            if (updateObserverIds)
            {
                submitTaskModel.ParticipantIds = ObjectHelpers.DynamicToInt32Array(taskEdit.ObserverIds) ?? new int[0];
            }

            if (updateParentId)
            {
                int? parentTaskId = (int?) ObjectHelpers.DynamicToNullableInt32(taskEdit.ParentId);
                // A task cannot be its own parent, so a ParentId equal to the task's own id is
                // ignored and the stored parent stays.
                if (parentTaskId != task.Id)
                    submitTaskModel.ParentId = parentTaskId;
            }

            if (updatePriorityId)
            {
                submitTaskModel.PriorityId = taskEdit.PriorityId;
            }

            if (updateReactionDate)
            {
                submitTaskModel.ReactionDate = ObjectHelpers.DynamicToNullableDateTime(taskEdit.ReactionDate,
                    userIdentity.TimeZoneId, TimeZoneInfo.Local.Id);
            }

            if (updateReactionFactDate)
            {
                submitTaskModel.ReactionDateFact = ObjectHelpers.DynamicToNullableDateTime(taskEdit.ReactionDateFact,
                    userIdentity.TimeZoneId, TimeZoneInfo.Local.Id);
            }

            if (updateResolutionFactDate)
            {
                submitTaskModel.ResolutionDateFact = ObjectHelpers.DynamicToNullableDateTime(taskEdit.ResolutionDateFact,
                    userIdentity.TimeZoneId, TimeZoneInfo.Local.Id);
            }

            if (updateServiceId)
            {
                submitTaskModel.ServiceId = taskEdit.ServiceId;
            }

            if (updateStatusId)
            {
                submitTaskModel.StatusId = taskEdit.StatusId;
            }

            if (updateTypeId)
            {
                submitTaskModel.TypeId = ObjectHelpers.DynamicToNullableInt32(taskEdit.TypeId);
            }

            if (updateTaskFields)
            {
                submitTaskModel.TaskTypeFieldValues = taskTypeFieldValues;
            }

            var fieldsXMLData = "";

            // && binds tighter than ||, so this reads as "service supplied and different" or "type
            // supplied and different", each compared with the stored entity.
            submitTaskModel.ServiceOrTaskTypeChanged = updateServiceId && taskEdit.ServiceId != task.ServiceId ||
                                                       updateTypeId && taskEdit.TypeId != task.TypeId;

            if (submitTaskModel.ServiceOrTaskTypeChanged)
            {
                // If any of the three assignment lists is missing, Get is called with the new type
                // and service to obtain that combination's defaults. All three of executor group,
                // executors and observers are then replaced from it. A supplied group is reapplied
                // further down, after the defaults.
                if ((!updateExecutorIds ||
                    !updateExecutorGroupId ||
                    !updateObserverIds))
                {
                    var taskSubmitView = await Get(alraNixDataContext, principal, taskRightsService, task.Id, embeddedFields: null, typeId: updateTypeId ? submitTaskModel.TypeId : task.TypeId,
                        serviceId: updateServiceId ? submitTaskModel.ServiceId : task.ServiceId);

                    // Data holds the XML of default field values for the new type. It is parsed
                    // further down and merged under the values sent by the caller.
                    if ((taskSubmitView.Task as ExpandoObject).Any(s => s.Key == "Data"))
                    {
                        fieldsXMLData = ((dynamic) taskSubmitView.Task).Data;
                    }

                    submitTaskModel.ExecutorGroupId =
                        ((dynamic) taskSubmitView.Task).ExecutorGroupId;
                    submitTaskModel.ExecutorIds = ObjectHelpers.DynamicToInt32Array(((dynamic) taskSubmitView.Task).ExecutorIds) ?? new int[0];
                    submitTaskModel.ParticipantIds = ObjectHelpers.DynamicToInt32Array(((dynamic) taskSubmitView.Task).ObserverIds) ?? new int[0];
                }
            }

            // The model's StatusId was already taken from the payload above, so this fires only on
            // a real status transition.
            if (updateStatusId &&
                task.StatusId != submitTaskModel.StatusId)
            {
                if (!updateExecutorGroupId ||
                    !updateObserverIds)
                {
                    var updateTaskViewOnStatusChange = _alraNixTaskService.GetUpdateTaskViewOnStatusChange(
                        submitTaskModel.ServiceId,
                        submitTaskModel.StatusId,
                        submitTaskModel.CreatorId,
                        submitTaskModel.TypeId,
                        userIdentity,
                        alraNixDataContext
                    );

                    // Status-change rules fill only the values the caller left out. Entries with
                    // an id of zero or less are ignored, and an empty rule result leaves the
                    // current values in place.
                    if (updateTaskViewOnStatusChange?.ExecutorGroup != null && updateTaskViewOnStatusChange.ExecutorGroup.Id > 0 && !updateExecutorGroupId)
                    {
                        submitTaskModel.ExecutorGroupId = updateTaskViewOnStatusChange.ExecutorGroup.Id;
                    }

                    if (updateTaskViewOnStatusChange?.Observers != null)
                    {
                        if (updateTaskViewOnStatusChange.Observers.Any(s => s.Id > 0) && !updateObserverIds)
                        {
                            submitTaskModel.ParticipantIds = updateTaskViewOnStatusChange.Observers.Where(s => s.Id > 0)
                                .Select(s => s.Id).ToArray();
                        }
                    }

                    if (updateTaskViewOnStatusChange?.Executors != null)
                    {
                        if (updateTaskViewOnStatusChange.Executors.Any(s => s.Id > 0) && !updateExecutorIds)
                        {
                            submitTaskModel.ExecutorIds = updateTaskViewOnStatusChange.Executors.Where(s => s.Id > 0)
                                .Select(s => s.Id).ToArray();
                        }
                    }
                }
            }

            // A third source of defaults: the status is unchanged, the task sits in an initial
            // status, and the caller sent categories but not all three assignment lists.
            if ((!updateExecutorIds ||
                 !updateExecutorGroupId ||
                 !updateObserverIds) &&
                updateCategoryIds &&
                task.StatusId == submitTaskModel.StatusId &&
                task.Status.IsInitial)
            {
                // Order-insensitive set comparison: stored [1,2] against requested [2,1] counts as
                // unchanged and is skipped, while [1,2] against [1,3] triggers auto-assignment.
                if (oldCategoryIds.Count != submitTaskModel.CategoryIds.Length ||
                    !oldCategoryIds.All(s => submitTaskModel.CategoryIds.Any(ss => ss == s)) ||
                    !submitTaskModel.CategoryIds.All(s => oldCategoryIds.Any(ss => ss == s)))
                {
                    var updateTaskViewOnStatusChange = _autoAssignService.GetAutoAssignsUsersViewOnCategoryChange(
                        (int) submitTaskModel.ServiceId,
                        submitTaskModel.CategoryIds,
                        userIdentity,
                        alraNixDataContext);

                    if (updateTaskViewOnStatusChange != null)
                    {
                        // Unlike the status-change branch, a rule result with no group, executors
                        // or observers clears that value to null or an empty array.
                        if (!updateExecutorGroupId)
                        {
                            submitTaskModel.ExecutorGroupId =
                                (updateTaskViewOnStatusChange.ExecutorGroup != null &&
                                 updateTaskViewOnStatusChange.ExecutorGroup.Any() &&
                                 updateTaskViewOnStatusChange.ExecutorGroup[0].Id > 0)
                                    ? (int?) updateTaskViewOnStatusChange.ExecutorGroup[0].Id
                                    : null;
                        }

                        if (!updateExecutorIds)
                        {
                            submitTaskModel.ExecutorIds =
                                (updateTaskViewOnStatusChange.Executors != null &&
                                 updateTaskViewOnStatusChange.Executors.Any())
                                    ? updateTaskViewOnStatusChange.Executors.Select(s => s.Id).ToArray()
                                    : new int[0];
                        }

                        if (!updateObserverIds)
                        {
                            submitTaskModel.ParticipantIds =
                                (updateTaskViewOnStatusChange.Observers != null &&
                                 updateTaskViewOnStatusChange.Observers.Any())
                                    ? updateTaskViewOnStatusChange.Observers.Select(s => s.Id).ToArray()
                                    : new int[0];
                        }
                    }
                }
            }

            // Looked up by the stored status id. While the task stays in a concurrence status, its
            // comment is forced public, overriding the private default set above.
            var status = alraNixDataContext.Status.FirstOrDefault(x => x.Id == task.StatusId);

            if (status != null && status.IsConcurrence && task.StatusId == submitTaskModel.StatusId)
            {
                submitTaskModel.PrivateComment = false;
            }

            if (task.Id > 0 && taskEdit.Changed != null)
            {
                DateTime changed;
                // The Changed timestamp is read in the user's time zone and converted to server
                // local time before it is passed on in the model.
                if (DateTime.TryParse(taskEdit.Changed.ToString(), out changed))
                {
                    submitTaskModel.Changed = changed.ConvertToTimeZone(userIdentity.TimeZoneId, TimeZoneInfo.Local.Id);
                }
            }
            
            if (deleteFiles)
            {
                submitTaskModel.DeletedFiles = (string) taskEdit.DeletedFiles;
            }

            if (addFiles)
            {
                // "5, 7,,9" becomes [5,7,9]: empty tokens are dropped and the rest are trimmed. A
                // non-numeric token makes Convert.ToInt32 throw.
                int[] fileTokens = rawFileTokens.Split(',')
                    .Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x.Trim())).ToArray();
                submitTaskModel.FileTokens = fileTokens;
            }

            // Applied after all default sources, so a group sent by the caller always wins. A
            // value whose string form is empty clears the group to null.
            if (updateExecutorGroupId)
            {
                submitTaskModel.ExecutorGroupId = (!string.IsNullOrEmpty(taskEdit.ExecutorGroupId.ToString()))
                    ? (int?) taskEdit.ExecutorGroupId
                    : null;
            }

            // Only non-empty when the service/type branch loaded defaults. The fragment is wrapped
            // in a single root because it can hold several sibling elements.
            if (!string.IsNullOrEmpty(fieldsXMLData))
            {
                var xmlf = XElement.Parse("<data>" + fieldsXMLData + "</data>");

                var xmlnodes = xmlf.DescendantNodes().Select(n => new {n = n, xElement = n as XElement});
                xmlnodes = xmlnodes.Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element);
                var xmlelements = xmlnodes.Select(a => a.xElement).ToList();

                // Every element must carry a numeric id attribute; a missing or non-numeric one
                // throws.
                var fieldIds = xmlelements.Select(f => Convert.ToInt32(f.Attribute("id").Value)).ToArray();

                var fields = alraNixDataContext.TaskTypeFields.Where(f => fieldIds.Contains(f.Id)).ToList();

                foreach (var fieldElement in xmlelements)
                {
                    var fieldIdStr = fieldElement.Attribute("id").Value;
                    var fieldKey = "Field" + fieldIdStr;
                    var fieldId = Convert.ToInt32(fieldIdStr);

                    var field = fields.SingleOrDefault(x => x.Id == fieldId);

                    // Values already taken from the payload take precedence; defaults only fill
                    // fields the caller did not send, and each added one is also marked as
                    // changed.
                    if (!taskTypeFieldValues.ContainsKey(fieldId))
                    {
                        taskTypeFieldValues.Add(fieldId, fieldElement.Value);
                        task.ChangesObserver.ChangedBlocks.Add(fieldKey.ToLower());
                    }
                }

                // When the model already holds this dictionary from the payload step, it is the
                // same instance, so the defaults added above are already visible through it.
                if (submitTaskModel.TaskTypeFieldValues == null)
                {
                    submitTaskModel.TaskTypeFieldValues = taskTypeFieldValues;
                }
            }

            // Task types whose controller name is "meetings", compared case-insensitively, go to
            // the meeting service; every other type goes to the general service with the same
            // arguments.
            if (alraNixDataContext.TaskTypes.Any(s => s.Id == submitTaskModel.TypeId && s.ControllerName != null &&
                                                           s.ControllerName.ToLower() == "meetings"))
                await _meetingTaskService.UpdateTask(alraNixDataContext, task, TaskSubmitEnums.SubmitFrom.Web,
                    submitTaskModel, principal, true, false, true, false);
            else
                await _alraNixTaskService.UpdateTask(alraNixDataContext, task, TaskSubmitEnums.SubmitFrom.Web,
                    submitTaskModel, principal, true, false, true, false);

            // The task is read back after saving, with user and rights data embedded, so the
            // caller gets the stored result and not the submitted model.
            return await Get(alraNixDataContext, principal, taskRightsService, task.Id, embeddedFields: "user,usertaskrights");
        }
    }
}
