/*
 * Editable task record sent by clients. Relations that can hold several members, such as assets,
 * categories, coordinators, executors and observers, are strings of ids. Single links such as
 * parent, executor group, evaluation and type are nullable ints.
 */
using System;

namespace AlraNix.API.Domain.Models.Edits
{
    public class TaskEdit
    {
        public string AssetIds { get; set; }

        public string CategoryIds { get; set; }

        public DateTime? Changed { get; set; }

        public DateTime? Closed { get; set; }

        public int? CompletionStatus { get; set; }

        public string CoordinatorIds { get; set; }

        /// <summary>
        /// Created, CreatorId, PriorityId, ServiceId and StatusId are not nullable. A request that
        /// leaves them out yields DateTime.MinValue or 0 instead of null.
        /// </summary>
        public DateTime Created { get; set; }

        public int CreatorId { get; set; }

        public Object Data { get; set; }

        public DateTime? Deadline { get; set; }

        public string Description { get; set; }

        public bool? Escalated { get; set; }

        public int? EvaluationId { get; set; }

        public int? ExecutorGroupId { get; set; }

        public string ExecutorIds { get; set; }

        public decimal? Hours { get; set; }

        public int Id { get; set; }

        /// <summary>
        /// Comment and CommentIsPublic travel together; CommentIsPublic is false unless it is sent.
        /// </summary>
        public string Comment { get; set; }

        public bool CommentIsPublic { get; set; }

        public DateTime? LastStatusChangedDate { get; set; }

        public bool IsMassIncident { get; set; }

        public string Name { get; set; }

        public string ObserverIds { get; set; }

        public int? ParentId { get; set; }

        public decimal? Price { get; set; }

        public int PriorityId { get; set; }

        public DateTime? ReactionDate { get; set; }

        public bool? ReactionOverdue { get; set; }

        public bool? ResolutionOverdue { get; set; }

        public int ServiceId { get; set; }

        public int StatusId { get; set; }

        public int? TaskRepeatRuleId { get; set; }

        public int? TypeId { get; set; }
    }
}
