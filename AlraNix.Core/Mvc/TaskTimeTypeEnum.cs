namespace AlraNix.Mvc
{
    /// <summary>The condition of TaskTimeHelper.GetResultTimeByTaskHistories: 0 paused statuses, 1 working statuses, 2 both.</summary>
    public enum TaskTimeTypeEnum { ClientReactionTime = 0, ClearResolutionTime = 1, ResolutionTime = 2 }
}
