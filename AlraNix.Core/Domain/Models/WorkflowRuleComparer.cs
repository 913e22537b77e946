using System.Collections.Generic;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Rules are equal when they lead to the same workflow, so Distinct keeps one rule per workflow.
    /// </summary>
    public class WorkflowRuleComparer : IEqualityComparer<WorkflowRule>
    {
        public bool Equals(WorkflowRule x, WorkflowRule y) => x.WorkflowId == y.WorkflowId;

        public int GetHashCode(WorkflowRule obj) => obj.WorkflowId.GetHashCode();
    }
}
