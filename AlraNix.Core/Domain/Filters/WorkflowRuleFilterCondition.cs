using System.Linq;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Base of the workflow rule filters by a linked dictionary (1 is in, 2 is not in, 3 defined,
    /// 4 undefined); Entity names the linked entity, e.g. "AssetType".
    /// </summary>
    public class WorkflowRuleFilterCondition : SelectFilterCondition<WorkflowRule>, IFilterCondition<WorkflowRule>
    {
        public WorkflowRuleFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield)
            : base(column, caption, dictionary, valuefield, displayfield)
        {
        }

        public string Entity { get; protected set; }

        public int Type => _type;

        public string Value => _value;

        public new virtual IQueryable<WorkflowRule> Filter(IQueryable<WorkflowRule> list) => base.Filter(list);
    }
}
