/*
 * Resolves the service-head role as the non-substitute owners of the task's service, read from
 * ServiceOwners; the creator plays no part.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Models.FunctonalRoles
{
    public class ServiceHeadFunctionalRole : IFunctionalRole
    {
        public string Name => ResourceHelper.GeneralResource("FunctionalRole.ServiceHead");

        public string RoleDescription => ResourceHelper.GeneralResource("FunctionalRole.ServiceHeadDescription");

        public List<int> UsersInRole(AlraNixDataContext dc, Task task, User creator)
        {
            return dc.ServiceOwners
                .Where(so => so.ServiceId == task.ServiceId && so.IsSubstitute == false)
                .Select(so => so.UserId)
                .ToList();
        }

        /// <summary>
        /// Returns an unexecuted query of the owners' User entities, using the same filter as
        /// UsersInRole.
        /// </summary>
        public IQueryable<User> UsersInRoleQuery(AlraNixDataContext dc, Task task, User creator)
        {
            return dc.ServiceOwners.Where(so => so.ServiceId == task.ServiceId && so.IsSubstitute == false).Select(x => x.User);
        }

        /// <summary>
        /// Ignores checkInServiceUser and creator; a user is in the role only through a
        /// non-substitute ownership row for the task's service.
        /// </summary>
        public bool IsUserInRole(AlraNixDataContext dc, int userId, Task task, User creator, bool checkInServiceUser = true)
        {
            return dc.ServiceOwners
                       .Any(so => so.ServiceId == task.ServiceId && so.IsSubstitute == false && so.UserId == userId);
        }
    }
}
