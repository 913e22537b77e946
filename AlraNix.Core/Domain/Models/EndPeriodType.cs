/*
 * Three period endings coded 1 to 3: never, by date, by repeat count.
 */
namespace AlraNix.Domain.Models
{
    public enum EndPeriodType
    {
        Never = 1,
        ByDate = 2,
        ByMaxRepeatsCount = 3
    }
}
