/*
 * Paged executor group list: untyped group items plus a Paginator.
 */
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class ExecutorGroupListView
    {
        public List<object> ExecutorGroups { get; set; }
        public Paginator Paginator { get; set; }
    }
}
