namespace AlraNix.Domain.ViewModels;

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

using Common.Helpers;

using Domain.Helpers;
using Domain.Models;

using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using static Common.Helpers.LINQHelper;

/// <summary>
/// The task type combobox view model.
/// </summary>
public class TaskTypeComboboxViewModel
{
    /// <summary>
    /// The cached full name.
    /// </summary>
    private string _fullName;

    /// <summary>
    /// Gets or sets the path.
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Gets or sets the task type field id.
    /// </summary>
    public int TaskTypeFieldId { get; set; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    public string Name => NameXml.GetCurrentLanguageText();

    /// <summary>
    /// Gets or sets the name xml.
    /// </summary>
    [JsonIgnore]
    public XElement NameXml
    {
        // The name XML is stored as a string in the mapped column and parsed on each read, so
        // changes to the returned element are not saved unless it is assigned back.
        get => NameXmlMapped.ToXml();
        // Assigning null clears the mapped column.
        set => NameXmlMapped = value?.ToString();
    }

    /// <summary>
    /// Gets or sets the mapped name xml.
    /// </summary>
    [Column("NameXml", TypeName = "xml")]
    [JsonIgnore]
    public string NameXmlMapped { get; set; }

    /// <summary>
    /// Gets or sets the sort order.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the parent id.
    /// </summary>
    public int? ParentId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is archive.
    /// </summary>
    public bool IsArchive { get; set; }

    /// <summary>
    /// Gets the full name including parent names.
    /// </summary>
    /// <param name="taskTypeComboBoxes">
    /// The task type comboboxes.
    /// </param>
    /// <returns>
    /// The <see cref="string"/>.
    /// </returns>
    public string FullName(IEnumerable<TaskTypeComboboxViewModel> taskTypeComboBoxes)
    {
        // The full name is cached on first call, so later changes to the name or parents, or a
        // different list passed in, are not reflected.
        if (_fullName == null)
        {
            // Walks up through parents recursively; a missing parent ends the chain, e.g.
            // "Hardware / Printers / Laser" for three levels. A cycle in ParentId would recurse
            // without end.
            var parentFullName = ParentId.HasValue
                ? taskTypeComboBoxes.FirstOrDefault(s => s.Id == ParentId)?.FullName(taskTypeComboBoxes)
                : null;
            // An empty or whitespace parent name is skipped, so no leading " / " appears.
            _fullName = !string.IsNullOrWhiteSpace(parentFullName) ? parentFullName + " / " + Name : Name;
        }

        return _fullName;
    }
}
