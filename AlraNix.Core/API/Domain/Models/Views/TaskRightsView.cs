/*
 * Per-task rights for the current user in one object: int levels for single task fields, bool
 * flags for viewing, assigning and removing participants and expenses, and per-item removal maps.
 * It also holds lists of target statuses, priorities and service stages, and the auto-assignment
 * rules tied to statuses and categories.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskRightsView
    {
        public int CurrentUserId { get; set; }
        /// <summary>
        /// Name through Comment, plus SystemFields, Hours and Rate, are ints rather than bools, so
        /// they can hold more than an allowed or denied state.
        /// </summary>
        public int Name { get; set; }
        public int Description { get; set; }
        public int Priority { get; set; }
        public int Status { get; set; }
        public int Deadline { get; set; }
        public int CompletionStatus { get; set; }
        public int Categories { get; set; }
        public int ServiceStage { get; set; }
        public int Files { get; set; }
        public int Assets { get; set; }
        public int Comment { get; set; }
        public bool ViewLifetime { get; set; }
        public bool ViewCreator { get; set; }
        public bool ViewExecutors { get; set; }
        public bool ViewExecutorGroup { get; set; }
        public bool ViewObservers { get; set; }
        public bool ChangeService { get; set; }
        public bool ChangeCreator { get; set; }
        public bool Escalate { get; set; }
        public int SystemFields { get; set; }
        public bool ViewHistory { get; set; }

        public bool CanBeExecutor { get; set; }
        public bool AssignItselfExecutor { get; set; }
        public bool AssignExecutors { get; set; }
        public bool AssignExecutorGroup { get; set; }
        public bool AssignItselfObserver { get; set; }
        public bool AssignObservers { get; set; }
        public bool AssignCoordinators { get; set; }
        public bool HasExecutorGroup { get; set; }

        public bool ViewExpenses { get; set; }
        /// <summary>
        /// RemoveExecutors and RemoveExpenses map int keys to a per-item flag and stay null unless
        /// assigned.
        /// </summary>
        public IDictionary<int, bool>? RemoveExecutors { get; set; }
        public bool RemoveExecutorGroup { get; set; }
        public bool RemoveObservers { get; set; }
        public bool RemoveCoordinators { get; set; }
        public int Hours { get; set; }
        public int Rate { get; set; }
        public bool EditOthersExpenses { get; set; }
        public IDictionary<int, bool>? RemoveExpenses { get; set; }

        /// <summary>
        /// Maps int keys to int values and stays null unless assigned.
        /// </summary>
        public IDictionary<int, int>? TaskTypeFields { get; set; }
        public List<TaskStatusSimpleView>? ToStatuses { get; set; }
        public List<TaskPrioritySimpleView>? ToPriorities { get; set; }
        public List<ServiceStageSimpleView>? ToServiceStages { get; set; }

        /// <summary>
        /// Status-change rules come under statuses, and task-creation rules under categories.
        /// </summary>
        public List<AutoAssignsStatusChangeView>? StatusesWithAutoAssignUsers { get; set; }
        public List<AutoAssignsTaskCreateView>? CategoriesWithAutoAssignUsers { get; set; }
    }
}
