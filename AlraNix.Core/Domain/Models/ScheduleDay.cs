using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ScheduleDay")]
    public class ScheduleDay : EntityBase, IWorkingHours
    {
        [Key] public int Id { get; set; }
        public int SchedulePeriodId { get; set; }
        /// <summary>Day of the period: 0 is Monday for a week period, else the day number from DateStart.</summary>
        public int Day { get; set; }

        public DateTime? TimeStart { get; set; }
        public DateTime? TimeEnd { get; set; }
        public DateTime? BreakStart { get; set; }
        public DateTime? BreakEnd { get; set; }
        public bool? IsNotConfirm { get; set; }
        public DateTime? Changed { get; set; }

        [ForeignKey("SchedulePeriodId"), InverseProperty("ScheduleDays")] public virtual SchedulePeriod SchedulePeriod { get; set; }
        bool? IWorkingHours.IsDeleted => null;
        Schedule IWorkingHours.Schedule => SchedulePeriod?.Schedule;
        WorkingHoursType IWorkingHours.Type => WorkingHoursType.Period;
        int IWorkingHours.EditId => SchedulePeriodId;
        string IWorkingHours.Interval => Schedule.FormatInterval(this);
    }
}
