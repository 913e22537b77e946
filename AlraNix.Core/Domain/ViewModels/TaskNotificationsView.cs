/*
 * Maps notification events, and separately statuses, to the notification template types attached
 * to each.
 */
using System.Collections.Generic;

using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;

namespace AlraNix.Domain.ViewModels
{
    public class TaskNotificationsView
    {
        public IDictionary<NotificationEvent, List<NotificationTemplateType>> NotificationTypesOnEvent { get; set; }
        public IDictionary<Status, List<NotificationTemplateType>> NotificationTypesOnStatusChange { get; set; }
    }
}
