using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Models;

namespace AlraNix.API.Domain.Services
{
    public partial class AsteriskService
    {
        /// <summary>
        /// The numbers to ring for a route: of each executor of the route (its users and the members of
        /// its executor groups) the main phone, or the first one when none is main. No route gives none.
        /// </summary>
        private IEnumerable<string> ExecutorsPhones(AlraNixDataContext dc, AsteriskRoute route)
        {
            if (route == null)
                return new string[0];
            var userIds = route.ExecIds;
            var groupIds = route.ExecGroupsIds;
            var executorIds = userIds.Union(dc.ExecutorGroupExecutors.Where(e => groupIds.Contains(e.ExecutorGroupId)).Select(e => e.UserId).ToList()).ToArray();
            return dc.UserPhones.Where(p => executorIds.Contains(p.UserId)).ToList()
                .GroupBy(p => p.UserId)
                .Select(g => (g.FirstOrDefault(p => p.IsMain == true) ?? g.First()).Phone)
                .ToList();
        }
    }
}
