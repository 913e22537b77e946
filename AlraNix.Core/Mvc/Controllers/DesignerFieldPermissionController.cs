/*
 * Extends the field designer so saving a field rewrites its role permissions. Loading puts the
 * field's existing permission rows in view data, and submitting replaces them with one row per
 * role built from the posted form.
 */
using System.Linq;
using System;
using AlraNix.Common;
using AlraNix.Domain.Models;

namespace AlraNix.Mvc.Controllers
{
	public class DesignerFieldPermissionController<TField, TFieldComboBox, TFieldPermission> : DesignerFieldController<TField, TFieldComboBox>
		where TField : class, IField<TFieldComboBox>, new()
		where TFieldComboBox : class, IFieldComboBox, new()
			where TFieldPermission : class, IFieldPermission, new()
	{
		protected override void EntityLoaded(AlraNixDataContext dc, TField field)
		{
			ViewData["FieldPermissions"] = dc.Set<TFieldPermission>().Where(x => x.FieldId.Equals(field.Id)).ToList();

			base.EntityLoaded(dc, field);
		}

		protected override void AfterSubmit(AlraNixDataContext dc, TField field)
		{
			using (var context = new AlraNixDataContext())
			{
				var roles = context.Roles.ToArray();
				var permissions = context.Set<TFieldPermission>();

				// All existing rows for the field are deleted and saved first, so the rows added
				// below are the complete set rather than a merge.
				foreach (var p in permissions.Where(x => x.FieldId.Equals(field.Id)))
				{
					permissions.Remove(p);
				}
				context.SubmitChanges();

				foreach (var role in roles)
				{
					var remove = !string.IsNullOrEmpty(Common.Helpers.RequestHelper.QueryForm(Request, string.Format("r_role_{0}", role.Id)));

					permissions.Add(new TFieldPermission() { Deny = remove, RoleId = role.Id, FieldId = field.Id });
				}
				context.SubmitChanges();
			}

			base.AfterSubmit(dc, field);
		}
	}
}
