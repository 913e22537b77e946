/*
 * Period selects its own table layout and gets no generated name.
 */
namespace AlraNix.Mvc.Enums
{
    public enum ReportPeriodType
    {
        Period = 0,
        Days = 1,
        Weeks = 2,
        Months = 3,
        Quarters = 4,
        Years = 5,
    }
}
