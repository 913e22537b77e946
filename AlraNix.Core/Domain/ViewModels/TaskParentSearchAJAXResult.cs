namespace AlraNix.Domain.ViewModels;

using System.Collections.Generic;

using Common.ActionResult;

/// <summary>
/// The task parent search result.
/// </summary>
public class TaskParentSearchAJAXResult : AJAXResult
{
    /// <summary>
    /// Gets or sets the task result.
    /// </summary>
    public Dictionary<int, string> TaskResult { get; set; }

    /// <summary>
    /// Gets or sets a value indicating is not fount number.
    /// </summary>
    public bool IsNotFountNumber { get; set; }

    /// <summary>
    /// Gets or sets a value indicating is after quick.
    /// </summary>
    public bool IsAfterQuick { get; set; }
}
