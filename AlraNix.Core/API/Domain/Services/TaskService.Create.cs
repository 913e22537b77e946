/*
 * Creates a task from a dynamic JSON payload and returns it as a form view. When the payload
 * carries a user email, it finds that user or creates one, then acts as that user for the rest of
 * the work. Members named FIELD<number> become custom field values. The type and status are
 * checked, and a submit model is built. Missing observers, executors, executor group, name,
 * description and categories are filled from defaults. The model goes to the meeting task service
 * or the general task service, depending on the type, and the saved task is read back with the
 * caller's principal.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using UserView = AlraNix.API.Domain.Models.Views.UserView;

namespace AlraNix.API.Domain.Services
{
    public partial class TaskService : BaseService, ITaskService
    {
        public async System.Threading.Tasks.Task<TaskFormView> Create(AlraNixDataContext dc,
            ITaskRightsService taskRightsService,
            IAlraNixPrincipal principal,
            dynamic taskEdit)
        {
            // Starts as the caller and is replaced at 79 by the resolved user; the caller's
            // principal is still used to create the user, for the deadline time zone and for the
            // final read-back.
            IAlraNixPrincipal currentPrincipal = principal;
            bool isUserSpecified = false;
            string userEmail = taskEdit.UserEmail;
            if (!string.IsNullOrEmpty(userEmail))
            {
                User user = dc.Users.FirstOrDefault(x => x.Email == userEmail);

                if (user == null)
                {
                    try
                    {
                        // The confirmation is compared only when a password is supplied; without
                        // one, a generated password is used below.
                        if (taskEdit.UserPassword != null && taskEdit.UserPassword != taskEdit.UserConfirmPassword)
                        {
                            throw new Exception("It wasn't succeeded to create the user. Reason: Password and Confirm Password aren't equal");
                        }

                        // Login and Name fall back to the email, so an email alone is enough to
                        // create the user.
                        UserView userView = _userService.Create(dc, principal, new UserEdit()
                        {
                            Comments = taskEdit.UserComments,
                            CompanyId = taskEdit.UserCompanyId,
                            CurrentLanguage = taskEdit.UserCurrentLanguage,
                            Email = taskEdit.UserEmail,
                            IsArchive = false,
                            Login = taskEdit.UserLogin ?? taskEdit.UserEmail,
                            MobilePhone = taskEdit.UserMobilePhone,
                            Name = taskEdit.UserName ?? taskEdit.UserEmail,
                            Password = taskEdit.UserPassword != null
                                ? (string)taskEdit.UserPassword
                                : PasswordHelper.GeneratePassword(12, 4, true, true, true, true),
                            Phone = taskEdit.UserPhone,
                            Position = taskEdit.UserPosition,
                            RoleId = taskEdit.UserRoleId,
                            TimeZone = taskEdit.UserTimeZone,
                            ManagerId = taskEdit.UserManagerId
                        });
                        // The created user is read again as an entity because the identity and
                        // permissions built at 79 need a User rather than a view.
                        user = dc.Users.FirstOrDefault(x => x.Id == userView.Id);
                    }
                    catch (Exception e)
                    {
                        // Any failure in the check or the creation reaches the caller as a single
                        // exception whose message carries the inner reason.
                        throw new Exception($"It wasn't succeeded to create the user. Reason: {e.Message}");
                    }
                }

                if (user != null && user.Id > 0)
                {
                    isUserSpecified = true;
                    // Later rights checks and the task update run with this user's identity and
                    // permissions instead of the caller's.
                    currentPrincipal = new AlraNixPrincipal(new AlraNixIdentity(user, dc), user.GetPermissions(dc));
                }
                else
                {
                    throw new Exception($"It wasn't succeeded to create the user. The reason isn't known.");
                }
            }

            // The payload must be a dynamic object that wraps a JObject; anything else is rejected
            // before fields are read.
            if (!(taskEdit is IDynamicMetaObjectProvider val))
            {
                throw new ArgumentException();
            }
            DynamicMetaObject metaObj = val.GetMetaObject(Expression.Constant(val));
            IEnumerable<string> names = metaObj.GetDynamicMemberNames();
            var jObject = metaObj.Value as JObject;
            if (jObject == null)
            {
                throw new ArgumentException();
            }
            Dictionary<int, string> typeFieldValues = new Dictionary<int, string>();

            string[] fields_names = names as string[] ?? names.ToArray();
            // The prefix match ignores case and the rest must parse as an int: "Field15" becomes
            // key 15, "FieldX" is skipped. Two names that give the same number, such as "Field15"
            // and "FIELD15", make Add throw.
            foreach (string field in fields_names.Where(x => x.ToUpper().StartsWith("FIELD")))
            {
                if (int.TryParse(field.Remove(0, "FIELD".Length), out int fieldId))
                {
                    typeFieldValues.Add(fieldId, jObject.GetValue(field).ToString());
                }
            }

            // identity is the acting user, who may be the resolved user; identity2 is always the
            // caller.
            IAlraNixIdentity identity = (IAlraNixIdentity)currentPrincipal.Identity;
            IAlraNixIdentity identity2 = (IAlraNixIdentity)principal.Identity;

            int? typeId = ObjectHelpers.DynamicToNullableInt32(taskEdit.TypeId);
            // A missing type falls back to the standard type; if none is found, creation stops.
            if (!typeId.HasValue)
            {
                typeId = GetStandartTypeId(dc);
                if (!typeId.HasValue)
                {
                    throw new ArgumentException("Заявка не может быть создана без типа.");
                }
            }

            int taskStatusId = 0;
            // StatusId is required and must read as an int ("3" or 3 is accepted, "abc" is not).
            // It must also match an existing status.
            if (taskEdit.StatusId == null || !int.TryParse(taskEdit.StatusId.ToString(), out taskStatusId))
            {
                throw new Exception("Статус - обязательное поле для заявки.");
            }
            if (dc.Status.FirstOrDefault(x => x.Id == taskStatusId) == null)
            {
                throw new Exception("Указанный статус не существует.");
            }

            // The payload's CreatorId is used only when no user email was given; otherwise the
            // acting user is the creator. The deadline is converted from the caller's time zone to
            // the server's local zone.
            TaskSubmitModel submitTaskModel = new TaskSubmitModel
            {
                AssetIds = ObjectHelpers.DynamicToInt32Array(taskEdit.AssetIds),
                CategoryIds = ObjectHelpers.DynamicToInt32Array(taskEdit.CategoryIds),
                CompletionStatus = taskEdit.CompletionStatus,
                CoordinatorIds = ObjectHelpers.DynamicToInt32Array(taskEdit.CoordinatorIds),
                CreatorIP = AppServicesHelper.HttpContext_Current.Connection.RemoteIpAddress?.ToString(),
                CreatorId = ((!isUserSpecified && taskEdit.CreatorId != null) ? taskEdit.CreatorId : identity.Id),
                CurrentComment = taskEdit.Comment,
                Deadline = ObjectHelpers.DynamicToNullableDateTime(taskEdit.Deadline, identity2.TimeZoneId, TimeZoneInfo.Local.Id),
                DeletedFiles = taskEdit.DeletedFileIds,
                Description = taskEdit.Description,
                ExecutorGroupId = ObjectHelpers.DynamicToNullableInt32(taskEdit.ExecutorGroupId),
                ExecutorIds = ObjectHelpers.DynamicToInt32Array(taskEdit.ExecutorIds),
                Expenses = null,
                MassIncidents = taskEdit.IsMassIncident ?? false,
                Name = taskEdit.Name,
                ParentId = ObjectHelpers.DynamicToNullableInt32(taskEdit.ParentId),
                ParticipantIds = ObjectHelpers.DynamicToInt32Array(taskEdit.ObserverIds),
                PriorityId = taskEdit.PriorityId,
                PrivateComment = taskEdit.IsPrivateComment ?? true,
                ServiceId = taskEdit.ServiceId,
                StatusId = taskStatusId,
                TaskTypeFieldValues = typeFieldValues,
                TypeId = typeId.Value,
                FileTokens = ObjectHelpers.DynamicToInt32Array(taskEdit.FileTokens)
            };
            // Taken from the raw payload before any defaults, so the update can tell that no
            // deadline was sent.
            dynamic deadlineIsEmpty = taskEdit.Deadline == null;
            // Falls back to the caller when the creator id is not positive; First throws if that
            // user does not exist.
            int creatorId = ((submitTaskModel.CreatorId > 0) ? submitTaskModel.CreatorId : identity2.Id);
            var company = dc.Users.Where(u => u.Id == creatorId).Select(x => x.CompanyId).First();
            // Recorded before defaults fill the observers, so the executor group step can tell
            // whether the caller chose them.
            bool hasParticipants = submitTaskModel.ParticipantIds != null;
            if (!hasParticipants)
            {
                submitTaskModel.ParticipantIds =
                    _autoAssignService.GetDefaultObserverIdsOnCreateTask(
                        submitTaskModel.ServiceId, dc, company, submitTaskModel.CategoryIds);
            }
            // Executors are only defaulted when the payload's list converts to null.
            if (submitTaskModel.ExecutorIds == null)
            {
                submitTaskModel.ExecutorIds = _autoAssignService.GetDefaultExecutorIdsOnCreateTask(submitTaskModel.ServiceId, dc, submitTaskModel.CategoryIds);
            }
            // This is an exact, case-sensitive member name check. If the payload omits the member,
            // the default group applies. If it sends "ExecutorGroupId": null, this block is
            // skipped and the group stays null.
            if (fields_names.All(x => x != "ExecutorGroupId"))
            {
                List<int> list = submitTaskModel.ParticipantIds?.ToList() ?? new List<int>();
                bool all = false;
                ExecutorGroup defaultExecutorsGroup = _autoAssignService.GetDefaultExecutorGroupOnCreateTask(
                    submitTaskModel.ServiceId, dc, company, out all, submitTaskModel.CategoryIds);
                // Group observers are only added when observers were defaulted. For example,
                // defaults [5,7] plus group observers [7,9] give [5,7,9] after Distinct.
                if (defaultExecutorsGroup != null && !hasParticipants)
                {
                    list.AddRange(dc.ExecutorGroupObservers.Where(x => x.ExecutorGroupId == defaultExecutorsGroup.Id).Select(x => x.UserId));
                }
                submitTaskModel.ExecutorGroupId = defaultExecutorsGroup?.Id;
                submitTaskModel.ParticipantIds = list.Distinct().ToArray();
            }
            // The type's default name applies only when the payload has no Name; an empty default
            // is ignored.
            if (taskEdit.Name == null)
            {
                TaskTypeMainField taskTypeMainField = dc.TaskTypeMainFields.FirstOrDefault(x =>
                    x.TaskTypeId == typeId && x.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Name);
                if (taskTypeMainField != null && !string.IsNullOrEmpty(taskTypeMainField.DefaultValue))
                {
                    submitTaskModel.Name = taskTypeMainField.DefaultValue;
                }
            }
            if (taskEdit.Description == null)
            {
                TaskTypeMainField descriptionMainField = dc.TaskTypeMainFields.FirstOrDefault(x =>
                    x.TaskTypeId == typeId && x.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Description);
                if (descriptionMainField != null && !string.IsNullOrEmpty(descriptionMainField.DefaultValue))
                {
                    submitTaskModel.Description = descriptionMainField.DefaultValue;
                }
            }
            // This runs after the auto-assign lookups, so those lookups used the payload's
            // categories, which are null here, and not these defaults.
            if (taskEdit.CategoryIds == null)
            {
                var categories = dc.ServiceCategories.Where(x => x.ServiceId == submitTaskModel.ServiceId && x.IsDefault).Select(x => x.CategoryId).ToArray();
                if (categories.Any())
                {
                    submitTaskModel.CategoryIds = categories;
                }
            }

            // The empty entity is filled and saved by the chosen service; its Id is read
            // afterwards.
            Task task = new Task();
            // A type whose controller name is "meetings", in any letter case, goes to the meeting
            // service.
            if (dc.TaskTypes.Any(s => s.Id == submitTaskModel.TypeId && s.ControllerName != null && s.ControllerName.ToLower() == "meetings"))
            {
                await _meetingTaskService.UpdateTask(dc, task, TaskSubmitEnums.SubmitFrom.Web, submitTaskModel, currentPrincipal, true, deadlineIsEmpty);
            }
            else
            {
                await _alraNixTaskService.UpdateTask(dc, task, TaskSubmitEnums.SubmitFrom.Web, submitTaskModel, currentPrincipal, true, deadlineIsEmpty);
            }

            try
            {
                // The task is read with the caller's principal, not the acting user's. Any failure
                // is wrapped with its reason.
                TaskFormView result = await Get(dc, principal, taskRightsService, task.Id, "user,usertaskrights", null, null);

                return result;
            }
            catch (System.Exception e)
            {
                throw new Exception($"Возникла ошибка при возврате созданной заявки. Причина: {e.Message}");
            }
        }
    }
}
