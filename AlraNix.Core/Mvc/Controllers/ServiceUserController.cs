/*
 * Lists the users linked to one service and edits those links; it also keeps the current user's
 * ordered list of chosen services. Among the table overrides, CustomInit reads the service id and
 * the archive flag from State. GenerateQuery builds one row per linked user and service pair,
 * Search and CustomFilter narrow those rows, ConvertQueryToResult shapes them, and RowAdded turns
 * each row's type code into an icon. The action methods read ids from the request and change
 * ServiceUser or ServiceElected rows in their own data context. They answer either with JSON or by
 * rendering List again. The ServiceId field is shared: CustomInit sets it from State, and Delete,
 * Block and Unblock overwrite it from the request.
 */
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Table of ServiceUserView rows for a single service, with actions that add, re-role, block,
    /// unblock and unlink users.
    /// </summary>
    [SecurityAttribute]
    public class ServiceUserController : TableController<AlraNixDataContext, ServiceUserView>
    {
        /// <summary>
        /// Service whose users are shown or edited; it stays 0 when State names no service or names
        /// an unknown one.
        /// </summary>
        protected int ServiceId;
        /// <summary>
        /// Roles used by the service's workflows, set only when a known service is selected,
        /// otherwise left null, and passed to the view.
        /// </summary>
        protected List<Role> WorkflowRoles;
        /// <summary>
        /// When false, CustomFilter hides archived users; it is set only from the "tb_showarchive"
        /// State value.
        /// </summary>
        protected bool ShowArchive;

        public override void List()
        {
            // The list page needs its own script, including the jQuery colour plugin, and its own
            // stylesheet.
            RegisterScript("service/serviceusers.js", "jquery.color.js");
            RegisterStylesheet("service/serviceusers.css");

            // When the request carries no "nolayout" value, the list is rendered inside the popup
            // layout on a white background.
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = @"~/views/layouts/popup.haml";
                ViewData["whitebg"] = true;
            }
            
            TemplatePath = @"~/views/service/serviceusers.haml";
            base.List();
        }

        /// <summary>
        /// Builds every user-service pair in which the user reaches the service in at least one of
        /// three ways: a direct ServiceUser row, the user's company being linked to the service, or
        /// membership of an executor group assigned to the service.
        /// </summary>
        private IQueryable<ServiceUserView> ServiceUserSimply(AlraNixDataContext dc)
        {
            // Pairs of (executor group id, user id), covering both executors and observers of each
            // group, so that either kind of membership counts as a group link.
            var qEge =
                dc.ExecutorGroupExecutors.Select(ege => new IdId { Id_1 = ege.ExecutorGroupId, Id_2 = ege.UserId})
                .Concat(dc.ExecutorGroupObservers.Select(ege => new IdId { Id_1 = ege.ExecutorGroupId, Id_2 = ege.UserId }));
            
            // Turns the group memberships into (service id, user id) pairs through the groups
            // assigned to each service. Distinct keeps one pair when a user reaches a service
            // through several groups.
            var qSeg = 
                dc.ServiceExecutorGroups.SelectMany(seg => qEge.Where(ege => ege.Id_1 == seg.ExecutorGroupId), (seg, ege) => new { ServiceId = seg.ServiceId, UserId = ege.Id_2 })
                .Distinct();

            // Starts from the cross product of all users and all services. Then it left-joins the
            // company link, the direct row and the group pair, so that any of them can be missing
            // (null).
            var qs =
                dc.Users.SelectMany(u => dc.Services, (u, s) => new { u, s})
                .SelectMany(x => dc.ServiceCompanies.Where(sc => sc.CompanyId == x.u.CompanyId && sc.ServiceId == x.s.Id).DefaultIfEmpty(), (x, sc) => new { u = x.u, s = x.s, sc = sc })
                .SelectMany(x => dc.ServiceUsers.Where(su => su.UserId == x.u.Id && su.ServiceId == x.s.Id).DefaultIfEmpty(), (x, su) => new { u = x.u, s = x.s, sc = x.sc, su = su })
                .SelectMany(x => qSeg.Where(sege => sege.UserId == x.u.Id && sege.ServiceId == x.s.Id).DefaultIfEmpty(), (x, sege) => new { u = x.u, s = x.s, sc = x.sc, su = x.su, sege = sege })
                .Where(x => x.sc != null || x.su != null || x.sege.UserId != null)
                .Select(x => new ServiceUserView
                {
                    ServiceId = x.s.Id,
                    UserId = x.u.Id,
                    RoleId = x.su.RoleId ?? x.u.RoleId,
                    IsDeleted = (bool?)x.su.IsDeleted ?? false,
                    UserName = x.u.Name,
                    IsArchive = x.u.IsArchive,
                    CompanyId = x.u.CompanyId,
                    CompanyName = x.u.Company.Name,
                    Role = dc.Roles.FirstOrDefault(s => s.Id == (x.su.RoleId ?? x.u.RoleId)),
                    Service = x.s,
                    User = x.u,
                    IsExternal = x.s.IsExternal,
                    ServiceIsArchive = x.s.IsArchive,
                    UserLogin = x.u.Login,
                    RoleType = dc.Roles.FirstOrDefault(s => s.Id == (x.su.RoleId ?? x.u.RoleId)).TypeId,
                    Type = (x.su != null ? "user" : (x.sege.UserId != null ? "group" : (x.sc != null ? "company" : ""))) + (x.su != null && x.su.IsDeleted ? "deleted" : "")
                });

            return qs;
        }

        protected override IQueryable<ServiceUserView> GenerateQuery(AlraNixDataContext dc)
        {
            return ServiceUserSimply(dc);
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // Replaces any earlier filter with two numeric filters, one on role id and one on the
            // user's company id. The trailing colon is trimmed from the company label.
            Filter = new Filter<ServiceUserView>();
            Filter.Conditions.Add(
                new NumericFilterCondition<ServiceUserView>("RoleId", ResourceHelper.GeneralResource("Service.Role")));
            Filter.Conditions.Add(
                new NumericFilterCondition<ServiceUserView>("User.CompanyId",
                                                   ResourceHelper.GeneralResource("Service.Company").TrimEnd(':')));
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // Reads the selected service from State. The id must parse as an integer, and a
            // service that does not exist resets it to 0.
            if (!string.IsNullOrEmpty(State["tb_serviceid"]))
            {
                ServiceId = Convert.ToInt32(State["tb_serviceid"]);
                var service = dc.Services.SingleOrDefault(s => s.Id == ServiceId);
                if (service == null)
                    ServiceId = 0;
                else
                {
                    // The "WorkflowDefinitionRule" setting decides between the service's single
                    // workflow and its list of workflows. The roles from either source become
                    // WorkflowRoles.
                    var workflows = Service.IsServiceSettingOnly(dc.Settings.SingleOrDefault(m => m.Key == "WorkflowDefinitionRule"))
                        ? new List<Workflow> { service.GetWorkflow(dc) }
                        : service.GetListWorkflow(dc);
                    WorkflowRoles = service.GetWorkflowRoles(workflows).Select(m => m.Role).ToList();
                }
            }
            if (!string.IsNullOrEmpty(State["tb_showarchive"]))
            {
                ShowArchive = Convert.ToBoolean(State["tb_showarchive"]);
            }
            // Always published, even when no service is selected; in that case the view sees null
            // roles and service id 0.
            ViewData["WorkflowRoles"] = WorkflowRoles;
            ViewData["ServiceId"] = ServiceId;
        }

        protected override IQueryable<ServiceUserView> Search(IQueryable<ServiceUserView> query, DbContext dc)
        {
            // Case-insensitive substring search over name, login, role name, company names and the
            // user's search strings. The term is lowercased and trimmed before matching, and an
            // empty term leaves the query unchanged.
            if (!string.IsNullOrEmpty(State["tb_search"]))
            {
                var search = State["tb_search"].ToLower().Trim();
                return (from su in query
                        where (su.UserName.ToLower().Contains(search) ||
                               su.UserLogin.ToLower().Contains(search) ||
                               Convert.ToString(su.Role.NameXmlMapped).ToLower().Contains(search) ||
                               su.CompanyName.ToLower().Contains(search) ||
                               su.User.Company.FullName.ToLower().Contains(search) ||
                               su.User.SearchString.ToLower().Contains(search) ||
                               su.User.SearchStringComboBox.ToLower().Contains(search))
                        select su);
            }
            return query;
        }

        protected override IQueryable<ServiceUserView> CustomFilter(AlraNixDataContext dc, IQueryable<ServiceUserView> query)
        {
            // Restricts rows to the selected service. With no selected service this keeps only
            // rows whose ServiceId is 0.
            query = query.Where(q => q.ServiceId == ServiceId);

            // Archived users are hidden unless the archive flag is set.
            if (!ShowArchive)
                query = query.Where(u => !u.IsArchive);
           
            return query;
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<ServiceUserView> query)
        {
            // Projects view rows into the table's row shape. It encodes the user id into
            // UserHashId with FormatHelper.EncodeRsa and leaves ServiceName empty.
            return query.Select(q => new ServiceUserDetails
            {
                Id = q.Id,
                UserId = q.UserId,
                UserHashId = FormatHelper.EncodeRsa(q.UserId.ToString().Trim()),
                RoleId = q.RoleId,
                ServiceId = q.ServiceId,
                IsArchive = q.IsArchive,
                UserName = q.UserName,
                UserLogin = q.UserLogin,
                CompanyName = q.CompanyName,
                RoleName = q.Role.Name,
                ServiceName = "",
                IsExecutor = q.RoleType == 1,
                IsDeleted = q.IsDeleted,
                Type = q.Type,
                RowClass = (q.IsDeleted ? "deleted" : (q.IsArchive ? "archive" : "")) + " " + q.Type.ToLower()
            });
        }

        /// <summary>
        /// Runs per rendered row. It swaps the type code for an icon with a localized tooltip, and
        /// it replaces the role name with a status label for blocked or archived users.
        /// </summary>
        protected override void RowAdded(AlraNixDataContext dc, object entity, ref System.Data.DataRow dr)
        {
            var userService = entity as ServiceUserDetails;
            var type = dr["Type"].ToString();
            string alt = "";
            // Matches the type code case-insensitively. An empty code is treated like "user", and
            // a code with no case leaves the tooltip empty.
            switch (type.ToUpperInvariant())
            {
                case "USER":
                case "":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedUser");
                    break;
                case "USERCOMPANY":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedUserCompany");
                    break;
                case "COMPANY":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedCompany");
                    break;
                case "USERCOMPANYDELETED":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedCompanyUserDeleted");
                    break;
                case "USERDELETED":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedUserDeleted");
                    break;
                case "USERCOMPANYGROUPDELETED":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedCompanyUserGroupDeleted");
                    break;
                case "USERGROUPDELETED":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedUserGroupDeleted");
                    break;
                case "USERCOMPANYGROUP":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedUserCompanyGroup");
                    break;
                case "COMPANYGROUP":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedCompanyGroup");
                    break;
                case "USERGROUP":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedUserGroup");
                    break;
                case "GROUP":
                    alt = ResourceHelper.GeneralResource("Service", "LinkedGroup");
                    break;
            }
            // The icon file name comes from the type code, with "user" used when the code is
            // empty. For example, "groupdeleted" selects img/sutype_groupdeleted.png.
            dr["Type"] = string.Format("<img src=\"img/sutype_{0}.png\" class=\"icon16\" title=\"{1}\" />", !string.IsNullOrEmpty(type) ? type : "user", alt);
            if (userService.IsDeleted)
                dr["RoleName"] = ResourceHelper.GeneralResource("Service", "Blocked");
            // Checked after the blocked label, so an archived user who is also blocked shows the
            // archive label.
            if (userService.IsArchive)
                dr["RoleName"] = ResourceHelper.GeneralResource("Service", "IsArchive");
        }

        /// <summary>
        /// Links a comma-style list of users to a service as direct links. An optional parallel
        /// list of role ids can be given, and the outcome is answered as JSON.
        /// </summary>
        public void AddUsers()
        {
            var result = new AJAXResult();
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "uids")))
            {
                var uids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "uids"));
                var rids = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "rids")) ? RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "rids")) : new int[0];
                var serviceId = Convert.ToInt32(RequestHelper.QueryForm(Request, "serviceid"));
                // When role ids are given, there must be exactly one per user id; otherwise the
                // method returns before touching the database.
                if (rids.Length != 0 && uids.Length != rids.Length)
                    return;
                using (var dc = new AlraNixDataContext())
                {
                    var credentials = dc.Services.SingleOrDefault(s => s.Id == serviceId);
                    // Answers 403 unless the principal has "editservices". It also answers 403
                    // when the principal has "editownservices" and the service exists but the
                    // current identity is not one of its owners.
                    if (!Principal.IsInRole("editservices") || (Principal.IsInRole("editownservices") && credentials != null && !credentials.ServiceOwners.Any(x => x.UserId == Identity.Id)))
                        throw new AlraNixWebException(403);
                    var countExecutors = 0;
                    // When the service does not exist, nothing is added and an empty result is
                    // still rendered.
                    if (credentials != null)
                    {
                        var userIds = credentials.ServiceUsers.Select(su => su.UserId).ToArray();
                        var userOnService = credentials.ServiceUsers.Where(ssu => ssu.DirectLink).Select(ssu => ssu.UserId).ToArray();
                        var noLimitExecutors = SecurityHelper.IsNoLimitExecutors();
                        for (var i = 0; i < uids.Length; i++)
                        {
                            // Users already directly linked are skipped. An existing row that is
                            // not a direct link is turned into one rather than duplicated.
                            if (!userOnService.Contains(uids[i]))
                            {
                                if (userIds.Contains(uids[i]))
                                    credentials.ServiceUsers.First(su => su.UserId == uids[i]).DirectLink = true;
                                else
                                {
                                    var su = new ServiceUser();
                                    var u = dc.Users.FirstOrDefault(x => x.Id == uids[i]);
                                    // The role comes from the matching rids entry when that entry
                                    // is positive, otherwise from the user's default role,
                                    // otherwise 0 when the user is not found.
                                    var roleId = (rids.Length != 0 && rids[i] > 0) ? rids[i] : (u != null ? u.RoleId : 0);
                                    su.RoleId = roleId;
                                    su.UserId = uids[i];
                                    su.DirectLink = true;
                                    // Counts new executors only when executors are limited, the
                                    // role has type 1 and the user is not already an executor
                                    // elsewhere. The count feeds the limit check below.
                                    if (!noLimitExecutors && dc.Roles.Any(x => x.Id == roleId && x.TypeId == 1) &&
                                        !SecurityHelper.IsUserAlreadyExecutor(dc, u.Id))
                                        countExecutors++;
                                    credentials.ServiceUsers.Add(su);
                                }
                            }
                        }
                    }
                    try
                    {
                        // The executor limit is checked before saving, so a failure there keeps
                        // every change in this request from being written.
                        if (countExecutors > 0)
                            SecurityHelper.IsExceedIfPlusExecutors(dc, countExecutors);
                        // Saves only when rows were inserted or updated. Any exception, including
                        // one from the limit check, is returned inside the JSON result.
                        if (dc.GetChangeSet().Inserts.Any() || dc.GetChangeSet().Updates.Any())
                            dc.SubmitChanges();
                    }
                    catch (Exception ex)
                    {
                        result = new AJAXResult(ex);
                    }
                }
            }
            RenderJson(result);
        }

        [AllowedRole("editusers")]
        public void ChangeRole()
        {
            var result = new AJAXResult();
            try
            {
                // Each of the three ids must be present and parse as an integer; otherwise a
                // localized ArgumentException ends up in the JSON result.
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "roleid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "roleid"), out int rid))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedRole"));
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out int sid))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedService"));
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "userid"), out int uid))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedUser"));
                // Asks the client to reload only when the static ChangeRole created a new row.
                // Updating an existing row returns false and leaves the result empty.
                if (ChangeRole(rid, sid, uid))
                    result.Result = "reload";
            }
            catch (Exception ex)
            {
                result = new AJAXResult(ex);
            }
            RenderJson(result);
        }

        /// <summary>
        /// Gives one role to many users of one service and always asks for a reload on success.
        /// </summary>
        [AllowedRole("editusers")]
        public void ChangeRoleMass()
        {
            var result = new AJAXResult();
            try
            {
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "roleid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "roleid"), out int rid))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedRole"));
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out int sid))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedService"));
                // The users come from "userids"; an empty list is rejected before any database
                // work.
                var uids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "userids"));
                if (uids.Length == 0)
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.NotSpecifiedUser"));
                using (var dc = new AlraNixDataContext())
                {
                    // An unknown role or service raises a plain exception without a message.
                    // Unlike the static ChangeRole, user ids are not checked for existence.
                    if (!dc.Roles.Any(r => r.Id == rid) || !dc.Services.Any(ss => ss.Id == sid))
                        throw new Exception();
                    // The role is loaded once and passed to every limit check instead of being
                    // looked up per user.
                    var role = dc.Roles.FirstOrDefault(x => x.Id == rid);
                    foreach (var uid in uids)
                    {
                        
                        var su = dc.ServiceUsers.SingleOrDefault(su => su.ServiceId == sid && su.UserId == uid);
                        if (su == null)
                        {
                            // The executor limit is checked before each row changes. It receives a
                            // null previous role for a new row and the current role for an
                            // existing one. A throw ends the loop before anything is saved.
                            SecurityHelper.IsExceedExecutorsOnService(dc, uid, rid, null, role);
                            su = new ServiceUser { UserId = uid, ServiceId = sid };
                            dc.ServiceUsers.Add(su);
                        }
                        else
                            SecurityHelper.IsExceedExecutorsOnService(dc, uid, rid, su.RoleId, role);
                        // Every touched row becomes a direct, unblocked link with the new role.
                        su.RoleId = rid;
                        su.DirectLink = true;
                        su.IsDeleted = false;
                    }
                    if (dc.GetChangeSet().Updates.Count > 0 || dc.GetChangeSet().Inserts.Count > 0)
                        dc.SubmitChanges();
                }
                result.Result = "reload";
            }
            catch (Exception ex)
            {
                result = new AJAXResult(ex);
            }
            RenderJson(result);
        }

        /// <summary>
        /// Sets one user's role on one service and saves at once. It returns true only when a new
        /// ServiceUser row was inserted. It returns false without changes when the role, user or
        /// service does not exist, and also after updating an existing row.
        /// </summary>
        public static bool ChangeRole(int rid, int sid, int uid, Role role = null, bool isMassChange = false)
        {
            bool result = false;
            using (var dc = new AlraNixDataContext())
            {
                if (!dc.Roles.Any(r => r.Id == rid) || !dc.Users.Any(u => u.Id == uid) || !dc.Services.Any(ss => ss.Id == sid))
                    return result;
                // For mass changes the role object is loaded here when the caller did not supply
                // it, and is then handed to the limit check.
                if (isMassChange && role == null)
                {
                    role = dc.Roles.FirstOrDefault(x => x.Id == rid);
                }
                var su = dc.ServiceUsers.SingleOrDefault(su => su.ServiceId == sid && su.UserId == uid);
                if (su == null)
                {
                    // Limit checks may throw. The exception leaves this method before saving, and
                    // callers turn it into an error result.
                    SecurityHelper.IsExceedExecutorsOnService(dc, uid, rid, null, role);
                    su = new ServiceUser { UserId = uid, ServiceId = sid };
                    result = true;
                    dc.ServiceUsers.Add(su);
                }
                else
                    SecurityHelper.IsExceedExecutorsOnService(dc, uid, rid, su.RoleId, role);
                su.RoleId = rid;
                su.DirectLink = true;
                su.IsDeleted = false;
                if (dc.GetChangeSet().Updates.Count > 0 || dc.GetChangeSet().Inserts.Count > 0)
                    dc.SubmitChanges();
            }
            return result;
        }

        /// <summary>
        /// Toggles the given service in the current user's chosen list and answers with the
        /// service's id, decoded full name and path. Removing a service closes the gap in the sort
        /// order, and adding one appends it at the end.
        /// </summary>
        public void ChangeState()
        {
            int sid;
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")) ||
                !int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out sid))
            {
                RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("Service.InvalidService"))));
                return;
            }
            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    var service = dc.Services.FirstOrDefault(s => s.Id == sid);
                    // The user's other chosen services, used both to shift sort orders and to find
                    // the next position.
                    var selected =  dc.ServiceElecteds.Where(s => s.ServiceId != sid && s.UserId == Identity.Id);
                    var serviceSelected = dc.ServiceElecteds.FirstOrDefault(s => s.ServiceId == sid && s.UserId == Identity.Id);

                    object result;
                    if (serviceSelected != null)
                    {
                        // The response is built before the row is removed, while its Service is
                        // still available.
                        result = new
                        {
                            serviceId = serviceSelected.ServiceId,
                            serviceTitle = WebUtility.HtmlDecode(serviceSelected.Service.GetFullNameForTaskList()),
                            servicePath = serviceSelected.Service.Path
                        };
                        // Closes the gap left by the removed entry. For example, orders 1, 2, 3
                        // with 2 removed become 1, 2.
                        foreach (var s in selected.Where(s => s.SortOrder > serviceSelected.SortOrder))
                            s.SortOrder--;
                        dc.ServiceElecteds.Remove(serviceSelected);
                    }
                    else
                    {
                        serviceSelected = new ServiceElected
                        {
                            ServiceId = sid,
                            UserId = Identity.Id,
                            SortOrder = (selected.Any() ? selected.Max(s => s.SortOrder) + 1 : 1),
                            Service = service
                        };
                        dc.ServiceElecteds.Add(serviceSelected);
                        result = new
                        {
                            serviceId = serviceSelected.ServiceId,
                            serviceTitle = WebUtility.HtmlDecode(serviceSelected.Service.GetFullNameForTaskList()),
                            servicePath = serviceSelected.Service.Path
                        };
                    }
                    dc.SubmitChanges();
                    RenderJson(result);
                }
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
            }
        }

        /// <summary>
        /// Renumbers the current user's chosen services 1, 2, 3 and so on, in the order of the
        /// posted ids.
        /// </summary>
        public void SaveOrder()
        {
            var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
            var sortOrder = 1;
            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    foreach (var id in ids)
                    {
                        var ss = dc.ServiceElecteds.SingleOrDefault(s => s.ServiceId == id && s.UserId == Identity.Id);
                        // Ids the user has not chosen are skipped without using up a number. For
                        // example, ids 7, 3, 9 where 3 is not chosen give 7→1 and 9→2.
                        if (ss != null)
                        {
                            ss.SortOrder = sortOrder;
                            sortOrder++;
                        }
                    }
                    dc.SubmitChanges();
                }
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
                return;
            }
            RenderJson(new AJAXResult());
        }

        /// <summary>
        /// Unlinks users from a service, removes their per-service rules, and then renders the list
        /// again. Errors are collected into ViewData rather than thrown.
        /// </summary>
        [AllowedRole("editusers")]
        public override void Delete()
        {
            try
            {
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierIsNotPassed"));
                // The parsed service id is written straight into the ServiceId field, which List
                // then uses to filter the page.
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out ServiceId))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierServiceIsNotTransmitted"));
                var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                if (ids.Length == 0)
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IncorrectUserIdentifierList"));
                using (var dc = new AlraNixDataContext())
                {
                    // Users with a ServiceUser row lose it. Users without one reach the service
                    // only through their company or a group, so they get a new row marked deleted,
                    // which blocks that inherited link.
                    var lstDel = dc.ServiceUsers.Where(su => su.ServiceId == ServiceId && ids.Contains(su.UserId)).ToList();
                    var lstNewUsers = ids.Where(s => !lstDel.Any(su => su.UserId == s)).ToList();
                    dc.ServiceUsers.RemoveRange(
                        dc.ServiceUsers.Where(su => su.ServiceId == ServiceId && ids.Contains(su.UserId)));

                    if (lstNewUsers.Any())
                    {
                        var newSu = lstNewUsers.Select(uid => new ServiceUser {UserId = uid, ServiceId = ServiceId, IsDeleted = true}).ToList();
                        dc.ServiceUsers.AddRange(newSu);
                    }
                    

                    // Removes executor rules, status-rule executor entries, notification rules,
                    // ownership and escalation-rule entries that name these users on this service.
                    dc.ServiceExecutorRules.RemoveRange(
                        dc.ServiceExecutorRules.Where(er => er.ServiceId == ServiceId && er.ExecutorId != null && ids.Contains((int)er.ExecutorId)));
                    dc.ServiceStatusRuleExecutors.RemoveRange(dc.ServiceStatusRuleExecutors.Where(
                        re =>
                        re.ExecutorId != null && ids.Contains((int)re.ExecutorId) &&
                        dc.ServiceStatusRules.Any(
                            sr => sr.Id == re.RuleId && sr.ServiceId == ServiceId)));
                    dc.NotificationRules.RemoveRange(
                        dc.NotificationRules.Where(nr => nr.ServiceId == ServiceId && ids.Contains((int)nr.UserId)));
                    dc.ServiceOwners.RemoveRange(dc.ServiceOwners.Where(o => ids.Contains(o.UserId) && o.ServiceId == ServiceId));
                    dc.ServiceEscalationRuleUsers.RemoveRange(
                        dc.ServiceEscalationRuleUsers.Where(
                            x =>
                            x.UserId != null && ids.Contains((int)x.UserId) && x.ServiceEscalationRules.Service.Id == ServiceId));
                    // Removes escalation rules that have no users left.
                    dc.ServiceEscalationRules.RemoveRange(
                        dc.ServiceEscalationRules.Where(x => x.ServiceEscalationRuleUsers.Count == 0));
                    // A second pass over executor rules also removes those in which the users
                    // appear as observers.
                    dc.ServiceExecutorRules.RemoveRange(
                        dc.ServiceExecutorRules.Where(
                            a => a.ServiceId == ServiceId && ((a.ExecutorId != null && ids.Contains((int) a.ExecutorId)) || a.ObserverId != null && ids.Contains((int)a.ObserverId))));
                    dc.SubmitChanges();
                    // Tells the user that some users were linked through a company or group and
                    // were blocked rather than unlinked.
                    if(lstNewUsers.Any())
                        ViewData.Exceptions.Add(new Exception(ResourceHelper.GeneralResource("Service", "LinkedCompanyOrUserGroupDeleted")));
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                // Database errors are wrapped by SqlExceptionHelper before being shown. Other
                // exceptions are shown as they are.
                var wex = Common.Helpers.SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(wex);
            }
            catch (DbUpdateException ex)
            {
                var wex = Common.Helpers.SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(wex);
            }
            catch (Exception ex)
            {
                ViewData.Exceptions.Add(ex);
            }
            // Runs even after an error, so the page always renders again with any collected
            // messages.
            List();
        }

        /// <summary>
        /// Marks users as blocked on a service and renders the list again. It reuses an existing
        /// row, or creates a bare one for users linked only through company or group.
        /// </summary>
        [AllowedRole("editusers")]
        public void Block()
        {
            try
            {
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierIsNotPassed"));
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out ServiceId))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierServiceIsNotTransmitted"));
                var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                if (ids.Length == 0)
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IncorrectUserIdentifierList"));
                using (var dc = new AlraNixDataContext())
                {
                    // Loads all matching rows in one query, then matches each id in memory instead
                    // of querying per user.
                    var existsServiceUser = dc.ServiceUsers.Where(su => ids.Contains(su.UserId) && su.ServiceId == ServiceId).ToList();
                    foreach (var uid in ids)
                    {
                        // Duplicate ids reuse the same row after its first pass, because the new
                        // row is not in existsServiceUser. This may add a second row for a user
                        // who had none.
                        var ssu = existsServiceUser.SingleOrDefault(u => u.UserId == uid && u.ServiceId == ServiceId);
                        if (ssu == null)
                        {
                            ssu = new ServiceUser { UserId = uid, ServiceId = ServiceId };
                            dc.ServiceUsers.Add(ssu);
                        }
                        ssu.IsDeleted = true;
                    }
                    dc.SubmitChanges();
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                var wex = Common.Helpers.SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(wex);
            }
            catch (DbUpdateException ex)
            {
                var wex = Common.Helpers.SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(wex);
            }
            catch (Exception ex)
            {
                ViewData.Exceptions.Add(ex);
            }
            List();
        }

        /// <summary>
        /// Lifts the block for the given users on a service and answers with JSON instead of
        /// re-rendering.
        /// </summary>
        [AllowedRole("editusers")]
        public void Unblock()
        {
            var result = new AJAXResult();
            try
            {
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierIsNotPassed"));
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")) ||
                    !int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out ServiceId))
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierServiceIsNotTransmitted"));
                var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                if (ids.Length == 0)
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IncorrectUserIdentifierList"));
                using (var dc = new AlraNixDataContext())
                {
                    // Only rows currently marked deleted are touched. The executor limit is
                    // checked for each row before it is unblocked, and a throw stops the request
                    // before saving.
                    foreach (var ssu in dc.ServiceUsers.Where(su => su.ServiceId == ServiceId && ids.Contains(su.UserId) && su.IsDeleted))
                    {
                        SecurityHelper.IsMaxExecutorFromUnblockOnService(dc, ssu);
                        // A row without its own role exists only to hold the block, so it is
                        // removed and the user falls back to the company or group link. A row with
                        // a role is kept and marked as no longer deleted.
                        if (!ssu.RoleId.HasValue)
                            dc.ServiceUsers.Remove(ssu);
                        else
                            ssu.IsDeleted = false;
                    }
                    dc.SubmitChanges();
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                result = new AJAXResult(Common.Helpers.SqlExceptionHelper.WrapException(ex));
            }
            catch (DbUpdateException ex)
            {
                result = new AJAXResult(Common.Helpers.SqlExceptionHelper.WrapException(ex));
            }
            catch (Exception ex)
            {
                result = new AJAXResult(ex);
            }
            RenderJson(result);
        }
    }
}
