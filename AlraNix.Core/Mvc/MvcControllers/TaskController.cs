/*
 * Serves the MVC pages, dialogs and JSON endpoints for tasks: viewing, creating and saving a task,
 * evaluating or coordinating it from mail links, and showing or printing coordination data.
 * Actions read entities from the shared data context and hand most work to the task service, which
 * builds view models and applies updates. Save and CoordinateTaskFromMail both go through
 * UpdateTask and notify the task-form SignalR hub. When either fails, it reloads the task and
 * renders TaskView again with the exception in ViewData. View and Create redirect to a
 * type-specific controller when the task type is mapped and the request was routed to "Task".
 */
namespace AlraNix.Mvc.MvcControllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using AlraNix.Common;
    using AlraNix.Common.Exceptions;
    using AlraNix.Common.Helpers;
    using AlraNix.Domain;
    using AlraNix.Domain.Enums;
    using AlraNix.Domain.Exceptions;
    using AlraNix.Domain.Helpers;
    using AlraNix.Domain.Hubs;
    using AlraNix.Domain.Models;
    using AlraNix.Domain.Services;
    using AlraNix.Domain.ViewModels;
    using AlraNix.Mvc.Infrastructure.Attributes;
    using AlraNix.Security;

    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.EntityFrameworkCore;

    using Newtonsoft.Json;

    using Task = AlraNix.Domain.Models.Task;

    [PermissionAuthorize]
    public partial class TaskController : Controller
    {
        /// <summary>
        /// Data context shared by every action and passed into the service calls, so the Reload
        /// calls in the error paths act on the same tracked entities the services changed.
        /// </summary>
        private readonly AlraNixDataContext _dc;

        /// <summary>
        /// Protected, so derived controllers can reach the task service directly.
        /// </summary>
        protected readonly ITaskService _taskService;

        private readonly ITaskAutoAssignService _taskAutoAssignService;

        private readonly ISettingsService _settingsService;

        private readonly ITableStateService _tableStateService;

        private readonly ICoordinationListService _coordinationListService;

        private readonly IHubContext<TaskFormHub> _hub;

        /// <summary>
        /// Built in the constructor from other dependencies rather than injected.
        /// </summary>
        private readonly ITaskTableService _taskTableService;

        private readonly IUserPersister _userPersister;

        private IAntiforgery _antiforgery;

        /// <summary>
        /// Normalises the id from a mail link, then either asks for a comment or applies the
        /// evaluation and shows the outcome text in EvaluateFromMail.
        /// </summary>
        [AllowAnonymous]
        public ActionResult ChangeStatusSetMark(string id, string comment)
        {
            try
            {
                // A null id becomes an empty string, so the Contains and Split calls below cannot
                // throw on null.
                id = id?.Trim() ?? "";
                if (id.Contains(" "))
                {
                    // Keeps only the text before the first space: " 42 extra " trims to "42 extra"
                    // and becomes "42".
                    id = id.Trim().Split(' ')[0];
                }

                // Only a null comment triggers the redirect. An empty comment posted back from
                // EditComment passes through to ChangeStatusSetMark.
                if (comment == null && _taskService.IsCommentRequiredForEvaluation(id))
                {
                    return RedirectToAction("EditComment", new { id = id });
                }
            }
            catch (Exception ex)
            {
                // Failures while checking the comment rule show the exception message on the same
                // result view the success path uses.
                return View("EvaluateFromMail", ex.Message);
            }

            // This call is outside the try, so its exceptions are not turned into the result view.
            string result = this._taskService.ChangeStatusSetMark(id, comment);
            return View("EvaluateFromMail", result);
        }

        [AllowAnonymous]
        public ActionResult EditComment(string id)
        {
            // Tells the comment view whether an evaluation is involved. The id goes to the view as
            // its model, for posting back to ChangeStatusSetMark.
            ViewData["InvolveEvaluation"] = this._taskService.IsEvaluationInvolved(id);
            return View("EvaluationEditComment", id);
        }

        [HttpGet]
        public ActionResult AssignCoordinatorsDialog(int taskId, int creatorId, int statusId, int workflowId, int serviceId, IAlraNixPrincipal principal)
        {
            try
            {
                // A failure returns JSON instead of the dialog, so the caller must handle either
                // an HTML or a JSON response.
                var vm = this._taskService.GetAssignCoordinationDialogViewModel(this._dc, taskId, creatorId, statusId, workflowId, serviceId, principal, null);
                return View("TaskAssignCoordinatorsDialog", vm);
            }
            catch (Exception ex)
            {
                return Json(new { Success = false, Error = ex.Message });
            }
        }

        [HttpGet]
        public ActionResult PrintCoordinationList(int id, int taskId, int taskLifeTimeId, IAlraNixPrincipal principal)
        {
            // Print view for one coordination list, which also needs the task and the lifetime
            // entry it belongs to.
            CoordinationListViewModel vm = _coordinationListService.GetPrintViewModel(_dc, id, taskId, taskLifeTimeId, principal);
            return View("PrintCoordinationList", vm);
        }

        [HttpGet]
        public ActionResult PrintCoordinationsList(int id, IAlraNixPrincipal principal)
        {
            // The other GetPrintViewModel overload, keyed by id alone, which feeds the plural
            // print view.
            CoordinationsListViewModel vm = _coordinationListService.GetPrintViewModel(_dc, id, principal);
            return View("PrintCoordinationsList", vm);
        }


        [HttpGet]
        public async Task<ActionResult> CoordinateTaskFromMail(int id, IAlraNixPrincipal principal)
        {
            // An unknown id skips everything and redirects to Index.
            var task = _dc.Tasks.FirstOrDefault(x => x.Id == id);
            if (task != null)
            {
                var submitModel = _taskService.GetTaskSubmitModel(task);
                // The submit model starts from the task's stored state, so the only requested
                // change is marking it coordinated.
                submitModel.IsCoordinated = true;
                try
                {
                    await this._taskService.UpdateTask(this._dc, task, TaskSubmitEnums.SubmitFrom.Mail, submitModel, principal, true);
                    // The hub is notified only after UpdateTask succeeds, so open forms reload
                    // only for a saved change.
                    TaskFormHub.SendToGroupTaskVersionChanged(_hub, task.Id, AlraNixDataContext.ConnectionString);
                }
                catch (Exception ex)
                {
                    ViewData["Exceptions"] = new List<Exception>() { ex };
                    // Missing configuration values fall back to 5, matching View, Save and Create.
                    int maxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5;
                    int maxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5;

                    if (task.Id > 0)
                    {
                        // Reloading drops changes UpdateTask made to the tracked entity before
                        // failing, so the error view shows the stored task.
                        this._dc.Entry(task).Reload();
                    }

                    var createVm =
                        await
                        this._taskService.GetTaskViewModelAsync(
                            this._dc,
                            task,
                            null,
                            submitModel,
                            principal,
                            true,
                            maxExecutors,
                            maxParticipants);

                    return View("TaskView", createVm);
                }

                return RedirectToAction("View", new {id = task.Id});
            }

            return RedirectToAction("Index");
        }


        [HttpGet]
        public ActionResult GetExternalContractorsDialog(IAlraNixPrincipal principal)
        {
            return View("TaskExternalContractorsDialog");
        }

        [HttpGet]
        public ActionResult GetExternalCompanyTemplate(int companyId, IAlraNixPrincipal principal)
        {
            // A company without a template gets an empty NotificationTemplate, so the view always
            // receives a model.
            var template = _dc.CompanyQueryTemplates.Where(cqt => cqt.CompanyId == companyId).Select(cqt => cqt.NotificationTemplate).FirstOrDefault() ?? new NotificationTemplate();
            return View("ExternalCompanyTemplate", template);
        }

        [HttpGet]
        public ActionResult GetIsPossibleCoordinators(int taskId, int creatorId, int statusId, int workflowId, int serviceId, IAlraNixPrincipal principal)
        {
            try
            {
                // First throws if the principal's user row is missing; the catch turns that into a
                // JSON failure.
                var currentUser = _dc.Users.First(u => u.Id == ((IAlraNixIdentity)principal.Identity).Id);
                // For a task not yet saved, builds an unsaved Task from the posted service, status
                // and creator. If the creator is the caller, it reuses the loaded user instead of
                // querying again.
                var task = this._dc.Tasks.FirstOrDefault(t => t.Id == taskId) ?? new Task() { ServiceId = serviceId, StatusId = statusId, CreatorId = creatorId, Creator = creatorId == ((IAlraNixIdentity)principal.Identity).Id ? currentUser : this._dc.Users.FirstOrDefault(x => x.Id == creatorId) };
                var possibleCoordinators = this._taskService.GetPossibleCoordinators(this._dc, task, currentUser, statusId, workflowId).ToArray();

                // Finds the concurrence transition out of the given status. First throws when the
                // workflow has none, and the catch returns Success false with that exception's
                // message.
                var flow = _dc.WorkflowStatusMatrixes.First(wsm => wsm.WorkflowId == workflowId && statusId == wsm.FromStatusId && wsm.IsConcurrence == true);
                var status = _dc.Status.FirstOrDefault(s => s.Id == flow.ToStatusId);
                // A missing target status makes status.Name throw, which is also reported through
                // the catch.
                var template = string.Format(ResourceHelper.GeneralResource("Task.NotAutoCoordinatorsNextStatus"), status.Name);

                // Error always carries the next-status message, even when Success is true. The
                // client uses Success to decide whether to show it.
                return this.Json(new { Success = possibleCoordinators.Any(), Error = template });
            }
            catch (Exception ex)
            {
                return Json(new { Success = false, Error = ex.Message });
            }
        }


        public TaskController(AlraNixDataContext dc, IHubContext<TaskFormHub> hub, IHubContext<PushNotifyHub> pushhub, ITaskService taskService, ITaskAutoAssignService taskAutoAssignService, ISettingsService settingsService, ITableStateService tableStateService, IExcelService excelService, ICoordinationListService coordinationListService, IAntiforgery antiforgery, IUserPersister userPersister)
        {
            this._dc = dc;
            this._taskService = taskService;
            this._taskAutoAssignService = taskAutoAssignService;
            this._settingsService = settingsService;
            this._tableStateService = tableStateService;
            this._coordinationListService = coordinationListService;
            this._hub = hub;
            // The push hub and Excel service reach the controller only through this
            // TaskTableService, which gets a freshly created TableDataService.
            this._taskTableService = new TaskTableService(_taskService, new TableDataService(), settingsService, _tableStateService, excelService, pushhub);
            this._antiforgery = antiforgery;
            this._userPersister = userPersister;
        }


        [HttpGet]
        public async Task<ActionResult> View(int id, int? tostatus, int? LifeTimeId ,bool IsShort = true)
        {
            var principal = this.User as IAlraNixPrincipal;
            ViewData["IsShort"] = IsShort;

            // Creator is loaded eagerly with the task. A missing task ends the request with a 404
            // web exception.
            var task = await this._dc.Tasks.Include(s => s.Creator).FirstOrDefaultAsync(t => t.Id == id);
            if (task == null)
            {
                throw new AlraNixWebException(404);
            }

            var controllers = SettingsService.GetTaskTypeControllerDictionary();
            // Redirects only requests routed to the "Task" controller. A request already routed to
            // the type's own controller builds the view here.
            if (this.ControllerContext.RouteData.Values["controller"].ToString().ToUpperInvariant()
                == "TASK" && controllers.ContainsKey(task.TypeId))
            {
                var controllerName = controllers[task.TypeId];
                return this.RedirectToAction("View", controllerName, new { id = id, LifeTimeId = LifeTimeId, IsShort = IsShort});
            }

            var nestedTaskParameter = new TaskSubmitModel { Id = id };

            int maxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5;
            int maxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5; 

            var model = await _taskService.GetTaskViewModelAsync(_dc, task, null, nestedTaskParameter, principal, error: false, maxExecutors: maxExecutors, maxObservers: maxParticipants);

            // LifeTimeId marks a lifetime entry to link to. It goes on the short or the full
            // lifetime view depending on IsShort.
            if (LifeTimeId != null && model.TaskLifetimeView != null)
            {
                if (IsShort)
                    model.TaskLifetimeView.LinkLifeTimeId = LifeTimeId;
                else
                    model.TaskLifetimeViewFull.LinkLifeTimeId = LifeTimeId;
            }

            // Preselects a target status only when it exists, is among the statuses the model
            // offers, and is a concurrence or external one. For example, tostatus 7 offered and
            // flagged IsConcurrence sets StatusId to 7; any other value is ignored without error.
            if (tostatus != null)
            {
                var status = await this._dc.Status.FirstOrDefaultAsync(s => s.Id == tostatus);
                if(status != null)
                {
                    if(model.Statuses.Select(s => s.Id).Contains(status.Id))
                    {
                        if(status.IsConcurrence || status.IsExternal)
                        {
                            model.StatusId = status.Id;
                        }
                    }
                }
            }


            if (model.Service != null)
            {
                this.ViewBag.Title = string.Format("#{0} - {1}", model.Service.Code, task.Id);
            }

            var cleanOperativeTimeFromatted = "";
            var nettoFromatted = "";

            // Times are computed only once the task has a factual resolution date. Otherwise both
            // strings stay empty and no time line is shown.
            if (model.ResolutionDateFact.HasValue)
            {
                // The last argument selects the measure: 1 feeds the value shown as clean
                // operative time, 0 the total.
                cleanOperativeTimeFromatted = FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(_dc, task, 1));
                nettoFromatted = FormatHelper.MinutesToHoursMinutesTotal(TaskTimeHelper.GetResultTimeByTaskHistories(_dc, task, 0));
            }

            if (!string.IsNullOrEmpty(nettoFromatted) && !string.IsNullOrEmpty(cleanOperativeTimeFromatted))
            {
                this.ViewBag.CleanAndTotalTime = string.Format(ResourceHelper.GeneralResource("Task.NetTimeTotalTime"), cleanOperativeTimeFromatted, nettoFromatted);
            }

           // GetTaskActionResult gets a callback that, when used, loads the export templates for
           // this task and renders TaskView.
           return GetTaskActionResult(model, m =>
           {
               ExportTemplate.InitListTemplates(_dc, ViewData, "task", task.Id);
               return View("TaskView", m);
           });
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Save(int id, bool? returnAfterSave)
        {
            var principal = this.User as IAlraNixPrincipal;
            var identity = principal.Identity as IAlraNixIdentity;
            // Only the cookie's presence matters, not its value.
            bool oldBrowser = this.Request.Cookies["oldBrowser"] != null;

            bool isNewTask = id <= 0;
            // An id of zero or less creates a new proxy entity. Any other id must exist, because
            // FirstAsync throws otherwise.
            var task = (isNewTask) ? _dc.CreateProxy<Task>() : await _dc.Tasks.FirstAsync(x => x.Id == id);
            // Kept so the error path can build its view model for the status the task had before
            // the attempted change.
            var StatusIdBeforeError = task.StatusId;
            int NewStatusId = 0;

            var submitModel = this._taskService.GetTaskSubmitModel(task);
            // These lists start empty instead of holding the task's current values before the
            // posted form is read into the model.
            submitModel.ExecutorIds = new int[] { };
            submitModel.ParticipantIds = new int[] { };
            submitModel.CoordinatorIds = new int[] { };
            submitModel.CategoryIds = new int[] { };
            submitModel.AssetIds = new int[] { };
            submitModel = await PopulateTaskSubmitModelAsync(_dc, (TaskSubmitModel) submitModel);

            // "Status on executor assignment": an executor assigned on the card of a task in its initial status moves it to that status, when the role may move there.
            if (!isNewTask && int.TryParse(_settingsService.GetFromDatabase("ChangeStatusWhenAssignExecutor"), out var assignStatusId) && task.Status.IsInitial
                && submitModel.StatusId == task.StatusId && submitModel.ExecutorIds.Except(task.TaskExecutors.Select(e => e.UserId)).Any()
                && _taskService.GetWorkflowStatuses(_dc, task.Id, 0, task.ServiceId, principal).Any(s => s.Id == assignStatusId))
                submitModel.StatusId = assignStatusId;

            //в новой заявке изначально записывается системное время.
            //при сохранении с формы перида сдвиг в фактическом времени или тоже системное время, но в другом часовом поясе.
            //сохранение формы без изменений времени на стороне клиента не должно запускать пересчет времени
            if (isNewTask)
            {
                DateTime formTime;
                // An unparsable value leaves DateTime.MinValue. If both fail they compare equal
                // and no deadline change is flagged.
                DateTime.TryParse((string)Request.Form["deadline"], out formTime);
                DateTime sysTime;
                DateTime.TryParse((string)Request.Form["deadlinesystem"], out sysTime);
                if (formTime != sysTime)
                {
                    submitModel.BlocksChanged = "deadline";
                }
            }
            // The card shows a task's deadline to the minute: posted back unchanged, it is the stored one (a service level's has seconds).
            else if (submitModel.Deadline == task.Deadline?.AddTicks(-(task.Deadline.Value.Ticks % TimeSpan.TicksPerMinute)))
                submitModel.Deadline = task.Deadline;

            try
            {
                // Locks the form for other viewers through the posting connection. Both the
                // success and the failure path unlock it.
                TaskFormHub.LockTaskFormByUser(_hub, task.Id, RequestHelper.QueryForm(Request, "taskFormConnectionId"), identity);

                // The requested status is remembered before UpdateTask, because the error path
                // resets the submit model's status.
                NewStatusId = submitModel.StatusId;
                var result = await this._taskService.UpdateTask(this._dc, task, TaskSubmitEnums.SubmitFrom.Portal, submitModel, principal, oldBrowser);
                try
                {
                    // Failing to store the complex-order exceptions is ignored, so it cannot fail
                    // a save that has already succeeded.
                    TempData["ComplexOrderExceptions"] = result.ComplexOrderExceptions;
                }
                catch { }

                // On success, the unlock passes the changed blocks and whether the task changed,
                // so other open forms can react.
                TaskFormHub.UnlockTaskFormByUser(_hub, task.Id, RequestHelper.QueryForm(Request, "taskFormConnectionId"), identity.Id, identity.Name, identity, result.Task.ChangesObserver.ChangedBlocks, TaskFormHub.CheckIsChangeTask(submitModel.Changed, task.Changed));

                // A derived controller can override AfterSaveTask to return its own result. The
                // default null falls through to the redirects below.
                var afterSaveResult = AfterSaveTask(_dc, task, id <= 0, principal);
                if (afterSaveResult != null)
                    return afterSaveResult;
                
            }
            catch (Exception ex)
            {
                // The unlock on failure carries no change information, since nothing was saved.
                TaskFormHub.UnlockTaskFormByUser(_hub, task.Id, RequestHelper.QueryForm(Request, "taskFormConnectionId"), identity.Id, identity.Name, identity);
                ViewData["Exceptions"] = new List<Exception>() { ex };
                int maxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5;
                int maxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5;

                // The view model is built for the status before the save, while errorVm.StatusId
                // below restores the user's choice. A task in status 3 saved toward 5 shows the
                // status-3 form with 5 selected.
                submitModel.StatusId = StatusIdBeforeError;

                // The connection is opened explicitly before a transaction is begun on it.
                if (_dc.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                    _dc.Database.GetDbConnection().Open();

                if (task.Id > 0)
                {
                    // The reload runs inside a read-committed transaction that is disposed without
                    // commit; it is used only to read.
                    using (_dc.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        _dc.Entry(task).Reload();
                    }
                }

                var errorVm = await _taskService.GetTaskViewModelAsync(_dc, task, null, submitModel, principal, error: true, maxExecutors: maxExecutors, maxObservers: maxParticipants);
                // Recognises the deadline-limit error by comparing message text. In that case the
                // deadline shown reverts to the newest history record's, and First throws if the
                // task has no history.
                if (ResourceHelper.GeneralResource("Task.DeadlineChangeLimitExceeded") == ex.Message)
                    errorVm.Deadline = _dc.TaskHistories.Where(tsk => tsk.TaskId == task.Id).OrderByDescending(x => x.Id).First().Deadline;

                errorVm.StatusId = NewStatusId;
                return View("TaskView", errorVm);
            }

            if (returnAfterSave == true)
            {
                // Only an explicit true returns to the list. Null or false opens the saved task.
                return RedirectToAction("Index", "Task");
            }
            
            return RedirectToAction("View", new { id = task.Id });
        }

        /// <summary>
        /// Extension point run after a successful save. It returns null unless overridden, so Save
        /// continues with its own redirect.
        /// </summary>
        [NonAction]
        protected virtual ActionResult AfterSaveTask(AlraNixDataContext dc, Task task, bool create, [FromServices]IAlraNixPrincipal principal) => null;

        [HttpGet]
        public async Task<ActionResult> Create(int serviceId, int typeId, int? parentId, int? childId, int?[] assetIds, string description, PushedTaskViewModel pushedTaskViewModel, int? copyTaskId, int? creatorId = null, int? issuerId = null, string tlId = null)
        {
            var principal = this.User as IAlraNixPrincipal;
            var controllers = SettingsService.GetTaskTypeControllerDictionary();
            // Same type-based redirect as View. Only serviceId, typeId, parentId, description and
            // tlId are forwarded.
            if (this.ControllerContext.RouteData.Values["controller"].ToString().ToUpperInvariant() == "TASK" && controllers.ContainsKey(typeId))
            {
                var controllerName = controllers[typeId];
                return this.RedirectToAction("Create", controllerName, new { serviceId = serviceId, typeId = typeId, parentId = parentId, description = description, tlId = tlId});
            }
 

            // Prefills the description from a task lifetime comment named by the encoded tlId. A
            // decoded value that does not parse gives 0, matches nothing and sets the description
            // to null. Any exception keeps the description as passed.
            if (!string.IsNullOrWhiteSpace(tlId))
            {
                try
                {
                    int tlIdValue;
                    int.TryParse(FormatHelper.DecodeRsa(tlId), out tlIdValue);
                    description = await _dc.TaskLifetimes.Where(s => s.Id == tlIdValue && s.Comments != null).Select(s => s.Comments).FirstOrDefaultAsync();
                    pushedTaskViewModel.Description = description;
                }
                catch
                {
                }
            }

            // Seed values for the new task's view model, including its parent and child links.
            var nestedTaskParameter = new TaskSubmitModel { ServiceId = serviceId, TypeId = typeId, ParentId = parentId, ChildId = childId, Description = description };

            if (creatorId.HasValue)
            {
                nestedTaskParameter.CreatorId = creatorId.Value;
            }

            int maxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5;
            int maxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5;

            try
            {
                
                // A new Task plus an optional copyTaskId lets the service prefill the form from an
                // existing task.
                var createVm = await _taskService.GetTaskViewModelAsync(_dc, new Task(), copyTaskId, nestedTaskParameter, principal, error: false, maxExecutors: maxExecutors, maxObservers: maxParticipants);
                if (pushedTaskViewModel != null)
                {
                    // Values pushed in with the request are merged over the built model.
                    pushedTaskViewModel.MergeValues(createVm);
                }

                return GetTaskActionResult(createVm, m => View("TaskView", m));
            }
            catch (ExternalServiceException ex)
            {
                // Only ExternalServiceException is handled, by redirecting to the address it
                // carries. Other exceptions propagate.
                return this.Redirect(ex.RedirectUrl);
            }
        }
    }
}
