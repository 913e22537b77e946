/*
 * Per-task set of switches for which task events trigger notifications, plus the list of statuses
 * that do. All flags start false.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// Правило для отправки уведомлений по задаче
    /// </summary>
    public class TaskNotificationRule
    {
        public bool AssignToTask;
        public bool CoordinatorsChanged;
        public bool DeadlineReached;
        public bool ExecutorGroupChanged;
        public bool ExecutorsChanged;
        public bool NewComments;
        public bool ParticipantsChanged;
        public bool ReactionReached;
        public bool StatusChanged;
        public bool TaskChanged;
        public bool TaskCoordinated;
        public bool TaskEvaluated;

        /// <summary>
        /// по каким статусам отправлять уведомления
        /// </summary>
        public List<int> NotificationStatuses;

        public TaskNotificationRule()
        {
            // Created empty so callers can add or test statuses without a null check.
            NotificationStatuses = new List<int>();
        }
    }
}
