/*
 * StatusFilter holds nullable flags that match TaskStatusView's seven bool fields one to one, plus
 * a Changed date with LessThan and MoreThan bounds.
 */
using System;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class StatusFilter
    {
        public DateTime? ChangedLessThan { get; set; }
        public DateTime? ChangedMoreThan { get; set; }
        public DateTime? Changed { get; set; }
        public bool? IsFixed { get; set; }
        public bool? IsFinal { get; set; }
        public bool? IsCommentRequired { get; set; }
        public bool? IsInitial { get; set; }
        public bool? IsConcurrence { get; set; }
        public bool? IsExternal { get; set; }
        public bool? IsDeadlineAccountingPaused { get; set; }
    }
    /// <summary>
    /// Full task status: name, description, two image URLs, seven bool flags and an optional last
    /// change time. Here the flags are non-nullable and default to false.
    /// </summary>
    public class TaskStatusView
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Image16Url { get; set; }
        public string? Image24Url { get; set; }
        public bool IsCommentRequired { get; set; }
        public bool IsFinal { get; set; }
        public bool IsFixed { get; set; }
        public bool IsInitial { get; set; }
        public bool IsConcurrence { get; set; }
        public bool IsExternal { get; set; }
        public bool IsDeadlineAccountingPaused { get; set; }
        public DateTime? Changed { get; set; }
    }
}
