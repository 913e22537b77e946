/*
 * Provides user-table row templates and AJAX actions that link users to services, set their roles
 * and search users by name. FormatRow builds one row as templates, mapping each column id to a
 * string with {@Field} placeholders. It also uses ViewData for Excel output, the select action and
 * fixed columns. The role and service actions read integer ids from the query or form and return
 * an AJAXResult as JSON. ChangeSystemRole and AvailableServices each open their own
 * AlraNixDataContext, as do AddSelectedServices and FindUsers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlraNix.Common.Table;
using AlraNix.Common.ActionResult;

using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;

using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Mvc.ViewHelpers;
using System.Collections.Specialized;
using AlraNix.Security;
using AlraNix.Domain.Helpers;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace AlraNix.Mvc.Controllers
{
    public partial class UserController : TableController<AlraNixDataContext, User>
    {
        /// <summary>
        /// Casts _entity to UserDetails, so any other entity type throws InvalidCastException
        /// before a row is built.
        /// </summary>
        protected override NameValueCollection FormatRow(object _entity)
        {
            // Stores the "Id" column in ViewData as FixedColumns; this runs again on every row.
            if(Columns.Any(c => c.Id=="Id"))
                (ViewData as Hashtable)["FixedColumns"] = Columns.Where(c=>c.Id=="Id").ToList();
            UserDetails ud = (UserDetails)_entity;
            NameValueCollection res = new NameValueCollection();
            foreach(Column c in VisibleColumns)
            {
                switch (c.Id)
                {
                    case "Name":
                        // Excel output takes ExcelFormat, or the bare placeholder when that is
                        // null, so archived users get no archive class there.
                        if ((ViewData as Hashtable).ContainsKey("excel"))
                        {
                            res[c.Id] = c.ExcelFormat ?? "{@" + c.Id + "}";
                        }
                        else
                        {
                            // For archived users, every "<a " in the format gains the archive
                            // class, e.g. "<a href=x>" becomes "<a class=\"archive\" href=x>".
                            res[c.Id] = ud.IsArchive ? c.Format.Replace("<a ", "<a class=\"archive\" ") : c.Format;
                            
                        }
                        break;
                    case "IsAvailable":
                        // The value's text goes into the image name, the showUserSchedule argument
                        // and the alt text, beside the user id and title; a null value leaves the
                        // cell empty.
                        if(ud.IsAvailable.HasValue)
                            res[c.Id] = String.Format("&#160;<img src=\"img/user/available{0}.png\" class=\"icon24\" onclick=\"showUserSchedule({1},'{0}');return false;\" alt=\"{0}\" title=\"{2}\" />", ud.IsAvailable.Value, ud.Id, ud.IsAvailableTitle);
                        else
                            res[c.Id] = "";
                        break;
                    default:
                        res[c.Id] = c.Format ?? "{@" + c.Id + "}";
                        break;
                }
            }
            // Adds a primary key placeholder when that column is hidden, so the row still carries
            // the key.
            if(!String.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
                res[PrimaryKey] = "{@" + PrimaryKey + "}";
            if (HasRowClass)
                res["RowClass"] = "{@RowClass}";
            // In select mode the helper receives an onclick that calls addSelectedUsers and a list
            // naming IsAvailable; other actions use the helper's default links.
            if (ViewData["Action"].ToString() == "select")
                ViewHelpers.TableRowFormatHelper.AddLinksToCell(res, VisibleColumns, ViewData, new List<string> { "IsAvailable"}, "", "onclick=\"return addSelectedUsers({0})\"");
            else
                res = ViewHelpers.TableRowFormatHelper.AddLinksToCell(res, VisibleColumns, ViewData);
            return res;
        }

        [AllowedRole(new[] { "editusers" })]
        public void ChangeRole()
        {
            // A missing or non-integer roleid, serviceid or userid returns at once, with no
            // response written.
            int serviceid,roleid;
            if(String.IsNullOrEmpty(RequestHelper.QueryForm(Request,"roleid")) || !Int32.TryParse(RequestHelper.QueryForm(Request,"roleid"), out roleid))
                return;
            if(String.IsNullOrEmpty(RequestHelper.QueryForm(Request,"serviceid")) || !Int32.TryParse(RequestHelper.QueryForm(Request,"serviceid"), out serviceid))
                return;
            int userid;
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "userid"), out userid))
                return;
            AJAXResult res = new AJAXResult();
            try
            {
                // The overload does the work; any exception it throws is turned into an error
                // AJAXResult instead of escaping.
                ChangeRole(roleid, serviceid, userid, null, false);
            }
            catch (Exception _x)
            {
                res = new AJAXResult(_x);
            }
            RenderJson(res);
        }

        [AllowedRole(new[] { "editusers" })]
        public void ChangeRoleMass()
        {
            AJAXResult res = new AJAXResult();
            int userid;
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "userid"), out userid))
                return;
            int roleid = new int();
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "roleid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "roleid"), out roleid))
                return;
            // The serviceids[] values become an id array; an empty array returns with no response.
            var serviceids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "serviceids[]"));
            if (serviceids.Length == 0)
                return;
            // Services are handled in order, and the first exception stops the loop, so services
            // before it have already been passed to ChangeRole.
            foreach (int serviceid in serviceids)
            {
                try
                {
                    ChangeRole(roleid, serviceid, userid, null, false);
                }
                catch (Exception _x)
                {
                    res = new AJAXResult(_x);
                    break;
                }
            }
            RenderJson(res);
        }

        [AllowedRole(new[] { "editusers" })]
        public void ChangeSystemRole()
        {
            int uid, rid;
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "roleid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "roleid"), out rid))
                return;
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "userid"), out uid))
                return;
            // No response is written here, even when the user id matches no user.
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                User user = dc.Users.FirstOrDefault(u => u.Id == uid);
                if (user == null)
                    return;
                // Sets the user's own RoleId, which AddSelectedServices later copies into new
                // service links.
                user.RoleId = rid;
                dc.SubmitChanges();
            }
        }

        public void AvailableServices(string userid)
        {
            int uid;
            if (String.IsNullOrEmpty(userid) || !Int32.TryParse(userid, out uid))
                return;
            using(AlraNixDataContext dc=new AlraNixDataContext())
            {
                // Keeps services with no child services that are not archived, dropping any with
                // an active link (not deleted, not archived) to this user in
                // ServiceUserSimplyViews. ToList runs the query while the context is still open.
                ViewData["services"] = dc.Services.Where(s => !s.Services.Any() && !s.IsArchive &&
                    !dc.ServiceUserSimplyViews.Where(suv => suv.ServiceId == s.Id && !suv.IsDeleted && !suv.IsArchive && suv.UserId==uid).Any()).OrderBy(s => s.OrderNumber).ToList();
                TemplatePath = "~/views/user/availableservices.haml";
                // Layout "none" renders the template alone.
                LayoutPath = "none";
                RenderView();
            }
        }

        [AllowedRole(new[] { "editusers" })]
        public void AddSelectedServices()
        {
            int userid;
            AJAXResult res = new AJAXResult();
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userid")) || !Int32.TryParse(RequestHelper.QueryForm(Request, "userid"), out userid))
                return;
            var serviceids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "serviceids[]"));
            if (serviceids.Length == 0)
                return;
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                var user = dc.Users.Single(u => u.Id == userid);
                if (user == null)
                    return;
                foreach (int id in serviceids)
                {
                    var serv = dc.Services.SingleOrDefault(s => s.Id == id);
                    // A link is added only when the service exists, is not archived and the user
                    // has no ServiceUser row for it.
                    if (serv != null && !serv.IsArchive && !user.ServiceUsers.Any(su => su.ServiceId == id))
                    {
                        // A new link takes the user's system RoleId and is marked DirectLink.
                        int roleid = user.RoleId;
                        ServiceUser su = new ServiceUser()
                        {
                            UserId = userid,
                            ServiceId = id,
                            RoleId = roleid,
                            DirectLink = true
                        };
                        dc.ServiceUsers.Add(su);
                    }
                }
                // Saves only when links were queued; otherwise the default result is returned.
                if (dc.GetChangeSet().Inserts.Any())
                {
                    try
                    {
                        // This check runs before SubmitChanges. If it or the save throws, nothing
                        // more is saved and the exception is returned as the AJAX result.
                        SecurityHelper.IsExceedExecutorsOnService(dc, userid, user.RoleId, null, user.Role);
                        dc.SubmitChanges();
                    }
                    catch (Exception _x)
                    {
                        res = new AJAXResult(_x);
                    }
                }
                RenderJson(res);
            }
        }

        public void FindUsers()
        {
            if(String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
                return;
            int limit;
            string mode = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "mode")) ?
                RequestHelper.QueryForm(Request, "mode").ToUpper() : "NONE";
            // Spaces become wildcards, e.g. q "ann smi" becomes "%ann%smi%", which ILike matches
            // case-insensitively. A missing or invalid limit falls back to 10.
            string search = String.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));
            if (!Int32.TryParse(RequestHelper.QueryForm(Request, "limit"), out limit))
                limit = 10;
            string s = "";
            using(AlraNixDataContext dc=new AlraNixDataContext())
            {
                var res = dc.Users.Where(u => EF.Functions.ILike(u.Name, search));
                if (mode == "FORALLSERVICES")
                {
                    // FORALLSERVICES keeps users with an active service link whose company is not
                    // archived; Distinct removes the repeats the join makes for users with several
                    // links.
                    res = res.Join(dc.ServiceUserSimplyViews, q => q.Id, su => su.UserId, (q, su) => new { q, su })
                        .Where(h => !h.su.IsDeleted && !h.su.IsArchive && !h.su.Company.IsArchive)
                        .Select(h => h.q).Distinct();
                    // Without showusersall, results are limited to users whose company path starts
                    // with the current user's company path. First throws if the current identity
                    // has no user row.
                    if (!Principal.IsInRole("showusersall"))
                    {
                        User CurrentUser = dc.Users.First(u => u.Id == Identity.Id);
                        string currentUserCompanyPath = CurrentUser.Company.Path;
                        res = res.Where(u => EF.Functions.ILike(u.Company.Path, currentUserCompanyPath + "%"));
                    }
                }
                // Writes one "Name|Id" line per user, ordered by name and capped at limit, e.g.
                // "Ann Smith|42".
                foreach(string dr in res.OrderBy(u => u.Name).Take(limit).Select(u => String.Format("{0}|{1}", u.Name, u.Id)).ToArray())
                    s += dr + Environment.NewLine;
            }
            // Waits for the write to finish; when nothing matches, an empty string is written.
            Response.WriteAsync(s).Wait();
        }
    }
}
