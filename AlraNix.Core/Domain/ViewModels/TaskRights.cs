namespace AlraNix.Domain.ViewModels;

using System;
using System.Collections.Generic;

using Enums;

/// <summary>
/// The task observers rights.
/// </summary>
public sealed class ObserversRights : TaskFieldRights
{
    /// <summary>
    /// Gets or sets a value indicating whether can add.
    /// </summary>
    public bool Add { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can add self observer.
    /// </summary>
    public bool AssignSelfObserver { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether remove.
    /// </summary>
    public bool Remove { get; set; }
}

/// <summary>
/// The task executors group rights.
/// </summary>
public sealed class ExecutorGroupRights : TaskFieldRights
{
    /// <summary>
    /// Gets or sets a value indicating whether can add.
    /// </summary>
    public bool Add { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether remove.
    /// </summary>
    public bool Remove { get; set; }
}

/// <summary>
/// The task executors rights.
/// </summary>
public sealed class ExecutorsRights : TaskFieldRights
{
    /// <summary>
    /// Gets or sets a value indicating whether can add.
    /// </summary>
    public bool Add { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can assign self executor.
    /// </summary>
    public bool AssignSelfExecutor { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can reassign executors.
    /// </summary>
    public bool ReassignExecutors { get; set; }

    /// <summary>
    /// Gets or sets the remove rights per executor.
    /// </summary>
    public IDictionary<int, bool> Remove { get; set; }
}

/// <summary>
/// The task coordinators rights.
/// </summary>
public sealed class CoordinatorsRights
{
    /// <summary>
    /// Gets or sets a value indicating whether can add.
    /// </summary>
    public bool Add { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether remove.
    /// </summary>
    public bool Remove { get; set; }
}

/// <summary>
/// The task expenses rights.
/// </summary>
public sealed class ExpensesRights : TaskFieldRights
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExpensesRights"/> class.
    /// </summary>
    public ExpensesRights()
    {
        // Starts empty so lookups by expense id never run against a null dictionary.
        CanEditExpense = new Dictionary<int, bool>();
    }

    /// <summary>
    /// Gets or sets a value indicating whether required.
    /// </summary>
    public new bool Required { get; set; }

    /// <summary>
    /// Gets or sets the rate display type.
    /// </summary>
    public FieldDisplayType Rate { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can edit others expenses.
    /// </summary>
    public bool EditOthersExpenses { get; set; }

    /// <summary>
    /// Gets or sets the edit rights per expense.
    /// </summary>
    public IDictionary<int, bool> CanEditExpense { get; set; }

    /// <summary>
    /// Gets or sets the current expense user data.
    /// </summary>
    public Tuple<int, string> CurrentExpenseUserData { get; set; }
}

/// <summary>
/// The task rights.
/// </summary>
public sealed class TaskRights
{
    /// <summary>
    /// Gets or sets the assets rights.
    /// </summary>
    public TaskFieldRights Assets { get; set; }

    /// <summary>
    /// Gets or sets the categories rights.
    /// </summary>
    public TaskFieldRights Categories { get; set; }

    /// <summary>
    /// Gets or sets the creator rights.
    /// </summary>
    public TaskFieldRights Creator { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can change service.
    /// </summary>
    public bool ChangeService { get; set; }

    /// <summary>
    /// Gets or sets the completion status rights.
    /// </summary>
    public TaskFieldRights CompletionStatus { get; set; }

    /// <summary>
    /// Gets or sets the deadline rights.
    /// </summary>
    public TaskFieldRights Deadline { get; set; }

    /// <summary>
    /// Gets or sets the description rights.
    /// </summary>
    public TaskFieldRights Description { get; set; }

    /// <summary>
    /// Gets or sets the executor group rights.
    /// </summary>
    public ExecutorGroupRights ExecutorGroup { get; set; }

    /// <summary>
    /// Gets or sets the executors rights.
    /// </summary>
    public ExecutorsRights Executors { get; set; }

    /// <summary>
    /// Gets or sets the expenses rights.
    /// </summary>
    public ExpensesRights Expenses { get; set; }

    /// <summary>
    /// Gets or sets the files rights.
    /// </summary>
    public TaskFieldRights Files { get; set; }

    /// <summary>
    /// Gets or sets the name rights.
    /// </summary>
    public TaskFieldRights Name { get; set; }

    /// <summary>
    /// Gets or sets the observers rights.
    /// </summary>
    public ObserversRights Observers { get; set; }

    /// <summary>
    /// Gets or sets the priority rights.
    /// </summary>
    public TaskFieldRights Priority { get; set; }

    /// <summary>
    /// Gets or sets the screen shots rights.
    /// </summary>
    public TaskFieldRights ScreenShots { get; set; }

    /// <summary>
    /// Gets or sets the status rights.
    /// </summary>
    public TaskFieldRights Status { get; set; }

    /// <summary>
    /// Gets or sets the comment rights.
    /// </summary>
    public TaskFieldRights Comment { get; set; }

    /// <summary>
    /// Gets or sets the private comment rights.
    /// </summary>
    public TaskFieldRights PrivateComment { get; set; }

    /// <summary>
    /// Gets or sets the task lifetime rights.
    /// </summary>
    public TaskFieldRights TaskLifetime { get; set; }

    /// <summary>
    /// Gets or sets the system fields rights.
    /// </summary>
    public TaskFieldRights SystemFields { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can view history.
    /// </summary>
    public bool ViewHistory { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether can be executor.
    /// </summary>
    public bool CanBeExecutor { get; set; }

    /// <summary>
    /// Gets or sets the coordinators rights.
    /// </summary>
    public CoordinatorsRights Coordinators { get; set; }

    /// <summary>
    /// Gets or sets the mass incident rights.
    /// </summary>
    public TaskFieldRights MassIncident { get; set; }

    /// <summary>
    /// Gets or sets the task type fields rights.
    /// </summary>
    public IDictionary<int, TaskFieldRights> TaskTypeFields { get; set; }

    /// <summary>
    /// Gets or sets the issuer rights.
    /// </summary>
    public TaskFieldRights Issuer { get; set; }
}
