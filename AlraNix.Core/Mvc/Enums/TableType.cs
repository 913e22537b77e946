/*
 * Table layouts; GetTableType returns only KPIInRows, Period or GroupsInRows.
 */
namespace AlraNix.Mvc.Enums
{
    public enum TableType
    {
        KPIInRows = 0,
        Period = 1,
        GroupsInRows = 2,
        Common = 3, TwoColumns = 4, TwoColumnsNew = 5,
    }
}
