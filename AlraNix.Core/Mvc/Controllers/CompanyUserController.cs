/*
 * Shows a table of one company's users and lets editors change a user's role or archive and
 * restore users. It builds on the TableController pipeline: CustomInit reads the saved table state
 * and the current user's role, CreateFilterConditions adds a role filter, and Search and
 * CustomFilter narrow the query. ConvertQueryToResult then projects users to UserDetails, and
 * RowAdded adjusts each rendered row. CustomInit sets CompanyId, ShowArchive,
 * _availableRolesForCreate and _isCanEditUsers, which CustomFilter and RowAdded read afterwards,
 * so those hooks depend on it having run first. ChangeRole, Block and Unblock are limited to the
 * editusers role. Block and Unblock record errors in ViewData and always re-render through List.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using AlraNix.Common.ActionResult;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using SqlException = System.Data.Common.DbException;

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public class CompanyUserController : TableController<AlraNixDataContext, User>
    {
        /// <summary>
        /// Starts as true until CustomInit replaces it with whether the current role has the
        /// editusers permission.
        /// </summary>
        private bool _isCanEditUsers = true;

        /// <summary>
        /// Stays 0 when tb_companyid is absent or names no company, so CustomFilter then matches
        /// only users whose CompanyId is 0.
        /// </summary>
        protected int CompanyId;

        /// <summary>
        /// When false, which is the default, archived users are filtered out of the table.
        /// </summary>
        protected bool ShowArchive;

        /// <summary>
        /// Role ids taken from the current role's AvailableRolesForCreate. An empty array means no
        /// restriction, and RowAdded and ChangeRole both treat it that way.
        /// </summary>
        private int[] _availableRolesForCreate;

        public override void List()
        {
            RegisterScript("company/companyusers.js", "jquery.color.js", "jquery.alerts.js");
            RegisterStylesheet("alerts/jquery.alerts.css");
            // Without nolayout the table opens in the popup layout on a white background. With
            // nolayout only the template is set, and the layout is left as it was.
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/company/companyusers.haml";
                ViewData["whitebg"] = true;
            }
            else
            {
                TemplatePath = "~/views/company/companyusers.haml";
            }
            base.List();
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // A new Filter is created on every call, so conditions never accumulate across
            // requests.
            Filter = new Filter<User>();
            Filter.Conditions.Add(new NumericFilterCondition<User>("RoleId", ResourceHelper.GeneralResource("Service.Role")));
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            if (!String.IsNullOrEmpty(State["tb_companyid"]))
            {
                // Convert.ToInt32 throws on a non-numeric state value instead of falling back to
                // 0.
                CompanyId = Convert.ToInt32(State["tb_companyid"]);
                Company cc = dc.Companies.SingleOrDefault(c => c.Id == CompanyId);
                if (cc == null)
                {
                    CompanyId = 0;
                }
            }

            if (!String.IsNullOrEmpty(State["tb_showarchive"]))
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case and throws on
                // other text.
                ShowArchive = Convert.ToBoolean(State["tb_showarchive"]);
            }

            // First throws if the signed-in user's row is missing.
            Role currentUserRole = dc.Users.First(x => x.Id == Identity.Id).Role;
            IQueryable<Role> roles = dc.Roles.AsQueryable();

            _availableRolesForCreate = RequestHelper.GetIdsFromString(currentUserRole.AvailableRolesForCreate);
            _isCanEditUsers = currentUserRole.HasPermissionCache("editusers");

            ViewData["CompanyId"] = CompanyId;
            // The full role list is offered only to roles without create restrictions. Restricted
            // roles get an empty list.
            ViewData["Roles"] = _availableRolesForCreate.Length == 0 ? roles.ToList() : new List<Role>();
            // Aliases are lower-cased so they match lower-case permission names.
            ViewData["Permissions"] = dc.RolePermissions.Where(x => x.RoleId == currentUserRole.Id).Select(x => x.Permission.Alias.ToLower()).ToList();
        }

        protected override IQueryable<User> Search(IQueryable<User> query, DbContext dc)
        {
            // The search text is lower-cased and trimmed, then matched as a substring of name,
            // login, role name, company full name and both search strings. For example, "  ADM "
            // becomes "adm". Empty text returns the query unchanged.
            if (!String.IsNullOrEmpty(State["tb_search"]))
            {
                string search = State["tb_search"].ToLower().Trim();
                return query.Where(u => u.Name.ToLower().Contains(search) ||
                                        u.Login.ToLower().Contains(search) ||
                                        Convert.ToString(u.Role.NameXmlMapped).ToLower().Contains(search) ||
                                        u.Company.FullName.ToLower().Contains(search) ||
                                        u.SearchString.ToLower().Contains(search) ||
                                        u.SearchStringComboBox.ToLower().Contains(search));
            }

            return query;
        }

        protected override IQueryable<User> CustomFilter(AlraNixDataContext dc, IQueryable<User> query)
        {
            // Every listing is limited to one company, even when archived users are shown.
            query = query.Where(q => q.CompanyId == CompanyId);
            if (!ShowArchive)
            {
                query = query.Where(u => !u.IsArchive);
            }

            return query;
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<User> query)
        {
            // Id and UserId both hold the user's id. RowClass "archive" marks archived rows.
            return query.Select(q => new UserDetails()
                                         {
                                             Id = q.Id,
                                             UserId = q.Id,
                                             RoleId = q.RoleId,
                                             IsArchive = q.IsArchive,
                                             Name = q.Name,
                                             Login = q.Login,
                                             Email = q.Email,
                                             Position = q.Position,
                                             CompanyName = q.Company.Name,
                                             RoleNameXml = q.Role.NameXml,
                                             Phone = q.GetTelephonesString(),
                                             RowClass = q.IsArchive ? "archive" : ""
                                         });
        }

        protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
        {
            UserDetails userDetails = entity as UserDetails;

            // The name becomes an editUser link only when the Name column is visible and the user
            // is in the editusers role. The name is HTML-encoded because it is inserted into
            // markup.
            if (VisibleColumns.Any(vc => vc.Id == "Name") && (Context.User.IsInRole("editusers") && userDetails != null))
            {
                dr["Name"] = String.Format("<a href=\"#\" onclick=\"return editUser('{0}');\">{1}</a>", userDetails.Id, System.Net.WebUtility.HtmlEncode(userDetails.Name));
            }

            if (_availableRolesForCreate.Length != 0)
            {
                dr["Role"] = userDetails.RoleName;
            }

            // When role restrictions exist, users whose role is outside the allowed set get a
            // blank options cell. For example, with allowed {2,3} a user with role 5 loses the
            // options cell, and a null RoleId is read as 0.
            if (_isCanEditUsers && _availableRolesForCreate.Length != 0)
            {
                if (!_availableRolesForCreate.Contains(userDetails.RoleId.GetValueOrDefault()))
                {
                    dr["options"] = "";
                }
            }

            // Runs last, so for archived users the archive label replaces whatever role text was
            // set above.
            if (userDetails != null && userDetails.IsArchive)
            {
                dr["Role"] = ResourceHelper.GeneralResource("Service", "IsArchive");
            }
        }

        [AllowedRole("editusers")]
        public void ChangeRole()
        {
            AJAXResult result = new AJAXResult();
            try
            {
                int rid;
                if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "roleid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "roleid"), out rid))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedRole"));
                }

                int uid;
                if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "userid"), out uid))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedUser"));
                }

                ChangeRole(rid, uid, Identity.Id);
                result.Result = "reload";
            }
            catch (Exception ex)
            {
                result = new AJAXResult(ex);
            }

            RenderJson(result);
        }

        /// <summary>
        /// Changes a user's role on behalf of currUserId and throws if the user is not found. When
        /// the editor's role has create restrictions, both the user's current role and the new role
        /// must be allowed. For example, with allowed {2,3}, a change from 2 to 3 passes, while 2
        /// to 5 or 5 to 2 throws.
        /// </summary>
        public static void ChangeRole(int rid, int uid, int currUserId)
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                User user = dc.Users.FirstOrDefault(u => u.Id == uid);
                if (user == null)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedUser"));
                }

                // проверить ограничения на доступные роли для создания
                int[] availableRoleIds = RequestHelper.GetIdsFromString(dc.Users.First(x => x.Id == currUserId).Role.AvailableRolesForCreate);
                if (availableRoleIds.Length != 0)
                {
                    if (!availableRoleIds.Contains(user.RoleId) || !availableRoleIds.Contains(rid))
                        throw new Exception(ResourceHelper.GeneralResource("User.CantChangeRole"));
                }

                // Called with the new role id before RoleId is assigned, so it sees the user's old
                // role.
                SecurityHelper.IsExecutorsCountExceeded(dc, user, rid, user.CompanyId, user.IsArchive);

                user.RoleId = rid;
                user.EditorId = currUserId;
                // The editor and a local timestamp are recorded together with the role.
                user.Changed = DateTime.Now;

                // Commits only when there are pending updates or inserts.
                if (dc.GetChangeSet().Updates.Count > 0 || dc.GetChangeSet().Inserts.Count > 0)
                {
                    dc.SubmitChanges();
                }
            }
        }

        [AllowedRole("editusers")]
        public void Block()
        {
            try
            {
                // Both an absent id and an id string that parses to no ids throw. The catches
                // below record the error, and the table still renders.
                if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierIsNotPassed"));
                }

                int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                if (ids.Length == 0)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IncorrectUserIdentifierList"));
                }                

                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    // Ids that match no user are ignored. All matched users are archived in the
                    // single SubmitChanges call below.
                    foreach (User user in dc.Users.Where(u => ids.Contains(u.Id)))
                    {
                        user.IsArchive = true;
                    }

                    dc.SubmitChanges();
                }
            }
            catch (SqlException ex)
            {
                // Database errors are passed through SqlExceptionHelper.WrapException before being
                // added to ViewData.Exceptions.
                Exception cnhex = SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(cnhex);
            }
            catch (DbUpdateException ex)
            {
                Exception cnhex = SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(cnhex);
            }
            catch (Exception ex)
            {
                ViewData.Exceptions.Add(ex);
            }

            // Runs whether or not the update succeeded, so any recorded errors appear together
            // with the refreshed table.
            List();
        }

        [AllowedRole("editusers")]
        public void Unblock()
        {
            try
            {
                if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierIsNotPassed"));
                }

                int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                if (ids.Length == 0)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IncorrectUserIdentifierList"));
                }

                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    // Mirrors Block but clears the archive flag, and its errors are handled the
                    // same way.
                    foreach (User user in dc.Users.Where(u => ids.Contains(u.Id)))
                    {
                        user.IsArchive = false;
                    }

                    dc.SubmitChanges();
                }
            }
            catch (DbUpdateException ex)
            {
                Exception cnhex = SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(cnhex);
            }
            catch (SqlException ex)
            {
                Exception cnhex = SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(cnhex);
            }
            catch (Exception ex)
            {
                ViewData.Exceptions.Add(ex);
            }
            
            List();
        }
    }
}
