/*
 * Serves the web endpoints for executor groups. Listing, creating, saving and deleting go through
 * the ResizableTableController base, and each override here only adds a role requirement before
 * delegating. The other actions call ExecutorGroupService directly to manage a group's linked
 * services, search users and companies, and return observer lists. GetGroupExecutorHash encodes an
 * id with FormatHelper.EncodeRsa. ViewHash and FindDefaultGroupObserversByHash take such a value
 * and decode it with DecodeRsa before parsing it as the group id.
 */
using AlraNix.Domain.Binders;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using System.Collections.Generic;

namespace AlraNix.Mvc.MvcControllers
{
    [PermissionAuthorize]
    public class ExecutorGroupController : ResizableTableController<ExecutorGroup, ExecutorGroupViewModel, ExecutorGroupSubmitModel, IExecutorGroup>
    {
        /// <summary>
        /// The same instance is also passed to the base constructor, so the inherited actions and
        /// the actions here work through one service object.
        /// </summary>
        private readonly ExecutorGroupService _service;

        public ExecutorGroupController(ExecutorGroupService service, ITableStateService tableStateService) : base(tableStateService, service)
        {
            _service = service;
        }

        public JsonResult CheckExecutorsCount(int userid)
        {
            try
            {
                // Any exception from the check becomes success false with the exception message,
                // so the client always gets a JSON reply; a check that returns normally gives
                // success true.
                _service.CheckExecutorsCount(userid);
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message});
            }
        }

        [PermissionAuthorize(Roles = "editusers, viewusers")]
        public override ActionResult List([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            return base.List(tableState, nolayout);
        }

        [PermissionAuthorize(Roles = "editusers")]
        public override async Task<ActionResult> Save(ExecutorGroupSubmitModel submitModel, string returnAfterSave, IAlraNixIdentity identity)
        {
            return await base.Save(submitModel, returnAfterSave, identity);
        }

        [PermissionAuthorize(Roles = "editusers")]
        public override ActionResult Create(IAlraNixIdentity identity)
        {
            return base.Create(identity);
        }

        [PermissionAuthorize(Roles = "editusers")]
        public override JsonResult Delete(int[] ids)
        {
            return base.Delete(ids);
        }

        [PermissionAuthorize(Roles = "editusers")]
        public ActionResult Services(int id)
        {
            ViewData.Model = _service.Services(id);
            return View();
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editusers")]
        public ActionResult AddServices(int id, int[] serviceIds)
        {
            try
            {
                // A failure is recorded under the "Global" model state key instead of propagating.
                // The model is reloaded on both paths, so the Services view shows the group's
                // current links whether or not the add succeeded.
                _service.AddServices(id, serviceIds);
            }
            catch (Exception ex)
            {
                ViewData.ModelState.AddModelError("Global", ex.Message);
            }
            ViewData.Model = _service.Services(id);
            return View("Services");
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editusers")]
        public ActionResult DeleteServices(int id, int[] serviceIds)
        {
            try
            {
                // Follows the same pattern as AddServices: the error goes into model state, then
                // the list is reloaded and the shared Services view is rendered.
                _service.DeleteServices(id, serviceIds);
            }
            catch (Exception ex)
            {
                ViewData.ModelState.AddModelError("Global", ex.Message);
            }
            ViewData.Model = _service.Services(id);
            return View("Services");
        }

        [HttpGet]
        public ActionResult GetExecutorsDescription(int id)
        {
            ViewData.Model = _service.GetExecutors(id);
            return View("Description");
        }

        [HttpGet]
        [PermissionAuthorize(Roles = "editusers,viewusers")]
        public ActionResult FindExecutors(string q)
        {
            // FindExecutors and FindObservers run the same user search, capped at 10 results, and
            // return the service's string unchanged as raw content.
            return Content(_service.FindUsers(q, 10));
        }

        [HttpGet]
        [PermissionAuthorize(Roles = "editusers,viewusers")]
        public ActionResult FindObservers(string q)
        {
            return Content(_service.FindUsers(q, 10));
        }

        [HttpGet]
        [PermissionAuthorize(Roles = "editusers,viewusers")]
        public ActionResult FindCompanies(string q)
        {
            return Content(_service.FindCompanies(q, 10));
        }

        [HttpGet]
        [PermissionAuthorize(Roles = "editusers,viewusers")]
        public ActionResult FindDefaultGroupObservers(int groupid)
        {
            return Json(new { d =  _service.GetObserversList(groupid) });
        }

        [HttpGet]
        public ActionResult FindDefaultGroupObserversByHash(string hashcode)
        {
            // The decoded text must be a decimal integer; otherwise int.Parse throws, and this
            // action does not catch the exception.
            var id = int.Parse(FormatHelper.DecodeRsa(hashcode));

            return Json(new { d = _service.GetObserversList(id) });
        }

        [PermissionAuthorize(Roles = "editusers,viewusers")]
        public string GetGroupExecutorHash(string id)
        {
            return FormatHelper.EncodeRsa(id);
        }

        public ActionResult ViewHash(string hashcode, IAlraNixIdentity identity)
        {
            var id = int.Parse(FormatHelper.DecodeRsa(hashcode));
            ViewData.Model = ((EntityService<ExecutorGroup, ExecutorGroupViewModel, ExecutorGroupSubmitModel, IExecutorGroup>)_service).View(id, identity);
            // ShowForEdit is true only for users in the editusers role, so the shared View page
            // can decide whether to offer editing.
            ViewBag.ShowForEdit = User.IsInRole("editusers");
            return View("View");
        }

    }
}
