/*
 * Builds once, at type initialization, a NotificationEvent mask that ORs every declared value
 * together, and hands that cached mask to callers.
 */
using AlraNix.Domain.Notifications;
using System;
using System.Linq;

namespace AlraNix.Domain.Helpers
{
    public static class EnumHelpers
    {
        private static readonly NotificationEvent AggregateNotificationEvent = Enum.GetValues(typeof(NotificationEvent)).Cast<NotificationEvent>().Aggregate(default(NotificationEvent), (current, notificationEvent) => current | notificationEvent);

        public static NotificationEvent GetAggregateNotificationEvent()
        {
            return AggregateNotificationEvent;
        }
    }
}
