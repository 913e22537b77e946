/*
 * Holds per-task view switches plus limits on executors and participants. The boolean switches
 * default to false and the string rules default to null.
 */
namespace AlraNix.Domain.ViewModels
{
    public class TaskViewConfiguration
    {
        public TaskViewConfiguration()
        {
            // Both limits start at 5 unless something assigns other values.
            MaxExecutors = 5;
            MaxParticipants = 5;
        }

        public bool TaskHasChild { get; set; }
        public bool TaskHasSibling { get; set; }
        public bool IsMassIncedentEnabled { get; set; }
        public bool LastCommentsOnTop { get; set; }
        public bool IsFullLifeCycle { get; set; }
        public bool OneCategoryOnTicket { get; set; }
        public bool OneExecutorOnTicket { get; set; }
        public bool ExecutorsFromExecutorGroup { get; set; }
        public bool ExecutorWithoutRightOfRefusal { get; set; }
        public bool CommentAboveLifeTime { get; set; }
        public bool ExpendituresRequired { get; set; }
        public bool ChangeListOfCoordinatorsInCoordinationProcess { get; set; }
        public bool HideComplete { get; set; }
        public bool HasCategories { get; set; }
        public string ChangeStatusWhenAssignExecutor { get; set; }
        public int MaxParticipants { get; set; }
        public int MaxExecutors { get; set; }
        public bool BlockTaskCreate {get;set;}
        public string WorkflowDefinitionRule { get; set; }
        public string ServiceLevelDefinitionRule { get; set; }
    }
}
