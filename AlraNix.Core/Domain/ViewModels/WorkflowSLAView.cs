/*
 * SLA data and workflow data together, with one flag for each saying whether to compute it.
 */
using Newtonsoft.Json;

namespace AlraNix.Domain.ViewModels
{
    public sealed class WorkflowSLAView
    {
        public SLAView SLAData { get; set; }

        public bool CalculateWorkflowData { get; set; }

        public bool CalculateSLAData { get; set; }

        public WorkflowDataView WorkflowData { get; set; }
    }
}
