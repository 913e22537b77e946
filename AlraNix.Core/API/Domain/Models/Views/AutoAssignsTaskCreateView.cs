/*
 * Auto-assignment rule for task creation, shaped like the status-change rule but without the flags
 * that clear executors and observers.
 */
namespace AlraNix.API.Domain.Models.Views
{
    public class AutoAssignsTaskCreateView
    {
        public int Id { get; set; }
        public string? Name { get; set; }

        public string? ExecutorIds { get; set; }
        public string? Executors { get; set; }

        public int? ExecutorGroupId { get; set; }
        public string? ExecutorGroup { get; set; }

        public string? ObserverIds { get; set; }
        public string? Observers { get; set; }
    }
}
