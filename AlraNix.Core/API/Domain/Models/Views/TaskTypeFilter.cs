/*
 * Filter for task types by change date, with LessThan and MoreThan bounds, and by whether the type
 * has fields.
 */
using System;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskTypeFilter
    {
        public DateTime? Changed { get; set; }

        public DateTime? ChangedLessThan { get; set; }

        public DateTime? ChangedMoreThan { get; set; }

        public bool? HasFields { get; set; }
    }
}
