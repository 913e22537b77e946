namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Периодичность ограничения по трудозатратам
    /// </summary>
    public enum RulePeriodType
    {
        /// <summary>
        /// Starts at 1, so an unset value of 0 matches no period.
        /// </summary>
        Month = 1,
        Quarter = 2,
        Year = 3,
        MonthNumber = 4,
        QuarterlyNumber = 5,
        Whole = 6
    }
}
