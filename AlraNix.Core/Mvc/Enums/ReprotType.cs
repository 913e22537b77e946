/*
 * Only IndecatorsInTheRows fixes the table type; any other value defers to the period.
 */
namespace AlraNix.Mvc.Enums
{
    public enum ReprotType
    {
        IndecatorsInTheRows = 1,
        GroupInTheRows = 2,
    }
}
