/*
 * A node of a task report tree: child nodes, a named DataTable kept as a key/value pair, an id, an
 * optional parent id and a level.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.TaskGroupReport
{
    public class TaskReportTree
    {
        public IEnumerable<TaskReportTree> Children { get; set; }

        public KeyValuePair<string, System.Data.DataTable> Data { get; set; }

        public int Id { get; set; }

        public int? ParentId { get; set; }

        public int Level { get; set; }
    }
}
