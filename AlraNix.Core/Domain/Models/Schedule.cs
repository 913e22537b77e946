using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Domain;

namespace AlraNix.Domain.Models
{
    [Table("Schedule")]
    public class Schedule : LocalizedEntityBase, INamedEntity
    {
        [Key] public int Id { get; set; }
        public string TimeZone { get; set; }
        [InverseProperty("Schedule")] public virtual ICollection<SchedulePeriod> SchedulePeriods { get; set; } = new HashSet<SchedulePeriod>();
        [InverseProperty("Schedule")] public virtual ICollection<ScheduleDayException> ScheduleDayExceptions { get; set; } = new HashSet<ScheduleDayException>();
        [InverseProperty("Schedule")] public virtual ICollection<UserSchedule> UserSchedules { get; set; } = new HashSet<UserSchedule>();

        /// <summary>A new schedule with the same name, description and time zone; its caller (UserController.CreateSchedule) copies the periods, days and exceptions.</summary>
        public Schedule CopyObject()
        {
            return new Schedule { TimeZone = TimeZone, NameXml = NameXml, DescriptionXml = DescriptionXml, Name = Name, Description = Description };
        }

        /// <summary>Working hours on the date (in the schedule's zone): the day's exception, else the day of the period in force; confirmedOnly skips changes waiting for confirmation.</summary>
        public IWorkingHours GetWorkingHours(DateTime date, bool confirmedOnly)
        {
            var exception = ScheduleDayExceptions.FirstOrDefault(e => e.Date.Date == date.Date && e.IsDeleted != true && !(confirmedOnly && e.IsNotConfirm == true));
            if (exception != null) return exception;
            var period = SchedulePeriods.Where(p => p.DateStart.Date <= date.Date).OrderByDescending(p => p.DateStart).FirstOrDefault();
            return period?.GetDay(date);
        }

        /// <summary>The period in force on the date.</summary>
        public SchedulePeriod GetSchedule(DateTime date) =>
            SchedulePeriods.Where(p => p.DateStart.Date <= date.Date).OrderByDescending(p => p.DateStart).FirstOrDefault();

        /// <summary>The server-local moment falls in the working hours (not the break) of the schedule.</summary>
        public bool IsAvailableOn(DateTime date) => IsInWorkingHoursWithPeriod(date) == true;

        /// <summary>Whether the server-local moment falls in the confirmed working hours less the break; null when no exception or period covers the date.</summary>
        public bool? IsInWorkingHoursWithPeriod(DateTime date)
        {
            try { date = TimeZoneInfo.ConvertTime(date, TimeZoneInfo.Local, string.IsNullOrEmpty(TimeZone) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(TimeZone)); }
            catch (TimeZoneNotFoundException) { }
            var h = GetWorkingHours(date, true);
            if (h == null) return null;
            if (h.TimeStart == null || h.TimeEnd == null) return false;
            var t = date.TimeOfDay;
            return t >= h.TimeStart.Value.TimeOfDay && t <= h.TimeEnd.Value.TimeOfDay
                && !(h.BreakStart.HasValue && h.BreakEnd.HasValue && t >= h.BreakStart.Value.TimeOfDay && t < h.BreakEnd.Value.TimeOfDay);
        }

        /// <summary>Working time between two server-local moments, by the schedule's hours less breaks.</summary>
        public TimeSpan? GetEstimatedTime(DateTime from, DateTime to)
        {
            if (to <= from) return TimeSpan.Zero;
            TimeZoneInfo zone;
            try { zone = string.IsNullOrEmpty(TimeZone) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(TimeZone); }
            catch (TimeZoneNotFoundException) { zone = TimeZoneInfo.Local; }
            from = TimeZoneInfo.ConvertTime(from, TimeZoneInfo.Local, zone);
            to = TimeZoneInfo.ConvertTime(to, TimeZoneInfo.Local, zone);
            var total = TimeSpan.Zero;
            for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
            {
                var hours = GetWorkingHours(day, false);
                if (hours?.TimeStart == null || hours.TimeEnd == null) continue;
                total += Overlap(from, to, day + hours.TimeStart.Value.TimeOfDay, day + hours.TimeEnd.Value.TimeOfDay);
                if (hours.BreakStart.HasValue && hours.BreakEnd.HasValue)
                    total -= Overlap(from, to, day + hours.BreakStart.Value.TimeOfDay, day + hours.BreakEnd.Value.TimeOfDay);
            }
            return total < TimeSpan.Zero ? TimeSpan.Zero : total;
        }

        private static TimeSpan Overlap(DateTime from, DateTime to, DateTime start, DateTime end)
        {
            var s = from > start ? from : start;
            var e = to < end ? to : end;
            return e > s ? e - s : TimeSpan.Zero;
        }

        internal static string FormatInterval(IWorkingHours h) =>
            h.TimeStart.HasValue && h.TimeEnd.HasValue ? $"{h.TimeStart:HH:mm}-{h.TimeEnd:HH:mm}" + (h.BreakStart.HasValue && h.BreakEnd.HasValue ? $" ({h.BreakStart:HH:mm}-{h.BreakEnd:HH:mm})" : "") : string.Empty;
    }
}
