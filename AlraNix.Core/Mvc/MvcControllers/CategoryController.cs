/*
 * Serves the category pages and endpoints: tables and tree listings, create and edit forms, links
 * between categories and services, merging, archiving, deletion and search. Most actions pass
 * their arguments to the CategoryService held in _service and either render a view or return its
 * result as JSON. A "treemode" query or form value is carried through ViewBag.IsTreeMode and into
 * the redirects after a save, so the user stays in tree mode. When nolayout is true, the table
 * actions render only the "ResizableTable" view. The four search endpoints share SearchCategories,
 * which opens its own data context and returns at most ten matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Common.Helpers;
using AlraNix.Common.Exceptions;
using System.Web;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Helpers;
using AlraNix.Domain.Binders;

namespace AlraNix.Mvc.MvcControllers
{
    [PermissionAuthorize]
    public class CategoryController : ResizableTableController<Category, CategoryViewModel, CategorySubmitModel, ICategory>
    {
        /// <summary>
        /// Typed as the concrete CategoryService so category-specific calls such as
        /// CreateWithParent or MergeCategories are available; the same instance is also handed to
        /// the base controller.
        /// </summary>
        protected CategoryService _service;

        public CategoryController(AlraNixDataContext dc, CategoryService service, ITableStateService tableStateService)
            : base(tableStateService, service)
        {
            _service = service;
        }

        [PermissionAuthorize(Roles = "editsettings")]
        public ActionResult Tree([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            // The table is built from the bound table state before the layout choice, so both the
            // partial and the full "List" view get the same model.
            ViewData.Model = _service.Table(tableState);
            if (nolayout != null && nolayout == true)
            {
                return View("ResizableTable");
            }
            return View("List");
        }


        [PermissionAuthorize(Roles = "editsettings")]
        public override ActionResult List([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            // Checks the role in code as well as through the attribute; a user without
            // "editsettings" gets a 403 AlraNixWebException.
            if (!this.User.IsInRole("editsettings"))
                throw new AlraNixWebException(403);

            ViewData.Model = _service.Table(tableState);
            if (nolayout != null && nolayout == true)
            {
                return View("ResizableTable");
            }

            // ServiceName is set only on the full-page path, since the partial table returned
            // above does not use it; it is looked up from the "tb_serviceid" entry of the table
            // state.
            ViewBag.ServiceName = _service.GetFilterServiceName(tableState.State["tb_serviceid"]);
            return View();
        }

        [HttpGet]
        [PermissionAuthorize(Roles = "editsettings")]
        public ActionResult CreateChild(int parentid, IAlraNixIdentity identity)
        {
            // Any non-empty "treemode" value turns tree mode on; the value itself is not
            // inspected.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "treemode")))
            {
                ViewBag.IsTreeMode = true;
            }

            // The new model is created under the given parent, and IsCreateChild tells the shared
            // "View" view that this is a child form.
            ViewData.Model = _service.CreateWithParent(parentid, identity);

            ViewBag.IsCreateChild = true;

            return View("View");
        }

        [PermissionAuthorize(Roles = "editsettings")]
        public override ActionResult Create(IAlraNixIdentity identity)
        {
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "treemode")))
            {
                ViewBag.IsTreeMode = true;
            }
            return base.Create(identity);

        }

        [PermissionAuthorize(Roles = "editsettings")]
        public override ActionResult View(int id, IAlraNixIdentity identity)
        {
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "treemode")))
            {
                ViewBag.IsTreeMode = true;
            }
            return base.View(id, identity);
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editsettings")]
        public async override Task<ActionResult> Save(CategorySubmitModel submitModel, string returnAfterSave, IAlraNixIdentity identity)
        {
            bool isTree = !string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "treemode"));

            try
            {
                // The name is passed through ClearXXS twice before it is written back to the
                // submit model and stored.
                var str = submitModel.Name;

                str = XSSHelper.ClearXXS(str);

                str = XSSHelper.ClearXXS(str);

                submitModel.Name = str;

                // Update returns the record's id, which is the redirect target when
                // returnAfterSave is empty.
                int id = await _service.Update(submitModel, identity);
                if (!string.IsNullOrEmpty(returnAfterSave))
                {
                    // "true" (any case, surrounding spaces ignored) sends the user to the
                    // controller's default action.
                    if (returnAfterSave.ToLower().Trim() == "true")
                    {
                        return isTree ? RedirectToAction("", new { treemode = true }) : RedirectToAction("");
                    }
                    // A value such as "View/42" becomes "view/42", splits into ["view", "42"], and
                    // redirects to View with id 42; extra segments after the id are ignored.
                    var returns = returnAfterSave.ToLower().Trim().Split("/");
                    if (returns.Length > 1 && returns[0] == "view" && Int32.TryParse(returns[1], out int artid))
                    {
                        return isTree ? RedirectToAction("View", new { id = artid, treemode = true}) : RedirectToAction("View", new { id = artid });
                    }
                    // Any other value is used as an action name exactly as submitted, without the
                    // lowering applied above.
                    return isTree ? RedirectToAction(returnAfterSave, new { treemode = true }) : RedirectToAction(returnAfterSave);
                }
                return isTree ? RedirectToAction("View", new { id = id, treemode = true }) : RedirectToAction("View", new { id = id });
            }
            catch (Exception ex)
            {
                // Any failure while saving is shown to the user on the edit page instead of being
                // thrown. The model is reloaded from the stored record by Id, and the submitted
                // name, description and parent are put back so the user's input is not lost.
                ModelState.AddModelError("Global", ex.Message);
                // The stored record is reloaded by Id, so fields not on the form come from the
                // database while the user's edits are kept below.
                var model = _service.View(submitModel.Id, identity);
                model.Name = submitModel.Name;
                model.Description = submitModel.Description;
                model.ParentId = submitModel.ParentId;
                ViewData.Model = model;
                if (isTree)
                {
                    ViewBag.IsTreeMode = true;
                }
                return View("View");
            }
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editsettings")]
        public JsonResult DeleteChild(int id)
        {
            // The service's result is returned to the caller as JSON unchanged.
            return Json(_service.DeleteChild(id));
        }

        public override ActionResult Select([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            ViewData.Model = _service.Table(tableState);
            // An empty "SelectTo" value marks the plain selection mode; it is added before the
            // nolayout check, so the partial table gets it too.
            ViewData.Add(new KeyValuePair<string, Object>("SelectTo", ""));
            if (nolayout != null && nolayout == true)
            {
                return View("ResizableTable");
            }
            return View();
        }

        public ActionResult SelectToService([TableStateModelBinder] TableState tableState, bool? nolayout)
        {
            ViewData.Model = _service.Table(tableState);
            if (nolayout != null && nolayout == true)
            {
                return View("ResizableTable");
            }
            // Unlike in Select, "SelectTo" is added only on the full-page path; the partial
            // "ResizableTable" response does not receive it.
            ViewData.Add(new KeyValuePair<string, Object>("SelectTo", "Service"));
            return View("Select");
        }

        /// <summary>
        /// The binder gets its own action key and marks "tb_serviceid" as filter-independent, as
        /// defined by TableStateModelBinder.
        /// </summary>
        public ActionResult SelectToFilter([TableStateModelBinder(ActionKey = "selecttofilter", FilterIndependentKeys = "tb_serviceid")] TableState tableState, bool? nolayout)
        {
            ViewData.Model = _service.Table(tableState);
            if (nolayout != null && nolayout == true)
            {
                return View("ResizableTable");
            }
            ViewData.Add(new KeyValuePair<string, Object>("SelectTo", "Filter"));
            return View("Select");
        }

        
        [HttpPost]
        public JsonResult AddCategoryFromTask(int serviceId, int? categoryid, string categoryName, IAlraNixIdentity identity)
        {
            // Called from a task: the given categoryid is passed on and the final flag is true.
            return Json(_service.CreateCategoryAndAddOnService(serviceId, categoryid, categoryName, identity, true));
        }

        [HttpPost]
        public JsonResult AddCategoryFromService(int serviceId, string categoryName, IAlraNixIdentity identity)
        {
            // Called from a service: no category id is passed and the final flag is false.
            return Json(_service.CreateCategoryAndAddOnService(serviceId, null, categoryName, identity, false));
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editsettings")]
        public ActionResult MergeCategoriesDialog(int[] categoryids, IAlraNixIdentity identity)
        {
            // Renders the merge dialog for the selected categories; the merge itself is done by
            // MergeCategories.
            return View("MergeCategoriesDialog", _service.GetMergeCategoriesModel(categoryids, identity));
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editsettings")]
        public JsonResult MergeCategories(int maincategoryId, int[] categoryids, bool isUnbindChilds, IAlraNixIdentity identity)
        {
            // isUnbindChilds is passed through to the service, which decides what happens to child
            // categories of the merged ones.
            var retObject = _service.MergeCategories(maincategoryId, categoryids, isUnbindChilds, identity);
            
            return Json(retObject);
        }

        [HttpPost]
        public JsonResult IsDeletedCategoriesPartOfTree(int maincategoryId, int[] categoryids, IAlraNixIdentity identity)
        {
            // Returns the service's check as JSON so the client can ask before calling
            // MergeCategories.
            return Json(_service.IsDeletedCategoriesPartOfTree(maincategoryId, categoryids, identity));
        }

        public ActionResult Services(int id)
        {
            ViewData.Model = _service.GetServices(id);
            return View();
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editsettings")]
        public ActionResult AddServices(int id, int[] serviceIds)
        {
            try
            {
                // A failure is not rethrown; its message is added to the model state under
                // "Global", and the list is reloaded below in both cases.
                _service.AddServices(id, serviceIds);
            }
            catch (Exception ex)
            {
                ViewData.ModelState.AddModelError("Global", ex.Message);
            }
            ViewData.Model = _service.GetServices(id);
            return View("Services");
        }

        [HttpPost]
        [PermissionAuthorize(Roles = "editsettings")]
        public ActionResult DeleteServices(int id, int[] serviceIds)
        {
            try
            {
                // Same pattern as AddServices: errors go to the "Global" model state entry and the
                // Services view is rendered with the current list.
                _service.DeleteServices(id, serviceIds);
            }
            catch (Exception ex)
            {
                ViewData.ModelState.AddModelError("Global", ex.Message);
            }
            ViewData.Model = _service.GetServices(id);
            return View("Services");
        }

        [HttpGet]
        public JsonResult Find(string q, IAlraNixIdentity identity, int? exceptId = default)
        {
            // exceptId is passed on so that one category can be left out of the results.
            return Json(new { results = _service.FindCategories(q, exceptId) });
        }

        [AllowedRole("editservices", "editsettings")]
        [HttpPost]
        public JsonResult DeleteCategoriesFromSystem(int[] ids, IAlraNixPrincipal principal)
        {
            // Requires either "editsettings" or "editservices" in code; a principal with neither
            // gets a 403.
            if (!principal.IsInRole("editsettings") && !principal.IsInRole("editservices") )
            {
                throw new AlraNixWebException(403);
            }

            // Uses service id 0 and a final flag of true, whereas DeleteCategoriesFromService
            // passes the real service id and false.
            return Json(_service.DeleteCategoriesFromService(ids, 0, principal, true));
        }

        [PermissionAuthorize(Roles = "editservices,editsettings")]
        [HttpPost]
        public JsonResult DeleteCategoriesFromService(int[] ids, int serviceid, IAlraNixPrincipal principal)
        {
            return Json(_service.DeleteCategoriesFromService(ids, serviceid, principal, false));
        }

        [PermissionAuthorize(Roles = "editservices,editsettings")]
        [HttpPost]
        public JsonResult ArchiveOnServices(int[] ids, IAlraNixPrincipal principal)
        {
            return Json(_service.ArchiveOnServices(ids, principal));
        }

        [PermissionAuthorize(Roles = "editservices,editsettings")]
        [HttpPost]
        public JsonResult SetArchiveOnService(int categoryid, int serviceid, bool isarchive)
        {
            // The flag is inverted before the call, so isarchive = true passes false to
            // SetArchiveOnService; SetAllArchiveOnService passes its flag unchanged.
            return Json(_service.SetArchiveOnService(categoryid, new int[] { serviceid }, !isarchive));
        }

        [PermissionAuthorize(Roles = "editservices,editsettings")]
        [HttpPost]
        public JsonResult SetAllArchiveOnService(int categoryid, int[] serviceid, bool issetarchive)
        {
            // Applies one archive setting for one category across all the given service ids.
            return Json(_service.SetArchiveOnService(categoryid, serviceid, issetarchive));
        }

        public async System.Threading.Tasks.Task Search(int? serviceId, IAlraNixIdentity identity)
        {
            // If "q" is missing or empty, nothing is written and the response body stays empty.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "q")))
            {
                string searchString = RequestHelper.QueryForm(this.Request, "q").Trim();
                var categories = SearchCategories(identity, searchString, serviceId);

                var serialized = new StringBuilder();

                foreach (var p in categories)
                {
                    // Writes one plain-text line per match in the form "FullName|Path", which is
                    // the format the client reads.
                    serialized.AppendLine($"{p.FullName}|{p.Path}");
                }

                await Response.WriteAsync(serialized.ToString());
            }
        }

        public JsonResult SearchJson(string q, int? serviceId, IAlraNixIdentity identity, bool isServicePathMode = false)
        {
            List<dynamic> result = new List<dynamic>();
            // An empty query returns {"results": []} without touching the database.
            if (string.IsNullOrEmpty(q))
            {

                return Json(new { results = result });
            }

            string searchString = q.Trim();
            var categories = SearchCategories(identity, searchString, serviceId, isServicePathMode);

            foreach (var p in categories)
            {
                // Each match becomes { text, additionalContent: { value } }, with the category
                // path as the value.
                result.Add(new { text = p.FullName, additionalContent = new { value = p.Path } });
            }

            return Json(new { results = result });
        }

        public JsonResult SearchIdNameJson(string q, int? serviceId, IAlraNixIdentity identity, bool isServicePathMode = false)
        {
            List<dynamic> result = new List<dynamic>();


            if (string.IsNullOrEmpty(q))
            {

                return Json(new { results = result });
            }

            string searchString = q.Trim();

            var categories = SearchCategories(identity, searchString, serviceId, isServicePathMode);

            foreach (var p in categories)
            {
                // Same shape as SearchJson, but the value is the category id instead of the path.
                result.Add(new { text = p.FullName, additionalContent = new { value = p.Id } });
            }

            return Json(new { results = result });
        }

        public async System.Threading.Tasks.Task SearchIdName(IAlraNixIdentity identity, int? serviceId)
        {
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "q")))
            {
                string searchString = RequestHelper.QueryForm(this.Request, "q").Trim();
                var categories = SearchCategories(identity, searchString, serviceId);

                var serialized = new StringBuilder();

                foreach (var p in categories)
                {
                    // Same line format as Search, with the id in place of the path: "FullName|Id".
                    serialized.AppendLine($"{p.FullName}|{p.Id}");
                }

                await Response.WriteAsync(serialized.ToString());
            }
        }

        /// <summary>
        /// Returns an empty array when nothing matches; results never exceed ten items.
        /// </summary>
        private Category[] SearchCategories(IAlraNixIdentity identity, string searchString, int? serviceId, bool isServicePathMode = false)
        {
            Category[] searchResult = new Category[0];

            using (var dc = new AlraNixDataContext())
            {
                // In service path mode the selected service's Path is loaded; otherwise the prefix
                // is an empty string.
                string servicePath = isServicePathMode ? (dc.Services.Where(x => x.Id == serviceId).Select(x => x.Path).FirstOrDefault()) : "";

                // With no serviceId, all categories are searched. In path mode, categories come
                // from every service whose path starts with the selected service's path, which
                // covers that service and the ones under it. Otherwise they come only from the
                // given service. In every case the AvailableForView specification for the current
                // identity narrows the set.
                var query = (serviceId == null ? dc.Categories : (isServicePathMode ? dc.ServiceCategories.Where(sc => sc.Service.Path.StartsWith(servicePath)).Select(sc => sc.Category) : dc.ServiceCategories.Where(sc => sc.ServiceId == serviceId).Select(sc => sc.Category))).Where(AlraNix.Domain.Specifications.CategorySpecification.AvailableForView(dc, identity.Id).Predicate).AsQueryable();

                // GenerateSearchString builds a Dynamic LINQ expression for the Category type that
                // matches the @0 parameter.
                var searchQuery = LINQHelper.GenerateSearchString(typeof(Category));

                // Adds OR clauses so the lowercased name and description mapped fields are matched
                // as well.
                searchQuery += @"||Convert.ToString(NameXmlMapped).ToLower().Contains(@0)||Convert.ToString(DescriptionXmlMapped).ToLower().Contains(@0)";

                // @0 is bound to the lowercased, trimmed search string, and Take(10) caps the
                // results at ten.
                searchResult = query.Where(searchQuery, searchString?.ToLower().Trim()).Take(10).ToArray();

                foreach(var p in searchResult)
                {
                    // FullName is read for each result while the context is still open; callers
                    // read FullName again after this method returns.
                    var fullName = p.FullName;
                }
            }
            return searchResult;
        }
    }
}
