/*
 * Four push notification states coded 1 to 4, from New to Blocked.
 */
namespace AlraNix.Domain
{
    /// <summary>
    /// Статус PushNotification
    /// </summary>
    public enum PushNotificationStatus
    {
        New = 1,
        InProcessing = 2,
        IsComplete = 3,
        Blocked = 4
    }
}
