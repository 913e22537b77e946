/*
 * Narrows a user query by whichever fields of a UserFilter are set, chaining one Where per field
 * so all conditions combine with AND. Nothing runs here; the caller executes the composed query.
 * Text fields match case-insensitive substrings, id arrays restrict to membership, and date fields
 * are shifted from the caller's time zone to the server's local zone before comparing.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using AlraNix.Domain.Models;
using System.Linq.Expressions;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain;
using Microsoft.AspNetCore.SignalR;
using AlraNix.API.Domain.Hubs;
using AlraNix.API.Domain.Models;
using Microsoft.Extensions.Configuration;
using System.Runtime.Versioning;
using System.Data;
using Microsoft.EntityFrameworkCore.Query;
using AlraNix.Common.Helpers;

namespace AlraNix.API.Domain.Services
{
    public partial class UserService : BaseService, IUserService
    {
        private IQueryable<User> FilterUserList(AlraNix.Security.IAlraNixIdentity identity, IQueryable<User> userlist, UserFilter filter)
        {
            // A null filter returns the incoming query unchanged, so every user passes.
            if (filter != null)
            {
                // Nullable fields without a value add no condition, so an unset field never
                // filters.
                if (filter.ADGuid != null && filter.ADGuid.HasValue)
                {
                    userlist = userlist.Where(x => x.ADGuid == filter.ADGuid);
                }
                if (filter.IsArchive != null && filter.IsArchive.HasValue)
                {
                    userlist = userlist.Where(x => x.IsArchive == filter.IsArchive.Value);
                }
                if (!string.IsNullOrEmpty(filter.Login))
                {
                    // Both sides are lowercased, so a Login filter of "Adm" matches a stored
                    // "admin".
                    userlist = userlist.Where(x => x.Login.ToLower().Contains(filter.Login.ToLower()));
                }
                if (!string.IsNullOrEmpty(filter.Name))
                {
                    userlist = userlist.Where(x => x.Name.ToLower().Contains(filter.Name.ToLower()));
                }
                if (!string.IsNullOrEmpty(filter.Email))
                {
                    userlist = userlist.Where(x => x.Email.ToLower().Contains(filter.Email.ToLower()));
                }
                // An empty array is skipped rather than matching nothing, so an empty ArrayOfIds
                // returns every user instead of none.
                if (filter.ArrayOfIds != null && filter.ArrayOfIds.Length > 0)
                {
                    userlist = userlist.Where(x => filter.ArrayOfIds.Contains(x.Id));
                }
                if (filter.ArrayOfRoleIds != null && filter.ArrayOfRoleIds.Length > 0)
                {
                    userlist = userlist.Where(x => filter.ArrayOfRoleIds.Contains(x.RoleId));
                }
                if (filter.ArrayOfCompanyIds != null && filter.ArrayOfCompanyIds.Length > 0)
                {
                    userlist = userlist.Where(x => filter.ArrayOfCompanyIds.Contains(x.CompanyId));
                }
                if (filter.ChangedLessThan != null && filter.ChangedLessThan.HasValue)
                {
                    // Filter times are read as being in identity.TimeZoneId and converted to the
                    // server's local zone before comparison. This bound and the ChangedMoreThan
                    // bound are both inclusive.
                    userlist = userlist.Where(x => x.Changed <= FormatHelper.ConvertToTimeZone(filter.ChangedLessThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                if (filter.ChangedMoreThan != null && filter.ChangedMoreThan.HasValue)
                {
                    userlist = userlist.Where(x => x.Changed >= FormatHelper.ConvertToTimeZone(filter.ChangedMoreThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                // Covers one whole day in the caller's zone: a value at 15:30 is cut to midnight,
                // and the range runs up to but not including the next midnight, each end converted
                // to local time.
                if (filter.Changed != null && filter.Changed.HasValue)
                {
                    userlist = userlist.Where(t => t.Changed >= FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && 
                        t.Changed < FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                if (!string.IsNullOrEmpty(filter.CompanyName))
                {
                    userlist = userlist.Where(x => x.Company.Name.ToLower().Contains(filter.CompanyName.ToLower()));
                }
                // Prefix match with no lowercasing, so it is case-sensitive and also selects every
                // company whose path begins with the given one.
                if (!string.IsNullOrEmpty(filter.CompanyPath))
                {
                    userlist = userlist.Where(x => x.Company.Path.StartsWith(filter.CompanyPath));
                }
                if (!string.IsNullOrEmpty(filter.Position))
                {
                    userlist = userlist.Where(x => x.Position.ToLower().Contains(filter.Position.ToLower()));
                }
                if (!string.IsNullOrEmpty(filter.Phone))
                {
                    // A user passes if any one of their phones contains the text. Phone matching
                    // is never lowercased.
                    userlist = userlist.Where(x => x.UserPhones.Any(s => s.Phone.Contains(filter.Phone)));
                }
                if (!string.IsNullOrEmpty(filter.MobilePhone))
                {
                    // Only phones explicitly flagged as mobile count; a null flag is treated as
                    // not mobile.
                    userlist = userlist.Where(x => x.UserPhones.Any(s => s.IsMobile != null && s.IsMobile == true && s.Phone.Contains(filter.MobilePhone)));
                }
                if (!string.IsNullOrEmpty(filter.MainPhone))
                {
                    userlist = userlist.Where(x => x.UserPhones.Any(s => s.IsMain != null && s.IsMain == true && s.Phone.Contains(filter.MainPhone)));
                }
                if (!string.IsNullOrEmpty(filter.Comments))
                {
                    userlist = userlist.Where(x => x.Comments.ToLower().Contains(filter.Comments.ToLower()));
                }
            }
            // The conditions are still unevaluated at this point and run when the caller
            // enumerates the query.
            return userlist;
        }
    }
}
