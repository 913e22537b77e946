/*
 * Narrows a company query to the criteria a filter object supplies, adding one Where clause per
 * supplied criterion so they combine with AND and run as a single query when enumerated. Date
 * bounds are converted from the caller's time zone to the server's local zone before comparison.
 * Note and email are matched through a data-context function, keyed by field ids the caller passes
 * in.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using System;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
    public partial class CompanyService : BaseService, ICompanyService
    {
        /// <summary>
        /// emailField and noteField select which company data attribute uf_GetCompanyDataAttribute
        /// reads for the email and note filters.
        /// </summary>
        private IQueryable<Company> FilterCompanyList(AlraNixDataContext dc, IAlraNixIdentity identity
            , IQueryable<Company> companylist, CompanyFilter filter, int emailField, int noteField)
        {
            // A null filter leaves the query unchanged.
            if (filter != null)
            {
                if (filter.ADGuid.HasValue)
                    companylist = companylist.Where(x => x.ADGuid == filter.ADGuid);
                if (filter.IsArchive.HasValue)
                    companylist = companylist.Where(x => x.IsArchive == filter.IsArchive.Value);
                // Null or empty id arrays count as no filter.
                if (filter.ArrayOfTypeIds != null && filter.ArrayOfTypeIds.Length > 0)
                    companylist = companylist.Where(x => filter.ArrayOfTypeIds.Contains(x.TypeId));
                // Once parent ids are given, companies with no parent are excluded; contact person
                // ids below work the same way.
                if (filter.ArrayOfParentIds != null && filter.ArrayOfParentIds.Length > 0)
                    companylist = companylist.Where(x => x.ParentId.HasValue && filter.ArrayOfParentIds.Contains(x.ParentId.Value));
                if (filter.ArrayOfContactPersonIds != null && filter.ArrayOfContactPersonIds.Length > 0)
                    companylist = companylist.Where(x => x.ContactPersonId.HasValue && filter.ArrayOfContactPersonIds.Contains(x.ContactPersonId.Value));


                // Both bounds are inclusive.
                if (filter.ChangedLessThan.HasValue)
                    companylist = companylist.Where(x => x.Changed <= FormatHelper.ConvertToTimeZone(filter.ChangedLessThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));

                if (filter.ChangedMoreThan.HasValue)
                    companylist = companylist.Where(x => x.Changed >= FormatHelper.ConvertToTimeZone(filter.ChangedMoreThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));

                // Matches the whole calendar day: a value at 14:30 keeps rows from that day's
                // midnight up to, but not including, the next midnight, both in the caller's zone.
                if (filter.Changed.HasValue)
                    companylist = companylist.Where(t => t.Changed >= FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id)
                    && t.Changed < FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));

                // Case-insensitive substring match, done by lower-casing both sides.
                if (!String.IsNullOrEmpty(filter.Name))
                    companylist = companylist.Where(x => x.Name.ToLower().Contains(filter.Name.ToLower()));

                if (!String.IsNullOrEmpty(filter.Domain))
                    companylist = companylist.Where(x => x.Domain.ToLower().Contains(filter.Domain.ToLower()));

                if (!String.IsNullOrEmpty(filter.Note))
                    companylist = companylist.Where(x => dc.uf_GetCompanyDataAttribute(x.Id, noteField).ToLower().Contains(filter.Note.ToLower()));

                // Phone is compared as given, without lower-casing.
                if (!String.IsNullOrEmpty(filter.Phone))
                    companylist = companylist.Where(x => x.Phone.Contains(filter.Phone));

                if (!String.IsNullOrEmpty(filter.Email))
                    companylist = companylist.Where(x => dc.uf_GetCompanyDataAttribute(x.Id, emailField).ToLower().Contains(filter.Email.ToLower()));

                // Prefix match, so a path keeps every company whose Path begins with it.
                if (!String.IsNullOrEmpty(filter.Path))
                    companylist = companylist.Where(x => x.Path.StartsWith(filter.Path));
            }

            return companylist;
        }
    }
}
