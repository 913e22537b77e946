/*
 * Builds one page of the company list for the calling principal. Unless the caller holds
 * "showusersall", companies are narrowed to the caller's company subtree by Path prefix. The
 * result then passes through FilterCompanyList and an optional text search, is ordered and
 * projected into CompanyView, and is paged. Each row is finally copied into an ExpandoObject
 * holding only the requested fields. Field ids for the address, email and note attributes are
 * looked up once and reused for the filter, the search and the projection through
 * uf_GetCompanyDataAttribute.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Data;
using System.Dynamic;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace AlraNix.API.Domain.Services
{
    public partial class CompanyService : BaseService, ICompanyService
    {
        /// <summary>
        /// Список компаний
        /// </summary>
        [Authorize(Roles = "viewusers,editusers")]
        public CompanyListView GetAll(
            AlraNixDataContext dc,
            IAlraNixPrincipal principal,
            string fields = null, CompanyFilter companyfilter = null,
            string search = null, int pagesize = 25, int page = 1)
        {
            var identity = principal.Identity as IAlraNixIdentity;
            var showAll = principal.IsInRole("showusersall");
            var companies = dc.Companies.AsQueryable();

            var path = "";

            // A company with Path P keeps itself and every company whose Path begins with P. If no
            // company matches identity.CompanyId, path stays empty and StartsWith("") keeps every
            // company.
            if (!showAll)
            {
                var currentCompany = dc.Companies.SingleOrDefault(c => c.Id == identity.CompanyId);
                if (currentCompany != null)
                {
                    path = currentCompany.Path;
                }

                companies = companies.Where(c => c.Path.StartsWith(path));
            }

            // Список поштучных полей компании
            var customfields = dc.CompanyFields
                .Where(c => c.CustomFieldId != null)
                .Select(x => new
                {
                    Id = x.Id,
                    CustomId = x.CustomFieldId
                })
                .ToList();

            // контактные данные
            int addressField = customfields
                .Where(x => x.CustomId == 1)
                .Select(x => x.Id)
                .FirstOrDefault();

            // FirstOrDefault gives 0 when no CompanyField carries the given CustomFieldId, and
            // that 0 is passed on to uf_GetCompanyDataAttribute unchanged.
            int noteField = customfields
                .Where(x => x.CustomId == 3)
                .Select(x => x.Id)
                .FirstOrDefault();

            int emailField = customfields
                .Where(x => x.CustomId == 2)
                .Select(x => x.Id)
                .FirstOrDefault();

            // The filter runs before the search and receives the email and note field ids resolved
            // above.
            companies = FilterCompanyList(dc, identity, companies, companyfilter, emailField, noteField);

            // Empty or null search skips this step entirely.
            if (!string.IsNullOrEmpty(search))
            {
                // A row matches if any one of the five columns contains the text. Both sides are
                // lower-cased, so matching ignores case, except Phone, which is compared exactly
                // as typed.
                companies = companies
                    .Where(u => dc.uf_GetCompanyDataAttribute(u.Id, emailField).ToLower().Contains(search.ToLower())
                    || u.Name.ToLower().Contains(search.ToLower())
                    || u.Phone.Contains(search)
                    || u.WEB.ToLower().Contains(search.ToLower())
                    || u.Domain.ToLower().Contains(search.ToLower()));
            }

            // The query is still deferred here; ordering by FullName gives Skip/Take a fixed
            // order, and the three attributes are fetched per row through the database function.
            var companies_view = companies
                .OrderBy(c => c.FullName)
                .Select(c => new CompanyView
                {
                    Id = c.Id,
                    Name = c.Name,
                    ServiceDeskPath = c.ServiceDeskPath,
                    IsArchive = c.IsArchive,
                    ParentId = c.ParentId,
                    FullName = c.FullName,
                    Path = c.Path,
                    Domain = c.Domain,
                    ADGuid = c.ADGuid,
                    TypeId = c.TypeId,
                    TimeZone = c.TimeZone,
                    Address = dc.uf_GetCompanyDataAttribute(c.Id, addressField),
                    Email = dc.uf_GetCompanyDataAttribute(c.Id, emailField),
                    Note = dc.uf_GetCompanyDataAttribute(c.Id, noteField),
                    Phone = c.Phone,
                    WEB = c.WEB,
                    CurrentLanguage = c.CurrentLanguage,
                    ContactPersonId = c.ContactPersonId,
                    Changed = c.Changed,
                    Data = c.DataMapped,
                });

            List<string> fieldsList;
            if (fields == null)
            {
                // With no fields argument, every CompanyView property name is selected, so every
                // field below is emitted.
                fieldsList = typeof(CompanyView).GetProperties().Select(x => x.Name).ToList();
            }
            else
            {
                // Spaces are removed and names split on commas, so "Name, Email" becomes
                // ["Name","Email"]. Matching is case-sensitive, and unknown names are ignored. An
                // empty string yields [""], which leaves only Id.
                fieldsList = fields.Replace(" ", "").Split(',').ToList();
            }

            bool showName = fieldsList.Contains("Name");
            bool showServiceDeskPath = fieldsList.Contains("ServiceDeskPath");
            bool showIsArchive = fieldsList.Contains("IsArchive");
            bool showParentId = fieldsList.Contains("ParentId");
            bool showFullName = fieldsList.Contains("FullName");
            bool showPath = fieldsList.Contains("Path");
            bool showDomain = fieldsList.Contains("Domain");
            bool showADGuid = fieldsList.Contains("ADGuid");
            bool showTypeId = fieldsList.Contains("TypeId");
            bool showTimeZone = fieldsList.Contains("TimeZone");
            bool showAddress = fieldsList.Contains("Address");
            bool showEmail = fieldsList.Contains("Email");
            bool showNote = fieldsList.Contains("Note");
            bool showPhone = fieldsList.Contains("Phone");
            bool showWEB = fieldsList.Contains("WEB");
            bool showCurrentLanguage = fieldsList.Contains("CurrentLanguage");
            bool showContactPersonId = fieldsList.Contains("ContactPersonId");
            bool showChanged = fieldsList.Contains("Changed");
            bool showData = fieldsList.Contains("Data");

            // Count() runs the filtered query once for the total. Page and PageSize are read after
            // this call, not the raw arguments.
            Paginate(companies_view.Count(), pagesize, page);

            // With Page 3 and PageSize 25 this skips 50 rows and takes the next 25.
            var result = companies_view.Skip((Page - 1) * PageSize).Take(PageSize);
            var companies_fields = new List<dynamic>();

            foreach (var company in result)
            {
                // Id is set on every row regardless of the requested fields.
                dynamic dataItem = new ExpandoObject();
                dataItem.Id = company.Id;

                if (showName) dataItem.Name = company.Name;
                if (showServiceDeskPath) dataItem.ServiceDeskPath = company.ServiceDeskPath;
                if (showIsArchive) dataItem.IsArchive = company.IsArchive;
                if (showParentId) dataItem.ParentId = company.ParentId;
                if (showFullName) dataItem.FullName = company.FullName;
                if (showPath) dataItem.Path = company.Path;
                if (showDomain) dataItem.Domain = company.Domain;
                if (showADGuid) dataItem.ADGuid = company.ADGuid;
                if (showTypeId) dataItem.TypeId = company.TypeId;
                if (showTimeZone) dataItem.TimeZone = company.TimeZone;
                if (showAddress) dataItem.Address = company.Address;
                if (showEmail) dataItem.Email = company.Email;
                if (showNote) dataItem.Note = company.Note;
                if (showPhone) dataItem.Phone = company.Phone;
                if (showWEB) dataItem.WEB = company.WEB;
                if (showCurrentLanguage) dataItem.CurrentLanguage = company.CurrentLanguage;
                if (showContactPersonId) dataItem.ContactPersonId = company.ContactPersonId;
                // Changed is converted into the caller's time zone given by identity.TimeZoneId.
                if (showChanged) dataItem.Changed = FormatHelper.ConvertToTimeZone(company.Changed, identity.TimeZoneId);

                // Null or empty Data leaves the property off the row even when requested.
                if (showData && !string.IsNullOrEmpty(company.Data))
                {
                    // Only the markup inside the root element is kept, so the root tag itself is
                    // dropped from the output.
                    var xelement = XElement.Parse(company.Data);
                    var reader = xelement.CreateReader();
                    reader.MoveToContent();

                    dataItem.Data = reader.ReadInnerXml();
                }

                companies_fields.Add(dataItem);
                // CountOnPage grows by one for each row emitted, so it reflects the rows actually
                // returned.
                CountOnPage++;
            }

            // The paginator copies the paging members as they stand after Paginate and the loop
            // above.
            var paginator = new Paginator
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

            return new CompanyListView
            {
                Companies = companies_fields,
                Paginator = paginator
            };
        }
    }
}
