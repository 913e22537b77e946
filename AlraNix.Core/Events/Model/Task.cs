/*
 * Carries a task's fields as plain settable properties and is the shape passed to the task event
 * callbacks; it holds no logic or validation.
 */
using System;



namespace AlraNix.Events.Model
{
    public sealed class Task
    {
        public int Id { get; set; }
        public int PriorityId { get; set; }
        public int StatusId { get; set; }
        public int? ParentId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable dates and amounts stay null unless assigned.
        /// </summary>
        public DateTime? Deadline { get; set; }
        public int CreatorId { get; set; }
        public string Creator { get; set; }
        /// <summary>
        /// Id arrays default to null because no property here initializes them, so readers should
        /// check before iterating.
        /// </summary>
        public int[] ExecutorIds { get; set; }
        public int[] CategoryIds { get; set; }
        public decimal? Hours { get; set; }
        public decimal? Price { get; set; }
        public int[] AssetIds { get; set; }
        public DateTime? ReactionDate { get; set; }
        public DateTime? Closed { get; set; }
        public int TypeId { get; set; }
        public int? ExecutorGroupId { get; set; }
        public int[] ObserverIds { get; set; }
        public string Comment { get; set; }
        public bool CommentIsPublic { get; set; }
    }
}
