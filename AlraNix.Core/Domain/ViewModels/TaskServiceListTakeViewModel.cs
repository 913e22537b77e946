namespace AlraNix.Domain.ViewModels;

using System.Collections.Generic;

using Mvc.Infrastructure;

/// <summary>
/// Lists the services to pick from, with the id of the element to remove and whether it is the last
/// one.
/// </summary>
public class TaskServiceListTakeViewModel
{
    /// <summary>
    /// Gets or sets a value indicating whether is last element.
    /// </summary>
    public bool isLastElement { get; set; }

    /// <summary>
    /// Gets or sets the remove element id.
    /// </summary>
    public int removeElementId { get; set; }

    /// <summary>
    /// Gets or sets all services.
    /// </summary>
    public IEnumerable<ActionSelectListItem> Services { get; set; }
}
