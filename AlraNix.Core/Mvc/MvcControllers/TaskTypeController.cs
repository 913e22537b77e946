/*
 * Serves the admin pages that list, view, create, save, copy, delete and reset task types, and
 * answers a text search over them. Most actions hand the work to TaskTypeService together with the
 * shared data context _dc. After Save and Copy change a type, the task-type and
 * main-field-permission caches are cleared, and the application-wide map from type Id to
 * controller name is rebuilt. Those steps run after the service call, so that later reads see the
 * stored result. The search opens its own context, builds a dynamic LINQ filter, and writes plain
 * text lines instead of a view.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AutoMapper;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Mvc.MvcControllers;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.MvcControllers
{
    /// <summary>
    /// Типы заявок
    /// </summary>
    [PermissionAuthorize]
    [Authorize(Roles = "edittasktypes")]
    [AllowedTariff("SaaS", "SaaSPlus")]
    public class TaskTypeController : TaskTypeStandartController
    {

        /// <summary>
        /// Passes the context and the service to the base controller, which exposes them to the
        /// actions below as _dc and TaskTypeService.
        /// </summary>
        public TaskTypeController(AlraNixDataContext dc, ITaskTypeListService taskTypeService) 
            :base(dc, taskTypeService)
        {
        }

        [HttpGet]
        public override ActionResult Index(IAlraNixPrincipal principal)
        {
            // Builds the same list model as Select but renders it with the Index view.
            var taskTypes = TaskTypeService.GetTaskTypeFullListModel(_dc, principal);
            return View("Index", taskTypes);
        }

        [HttpGet]
        public override ActionResult View(int id, IAlraNixPrincipal principal, string tab)
        {
            // FirstOrDefault gives null for an unknown id, which becomes a 404 through
            // AlraNixWebException.
            var taskType = _dc.TaskTypes.FirstOrDefault(t => t.Id == id);
            if (taskType == null)
                throw new AlraNixWebException((int) HttpStatusCode.NotFound);

            ViewBag.currentTab = tab;
            // The submit model carries only the Id, and GetViewModel gets false here, while Save's
            // error branch passes the posted model and true.
            var submitModel = new TaskTypeSubmitModel {Id = id};
            var viewModel = TaskTypeService.GetViewModel(_dc, taskType, submitModel, principal, false);
            return View("TaskTypeView", viewModel);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public override async Task<ActionResult> Save(int id, bool? returnAfterSave, IAlraNixPrincipal principal, string tab)
        {
            ViewBag.currentTab = tab;
            // An id of zero or less starts a new TaskType. This lookup sits outside the try, so a
            // failure here does not reach the error view below.
            var taskType = id > 0 ?  _dc.TaskTypes.First(x => x.Id == id) : new TaskType();
            ITaskTypeSubmitModel taskSubmitModel = TaskTypeService.GetTaskTypeSubmitModel(taskType);
            // The cast assumes GetTaskTypeSubmitModel returned a TaskTypeSubmitModel, which
            // PopulateTaskSubmitModelAsync then fills.
            taskSubmitModel = await PopulateTaskSubmitModelAsync(_dc, (TaskTypeSubmitModel)taskSubmitModel);
            try
            {
                string taskTypeSettingName = taskSubmitModel.Name; 
                // The name goes through ClearXXS twice. If the result is null or empty, the stored
                // name falls back to "TaskType".
                taskTypeSettingName = XSSHelper.ClearXXS(XSSHelper.ClearXXS(taskTypeSettingName));

                taskSubmitModel.Name = !string.IsNullOrEmpty(taskTypeSettingName) ? taskTypeSettingName : "TaskType";
                TaskTypeService.UpdateType(_dc, taskType, taskSubmitModel, principal);
                // The second argument tells AfterSaveTask whether the type is new. Any result it
                // returns is sent back only after the caches are cleared and the map is rebuilt.
                var redirectResult = AfterSaveTask(_dc, taskType, id <= 0, principal);
                _dc.ClearCacheTaskTypes();
                _dc.ClearCacheTaskMainFieldsPermissions();
                // The type-to-controller map that Task/Create and View read, as Copy rebuilds it.
                ResetCustomControllerDictionary(_dc);
                if (redirectResult != null) return redirectResult;
            }
            catch(Exception ex)
            {
                // The exception is passed to the view through ViewData. An existing entity is
                // reloaded to drop the changes the failed update left on it, while a new one (Id
                // 0) is rendered as it is.
                ViewData["Exceptions"] = new List<Exception>() { ex };
                if (taskType.Id > 0)
                    _dc.Entry(taskType).Reload();
                var viewModel = TaskTypeService.GetViewModel(_dc, taskType, taskSubmitModel, principal, true);
                return View("TaskTypeView", viewModel);
            }
            // Only an explicit true goes back to the list. Null or false reopen the saved type on
            // the same tab.
            if (returnAfterSave == true)
                return RedirectToAction("Index", "TaskType");
            else
                return RedirectToAction("View", new { id = taskType.Id, tab = tab });
        }

        public ActionResult ShowTypeDeletingDialog(int id)
        {
            var models = TaskTypeService.ShowDeletingDialog(_dc, id);
            return View(models);
        }
        [HttpGet]
        public ActionResult ShowCopyDialog(int typeId)
        {
            // The dialog opens with all three copy options switched on, and the user can clear
            // them before posting to Copy.
            var model = new TaskTypeCopyViewModel { TypeId = typeId, IsCopyAdditionalField = true, IsCopyTypeMainFieldPermissions = true, IsCopyTypeSettings = true };
            return View(model);
        }
        [HttpPost]
        public ActionResult Copy(TaskTypeCopyViewModel model)
        {
            // CopyTaskType returns the new type, whose Id is used for the redirect at the end.
            var result = TaskTypeService.CopyTaskType(_dc, model);
            _dc.ClearCacheTaskTypes();
            _dc.ClearCacheTaskMainFieldsPermissions();
            // Copy also clears the per-field permission cache, which Save does not, and then calls
            // GetTaskTypeFieldPermissions right after.
            _dc.ClearCacheTaskTypeFieldPermissions();
            _dc.GetTaskTypeFieldPermissions(new int[] { 1 });
            // A separate context reads the rows from the database.
            using (var localDc = new AlraNixDataContext())
            {
                ResetCustomControllerDictionary(localDc);
            }

            return RedirectToAction("View", new { id = result.Id });
        }

        /// <summary>
        /// Rebuilds the per-database map from type Id to ControllerName, keyed by the database name
        /// taken from the header. Only types with a non-null ControllerName go in.
        /// </summary>
        private static void ResetCustomControllerDictionary(AlraNixDataContext dc)
        {
            ((ConcurrentDictionary<string, object>)AppServicesHelper.Application)
                ["customControllerDictionary" + AppServicesHelper.GetDbNameFromXHeader()] = dc.TaskTypes
                .Where(x => x.ControllerName != null).ToDictionary(x => x.Id, x => x.ControllerName);
        }


        /// <summary>
        /// Удаление типа заявки
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public JsonResult Delete(int id)
        {
            // The service result is returned to the caller as JSON without change.
            var result = TaskTypeService.Delete(_dc, id);
            return Json(result);
        }
        /// <summary>
        /// Вернуть представление для создания типа заявки
        /// </summary>
        /// <param name="principal"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult Create(IAlraNixPrincipal principal)
        {
            // An empty entity and submit model render the edit form. Posting it to Save with id 0
            // creates the type.
            var viewModel = TaskTypeService.GetViewModel(_dc, new TaskType(), new TaskTypeSubmitModel(), principal, false);
            return View("TaskTypeView", viewModel);
        }
        /// <summary>
        /// Сброс типа заявки к настройкам по умолчанию
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPut]
        public JsonResult ResetSettingsToDefault(int id, IAlraNixIdentity identity)
        {
            try
            {
                // A failure does not propagate. It comes back as a JsonMessage built from the
                // exception, while an empty JsonMessage marks success.
                TaskTypeService.SetTypeSettingsToDefault(_dc, id, identity);
                return Json(new JsonMessage());
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }
        /// <summary>
        /// Сброс всех типо заявок к настройкам по умолчанию
        /// </summary>
        /// <returns></returns>
        [HttpPut]
        public JsonResult SetAllTypeSettingsToDefault(IAlraNixIdentity identity)
        {
            try
            {
                // Handles errors the same way as ResetSettingsToDefault, but resets every type in
                // one service call.
                TaskTypeService.SetAllTypeSettingsToDefault(_dc, identity);
                return Json(new JsonMessage());
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }
        /// <summary>
        /// Поиск типов заявок
        /// </summary>
        /// <param name="identity"></param>
        public void SearchIdName(IAlraNixIdentity identity)
        {
            // A missing or empty "q" ends the request with an empty body.
            if (string.IsNullOrEmpty(Common.Helpers.RequestHelper.QueryForm(Request, "q")))
                return;
            string searchString = Common.Helpers.RequestHelper.QueryForm(Request, "q").Trim();

            // Gets at most ten matches, in SortOrder.
            TaskType[] allUsers = SearchTaskTypes(identity, searchString);

            var result = new StringBuilder();

            foreach (var taskType in allUsers)
            {
                // Each match becomes one "Name|Id" line, so a type named Repair with Id 7 gives
                // "Repair|7".
                result.AppendLine(string.Format("{0}|{1}", taskType.Name, taskType.Id));
            }
            // The write is awaited by blocking, because the action returns void.
            Response.WriteAsync(result.ToString()).Wait();
        }

        /// <summary>
        /// Поиск всех типов заявок
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="searchString"></param>
        /// <returns></returns>
        private TaskType[] SearchTaskTypes(IAlraNixIdentity identity, string searchString)
        {
            TaskType[] allTaskTypes = new TaskType[0];

            using (AlraNixDataContext localDc = new AlraNixDataContext())
            {
                // Starts from the types that the AllTaskTypes specification admits, read through a
                // separate context.
                var result = localDc.TaskTypes.Where(TaskTypeSpecifications.AllTaskTypes(localDc).Predicate).AsQueryable();

                var yourWhereClause = LINQHelper.GenerateSearchString(typeof(TaskType), null);
                // Adds an OR test on NameXmlMapped to the generated clause. The @0 placeholder is
                // bound to the search text below.
                yourWhereClause = yourWhereClause + "||Convert.ToString(NameXmlMapped).Contains(@0)";

                // The search text is lowered and trimmed before binding, so "  Repair " is matched
                // as "repair". The query then sorts by SortOrder and takes ten.
                allTaskTypes = result.Where(yourWhereClause, searchString?.ToLower().Trim()).OrderBy(e => e.SortOrder).Take(10).ToArray();
            }

            return allTaskTypes;
        }

        public ActionResult Select(IAlraNixPrincipal principal)
        {
            // Builds the same list as Index but renders it with the SimpleSelect view.
            var taskTypes = TaskTypeService.GetTaskTypeFullListModel(_dc, principal);
            return View("SimpleSelect", taskTypes);
        }


        public ActionResult SelectByService(IAlraNixPrincipal principal, int serviceId)
        {
            List<TaskType> taskTypesServices = TaskTypeService.GetTaskTypeFullListModel(_dc, principal);

            // Filters the full list in memory to types that have a ServiceTaskTypes link to
            // serviceId. A type with no links never appears.
            return View("SimpleSelect", taskTypesServices.Where(p => p.ServiceTaskTypes.Any(pp => pp.ServiceId == serviceId)).ToList());
        }
    }
}
