namespace AlraNix.Domain.Enums
{
    /// <summary>
    /// Condition of TaskTimeHelper.GetResultTimeByTaskHistories: Execution is the time in open
    /// statuses that do not pause deadline accounting (net time), Solution the time in all open
    /// statuses (total time).
    /// </summary>
    public enum ExecutionTimeType
    {
        Execution = 1,
        Solution = 2
    }
}
