/*
 * Holds a row range bounded by FromRow and ToRow.
 */
namespace AlraNix.Domain.TaskGroupReport
{
    public class GroupRow
    {
        public int FromRow { get; set; }
        public int ToRow { get; set; }
    }
}
