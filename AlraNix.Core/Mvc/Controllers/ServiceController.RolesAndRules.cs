/*
 * Controller actions for a service's roles, users and executor/observer rules, each opening its
 * own AlraNixDataContext and replying with JSON or a rendered template. The role actions read the
 * "WorkflowDefinitionRule" setting to decide whether a service has one workflow or a list of them,
 * then collect the roles those workflows use. The two rule-creating actions take the service, user
 * ids and a category or status id from the request, check that the caller may edit the service,
 * and add only rules that do not already exist. They then call LoadExecutorRules, which picks the
 * template to render from the same "type" request value.
 */
#region using
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Common.Helpers;
using AlraNix.Domain.ViewModels;
using AlraNix.Common.ActionResult;
using AlraNix.Domain.Helpers;
using AlraNix.Common.Exceptions;


#endregion

namespace AlraNix.Mvc.Controllers
{
    public partial class ServiceController : TableController<AlraNixDataContext, Domain.Models.Service>
    {
        #region Get User

        /// <summary>
        /// Returns the roles used by the workflows of one service as Id/Name pairs, ordered by
        /// SortOrder. For a caller who has the cached "editusers" permission and a non-empty
        /// AvailableRolesForCreate list, the result is cut down to the roles in that list.
        /// </summary>
        [AllowedRole(new[] { "editusers" })]
        public void RolesForService(string serviceid)
        {
            // The parsed id is only used to reject a missing or non-numeric value before the
            // database is opened; GetEntity is given the original string.
            var id = 0;
            if (string.IsNullOrEmpty(serviceid) || !int.TryParse(serviceid, out id))
            {
                RenderJson(
                    new AJAXResult(new Exception(ResourceHelper.GeneralResource("Service.InvalidService"))));
                return;
            }

            using (var db = new AlraNixDataContext())
            {
                var service = GetEntity(db, serviceid);
                if (service == null)
                {
                    RenderJson(new Exception(ResourceHelper.GeneralResource("Service.ServiceNumberNotWear")));
                    return;
                }

                // IsServiceSettingOnly turns this setting, which may be null, into a choice:
                // either the single workflow from GetWorkflow, wrapped in a list, or all workflows
                // from GetListWorkflow.
                var setting =
                    db.Settings.SingleOrDefault(
                        m => m.Key == "WorkflowDefinitionRule");
                var isSingleWorkflow = Domain.Models.Service.IsServiceSettingOnly(setting);
                List<Workflow> workflows;
                if (isSingleWorkflow)
                {
                    workflows = new List<Workflow>();
                    workflows.Add(service.GetWorkflow(db));
                }
                else
                    workflows = service.GetListWorkflow(db);

                // Roles are ordered by SortOrder before projection, so the JSON array keeps that
                // order and carries only Id and Name.
                var roles = service.GetWorkflowRoles(workflows).Select(m => m.Role).OrderBy(m => m.SortOrder)
                    .ToArray().Select(s => new IdName() {Id = s.Id, Name = s.Name}).ToArray();

                // First throws when no user row matches the current identity, so this action
                // expects a signed-in user who exists in Users.
                var userRole = db.Users.First(x => x.Id == Identity.Id).Role;
                int[] availableRoles =
                    RequestHelper.GetIdsFromString(userRole.AvailableRolesForCreate);

                // Both conditions must hold for filtering to apply, and an empty list leaves every
                // role in place. For example, roles {3, 5, 8} with available ids [5, 8] give {5,
                // 8}, while available ids [] give {3, 5, 8}.
                if (userRole.HasPermissionCache("editusers") && availableRoles.Length > 0)
                {
                    roles = roles.Where(r => availableRoles.Contains(r.Id)).ToArray();
                }

                RenderJson(roles);
            }
        }

        /// <summary>
        /// Merges the workflow roles of several services into one list of Id/Name pairs with no
        /// repeated ids. Ids that match no service are skipped without an error, so the reply
        /// reflects only the services that were found.
        /// </summary>
        public void RolesCommonForServices()
        {
            var ids = RequestHelper.QueryForm(Request, "serviceids[]");

            var serviceIds = RequestHelper.GetIdsFromString(ids);
            // The error reply is sent only when no ids could be parsed at all; ids that parse but
            // name missing services are skipped later.
            if (serviceIds.Length == 0)
            {
                RenderJson(
                    new AJAXResult(new Exception(ResourceHelper.GeneralResource("Service.ServicesNotSelected"))));
                return;
            }

            var roles = new List<Role>();

            using (var db = new AlraNixDataContext())
            {
                foreach (var serviceId in serviceIds)
                {
                    Domain.Models.Service service = GetEntity(db, serviceId);
                    if (service != null)
                    {
                        // The setting is looked up again for each service in the loop, always with
                        // the same key.
                        var setting =
                            db.Settings.SingleOrDefault(
                                m => m.Key == "WorkflowDefinitionRule");
                        var isSingleWorkflow = Domain.Models.Service.IsServiceSettingOnly(setting);
                        List<Workflow> workflows;
                        if (isSingleWorkflow)
                        {
                            workflows = new List<Workflow>();
                            workflows.Add(service.GetWorkflow(db));
                        }
                        else
                            workflows = service.GetListWorkflow(db);

                        // Roles from every service go into one list, so a role used by several
                        // services appears once per service until DistinctBy runs below.
                        var serviceRoles = service.GetWorkflowRoles(workflows).Select(m => m.Role).ToList();
                        roles.AddRange(serviceRoles);
                    }
                }
            }

            // DistinctBy keeps the first role for each Id, and sorting happens after that. For
            // example, service A with roles {1, 2} and service B with {2, 3} give {1, 2, 3},
            // ordered by SortOrder.
            RenderJson(roles
                .DistinctBy(r => r.Id)
                .OrderBy(m => m.SortOrder)
                .Select(s => new IdName() {Id = s.Id, Name = s.Name})
                .ToArray());
        }

        #endregion

        #region ManageUser

        /// <summary>
        /// Returns the users linked to a service through ServiceUsers, sorted by name. The parsed
        /// sid is needed for the ServiceUsers query, while GetEntity again takes the raw string.
        /// </summary>
        [AllowedRole(new[] { "editservices" })]
        public void GetServiceUser(string serviceid)
        {
            int sid;
            if (string.IsNullOrEmpty(serviceid) || !int.TryParse(serviceid, out sid))
            {
                RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("Service.InvalidService"))));
                return;
            }

            using (var db = new AlraNixDataContext())
            {
                var service = GetEntity(db, serviceid);
                if (service == null)
                {
                    RenderJson(new Exception(ResourceHelper.GeneralResource("Service.ServiceNumberNotWear")));
                    return;
                }

                // Links marked IsDeleted are left out, and whole User objects are selected and
                // sent to RenderJson.
                var users =
                    db.ServiceUsers.Where(su => su.ServiceId == sid && !su.IsDeleted)
                        .Select(su => su.User)
                        .OrderBy(u => u.Name)
                        .ToArray();
                RenderJson(users);
            }
        }

        #endregion

        /// <summary>
        /// Renders the rules template for a service, choosing the file from the "type" request
        /// value. Because only letters and digits are accepted, the value can change just one part
        /// of the file name; anything else, or no value, falls back to "category". For example,
        /// "status" gives ~/views/service/executorstatusrules.haml.
        /// </summary>
        public void LoadExecutorRules(string id)
        {
            var type = RequestHelper.QueryForm(Request, "type");
            if (string.IsNullOrEmpty(type) || !type.All(char.IsLetterOrDigit))
            {
                type = "category";
            }

            TemplatePath = $"~/views/service/executor{type}rules.haml";
            LayoutPath = "none";

            View(id);
        }

        /// <summary>
        /// Adds observer rules for the given users, under a category or a status. It needs "type",
        /// "serviceid", a user id list and a numeric "id"; if any is missing or invalid, it returns
        /// without rendering anything. The caller must hold "editservices" or be one of the
        /// service's owners, otherwise a 403 exception is thrown. A "type" other than "category" or
        /// "status" changes nothing but still re-renders the rules.
        /// </summary>
        public void CreateObserverRule()
        {
            int categoryId;
            string type = RequestHelper.QueryForm(Request, "type");

            if (string.IsNullOrEmpty(type))
            {
                return;
            }

            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")))
            {
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userids[]")) ||
                    !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userids")))
                {
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) &&
                        int.TryParse(RequestHelper.QueryForm(Request, "id"), out categoryId))
                    {
                        using (var db = new AlraNixDataContext())
                        {
                            var service = GetEntity(db, RequestHelper.QueryForm(Request, "serviceid"));
                            if (service == null)
                                return;

                            if (!Principal.IsInRole("editservices") && !service.ServiceOwners.Any(x =>
                                    x.UserId == Identity.Id))
                            {
                                throw new AlraNixWebException(403);
                            }

                            // When the "userids" field is present it is used, even if empty;
                            // otherwise the ids come from "userids[]".
                            var observers = RequestHelper.QueryForm(Request, "userids") != null
                                ? RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "userids"))
                                : RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "userids[]"));

                            switch (type)
                            {
                                // Adds a rule for each observer who has no rule for this category
                                // yet. A categoryId of 0 stands for a rule with a null CategoryId.
                                // For example, with categoryId 0, observers [4, 7] and an existing
                                // rule (observer 4, category null), only observer 7 is added.
                                case "category":
                                    // ToArray finishes the filter before any Add, so the check
                                    // sees only rules that existed before this request, and an id
                                    // repeated in the request adds one rule for each time it
                                    // appears.
                                    foreach (
                                        var uid in
                                        observers.Where(
                                                uid =>
                                                    !service.ServiceExecutorRules.Any(
                                                        r => (r.ObserverId == uid) && ((r.CategoryId == categoryId) || ((categoryId == 0) && (r.CategoryId == null)))))
                                            .ToArray())
                                        service.ServiceExecutorRules.Add(
                                            new ServiceExecutorRule()
                                            {
                                                ObserverId = uid,
                                                CategoryId = categoryId == 0 ? null : (int?) categoryId
                                            }
                                        );

                                    // Changes are submitted only when something was queued for
                                    // insert, so a request in which every observer already has a
                                    // rule writes nothing.
                                    if (db.GetChangeSet().Inserts.Count > 0)
                                        db.SubmitChanges();

                                    break;
                                case "status":
                                    // The "id" value is treated as a status id here; if no status
                                    // has that id, the action returns without rendering.
                                    var status = db.Status.SingleOrDefault(s => s.Id == categoryId);
                                    if ((service == null) || (status == null))
                                        return;

                                    // Looks up the rule for this service and status pair, or
                                    // creates it with DeleteExecutors false. The new rule is saved
                                    // right away and fetched again, so the observer entries are
                                    // added to a stored rule.
                                    var statusRule =
                                        db.ServiceStatusRules.FirstOrDefault(
                                            r => r.ServiceId == service.Id && r.StatusId == status.Id);
                                    if (statusRule == null)
                                    {
                                        db.ServiceStatusRules.Add(new ServiceStatusRule()
                                        {
                                            ServiceId = service.Id, StatusId = status.Id,
                                            DeleteExecutors = false
                                        });
                                        db.SubmitChanges();

                                        statusRule =
                                            db.ServiceStatusRules.FirstOrDefault(
                                                r => r.ServiceId == service.Id && r.StatusId == status.Id);
                                    }

                                    // As in the category case, only observers not yet linked to
                                    // this status rule are added, checked against the entries that
                                    // existed before the loop.
                                    foreach (
                                        var uid in
                                        observers.Where(
                                                uid => !statusRule.ServiceStatusRuleExecutors.Any(r => r.ObserverId == uid))
                                            .ToArray())
                                        statusRule.ServiceStatusRuleExecutors.Add(
                                            new ServiceStatusRuleExecutor()
                                            {
                                                ObserverId = uid
                                            }
                                        );

                                    if (db.GetChangeSet().Inserts.Count > 0)
                                        db.SubmitChanges();

                                    break;
                            }
                        }

                        // Re-renders the rules for the service. LoadExecutorRules reads "type"
                        // from the request again, so the template matches the kind of rule just
                        // added.
                        LoadExecutorRules(RequestHelper.QueryForm(Request, "serviceid"));
                    }
                }
            }
        }

        /// <summary>
        /// Works like CreateObserverRule, with the same checks and the same permission rule, but
        /// fills ExecutorId instead of ObserverId. The duplicate check compares only ExecutorId, so
        /// an existing observer rule for the same user does not stop an executor rule from being
        /// added.
        /// </summary>
        public void CreateExecutorRule()
        {
            int categoryId;
            string type = RequestHelper.QueryForm(Request, "type");

            if (string.IsNullOrEmpty(type))
            {
                return;
            }

            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")))
            {
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userids[]")) ||
                    !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userids")))
                {
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) &&
                        int.TryParse(RequestHelper.QueryForm(Request, "id"), out categoryId))
                    {
                        using (var db = new AlraNixDataContext())
                        {
                            var service = GetEntity(db, RequestHelper.QueryForm(Request, "serviceid"));
                            if (service == null)
                                return;

                            if (!Principal.IsInRole("editservices") && !service.ServiceOwners.Any(x =>
                                    x.UserId == Identity.Id))
                            {
                                throw new AlraNixWebException(403);
                            }

                            var executors = RequestHelper.QueryForm(Request, "userids") != null
                                ? RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "userids"))
                                : RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "userids[]"));

                            switch (type)
                            {
                                // For example, with categoryId 12 and executors [2, 9], where
                                // executor 2 already has a rule for category 12, only executor 9
                                // gets a new rule, with CategoryId 12.
                                case "category":
                                    foreach (
                                        var uid in
                                        executors.Where(
                                                uid =>
                                                    !service.ServiceExecutorRules.Any(
                                                        r => (r.ExecutorId == uid) && ((r.CategoryId == categoryId) ||
                                                                                       ((categoryId == 0) && (r.CategoryId == null)))))
                                            .ToArray())
                                        service.ServiceExecutorRules.Add(
                                            new ServiceExecutorRule()
                                            {
                                                ExecutorId = uid,
                                                CategoryId = categoryId == 0 ? null : (int?) categoryId
                                            }
                                        );

                                    if (db.GetChangeSet().Inserts.Count > 0)
                                        db.SubmitChanges();

                                    break;
                                case "status":
                                    // A missing status ends the action without a reply; the
                                    // service was already checked, so only the status lookup can
                                    // cause this return.
                                    var status = db.Status.SingleOrDefault(s => s.Id == categoryId);
                                    if ((service == null) || (status == null))
                                        return;

                                    // The rule for this service and status pair is shared by
                                    // executor and observer entries, so a rule created by either
                                    // action is reused here.
                                    var statusRule =
                                        db.ServiceStatusRules.FirstOrDefault(
                                            r => r.ServiceId == service.Id && r.StatusId == status.Id);
                                    if (statusRule == null)
                                    {
                                        db.ServiceStatusRules.Add(new ServiceStatusRule()
                                        {
                                            ServiceId = service.Id, StatusId = status.Id,
                                            DeleteExecutors = false
                                        });
                                        db.SubmitChanges();

                                        statusRule =
                                            db.ServiceStatusRules.FirstOrDefault(
                                                r => r.ServiceId == service.Id && r.StatusId == status.Id);
                                    }

                                    // Only executors who are not yet linked to the status rule are
                                    // added, and the changes are submitted only when there are new
                                    // entries.
                                    foreach (
                                        var uid in
                                        executors.Where(
                                                uid => !statusRule.ServiceStatusRuleExecutors.Any(r => r.ExecutorId == uid))
                                            .ToArray())
                                        statusRule.ServiceStatusRuleExecutors.Add(
                                            new ServiceStatusRuleExecutor()
                                            {
                                                ExecutorId = uid
                                            }
                                        );

                                    if (db.GetChangeSet().Inserts.Count > 0)
                                        db.SubmitChanges();

                                    break;
                            }
                        }

                        LoadExecutorRules(RequestHelper.QueryForm(Request, "serviceid"));
                    }
                }
            }
        }
    }
}
