/*
 * One page of task types as untyped objects, plus the Paginator that describes the page.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskTypeListView
    {
        public List<object> TaskTypes { get; set; }

        public Paginator Paginator { get; set; }
    }
}
