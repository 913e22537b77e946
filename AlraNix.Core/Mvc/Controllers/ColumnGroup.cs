/*
 * Pairs a name with a column count, both set only in the constructor.
 */
namespace AlraNix.Mvc.Controllers;

public class ColumnGroup
{
    public string Name { get; private set; }
    public int ColumnCount { get; private set; }

    /// <summary>
    /// Stores both values as given, so a null name or negative count is kept.
    /// </summary>
    public ColumnGroup(string name, int cols)
    {
        Name = name;
        ColumnCount = cols;
    }
}
