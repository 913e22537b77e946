/*
 * One page of tasks together with the lookup lists used to display them, all untyped, plus a
 * Paginator struct that describes the page.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskListView
    {
        public List<object> Tasks { get; set; }

        public List<object> Priorities { get; set; }

        public List<object> Services { get; set; }

        public List<object> Statuses { get; set; }

        public List<object> Users { get; set; }

        public Paginator Paginator { get; set; }
    }
}
