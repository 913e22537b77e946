/*
 * Backs the service list with a text search, a row projection, row post-processing, filter setup
 * and a membership check. SearchServices runs a dynamic LINQ text search over the services the
 * identity may view and returns at most ten short results. ConvertQueryToResult projects services
 * into ServiceDetails, and RowAdded later joins each item's Owner list into comma-separated owner
 * and deputy cells of its DataRow. CreateFilterConditions builds a new Filter on every call, and
 * IsUserOnService writes a JSON answer instead of returning one.
 */
namespace AlraNix.Mvc.Controllers
{
    using System;
    using System.Data;
    using System.IO;
    using System.Linq;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using AlraNix.Common;
    using AlraNix.Common.ActionResult;
    using AlraNix.Common.Filter;
    using AlraNix.Common.Helpers;
    using AlraNix.Domain.Filters.ServiceFilter;
    using AlraNix.Domain.Models;
    using AlraNix.Domain.Specifications;
    using AlraNix.Domain.ViewModels;
    using AlraNix.Security;
    using AlraNix.Web.Infrastructure.Controller;
    using AlraNix.Web.Toolkit;
    using AngleSharp;
    using AngleSharp.Html.Dom;
    using AngleSharp.Html.Parser;
    using LinqKit;
    using System.Linq.Dynamic.Core;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Internal;
    using System.Linq.Expressions;

    public partial class ServiceController : TableController<AlraNixDataContext, Service>
    {
        /// <summary>
        /// Opens its own data context and materializes with ToArray inside the using block, so the
        /// returned models never touch a disposed context.
        /// </summary>
        private ServiceSearchModel[] SearchServices(IAlraNixIdentity identity, string searchString)
        {
            ServiceSearchModel[] result = new ServiceSearchModel[0];
            using (var dc = new AlraNixDataContext())
            {
                // Narrows the query to the services that ServiceSpecification.AvailableForView
                // allows for identity.Id before any text matching is applied.
                var query = GenerateQuery(dc).Where(ServiceSpecification.AvailableForView(dc, identity.Id).Predicate).AsQueryable();

                // Builds a string predicate for the dynamic LINQ Where, in which @0 is bound to
                // the search text; the appended clauses also match the XML-mapped name and
                // description, converted to text and lowercased.
                string find = LINQHelper.GenerateSearchString(typeof(Service), null);
                find += "||Convert.ToString(NameXmlMapped).ToLower().Contains(@0)||Convert.ToString(DescriptionXmlMapped).ToLower().Contains(@0)";

                // The search text is lowercased and trimmed so that it compares against the
                // lowercased columns; matches are ordered by OrderNumber and cut to the first 10.
                result = query.Where(find, searchString?.ToLower().Trim()).OrderBy(e => e.OrderNumber).Take(10).Select(s => new ServiceSearchModel
                {
                    Id = s.Id,
                    FullName = s.FullName,
                    Path = s.Path
                }).ToArray();
            }
            return result;
        }

        /// <summary>
        /// Id and ServiceId both carry the service id; RowClass is "archive" only for archived
        /// services, HasChildren is true when any child service exists, and Owner keeps the
        /// ServiceOwners list for RowAdded.
        /// </summary>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<Service> query)
        {
            return query
                .Select(s => new ServiceDetails
                {
                    Id = s.Id,
                    ServiceId = s.Id,
                    Code = s.Code,
                    Name = s.Name,
                    Description = s.Description,
                    IsArchive = s.IsArchive,
                    IsPublic = s.IsPublic,
                    WorkflowName = s.GetWorkflowNames(dc),
                    RowClass = s.IsArchive ? "archive" : "",
                    Path = s.Path,
                    FullName = s.FullName,
                    HasChildren = s.Services.Any(),
                    Owner = s.ServiceOwners.ToList()
                });
        }

        protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
        {
            ServiceDetails item = entity as ServiceDetails;
            string link = null;

            // Leaves the row unchanged when the table has neither an owner column nor a deputy
            // column.
            if (!dr.Table.Columns.Contains("ServiceDeputy") && !dr.Table.Columns.Contains("ServiceOwner"))
            {
                return;
            }

            foreach (var serviceUser in item.Owner)
            {
                // An "excel" key in ViewData switches to plain user names; otherwise each name is
                // HTML-encoded inside a link built from the user's HashId.
                if (!ViewData.ContainsKey("excel"))
                {
                    link = string.Format("<a href='user.ivp/viewhash/{0}' onclick = \"return userDetails('{0}'); \">{1}</a>", 
                                          serviceUser.User.HashId, 
                                          System.Net.WebUtility.HtmlEncode(serviceUser.User.Name));
                }
                else
                {
                    link = serviceUser.User.Name;
                }

                // Substitutes go to ServiceDeputy and all others to ServiceOwner; for example,
                // owners A, B (substitute) and C give ServiceOwner "A, C" and ServiceDeputy "B".
                if (serviceUser.IsSubstitute)
                {
                    if (dr.Table.Columns.Contains("ServiceDeputy"))
                    {
                        // A separator is added only once the cell already holds text, so the list
                        // never starts with a comma.
                        if (!string.IsNullOrEmpty(dr["ServiceDeputy"].ToString()))
                        {
                            dr["ServiceDeputy"] += ", ";
                        }

                        dr["ServiceDeputy"] += link;
                    }
                }
                else
                {
                    if (dr.Table.Columns.Contains("ServiceOwner"))
                    {
                        if (!string.IsNullOrEmpty(dr["ServiceOwner"].ToString()))
                        {
                            dr["ServiceOwner"] += ", ";
                        }

                        dr["ServiceOwner"] += link;
                    }
                }
            }
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // Создаем фильтр
            Filter = new Filter<Service>();

            // Условия фильтрации
            Filter.Conditions.Add(new NumericFilterCondition<Service>("Id", "№"));
            Filter.Conditions.Add(new StringFilterCondition<Service>("Code", ResourceHelper.GeneralResource("Service.Code")));
            Filter.Conditions.Add(new XmlStringFilterServiceNameCondition(dc, "Name", ResourceHelper.GeneralResource("Service.Name")));
            Filter.Conditions.Add(new BoolFilterCondition<Service>("IsArchive", ResourceHelper.GeneralResource("Service.IsArchive")));
            Filter.Conditions.Add(new BoolFilterCondition<Service>("IsPublic", ResourceHelper.GeneralResource("Service.Public")));
            Filter.Conditions.Add(new XmlStringFilterServiceDescriptionCondition(dc, "Description", ResourceHelper.GeneralResource("Service.Description")));
            // Both owner conditions join ServiceOwners.UserId to User.Id, offer users ordered by
            // name and receive the current identity id plus the user lookup and selection URLs.
            Filter.Conditions.Add(new ServiceOwnerFilterCondition<Service, User>("ServiceOwners", "UserId", "Id", HtmlHelper.Resource("Filter.ServiceOwner"),
                    dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));
            Filter.Conditions.Add(new ServiceOwnerDeputiesFilterCondition<Service, User>("ServiceOwners", "UserId", "Id", HtmlHelper.Resource("Filter.ServiceOwnerDeputies"),
                    dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));
        }

        public void IsUserOnService()
        {
            int serviceId;
            var responce = new AJAXResult(false);

            // A missing or non-numeric serviceid fails TryParse and leaves serviceId at 0, which
            // falls through to the IsOK false answer.
            int.TryParse(Request.QueryForm("serviceid"), out serviceId);
            if (serviceId > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    // IsOK is true only when ServiceUserSimplyViews has a row pairing this service
                    // with the current user.
                    if (dc.ServiceUserSimplyViews.Any(x => x.ServiceId == serviceId && x.UserId == Identity.Id))
                    {
                        RenderJson(new AJAXResult
                        {
                            IsOK = true
                        });
                    }
                    else
                    {
                        RenderJson(responce);
                    }
                }
            }
            else
            {
                RenderJson(responce);
            }
        }
    }
}
