/*
 * Groups a task's details with its coordination rounds. Each round is an item with a status name,
 * initiator, creation and close times, an abort flag and coordinators.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
	public class CoordinationsListViewModel
	{
		public int TaskId { get; set; }
		public string TaskName { get; set; }
		public string TaskDescription { get; set; }
		public DateTime? TaskDeadline { get; set; }
		public string TaskExecutors { get; set; }
		public string TaskObservers { get; set; }

		/// <summary>
		/// Unlike each item's Coordinators, this array has no initial value and is null until it is
		/// set.
		/// </summary>
		public CoordinationListItem[] CoordinationList { get; set; }
	}

	public class CoordinationListItem
	{
		public CoordinationListItem()
		{
			// Starts empty so that views can enumerate it without a null check.
			Coordinators = new CoordinatorView[] { };
		}

		public string CoordinationStatusName { get; set; }

		public UserView Initiator { get; set; }

		public DateTime Created { get; set; }

		public DateTime? Closed { get; set; }

		public CoordinatorView[] Coordinators { get; set; }

		public bool IsAborted { get; set; }
	}
}
