/*
 * Chooses a table layout from the report and period settings, and builds a display label for a
 * date interval. Both methods are static and keep no state, so they can be called in any order.
 */
using System;
using AlraNix.Mvc.Enums;

namespace AlraNix.Mvc.Helpers
{
    public class TableHelpers
    {
        /// <summary>
        /// Any report type other than IndecatorsInTheRows, including an undefined cast value, falls
        /// to the period check. For example, GroupInTheRows with Months gives GroupsInRows.
        /// </summary>
        public static TableType GetTableType(ReprotType reportType, ReportPeriodType periodType)
        {
            if (reportType == ReprotType.IndecatorsInTheRows)
            {
                return TableType.KPIInRows;
            }
            else
            {
                if (periodType == ReportPeriodType.Period)
                {
                    return TableType.Period;
                }
                else
                {
                    return TableType.GroupsInRows;
                }
            }
        }

        public static string GenerateName(Interval<DateTime> interval, ReportPeriodType period)
        {
            switch (period)
            {
                case ReportPeriodType.Days:
                    return $"{interval.Min:dd MMMM yyyy}";
                case ReportPeriodType.Months:
                    return $"{interval.Min:MMMM yyyy}";
                case ReportPeriodType.Weeks:
                    return $"{interval.Min:dd MMMM yyyy} - {interval.Max:dd MMMM yyyy}";
                case ReportPeriodType.Years:
                    return $"{interval.Min:yyyy}";
                // Quarters and Weeks show both interval ends, while the other cases use only Min.
                // Month names follow the current culture.
                case ReportPeriodType.Quarters:
                    return $"{interval.Min:dd MMMM yyyy} - {interval.Max:dd MMMM yyyy}";
                // Period and any undefined value return null.
                default:
                    return null;
            }
        }
    }
}
