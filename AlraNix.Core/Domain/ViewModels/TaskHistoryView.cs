namespace AlraNix.Domain.ViewModels;

using System;
using System.Xml.Linq;

using Common.Domain;
using Common.Helpers;

/// <summary>
/// The task history view.
/// </summary>
public class TaskHistoryView : IEntity
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the changed.
    /// </summary>
    public DateTime Changed { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the service id.
    /// </summary>
    public int ServiceId { get; set; }

    /// <summary>
    /// Gets the service name.
    /// </summary>
    public string ServiceName => ServiceNameXml.GetCurrentLanguageText();

    /// <summary>
    /// Gets or sets the service name xml.
    /// </summary>
    public XElement ServiceNameXml { get; set; }

    /// <summary>
    /// Gets or sets the priority id.
    /// </summary>
    public int PriorityId { get; set; }

    /// <summary>
    /// Gets the priority name.
    /// </summary>
    public string PriorityName => PriorityNameXml.GetCurrentLanguageText();

    /// <summary>
    /// Gets or sets the priority name xml.
    /// </summary>
    public XElement PriorityNameXml { get; set; }

    /// <summary>
    /// Gets or sets the deadline.
    /// </summary>
    public DateTime? Deadline { get; set; }

    /// <summary>
    /// Gets or sets the files.
    /// </summary>
    public string Files { get; set; }

    /// <summary>
    /// Gets or sets the categories.
    /// </summary>
    public string Categories { get; set; }

    /// <summary>
    /// Gets or sets the editor name.
    /// </summary>
    public string EditorName { get; set; }

    /// <summary>
    /// Gets or sets the editor id.
    /// </summary>
    public int? EditorId { get; set; }

    /// <summary>
    /// Gets the encoded editor id.
    /// </summary>
    public string EditorHashId => !EditorId.HasValue ? string.Empty : FormatHelper.EncodeRsa(EditorId.ToString());
}
