/*
 * Handles role administration: listing, creating (optionally from an existing role), ordering,
 * picking roles in a popup, and saving a role's permissions and field rights. A save passes
 * through BeforeSubmit, which checks the anti-forgery token, normalises fields and rebuilds the
 * permission set from the form, and then AfterSubmit, which seeds field permissions for new roles
 * and flushes the permission cache. EntityLoaded fills the form's ViewData and issues the token
 * that BeforeSubmit checks later. The token is an HMAC of the session id under a key created once
 * per process.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("editroles")]
	public class RoleController : EntityTableController<Role, AlraNixDataContext>
	{
		/// <summary>
		/// Adds the list page's script and stylesheet before the base class renders the table.
		/// </summary>
		public override void List()
		{
			RegisterScript("jquery-ui.min.js", "role/list.js");
			RegisterStylesheet("role/list.css");
			base.List();
		}

		/// <summary>
		/// Runs after the base save has applied the form. Field permissions are seeded only when
		/// the request carries no "id" or an id of 0, which marks a new role.
		/// </summary>
		protected override void AfterSubmit(AlraNixDataContext dc, Role entity)
		{
            var id = 0;
            // An empty id counts as 0 and means a new role. A non-numeric id stops the save with
            // an exception.
            if (!string.IsNullOrEmpty(Request.QueryForm("id")) && !int.TryParse(Request.QueryForm("id"), out id))
            {
                throw new Exception("Неправильный идентификатор");
            }
            if (id == 0)
            {
                var baseRoleId = 0;
                // A missing or non-numeric "baseid" parses to 0, so the defaults below are used.
                int.TryParse(Request.QueryForm("baseid"), out baseRoleId);
                if (baseRoleId != 0)
                {
                    // First throws if the base role no longer exists, so the whole save fails.
                    var baseRole = dc.Roles.First(r => r.Id == baseRoleId);
                    // Copies every main-field and custom-field permission of the base role onto
                    // the new role. The copies are attached through the new role's collections.
                    foreach (var baseRoleTTMF in baseRole.TaskTypeMainFieldPermissions)
                    {
                        entity.TaskTypeMainFieldPermissions.Add(new TaskTypeMainFieldPermission
                                                                    {
                                                                        CanCreate = baseRoleTTMF.CanCreate,
                                                                        CanEdit = baseRoleTTMF.CanEdit,
                                                                        Role = entity,
                                                                        IsRequired = baseRoleTTMF.IsRequired,
                                                                        TaskTypeMainField = baseRoleTTMF.TaskTypeMainField
                                                                    });
                    }
                    foreach (var baseRoleTTF in baseRole.TaskTypeFieldPermissions)
                    {
                        entity.TaskTypeFieldPermissions.Add(new TaskTypeFieldPermission
                                                                         {
                                                                             CanEdit = baseRoleTTF.CanEdit,
                                                                             Role = entity,
                                                                             CanInput = baseRoleTTF.CanInput,
                                                                             TaskTypeField = baseRoleTTF.TaskTypeField
                                                                         });
                    }
                }
                else
                {
                    // Without a base role: the Name fields are creatable and required,
                    // the Description fields creatable but optional, all other main fields and every custom
                    // field get no rights.
                    foreach (var f in dc.TaskTypeMainFields.Where(f => f.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Name))
                    {
                        // These default rows are added to the context tables rather than to the
                        // role's collections. Either way they are saved by the SubmitChanges call
                        // below.
                        dc.TaskTypeMainFieldPermissions.Add(
                            new TaskTypeMainFieldPermission
                            {
                                CanCreate = true,
                                CanEdit = false,
                                IsRequired = true,
                                Role = entity,
                                TaskTypeMainField = f
                            });
                    }
                    foreach (var f in dc.TaskTypeMainFields.Where(f => f.MainField == (int)AlraNix.Domain.TaskMainFieldsEnum.Description))
                    {
                        dc.TaskTypeMainFieldPermissions.Add(
                            new TaskTypeMainFieldPermission
                            {
                                CanCreate = true,
                                CanEdit = false,
                                IsRequired = false,
                                Role = entity,
                                TaskTypeMainField = f
                            });
                    }
                    foreach (var f in dc.TaskTypeMainFields.Where(f => f.MainField != (int)AlraNix.Domain.TaskMainFieldsEnum.Name && f.MainField != (int)AlraNix.Domain.TaskMainFieldsEnum.Description))
                    {
                        dc.TaskTypeMainFieldPermissions.Add(
                            new TaskTypeMainFieldPermission
                            {
                                CanCreate = false,
                                CanEdit = false,
                                IsRequired = false,
                                Role = entity,
                                TaskTypeMainField = f
                            });
                    }
                    foreach (var f in dc.TaskTypeFields)
                    {
                        dc.TaskTypeFieldPermissions.Add(
                            new TaskTypeFieldPermission
                            {
                                CanInput = false,
                                Role = entity,
                                TaskTypeField = f
                            });
                    }
                }
            }
			// A role that can edit its own company's users but has no list of roles it may create
			// gets its own id as that list. This lets it create users in its own role.
			var ownedituser = dc.Permissions.FirstOrDefault(x => x.Alias == "editowncompanyusers");

			if (ownedituser != null && entity.RolePermissions.Any(r => r.PermissionId == ownedituser.Id) && entity.AvailableRolesForCreate == null)
			{
				entity.AvailableRolesForCreate = entity.Id.ToString();
			}

			// Saves the seeded permissions first, then clears the permission cache. The order
			// matters because the cache could otherwise be refilled from data that is not yet
			// saved.
			dc.SubmitChanges();

			dc.ClearCachePermissions();
			base.AfterSubmit(dc, entity);
		}

		/// <summary>
		/// With a "roleid" query value, shows a blank form prefilled from that role. Without one,
		/// or when it does not parse, the base create form is used.
		/// </summary>
		public override void Create()
            {
                var roleId = 0;
                int.TryParse(Request.QueryForm("roleid"), out roleId);
                if (roleId == 0)
                {
                    base.Create();
                }
                else
                {
                    // Falls back to the default form template and page layout only when none is
                    // set. Passing "nolayout" suppresses the layout.
                    TemplatePath = string.IsNullOrEmpty(TemplatePath) ? "~/views/" + Name + "/form.haml" : TemplatePath;
                    LayoutPath = string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(Request.QueryForm("nolayout")) ? "~/views/layouts/page.haml" : LayoutPath;

                    using (var dc = new AlraNixDataContext())
                    {
                        var baseRole = dc.Roles.First(r => r.Id == roleId);
                        // Fills the form lists and the anti-forgery token from the base role,
                        // exactly as when editing it.
                        EntityLoaded(dc, baseRole);
                        ViewData["baserole"] = baseRole;
                        // The new role takes only the base role's type. Its permissions are copied
                        // later, in AfterSubmit, through the "baseid" form value.
                        var entity = new Role { TypeId = baseRole.TypeId };
                        if (!string.IsNullOrEmpty(Request.QueryForm("json")))
                        {
                            RenderJson(entity);
                            return;

                        }
                        ViewData["entity"] = entity;
                        RegisterFormScripts();
                        RenderView();
                    }
                }
            }
            
		/// <summary>
		/// Stores the drag-and-drop order sent as "ids[]". Ids that match no role are skipped
		/// without using up a number. For example, ids 7, 99 (missing) and 3 give role 7 order 1
		/// and role 3 order 2.
		/// </summary>
		public void SaveOrder()
		{
			var ids = RequestHelper.GetIdsFromString(Request.QueryForm("ids[]"));

			var sortOrder = 1;
			try
			{
				using (var dc = new AlraNixDataContext())
				{
					foreach (var id in ids)
					{
						var role = dc.Roles.SingleOrDefault(s => s.Id == id);
						if (role != null)
						{
							role.SortOrder = sortOrder;
							sortOrder++;
						}
					}
					// All orders are saved in a single SubmitChanges. Any exception is reported
					// back as an error result.
					dc.SubmitChanges();
				}
			}
			catch (Exception ex)
			{
				// On failure only the error result is rendered.
				RenderJson(new AJAXResult(ex));
				return;
			}

			RenderJson(new AJAXResult());
		}

		protected override void EntityLoaded(AlraNixDataContext dc, Role role)
		{
			// Prepares everything the role form needs: the field labels, companies, all roles
			// sorted by name, the role's permission ids sorted by group and then id, the
			// permission groups, and a fresh anti-forgery token.
			RegisterScript("role/role.js", "jquery.multipleselect.js");

			ViewData["fields"] = new[]
			                     	{
										ResourceHelper.GeneralResource("Role.Name"), 
										ResourceHelper.GeneralResource("Role.Description"), 
										ResourceHelper.GeneralResource("Role.Priority"), 
										ResourceHelper.GeneralResource("Role.Deadline"), 
										ResourceHelper.GeneralResource("Role.Categories"), 
										ResourceHelper.GeneralResource("Role.Stage"), 
										ResourceHelper.GeneralResource("Role.Files"), 
										ResourceHelper.GeneralResource("Role.Assets"), 
			                     	};
			ViewData["companies"] = dc.Companies.OrderBy(c => c.Name).ToList();
			// All roles are loaded first and then sorted by name in memory.
			ViewData["roles"] = dc.Roles.Select(r => r).ToList().OrderBy(x => x.Name).ToList();
			ViewData["permissions"] = dc.RolePermissions.Where(up => up.RoleId == role.Id).OrderBy(up => up.Permission.PermissionGroupId).ThenBy(up => up.PermissionId).Select(up => up.PermissionId).ToArray();
			ViewData["groups"] = dc.PermissionGroups.OrderBy(g => g.Id).ToList();
			ViewData["AntiForgeryToken"] = CreateAntiForgeryToken(Session.Id);
		}

		public void ShowDialog()
		{
			using (var dc = new AlraNixDataContext())
			{
				// The creation dialog lists roles in their saved sort order.
				ViewData["roles"] = dc.Roles.OrderBy(r => r.SortOrder).ToList();
			}

			TemplatePath = "~/views/role/creationDialog.haml";
			RenderView();
		}

		[Security]
		public void Select()
		{
			RegisterScript("table.js", "jquery.multipleselect.js", "role/select.js", "jquery-ui.min.js");
			LayoutPath = "~/views/layouts/popup.haml";
			TemplatePath = "~/views/role/select.haml";

			using (var dc = new AlraNixDataContext())
			{
				int sid;
				int.TryParse(Request.QueryForm("tb_serviceid"), out sid);

				if (sid == -1 || sid == 0)
				{
					ViewData["roles"] = dc.Roles.OrderBy(r => r.SortOrder).ToList();
				}
				else
				{
					var service = dc.Services.FirstOrDefault(x => x.Id == sid);
					// An unknown service id returns before the base List call, so no view is
					// produced.
					if (service == null) return;
					var roles = service.GetWorkflowRoles(dc).Select(x => x.RoleId);
					ViewData["roles"] = dc.Roles.Where(r => roles.Contains(r.Id)).OrderBy(r => r.SortOrder).ToList();
				}
			}

			base.List();
		}

		protected override void BeforeSubmit(AlraNixDataContext dc, Role role)
		{
			// The submitted token must equal the HMAC of the current session id. A different
			// session or a restarted process gives a different value and rejects the save.
			if (Request.QueryForm("AntiForgeryToken") != CreateAntiForgeryToken(Session.Id))
			{
				throw new Exception("Wrong antiforgery token");
			}
			// Only executor roles keep a comment edit timeout. The value is then clamped to 0..99,
			// so 150 becomes 99 and -5 becomes 0.
			role.CommentEditTimeout = role.IsExecutor ? role.CommentEditTimeout : 0;
			role.CommentEditTimeout = role.CommentEditTimeout < 0 ? 0 : (role.CommentEditTimeout > 99 ? 99 : role.CommentEditTimeout);
			// The name is cleaned before the duplicate check, so names are compared in their
			// stored form. The comparison is case-insensitive, so "Admin" clashes with "admin".
			role.Name = XSSHelper.ClearXXS(role.Name);
			if (dc.Roles.ToList().Any(s => s.Id != role.Id && s.Name.ToLower() == role.Name.ToLower()))
			{
				throw new Exception(ResourceHelper.GeneralResource("Role.DoubleNameException"));
			}
			// Permissions are rebuilt only when "pid" is present. Without it, the role's existing
			// permissions are left as they are.
			if (!string.IsNullOrEmpty(Request.QueryForm("pid")))
			{
				var ids = RequestHelper.GetIdsFromString(Request.QueryForm("pid"));

				var showusersall = dc.Permissions.FirstOrDefault(x => x.Alias == "showusersall");

				bool isShowusersall;
				// A true "showusersall" flag adds that permission even if it is missing from
				// "pid".
				if (showusersall != null && bool.TryParse(Request.QueryForm("showusersall"), out isShowusersall) && isShowusersall)
				{
					ids = ids.Union(new int[] { showusersall.Id }).ToArray();
				}
				var edituser = dc.Permissions.FirstOrDefault(x => x.Alias == "editusers");
				var ownedituser = dc.Permissions.FirstOrDefault(x => x.Alias == "editowncompanyusers");
				var deleteuser = dc.Permissions.FirstOrDefault(x => x.Alias == "deleteusers");

				// Executor roles cannot hold "editowncompanyusers", and client roles cannot hold
				// "editusers". These are removed from the requested set.
				if (ownedituser != null && role.TypeId == (int)Domain.Enums.RoleType.Executor && ids.Contains(ownedituser.Id))
				{
					ids = ids.Where(i => i != ownedituser.Id).ToArray();
				}
				if (edituser != null && role.TypeId == (int)Domain.Enums.RoleType.Client && ids.Contains(edituser.Id))
				{
					ids = ids.Where(i => i != edituser.Id).ToArray();
				}

				role.AvailableRolesForDelete = Request.QueryForm("durid");

				if (ids.Length == 0)
				{
					dc.RolePermissions.RemoveRange(role.RolePermissions);
					// With no permissions left, every existing link is removed. The
					// creatable-roles list comes from "arid" for executor roles and from "ownarid"
					// for other types.
					role.AvailableRolesForCreate = role.TypeId == (int)Domain.Enums.RoleType.Executor ? Request.QueryForm("arid") : Request.QueryForm("ownarid");
				}
				else
				{
					// "editusers" takes precedence and uses "arid". Failing that,
					// "editowncompanyusers" uses "ownarid". Without either, the list is cleared.
					role.AvailableRolesForCreate = edituser != null && ids.Contains(edituser.Id) ? Request.QueryForm("arid") : ownedituser != null && ids.Contains(ownedituser.Id) ? Request.QueryForm("ownarid") : null;

					// Syncs the links to the requested set: links not requested are removed, and
					// requested ids without a link are added. For example, existing {1,2} and
					// requested {2,5} remove 1 and add 5.
					dc.RolePermissions.RemoveRange(role.RolePermissions.Where(p => !ids.Contains(p.PermissionId)));
					var userPermissions = role.RolePermissions.Select(up => up.PermissionId).ToArray();
					foreach (var pid in ids)
					{
						if (!userPermissions.Contains(pid))
						{
							var up = new RolePermission { PermissionId = pid };
							role.RolePermissions.Add(up);
						}
					}
				}
			}

			// Stores the name, description and acronym as the text for the current language inside
			// their multilingual XML.
			role.NameXml = LINQHelper.SetCurrentLanguageText(role.Name, role.NameXml);
			role.DescriptionXml = LINQHelper.SetCurrentLanguageText(role.Description, role.DescriptionXml);
			role.AcronymXml = LINQHelper.SetCurrentLanguageText(role.Acronym, role.AcronymXml);

			role.Changed = DateTime.Now;
			role.EditorId = Identity.Id;
		}

		/// <summary>
		/// Created once per process, so tokens issued before a restart no longer match.
		/// </summary>
		private static readonly byte[] AntiForgeryKey = RandomNumberGenerator.GetBytes(32);

		private static string CreateAntiForgeryToken(string sessionId)
		{
			using (var hmac = new HMACSHA256(AntiForgeryKey))
			{
				// A null session id is hashed as an empty string. The token is the hex form of the
				// HMAC-SHA256 digest.
				return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(sessionId ?? string.Empty)));
			}
		}
	}
}
