/*
 * Wraps the TaskType produced by an update in a sealed result object.
 */
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public sealed class UpdateTaskTypeResult
    {
        public TaskType TaskType { get; set; }
    }
}
