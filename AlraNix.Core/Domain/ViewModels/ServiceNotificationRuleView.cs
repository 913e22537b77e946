/*
 * Bundles a service id, a notification rule, a workflow with its statuses, a list of status ids
 * and a user id.
 */
using System.Collections.Generic;

using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class ServiceNotificationRuleView
    {
        /// <summary>
        /// Starts with a blank rule and an empty status array, so both can be read at once.
        /// Workflow and Statusid stay null until assigned.
        /// </summary>
        public ServiceNotificationRuleView()
        {
            NotificationRule = new NotificationRule();
            WorkflowStatuses = new Status[0];
        }

        public int ServiceId { get; set; }

        public NotificationRule NotificationRule { get; set; }

        public IEnumerable<Status> WorkflowStatuses { get; set; }

        public Workflow Workflow { get; set; }
        
        public List<int> Statusid { get; set; }

        public int UserId { get; set; }
    }
}
