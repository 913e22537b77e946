/*
 * One flattened record of a task's state: task details, then its priority, service and status,
 * each spread over prefixed fields instead of nested objects. Participants, executors, categories,
 * files and comments are all single strings rather than lists.
 */
using System;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskLifetimeView
    {
        public string? Categories { get; set; }
        public string? Comments { get; set; }
        public string? Creator { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? Deadline { get; set; }
        public string? Description { get; set; }
        public string? Editor { get; set; }
        public int? EditorId { get; set; }
        public string? Executors { get; set; }
        public string? ExecutorsGroup { get; set; }
        public string? Files { get; set; }
        public bool IsPublic { get; set; }
        public string? Name { get; set; }
        public string? Participants { get; set; }
        public string? PriorityDescription { get; set; }
        /// <summary>
        /// PriorityId and ServiceId are plain ints and default to 0 when unset, while StatusId,
        /// EditorId and ServiceParentId can be null.
        /// </summary>
        public int PriorityId { get; set; }
        public string? PriorityImage16Url { get; set; }
        public string? PriorityName { get; set; }
        public string? ServiceCode { get; set; }
        public string? ServiceDescription { get; set; }
        public int ServiceId { get; set; }
        public bool ServiceIsArchive { get; set; }
        public bool ServiceIsPublic { get; set; }
        public string? ServiceName { get; set; }
        public int? ServiceParentId { get; set; }
        public string? ServicePath { get; set; }
        public string? StatusDescription { get; set; }
        /// <summary>
        /// The status fields repeat TaskStatusView's description, image URLs and two of its flags
        /// in flat form.
        /// </summary>
        public int? StatusId { get; set; }
        public string? StatusImage16Url { get; set; }
        public string? StatusImage24Url { get; set; }
        public bool StatusIsCommentRequired { get; set; }
        public bool StatusIsFinal { get; set; }
        public string? StatusName { get; set; }
    }
}
