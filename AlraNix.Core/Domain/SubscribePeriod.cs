/*
 * Subscription periods coded 1 to 4: hour, day, week, month.
 */
namespace AlraNix.Domain
{
    public enum SubscribePeriod
    {
        Hour = 1,
        Day = 2,
        Week = 3,
        Month = 4
    }
}
