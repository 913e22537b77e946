/*
 * Names four recurrence periods numbered 1 to 4, so the default value 0 matches no member.
 */
namespace AlraNix.Domain.Models
{
    public enum PeriodType
    {
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Annually = 4,
    }
}
