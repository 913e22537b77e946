/*
 * Three data carriers for task assignment: changes tied to a status switch, users auto-assigned
 * when a category changes, and one row of a service executor rule. Only the status view has a
 * constructor, which fills in its arrays.
 */
using Newtonsoft.Json;

namespace AlraNix.Domain.ViewModels
{
    public class UpdateTaskOnStatusChangeView
    {
        /// <summary>
        /// Executors and Observers start as empty arrays, so readers can enumerate them without a
        /// null check; ExecutorGroup stays null.
        /// </summary>
        public UpdateTaskOnStatusChangeView()
        {
            this.Executors = new UserView[]{};
            this.Observers = new UserView[]{};
        }

        public int StatusId { get; set; }
        public bool DeleteExecutors { get; set; }
        public bool DeleteObservers { get; set; }
        public bool DeleteCategories { get; set; }
        public bool ExpendituresRequired { get; set; }
        public UserView[] Executors { get; set; }
        public ExecutorGroupView ExecutorGroup { get; set; }
        public UserView[] Observers { get; set; }
        public bool CanRemoveExecutors { get; set; }
        public bool CanRemoveObservers { get; set; }
        public bool CanRemoveExecutorGroup { get; set; }
    }

    public class AutoAssignsUsersViewOnCategoryChange
    {
        public UserView[] Executors { get; set; }
        /// <summary>
        /// An array of groups here, unlike the single group in the status change view.
        /// </summary>
        public ExecutorGroupView[] ExecutorGroup { get; set; }
        public UserView[] Observers { get; set; }
        public bool CanRemoveExecutors { get; set; }
        public bool CanRemoveObservers { get; set; }
        public bool CanRemoveExecutorGroup { get; set; }
    }


    public class ServiceExecutorRuleView
    {
        /// <summary>
        /// Every field is nullable, so any of them may be absent in a rule row.
        /// </summary>
        public int? CategoryId { get; set; }

        public int? ExecutorId { get; set; }

        public bool? ExecutorIsArchive { get; set; }

        public string ExecutorName { get; set; }

        public string ExecutorCompanyName { get; set; }

        public int? ExecutorGroupId { get; set; }

        public string ExecutorGroupName { get; set; }

        public int? ObserverId { get; set; }

        public string ObserverName { get; set; }

        public string ObserverCompanyName { get; set; }

        public bool? ObserverIsArchive { get; set; }
    }
}
