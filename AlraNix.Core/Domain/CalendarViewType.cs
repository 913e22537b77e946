namespace AlraNix.Domain
{
    // Только при изменении типа здесь 
    // необходимо НЕМЕДЛЕННО менять его в базе

    /// <summary>Режимы просмотра календаря</summary>
    public enum CalendarViewType
    {
        /// <summary>
        /// Values are stored in the database and must match the calendar's view modes.
        /// </summary>
        Month = 0,   // SchedulerView.Month
        Week = 1,    // SchedulerView.Week
        Day = 2      // SchedulerView.Day
    }
}
