/*
 * Handles the links between one company and its query-form notification templates. List shows the
 * company's current links, AvailableTemplates offers the query-form templates not yet linked, and
 * AddSelectedTemplates and DeleteTemplates change the links. The two editing actions read
 * companyid and ids[] from the request, require the editusers permission and then call List, so
 * the reply is always the refreshed list. A companyid that is not an integer, an unknown company
 * or a missing permission ends an action early with nothing rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public class CompanyQueryTemplatesController : ControllerBase
    {
        /// <summary>
        /// Returns without rendering when companyid is not an integer or no company has that id.
        /// Readonlyform is set before the company lookup, so it is filled even on that early
        /// return.
        /// </summary>
        public void List(string companyid)
        {
            int companyId;
            if (!Int32.TryParse(companyid, out companyId))
            {
                return;
            }
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // First throws if the current user's row is missing. Here, lacking editusers only
                // marks the form read-only, while the add and delete actions refuse outright.
                if (!dc.Users.First(u => u.Id == Identity.Id).Role.HasPermissionCache("editusers"))
                        ViewData["Readonlyform"] = true;
                    else
                        ViewData["Readonlyform"] = false;
                Company company = dc.Companies.SingleOrDefault(c => c.Id == companyId);
                if (company == null)
                {
                    return;
                }
                List<CompanyQueryTemplate> templates = dc.CompanyQueryTemplates.Where(ct => ct.CompanyId == company.Id).ToList();
                ViewData["templates"] = templates;
                // Any non-empty popup value, such as "0", sets the flag. An empty or absent value
                // leaves ViewData["popup"] unset rather than false.
                if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "popup")))
                {
                    ViewData["popup"] = true;
                }
                LayoutPath = "none";
                // Both paths must be assigned before RenderView, which renders with them.
                TemplatePath = "~/views/company/templates.haml";
                RenderView();
            }
        }

        public void AvailableTemplates(string companyid)
        {
            int cid;
            if (!Int32.TryParse(companyid, out cid))
            {
                return;
            }
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // Ids of templates already linked to this company. They are materialised into an
                // array so the next query can exclude them with Contains. For example, links to 3
                // and 7 give {3,7}, and templates 3 and 7 are then left out.
                int[] exids = dc.CompanyQueryTemplates.Where(cqt => cqt.CompanyId == cid).Select(cqt => cqt.TemplateId).ToArray();
                // Only templates whose TypeId is QueryForm are offered. Unlike List, this action
                // checks neither the company's existence nor the editusers permission.
                ViewData["templates"] = dc.NotificationTemplates.Where(nt => !exids.Contains(nt.Id) && nt.TypeId == (int) Domain.Notifications.NotificationType.QueryForm).ToList();
                TemplatePath = "~/views/company/availabletemplates.haml";
                LayoutPath = "none";
                RenderView();
            }
        }

        public void AddSelectedTemplates()
        {
            int companyid;
            if (!Int32.TryParse(RequestHelper.QueryForm(Request, "companyid"), out companyid))
            {
                return;
            }
            // An empty parsed id list skips the database entirely and just re-renders the list.
            int[] templateIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
            if (templateIds.Length == 0)
            {
                // The raw companyid string is passed on, and List parses it again.
                List(RequestHelper.QueryForm(Request, "companyid"));
                return;
            }
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // Without editusers the action returns with no inserts and nothing rendered.
                if (!dc.Users.First(u => u.Id == Identity.Id).Role.HasPermissionCache("editusers"))
                {
                    return;
                }
                Company company = dc.Companies.SingleOrDefault(s => s.Id == companyid);
                if (company == null)
                {
                    return;
                }
                // One link row is queued per id. Ids are not checked against existing links or
                // against NotificationTemplates here, so a repeated id queues one row per
                // occurrence.
                foreach (int templateId in templateIds)
                {
                    CompanyQueryTemplate newTemplate = new CompanyQueryTemplate()
                    {
                        CompanyId = companyid,
                        TemplateId = templateId
                    };
                    dc.CompanyQueryTemplates.Add(newTemplate);
                }
                if (dc.GetChangeSet().Inserts.Any())
                {
                    dc.SubmitChanges();
                }
            }
            // Runs after the using block has committed, so the re-rendered list includes the new
            // links.
            List(RequestHelper.QueryForm(Request, "companyid"));
        }

        public void DeleteTemplates()
        {
            int companyid;
            if (!Int32.TryParse(RequestHelper.QueryForm(Request, "companyid"), out companyid))
            {
                return;
            }
            int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
            if (ids.Length == 0)
            {
                List(RequestHelper.QueryForm(Request, "companyid"));
                return;
            }
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (!dc.Users.First(u => u.Id == Identity.Id).Role.HasPermissionCache("editusers"))
                {
                    return;
                }
                // Matching on both CompanyId and link Id keeps deletion within this company. For
                // example, ids {5,9} where link 9 belongs to another company removes only link 5.
                dc.CompanyQueryTemplates.RemoveRange(dc.CompanyQueryTemplates.Where(cqt => cqt.CompanyId == companyid && ids.Contains(cqt.Id)));
                // When no id matched, nothing is submitted, but List still re-renders.
                if (dc.GetChangeSet().Deletes.Any())
                {
                    dc.SubmitChanges();
                }
            }
            List(RequestHelper.QueryForm(Request, "companyid"));
        }
    }
}
