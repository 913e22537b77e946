/*
 * Describes one reminder for a user on a task, with its plan date kept both as a DateTime and as a
 * string, plus subject, message, remind time text and a nullable IsSent flag.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
    public class RemindOnTask
    {
        public int Id { get; set; }
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public DateTime PlanDate { get; set; }
        public string StrPlanDate { get; set; }
        public string Message { get; set; }
        public string Subject { get; set; }
        public bool? IsSent { get; set; }
        public string StrRemindTime { get; set; }
    }
}
