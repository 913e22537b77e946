/*
 * Describes one coordination round for a task. It holds the task's details, the initiator, the
 * status name, the creation and close times, an abort flag and the coordinators.
 */
namespace AlraNix.Domain.ViewModels
{
	using System;

	public class CoordinationListViewModel
	{
		public CoordinationListViewModel()
		{
			// Coordinators starts as an empty array, so it can be enumerated without a null check
			// until someone sets it to null.
			Coordinators = new CoordinatorView[] { };
		}

		public int TaskId { get; set; }

		public string TaskName { get; set; }

		public string TaskDescription { get; set; }

		public DateTime? TaskDeadline { get; set; }

		public string TaskExecutors { get; set; }

		public string TaskObservers { get; set; }

		public string CoordinationStatusName { get; set; }

		public UserView Initiator { get; set; }

		public DateTime Created { get; set; }

		public DateTime? Closed { get; set; }

		public CoordinatorView[] Coordinators { get; set; }

		public bool IsAborted { get; set; }
	}
}
