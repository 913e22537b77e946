/*
 * Returns the saved filters for one page that the caller may see, each as a light view marking
 * unowned filters as common.
 */
using System.Collections.Generic;
using System.Linq;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
    public class FilterService : BaseService, IFilterService
    {
        public IEnumerable<FilterView> GetFiltersByResource(AlraNixDataContext dc, string resource, IAlraNixIdentity identity)
        {
            // A filter qualifies if the caller owns it, or if it has no owner and is public or
            // granted to the caller's user or role. Sorting by UserId sets the caller's own
            // filters apart from unowned ones, with names ordered within each group.
            var filters = dc.Filter
                .Where(f => f.Page == resource && (f.UserId == identity.Id || !f.UserId.HasValue && (f.IsPublic || f.FilterPermissions.Any(fp => fp.UserId == identity.Id || fp.RoleId == identity.RoleId))))
                .OrderByDescending(x => x.UserId)
                .ThenBy(x => x.Name)
                .ToList()
                .Select(f => new FilterView
                {
                    Id = f.Id,
                    Name = f.Name,
                    IsCommon = !f.UserId.HasValue,
                    IsDefault = f.IsDefault,
                });

            // The database query has already run; the projection is lazy, so each enumeration
            // builds new FilterView objects.
            return filters;
        }
    }
}
