/*
 * Serves user lookups, lists of task types a service can still take, and the service-list filter
 * for a table controller over services. Three lookup flavours (plain text, JSON, and a JSON
 * variant that lists users even with no search text) build the same query over the service-user
 * view. The query is narrowed by service, drops archived users, keeps only the caller's company
 * subtree unless the caller holds "showusersall", and for executors requires a role with the
 * "execute" permission. CustomFilter chooses, by action key and stored state, which restrictions
 * and extra view data apply to the service query.
 */
using System.Linq.Dynamic.Core;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Common.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Collections.Generic;

namespace AlraNix.Mvc.Controllers
{
    public partial class ServiceController : TableController<AlraNixDataContext, Service>
    {
        /// <summary>
        /// Writes matches to the response as plain text, one "Name|Id" line per user.
        /// </summary>
        protected void FindUsers(string sid, FindUserType type)
        {
            // With no search text nothing is written at all, not even an empty body.
            if (string.IsNullOrEmpty(Request.QueryForm("q")))
                return;


            // Spaces become SQL wildcards, so "ann pet" turns into "%ann%pet%" and matches names
            // containing those parts in that order.
            var search = string.Format("%{0}%", Request.QueryForm("q").Replace(' ', '%'));


            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                int serviceId;

                // An unparsable or missing sid leaves serviceId at 0, which the queries read as
                // "any service".
                int.TryParse(sid, out serviceId);


                StringBuilder b = new StringBuilder();

                // Path of the caller's company; First throws if that company id has no row. Users
                // are later kept only when their company path starts with it, i.e. the caller's
                // company and its subtree.
                string path =
                    dc.Companies.Where(c => c.Id == Identity.CompanyId).Select(x => x.Path).First();

                // Holders of "showusersall" skip the company-path restriction; both branches are
                // otherwise the same query.
                if (!Principal.IsInRole("showusersall"))
                {
                    // The "execute" permission test applies only to FindUserType.Executor; every
                    // other type passes that clause unchanged.
                    var query1 = from su in dc.ServiceUserSimplyViews
                                 where (serviceId == 0 || su.ServiceId == serviceId) &&
                                       !su.User.IsArchive && su.User.Company.Path.StartsWith(path) &&
                                       EF.Functions.ILike(su.User.Name, search) &&
                                       (FindUserType.Executor != type || su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute"))
                                 orderby su.User.Name
                                 select new { Id = su.User.Id, Name = su.User.Name };
                    // Distinct removes repeats from a user holding several roles or rows in the
                    // view.
                    foreach (var su in query1.Distinct())
                    {
                        b.AppendLine(string.Format("{0}|{1}", su.Name, su.Id));
                    }
                }
                else
                {
                    var query1 = from su in dc.ServiceUserSimplyViews
                    where (serviceId == 0 || su.ServiceId == serviceId) &&
                    !su.User.IsArchive &&
                    EF.Functions.ILike(su.User.Name, search) &&
                    (FindUserType.Executor != type || su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute")) 
                    orderby su.User.Name
                    select new { Id = su.User.Id, Name = su.User.Name };

                    foreach (var su in query1.Distinct())
                    {
                        b.AppendLine(string.Format("{0}|{1}", su.Name, su.Id));
                    }
                    
                }
                // Blocks until the write completes, since the method returns void.
                Response.WriteAsync(b.ToString()).Wait();
            }
        }
      

        /// <summary>
        /// Executor, Participant and Coordinator lookups differ only in the type passed; in the
        /// shown queries only Executor adds a filter.
        /// </summary>
        public void FindExecutorsJson(string sid)
        {
            FindUsersJson(sid, FindUserType.Executor);
        }

        public void FindParticipantsJson(string sid)
        {
            FindUsersJson(sid, FindUserType.Participant);
        }

        public void FindCoordinatorsJson(string sid)
        {
            FindUsersJson(sid, FindUserType.Coordinator);
        }

        /// <summary>
        /// Renders {results: [...]} where each entry's id is the view's UserName and uid wraps the
        /// numeric user id; matching is done on User.Name, not on UserName.
        /// </summary>
        protected void FindUsersJson(string sid, FindUserType type)
        {
            int serviceId;

            int.TryParse(sid, out serviceId);

            var r = new List<object>();
            var search = $"%{Request.QueryForm("q").Replace(' ', '%')}%";
            if (string.IsNullOrEmpty(search))
            {
                RenderJson(new { results = r });
            }
            else
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    string path = dc.Companies.Where(c => c.Id == Identity.CompanyId).Select(x => x.Path).First();
                    
                    if (!Principal.IsInRole("showusersall"))
                    {
                        var query1 = from s in dc.ServiceUserSimplyViews
                                     where (serviceId == 0 || s.ServiceId == serviceId) &&
                                    !s.User.IsArchive && s.User.Company.Path.StartsWith(path) &&
                                    EF.Functions.ILike(s.User.Name, search) &&
                                    (FindUserType.Executor != type || s.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute")) 
                                     orderby s.User.Name
                                     select new { Id = s.User.Id, UserName = s.UserName };
                        // At most 20 distinct users are returned, in name order.
                        foreach (var su in query1.Distinct().Take(20))
                        {
                            r.Add(new {id = su.UserName, uid = new {Id = su.Id}});
                        }
                    }
                    else
                    {
                        var query1 = from s in dc.ServiceUserSimplyViews
                                     where (serviceId == 0 || s.ServiceId == serviceId) &&
                                     !s.User.IsArchive &&
                                     (EF.Functions.ILike(s.User.Name, search) &&
                                     (FindUserType.Executor != type || s.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute")))
                                     orderby s.User.Name
                                     select new { Id = s.User.Id, UserName = s.UserName };

                        foreach (var su in query1.Distinct().Take(20))
                        {
                            r.Add(new { id = su.UserName, uid = new { Id = su.Id } });
                        }
                    }
                    RenderJson(new
                    {
                        results = r
                    });
                }
        }


        /// <summary>
        /// Participant lookup for task forms: with no search text it still returns up to 20 users
        /// of the service instead of nothing.
        /// </summary>
        public void FindParticipantsForTaskJson(string sid)
        {
            int serviceId;
            FindUserType type = FindUserType.Participant;
            int.TryParse(sid, out serviceId);

            List<object> d = new List<object>();
            // Same filters as FindUsersJson minus the name pattern; because type is fixed to
            // Participant, the "execute" clause never restricts here.
            if (string.IsNullOrEmpty(Request.QueryForm("q")))
            {
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    string path = dc.Companies.Where(c => c.Id == Identity.CompanyId).Select(x => x.Path).First();
                    if (!Principal.IsInRole("showusersall"))
                    {
                        var query1 =
                            from s in dc.ServiceUserSimplyViews
                            where (serviceId == 0 || s.ServiceId == serviceId) &&
                                !s.User.IsArchive && s.User.Company.Path.StartsWith(path) &&
                                (FindUserType.Executor != type || s.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute"))
                            orderby s.User.Name
                            select new { Id = s.User.Id, UserName = s.UserName };
                        
                        foreach (var su in query1.Distinct().Take(20))
                        {
                            d.Add(new { id = su.UserName, uid = new { Id = su.Id } });
                        }
                    }
                    else
                    {


                        var query1 = from s in dc.ServiceUserSimplyViews
                                     where (serviceId == 0 || s.ServiceId == serviceId) &&
                                     !s.User.IsArchive && (FindUserType.Executor != type || s.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute"))
                                     orderby s.User.Name
                                     select new { Id = s.User.Id, UserName = s.UserName };

                        foreach (var su in query1.Distinct().Take(20))
                        {
                            d.Add(new { id = su.UserName, uid = new { Id = su.Id } });
                        }
                    }
                    RenderJson(new { results = d });
                }

                return;
            }

            // With search text present the normal participant search is used.
            FindUsersJson(sid, type);
        }

        /// <summary>
        /// Renders the non-archived task types not yet linked to the given service, sorted by
        /// SortOrder, as a bare fragment.
        /// </summary>
        public void AvailableTaskTypes(string serviceid)
        {
            int sid;
            // A non-numeric service id renders nothing.
            if (!int.TryParse(serviceid, out sid))
                return;
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // Ids already attached to the service are loaded first and then excluded with
                // Contains in the second query.
                int[] exids = dc.ServiceTaskTypes.Where(stt => stt.ServiceId == sid).Select(stt => stt.TaskTypeId).ToArray();
                ViewData["tasktypes"] = dc.TaskTypes.Where(tt => !exids.Contains(tt.Id) && !tt.IsArchive).OrderBy(tt => tt.SortOrder).ToList();
                TemplatePath = "~/views/service/availabletasktypes.haml";
                // "none" renders the template without a surrounding layout.
                LayoutPath = "none";
                RenderView();
            }
        }

        /// <summary>
        /// Applies per-action restrictions to the service query used by the table controller.
        /// </summary>
        protected override IQueryable<Service> CustomFilter
            (AlraNixDataContext dc, IQueryable<Service> query)
        {
            // The select-list action returns early with only the availability predicate, skipping
            // the per-user filter and the ordering below.
            if (ActionKey == "selectlist")
            {

                bool IsArchive = false;
                // fttIsArchive above 0 includes archived services; a non-numeric value parses to 0
                // and leaves them out.
                if (!string.IsNullOrEmpty(State["fttIsArchive"]))
                {
                    int i;
                    int.TryParse(State["fttIsArchive"], out i);
                    IsArchive = i > 0;
                }
                var availablePredicate = IsArchive
                        ? ServiceSpecification.AvailableForViewWithArchive(dc, Identity.Id).Predicate
                        : ServiceSpecification.AvailableForView(dc, Identity.Id).Predicate;
                return query.Where(availablePredicate);
            }


            // In tree mode without a custom mode and outside an Excel export the query is made
            // empty, though a USER or COMPANY mode below replaces it.
            if (Tree && string.IsNullOrEmpty(Request.QueryForm("tb_custom_mode")) &&
                !ViewData.ContainsKey("excel"))
            {
                query = query.Where(q => false);
            }

            // The per-user service predicate; every path past the select-list branch ends with it
            // applied.
            var filterQuery = ServiceSpecification.ServiceByUser(dc, Identity.Id).Predicate;
            // Actions other than "select" get only this predicate and no ordering.
            if (ActionKey != "select")
            {
                query = query.Where(filterQuery);
                return query;
            }
            // Mode comes from stored state, while the tree check above reads the request; an
            // absent value becomes "NONE".
            string mode =
                State["tb_custom_mode"] != null
                    ? State["tb_custom_mode"].ToUpperInvariant()
                    : "NONE";

            ViewData["mode"] = mode;

            switch (mode)
            {
                // KBFOLDER leaves the query untouched and only loads the knowledge-base permission
                // list and a view-only default permission for the view; it needs a numeric folder
                // id.
                case "KBFOLDER":
                    int kbfolderid;
                    if (State["tb_kbfolderid"] == null || !int.TryParse(State["tb_kbfolderid"], out kbfolderid))
                        break;
                    ViewData["kbpermissiondictionary"] = dc.KBPermissions.ToList();
                    ViewData["defaultkbpermission"] =
                        dc.KBPermissions.FirstOrDefault(
                            kbp => kbp.CanView && !kbp.CanCreate && !kbp.CanEdit && !kbp.CanPublicate && !kbp.IsAdmin);
                    break;
                // USER and COMPANY with a numeric id restart from all services, dropping the
                // incoming query and the tree-mode emptying; the parsed id itself is not used
                // afterwards.
                case "USER":
                    int userid;
                    if (State["tb_userid"] == null || !int.TryParse(State["tb_userid"], out userid))
                        break;
                    query = dc.Services;
                    break;
                case "COMPANY":
                    int companyid;
                    if (State["tb_companyid"] == null || !int.TryParse(State["tb_companyid"], out companyid))
                        break;
                    query = dc.Services;
                    break;
            }
            // Ordering and the per-user predicate are applied to whichever query the mode left, so
            // even the reset query stays limited to services the user may see.
            query = query.OrderBy(s => s.OrderNumber);

            query = query.Where(filterQuery);
            return query;


        }
    }
}
