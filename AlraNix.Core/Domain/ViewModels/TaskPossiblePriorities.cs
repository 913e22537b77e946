/*
 * Lists the priorities available for a task under a service level, plus whether the task is in its
 * initial status.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class TaskPossiblePriorities
    {
        /// <summary>
        /// An empty array keeps Priorities enumerable before it is filled.
        /// </summary>
        public TaskPossiblePriorities()
        {
            Priorities = new PriorityView[0];
        }

        public int ServiceLevelId { get; set; }
        public int TaskId { get; set; }
        public IEnumerable<PriorityView> Priorities { get; set; }
        public bool TaskInInitialStatus { get; set; }
    }
}
