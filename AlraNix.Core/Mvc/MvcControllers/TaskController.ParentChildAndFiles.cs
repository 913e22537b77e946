/*
 * Serves task-card endpoints: current-user data, the mass-incident flag, locked comment editing,
 * search and binding of parent and child tasks, evaluation, and download and upload of task files.
 * Most actions hand the shared `_dc` context and the caller's principal to `_taskService`, and
 * turn exceptions into a `JsonMessage` for the client. The bind, unbind and evaluate actions read
 * the stored `Changed` timestamp before calling the service and compare it with the value the
 * client sent, to decide which timestamp to send back. The upload and drop-zone actions open their
 * own `AlraNixDataContext` and check the file-field rights before doing anything.
 */
using AlraNix.Common;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using AlraNix.Security;
using Microsoft.Extensions.Configuration;


namespace AlraNix.Mvc.MvcControllers
{
    using Common.Exceptions;
    using Common.Enums;
    using Common.Helpers;
    using Domain.Services;
    using Domain.ViewModels;
    using Helpers;
    using Microsoft.IdentityModel.Tokens;
    using System;
    using System.Linq;
    using System.Security.Principal;
    using LinqKit;
    using System.Threading.Tasks;
    using AngleSharp.Common;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Newtonsoft.Json;
    using System.Security.Claims;
    using Microsoft.Extensions.Caching.Memory;
    using System.Xml.Linq;

    [PermissionAuthorize]
    public partial class TaskController : Controller
    {

        [HttpGet]
        public JsonResult GetCurrenUserData(IAlraNixIdentity identity)
        {
            // The projection fetches only the fields the client needs. `HashId` is the user's id,
            // formatted with the invariant culture and then passed through
            // `FormatHelper.EncodeRsa`. When no user has this id, `FirstOrDefault` yields null and
            // null is what gets serialized.
            var curruentUserData = _dc.Users.Where(u => u.Id == identity.Id)
                .Select(u => new
                {
                    u.Id,
                    u.Name,
                    CompanyName = u.Company.Name,
                    HashId = FormatHelper.EncodeRsa(u.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                }).FirstOrDefault();

            return Json(curruentUserData);
        }

        [HttpPost]
        public JsonResult CanAssignSelfExecutor(IAlraNixIdentity identity, int taskId)
        {
            // The boolean is wrapped in an anonymous object, so the client reads it as the
            // `result` property.
            var result = _taskService.CanAssignSelfExecutor(_dc, taskId, identity);

            return Json(new
            {
                result
            });
        }

        [HttpPost]
        public JsonResult ChangeMassIncidentsProperty(int taskId, [FromServices] IAlraNixPrincipal principal)
        {
            // `First` throws when no task has this id. Because the call sits before the try, that
            // exception is not turned into a `JsonMessage`.
            var task = _dc.Tasks.First(t => t.Id == taskId);
            // The new value is the inverse of the stored flag: a task stored as false is set to
            // true. That value is returned in `Data` so the client can show the new state.
            var massIncidents = !task.MassIncidents;
            try
            {
                _taskService.SetMassIncidents(task, massIncidents, _dc, principal);
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }

            return Json(new JsonMessage { Data = massIncidents });
        }

        [HttpGet]
        public JsonResult UsersNotOnService(int taskId, int newServiceId,
            [FromServices] IAlraNixPrincipal principal)
        {
            try
            {
                // Only the `Data` of the service result is passed on; anything else the service
                // returns is not sent to the client.
                var result = _taskService.GetUsersNotOnService(_dc, taskId, newServiceId);
                return Json(new JsonMessage { Data = result.Data });
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }

        [HttpPost]
        public JsonResult EditComment(int id, string comment, DateTime changed, int version, bool managedInTime, [FromServices] IAlraNixIdentity identity)
        {
            try
            {
                //ограничиваем доступ на редактирование одновременной задачей
                TaskFormHub.LockTaskFormByUser(_hub, id, RequestHelper.QueryForm(Request, "taskFormConnectionId"), identity);

                // The edit runs between the lock and the unlock. The `taskFormConnectionId` form
                // value tells the hub which open form holds the lock.
                var result = _taskService.EditLastComment(_dc, identity, id, comment, changed, version, managedInTime);

                // `result.IsOk` tells the hub whether the edit succeeded. The catch branch unlocks
                // with false, so the lock is released on both paths.
                TaskFormHub.UnlockTaskFormByUser(_hub, id, RequestHelper.QueryForm(Request, "taskFormConnectionId"), identity.Id, identity.Name, identity, null, result.IsOk);

                return Json(result);
            }
            catch (Exception ex)
            {
                TaskFormHub.UnlockTaskFormByUser(_hub, id, RequestHelper.QueryForm(Request, "taskFormConnectionId"), identity.Id, identity.Name, identity, null, false);

                return Json(new JsonMessage(ex));
            }
        }

        [HttpGet]
        public ActionResult BindTicketDialog()
        {
            return View("TaskBindTicketDialog");
        }

        [HttpGet]
        public ActionResult MergeTicketDialog()
        {
            return View("TaskMergeTicketDialog");
        }


        [HttpPost]
        public JsonResult GetTicketsByIds(int[] ids, [FromServices] IAlraNixPrincipal principal, bool reversed = false)
        {
            // An empty id array returns the not-found message at once, without calling the
            // service.
            if (ids.Length == 0)
            {
                return Json(new JsonMessage(new Exception(ResourceHelper.GeneralResource("Task.SearchTaskNotFound"))));
            }
            try
            {
                var message = _taskService.GetTasksByIds(ids, _dc, principal, reversed);
                return Json(message);
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }

        [HttpPost]
        public JsonResult SearchParentTask(string search, int taskId, string[] columns, [FromServices] IAlraNixPrincipal principal, bool isFullTextSearch = true, bool searchById = true)
        {
            // A null or empty column list gets an error message before any search runs, because
            // the service needs at least one column to search.
            if (columns == null || !columns.Any())
            {
                return Json(new JsonMessage(new Exception(ResourceHelper.GeneralResource("Task.SearchColumnNotFound"))));
            }
            try
            {
                var message = _taskService.SearchParentTask(
                    search: search,
                    taskId: taskId,
                    searchById: searchById,
                    columns: columns,
                    isFullTextSearch: isFullTextSearch,
                    dc: _dc,
                    principal: principal);

                return Json(message);
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }

        [HttpGet]
        public async Task<ActionResult> GetTaskChildren(int id, [FromServices] IAlraNixPrincipal principal, bool showsiblings = false)
        {
            // An unknown task id ends in a 404 through `AlraNixWebException`.
            var model = _dc.Tasks.FirstOrDefault(t => t.Id == id);

            if (model == null)
            {
                throw new AlraNixWebException(404);
            }

            var submitModel = new TaskSubmitModel
            {
                Id = id,
                ShowSiblingsTask = showsiblings
            };
            // The executor and observer limits come from the configuration keys `maxExecutors` and
            // `maxParticipants`. When a key is missing, the null falls back to 5.
            var message = await _taskService.GetTaskViewModelAsync(_dc, model, null, submitModel, principal, maxExecutors: _settingsService.GetFromConfiguration<int?>("maxExecutors")??5, maxObservers: _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5);

            return View("TaskChildren", message);
        }

        [HttpGet]
        public async Task<ActionResult> GetParentChild(int id, [FromServices] IAlraNixPrincipal principal)
        {
            var model = _dc.Tasks.FirstOrDefault(t => t.Id == id);

            if (model == null)
            {
                throw new AlraNixWebException(404);
            }

            var submitModel = new TaskSubmitModel
            {
                Id = id
            };
            
            // The model is built as in `GetTaskChildren` but without the siblings flag, and it is
            // rendered with the `ParentChild` view.
            var message = await _taskService.GetTaskViewModelAsync(_dc, model, null, submitModel, principal, maxExecutors: _settingsService.GetFromConfiguration<int?>("maxExecutors")??5, maxObservers: _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5);

            return View("ParentChild", message);
        }
        
        [HttpPost]
        public ActionResult BindToParent(int parentId, int id, DateTime changed, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;
            var uiChanged = changed;
            // `Changed` is read before `BindTask`, so it holds the stored value from before this
            // change. The rule below needs it non-null, because it uses `.Value`.
            var oldTaskChanged = _dc.Tasks.FirstOrDefault(t => t.Id == id).Changed;

            // The final argument is true here for the parent link, while `BindToChild` passes
            // false.
            _taskService.BindTask(id, parentId, _dc, principal, true);

            var dbChanged = _dc.Tasks.FirstOrDefault(t => t.Id == id).Changed;

            // If the client sent 10:00:00 and the stored value was 10:00:00.5, the gap of 0.5 s is
            // not over 1 s, so the fresh `dbChanged` is returned. If the stored value was 10:05,
            // the task had changed since the client loaded it, the gap is 300 s, and the older
            // stored value is returned instead.
            var lastChanged = Math.Abs((oldTaskChanged.Value - uiChanged).TotalSeconds) > 1 ? oldTaskChanged : dbChanged;

            // A plain form post (the Set parent page) goes back to the task, as Merge does.
            if (Request.Headers["X-Requested-With"] != "XMLHttpRequest")
            {
                // The redirect opens the task that was just bound, not its parent.
                return RedirectToAction("View", new { id });
            }

            // The timestamp is converted to the user's time zone and formatted with "G", the
            // general date and long time pattern of the current culture.
            return Json(new { changed = FormatHelper.ConvertToTimeZone(lastChanged.Value, identity.TimeZoneId).ToString("G") });
        }

        [HttpPost]
        public ActionResult UnbindTaskFromParent(int id, DateTime changed, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;

            var uiChanged = changed;

            // The value is captured before unbinding for the same one-second comparison used in
            // `BindToParent`.
            var oldTaskChanged = _dc.Tasks.FirstOrDefault(t => t.Id == id).Changed;

            _taskService.UnbindTaskFromParent(id, _dc, principal);

            var dbChanged = _dc.Tasks.FirstOrDefault(t => t.Id == id).Changed;

            // A gap over one second between the client's value and the stored one keeps the stored
            // value; otherwise the post-unbind value is returned.
            var lastChanged = Math.Abs((oldTaskChanged.Value - uiChanged).TotalSeconds) > 1 ? oldTaskChanged : dbChanged;

            // A plain form post (the Set parent page) goes back to the task, as Merge does.
            if (Request.Headers["X-Requested-With"] != "XMLHttpRequest")
            {
                return RedirectToAction("View", new { id });
            }

            return Json(new { changed = FormatHelper.ConvertToTimeZone(lastChanged.Value, identity.TimeZoneId).ToString("G") });
        }

        [HttpPost]
        public JsonResult BindToChild(int childId, int id, DateTime changed, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;

            var uiChanged =changed;

            var oldTaskChanged = _dc.Tasks.FirstOrDefault(t => t.Id == id).Changed;

            // The arguments mirror `BindToParent`: `id` first, then the other task, with the flag
            // set to false.
            _taskService.BindTask(id, childId, _dc, principal, false);

            var dbChanged = _dc.Tasks.FirstOrDefault(t => t.Id == id).Changed;

            var lastChanged = Math.Abs((oldTaskChanged.Value - uiChanged).TotalSeconds) > 1 ? oldTaskChanged : dbChanged;

            // This action has no redirect branch, so it always answers with JSON.
            return Json(new { changed = FormatHelper.ConvertToTimeZone(lastChanged.Value, identity.TimeZoneId).ToString("G") });
        }

        [HttpPost]
        public ActionResult EvaluateTask(int id, int evaluateId, string comment, DateTime changed, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;
            var uiChanged = changed;

            var task = _dc.Tasks.FirstOrDefault(t => t.Id == id);
            // A missing task answers with a failed `JsonMessage`, even for a plain form post.
            if (task == null)
                return Json(new JsonMessage(false));

            var oldTaskChanged = task.Changed;

            // The service returns an object whose `Changed` becomes the post-evaluation timestamp.
            var dbChanged = _taskService.EvaluateTask(_dc, task, evaluateId, comment, principal.Identity as IAlraNixIdentity).Changed;

            // Same one-second rule as in the bind actions: a stale client value returns the stored
            // pre-change timestamp.
            var lastChanged = Math.Abs((oldTaskChanged.Value - uiChanged).TotalSeconds) > 1 ? oldTaskChanged : dbChanged;

            // A plain form post (the card's evaluation form) goes back to the task.
            if (Request.Headers["X-Requested-With"] != "XMLHttpRequest")
            {
                return RedirectToAction("View", new { id });
            }

            // The formatted timestamp travels in `Data`, not in a `changed` property as it does in
            // the bind actions.
            return Json(new JsonMessage { IsOk = true, Data = FormatHelper.ConvertToTimeZone(lastChanged.Value, identity.TimeZoneId).ToString("G") });
        }

        public ActionResult GetTaskLifetimeShort(int id, int serviceId, [FromServices] IAlraNixPrincipal principal)
        {
            // The `true` argument and `serviceId` are passed straight to `GetLifetimeShortView`.
            var model = _taskService.GetLifetimeShortView(_dc, id, true, serviceId, principal);

            return View("TaskLifeTimeShort", model);
        }

        public ActionResult ViewLinkComment(int lifeId, [FromServices] IAlraNixPrincipal principal)
        {
            ViewData["LifeId"] = lifeId;

            var referer = Request.GetTypedHeaders().Referer;

            // For a referer ending in `/Task/View/5` and a `lifeId` of 42, the URL becomes
            // `/Task/View/5#linkdiscrition42`, which is an anchor on the referring page.
            ViewData["Url"] = string.Format("{0}#linkdiscrition{1}", referer.OriginalString, lifeId);

            return View("ViewCommentLink");
        }

        [HttpPost]
        public ActionResult MergeToParent(int parentId, int id, [FromServices] IAlraNixPrincipal principal)
        {
            _taskService.MergeToParent(id, parentId, _dc, principal);

            // Setting `id` to `parentId` makes the route values carry the parent's id, so the user
            // lands on the parent task after the merge.
            id = parentId;

            return RedirectToAction("View", new {id});            
        }

        [HttpGet]
        public ActionResult ChooseParentDialog()
        {
            // This reuses the bind-ticket dialog view.
            return View("TaskBindTicketDialog");
        }



        [HttpGet]
        public ActionResult ViewFile(int id, bool? save, [FromServices] IAlraNixPrincipal principal)
        {
            // Null means the service gave no file to this principal, which ends in a 403. `Item1`
            // is the file name and `Item2` is a stream.
            var fileTuple = _taskService.GetTaskFile(_dc, id, principal);

            if (fileTuple == null)
            {
                throw new AlraNixWebException((int)HttpStatusCode.Forbidden);
            }

            // The check lowercases the name first, so `Report.PDF` with no `save` value is served
            // inline as `application/pdf`. Any `save` value, even false, sends it as an
            // octet-stream download under its own name.
            if (fileTuple.Item1.ToLower().EndsWith(".pdf") && !save.HasValue)
            {
                return File(fileTuple.Item2, System.Net.Mime.MediaTypeNames.Application.Pdf);
            }
            return new FileStreamResult(fileTuple.Item2, System.Net.Mime.MediaTypeNames.Application.Octet) { FileDownloadName = fileTuple.Item1 };
        }

        [HttpGet]
        public ActionResult GetAllTaskFiles(int id, [FromServices] IAlraNixPrincipal principal)
        {
            // Null from the service gives a 403; otherwise the zip is sent under the fixed name
            // `archive.zip`.
            Stream stream = _taskService.GetAllTaskFiles(_dc, id, principal);

            if (stream == null)
            {
                throw new AlraNixWebException((int)HttpStatusCode.Forbidden);
            }
            
            return new FileStreamResult(stream, System.Net.Mime.MediaTypeNames.Application.Zip) { FileDownloadName = "archive.zip" };
        }

        [HttpGet]
        public ActionResult PasteScreenShotDialog(int taskId, bool? fromComment, [FromServices] IAlraNixPrincipal principal)
        {
            // The dialog view reads these values from `ViewBag`.
            ViewBag.TaskId = taskId;
            ViewBag.FromComment = fromComment;

            return View("PasteScreenShotDialog");
        }

        #region Файлы на вкладке Общее

        [HttpPost]
        public async Task<ActionResult> AddFilesOnCreateTask(int taskId, int serviceId, int typeId, int statusId, string taskToken, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;

            // A `taskId` of zero or below marks a task still being created; the flag goes into the
            // returned view model.
            bool create = taskId <= 0;
            var files = new List<TaskFile>();

            var taskModel = new SimplyfiedTaskViewModel { Id = taskId, ServiceId = serviceId, TypeId = typeId, StatusId = statusId };

            TaskFieldRights rights = null;
            try
            {
                // This action opens and disposes its own context here rather than using `_dc`.
                using (var dc = new AlraNixDataContext())
                {
                    dc.CommandTimeout = 0;
                    rights = await _taskService.GetTaskFileRights(taskModel, dc, principal);
                    // Files are handled only when the rights say Edit. Otherwise nothing is saved
                    // and the action returns an empty result.
                    if (rights != null && rights.DisplayType == FieldDisplayType.Edit)
                    {
                        int maxFileSize = 0;
                        // If the setting is missing or not a number, `TryParse` leaves
                        // `maxFileSize` at 0, and that 0 is what `GetPostedFileContent` receives.
                        int.TryParse(_settingsService.GetFromDatabase("maxfilesize"), out maxFileSize);

                        foreach (var file in Request.Form.Files)
                        {
                            if (file != null && !string.IsNullOrEmpty(file.FileName))
                            {
                                byte[] fileData = RequestHelper.GetPostedFileContent(file, maxFileSize);
                                // An empty file throws and ends the loop. Files earlier in the
                                // same request stay saved, because each one is committed on its
                                // own.
                                if (fileData.Length == 0)
                                {
                                    throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.EmptyFile"), Path.GetFileName(file.FileName)));
                                }

                                // JPEGs are detected by file name. For them, the bytes read above
                                // are replaced with data re-read from the upload stream with its
                                // orientation reset.
                                if (ImageHelper.GetImageFormat(file.FileName) == ImageFormat.Jpeg)
                                {
                                    fileData = ImageHelper.ResetImageOrientation(file.OpenReadStream()).ToArray();
                                }

                                // `TaskToken` links the file to a task that may not have an id
                                // yet; `DeleteFileAjax` relies on this token.
                                TaskFile taskFile = new TaskFile
                                {
                                    Created = DateTime.Now,
                                    CreatorId = identity.Id,
                                    Name = Path.GetFileName(file.FileName),
                                    Data = fileData,
                                    TaskToken = taskToken
                                };
                                // A name without a dot throws before `Add`, so this file is not
                                // saved, but files saved before it remain.
                                if (!taskFile.Name.Contains('.'))
                                {
                                    throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.FileMustHaveExtention"), taskFile.Name));
                                }

                                dc.TaskFiles.Add(taskFile);
                                // `SubmitChanges` runs once per file, so each file gets its id
                                // before it is added to the list the view shows.
                                dc.SubmitChanges();
                                files.Add(taskFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure shows the error view with the exception message. Nothing saved
                // earlier is removed.
                return View("NewMainFieldFilesError", ex.Message);
            }

            // The same rights check decides between the file list view and an empty result; after
            // a read failure `rights` is still null and the result is empty.
            if (rights != null && rights.DisplayType == FieldDisplayType.Edit)
            {
                var model = new TaskMainFieldFilesViewModel(create, taskId, files);
                return View("NewMainFieldFiles", model);
            }

            return new EmptyResult();
        }

        [HttpPost]
        public JsonResult DeleteFileAjax(int fileId, string taskToken)
        {
            // A file can be deleted only if its token matches and it is not yet attached to a task
            // (`TaskId` is null). A wrong token, or a file already attached, returns false.
            var file = _dc.TaskFiles.FirstOrDefault(tf => tf.Id == fileId && tf.TaskToken == taskToken && !tf.TaskId.HasValue);
            if (file != null)
            {
                _dc.TaskFiles.Remove(file);
                _dc.SubmitChanges();
                return Json(new JsonMessage(true));
            }

            return Json(new JsonMessage(false));
        }

        /// <summary>
        /// Показывает файловую зону, если установлены права на редактирование
        /// </summary>
        /// <param name="taskId">Task Id</param>
        /// <param name="serviceId">Service Id</param>
        /// <param name="typeId">Type Id</param>
        /// <param name="statusId">Status Id</param>
        /// <returns>Drop Zone для файлов</returns>
        [HttpPost]
        public async Task<ActionResult> GetFileDropZone(int taskId, int serviceId, int typeId, int statusId, [FromServices] IAlraNixPrincipal principal)
        {
            var taskModel = new SimplyfiedTaskViewModel { Id = taskId, ServiceId = serviceId, TypeId = typeId, StatusId = statusId };

            TaskFieldRights rights = null;
            using (var dc = new AlraNixDataContext())
            {
                // Rights are read in a context opened and disposed just for this call.
                rights = await _taskService.GetTaskFileRights(taskModel, dc, principal);
            }

            // With Edit rights the drop zone is rendered with the rights as its model; any other
            // display type returns an empty result.
            if (rights.DisplayType == FieldDisplayType.Edit)
            {
                return View("TaskFileDropZone", rights);
            }

            return new EmptyResult();
        }

        #endregion

        #region protected methods
        /// <summary>
        /// Заполение модели задачи данными из формы
        /// </summary>
        [NonAction]
        protected virtual async Task<TaskSubmitModel> PopulateTaskSubmitModelAsync(AlraNixDataContext dc, TaskSubmitModel submitModel)
        {
            // Form values are bound into `submitModel`, and the boolean result of
            // `TryUpdateModelAsync` is not checked.
            await TryUpdateModelAsync(submitModel);
            // Each checked file posts its id as DeletedFiles; the binder keeps only the first, the service reads them joined by commas.
            submitModel.DeletedFiles = Request.Form["DeletedFiles"].ToString();

            return submitModel;
        }
        #endregion

    }
}
