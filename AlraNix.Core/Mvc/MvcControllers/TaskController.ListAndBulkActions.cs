/*
 * Serves the task list pages and their AJAX endpoints: the main list and the reference list, bulk
 * changes of priority, status, executors and executor group, comments, read marks, deletion,
 * merging and parenting, Excel export, column and filter setup, saved configurations and
 * suggestion search. Most actions receive a TableState bound by TableStateModelBinder under a key
 * such as "list" or "reprotlist". They hand it, with the data context _dc and the current
 * principal, to _taskTableService or _tableStateService, then render a named view or return JSON.
 * Most write actions wrap the service call in try/catch and turn any exception into a JsonMessage;
 * the status and comment actions also map AlraNixWebException to a localized privileges message.
 * Index and List first check that the signed-in user exists and is not archived, and redirect to
 * logout otherwise.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using SqlException = System.Data.Common.DbException;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlraNix.Mvc.MvcControllers
{
    [PermissionAuthorize]
    public partial class TaskController : Controller
    {

        /// <summary>
        /// Main list page. It reloads the user from the database, refreshes the principal when the
        /// name or permissions have drifted, and then builds the index model with that principal.
        /// The final true selects the list mode; Report makes the same call with false.
        /// </summary>
        [HttpGet]
        [ResponseCache(CacheProfileName = "NoStore")]
        public async Task<ActionResult> Index([TableStateModelBinder(ActionKey = "list", FilterIndependentKeys = "tb_serviceid")] TableState tableState)
        {
            var principal = User as IAlraNixPrincipal;
            // A missing principal or identity falls back to id 0 before the lookup.
            var identityId = (principal?.Identity as IAlraNixIdentity)?.Id ?? 0;
            // Archived users are treated the same as missing ones, so they also end up at logout.
            var currentUser = await _dc.Users.FirstOrDefaultAsync(s => s.Id == identityId && !s.IsArchive);
            if (currentUser == null)
            {
                // The controller name for the redirect is made by removing "Controller" from the
                // class name, so LoginController becomes Login.
                return RedirectToAction(nameof(LoginController.Logout), nameof(LoginController).Replace(nameof(Controller), ""));
            }

            // Both permission lists are de-duplicated and sorted so that SequenceEqual compares
            // them as sets; e.g. [b, a, a] and [a, b] both become [a, b] and count as equal.
            var userRoles = _dc.GetPermissionsByRole(currentUser.RoleId).Distinct()
                .OrderBy(s => s).ToList();
            var curRoles = principal.Roles.Distinct().OrderBy(s => s).ToList();
            ReinitUserPermission.ReadSettings(_dc);
            // When the stored name or role permissions differ from the principal's, a new
            // principal is built from the database user and given to _userPersister with true. The
            // reassigned principal is then the one used to build the model below.
            if (currentUser.Name != principal.Identity.Name || !userRoles.SequenceEqual(curRoles))
            {
                principal = new AlraNixPrincipal(new AlraNixIdentity(currentUser, _dc), userRoles.ToArray());
                _userPersister.SetPrincipal(principal as AlraNixPrincipal, true);
            }

            var taskIndexView = await _taskTableService.GetTaskIndexViewModelAsync(_dc, tableState, principal, true);

            return View("Index", taskIndexView);
        }

        /// <summary>
        /// Reference list page. Unlike Index, it does not check the user first, and the principal
        /// is injected rather than read from User.
        /// </summary>
        public async Task<ActionResult> Report([TableStateModelBinder(ActionKey = "reprotlist", FilterIndependentKeys = "tb_serviceid")] TableState tableState, 
            [FromServices]IAlraNixPrincipal principal)
        {
            //Справка по заявкам - если указать фильтр "Показывать в справке по заявкам", то заявки в этом списке исключаются из общего списка заявок, т.е. будут считаться еще и как справочные.
            //Заявки для справки по заявкам: все заявки пользователя кроме заявок в статусах из свойства Отображать в работе и не показывать на первой странице (Вернулась на доработку, В работу). 
            //Если пользователь не имеет права работать с заявкой, в его списке отображаться не должна.
            var taskIndexView = await _taskTableService.GetTaskIndexViewModelAsync(_dc, tableState, principal, false);

            return View("Report", taskIndexView);
        }
        /// <summary>
        /// Table-only counterpart of Report. It uses the same "reprotlist" binder key and passes
        /// false where List passes true.
        /// </summary>
        public async Task<ActionResult> ReprotList([TableStateModelBinder(ActionKey = "reprotlist", FilterIndependentKeys = "tb_serviceid")] TableState tableState, [FromServices] IAlraNixPrincipal principal)
        {
            var taskTableView = await _taskTableService.GetTaskTableViewModelAsync(_dc, tableState, false, principal); // список работ
            return View("ReprotList", taskTableView);
        }

        /// <summary>
        /// Table part of the main list. Its user check only tests existence with AnyAsync, because
        /// the user entity itself is not needed here.
        /// </summary>
        public async Task<ActionResult> List([TableStateModelBinder(ActionKey = "list", FilterIndependentKeys = "tb_serviceid")] TableState tableState)
        {
            var principal = User as IAlraNixPrincipal;
            var identityId = (principal?.Identity as IAlraNixIdentity)?.Id ?? 0;
            var isUserExists = await _dc.Users.AnyAsync(s => s.Id == identityId && !s.IsArchive);
            if (!isUserExists)
            {
                return RedirectToAction(nameof(LoginController.Logout), nameof(LoginController).Replace(nameof(Controller), ""));
            }
            // The table model is built from the posted state before any save, so saving below does
            // not change the rows this response renders.
            var table = await _taskTableService.GetTaskTableViewModelAsync(_dc, tableState, true, principal);

            if (tableState.SaveFromPopup) // из выбора колонок сохраняем измененный TableState при открытии live
            {
                // Only requests flagged SaveFromPopup persist the state; other requests render the
                // table and leave any stored state untouched.
                _tableStateService.SaveState(_dc, tableState.SaveFilterParams, tableState, principal);
                table.TableData.TableState.StateId = tableState.StateId; // из базы в таблицу, чтобы сохранить state_id в случае нажатия на кнопку "Выбор колонок", так как саму tableState на страницу не передавал, и она потеряла ссылку на состояние.
            }

            return View("List", table);
        }

        /// <summary>
        /// Renders the search part straight from the bound TableState; no service is called.
        /// </summary>
        public ActionResult GetSearchPartView([TableStateModelBinder(ActionKey = "list", FilterIndependentKeys = "tb_serviceid")]
                                                TableState tableState, [FromServices]IAlraNixPrincipal principal)
        {
            return View("TableSearchPart", tableState);
        }

        /// <summary>
        /// Returns attribute data for the selected tasks within one service, filtered by the
        /// current principal inside the service.
        /// </summary>
        [HttpPost]
        public JsonResult GetTaskAttributes(int[] taskIds, int serviceId)
        {
            // When taskIds is null or empty, the service is not called and null is returned
            // instead of a JSON body.
            if (taskIds != null && taskIds.Any())
            {
                var principal = User as IAlraNixPrincipal;
                var attr = _taskService.GetTasksAttributes(_dc, taskIds, serviceId, principal);

                return Json(attr);
            }

            return null;
        }

        [HttpGet]
        public ActionResult GetPossiblePriorities(int taskId, [FromServices] IAlraNixPrincipal principal)
        {
            // The possible priorities for a single task are resolved for this principal and
            // rendered as a partial view.
            var possiblePriorities = _taskService.GetPossiblePriorities(_dc, taskId, principal);

            return View("PossiblePriorities", possiblePriorities);
        }

        /// <summary>
        /// Bulk priority change. Any exception, including a rights failure, comes back as a
        /// JsonMessage built from the exception, because there is no separate AlraNixWebException
        /// branch here.
        /// </summary>
        [HttpPut]
        public JsonResult ChangePriority(int[] taskIds, int priorityId,
                                         IAlraNixIdentity identity)
        {
            try
            {
                var description = _taskService.ChangeTasksPriorities(taskIds, priorityId, _dc, identity);

                return Json(new JsonMessage
                {
                    Description = description // если смена произошла на не все заявки - то всплывает ниже
                });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }

        }

        /// <summary>
        /// Lists the statuses a task may move to from statusId for this principal.
        /// </summary>
        [HttpGet]
        public ActionResult GetPossibleStatuses(int taskId, int statusId, bool? isMass, [FromServices] IAlraNixPrincipal principal)
        {
            var possibleStatuses = _taskService.GetPossibleStatuses(_dc, taskId, statusId, principal);
            // In bulk mode (isMass true), statuses flagged IsExternal or IsConcurrence are
            // dropped, while null or false keeps them all. For example, A (plain), B (IsExternal)
            // and C (IsConcurrence) leave only A.
            if (isMass == true)
            {
                possibleStatuses.Statuses = possibleStatuses.Statuses.Where(s => !s.IsExternal && !s.IsConcurrence);
            }
            return View("PossibleStatuses", possibleStatuses);
        }

        [HttpPut]
        public ActionResult GetViewAddComment(int taskId, int[] taskIds)
        {
            // The view reads the add-comment flag and the task id from ViewData rather than from a
            // model.
            ViewData["IsPossibilityAddComment"] = _taskService.GetPossibilityAddComment(taskId, taskIds);
            ViewData["TaskId"] = taskId;
            return View("AddCommentListTask");
        }

        /// <summary>
        /// Bulk status change. An AlraNixWebException is answered with an anonymous {success =
        /// false, message} object carrying the localized privileges text, not a JsonMessage, so the
        /// client receives two response shapes on failure.
        /// </summary>
        [HttpPut]
        public JsonResult ChangeTasksStatuses(int[] taskIds, int statusId, string comment,
                                              IAlraNixIdentity identity)
        {
            try
            {
                var description = _taskService.ChangeTasksStatuses(taskIds, statusId, comment, _dc, identity); // описание для заявки - сообщение, что произошла смена статуса, если есть комментарий - то с указанием статуса.
                return Json(new JsonMessage
                {
                    Description = description
                });
            }
            catch (AlraNix.Common.Exceptions.AlraNixWebException)
            {
                return Json(
                     new
                     {
                         success = false,
                         message = ResourceHelper.GeneralResource("Errors.NotEnoughPriveleges")
                     });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

        #region [ Одиночное ]
        [HttpPut]
        public JsonResult ChangeTaskStatus(int taskId, int statusId, string comment,
                                             IAlraNixIdentity identity)
        {
            try
            {
                var status=_taskService.ChangeTaskStatus(taskId, statusId, comment, _dc, identity);
                // A status flagged IsConcurrence or IsExternal sends the client to "View", and any
                // other status to "List". For example, an external status returns viewAction =
                // View together with the task and status ids.
                var viewAction = status.IsConcurrence || status.IsExternal ? "View" : "List";
                return Json(new JsonMessage { Data = new { taskId, statusId, viewAction } });
            }
            catch (AlraNix.Common.Exceptions.AlraNixWebException)
            {
                return Json(
                     new
                     {
                         success = false,
                         message = ResourceHelper.GeneralResource("Errors.NotEnoughPriveleges")
                     });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

        /// <summary>
        /// Adds one comment for a task and a set of tasks. Unlike the other write actions, _dc is
        /// not passed to the service. On success the client is always pointed at List.
        /// </summary>
        [HttpPut]
        public JsonResult AddComentTaskList(int taskId, int[] taskIds, string comment,
                                              IAlraNixIdentity identity)
        {
            try
            {
                _taskService.AddComentTaskList(taskId, taskIds, comment, identity);
                return Json(new JsonMessage { Data = new { viewAction = "List" } });
            }
            catch (AlraNix.Common.Exceptions.AlraNixWebException)
            {
                return Json(
                     new
                     {
                         success = false,
                         message = ResourceHelper.GeneralResource("Errors.NotEnoughPriveleges")
                     });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

        /// <summary>
        /// Has no try/catch, so a service exception leaves the action unhandled instead of becoming
        /// a JsonMessage. Success returns an empty body.
        /// </summary>
        [HttpPut]
        public ActionResult MarkTasksAsRead(int[] taskIds, IAlraNixIdentity identity)
        {
            _taskService.MarkTasksAsRead(taskIds, _dc, identity);
            return new EmptyResult();
        }
        #endregion [ Одиночное ]

        /// <summary>
        /// Assigns executors to many tasks in one service.
        /// </summary>
        [HttpPut]
        public JsonResult SaveExecutorsToManyTask(int[] taskIds, int[] executorIds, int serviceId, IAlraNixIdentity identity)
        {
            try
            {
                var description = _taskService.SaveExecutorsToManyTask(taskIds, executorIds, serviceId, _dc, identity);

                // IsOk is true only when the description is null, empty or whitespace. Any text
                // from the service, such as the note about tasks that were not changed, turns the
                // response into a failure.
                return Json(new JsonMessage
                {
                    IsOk = string.IsNullOrWhiteSpace(description),
                    Description = description // если смена произошла на не все заявки - то всплывает ниже
                });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

        /// <summary>
        /// Same contract as SaveExecutorsToManyTask, but with a single executor group id instead of
        /// a list of executors.
        /// </summary>
        [HttpPut]
        public JsonResult SaveExecutorGroupToManyTask(int[] taskIds, int executorGroupId, int serviceId, IAlraNixIdentity identity)
        {
            try
            {
                var description = _taskService.SaveExecutorGroupToManyTask(taskIds, executorGroupId, serviceId, _dc, identity);

                return Json(new JsonMessage
                {
                    IsOk = string.IsNullOrWhiteSpace(description),
                    Description = description // если смена произошла на не все заявки - то всплывает ниже
                });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }


        #region [ Excel ]

        /// <summary>
        /// Excel export with two modes. A tokenreport value from the query or form, matched in any
        /// letter case, fetches a prepared stream and ignores the bound state. Otherwise a workbook
        /// is built from the bound TableState and the principal.
        /// </summary>
        public async Task<ActionResult> Excel([TableStateModelBinder] TableState tableState, IAlraNixPrincipal principal)
        {
            var requestToken = RequestHelper.QueryFormIgnoreCase(Request, "tokenreport");

            Stream excel = null;
            // Any non-null token takes the lookup path; only a missing token falls through to
            // building the workbook.
            if (requestToken != null)
            {
                excel = _taskTableService.GetExcelStreamByToken(requestToken);
            }
            else
            {
                excel = await _taskTableService.ExcelAsync(tableState, principal);
                if (tableState.SaveFromPopup) // из выбора колонок сохраняем измененный TableState при Excel
                {
                    _tableStateService.SaveState(_dc, tableState.SaveFilterParams, tableState, principal);
                }
            }

            // FileStreamResult writes the stream to the response and disposes it afterwards; both
            // paths download as export.xlsx with the spreadsheet content type.
            return new FileStreamResult(excel, @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                FileDownloadName = "export.xlsx"
            };
        }

        /// <summary>
        /// Export of the reference list. It has no token path, unlike Excel, and binds with the
        /// "reprotlist" key without FilterIndependentKeys.
        /// </summary>
        public async Task<ActionResult> ReportExcel([TableStateModelBinder(ActionKey = "reprotlist")] TableState tableState, IAlraNixPrincipal principal)
        {
            { //Справка по заявкам - если указать фильтр "Показывать в справке по заявкам", то заявки в этом списке исключаются из общего списка заявок, т.е. будут считаться еще и как справочные.
                //Заявки для справки по заявкам: все заявки пользователя кроме заявок в статусах из свойства Отображать в работе и не показывать на первой странице (Вернулась на доработку, В работу). 
                //Если пользователь не имеет права работать с заявкой, в его списке отображаться не должна.
                // The reference list is built with no default service (Report), so its Excel is too.
                var excel = await _taskTableService.ExcelAsync(tableState, principal, isNeedDefaultService: false);
                if (tableState.SaveFromPopup) // из выбора колонок сохраняем измененный TableState при Excel
                {
                    _tableStateService.SaveState(_dc, tableState.SaveFilterParams, tableState, principal);
                }

                return new FileStreamResult(excel, @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                {
                    FileDownloadName = "export.xlsx"
                };
            }
        }
        #endregion [ Excel ]

        #region [ Колонки ]
        [HttpGet]
        public ActionResult LoadColumns([TableStateModelBinder] TableState tableState)
        {
            var principal = User as IAlraNixPrincipal;
            // The view receives the same tableState object after InitTaskTableColumns has run on
            // it with the current principal.
            _taskTableService.InitTaskTableColumns(_dc, tableState, principal);
            return View("Columns", tableState);
        }
        #endregion [ Колонки ]

        #region [ Фильтр ]
        /// <summary>
        /// Загрузка всего блока фильтра.
        /// </summary>
        /// <param name="tableState"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult LoadFilter([TableStateModelBinder(ActionKey = "list", FilterIndependentKeys = "tb_serviceid")] TableState tableState)
        {
            var principal = User as IAlraNixPrincipal;
            // The filter is built from the bound "list" state, so reopening it shows the values
            // the user already chose.
            var filter = _taskTableService.GetTaskInitFilter(_dc, tableState, principal);
            filter.Name = null; // разведение списка и справочника

            return View("Filter", filter);
        }
        #endregion [ Фильтр ]

        #region [ Сохранение конфигурации ]
        [HttpPost]
        public async Task<ActionResult> SaveState([TableStateModelBinder(ActionKey = "list")] TableState tableState,
            SaveStateFilterView model, [FromServices] IAlraNixPrincipal principal)
        {
            try
            {
                // The posted SaveStateFilterView decides what is stored alongside the bound table
                // state.
                _tableStateService.SaveState(_dc, model, tableState, principal);
            }
            catch (Exception ex)
            {
                // A failed save does not fail the request. The exception text is kept under the
                // "Global" model-state key so the re-rendered page can show it.
                ModelState.AddModelError("Global", ex.Message);
            }
            // The list is shown again with its saved filters, or with the message why the filter was not saved.
            return View("Index", await _taskTableService.GetTaskIndexViewModelAsync(_dc, tableState, principal, true));
        }
        [HttpPost]
        public ActionResult LoadSavedStates([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal)
        {
            // Saved configurations for this table and principal, rendered as the SavedStates
            // partial.
            var state = _taskTableService.GetSavedStates(_dc, tableState, principal);
            return View("SavedStates", state);
        }

        [HttpGet]
        public ActionResult ShowSaveState([TableStateModelBinder(ActionKey = "list")] TableState tableState)
        {
            var principal = User as IAlraNixPrincipal;
            // Same data as LoadSavedStates, but rendered with the SaveFilter view and with the
            // principal taken from User.
            var state = _taskTableService.GetSavedStates(_dc, tableState, principal);
            return View("SaveFilter", state);
        }

        [HttpPost]
        public async Task<ActionResult> DeleteState(int id, [TableStateModelBinder(ActionKey = "list")] TableState tableState, [FromServices] IAlraNixPrincipal principal)
        {
            // The literal "task" is passed with the id, and the Index model is then rebuilt from
            // the same bound state, as SaveState does.
            _tableStateService.DeleteState(_dc, id, "task");
            return View("Index", await _taskTableService.GetTaskIndexViewModelAsync(_dc, tableState, principal, true));
        }
        #endregion [ Сохранение конфигурации ]

        #region [ Сохранение полей размера и перетаскивания ]
        /// <summary>
        /// This action and the two below store or clear per-user grid layout (column widths, order)
        /// keyed by identity.Id and return an empty body.
        /// </summary>
        public ActionResult SaveColumnResizeGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, [FromServices] IAlraNixIdentity identity)
        {
            _tableStateService.SaveColumnResizeGridState(tableState, identity.Id);
            return new EmptyResult();
        }

        public ActionResult ClearColumnResizeGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, [FromServices] IAlraNixIdentity identity)
        {
            _tableStateService.ClearColumnResizeGridState(tableState, identity.Id);
            return new EmptyResult();
        }

        public ActionResult SaveColumnReorderGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, [FromServices] IAlraNixIdentity identity)
        {
            _tableStateService.SaveColumnReorderGridState(tableState, identity.Id);
            return new EmptyResult();
        }
        #endregion [ Сохранение полей размера и перетаскивания ]

        /// <summary>
        /// Task hint for a popup. It creates its own AlraNixDataContext instead of using _dc, and
        /// GetTaskHintView reads through that context. withoutmark is passed straight through and
        /// defaults to false.
        /// </summary>
        [HttpGet]
        public ActionResult GetTaskDetails(int id, [FromServices] IAlraNixPrincipal principal, bool withoutmark = false)
        {
            var dcContext = new AlraNixDataContext();
            var identity = (IAlraNixIdentity)principal.Identity;

            var model = _taskService.GetTaskHintView(id, withoutmark, dcContext, identity);

            return View("TaskDetails", model);
        }

        /// <summary>
        /// Returns recent lifetime comments as JSON. If the model, its lifetime view or its list is
        /// null, the ?. chain yields null JSON instead of throwing.
        /// </summary>
        [HttpGet]
        public JsonResult GetTaskLifetime(int id)
        {
            var dcContext = new AlraNixDataContext();
            // The identity comes from User here, not from an injected principal.
            var identity = (IAlraNixIdentity)(User as IAlraNixPrincipal).Identity;

            var model = _taskService.GetTaskHintView(id, false, dcContext, identity);

            // Only entries with comments are kept: public ones, or all of them when the role type
            // is Executor. The newest 10 are returned, with the "[SYSTEM]" marker removed and the time
            // converted to the user's time zone.
            return Json(model?.TaskLifetimeView?.TaskLifetimes?
                .Where(s => !string.IsNullOrWhiteSpace(s.Comments) &&
                            (s.IsPublic || model.TaskLifetimeView.RoleTypeId == (int)Domain.Enums.RoleType.Executor))
                .OrderByDescending(s => s.Changed).Take(10)
                .Select(s => new {
                    text = s.Comments.Replace("[SYSTEM]", ""),
                    userName = s.UserName,
                    date = s.Changed.ConvertToTimeZone(model.TimeZoneId).ToString("dd.MM.yyyy, HH:mm")
                }).ToList());
        }

        /// <summary>
        /// Compact hint. It uses the shared _dc, passes withoutmark as true, and asks for the last
        /// 5 comments through the options dictionary key "LastCommentsCount".
        /// </summary>
        [HttpGet]
        public ActionResult GetTaskDetailsTopFive(int id, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            var model = _taskService.GetTaskHintView(id, true, _dc, identity, new Dictionary<string, object> { { "LastCommentsCount", 5 } });

            return View("TaskDetails", model);
        }

        [HttpPost]
        public ActionResult Delete(int[] ids, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            try
            {
                // The service returns the ids it could not delete, and an empty array means every
                // task was deleted.
                var result = _taskService.Delete(ids, identity);
                if (result.Length != 0)
                {
                    // Duplicate failed ids are collapsed and joined with ", "; e.g. [7, 7, 12]
                    // gives "7, 12".
                    var failids = $@"{string.Join(", ", result.Distinct().ToArray())}";
                    // A list of 90 characters or more is cut to its first 87 characters plus
                    // "...", so the shortened text is exactly 90 characters long.
                    if (failids.Length >= 90)
                    {
                        failids = failids.Substring(0, 87);
                        failids += "...";
                    }

                    // The failed ids fill the localized message's single format argument. The
                    // general catch below turns this exception into the JSON error.
                    throw new Exception(string.Format(ResourceHelper.GeneralResource("Task.NotEnoughtRights"), failids));
                }
            }
            catch (SqlException exc)
            {
                // SqlException is an alias for DbException, so any provider's database error is
                // wrapped by SqlExceptionHelper before being returned.
                return Json(new JsonMessage(SqlExceptionHelper.WrapException(exc)));
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            {
                return Json(new JsonMessage(SqlExceptionHelper.WrapException(ex)));
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }

            // Reached only when nothing was thrown, meaning every requested task was deleted.
            return Json(new JsonMessage(true));
        }

        [HttpGet]
        public ActionResult GetTaskTreeView(int id, [FromServices] IAlraNixIdentity identity, bool isParentMode = false)
        {
            // isParentMode defaults to false and is passed unchanged to the service, which builds
            // the tree model.
            var model = _taskService.GetTaskTreeView(id, isParentMode, _dc, identity);

            return View("TaskTree", model);
        }

        [HttpPost]
        public ActionResult Merge(int[] ids, int parentId, [FromServices] IAlraNixPrincipal principal)
        {
            try
            {
                // parentId is removed from ids so the parent is not passed as one of its own
                // children; e.g. ids [3, 5, 8] with parentId 5 become [3, 8].
                if (ids.Contains(parentId))
                {
                    ids = ids.Where(val => val != parentId).ToArray();
                }

                // Every remaining id is merged under parentId in a single service call.
                _taskService.MergeToParent(ids, parentId, _dc, principal);

                return Json(new JsonMessage(true));
            }
            catch (SqlException exc)
            {
                return Json(new JsonMessage(SqlExceptionHelper.WrapException(exc)));
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            {
                return Json(new JsonMessage(SqlExceptionHelper.WrapException(ex)));
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

		[HttpPost]
		public ActionResult SetParent(int[] ids, int parentId, [FromServices] IAlraNixPrincipal principal)
		{
			try
			{
                // Same removal of the parent from its own children as in Merge.
                if (ids.Contains(parentId))
                {
                    ids = ids.Where(val => val != parentId).ToArray();
                }

                // Binds each id in its own BindTask call, so an exception stops the loop, later
                // ids are not bound, and the error is returned as JSON.
                foreach (var id in ids)
                {
					_taskService.BindTask(id, parentId, _dc, principal, true);
                }

				return Json(new JsonMessage(true));
			}
			catch (SqlException exc)
			{
				return Json(new JsonMessage(SqlExceptionHelper.WrapException(exc)));
			}
			catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
			{
				return Json(new JsonMessage(SqlExceptionHelper.WrapException(ex)));
			}
			catch (Exception exc)
			{
				return Json(new JsonMessage(exc));
			}
		}

		[HttpGet]
		public JsonResult NewSearch(string q, int top, string queryType, [FromServices] IAlraNixPrincipal principal)
		{
			// The client expects the results under a "suggestions" property; q, top and queryType
			// are passed on unchanged.
			return Json(new { suggestions = _taskService.NewSearchSuggestions(_dc, q, top, queryType, principal) });
		}

        #region [ Дерево сервисов ]

        #region [ Забрать заявки ]
        /// <summary>
        /// Returns tasks of one service that can be taken, with skipCount and isElect passed to
        /// GetTakeService. The injected principal is named identity here. Errors come back as a
        /// JsonMessage.
        /// </summary>
        [HttpPut]
        public JsonResult TakeListService(int serviceId, int skipCount, bool isElect, [FromServices] IAlraNixPrincipal identity)
        {
            try
            {
                var model = _taskTableService.GetTakeService(_dc, identity, serviceId, isElect, skipCount);

                return Json(new JsonMessage { Data = model });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }
        [HttpPut]
        public JsonResult SearchServiceTask(int serviceId, string q, [FromServices] IAlraNixPrincipal identity)
        {
            try
            {
                // Unlike TakeListService, SearchService is given no data context.
                var model = _taskTableService.SearchService(identity, serviceId, q);

                return Json(new JsonMessage { Data = model });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }
        #endregion [ Забрать заявки ]

        #endregion [ Дерево сервисов ]
    }
}
