/*
 * Treats two service level rules as equal only when their ServiceLevelId values match, so hash
 * sets keep one rule per level; both arguments must be non-null.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.Models
{
    public class ServiceLevelRuleComparer : IEqualityComparer<ServiceLevelRule>
    {
        public bool Equals(ServiceLevelRule x, ServiceLevelRule y)
        {
            return x.ServiceLevelId == y.ServiceLevelId;
        }

        public int GetHashCode(ServiceLevelRule obj)
        {
            return obj.ServiceLevelId.GetHashCode();
        }
    }
}
