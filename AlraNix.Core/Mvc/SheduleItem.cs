/*
 * Represents a scheduled task slot whose end time is worked out from a start time plus a duration.
 */
using System;

namespace AlraNix.Mvc
{
    public class SheduleItem
    {
        public DateTime StartTime;
        public DateTime EndTime;
        public int TaskId;
        public string Name;
        public string UserName;
        public string Event;

        public SheduleItem(DateTime startTime, int duration, int taskId, string name, string username, string sheduleevent)
        {
            StartTime = startTime;
            // Duration counts minutes: a 9:30 start with 45 gives 10:15. EndTime is computed once
            // and does not follow later changes to StartTime.
            EndTime = startTime.AddMinutes(duration);
            TaskId = taskId;
            Name = name;
            UserName = username;
            Event = sheduleevent;
        }
    }
}
