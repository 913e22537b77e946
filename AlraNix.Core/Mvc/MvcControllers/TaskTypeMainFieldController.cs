/*
 * Lists, shows and saves the main field settings of a task type, and access requires the
 * "editsettings" role plus PermissionAuthorize. Reads come straight from the data context, while
 * saves are handed to the main field service. List and View both project entities into
 * TaskTypeMainFieldView and compute FieldHidden with the same rule. View also loads the field's
 * permissions and every role, sorted by SortOrder. Save then clears the cached main field
 * permissions and returns JSON for either success or the exception.
 */
using System.Linq;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace AlraNix.Mvc.MvcControllers
{
    [Authorize(Roles = "editsettings")]
    [PermissionAuthorize]
    public class TaskTypeMainFieldController : Controller
    {
        readonly AlraNixDataContext _dc;
        protected readonly ITaskTypeMainFieldService TaskTypeMainFieldService;

        public TaskTypeMainFieldController(AlraNixDataContext dc, ITaskTypeMainFieldService taskTypeMainFieldService)
        {
            _dc = dc;
            TaskTypeMainFieldService = taskTypeMainFieldService;
        }

        public ActionResult List(int tasktypeid, IAlraNixPrincipal principal)
        {
            // Fields are ordered by the integer value of MainField.
            var mainFields = _dc.TaskTypeMainFields.Where(x => x.TaskTypeId == tasktypeid).OrderBy(x => x.MainField).ToList();
            // For checkbox fields, "True" shows the localized true text, any other non-empty value
            // shows false, and null or empty shows "". FieldHidden follows && binding tighter than
            // ||. Two permission rows with CanCreate false and CanEdit null make the field hidden.
            // A Reason field with no rows is also hidden, while any other field with no rows stays
            // visible.
            return View("List", mainFields.Select(field => new TaskTypeMainFieldView
            {
                Field = TaskMainFieldConfiguration.GetMainField((TaskMainFieldsEnum)field.MainField),
                DefaultValue = field.MainField == (int)TaskMainFieldsEnum.Checkbox
                    ? (!string.IsNullOrEmpty(field.DefaultValue)
                        ? (field.DefaultValue == "True" ? ResourceHelper.GeneralResource("Common.True") : ResourceHelper.GeneralResource("Common.False"))
                        : "")
                    : field.DefaultValue,
                Hint = field.Hint,
                Id = field.Id,
                Name = field.Name,
                TypeId = field.TaskTypeId,
                FieldHidden = field.TaskTypeMainFieldPermissions.Any() && !field.TaskTypeMainFieldPermissions.Any(x => x.CanCreate || x.CanEdit != null) || field.MainField == (int)TaskMainFieldsEnum.Reason && !field.TaskTypeMainFieldPermissions.Any()
            }).ToList());
        }

        [HttpGet]
        public ActionResult View(int id, int typeid, IAlraNixPrincipal principal)
        {
            // First throws when no field has this id. Unlike List, this view keeps DefaultValue
            // raw and does not localize it.
            var taskTypeMainField = _dc.TaskTypeMainFields.First(x => x.Id == id);
            var model = new TaskTypeMainFieldView
            {
                Field = TaskMainFieldConfiguration.GetMainField((TaskMainFieldsEnum)taskTypeMainField.MainField),
                DefaultValue = taskTypeMainField.DefaultValue,
                Hint = taskTypeMainField.Hint,
                Id = taskTypeMainField.Id,
                Name = taskTypeMainField.Name,
                TypeId = taskTypeMainField.TaskTypeId,
                MainFieldPermissions = taskTypeMainField.TaskTypeMainFieldPermissions.ToList(),
                Roles = _dc.Roles.OrderBy(x => x.SortOrder).ToArray(),
                FieldHidden = taskTypeMainField.TaskTypeMainFieldPermissions.Any() && !taskTypeMainField.TaskTypeMainFieldPermissions.Any(x => x.CanCreate || x.CanEdit != null) ||
                        taskTypeMainField.MainField == (int)TaskMainFieldsEnum.Reason && !taskTypeMainField.TaskTypeMainFieldPermissions.Any()
            };
            return View("View", model);
        }

        [HttpPost]
        public ActionResult Save(TaskTypeMainFieldView model, IAlraNixIdentity identity)
        {
            try
            {
                TaskTypeMainFieldService.SaveMainField(_dc, model, identity);
                // This runs only when SaveMainField returns without throwing, so a failed save
                // leaves the cache as it was.
                _dc.ClearCacheTaskMainFieldsPermissions();
                return Json(new JsonMessage(true));
            }
            catch (System.Exception ex)
            {
                // Any failure becomes a JSON message rather than an error page, so the client has
                // to check the message content.
                return Json(new JsonMessage(ex));
            }
        }
    }


}
