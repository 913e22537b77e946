namespace AlraNix.Domain.ViewModels;

using System.Collections.Generic;

using Common.Domain;
using Common.Helpers;

/// <summary>
/// The task tree view.
/// </summary>
public class TaskTreeView : IEntity
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the status image 16.
    /// </summary>
    public string StatusImage16 { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets the status name.
    /// </summary>
    public string StatusName => StatusNameXml.GetCurrentLanguageText();

    /// <summary>
    /// Gets or sets the status name xml.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public System.Xml.Linq.XElement StatusNameXml { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether read only.
    /// </summary>
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Gets or sets the level.
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Gets or sets the path.
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is selected.
    /// </summary>
    public bool? IsSelected { get; set; }

    /// <summary>
    /// Gets or sets the parent id.
    /// </summary>
    public int? ParentId { get; set; }

    /// <summary>
    /// Gets or sets the children.
    /// </summary>
    public List<TaskTreeView> Childs { get; set; }
}
