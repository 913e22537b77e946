/*
 * Edits the custom fields of task types through the shared designer-field controller, limited to
 * the task type named by the typeid request value. New fields take their type from typeid, and
 * fields marked NotDeleted cannot be removed. After each save, per-role edit and input permissions
 * are written from the form.
 */
using System;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("edittasktypes")]
	public class TaskTypeDesignerFieldController : DesignerFieldPermissionController<TaskTypeField, TaskTypeComboBox, TaskTypeFieldPermission>
	{
		public TaskTypeDesignerFieldController()
		{
			Options = TaskTypeField.Options;
		}

		protected override string AjaxFormTemplatePath
		{
			get { return "~/views/" + Name + "/ajaxform.haml"; }
		}

		protected override void EntityLoaded(AlraNixDataContext dc, TaskTypeField field)
		{
			if (field.TypeId == 0 && !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "typeid")))
			{
				// Only a new field with TypeId 0 takes typeid, and int.Parse throws on a
				// non-numeric value.
				field.TypeId = int.Parse(RequestHelper.QueryForm(Request, "typeid"));
			}
			base.EntityLoaded(dc, field);
			// The entries of a task type's list field are kept by TaskTypeFieldController (EditCombo, RemoveComboValue).
			ViewData["comboboxcontrollername"] = "tasktypefield.ivp";
		}

		protected override void BeforeDelete(DbSet<TaskTypeField> fieldsTable, int[] ids)
		{
			base.BeforeDelete(fieldsTable, ids);
			using (var dc = new AlraNixDataContext())
			{
				// The base check runs first, and if any selected id is a NotDeleted field the
				// whole delete is refused with a localized error.
				if (dc.TaskTypeFields.Any(s => ids.Contains(s.Id) && s.NotDeleted))
				{
					throw new ArgumentException(ResourceHelper.GeneralResource("Errors", "ErrorDeleteCusomField"));
				}
			}
		}

		protected override void AfterSubmit(AlraNixDataContext dc, TaskTypeField entity)
		{
			foreach (var role in dc.Roles.ToList())
			{
				string rvalue = RequestHelper.QueryForm(Request, $"r_role_{role.Id}");
				string ivalue = RequestHelper.QueryForm(Request, $"r_irole_{role.Id}");
				// "null" or a missing value gives null, "True" gives true, and any other text
				// gives false.
				bool? r = !string.IsNullOrEmpty(rvalue)
							? rvalue == "null" ? null : rvalue == "True" ? true : false
							: default(bool?);
				// The input right is granted whenever r_irole_{id} has any non-empty value.
				var i = !string.IsNullOrEmpty(ivalue);
				// The role's existing permission row is updated; otherwise a new row is added for
				// the field.
				var per = entity.TaskTypeFieldPermissions.SingleOrDefault(p => p.RoleId == role.Id);
				if (per != null)
				{
					per.CanEdit = r;
					per.CanInput = i;
				}
				else
				{
					entity.TaskTypeFieldPermissions.Add(new TaskTypeFieldPermission
					{
						CanEdit = r,
						RoleId = role.Id,
						FieldId = entity.Id,
						CanInput = i
					});
				}
			}
			dc.SubmitChanges();
		}

		protected override IQueryable<TaskTypeField> CustomFilter(AlraNixDataContext dc, IQueryable<TaskTypeField> query)
		{
			// typeid is required here, and int.Parse throws when it is missing or non-numeric.
			int taskTypeId = int.Parse(RequestHelper.QueryForm(Request, "typeid"));
			return query.Where(e => e.TypeId == taskTypeId);
		}
	}
}
