/*
 * Two link kinds: one to a schedule (1) and one to a confirmation (2).
 */
namespace AlraNix.Domain.Notifications
{
    public enum LinkType
    {
        Schedule = 1,
        Confirm = 2,
    }
}
