/*
 * Filters ServiceLevelRule queries by linked users, building on ServiceLevelRuleFilterCondition
 * with the entity name "User". By default Id is the value field and Name the display field. Only
 * Filter is overridden: it matches parsed ids against the UserId of each rule's
 * ServiceLevelRuleUsers.
 */
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Фильтр ServiceLevelRule по AssignerUser/PerformerUser
    /// </summary>
    public class ServiceLevelRuleUserFilterCondition : ServiceLevelRuleFilterCondition
    {
        public ServiceLevelRuleUserFilterCondition(string column, string caption, IQueryable dictionary)
            : base(column, caption, dictionary, "Id", "Name")
        {
            // Entity is set only after the base constructor has finished.
            Entity = "User";
        }

        public ServiceLevelRuleUserFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield)
            : base(column, caption, dictionary, valuefield, displayfield)
        {
            Entity = "User";
        }

        /// <summary>
        /// Types 3 and 4 test whether any linked user is among the selected ids. All types need
        /// Value to parse to at least one id.
        /// </summary>
        public override IQueryable<ServiceLevelRule> Filter(IQueryable<ServiceLevelRule> list)
        {
            if (Type < 1 || string.IsNullOrEmpty(Value)) { return list; }
            var ids = RequestHelper.GetIdsFromString(Value);
            // If parsing yields null or no ids, the list is returned unfiltered.
            if (ids == null || ids.Length == 0) { return list; }
            if (Type == 3) { return list.Where(t => t.ServiceLevelRuleUsers.Any(tt => ids.Contains(tt.UserId))); }
            if (Type == 4) { return list.Where(t => !t.ServiceLevelRuleUsers.Any(tt => ids.Contains(tt.UserId))); }

            // Types 1 and 2 test only the first id, so Value "5,7" keeps rules linked to user 5.
            if (Type == 1)
            {
                return list.Where(t => t.ServiceLevelRuleUsers.Select(tt => tt.UserId).Contains(ids[0]));
            }
            if (Type == 2)
            {
                return list.Where(t => t.ServiceLevelRuleUsers.Select(tt => tt.UserId).Contains(ids[0]));
            }

            return list;
        }
    }
}
