/*
 * Defines ten named integer values, zero through nine, for selecting a report grouping.
 */
namespace AlraNix.Mvc.Enums
{
    public enum ReportGroupProperty
    {
        Services = 0,
        Categories = 1,
        TaskType = 2,
        Executors = 3,
        ExecutorsGroup = 4,
        IssuersUser = 5,
        IssuersDepartments = 6,
        Asset = 7,
        AssetType = 8,
        ServiceOwner = 9,
    }
}
