/*
 * Serves the list, view and edit pages for standard task types, passing most of the work to
 * ITaskTypeListService along with the shared data context. The constructor reads the extension
 * rows once per controller instance into a controller-to-name dictionary, and OnActionExecuting
 * puts it into ViewBag before each action. Save loads the type and binds the posted form values
 * onto a submit model. It then calls UpdateType and either returns the AfterSaveTask hook's
 * result, shows the form again with the caught exception, or redirects. The settings actions
 * return views or JSON built by the service.
 */
using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.MvcControllers;
using AlraNix.Security;
using LinqKit;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlraNix.Mvc.MvcControllers
{
    public class TaskTypeStandartController : Controller
    {
        protected readonly AlraNixDataContext _dc;
        protected readonly ITaskTypeListService TaskTypeService;
        /// <summary>
        /// Holds the controller-to-name dictionary only when at least one extension row exists;
        /// otherwise it stays null.
        /// </summary>
        private readonly object _extensions;

        public TaskTypeStandartController(AlraNixDataContext dc, ITaskTypeListService taskTypeService)
        {
            _dc = dc;
            TaskTypeService = taskTypeService;

            // Distinct before ToDictionary matters because one controller may appear in several
            // extension rows; when one controller has two different names, the first name is kept.
            var controllers = _dc.Extensions.Select(x => new
            {
                x.Controller,
                x.Name
            })
                .Distinct()
                .AsEnumerable()
                .GroupBy(x => x.Controller)
                .ToDictionary(g => g.Key, g => g.First().Name);

            // With no extension rows, _extensions stays null and views get no Extensions entry at
            // all, rather than an empty dictionary.
            if (controllers.Count > 0)
                _extensions = controllers;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (_extensions != null)
                ViewBag.Extensions = _extensions;
            base.OnActionExecuting(context);
        }

        [HttpGet]
        public virtual ActionResult Index(IAlraNixPrincipal principal)
        {
            var items = TaskTypeService.GetTaskTypeListModel(_dc, principal);
            return View("Index", items);
        }

        [HttpGet]
        public virtual ActionResult View(int id, IAlraNixPrincipal principal, string tab)
        {
            var taskType = _dc.TaskTypes.FirstOrDefault(t => t.Id == id);
            // A missing id and a type whose IsStandart is false both give 404, so this controller
            // only opens standard types.
            if (taskType == null || taskType.IsStandart == false)
                throw new AlraNixWebException(404);

            ViewBag.currentTab = tab;

            var submitModel = new TaskTypeSubmitModel
            {
                Id = id
            };

            // The last argument is false here and true when Save shows the form again after a
            // failure.
            var viewModel = TaskTypeService.GetViewModel(_dc, taskType, submitModel, principal, false);

            return View("TaskTypeView", viewModel);
        }

        [HttpPost]
        public virtual async Task<ActionResult> Save(int id, bool? returnAfterSave, IAlraNixPrincipal principal, string tab)
        {
            var taskType = _dc.TaskTypes.FirstOrDefault(x => x.Id == id);
            if (taskType == null || taskType.IsStandart == false)
                throw new AlraNixWebException(404);

            ViewBag.currentTab = tab;

            // The submit model starts from the stored type, and request values are then bound over
            // it, so properties absent from the post keep their stored values.
            ITaskTypeSubmitModel submitModel = TaskTypeService.GetTaskTypeSubmitModel(taskType);
            // The cast requires the service to return a TaskTypeSubmitModel instance.
            submitModel = await PopulateTaskSubmitModelAsync(_dc, (TaskTypeSubmitModel)submitModel);
            try
            {
                TaskTypeService.UpdateType(_dc, taskType, submitModel, principal);
                var result = AfterSaveTask(_dc, taskType, id <= 0, principal);
                // A non-null result from the hook replaces the default redirect below; the base
                // hook returns null.
                if (result != null) return result;
            }
            catch (Exception e)
            {
                ViewData["Exceptions"] = new List<Exception> { e };
                // Reload resets the tracked entity to its database values, dropping any edits
                // UpdateType made before it threw; the user's input still reaches the view through
                // submitModel.
                if (taskType.Id > 0)
                    _dc.Entry(taskType).Reload();

                var viewModel = TaskTypeService.GetViewModel(_dc, taskType, submitModel, principal, true);
                return View("TaskTypeView", viewModel);
            }

            // A null returnAfterSave counts as false, which sends the user back to the same type
            // on the same tab.
            if (returnAfterSave.GetValueOrDefault())
                return RedirectToAction("Index", "TaskTypeStandart");
            else
                return RedirectToAction("View", new { id = taskType.Id, tab = tab });
        }

        [NonAction]
        protected virtual async Task<TaskTypeSubmitModel> PopulateTaskSubmitModelAsync(AlraNixDataContext dc, TaskTypeSubmitModel submitModel)
        {
            // Binds request values onto the given instance and returns that same object;
            // subclasses can override this to fill in more data.
            await this.TryUpdateModelAsync(submitModel);
            return submitModel;
        }

        /// <summary>
        /// Runs only after UpdateType succeeds; create is true when the requested id is zero or
        /// negative.
        /// </summary>
        protected virtual ActionResult AfterSaveTask(AlraNixDataContext dc, TaskType taskType, bool create, IAlraNixPrincipal principal)
        {
            return null;
        }

        [HttpPost]
        public virtual JsonResult ChangeSettingValue(int typeid, string settingKey, string settingValue, IAlraNixIdentity identity)
        {
            try
            {
                // A failure is caught and returned as a JsonMessage built from the exception, not
                // as an error status, so the client must read the message.
                TaskTypeService.ChangeTypeSettingValue(_dc, typeid, settingKey, settingValue, identity);
                return Json(new JsonMessage());
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }

        public virtual ActionResult GetTypeSettingsListView(int id, IAlraNixIdentity identity)
        {
            return View("SettingsList", TaskTypeService.GetTypeSettingsListView(_dc, id, identity));
        }

        public virtual ActionResult SettingViewDialog(int id, string settingKey, IAlraNixIdentity identity)
        {
            return View("SettingViewDialog", TaskTypeService.GetTypeSettingView(_dc, id, settingKey, identity));
        }

        public ActionResult ShowExistsFields(int? id, int taskTypeId)
        {
            // Takes the fields of the given task type in SortOrder; id is not used in the query
            // and only goes to the view as containerId.
            var model = _dc.TaskTypeFields.Where(p => p.TypeId == taskTypeId).OrderBy(p => p.SortOrder).ToEntityFormAttributeGroup();

            ViewBag.containerId = id; 

            return View("ShowAddExistsEntityFields", model);
        }

    }
}
