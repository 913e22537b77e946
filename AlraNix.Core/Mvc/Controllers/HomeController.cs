/*
 * Declares two plain data holders: one pairs a task with a separate id, name and sort order; the
 * other carries a titled, leveled DataTable.
 */
using System.Data;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Mvc.Controllers
{
    public class OneToManyGroup
    {
        public Task Task { get; set; }
        public int TaskId { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
    }

    public class GroupDetails
    {
        public string Title { get; set; }
        public int Level { get; set; }
        public DataTable Table { get; set; }
    }
}
