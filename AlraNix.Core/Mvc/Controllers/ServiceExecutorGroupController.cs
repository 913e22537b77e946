/*
 * Maintains which executor groups are linked to a service and renders the list of linked groups.
 * AddGroups and DeleteGroups read the service id and group ids from the request. They allow a
 * change only for callers in the "editservices" role or listed among the service's owners. Both
 * then call List with the same service id so the response shows the current links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Security;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public class ServiceExecutorGroupController : ControllerBase
    {
        public void List(string sid)
        {
            int seviceId;
            // A missing or non-numeric sid leaves the id at 0, so "abc" returns below without
            // rendering, while "42" parses to 42.
            int.TryParse(sid, out seviceId);

            if (seviceId == 0)
                return;

            using (var dc = new AlraNixDataContext())
            {
                var service = dc.Services.FirstOrDefault(x => x.Id == seviceId);

                if (service == null)
                    return;

                // Callers who neither hold "editservices" nor own the service get a 403.
                if (!Principal.IsInRole("editservices") && service.ServiceOwners.All(x => x.UserId != Identity.Id))
                    throw new AlraNixWebException(HttpStatusCode.Forbidden);

                var groups = service.ServiceExecutorGroups.Select(x => x.ExecutorGroup);

                ViewData["groups"] = groups;

                LayoutPath = "none";
                TemplatePath = "~/views/service/serviceexecutorgroups.haml";
                RenderView();
            }
        }

        public void AddGroups()
        {
            int serviceId;
            int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceId);

            // When there are no ids or the service id is not positive, nothing is changed and only
            // the list is rendered.
            var groupsIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "groupsids"));

            if (groupsIds.Length > 0 && serviceId > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    try
                    {
                        var service = dc.Services.SingleOrDefault(s => s.Id == serviceId);
                        if (service != null && !Principal.IsInRole("editservices") && service.ServiceOwners.All(x => x.UserId != Identity.Id))
                            throw new AlraNixWebException(HttpStatusCode.Forbidden);

                        if (service != null)
                        {
                            foreach (var groupsId in groupsIds)
                            {
                                var executorGroup = dc.ExecutorGroups.FirstOrDefault(x => x.Id == groupsId);

                                // Ids with no matching executor group are skipped.
                                if (executorGroup != null)
                                {
                                    service.ServiceExecutorGroups.Add(new ServiceExecutorGroup()
                                    {
                                        ExecutorGroup = executorGroup
                                    });

                                    // Each link is submitted as soon as it is added, so links
                                    // saved before a later exception stay stored.
                                    dc.SubmitChanges();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions raised while adding are recorded for the view rather than
                        // propagated, and List below still runs.
                        ViewData.Exceptions.Add(ex);
                    }
                }
            }

            List(RequestHelper.QueryForm(Request, "serviceid"));
        }

        public void DeleteGroups()
        {
            int serviceId;
            int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceId);

            // Ids come from the "ids[]" field here, not "groupsids" as in AddGroups.
            var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));

            if (ids.Length > 0 && serviceId > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    // Ownership is checked against the ServiceOwners table because the service
                    // entity is not loaded here.
                    if (!Principal.IsInRole("editservices"))
                    {
                        if (!dc.ServiceOwners.Any(x => x.ServiceId == serviceId && x.UserId == Identity.Id))
                        {
                            throw new AlraNixWebException(HttpStatusCode.Forbidden);
                        }
                    }

                    dc.ServiceExecutorGroups.RemoveRange(dc.ServiceExecutorGroups
                        .Where(sg => sg.ServiceId == serviceId && ids.Contains(sg.ExecutorGroupId)));

                    // A rule is removed if it names a removed group directly or targets a user who
                    // belongs to any removed group.
                    dc.ServiceExecutorRules.RemoveRange(dc.ServiceExecutorRules
                        .Where(er => er.ServiceId == serviceId && (er.User.ExecutorGroupExecutors.Any(x => ids.Contains(x.ExecutorGroupId)) || (er.ExecutorGroupId != null && ids.Contains((int)er.ExecutorGroupId)))));

                    // uids holds members of the removed groups whose membership in this service is
                    // not a direct link, and so may rest on the group links. Users whose
                    // DirectLink is true are left out and keep their membership.
                    var uids = dc.Users.Where(u => u.ExecutorGroupExecutors.Any(x => ids.Contains(x.ExecutorGroupId)) &&
                        dc.ServiceUsers.Any(su => su.UserId == u.Id && su.ServiceId == serviceId && su.DirectLink == false)).Select(u => u.Id).ToArray();

                    dc.ServiceUsers.RemoveRange(dc.ServiceUsers.Where(su => uids.Contains(su.UserId) &&
                        su.ServiceId == serviceId && su.DirectLink == false));

                    // Only executors of status rules that belong to this service are removed,
                    // matched by group or by one of the uids.
                    dc.ServiceStatusRuleExecutors.RemoveRange(dc.ServiceStatusRuleExecutors
                        .Where(re => (re.ExecutorGroupId != null && ids.Contains((int)re.ExecutorGroupId) || re.ExecutorId != null && uids.Contains((int)re.ExecutorId))
                    && dc.ServiceStatusRules.Any(sr => sr.Id == re.RuleId && sr.ServiceId == serviceId)));


                    // The uids users also lose this service's notification rules, ownership and
                    // escalation-rule entries.
                    dc.NotificationRules.RemoveRange(dc.NotificationRules
                        .Where(nr => nr.ServiceId == serviceId && uids.Contains(nr.User.Id)));

                    dc.ServiceOwners.RemoveRange(dc.ServiceOwners.Where(o => uids.Contains(o.User.Id) && o.ServiceId == serviceId));

                    dc.ServiceEscalationRuleUsers.RemoveRange(dc.ServiceEscalationRuleUsers.Where(x => x.UserId != null && uids.Contains(x.User.Id) && x.ServiceEscalationRules.Service.Id == serviceId));

                    // Changes are submitted only when at least one delete is pending.
                    if (dc.GetChangeSet().Deletes.Any())
                        dc.SubmitChanges();
                }
            }
            List(RequestHelper.QueryForm(Request, "serviceid"));
        }

    }
}
