/*
 * Pairs a workflow id and a set of main-field ids with an optional from-status and to-status id.
 */
namespace AlraNix.Domain.ViewModels
{
    public class MainFieldRequiredForStatusMatrix
    {
        public int WorkflowId { get; set; }
        public int[] MainFields { get; set; }
        public int? FromStatusId { get; set; }
        public int? ToStatusId { get; set; }
    }
}
