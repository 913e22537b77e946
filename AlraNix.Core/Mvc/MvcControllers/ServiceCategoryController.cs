/*
 * Serves the category list for one service and the edits to it, with every action behind the
 * class-level permission check. List fills the model from the service and picks a full view or a
 * layout-free one. Each POST action takes the role "editservices", hands its arguments to
 * ServiceCategoryService and returns that result as JSON.
 */
using AlraNix.Domain.Binders;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Security;

namespace AlraNix.Mvc.MvcControllers
{
    [PermissionAuthorize]
    public class ServiceCategoryController : Controller
    {
        protected ServiceCategoryService _service;
        public ServiceCategoryController(
            AlraNixDataContext dc,
            ServiceCategoryService service,
            ITableStateService tableStateService)
        {
            _service = service;
        }

        /// <summary>
        /// tableState is filled by TableStateModelBinder, and serviceid limits the table to one
        /// service.
        /// </summary>
        public ActionResult List([TableStateModelBinder]TableState tableState, int serviceid, bool? nolayout)
        {
            ViewData.Model = _service.TableWithService(serviceid, tableState);

            // A null nolayout counts as false, so only an explicit true picks the layout-free
            // view.
            if(nolayout == true)
                return View("ResizableTable");

            return View();
        }

        #region Archive category
        [HttpPost, PermissionAuthorize(Roles = "editservices")]
        public JsonResult DeleteCategories(int serviceid, int[] ids) => Json(_service.DeleteCategories(serviceid, ids));

        [HttpPost, PermissionAuthorize(Roles = "editservices")]
        public JsonResult AddCategories(int serviceid, int[] ids, IAlraNixPrincipal principal) => Json(_service.AddCategories(serviceid, ids, principal));

        [HttpPost, PermissionAuthorize(Roles = "editservices")]
        public JsonResult SetCategoryArchive(int serviceid, int categoryid, bool isarchive, IAlraNixPrincipal principal) 
            => Json(_service.SetCategoriesArchive(serviceid, new[] { categoryid }, !isarchive, true, principal));

        [HttpPost, PermissionAuthorize(Roles = "editservices")]
        public JsonResult SetCategoriesArchive(int serviceid, int[] ids, bool issetarchive, IAlraNixPrincipal principal)
            => Json(_service.SetCategoriesArchive(serviceid, ids, issetarchive, false, principal));

        [HttpPost, PermissionAuthorize(Roles = "editservices")]
        public JsonResult SetCategoryDefault(int serviceid, int categoryid, bool isdefault, IAlraNixPrincipal principal)
            => Json(_service.SetCategoryDefault(serviceid, categoryid, !isdefault, principal));
        #endregion
    }
}
