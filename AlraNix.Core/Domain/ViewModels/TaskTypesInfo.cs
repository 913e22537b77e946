/*
 * Extends the AJAX result type with a list of TaskType entities.
 */
using System.Collections.Generic;
using AlraNix.Common.ActionResult;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels;

public class TaskTypesInfo : AJAXResult
{
    public List<TaskType> ServiceTaskType { get; set; }
}
