/*
 * Plain settable holder implementing ITaskLifetimeViewModel, with lifetime entries, a time zone
 * and comment-editing options.
 */
using AlraNix.Domain.ViewModels;
using System.Collections.Generic;

namespace AlraNix.Domain
{
    public class TaskLifetimeShortView : ITaskLifetimeViewModel
    {
        public int RoleTypeId { get; set; }
        public List<TaskLifetimeView> TaskLifetimes { get; set; }
        public string TimeZoneId { get; set; }
        public bool CanEditLastComment { get; set; }
        /// <summary>
        /// Starts at zero rather than null unless a caller sets it.
        /// </summary>
        public int? CommentEditTimeout { get; set; } = 0;
        public int? LinkLifeTimeId { get; set; }
    }
}
