using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using System.Linq;
using System.Net;

namespace AlraNix.Domain.Models
{
    [Table("UserSchedule")]
    public class UserSchedule : EntityBase
    {
        [Key] public int Id { get; set; }
        public int UserId { get; set; }
        public int ScheduleId { get; set; }
        public bool IsConfirmed { get; set; }
        public DateTime? ConfirmationDate { get; set; }
        public string EditorName { get; set; }
        [ForeignKey("UserId"), InverseProperty("UserSchedules")] public virtual User User { get; set; }
        [ForeignKey("ScheduleId"), InverseProperty("UserSchedules")] public virtual Schedule Schedule { get; set; }

        /// <summary>The user's manager and user editors change the schedule directly; the user's own changes wait for confirmation.</summary>
        public bool IsCanChangeSchedule(AlraNixDataContext dc, int userId, bool isEditUsers)
        {
            return isEditUsers || User.GetManager(dc)?.Id == userId;
        }

        /// <summary>Confirming accepts the pending changes (deleted exceptions go); otherwise the schedule waits for confirmation.</summary>
        public void ConfirmSchedule(bool confirm, string editorName, AlraNixDataContext dc)
        {
            IsConfirmed = confirm;
            EditorName = editorName;
            ConfirmationDate = confirm ? DateTime.Now : null;
            if (!confirm) return;
            foreach (var e in Schedule.ScheduleDayExceptions.Where(e => e.IsNotConfirm == true || e.IsDeleted == true).ToList())
            {
                if (e.IsDeleted == true) dc.ScheduleDayExceptions.Remove(e);
                else e.IsNotConfirm = null;
            }
            foreach (var d in Schedule.SchedulePeriods.SelectMany(p => p.ScheduleDays).Where(d => d.IsNotConfirm == true))
                d.IsNotConfirm = null;
        }

        /// <summary>Confirmation state as html; an editor gets a link that switches it.</summary>
        public string CurrentConfirmationDetailsHtml(bool isEdit, string timeZoneId)
        {
            var text = IsConfirmed
                ? string.Format(ResourceHelper.GeneralResource("Schedule.ConfirmedBy"), WebUtility.HtmlEncode(EditorName),
            ConfirmationDate.HasValue && !string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.ConvertTime(ConfirmationDate.Value, TimeZoneInfo.Local, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId)).ToString("g") : ConfirmationDate?.ToString("g"))
                : ResourceHelper.GeneralResource("Schedule.NotConfirmed");
            var html = $"<span class=\"{(IsConfirmed ? "confirmed" : "notconfirmed")}\">{text}</span>";
            if (isEdit)
                html += $" <a href=\"#\" class=\"changeconfirmation\" data-userid=\"{UserId}\">{ResourceHelper.GeneralResource(IsConfirmed ? "Schedule.CancelConfirmation" : "Schedule.Confirm")}</a>";
            return html;
        }
    }
}
