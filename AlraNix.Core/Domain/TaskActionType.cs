/*
 * Three task actions: save 0, coordinate 1, change status 2.
 */
namespace AlraNix.Domain
{
    public enum TaskActionType
    {
        Save = 0,
        Coordinate = 1,
        ChangeStatus = 2,
    }
}
