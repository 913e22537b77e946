/*
 * Prepares the service edit page once a service entity is loaded. It registers page assets and
 * enforces owner-only access, then applies prefills from the query or form. It fills ViewData with
 * lookup lists, the caller's effective role, SMTP and sender data, workflows and service levels.
 * For saved services (Id > 0) it adds a parent list and rule-tab data, each chosen by substrings
 * of the current action name. The method changes both the passed service and tracked entities of
 * the context, so the caller's use of this context after it returns matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using AutoMapper;
using LZMA;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using NLog;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using LinqKit;
using static System.Convert;

namespace AlraNix.Mvc.Controllers
{
    public partial class ServiceController : TableController<AlraNixDataContext, Service>
    {
        protected override void EntityLoaded(AlraNixDataContext dc, Service service)
        {
            RegisterStylesheet("service/service.css", "devbridgeAutocomplete.css", "limenuvert/menuvert.css");
            RegisterScript("jquery.devbridgeAutocomplete.js", "jquery.multipleselect.js", "table.js", "service/service.js", "service/serviceescalation.js", "notificationrule/notificationrule.js");

            // The hard cast throws InvalidCastException if the identity does not implement
            // IAlraNixIdentity.
            var userId = ((IAlraNixIdentity)Principal.Identity).Id;
            ViewData["userid"] = userId;

            // Users with the editownservices role may open only services where they are listed
            // among ServiceOwners; anyone else gets a 403 through AlraNixWebException.
            if (Principal.IsInRole("editownservices"))
            {
                if (!service.ServiceOwners.Any(so => so.UserId == userId))
                    throw new AlraNixWebException((int)HttpStatusCode.Forbidden);
                ViewData["editownservices"] = true;
            }

            int pid;
            // Applies only to a new service (Id 0) with a numeric parentid; Single throws if no
            // service has that id.
            if (service.Id == 0 && !String.IsNullOrEmpty(Request.QueryForm("parentid")) && Int32.TryParse(Request.QueryForm("parentid"), out pid))
            {
                service.Parent = dc.Services.Single(c => c.Id == pid);
                service.ParentId = service.Parent?.Id;
            }

            // Non-empty name and code values from the request overwrite the entity's fields, so
            // the form opens prefilled.
            if (!String.IsNullOrEmpty(Request.QueryForm("name")))
            {
                service.Name = Request.QueryForm("name");
            }

            if (!String.IsNullOrEmpty(Request.QueryForm("code")))
            {
                service.Code = Request.QueryForm("code");
            }

            if (!String.IsNullOrEmpty(Request.QueryForm("backtoparent")))
            {
                ViewData["backtoparent"] = true;
            }

            var user = (Principal.Identity as IAlraNixIdentity);
            var roleDefault = dc.Roles.SingleOrDefault(r => r.Id == user.RoleId);
            var serviceUser = dc.ServiceUserSimplyViews.SingleOrDefault(p => p.ServiceId == service.Id && p.UserId == user.Id);
            // A per-service membership role takes precedence over the user's default role; without
            // membership the default role from dc.Roles is used.
            var role = serviceUser == null ? roleDefault : serviceUser.Role;
            ViewData["IsServiceUser"] = serviceUser != null;

            if (service.Id != 0 && !service.ServiceTaskTypes.Any())
            {
                ViewData["ServiceHasNoTypes"] = true;
            }

            ViewData["servicerole"] = role;

            ViewData["priorities"] = dc.Priorities.OrderBy(p => p.SortOrder).ToList();
            ViewData["statuses"] = dc.Status.OrderBy(s => s.SortOrder).ToList();
            ViewData["companies"] = dc.Companies.OrderBy(c => c.FullName).ToList();
            ViewData["schedules"] = dc.Schedules.Where(s => !s.UserSchedules.Any()).ToList().OrderBy(x => x.Name).ToList();
            ViewData["tasktypes"] = dc.TaskTypes.Select(tt => tt).ToList().OrderBy(x => x.Name).ToList();
            if (service.Id > 0) ViewData["viewparent"] = service.GenerateParentsList(dc);

            // The default SMTP is mapped to Id 0, so ordering by Id puts it first. For example, a
            // default with Id 5 and another with Id 3 become [0, 3].
            List<IdName> ddlSmtp = dc.Smtps.Where(s => !s.IsArchive)
                .Select(s => new IdName { Id = s.IsDefault ? 0 : s.Id, Name = s.Name })
                .OrderBy(s => s.Id)
                .ToList();
            ViewData["lstSmtp"] = ddlSmtp;

            // ViewData holds the same list reference, so this insert after the assignment still
            // reaches the view. It adds a localized "Default" entry when no default SMTP exists.
            if (!ddlSmtp.Any(s => s.Id == 0))
            {
                ddlSmtp.Insert(0, new IdName { Id = 0, Name = ResourceHelper.GeneralResource("Common.Default") });
            }

            // The service's own SMTP wins; otherwise the non-archived default is used. Without
            // either, the view gets the noSMTP flag instead of sender addresses.
            var smtp = service.Smtp ?? dc.Smtps.FirstOrDefault(s => s.IsDefault && !s.IsArchive);

            if (smtp != null)
            {
                ViewData["DefaultEmailFrom"] = smtp.EmailFrom;
                ViewData["EmailFrom"] = service.EmailFrom ?? smtp.EmailFrom;
            }
            else
            {
                ViewData["noSMTP"] = true;
            }

            var isServiceSettingOnly = false;
            // SingleOrDefault yields null when the setting row is absent and throws if the key
            // appears more than once.
            if (Service.IsServiceSettingOnly(dc.Settings.SingleOrDefault(m => m.Key == "WorkflowDefinitionRule")))
            {
                isServiceSettingOnly = true;
                ViewData["workflows"] = dc.Workflows.OrderBy(w => w.Name).ToList();
            }
            ViewData["isServiceSettingOnly"] = isServiceSettingOnly;

            var listWorkflow = service.GetListWorkflow(dc).ToList();

            var wfId = 0;
            // An explicit workflowid in the request overrides the service's first workflow.
            // Convert.ToInt32 throws FormatException on a non-numeric value, including an empty
            // string. With no request value and no workflows, wfId stays 0.
            if (Request.QueryForm("workflowid") != null)
            {
                wfId = Convert.ToInt32(Request.QueryForm("workflowid"));
            }
            else if (listWorkflow.Count != 0)
                wfId = listWorkflow.First().Id;

            ViewData["WorkflowId"] = wfId;
            ViewData["ListWorkflow"] = listWorkflow;
            ViewData["WorkflowRoles"] = service.GetWorkflowRoles(listWorkflow).Select(m => m.Role).ToList();

            var isServiceSettingSLAOnly = false;

            var listServiceLevel = service.GetListServiceLevel(dc).ToList();
            // In service-only SLA mode, all service levels are offered and the first assigned one
            // is preselected, or 0 when none is assigned.
            if (Service.IsServiceSettingOnly(dc.Settings.SingleOrDefault(m => m.Key == "ServiceLevelDefinitionRule")))
            {
                isServiceSettingSLAOnly = true;
                ViewData["servicelevels"] = dc.ServiceLevels.Select(sl => sl).ToList();
                int slaId = 0;
                if (listServiceLevel.Count != 0)
                    slaId = listServiceLevel.First().Id;
                ViewData["ServiceLevelId"] = slaId;
            }
            else if (!listServiceLevel.Any() || listServiceLevel.All(sla => sla.Id == 0))
                ViewData["NoOneSla"] = true;

            ViewData["isServiceSettingSLAOnly"] = isServiceSettingSLAOnly;

            if (service.Id > 0)
            {
                // First() throws InvalidOperationException if a saved service has no workflow in
                // listWorkflow.
                ViewData["workflowstatuses"] = listWorkflow.First().WorkflowStatuses
                    .Select(wfs => wfs.Status)
                    .OrderBy(s => s.SortOrder)
                    .ToList();

                if (!string.IsNullOrEmpty(service.Path))
                {
                    var listETO = new List<Service>();
                    // Services whose Path starts with this service's Path are dropped, which
                    // covers the service itself and its subtree. This keeps the parent dropdown
                    // from offering a descendant as parent.
                    var excluding = dc.Services.Where(s => !s.Path.StartsWith(service.Path)).OrderBy(s => s.OrderNumber).ToList();

                    listETO.AddRange(excluding);
                    listETO = listETO.OrderBy(s => s.OrderNumber).ToList();

                    foreach (var serv in listETO)
                    {
                        var prefix = new StringBuilder();
                        // Each nesting level adds four non-breaking spaces. For example, Level 2
                        // gives 8 &nbsp; before the name. This changes Name on tracked entities,
                        // so a SaveChanges on this context would persist the prefix.
                        for (var i = 0; i < serv.Level; i++)
                            prefix.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                        serv.Name = prefix + serv.Name;
                    }

                    ViewData["parents"] = listETO;
                }

                // IndexOf > 0 requires the substring to appear after the first character. An
                // action named "serviceexecutorrule" matches, but one that begins with
                // "executorrule" does not.
                if (Action.IndexOf("executorrule") > 0 || Action.IndexOf("observerrule") > 0)
                {
                    if (!service.ServiceCategories.Any())
                        ViewData["NoCategories"] = true;

                    // Only categories both attached to this service and already used by one of its
                    // executor rules are listed.
                    var categoriesQuery = dc.Categories.Where(s =>
                            s.ServiceCategories.Any(sc => sc.ServiceId == service.Id)
                            && s.ServiceExecutorRules.Any(se => se.ServiceId == service.Id));

                    ViewData["categories"] = categoriesQuery.ToList().OrderBy(c => c.Name).ToList();

                    // In service-only workflow mode, statuses come from the single workflow
                    // returned by GetWorkflow. Otherwise they come from the full list. This
                    // overwrites the general statuses list set earlier.
                    var listWorkflownew = isServiceSettingOnly ? new List<Workflow> { service.GetWorkflow(dc) } : service.GetListWorkflow(dc);
                    ViewData["statuses"] = service.GetListStatuses(dc, listWorkflownew).ToList();

                    // Executors are non-deleted, non-archived members whose role has a permission
                    // with alias "execute"; participants are all such members regardless of
                    // permission.
                    ViewData["executors"] = dc.ServiceUserSimplyViews.Where(su => !su.IsDeleted && !su.IsArchive && su.ServiceId == service.Id && su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute")).OrderBy(su => su.User.Name).Select(su => su.User).ToList();
                    ViewData["participants"] = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == service.Id && !su.IsDeleted && !su.IsArchive).OrderBy(su => su.User.Name).Select(su => su.User).ToList();
                    ViewData["groups"] = service.ServiceExecutorGroups.Select(x => x.ExecutorGroup).ToList();
                }

                // Unlike the other checks, "delete" uses > -1, so it also matches at position 0.
                if (Action.IndexOf("notificationrule") > 0 || Action.IndexOf("save") > 0 || Action.IndexOf("delete") > -1)
                {
                    // Rules tied either to this service or to the selected workflow wfId are
                    // included, so workflow-wide rules appear alongside service-specific ones.
                    var notificationrules = dc.NotificationRules.Where(nr => nr.ServiceId == service.Id || nr.WorkflowId == wfId).ToList();
                    ViewData["notificationrules"] = notificationrules;
                    ViewData["notificationstatuses"] = notificationrules.SelectMany(e => e.NotificationRuleTemplates).Where(e => e.NotificationStatusId.HasValue).ToList();

                    ViewData["serviceusers"] = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == service.Id).OrderBy(su => su.User.Name).Select(su => su.User).ToList();

                    ViewData["workflowroles"] = dc.WorkflowRoles.Where(wr => wr.WorkflowId == wfId).OrderBy(wr => wr.Role.SortOrder).Select(wr => wr.Role).ToList();

                    // Flags the page when the service has no executor rules at all.
                    if (!dc.ServiceExecutorRules.Any(r => r.ServiceId == service.Id))
                        ViewData["noCreatedExecutorRules"] = true;
                }
            }
        }
    }
}
