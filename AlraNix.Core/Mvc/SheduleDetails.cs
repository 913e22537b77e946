/*
 * Pairs a task id with a name and event text, held in public fields that the constructor fills and
 * callers can still change.
 */
namespace AlraNix.Mvc
{
    public class SheduleDetails
    {
        public int TaskId;
        public string Name;
        public string Event;

        public SheduleDetails(int taskid, string name, string sheduleevent)
        {
            TaskId = taskid;
            Name = name;
            Event = sheduleevent;
        }
    }
}
