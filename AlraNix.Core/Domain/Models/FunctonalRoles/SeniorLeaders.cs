/*
 * Resolves the senior-leader role as the non-substitute company managers of companies above the
 * creator's company who are also service users of the task's service. Each lookup first loads the
 * creator's company, turns its Path into company ids through GetCompanyIds, then filters
 * CompanyManagers by those ids.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Models.FunctonalRoles
{
    public class SeniorLeaders : IFunctionalRole
    {
        public string Name => ResourceHelper.GeneralResource("FunctionalRole.SeniorLeaders");

        public string RoleDescription => ResourceHelper.GeneralResource("FunctionalRole.SeniorLeadersDescription");

        /// <summary>
        /// Runs the query at once and returns user ids; a user who manages several of those
        /// companies can appear more than once.
        /// </summary>
        public List<int> UsersInRole(AlraNixDataContext dc, Task task, User creator)
        {
            Company department = dc.Companies.SingleOrDefault(c => c.Id == creator.CompanyId);
            int[] companyIds = GetCompanyIds(department);

            return dc.CompanyManagers
                .Where(cm => !cm.IsSubstitute && companyIds.Contains(cm.CompanyId) && dc.ServiceUserSimplyViews.Any(su => su.ServiceId == task.ServiceId && su.UserId == cm.UserId))
                .Select(cm => cm.UserId).ToList();
        }

        /// <summary>
        /// Uses the same filter as UsersInRole but returns an unexecuted query of User entities for
        /// the caller to compose and run.
        /// </summary>
        public IQueryable<User> UsersInRoleQuery(AlraNixDataContext dc, Task task, User creator)
        {
            Company department = dc.Companies.SingleOrDefault(c => c.Id == creator.CompanyId);
            int[] companyIds = GetCompanyIds(department);

            return dc.CompanyManagers
                .Where(cm => !cm.IsSubstitute && companyIds.Contains(cm.CompanyId) && dc.ServiceUserSimplyViews.Any(su => su.ServiceId == task.ServiceId && su.UserId == cm.UserId))                
                .Select(cm => cm.User);
        }

        public bool IsUserInRole(AlraNixDataContext dc, int userId, Task task, User creator, bool checkInServiceUser = true)
        {
            Company department = dc.Companies.SingleOrDefault(c => c.Id == creator.CompanyId);
            int[] companyIds = GetCompanyIds(department);

            // When checkInServiceUser is false, the service-user test is skipped and any
            // non-substitute manager of those companies qualifies.
            if (!checkInServiceUser)
                return dc.CompanyManagers
                   .Any(cm => !cm.IsSubstitute && cm.UserId == userId && companyIds.Contains(cm.CompanyId));
            else
                return dc.CompanyManagers
                   .Any(cm => !cm.IsSubstitute && cm.UserId == userId && companyIds.Contains(cm.CompanyId) && dc.ServiceUserSimplyViews.Any(su => su.ServiceId == task.ServiceId && su.UserId == cm.UserId));
        }

        /// <summary>
        /// Splits Path on '|' and drops the last two parts, so "1|5|9|" gives four parts and ids 1
        /// and 5. Each kept part must parse as an int, and company must not be null because Path is
        /// read directly.
        /// </summary>
        private int[] GetCompanyIds(Company company)
        {
            string[] pathCompanyIds = company.Path.Split('|');
            return (from companyId in pathCompanyIds.ToArray().Take(pathCompanyIds.Length - 2) select int.Parse(companyId)).ToArray();
        }
    }
}
