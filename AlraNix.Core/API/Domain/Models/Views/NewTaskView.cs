/*
 * Read model for a task that is being created. Each related item appears both as an id and as
 * display text, for example ServiceId with ServiceName, ServiceCode and ServiceDescription, or
 * ExecutorIds with Executors. Multi-valued relations and Data are plain strings rather than arrays
 * or objects.
 */
using System;

namespace AlraNix.API.Domain.Models.Views
{
    public class NewTaskView
    {
        public string FieryFields { get; set; }

        public string Categories { get; set; }

        public string CategoryIds { get; set; }

        public string Data { get; set; }

        public DateTime? Deadline { get; set; }

        public string Description { get; set; }

        public string ExecutorGroup { get; set; }

        public int? ExecutorGroupId { get; set; }

        public string ExecutorIds { get; set; }

        public string Executors { get; set; }

        public string Name { get; set; }

        public string ObserverIds { get; set; }

        public string Observers { get; set; }

        public int? ParentId { get; set; }

        public string PriorityDescription { get; set; }

        public int PriorityId { get; set; }

        public string PriorityName { get; set; }

        /// <summary>
        /// Deadline and ReactionDate are nullable, so they stay null until a value is set.
        /// </summary>
        public DateTime? ReactionDate { get; set; }

        public string ServiceCode { get; set; }

        public string ServiceDescription { get; set; }

        public int ServiceId { get; set; }

        public string ServiceName { get; set; }

        public string ServiceStage { get; set; }

        public int? ServiceStageId { get; set; }

        public string StatusDescription { get; set; }

        public int StatusId { get; set; }

        public string StatusName { get; set; }

        public string Type { get; set; }

        public int? TypeId { get; set; }

        /// <summary>
        /// WorkflowId, PriorityId, ServiceId, StatusId and CreatorId are not nullable, so an
        /// unfilled instance reports 0 for each of them.
        /// </summary>
        public int WorkflowId { get; set; }

        public bool IsClient { get; set; }

        public string Creator { get; set; }

        public int CreatorId { get; set; }
    }
}
