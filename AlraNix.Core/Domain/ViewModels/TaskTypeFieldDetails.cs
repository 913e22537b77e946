namespace AlraNix.Domain.ViewModels;

/// <summary>
/// The task type field details.
/// </summary>
public class TaskTypeFieldDetails
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the type id.
    /// </summary>
    public int TypeId { get; set; }

    /// <summary>
    /// Gets or sets the field type id.
    /// </summary>
    public int FieldTypeId { get; set; }

    /// <summary>
    /// Gets or sets the sort order.
    /// </summary>
    public string SortOrder { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is required.
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Gets or sets the default value.
    /// </summary>
    public string DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets the unit.
    /// </summary>
    public string Unit { get; set; }

    /// <summary>
    /// Gets or sets the field type.
    /// </summary>
    public string FieldType { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether not deleted.
    /// </summary>
    public bool NotDeleted { get; set; }

    /// <summary>
    /// Gets or sets the hint.
    /// </summary>
    public string Hint { get; set; }
}
