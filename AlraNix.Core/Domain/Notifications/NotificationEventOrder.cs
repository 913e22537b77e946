/*
 * A plain sequence from 1 to 12 over most notification event names, unlike the bit values in
 * NotificationEvent; ManualNotification and CurrentCoordinatorsNotification have no entry here.
 */
namespace AlraNix.Domain.Notifications
{
    public enum NotificationEventOrder
    {
        AssignToTask = 1,
        TaskChanged = 2,
        NewComments = 3,
        ExecutorsChanged = 4,
        ParticipantsChanged = 5,
        CoordinatorsChanged = 6,
        ExecutorGroupChanged = 7,
        DeadlineReached = 8,
        ReactionReached = 9,
        TaskCoordinated = 10,
        TaskEvaluated = 11,
        StatusChanged = 12,
    }
}
