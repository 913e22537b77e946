namespace AlraNix.Domain.ViewModels;

using System;
using System.Collections.Generic;

using Domain.Models;

/// <summary>
/// The task submit model.
/// </summary>
public class TaskSubmitModel : ITaskSubmitModel, ITask
{
    /// <summary>
    /// The _current comment.
    /// </summary>
    private string _currentComment;

    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the current comment.
    /// </summary>
    public string CurrentComment
    {
        // Reads the backing field; Comment is kept separately and can diverge if set directly.
        get => _currentComment;
        set
        {
            _currentComment = value;
            // Setting the current comment also overwrites Comment, so assign Comment afterwards if
            // a different value is needed.
            Comment = _currentComment;
        }
    }

    /// <summary>
    /// Gets a value indicating has comment.
    /// </summary>
    public bool HasComment => !string.IsNullOrWhiteSpace(_currentComment);

    /// <summary>
    /// Gets or sets the deleted files.
    /// </summary>
    public string DeletedFiles { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether service or task type changed.
    /// </summary>
    public bool ServiceOrTaskTypeChanged { get; set; }

    /// <summary>
    /// Gets or sets the changed.
    /// </summary>
    public DateTime? Changed { get; set; }

    /// <summary>
    /// Gets or sets the closed.
    /// </summary>
    public DateTime? Closed { get; set; }

    /// <summary>
    /// Gets or sets the comment.
    /// </summary>
    public string Comment { get; set; }

    /// <summary>
    /// Gets or sets the escalated.
    /// </summary>
    public bool? Escalated { get; set; }

    /// <summary>
    /// Gets or sets the executor ids.
    /// </summary>
    public int[] ExecutorIds { get; set; }

    /// <summary>
    /// Gets or sets the participant ids.
    /// </summary>
    public int[] ParticipantIds { get; set; }

    /// <summary>
    /// Gets or sets the coordinator ids.
    /// </summary>
    public int[] CoordinatorIds { get; set; }

    /// <summary>
    /// Gets or sets the category ids.
    /// </summary>
    public int[] CategoryIds { get; set; }

    /// <summary>
    /// Gets or sets the asset ids.
    /// </summary>
    public int[] AssetIds { get; set; }

    /// <summary>
    /// Gets or sets the expenses.
    /// </summary>
    public ExpensesView[] Expenses { get; set; }

    /// <summary>
    /// Gets or sets the added expenses.
    /// </summary>
    public ExpensesView AddExpenses { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the creator id.
    /// </summary>
    public int CreatorId { get; set; }

    /// <summary>
    /// Gets or sets the priority id.
    /// </summary>
    public int PriorityId { get; set; }

    /// <summary>
    /// Gets or sets the status id.
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the service id.
    /// </summary>
    public int ServiceId { get; set; }

    /// <summary>
    /// Gets or sets the parent id.
    /// </summary>
    public int? ParentId { get; set; }

    /// <summary>
    /// Gets or sets the child id.
    /// </summary>
    public int? ChildId { get; set; }

    /// <summary>
    /// Gets or sets the old type id.
    /// </summary>
    public int? OldTypeId { get; set; }

    /// <summary>
    /// Gets or sets the old service id.
    /// </summary>
    public int? OldServiceId { get; set; }

    /// <summary>
    /// Gets or sets the deadline.
    /// </summary>
    public DateTime? Deadline { get; set; }

    /// <summary>
    /// Gets or sets the resolution time left.
    /// </summary>
    public double? ResolutionTimeLeft { get; set; }

    /// <summary>
    /// Gets or sets the completion status.
    /// </summary>
    public int? CompletionStatus { get; set; }

    /// <summary>
    /// Gets or sets the reaction date.
    /// </summary>
    public DateTime? ReactionDate { get; set; }

    /// <summary>
    /// Gets or sets the type id.
    /// </summary>
    public int TypeId { get; set; }

    /// <summary>
    /// Gets or sets the evaluation id.
    /// </summary>
    public int? EvaluationId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether mass incidents.
    /// </summary>
    public bool MassIncidents { get; set; }

    /// <summary>
    /// Gets or sets the actual reaction date.
    /// </summary>
    public DateTime? ReactionDateFact { get; set; }

    /// <summary>
    /// Gets or sets the actual resolution date.
    /// </summary>
    public DateTime? ResolutionDateFact { get; set; }

    /// <summary>
    /// Gets or sets the executor group id.
    /// </summary>
    public int? ExecutorGroupId { get; set; }

    /// <summary>
    /// Gets or sets the creator IP.
    /// </summary>
    public string CreatorIP { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether private comment.
    /// </summary>
    public bool PrivateComment { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether comment to all child.
    /// </summary>
    public bool CommentToAllChild { get; set; }

    /// <summary>
    /// Gets or sets the task type field values.
    /// </summary>
    public IDictionary<int, string> TaskTypeFieldValues { get; set; }

    /// <summary>
    /// Gets or sets the file tokens.
    /// </summary>
    public IEnumerable<int> FileTokens { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is coordinated.
    /// </summary>
    public bool IsCoordinated { get; set; }

    /// <summary>
    /// Gets or sets the status coordinators.
    /// </summary>
    public StatusCoordinator[] StatusCoordinators { get; set; }

    /// <summary>
    /// Gets or sets the external contractors.
    /// </summary>
    public ExternalContractors ExternalContractors { get; set; }

    /// <summary>
    /// Gets or sets the task repeat rule id.
    /// </summary>
    public int? TaskRepeatRuleId { get; set; }

    /// <summary>
    /// Gets or sets the auto deadline.
    /// </summary>
    public DateTime? AutoDeadline { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether show siblings task.
    /// </summary>
    public bool ShowSiblingsTask { get; set; }

    /// <summary>
    /// Gets or sets the edited comment.
    /// </summary>
    public string EditedComment { get; set; }

    /// <summary>
    /// Gets or sets the comment edited in time.
    /// </summary>
    public int CommentEditedInTime { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether change status is forced.
    /// </summary>
    public bool IsChangeStatusForced { get; set; }

    /// <summary>
    /// Gets or sets the complex order templates.
    /// </summary>
    public List<TaskComplexOrderSubmitModel> ComplexOrderTemplates { get; set; }

    /// <summary>
    /// Gets or sets the changed blocks.
    /// </summary>
    public string BlocksChanged { get; set; }

    /// <summary>
    /// Gets or sets the task token.
    /// </summary>
    public string TaskToken { get; set; }
}
