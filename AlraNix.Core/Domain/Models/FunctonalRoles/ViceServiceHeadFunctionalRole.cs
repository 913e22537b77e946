/*
 * Resolves the vice service head role as the substitute owners of the task's service, either
 * listing their ids, querying their User entities, or testing a single user id. None of the three
 * methods reads the creator argument.
 */
using AlraNix.Domain.Models.FunctonalRoles;
using AlraNix.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Models.FunctonalRoles
{
    public class ViceServiceHeadFunctionalRole : IFunctionalRole
    {
        public string Name => ResourceHelper.GeneralResource("FunctionalRole.ViceServiceHead");

        public string RoleDescription => ResourceHelper.GeneralResource("FunctionalRole.ViceServiceHeadDescription");

        public List<int> UsersInRole(AlraNixDataContext dc, Task task, User creator)
        {
            return dc.ServiceOwners.Where(so =>
                    so.ServiceId == task.ServiceId && so.IsSubstitute)
                .Select(so => so.User.Id)
                .ToList();
        }

        public IQueryable<User> UsersInRoleQuery(AlraNixDataContext dc, Task task, User creator)
        {
            return dc.ServiceOwners.Where(so =>
                    so.ServiceId == task.ServiceId && so.IsSubstitute)
                .Select(so=>so.User);
        }

        /// <summary>
        /// checkInServiceUser is not read here, so both settings give the same result.
        /// </summary>
        public bool IsUserInRole(AlraNixDataContext dc, int userId, Task task, User creator, bool checkInServiceUser = true)
        {
            return dc.ServiceOwners.Any(so =>
                so.ServiceId == task.ServiceId && so.IsSubstitute && so.UserId == userId);
        }
    }
}
