/*
 * Maps task type field ids to a workflow transition between two optional statuses.
 */
namespace AlraNix.Domain.ViewModels;

public class TaskTypeFieldRequiredForStatusMatrix
{
    public int WorkflowId { get; set; }
    public int[] TaskTypeFieldId { get; set; }
    public int? FromStatusId { get; set; }
    public int? ToStatusId { get; set; }
}
