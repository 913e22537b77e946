/*
 * Extends ITask with what a task edit posts besides the task fields. This covers id arrays for
 * executors, participants, coordinators, categories and assets, and expenses. It also carries the
 * current or edited comment with its privacy and child-propagation flags, type field values keyed
 * by int, file tokens and deleted files, and old service and type ids. Coordination data comes
 * with it too. HasComment has only a getter, so it is read-only through this interface.
 */
using System;
using System.Collections.Generic;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels;

public interface ITaskSubmitModel : ITask
{
    int[] ExecutorIds { get; set; }
    int[] ParticipantIds { get; set; }
    int[] CoordinatorIds { get; set; }
    int[] CategoryIds { get; set; }
    int[] AssetIds { get; set; }
    ExpensesView[] Expenses { get; set; }
    ExpensesView AddExpenses { get; set; }
    bool PrivateComment { get; set; }
    bool CommentToAllChild { get; set; }
    IDictionary<int, string> TaskTypeFieldValues { get; set; }
    string CurrentComment { get; set; }
    bool HasComment { get; }
    string DeletedFiles { get; set; }
    bool ServiceOrTaskTypeChanged { get; set; }
    DateTime? Changed { get; set; }
    IEnumerable<int> FileTokens { get; set; }
    bool IsCoordinated { get; set; }
    StatusCoordinator[] StatusCoordinators { get; set; }
    ExternalContractors ExternalContractors { get; set; }
    int? ChildId { get; set; }
    int? OldTypeId { get; set; }
    int? OldServiceId { get; set; }
    DateTime? AutoDeadline { get; set; }
    bool ShowSiblingsTask { get; set; }
    string EditedComment { get; set; }
    /// <summary>
    /// This is an int, while EditLastComment takes its madeInTime counterpart as a bool.
    /// </summary>
    int CommentEditedInTime { get; set; }
    bool IsChangeStatusForced { get; set; }
    List<TaskComplexOrderSubmitModel> ComplexOrderTemplates { get; set; }
    string BlocksChanged { get; set; }
    string TaskToken { get; set; }
}
