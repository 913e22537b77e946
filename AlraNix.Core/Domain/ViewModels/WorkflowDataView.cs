/*
 * A workflow's id, name and status list, plus the selected status id.
 */
namespace AlraNix.Domain.ViewModels
{
    public sealed class WorkflowDataView
    {
        public StatusView[] Statuses { get; set; }

        public int WorkflowId { get; set; }

        public string WorkflowName { get; set; }
        public int SelectedStatusId { get; set; }
    }
}
