/*
 * Lists the companies linked to one service and lets callers link or unlink companies. CustomInit
 * reads the service id from the table state "tb_serviceid", and CustomFilter uses it to narrow and
 * order the rows. Search adds a text match, ConvertQueryToResult turns each link into a
 * CompanyView, and RowAdded rewrites the Name cell as an HTML link. AddCompanies and
 * DeleteCompanies read "serviceid" from the request and require the "editservices" role or service
 * ownership before changing links. AddCompanies answers with JSON, while DeleteCompanies redirects
 * back to the list for that service.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Web.Infrastructure.Controller;
using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using AlraNix.Security;
using AlraNix.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using System.Security.Principal;
using AlraNix.Domain.Helpers;

namespace AlraNix.Mvc.Controllers
{
    [SecurityAttribute()]
    public class ServiceCompanyController : TableController<AlraNixDataContext, AlraNix.Domain.Models.ServiceCompany>
    {
        /// <summary>
        /// Filled by int.TryParse in both actions, so it becomes 0 when "serviceid" is missing or
        /// not a number.
        /// </summary>
        private int _serviceId = 0;

        /// <summary>
        /// Zero means no service filter; CustomInit also passes it to the view through ViewData.
        /// </summary>
        protected int ServiceId;

        protected override System.Linq.IQueryable<AlraNix.Domain.Models.ServiceCompany> Search(IQueryable<AlraNix.Domain.Models.ServiceCompany> query, Microsoft.EntityFrameworkCore.DbContext dc)
        {
            if (!string.IsNullOrEmpty(State["tb_search"])) {
                // The term is lowercased and trimmed, so "  Acme " matches "acme" in either Name
                // or SearchString.
                string search = State["tb_search"].ToLower().Trim();
                return query.Where(su => su.Company.Name.ToLower().Contains(search) || su.Company.SearchString.ToLower().Contains(search));
            }

            return query;
        }

        public override void List()
        {
            // With any non-empty "nolayout" value, only the table template is rendered, without
            // the page layout.
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                this.LayoutPath = "~/views/service/servicecompanies.haml";
            }

            this.TemplatePath = "~/views/service/_companyresizetable.haml";
            base.List();
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            if (!string.IsNullOrEmpty(State["tb_serviceid"]))
            {
                // Convert.ToInt32 throws a FormatException when the state value is not numeric.
                ServiceId = Convert.ToInt32(State["tb_serviceid"]);
            }
            ViewData["ServiceId"] = ServiceId;
        }

        protected override System.Linq.IQueryable<AlraNix.Domain.Models.ServiceCompany> CustomFilter(AlraNixDataContext dc, System.Linq.IQueryable<AlraNix.Domain.Models.ServiceCompany> query)
        {
            if (ServiceId != 0)
            {
                // Ordering by TypeId keeps companies of the same type together; with ServiceId 0
                // no filter or order is added here.
                query = query.Where(x => x.ServiceId == ServiceId).OrderBy(x => x.Company.TypeId);
            }

            return base.CustomFilter(dc, query);
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<AlraNix.Domain.Models.ServiceCompany> query) 
        {
            // The rows carry company data rather than link data, so Id is the company id used in
            // RowAdded's link, and archived companies get the "isarchiveTrue" class.
            return query.Select(q => new CompanyView
            {
                Id = q.Company.Id,
                Name = q.Company.FullName,
                TypeId = q.Company.TypeId,
                IsArchive = q.Company.IsArchive,
                RowClass = q.Company.IsArchive ? "isarchiveTrue" : ""
            });
        }

        protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
        {
            CompanyView company = entity as CompanyView;
            // Only tables that include a Name column are rewritten.
            if (dr.Table.Columns.Contains("Name"))
            {
                string type = "";
                // Only ExternalContractors and Clients get a type suffix; for example, a client
                // named "A&B" shows as "A&amp;B" followed by the localized label in brackets.
                switch (company.TypeId)
                {
                    case (int)Domain.CompanyType.ExternalContractors:
                        type = $" ({ResourceHelper.GeneralResource("Company.ExternalContractors")})";
                        break;
                    case (int)Domain.CompanyType.Clients:
                        type = $" ({ResourceHelper.GeneralResource("Company.Clients")})";
                        break;
                }
                dr["Name"] = $"<a href=\"company.ivp/view/{company.Id}\" target=\"_blank\" class=\"noundeline\"><span class=\"{company.RowClass}\">{System.Net.WebUtility.HtmlEncode(company.Name)}{type}</span></a>";
            }
        }

        public void AddCompanies()
        {
            int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out _serviceId);
            var companyIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "companyIds"));
            AJAXResult result = new AJAXResult();

            // Without at least one id and a positive service id, nothing changes and the default
            // result is returned.
            if (companyIds.Length > 0 && _serviceId > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    try
                    {
                        var service = dc.Services.SingleOrDefault(s => s.Id == _serviceId);
                        // A caller without the "editservices" role must be one of the service's
                        // owners; the 403 thrown here is caught below and returned as JSON.
                        if (!Principal.IsInRole("editservices") && !service.ServiceOwners.Any(x => x.UserId == Identity.Id))
                        {
                            throw new AlraNixWebException(403);
                        }

                        if (service != null)
                        {
                            // Keeps only ids that exist as companies and are not yet linked, so
                            // repeated or already linked ids add nothing.
                            var toAdd = dc.Companies.Where(c => companyIds.Contains(c.Id) && !dc.ServiceCompanies.Any(sc => service.Id == sc.ServiceId && sc.CompanyId == c.Id)).Select(c => c.Id).ToArray();
                            // Runs before any link is added, so if it throws, the catch returns
                            // the error and nothing is saved.
                            SecurityHelper.IsExceedExecutorsWhenCompaniesAddOnService(dc, toAdd);
                            foreach (var id in toAdd)
                            {
                                service.ServiceCompanies.Add(new AlraNix.Domain.Models.ServiceCompany {CompanyId = id});
                            }
                            // All new links are saved in one call.
                            dc.SubmitChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception becomes the JSON result instead of leaving the action.
                        result = new AJAXResult(e);
                    }
                }
            }

            ServiceId = _serviceId;
            RenderJson(result);
        }

        public void DeleteCompanies()
        {
            int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out _serviceId);
            var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));

            if (ids.Length > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    // Unlike in AddCompanies, a 403 here is not caught, so it leaves the action
                    // instead of becoming JSON.
                    if (!Principal.IsInRole("editservices"))
                    {
                        if (!dc.ServiceOwners.Any(x => x.ServiceId == _serviceId && x.UserId == this.Identity.Id))
                        {
                            throw new AlraNixWebException(403);
                        }
                    }


                    // Besides the links, the deletes below remove this service's rules, ownerships
                    // and memberships held by users of the removed companies.
                    dc.ServiceCompanies.RemoveRange(dc.ServiceCompanies.Where(sc => sc.ServiceId == _serviceId && ids.Contains(sc.CompanyId)));
                    dc.ServiceExecutorRules.RemoveRange(dc.ServiceExecutorRules.Where(er => er.ServiceId == _serviceId && ids.Contains(er.User.CompanyId)));

                    // Only users joined to the service through a non-direct link are collected, so
                    // users linked to the service directly keep their membership.
                    var uids = dc.Users.Where(u => ids.Contains(u.CompanyId) && u.ServiceUsers.Any(su => su.ServiceId == _serviceId && su.DirectLink == false)).Select(u => u.Id).ToArray();

                    dc.ServiceUsers.RemoveRange(dc.ServiceUsers.Where(su => uids.Contains(su.UserId) && su.ServiceId == _serviceId && su.DirectLink == false));
                    
                    // Status rule executors have no service id of their own, so they are matched
                    // through their rule's ServiceId.
                    dc.ServiceStatusRuleExecutors.RemoveRange(dc.ServiceStatusRuleExecutors.Where(re => ids.Contains(re.User.CompanyId) && dc.ServiceStatusRules.Any(sr => sr.Id == re.RuleId && sr.ServiceId == _serviceId)));
                    dc.NotificationRules.RemoveRange(dc.NotificationRules.Where(nr => nr.ServiceId == _serviceId && ids.Contains(nr.User.CompanyId)));
                    dc.ServiceOwners.RemoveRange(dc.ServiceOwners.Where(o => ids.Contains(o.User.CompanyId) && o.ServiceId == _serviceId));
                    // Entries with no user are skipped.
                    dc.ServiceEscalationRuleUsers.RemoveRange(dc.ServiceEscalationRuleUsers.Where(x => x.UserId != null && ids.Contains(x.User.CompanyId) && x.ServiceEscalationRules.Service.Id == _serviceId));

                    // Changes are saved only when at least one delete is queued.
                    if (dc.GetChangeSet().Deletes.Any())
                    {
                        dc.SubmitChanges();
                    }

                }
            }

            ServiceId = _serviceId;
            // Reloads the list filtered to the same service.
            RedirectToAction("list?tb_serviceid=" + _serviceId);
        }
    }
}
