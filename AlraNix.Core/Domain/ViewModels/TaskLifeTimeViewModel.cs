/*
 * Carries task lifetime entries for display together with ordering, role, full-cycle,
 * comment-editing and link options.
 */
using System.Collections.Generic;

using AlraNix.Domain.Enums;

namespace AlraNix.Domain.ViewModels
{
	public class TaskLifeTimeViewModel
	{
		public IEnumerable<TaskLifetimeFullView> TaskLifeTimes { get; set; }

		public bool LastOnTop { get; set; }

		public RoleType RoleType { get; set; }

		public bool IsFullLifeCycle { get; set; }


		public bool CanEditLastComment { get; set; }
		/// <summary>
		/// Starts at 0 rather than null; it is null only when explicitly set so.
		/// </summary>
		public int? CommentEditTimeout { get; set; } = 0;

		public int? LinkLifeTimeId { get; set; }
	}
}
