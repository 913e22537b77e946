namespace AlraNix.Domain
{
    /// <summary>
    /// Schedules are set either by weekday or by period.
    /// </summary>
    public enum ScheduleType
    {
        /// <summary>
        /// График по дням недели
        /// </summary>
        Week = 1,
        /// <summary>
        /// График по периодам
        /// </summary>
        Period = 2
    }
}
