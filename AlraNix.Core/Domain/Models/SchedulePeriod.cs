using AlraNix.Common.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using System.Linq;

namespace AlraNix.Domain.Models
{
    [Table("SchedulePeriod")]
    public class SchedulePeriod : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
        public int ScheduleId { get; set; }
        public string Name { get; set; }
        public DateTime DateStart { get; set; }
        /// <summary>ScheduleType: 1 week, 2 cycle of ScheduleDays.Count days from DateStart.</summary>
        public int TypeId { get; set; }
        [ForeignKey("ScheduleId"), InverseProperty("SchedulePeriods")] public virtual Schedule Schedule { get; set; }
        [InverseProperty("SchedulePeriod")] public virtual ICollection<ScheduleDay> ScheduleDays { get; set; } = new HashSet<ScheduleDay>();
        /// <summary>Periods run from their start to the next one's, so two periods of a schedule may not start on the same day.</summary>
        public void GetErrorIfCrossPeriods(AlraNixDataContext dc)
        {
            if (dc.SchedulePeriods.Any(p => p.ScheduleId == ScheduleId && p.Id != Id && p.DateStart.Date == DateStart.Date))
                throw new Exception(ResourceHelper.GeneralResource("Schedule.CrossPeriods"));
        }
        /// <summary>Working hours of the period on the date.</summary>
        public ScheduleDay GetDay(DateTime date)
        {
            var days = ScheduleDays.OrderBy(d => d.Day).ToList();
            if (days.Count == 0) return null;
            var index = TypeId == (int)ScheduleType.Period ? ((date.Date - DateStart.Date).Days % days.Count + days.Count) % days.Count : ((int)date.DayOfWeek + 6) % 7;
            return days.FirstOrDefault(d => d.Day == index);
        }
    }
}
