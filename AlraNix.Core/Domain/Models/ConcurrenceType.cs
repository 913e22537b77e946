/*
 * Five concurrence modes coded 0 to 4, with AtLeastOne as 0.
 */
namespace AlraNix.Domain.Models
{
    public enum ConcurrenceType
    {
        AtLeastOne = 0,
        All = 1,
        OneFromGroup = 2,
        SequentialWithReturn = 3,
        Serial = 4
    }
}
