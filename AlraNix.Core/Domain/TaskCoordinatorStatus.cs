/*
 * Five task coordination states coded 0 to 4, with CoordinatedTask as 0.
 */
namespace AlraNix.Domain
{
    public enum TaskCoordinatorStatus
    {
        CoordinatedTask = 0,
        NotCoordinatedWithComment = 1,
        NotCoordinatedWithOutComment = 2,
        WaitCoordinateWithComment = 3,
        WaitCoordinate = 4
    }
}
