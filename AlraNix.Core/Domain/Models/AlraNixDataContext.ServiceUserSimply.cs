/*
 * Builds a query of user–service pairs by crossing every user with every service and keeping a
 * pair only if it is linked by a company-service row, a service-user row, or the user's executor
 * or observer membership in a group assigned to the service. Each link is a left join via
 * DefaultIfEmpty, so any one link is enough. Nothing runs until the caller enumerates the result.
 */
#region Using Directives

using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Linq;

#endregion

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext : DbContext, ISubmitChanges
    {
        /// <summary>
        /// The role is taken from the service-user row when it has one, otherwise from the user;
        /// with no service-user row, IsDeleted is false.
        /// </summary>
        public IQueryable<ServiceUserSimplyView> ServiceUserSimply
        {
            get
            {
                // Concat keeps duplicates, so a user who is both executor and observer of one
                // group yields two (group, user) pairs; the Distinct below collapses them per
                // service.
                var executorsAndObservers = ExecutorGroupExecutors.Select(ege => new IdId { Id_1 = ege.ExecutorGroupId, Id_2 = ege.UserId })
                                            .Concat(ExecutorGroupObservers.Select(ege => new IdId { Id_1 = ege.ExecutorGroupId, Id_2 = ege.UserId }));

                // Сотрудники совместно с группами
                var groupUsers = (from seg in ServiceExecutorGroups
                                  from ege in executorsAndObservers
                                     .Where(ege => ege.Id_1 == seg.ExecutorGroupId)
                                  select new { ServiceId = seg.ServiceId, UserId = ege.Id_2 })
                                 .Distinct();

                // Все вместе
                var result = Users
                             .SelectMany(u => Services, (u, s) => new { u = u, s = s })
                             .SelectMany(x => ServiceCompanies.Where(sc => sc.CompanyId == x.u.CompanyId && sc.ServiceId == x.s.Id)
                                                              .DefaultIfEmpty(),
                                 (x, sc) => new { u = x.u, s = x.s, sc })
                             .SelectMany(x => ServiceUsers.Where(su => su.UserId == x.u.Id && su.ServiceId == x.s.Id)
                                                         .DefaultIfEmpty(),
                                 (x, su) => new { u = x.u, s = x.s, sc = x.sc, su = su })
                             .SelectMany(x => groupUsers
                                 .Where(sege => sege.UserId == x.u.Id && sege.ServiceId == x.s.Id)
                                 .DefaultIfEmpty(), (x, sege) => new { x.u, x.s, x.sc, x.su, sege = sege })
                             .Where(x => x.sc != null || x.su != null || x.sege.UserId != null)
                             .Select(x => new ServiceUserSimplyView
                             {
                                 ServiceId = x.s.Id,
                                 UserId = x.u.Id,
                                 RoleId = x.su.RoleId ?? x.u.RoleId,
                                 IsDeleted = (bool?)x.su.IsDeleted ?? false,
                                 UserName = x.u.Name,
                                 IsArchive = x.u.IsArchive,
                                 CompanyId = x.u.CompanyId,
                                 Company = x.u.Company,
                                 Role = Roles.FirstOrDefault(s => s.Id == (x.su.RoleId ?? x.u.RoleId)),
                                 Service = x.s,
                                 User = x.u,
                                 ServiceIsArchive = x.s.IsArchive
                             });

                // The query is returned unexecuted, so callers can add filters before it is
                // translated. For example, a service-user row with a null RoleId and a user with
                // RoleId 3 gives a role of 3, and that Id is also used to look up Role.
                return result;
            }
        }
    }
}
