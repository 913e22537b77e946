namespace AlraNix.Domain.Enums
{
    /// <summary>
    /// Task role ids stored in WorkflowStatusRecommendedAction.TaskRoleTypes (see NotificationMail).
    /// </summary>
    public enum TaskRoleConstants
    {
        Opener = 0,
        Executor = 1,
        Coordinator = 2,
        Observer = 3
    }
}
