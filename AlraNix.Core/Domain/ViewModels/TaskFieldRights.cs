namespace AlraNix.Domain.ViewModels;

using Enums;

/// <summary>
/// The task field rights.
/// </summary>
public class TaskFieldRights
{
    /// <summary>
    /// Gets or sets the display type.
    /// </summary>
    public FieldDisplayType DisplayType { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether required.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether has custom name.
    /// </summary>
    public bool HasCustomName { get; set; }

    /// <summary>
    /// Gets or sets the custom name.
    /// </summary>
    public string CustomName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether has default value.
    /// </summary>
    public bool HasDefaultValue { get; set; }

    /// <summary>
    /// Gets or sets the default value.
    /// </summary>
    public string DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether has hint.
    /// </summary>
    public bool HasHint { get; set; }

    /// <summary>
    /// Text of the hint shown for the field; the flag HasHint says whether it applies, so this
    /// value can be set yet unused.
    /// </summary>
    public string Hint { get; set; }
}
