/*
 * Paged task lifetime list: untyped lifetime items, separate untyped lists of priorities, services
 * and statuses, and a Paginator.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskLifetimeListView
    {
        public List<object> TaskLifetimes { get; set; }
        public List<object> Priorities { get; set; }
        public List<object> Services { get; set; }
        public List<object> Statuses { get; set; }
        public Paginator Paginator { get; set; }
    }
}
