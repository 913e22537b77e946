/*
 * Plain data holders for a status time-spent report: table rows that can nest child rows, and
 * per-user task records that pair statuses with durations or with start and end points, with no
 * logic of their own.
 */
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Mvc.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

namespace AlraNix.Mvc.Controllers
{
    public class StatusTimeSpentReportTableRow
    {
        /// <summary>
        /// Both lists start empty so a new row can be filled at once, though the public setters
        /// still allow replacing them with null.
        /// </summary>
        public StatusTimeSpentReportTableRow()
        {
            Cells = new List<ReportTableCell>();
            ChildRows = new List<StatusTimeSpentReportTableRow>();
        }

        public IList<ReportTableCell> Cells { get; set; }

        /// <summary>
        /// Rows of the same type nest here, so rows form a tree of any depth.
        /// </summary>
        public IList<StatusTimeSpentReportTableRow> ChildRows { get; set; }

    }


    public class UserTask
    {
        public User User { get; set; }
        public int TaskId { get; set; }
        /// <summary>
        /// Left null until assigned, unlike the row lists.
        /// </summary>
        public List<StatusDuration> StatusDurations { get; set; }
    }


    /// <summary>
    /// Same fields as UserTransition plus a Schedule and a single StatusDuration.
    /// </summary>
    public class UserTransition1
    {
        public User User { get; set; }
        public int TaskId { get; set; }
        public TimeSpan StatusDuration { get; set; }


        // Промежуток: статус и время заявки в этом статусе
        public Schedule Schedule { get; set; }
        /// <summary>
        /// Only the start is nullable, so a missing start is representable while EndStatusDate
        /// always holds a value, DateTime.MinValue if never set.
        /// </summary>
        public Nullable<DateTime> StartStatusDate { get; set; }
        public Status StartStatus { get; set; }
        public DateTime EndStatusDate { get; set; }
        public Status EndStatus { get; set; }
    }

    public class UserTransition
    {
        public User User { get; set; }
        public int TaskId { get; set; }

        // Промежуток: статус и время заявки в этом статусе
        public Nullable<DateTime> StartStatusDate { get; set; }
        public Status StartStatus { get; set; }
        public DateTime EndStatusDate { get; set; }
        public Status EndStatus { get; set; }
    }

    public class StatusDuration
    {
        public Status Status { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
