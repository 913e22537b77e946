/*
 * Serves view, create, save, list, select and delete actions for one table-backed entity type.
 * Record data goes through the injected table service, and each user's grid column layout goes
 * through the table state service. View and Create both render the "View" template, and Create
 * passes id 0. Save updates the record and redirects; on any exception it renders the form again
 * with the error message under the "Global" model-state key. List and Select bind a TableState,
 * and when nolayout is true they render a template without the layout.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using SqlException = Npgsql.NpgsqlException;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.MvcControllers
{
    public class ResizableTableController<TEntity, TViewModel, TSubmitModel, TInterface> : Controller
        where TEntity : class,TInterface,IEntity, new()
        where TViewModel : class,TInterface,IEntity, new()
        where TSubmitModel :class, TInterface, IEntity,new()
    {
        readonly TableService<TEntity, TViewModel, TSubmitModel, TInterface> _tableService;
        readonly ITableStateService _tableStateService;

        public ResizableTableController(ITableStateService tableStateService, TableService<TEntity, TViewModel, TSubmitModel, TInterface> tableService)
        {
            _tableStateService = tableStateService;
            _tableService = tableService;
        }

        [HttpGet]
        public virtual ActionResult View(int id, IAlraNixIdentity identity)
        {
            ViewData.Model = _tableService.View(id, identity);
            CheckIfUserCanEditView();
            return View();
        }

        protected void CheckIfUserCanEditView()
        {
            // ShowForEdit is true when the view model type carries no EditorAttribute, or when the
            // current user is in that attribute's Role. Create does not call this, so it leaves
            // the flag unset.
            var editorAttribute = (EditorAttribute)Attribute.GetCustomAttribute(typeof(TViewModel), typeof(EditorAttribute));
            ViewBag.ShowForEdit = editorAttribute == null || User.IsInRole(editorAttribute.Role);
        }

        [HttpGet]
        public virtual ActionResult Create(IAlraNixIdentity identity)
        {
            // Using id 0 with the shared "View" template means new and existing records are shown
            // through the same form.
            ViewData.Model = _tableService.View(0, identity);
            return View("View");
        }
        
        [HttpPost]
        public virtual async Task<ActionResult> Save(TSubmitModel submitModel, string returnAfterSave, IAlraNixIdentity identity)
        {
            try
            {
                var id = await _tableService.Update(submitModel, identity);
                // When returnAfterSave is "true" (compared after lowercasing and trimming, so "
                // True " matches), it redirects to RedirectToAction(""). Any other non-empty value
                // is used as an action name, so "List" goes to List. Null or empty redirects to
                // View with the id returned by Update.
                if (!string.IsNullOrEmpty(returnAfterSave))
                {
                    return returnAfterSave.ToLower().Trim() == "true" ? RedirectToAction("") : RedirectToAction(returnAfterSave);
                }
                return RedirectToAction("View", new { id });
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("Global", ex.Message);
                // The redisplayed model comes from the service by the submitted Id, not from
                // submitModel, so the page shows the service's data next to the error.
                ViewData.Model = _tableService.View(submitModel.Id, identity);
                return View("View");
            }
        }

        public virtual ActionResult List([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            ViewData.Model = _tableService.Table(tableState);
            // When nolayout is null or false, it renders the default view named after the action.
            return nolayout == true ? View("ResizableTable") : View(); ;
        }

        public virtual ActionResult Select([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            ViewData.Model = _tableService.Table(tableState);
            return nolayout == true ? View("Table") : View();
        }

        [HttpPost]
        public virtual JsonResult Delete(int[] ids)
        {
            try
            {
                // Provider and EF update exceptions are passed through WrapException before going
                // into the JSON message, while other exceptions go in as they are. The specific
                // catch clauses must stay ahead of the general Exception catch. When nothing
                // throws, it returns JsonMessage(true).
                _tableService.Delete(ids);

            }
            catch (SqlException ex)
            {
                return Json(new JsonMessage(ex.WrapException()));
            }
            catch (DbUpdateException ex)
            {
                return Json(new JsonMessage(ex.WrapException()));
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
            return Json(new JsonMessage(true));
        }

        /// <summary>
        /// ActionKey "list" makes the three layout actions bind the table state kept under the list
        /// key, not under their own action names. Each state is saved per user by identity.Id, and
        /// the action returns an empty result because only the side effect matters.
        /// </summary>
        public ActionResult SaveColumnResizeGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixIdentity identity)
        {
            _tableStateService.SaveColumnResizeGridState(tableState, identity.Id);
            return new EmptyResult();
        }

        public ActionResult ClearColumnResizeGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixIdentity identity)
        {
            _tableStateService.ClearColumnResizeGridState(tableState, identity.Id);
            return new EmptyResult();
        }

        public ActionResult SaveColumnReorderGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixIdentity identity)
        {
            _tableStateService.SaveColumnReorderGridState(tableState, identity.Id);
            return new EmptyResult();
        }
    }
}
