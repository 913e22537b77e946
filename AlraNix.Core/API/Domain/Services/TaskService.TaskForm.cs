/*
 * Builds the data for a task's edit form from a task id, optionally previewing a switch to another
 * service or task type. The stored task is loaded and, in switch mode, its current values are
 * copied into a submit model. The task view-model service evaluates that model for the caller, and
 * its ViewResult and RedirectResult codes are turned into exceptions. The result is flattened into
 * a dynamic object that also gets per-field values and joined id/name lists. Sections picked by
 * the comma-separated include string are then attached to the returned TaskFormView.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using ServiceView = AlraNix.API.Domain.Models.Views.ServiceView;
using TaskTypeFieldView = AlraNix.API.Domain.Models.Views.TaskTypeFieldView;
using TaskTypeView = AlraNix.API.Domain.Models.Views.TaskTypeView;
using UserView = AlraNix.API.Domain.Models.Views.UserView;

namespace AlraNix.API.Domain.Services
{
    public partial class TaskService : BaseService, ITaskService
    {
        /// <summary>
        /// Returns null only when no task has the given id; every refusal from the evaluation step
        /// surfaces as an Exception whose message is the text to show. The include string is
        /// case-insensitive and ignores spaces; taskRightsService is consulted only when
        /// USERTASKRIGHTS is requested.
        /// </summary>
        public async Task<TaskFormView> GetTaskFormAsync(AlraNixDataContext dc, int id, ClaimsPrincipal principal, string include, int? newTaskTypeId, int? newServiceId, ITaskRightsService taskRightsService)
        {
            // A missing id ends the method before any evaluation, so callers must treat null as
            // "not found" rather than as an empty form.
            var dbTask = dc.Tasks.FirstOrDefault(x => x.Id == id);

            if (dbTask == null)
                return null;

            // The base URL is the prefix for the status, priority and task type image folders
            // built further down.
            var url = ApiUrlHelper.GetBaseUrl();
            // The cast throws InvalidCastException if the principal's identity is not an
            // IAlraNixIdentity; its TimeZoneId is later used to convert date fields.
            IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;
            // When no switch is requested this model stays empty, so the evaluation reflects the
            // task as stored.
            var taskSubmitModel = new TaskSubmitModel { };

            // Lifted comparisons with null are false, so only a positive id enters switch mode;
            // for example newTaskTypeId = null and newServiceId = 0 leaves the model empty.
            if (newTaskTypeId > 0 || newServiceId > 0)
            {
                taskSubmitModel.ServiceOrTaskTypeChanged = true;
                // Example: stored type 3 and newTaskTypeId = 7 give TypeId 7 and OldTypeId 3; with
                // newTaskTypeId = null the type stays 3 and OldTypeId is null, which marks the
                // type as unchanged.
                taskSubmitModel.TypeId = newTaskTypeId ?? dbTask.TypeId;
                taskSubmitModel.OldTypeId = newTaskTypeId != null ? dbTask.TypeId : (int?)null;
                taskSubmitModel.ServiceId = newServiceId ?? dbTask.ServiceId;
                taskSubmitModel.OldServiceId = newServiceId != null ? dbTask.ServiceId : (int?)null;
                // The remaining stored values are copied so the re-evaluation under the new
                // service or type keeps the task's executors, participants, categories, assets and
                // other settings.
                taskSubmitModel.ExecutorGroupId = dbTask.ExecutorGroupId;
                taskSubmitModel.ExecutorIds = dbTask.TaskExecutors.Select(s => s.UserId).ToArray();
                taskSubmitModel.ParticipantIds = dbTask.TaskParticipants.Select(s => s.UserId).ToArray();
                taskSubmitModel.PriorityId = dbTask.PriorityId;
                taskSubmitModel.StatusId = dbTask.StatusId;
                taskSubmitModel.CategoryIds = dbTask.TaskCategories.Select(s => s.CategoryId).ToArray();
                taskSubmitModel.Deadline = dbTask.Deadline;
                taskSubmitModel.AssetIds = dbTask.TaskAssets.Select(s => s.AssetId).ToArray();
                taskSubmitModel.CreatorId = dbTask.CreatorId;
                taskSubmitModel.TaskTypeFieldValues = new Dictionary<int, string>();
                // Only actual field values are carried over. The dictionary is keyed by the field
                // id, and a repeated key keeps the last value.
                foreach (var taskFieldValue in dbTask.TaskFieldValues.Where(f => f.IsActual))
                {
                    taskSubmitModel.TaskTypeFieldValues[taskFieldValue.FieldId] = taskFieldValue.Value;
                }
            }

            // The returned view model carries both the task data mapped below and the outcome
            // codes read from ViewResult and RedirectResult.
            var taskViewModel = await _alraNixTaskService.GetTaskViewModelAsync(dc,
                dbTask, null, taskSubmitModel, (IAlraNixPrincipal)principal, false, 5, 5);

            // Known ViewResult codes are checked before the generic fallback, so each of them gets
            // its fixed message instead of the raw code.
            if (taskViewModel?.ViewResult?.Info == "accessdeniednopermissioncreatetask")
            {
                throw new Exception("У вас нет права создавать заявки.");
            }
            else if (taskViewModel?.ViewResult?.Info == "noagreement")
            {
                throw new Exception("Отсутствует действующий договор.");
            }
            else if (taskViewModel?.ViewResult?.Info == "accessdeniednoroleinworkflow")
            {
                throw new Exception("У вашей роли нет прав на текущий бизнес-процесс. Возможно бизнес процесс настроен неправильно.");
            }
            else if (taskViewModel?.ViewResult?.Info == "nodefaultstatus")
            {
                throw new Exception("На новом сервисе нет такого статуса. Для сервиса можно задать статус по умолчанию.");
            }
            else if (taskViewModel?.ViewResult?.Info == "nostatus")
            {
                throw new Exception("У вас нет права переводить заявку в указанный статус.");
            }
            else if (!string.IsNullOrEmpty(taskViewModel.ViewResult?.Info))
            {
                throw new Exception(taskViewModel.ViewResult.Info);
            }

            // Redirect codes are only looked at once the view result raised nothing; again the
            // known codes come before the raw fallback.
            if (taskViewModel?.RedirectResult?.Info == "selectservice")
            {
                throw new Exception("У вас нет права работать с выбранным сервисом.");
            }
            else if (taskViewModel?.RedirectResult?.Info == "selectcoordinators")
            {
                throw new Exception($@"Заглушка. Карточка на согласование заявки.");
            }
            else if (!string.IsNullOrEmpty(taskViewModel.RedirectResult?.Info))
            {
                throw new Exception(taskViewModel.RedirectResult.Info);
            }

            // Both folder URLs are computed once and reused by the TaskView mapping and by the
            // optional priority and status lists.
            var taskStatusesFolderUrl = ApiUrlHelper.GetStatusesImageFolderUrl(url);
            var taskPrioritiesFolderUrl = ApiUrlHelper.GetPrioritiesImageFolderUrl(url);

            // Example: workflow rule "Service,Status,User" and service-level rule
            // "AssetType,,Status" give Status, User, AssetType after dropping empties and
            // Service/TaskType/Company and removing duplicates; renaming yields Status, Creator,
            // Asset, and the union adds Priority once, giving "Status,Creator,Asset,Priority".
            var hasFieryFields = string.Join(",", taskViewModel.TaskConfigutation.WorkflowDefinitionRule.Split(',').ToArray()
                                 .Concat(taskViewModel.TaskConfigutation.ServiceLevelDefinitionRule.Split(',').ToArray())
                                 .Where(x => !string.IsNullOrEmpty(x) && !(new[] { "Service", "TaskType", "Company" }.Contains(x)))
                                 .Distinct().Select(x => x == "AssetType" ? "Asset" : x == "User" ? "Creator" : x)
                                 .Union(new string[] { "Priority" }));

            // Creator with its Company, Priority, Service, Status, Workflow, ServiceRole,
            // Permissions and TaskFiles are dereferenced directly, while TaskType and
            // TaskExecutorGroup may be null. Files is joined with "," but FileNames with "||", so
            // names containing commas stay separable there. Price is filled only with the viewrate
            // or editrate permission. Hours sums the task's expense minutes in memory and divides
            // by 60, for example 30 + 45 minutes give 1.25, and no expenses give 0.
            var taskViewModelMapped = new TaskView
            {
                Changed = taskViewModel.Changed,
                Closed = taskViewModel.Closed,
                Created = taskViewModel.Created,
                CompletionStatus = taskViewModel.CompletionStatus,
                Creator = taskViewModel.Creator.Name,
                CreatorADGuid = taskViewModel.Creator.ADGuid,
                CreatorComments = taskViewModel.Creator.Comments,
                CreatorCompanyId = taskViewModel.Creator.CompanyId,
                CreatorCompanyName = taskViewModel.Creator.Company.Name,
                CreatorCompanyPath = taskViewModel.Creator.Company.Path,
                CreatorCurrentLanguage = taskViewModel.Creator.CurrentLanguage,
                CreatorEmail = taskViewModel.Creator.Email,
                CreatorId = taskViewModel.CreatorId,
                CreatorIsArchive = taskViewModel.Creator.IsArchive,
                CreatorLogin = taskViewModel.Creator.Login,
                CreatorMobilePhone = taskViewModel.Creator.MobilePhone,
                CreatorPhone = taskViewModel.Creator.Phone,
                CreatorPosition = taskViewModel.Creator.Position,
                CreatorRoleId = taskViewModel.Creator.RoleId,
                CreatorTimeZone = taskViewModel.Creator.TimeZone,
                CreatorIP = taskViewModel.CreatorIP,
                Data = taskViewModel.Data != null ? taskViewModel.Data.ToString() : null,
                Deadline = taskViewModel.Deadline,
                Description = taskViewModel.Description,
                EditorId = taskViewModel.EditorId,
                Evaluation = taskViewModel.EvaluationName,
                EvaluationId = taskViewModel.EvaluationId,
                ExecutorGroup = taskViewModel.TaskExecutorGroup != null ? taskViewModel.TaskExecutorGroup.Name : null,
                ExecutorGroupId = taskViewModel.ExecutorGroupId,
                Files = taskViewModel.TaskFiles.Any() ? string.Join(",", taskViewModel.TaskFiles.Select(x => x.Name)) : null,
                FileNames = taskViewModel.TaskFiles.Any() ? string.Join("||", taskViewModel.TaskFiles.Select(x => x.Name)) : null,
                FileIds = taskViewModel.TaskFiles.Any() ? string.Join(",", taskViewModel.TaskFiles.Select(x => x.Id)) : null,
                FieryFields = hasFieryFields,
                Hours = Convert.ToDecimal(dc.TaskExpenses.Where(x => x.TaskId == id).Select(x => x.Minutes).ToList()
                    .Select(x => x).Sum()) / 60m,
                Id = taskViewModel.Id,
                IsClient = !taskViewModel.ServiceRole.IsExecutor,
                IsMassIncident = taskViewModel.MassIncidents,
                Name = taskViewModel.Name,
                ParentId = taskViewModel.ParentId,
                Price = taskViewModel.Permissions.Contains("viewrate") || taskViewModel.Permissions.Contains("editrate")
                    ? taskViewModel.Price : null,
                PriorityId = taskViewModel.PriorityId,
                PriorityName = XmlHelper.GetCurrentLanguageText(taskViewModel.Priority.NameXml),
                PriorityDescription = XmlHelper.GetCurrentLanguageText(taskViewModel.Priority.DescriptionXml),
                PriorityImage16Url = taskPrioritiesFolderUrl + taskViewModel.Priority.Image16,
                ReactionDate = taskViewModel.ReactionDate,
                ReactionDateFact = taskViewModel.ReactionDateFact,
                ResolutionDateFact = taskViewModel.ResolutionDateFact,
                ReactionOverdue = taskViewModel.ReactionOverdue,
                ResolutionOverdue = taskViewModel.ResolutionOverdue,
                ServiceId = taskViewModel.ServiceId,
                ServiceCode = taskViewModel.Service.Code,
                ServiceName = XmlHelper.GetCurrentLanguageText(taskViewModel.Service.NameXml),
                ServiceDescription = XmlHelper.GetCurrentLanguageText(taskViewModel.Service.DescriptionXml),
                ServiceIsArchive = taskViewModel.Service.IsArchive,
                ServiceIsPublic = taskViewModel.Service.IsPublic,
                ServiceParentId = taskViewModel.Service.ParentId,
                ServicePath = taskViewModel.Service.Path,
                ServiceStage = null,
                ServiceStageId = null,
                StatusId = taskViewModel.StatusId,
                StatusName = XmlHelper.GetCurrentLanguageText(taskViewModel.Status.NameXml),
                StatusDescription = XmlHelper.GetCurrentLanguageText(taskViewModel.Status.DescriptionXml),
                StatusImage16Url = taskStatusesFolderUrl + taskViewModel.Status.Image16,
                StatusImage24Url = taskStatusesFolderUrl + taskViewModel.Status.Image24,
                StatusIsCommentRequired = taskViewModel.Status.IsCommentRequired,
                StatusIsFinal = taskViewModel.Status.IsFinal,
                StatusIsFixed = taskViewModel.Status.IsFixed,
                TaskRepeatRuleId = taskViewModel.TaskRepeatRule?.Id,
                Type = taskViewModel.TaskType != null ? XmlHelper.GetCurrentLanguageText(taskViewModel.TaskType.NameXml) : null,
                TypeId = taskViewModel.TypeId,
                WorkflowId = taskViewModel.Workflow.Id,
                IsConcurrence = taskViewModel.IsConcurrence,
                IsCoordinatedByCurrentUser = taskViewModel.IsCoordinatedByCurrentUser,
            };

            // An ExpandoObject lets the form carry one property per custom field, named Field{id},
            // beside the fixed TaskView properties.
            dynamic task = new System.Dynamic.ExpandoObject();
            // Data is left out of the copy and set below only when present, so a task without data
            // has no Data member at all on the dynamic object.
            var attributes = typeof(TaskView).GetProperties().Where(x => x.Name != "Data").Select(x => x.Name).ToList();
            // Each remaining public property of TaskView is copied by reflection, so a property
            // added to TaskView appears on the form without further changes here.
            foreach (var atribute in attributes)
            {
                ((IDictionary<string, object>)task)[atribute] = taskViewModelMapped.GetType().GetProperty(atribute).GetValue(taskViewModelMapped);
            }
            if (taskViewModelMapped.Data != null)
            {
                // ReadInnerXml returns the content inside the root element without the root
                // itself; for example <data><f id="5">x</f></data> gives <f id="5">x</f>.
                var dataXml = XElement.Parse(taskViewModelMapped.Data);
                var vv = dataXml.CreateReader();
                vv.MoveToContent();
                task.Data = vv.ReadInnerXml();

                // Every descendant element at any depth is treated as a field, so each one must
                // carry an integer id attribute, or the Attribute(...).Value access or
                // Convert.ToInt32 below throws.
                var fields = dataXml.DescendantNodes().Select(n => new { n, xElement = n as XElement })
                                        .Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element)
                                        .Select(a => a.xElement).ToList();

                var fieldIds = fields.Select(f => Convert.ToInt32(f.Attribute("id").Value)).ToArray();
                // All referenced field definitions are fetched in one query, and the loop looks
                // them up in memory.
                var taskTypeFields = dc.TaskTypeFields.Where(f => fieldIds.Contains(f.Id)).ToList();

                foreach (var field in fields)
                {
                    var fieldId = field.Attribute("id").Value;
                    var propName = $"Field{fieldId}";
                    // A field id with no matching definition falls through to the last branch and
                    // keeps its raw text.
                    var taskTypeField = taskTypeFields.SingleOrDefault(x => x.Id == Convert.ToInt32(fieldId));
                    if (taskTypeField != null && taskTypeField.FieldTypeId == (int)FieldType.Date)
                    {
                        ((IDictionary<string, object>)task)[propName] = DateTime.TryParse(field.Value, out DateTime date) ? date.ConvertToTimeZone(identity.TimeZoneId) : string.Empty;
                    }
                    else if (taskTypeField != null && taskTypeField.FieldTypeId == (int)FieldType.Bool)
                    {
                        ((IDictionary<string, object>)task)[propName] = !string.IsNullOrEmpty(field.Value);
                    }
                    else if (taskTypeField != null && taskTypeField.FieldTypeId == (int)FieldType.File)
                    {
                        // File fields are rendered as "id|name" pairs joined by commas, for
                        // example "12|a.pdf,13|b.png", or an empty string when the field has no
                        // files.
                        var taskFiles = taskViewModel.TaskTypeFieldFiles.Where(x => x.FieldId == Convert.ToInt32(fieldId));

                        ((IDictionary<string, object>)task)[propName] = taskFiles.Any() ? string.Join(",",
                            taskFiles.Select(file => $"{file.Id}|{file.Name}").ToArray()) : string.Empty;
                    }
                    else
                    {
                        ((IDictionary<string, object>)task)[propName] = field.Value;
                    }
                }
            }
            // This list gathers every user shown on the form for the optional user section; a
            // missing editor contributes -1.
            var userOnFormIds = new List<int>() { taskViewModelMapped.CreatorId, taskViewModelMapped.EditorId ?? -1 };

            var executorIds = taskViewModel.ExecutorIds;
            if (executorIds != null && executorIds.Any())
            {
                userOnFormIds.AddRange(executorIds);
                // Ids and names are joined with ", "; the names follow the order of the Executors
                // collection, not of executorIds.
                task.ExecutorIds = string.Join(", ", executorIds.ToArray());
                task.Executors = string.Join(", ", taskViewModel.Executors.Select(e => e.Name).ToArray());
            }
            else
            {
                // The properties are set to null rather than skipped, so the keys always exist on
                // the dynamic object; the observer, coordinator, category and asset blocks do the
                // same.
                task.ExecutorIds = null;
                task.Executors = null;
            }

            var observerIds = taskViewModel.ObserverIds;
            if (observerIds != null && observerIds.Any())
            {
                userOnFormIds.AddRange(observerIds);
                task.ObserverIds = string.Join(", ", observerIds.ToArray());
                task.Observers = string.Join(", ", taskViewModel.Observers.Select(e => e.Name).ToArray());
            }
            else
            {
                task.ObserverIds = null;
                task.Observers = null;
            }

            var coordinatorIds = taskViewModel.CoordinatorIds;
            if (coordinatorIds != null && coordinatorIds.Any())
            {
                userOnFormIds.AddRange(coordinatorIds);
                task.CoordinatorIds = string.Join(", ", coordinatorIds.ToArray());
                task.Coordinators = string.Join(", ", taskViewModel.Coordinators.Select(e => e.Name).ToArray());

                if (taskViewModel.CoordinationListId.HasValue)
                {
                    // The coordination flags are reordered to follow coordinatorIds. Example: ids
                    // [8, 3] with rows 3 = true and 8 = false give "False, True". A coordinator
                    // without a row in the list is omitted, and when CoordinationListId has no
                    // value the property is never set.
                    var isCoordinatedForCoordinators = dc.Coordinators.Where(l => l.CoordinationListId == taskViewModel.CoordinationListId
                        && coordinatorIds.Contains(l.UserId))
                        .Select(x => new { x.UserId, x.IsCoordinated }).ToArray()
                        .OrderBy(x => coordinatorIds.ToList().IndexOf(x.UserId));

                    task.IsCoordinatedForCoordinators = string.Join(", ", isCoordinatedForCoordinators.Select(x => x.IsCoordinated));
                }
            }
            else
            {
                task.CoordinatorIds = null;
                task.Coordinators = null;
            }

            if (taskViewModel.CategoryIds != null && taskViewModel.CategoryIds.Any())
            {
                task.CategoryIds = string.Join(", ", taskViewModel.CategoryIds);
                // Category ids are joined with ", " and names with "||", matching the separators
                // used for files.
                task.Categories = string.Join("||", taskViewModel.Categories.Select(x => x.Name).ToArray());
            }
            else
            {
                task.CategoryIds = null;
                task.Categories = null;
            }

            if (taskViewModel.AssetIds != null && taskViewModel.AssetIds.Any())
            {
                task.AssetIds = string.Join(", ", taskViewModel.AssetIds);
                // HTML tags are stripped from asset names. Example: inventory number "INV-7" and
                // name "<b>Printer</b>" give "INV-7: Printer", and an empty stripped name gives
                // just "INV-7". The number is added only when the asset type asks for it.
                var assets = taskViewModel.Assets
                    .Select(asset => new { asset, name = Regex.Replace(asset.Name, "<[^>]+>", "").Trim() })
                    .Select(a => a.asset.AssetTypeInventoryNumberInName && a.asset.InventoryNumber != "" ? (!string.IsNullOrEmpty(a.name) ? $"{a.asset.InventoryNumber}: {a.name}" : $"{a.asset.InventoryNumber}") : a.name).ToList();
                task.Assets = string.Join("||", assets);
            }
            else
            {
                task.AssetIds = null;
                task.Assets = null;
            }

            var includeList = new List<string>();
            if (include != null)
            {
                // Example: " user, Status " becomes ["USER", "STATUS"]; a null include leaves the
                // list empty, and unknown tokens are ignored.
                includeList = include.ToUpper().Replace(" ", "").Split(',').ToList();
            }

            var includeUser = includeList.Contains("USER");
            var includeUserTaskRights = includeList.Contains("USERTASKRIGHTS");
            var includeStatus = includeList.Contains("STATUS");
            var includePriority = includeList.Contains("PRIORITY");
            var includeService = includeList.Contains("SERVICE");
            var includeTaskTypeSettings = includeList.Contains("TASKTYPESETTINGS");
            // List.Contains matches whole tokens, so TASKTYPE and TASKTYPESETTINGS are requested
            // independently.
            var includeTaskType = includeList.Contains("TASKTYPE");

            TaskRightsView taskRightsView = null;
            if(includeUserTaskRights)
            {
                taskRightsView = taskRightsService.Get(dc, identity, -1, -1, taskViewModel);
            }

            TaskTypeCommonSettigs taskTypeSettings = null;
            if (includeTaskTypeSettings)
            {
                // Standard task types use the flag constructor; other types build their settings
                // from the task's own type.
                taskTypeSettings = taskViewModel.TaskType.IsStandart ?
                    new TaskTypeCommonSettigs(dc, true) :
                    new TaskTypeCommonSettigs(dc, taskViewModel.TaskType);
            }

            TaskTypeView taskType = null;
            if (includeTaskType)
            {
                var taskTypesFolderUrl = ApiUrlHelper.GetTaskTypesImageFolderUrl(url);
                // The task type section is built from the stored task's type, not from the
                // evaluated view model.
                var dbTatkType = dbTask.TaskType;

                taskType = new TaskTypeView
                {
                    Description = dbTatkType.Description,
                    Id = dbTatkType.Id,
                    Image16Url = taskTypesFolderUrl + dbTatkType.Image16,
                    IsArchive = dbTatkType.IsArchive,
                    Name = dbTatkType.Name
                };

                var serviceUserRoleId = taskViewModel.ServiceRole.Id;
                taskType.TaskTypeFields = new List<TaskTypeFieldView>();
                // A field is kept when the current service role may input it or has any CanEdit
                // value, or when the field has no permission row for that role at all. Example: a
                // field with a permission row only for role 4 is kept for role 2.
                var taskTypeFields = dbTatkType.TaskTypeFields
                    .Where(x => x.TaskTypeFieldPermissions.Any(y => y.RoleId == serviceUserRoleId && (y.CanInput || y.CanEdit != null)) ||
                                x.TaskTypeFieldPermissions.All(p => p.RoleId != serviceUserRoleId)).ToList();
                // Ids, combo boxes and the loop below all use the list returned by
                // GetTaskTypeFieldFlatList, not the filtered list alone.
                taskTypeFields = GetTaskTypeFieldFlatList(taskTypeFields, null);

                var fieldIds = taskTypeFields.Select(x => x.Id).ToArray();

                // Combo box options for all fields are loaded once up front, and the loop below
                // filters them per field in memory.
                var comboBoxes = LINQHelper.InRange(TaskTypeComboBox.GetActuals(dc),
                        taskTypeComboBox => taskTypeComboBox.TaskTypeFieldId, 2000, fieldIds).ToArray();

                foreach (var f in taskTypeFields)
                {
                    var taskTypeFieldView = new TaskTypeFieldView
                    {
                        FieldTypeId = f.FieldTypeId,
                        Hint = f.Hint,
                        Id = f.Id,
                        IsRequired = f.IsRequired,
                        Name = f.Name,
                        Unit = f.Unit,
                        ContainerId = f.ContainerId,
                        SortOrder = f.SortOrder
                    };

                    // For boolean fields any non-null default becomes "True" and a null default
                    // becomes "False"; other types pass the stored default through.
                    if (f.FieldType == FieldType.Bool)
                        taskTypeFieldView.DefaultValue = f.DefaultValue != null ? Boolean.TrueString : Boolean.FalseString;
                    else
                        taskTypeFieldView.DefaultValue = f.DefaultValue;

                    // Rights is a sum of flags: 1 when CanEdit is false, 2 when it is true, 4 when
                    // CanInput is set. Example: CanEdit true with CanInput gives 6. A field
                    // without a row for the role adds nothing.
                    var taskTypeFieldPermission = f.TaskTypeFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUserRoleId);
                    if (taskTypeFieldPermission != null && taskTypeFieldPermission.CanEdit == false)
                        taskTypeFieldView.Rights += 1;
                    if (taskTypeFieldPermission != null && taskTypeFieldPermission.CanEdit == true)
                        taskTypeFieldView.Rights += 2;
                    if (taskTypeFieldPermission != null && taskTypeFieldPermission.CanInput)
                        taskTypeFieldView.Rights += 4;

                    var fieldComboBoxes = comboBoxes.Where(x => x.TaskTypeFieldId == f.Id).ToList();
                    if (fieldComboBoxes.Any())
                    {
                        taskTypeFieldView.TaskTypeComboBoxes = _taskTypeService.GetTaskTypeComboBoxes(fieldComboBoxes);
                    }

                    taskType.TaskTypeFields.Add(taskTypeFieldView);
                }
            }

            List<UserView> users = null;
            if (includeUser)
            {
                // Duplicates are removed because the creator, editor, executors, observers and
                // coordinators may overlap; the users are returned sorted by name.
                userOnFormIds = userOnFormIds.Distinct().ToList();
                users = dc.Users.Where(u => userOnFormIds.Contains(u.Id)).OrderBy(u => u.Name).Select(u => new UserView
                {
                    ADGuid = u.ADGuid,
                    Comments = u.Comments,
                    CompanyId = u.CompanyId,
                    CompanyName = u.Company.Name,
                    CurrentLanguage = u.CurrentLanguage,
                    Email = u.Email,
                    Id = u.Id,
                    IsArchive = u.IsArchive,
                    Login = u.Login,
                    MobilePhone = u.MobilePhone,
                    Name = u.Name,
                    Phone = u.Phone,
                    Position = u.Position,
                    RoleId = u.RoleId,
                    TimeZone = u.TimeZone
                }).Distinct().ToList();
            }
            
            List<TaskPriorityView> priorities = null;
            if(includePriority)
            {
                // The list holds only the task's current priority, not every available priority;
                // the status and service sections below work the same way.
                priorities = new List<TaskPriorityView>
                {
                    new TaskPriorityView
                    {
                        Description = XmlHelper.GetCurrentLanguageText(taskViewModel.Priority.DescriptionXml),
                        Id = taskViewModel.PriorityId,
                        Image16Url = taskPrioritiesFolderUrl + taskViewModel.Priority.Image16,
                        Name = XmlHelper.GetCurrentLanguageText(taskViewModel.Priority.NameXml)
                    }
                };
            }

            List<TaskStatusView> statuses = null;
            if (includeStatus)
            {
                statuses = new List<TaskStatusView>
                {
                    new TaskStatusView
                    {
                        Id = taskViewModel.StatusId,
                        Name = XmlHelper.GetCurrentLanguageText(taskViewModel.Status.NameXml),
                        Description = XmlHelper.GetCurrentLanguageText(taskViewModel.Status.DescriptionXml),
                        Image16Url = taskStatusesFolderUrl + taskViewModel.Status.Image16,
                        Image24Url = taskStatusesFolderUrl + taskViewModel.Status.Image24,
                        IsCommentRequired = taskViewModel.Status.IsCommentRequired,
                        IsFinal = taskViewModel.Status.IsFinal,
                        IsFixed = taskViewModel.Status.IsFixed
                    }
                };
            }

            List<ServiceView> services = null;
            if (includeService)
            {
                services = new List<ServiceView>
                {
                    new ServiceView
                    {
                        Id = taskViewModel.ServiceId,
                        Code = taskViewModel.Service.Code,
                        Name = XmlHelper.GetCurrentLanguageText(taskViewModel.Service.NameXml),
                        Description = XmlHelper.GetCurrentLanguageText(taskViewModel.Service.DescriptionXml),
                        IsArchive = taskViewModel.Service.IsArchive,
                        IsPublic = taskViewModel.Service.IsPublic,
                        ParentId = taskViewModel.Service.ParentId,
                        Path = taskViewModel.Service.Path
                    }
                };
            }
    
            // Sections that were not requested stay null in the returned form.
            var taskForm = new TaskFormView
            {
                Task = task,
                TaskTypeSettings = taskTypeSettings,
                Rights = taskRightsView,
                Users = users,
                Priorities = priorities,
                Statuses = statuses,
                Services = services,
                TaskType = taskType
            };

            return taskForm;
        }
    }
}
