/*
 * Pairs a task id with its description text in public fields filled by the constructor.
 */
namespace AlraNix.Mvc
{
    public class SheduleTaskDescription
    {
        public int TaskId;
        public string Description;

        public SheduleTaskDescription(int taskid, string description)
        {
            TaskId = taskid;
            Description = description;
        }
    }
}
