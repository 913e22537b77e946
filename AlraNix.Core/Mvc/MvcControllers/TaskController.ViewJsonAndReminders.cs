/*
 * Controller actions that return JSON, HTML fragments or strings for the task pages. They cover
 * category and expense-executor autocomplete, the workflow status dropdown, reminders, form-submit
 * checks and full task view models. Most actions hand the shared `_dc` context and the caller's
 * identity or principal to `_taskService` or `TaskFormHub`, then reshape the result.
 * `ViewInfoJson` and `ViewJson` load the task with its `Creator` and throw
 * `AlraNixWebException(404)` when no task matches the id. `ViewInfoJson` and `ViewInfoWorkfowJson`
 * decode an optional RSA-encoded edit token into an `EditTokenViewModel` before calling the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Resources;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace AlraNix.Mvc.MvcControllers
{
    public partial class TaskController : Controller
    {

        [HttpGet]
        public ActionResult TasksSetCategoriesFind(int? serviceId, string q, [FromServices] IAlraNixIdentity identity)
        {
            var fs = new SearchFilters(q);
            // Spaces become LIKE wildcards and the text is wrapped in `%`, so a FindQ of "net
            // card" gives "%net%card%". An empty FindQ gives "%", but the filters below are then
            // skipped.
            var sq = string.IsNullOrEmpty(fs.FindQ) ? "%" : $"%{fs.FindQ.Replace(' ', '%')}%";
            var results = new List<object>();
            // With a positive serviceId and no CanAddCategoryToService permission on that service,
            // only that service's non-archived categories are offered. Otherwise the whole
            // category table is searched with no service limit.
            if (serviceId > 0 && !identity.HasPermissionOnService(Privilegies.CanAddCategoryToService, _dc, serviceId.Value))
            {
                var serviceCategoryQuery = _dc.ServiceCategories.Where(p => p.ServiceId == serviceId && !p.IsArchive);
                if (!string.IsNullOrEmpty(fs.FindQ))
                {
                    // Matching is case-insensitive because both the stored name and the pattern
                    // are lowercased before LIKE.
                    serviceCategoryQuery = serviceCategoryQuery.Where(x => EF.Functions.Like(Convert.ToString(x.Category.NameXmlMapped).ToLower(), sq.ToLower()));

                }
                // Most recently used categories come first, so the 10-item cap keeps the latest
                // ones.
                var orderedServiceCategories = serviceCategoryQuery.OrderByDescending(c => c.UsageDate);

                var serviceSuggestions = orderedServiceCategories.Select(sc => new
                {
                    value = (string.Format("{0}{1}",
                        sc.Category.FullName,
                        sc.IsArchive == true ? " (" + ResourceHelper.GeneralResource("Category.Archive") + ")" : "") ?? "") ?? "",
                    data = new
                    {
                        cid = sc.CategoryId,
                        isonservice = true,
                        isarchive = sc.IsArchive
                    }
                }).Take(10).ToArray();

                results.AddRange(serviceSuggestions);
            }
            else
            {
                var categoryQuery = _dc.Categories.AsQueryable();
                if (!string.IsNullOrEmpty(fs.FindQ))
                {
                    categoryQuery = categoryQuery.Where(x => EF.Functions.Like(Convert.ToString(x.NameXmlMapped).ToLower(), sq.ToLower()));
                }

                var data = categoryQuery
                    .Select(s => new { value = s.FullName ?? "", data = new { cid = s.Id } })
                    .Take(10).ToArray();

                results.AddRange(data);
            }


            return Json(new { suggestions = results });
        }


        [HttpGet]
        public JsonResult FindExpensesExecutors(string q, int taskId, [FromServices] IAlraNixPrincipal principal, [FromServices] IAlraNixIdentity identity)
        {
            // Suggestion building is left entirely to the service, which also receives the task id
            // and both identity objects.
            return Json(new { suggestions = _taskService.FindExpensesExecutors(_dc, q, taskId, principal, identity) });
        }

        /// <summary>
        /// Проверяет, можно ли отправить форму заявки
        /// </summary>
        public async Task<object> CanSubmitTaskForm(int taskId, string connectionId, int formVersion, [FromServices] IAlraNixIdentity identity)
        {
            // The hub works out whether the given connection and form version may still submit.
            var canSubmitTaskFormResult = await TaskFormHub.CanSubmitTaskFormWithChanges(_dc, taskId, connectionId, formVersion, identity);

            // A fresh antiforgery token pair is generated and its cookie half stored on the
            // response. The request token is then put into the result so the client can post the
            // form right after this check.
            var tokens = _antiforgery.GetAndStoreTokens(Request.HttpContext);
            canSubmitTaskFormResult.Token = tokens.RequestToken;

            return Json(canSubmitTaskFormResult);
        }

        public ActionResult RemindOnTask(int taskId, [FromServices] IAlraNixIdentity identity)
        {
            // The service builds the reminder model for the task, and the RemindOnTask view
            // renders it.
            var vm = _taskService.GetRemindModel(_dc, taskId, identity);
            return View("RemindOnTask", vm);
        }

        public JsonResult SaveRemindOnTask(int taskId, string subject, string message, DateTime planDate, string remindTime,
            int remindId, [FromServices] IAlraNixIdentity identity)
        {
            // Validation and persistence happen in the service, and the `remindId` is passed
            // through to it. The action always answers `success = true` once the call returns
            // without throwing.
            _taskService.SaveRemindOnTask(_dc, taskId, subject, message, planDate, remindTime, remindId, identity);
            return Json(new { success = true });
        }

        public JsonResult GetWorkflowStatuses(int taskId, int workflowId, int serviceId, [FromServices] IAlraNixPrincipal identity)
        {
            // The statuses are materialized once into `statusViews` for indexed access below.
            var statuses = _taskService.GetWorkflowStatuses(_dc, taskId, workflowId, serviceId, identity);
            var statusViews = statuses.ToArray();
            var sb = new StringBuilder();
            // A blank first option is always present, so an empty status list still yields a valid
            // select with one option.
            sb.AppendLine($"<option value=''></option>");
            if (statusViews.Length == 0)
            {
                return Json(new { success = true, options = sb.ToString(), forceSubmit = false });
            }

            // The client is told to submit at once when there is exactly one status or when the
            // first status is a concurrence status.
            var forceSubmit = statuses.Count() == 1 || statusViews[0].IsConcurrence;

            // The first status is rendered with `selected='selected'`, so it is preselected in the
            // dropdown. Its flags go into data- attributes and its name is HTML-encoded.
            sb.AppendLine($"<option data-commentrequired='{statusViews[0].IsCommentRequired}' data-external='{statusViews[0].IsExternal}'" +
                $" data-final='{statusViews[0].IsFinal}' data-isconcurrence='{statusViews[0].IsConcurrence}'" +
                $" data-isfixed='{statusViews[0].IsFixed}' data-isinitial='{statusViews[0].IsInitial}' value='{statusViews[0].Id}' selected='selected'>{System.Net.WebUtility.HtmlEncode(statusViews[0].Name)}</option>");
            // The remaining statuses get the same attributes but are not selected.
            for (var i = 1; i < statuses.Count(); i++)
            {
                sb.AppendLine($"<option data-commentrequired='{statusViews[i].IsCommentRequired}' data-external='{statusViews[i].IsExternal}'" +
                $" data-final='{statusViews[i].IsFinal}' data-isconcurrence='{statusViews[i].IsConcurrence}'" +
                $" data-isfixed='{statusViews[i].IsFixed}' data-isinitial='{statusViews[i].IsInitial}' value='{statusViews[i].Id}' >{System.Net.WebUtility.HtmlEncode(statusViews[i].Name)}</option>");
            }

            var options = sb.ToString();

            return Json(new { success = true, options, forceSubmit });
        }

        public JsonResult CanAssignExecutor(IAlraNixIdentity identity, int taskId, int userId, int? executorgroupid, int? typeId)
        {
            // The service's boolean answer is returned directly as `success`.
            var result = _taskService.CanAssignExecutor(_dc, taskId, userId, executorgroupid, typeId, identity);
            return Json(new { success = result });
        }

        public JsonResult RemoveRemindOnTask(int remindId, [FromServices] IAlraNixIdentity identity)
        {
            // The service removes the reminder for this identity, and `success = true` is returned
            // once the call completes without throwing.
            _taskService.RemoveRemindOnTask(_dc, remindId, identity);
            return Json(new { success = true });
        }


        [HttpPost]
        public async Task<JsonResult> ViewInfoJson(int id, int serviceRoleId, string editToken = null, bool debug = false)
        {
            // `Creator` is included because the service works with the loaded task entity rather
            // than its id.
            var task = await _dc.Tasks
                .Include(s => s.Creator)
                .FirstOrDefaultAsync(t => t.Id == id);

            var principal = this.User as IAlraNixPrincipal;

            if (task == null)
            {
                throw new AlraNixWebException(404);
            }

            EditTokenViewModel editTokenObject = null;
            if (!string.IsNullOrWhiteSpace(editToken))
            {
                // The token is RSA-decoded into a JSON string and then deserialized.
                editTokenObject = JsonConvert.DeserializeObject<EditTokenViewModel>(FormatHelper.DecodeRsa(editToken));
            }
            // The service always receives a non-null token object, which is empty when no token
            // was sent.
            editTokenObject = editTokenObject ?? new EditTokenViewModel();

            var taskSubmitModel = new TaskSubmitModel()
            {
                Id = id
            };

            // Both limits fall back to 5 when the configuration key is missing or holds no value.
            var maxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5;
            var maxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5;

            // The `false` and null arguments are passed as constants, while `debug` is forwarded
            // from the request.
            var result = await _taskService.GetTaskInfoViewModelAsync(_dc, task, serviceRoleId, null,
                taskSubmitModel, editTokenObject, principal, false, maxExecutors, maxParticipants, debug);

            return this.Json(result);
        }

        [HttpPost]
        public async Task<JsonResult> ViewInfoWorkfowJson(int id, int serviceRoleId, int taskTypeId, string editToken = null, bool debug = false)
        {
            var principal = this.User as IAlraNixPrincipal;

            EditTokenViewModel editTokenObject = null;
            if (!string.IsNullOrWhiteSpace(editToken))
            {
                // The edit token is decoded the same way as in `ViewInfoJson`.
                editTokenObject = JsonConvert.DeserializeObject<EditTokenViewModel>(FormatHelper.DecodeRsa(editToken));
            }
            editTokenObject = editTokenObject ?? new EditTokenViewModel();

            // This variant hands the service only the id and task type, without loading the task
            // here.
            var result = await _taskService.GetTaskInfoWorkflowViewModelAsync(_dc, id, taskTypeId, serviceRoleId, editTokenObject, principal, debug);
            return this.Json(result);
        }

        /// <summary>
        /// Builds the task view model and returns it as a JSON string that this method serializes
        /// itself instead of returning `JsonResult`.
        /// </summary>
        public async Task<string> ViewJson(int id, int? tostatus, int? LifeTimeId, bool IsShort = true)
        {
            var principal = this.User as IAlraNixPrincipal;

            ViewData["IsShort"] = IsShort;

            var task = await _dc.Tasks
                .Include(s => s.Creator)
                .FirstOrDefaultAsync(t => t.Id == id);

            
            if (task == null)
            {
                throw new AlraNixWebException(404);
            }
            
            var types = SettingsService.GetTaskTypeControllerDictionary();
            var taskSubmitModel = new TaskSubmitModel()
            {
                Id = id
            };

            var maxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5;
            var maxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5;
            var model = await _taskService.GetTaskViewModelAsync(_dc, task, null,
                taskSubmitModel, principal, false, maxExecutors, maxParticipants);

            // The lifetime link id is copied only when a LifeTimeId was given and the short
            // lifetime view exists. `IsShort` decides whether the short or the full lifetime view
            // receives it.
            if (LifeTimeId.HasValue && model.TaskLifetimeView != null)
            {
                if (IsShort)
                {
                    model.TaskLifetimeView.LinkLifeTimeId = LifeTimeId;
                }
                else
                {
                    model.TaskLifetimeViewFull.LinkLifeTimeId = LifeTimeId;
                }
            }

            // A requested target status is preselected only if it exists, is among the model's
            // allowed statuses, and is a concurrence or external status. Any other value leaves
            // `StatusId` unchanged.
            if (tostatus != null)
            {
                var status = await _dc.Status.FirstOrDefaultAsync(s => s.Id == tostatus);
                if (status != null)
                {
                    if (model.Statuses.Select(s => s.Id).Contains(status.Id))
                    {
                        if (status.IsConcurrence || status.IsExternal)
                        {
                            model.StatusId = status.Id;
                        }
                    }
                }
            }

            if (model.Service != null)
            {
                // The title uses the service code and the task id, for example service code AB and
                // task 42 give "#AB - 42".
                ViewBag.Title = $"#{model.Service.Code} - {task.Id}";
            }


            string taskResultTimeTotal = "";
            string taskResultTime = "";

            // Result times are computed only for tasks with a fact resolution date, so unresolved
            // tasks leave both strings empty.
            if (model.ResolutionDateFact != null)
            {
                // The history-based minutes are computed with the last argument 1 for the value
                // stored as the total and 0 for the other value. Both are formatted as hours and
                // minutes.
                taskResultTimeTotal = FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(_dc, task, 1));

                taskResultTime =
                    FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(_dc, task, 0));
            }

            if (!string.IsNullOrEmpty(taskResultTime) && !string.IsNullOrEmpty(taskResultTimeTotal))
            {
                // The resource format receives the total time as {0} and the other time as {1}.
                ViewBag.CleanAndTotalTime = string.Format(ResourceHelper.GeneralResource("Task.NetTimeTotalTime"), taskResultTimeTotal, taskResultTime);
            }

            // The Id of the principal's identity is read. IsCreator is then
            // derived by comparing that Id with the task creator.
            model.identityId = (principal.Identity as IAlraNixIdentity).Id;
            // `IsCreator` is true when the model's creator id equals the current identity's id.
            model.IsCreator = model.CreatorId == model.identityId;

            // Newtonsoft serialization uses `DerivedClassContractResolver` built with the `Task`
            // model type and `false`.
            return JsonConvert.SerializeObject(model, new JsonSerializerSettings { ContractResolver = new DerivedClassContractResolver(typeof(AlraNix.Domain.Models.Task), false) });
        }

        public async Task<JsonResult> GetServiceLevel(int id, [FromServices] IAlraNixPrincipal principal)
        {
            // The service-level lookup takes only the task id, and the injected principal is not
            // passed to it.
            var data = await _taskService.GetServiceLevel(_dc, id);
            return Json(data);
        }

        public string Test()
        {
            var principal = this.User as IAlraNixPrincipal;
            // Returns a diagnostic string with the current local time and the user name taken from
            // `User`.
            return "Test - " + DateTime.Now.ToString() + " - " + principal.Identity.Name;
        }

        public string Test2([FromServices] IAlraNixPrincipal principal)
        {
            // Same output as `Test`, but the principal comes from dependency injection.
            return "Test2 - " + DateTime.Now.ToString() + " - " + principal.Identity.Name;
        }

        public string Test3(int id, int serviceRoleId, int taskTypeId, string editToken = null)
        {
            var principal = this.User as IAlraNixPrincipal;

            // Echoes the request parameters after the time and user name.
            return $"Test3 - {DateTime.Now.ToString()}  - {principal.Identity.Name} - {id} - {serviceRoleId} - {taskTypeId} - {editToken}";
        }
    }

}
