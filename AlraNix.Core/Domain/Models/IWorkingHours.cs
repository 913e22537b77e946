/*
 * Describes a working-hours entry as read-only data: optional start, end and break times, its
 * schedule and schedule period, and whether it is a period or a single-day exception, as
 * WorkingHoursType defines.
 */
using System;

namespace AlraNix.Domain.Models
{
    public interface IWorkingHours
    {
        DateTime? TimeStart
        {
            get;
        }

        DateTime? TimeEnd
        {
            get;
        }

        DateTime? BreakStart
        {
            get;
        }

        DateTime? BreakEnd
        {
            get;
        }

        DateTime? Changed
        {
            get;
        }

        /// <summary>
        /// A nullable bool, so it can be true, false or unset.
        /// </summary>
        bool? IsDeleted
        {
            get;
        }

        Schedule Schedule
        {
            get;
        }

        SchedulePeriod SchedulePeriod
        {
            get;
        }

        WorkingHoursType Type
        {
            get;
        }

        int EditId
        {
            get;
        }

        string Interval
        {
            get;
        }
    }
}
