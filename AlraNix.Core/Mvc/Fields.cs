/*
 * Custom field ids that the meetings controller reads and writes.
 */
namespace AlraNix.Mvc
{
    public enum Fields
    {
        TimeServer = 1,
        Duration = 2,
        Meeting = 3,
        Requester = 4,
        Event = 5,
        Equipment = 6,
    }
}
