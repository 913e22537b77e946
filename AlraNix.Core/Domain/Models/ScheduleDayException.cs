using AlraNix.Common.Domain;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ScheduleDayException")]
    public class ScheduleDayException : EntityBase, IEntity, IWorkingHours
    {
        [Key] public int Id { get; set; }
        public int ScheduleId { get; set; }
        public int? SchedulePeriodId { get; set; }
        public DateTime Date { get; set; }

        public DateTime? TimeStart { get; set; }
        public DateTime? TimeEnd { get; set; }
        public DateTime? BreakStart { get; set; }
        public DateTime? BreakEnd { get; set; }
        public bool? IsNotConfirm { get; set; }

        public bool? IsDeleted { get; set; }
        public DateTime? Changed { get; set; }
        [ForeignKey("ScheduleId"), InverseProperty("ScheduleDayExceptions")] public virtual Schedule Schedule { get; set; }
        [ForeignKey("SchedulePeriodId")] public virtual SchedulePeriod SchedulePeriod { get; set; }
        WorkingHoursType IWorkingHours.Type => WorkingHoursType.DayException;
        int IWorkingHours.EditId => Id;
        string IWorkingHours.Interval => Schedule.FormatInterval(this);
        /// <summary>Stamps the change; notConfirmed marks it as waiting for the manager's confirmation.</summary>
        public void SetChanges(bool notConfirmed)
        {
            Changed = DateTime.Now;
            IsNotConfirm = notConfirmed ? true : null;
        }
    }
}
