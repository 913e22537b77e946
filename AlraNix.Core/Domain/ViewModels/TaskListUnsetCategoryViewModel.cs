/*
 * Pairs an id and name with the ids of the tasks it applies to.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class TaskListUnsetCategoryViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public IEnumerable<int> TaskIds { get; set; }
    }
}
