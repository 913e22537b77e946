/*
 * Grants a permission only if the identity holds a role on the service and that role carries the
 * permission alias; with no assignment the role id defaults to 0 and the answer is false.
 */
using AlraNix.Security;
using System.Linq;

namespace AlraNix.Domain.Helpers
{
    public static class IdentityHelper
    {
        public static bool HasPermissionOnService(this IAlraNixIdentity identity, string permission, Models.AlraNixDataContext dc, int serviceId)
        {
            int serviceUserRoleId = dc.ServiceUserSimplyViews.Where(x => x.ServiceId == serviceId && x.UserId == identity.Id).Select(x => x.RoleId).FirstOrDefault();

            if (serviceUserRoleId != 0)
            {
                return dc.RolePermissions.Any(rp => rp.RoleId == serviceUserRoleId && rp.Permission.Alias == permission);
            }

            return false;
        }
    }
}
