namespace AlraNix.Domain.ViewModels;

using System;

using Common.Domain;

/// <summary>
/// The task file view.
/// </summary>
public class TaskFileView : IEntity
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is deleted.
    /// </summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the user name.
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Gets or sets the created.
    /// </summary>
    public DateTime Created { get; set; }

    /// <summary>
    /// Gets or sets the field id.
    /// </summary>
    public int? FieldId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether not saved.
    /// </summary>
    public bool NotSaved { get; set; }

    /// <summary>
    /// Gets or sets the attach value.
    /// </summary>
    public string AttachValue { get; set; }
}
