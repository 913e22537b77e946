/*
 * Resolves the vice department head role: company managers flagged as substitutes in the creator's
 * company who also appear as users of the task's service. UsersInRole returns their user ids as a
 * materialized list. UsersInRoleQuery returns the same filter as an unexecuted query of User
 * entities. IsUserInRole tests a single user id.
 */
using AlraNix.Domain.Models.FunctonalRoles;
using AlraNix.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Models.FunctonalRoles
{
    public class ViceDepartmentHeadFunctionalRole : IFunctionalRole
    {
        public string Name => ResourceHelper.GeneralResource("FunctionalRole.ViceDepartmentHead");

        public string RoleDescription => ResourceHelper.GeneralResource("FunctionalRole.ViceDepartmentHeadDescription");

        public List<int> UsersInRole(AlraNixDataContext dc, Task task, User creator)
        {
            // A manager row is kept only if ServiceUserSimplyViews has a row linking its UserId to
            // task.ServiceId; the Any test filters rows without multiplying them.
            return dc.CompanyManagers.Where(cm =>
                    (cm.IsSubstitute) &&
                    cm.CompanyId == creator.CompanyId &&
                    dc.ServiceUserSimplyViews.Any(su =>
                        su.ServiceId == task.ServiceId &&
                        su.UserId == cm.UserId))
                .Select(cm => cm.UserId)
                .ToList();
        }

        public IQueryable<User> UsersInRoleQuery(AlraNixDataContext dc, Task task, User creator)
        {
            return dc.CompanyManagers.Where(cm =>
                    (cm.IsSubstitute) &&
                    cm.CompanyId == creator.CompanyId &&
                    dc.ServiceUserSimplyViews.Any(su =>
                        su.ServiceId == task.ServiceId &&
                        su.UserId == cm.UserId))
                .Select(cm => cm.User);
        }

        public bool IsUserInRole(AlraNixDataContext dc, int userId, Task task, User creator, bool checkInServiceUser = true)
        {
            // With checkInServiceUser false, only the substitute flag and the company are checked,
            // so any substitute manager of the creator's company qualifies regardless of the
            // task's service; task is not read on this path.
            if (!checkInServiceUser)
            {
                return dc.CompanyManagers.Any(cm => cm.UserId == userId && cm.IsSubstitute && cm.CompanyId == creator.CompanyId);
            }
            return dc.CompanyManagers.Any(cm =>
                    cm.UserId == userId &&
                    cm.IsSubstitute &&
                    cm.CompanyId == creator.CompanyId &&
                    dc.ServiceUserSimplyViews.Any(su =>
                        su.ServiceId == task.ServiceId &&
                        su.UserId == cm.UserId));
        }
    }
}
