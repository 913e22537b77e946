namespace AlraNix.Domain.ViewModels;

using System.Collections.Generic;

using Domain.Models;

using Mvc.Infrastructure;

/// <summary>
/// Service picker row: the chosen service, the available services and whether this row is the last.
/// </summary>
public class TaskServiceListViewModel
{
    public TaskServiceListViewModel()
    {
        // Services starts as an empty array so views can enumerate it without a null check.
        Services = new ActionSelectListItem[0];
    }

    /// <summary>
    /// Gets or sets a value indicating is last element.
    /// </summary>
    public bool IsLastElement { get; set; }

    /// <summary>
    /// Gets or sets the service.
    /// </summary>
    public Service Service { get; set; }

    /// <summary>
    /// Gets or sets all services.
    /// </summary>
    public IEnumerable<ActionSelectListItem> Services { get; set; }
}
