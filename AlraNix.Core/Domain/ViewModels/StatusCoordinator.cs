/*
 * Links one status to coordinator ids and coordinator groups, with an IsConcurrenceOrderRequired
 * flag.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
	public class StatusCoordinator
	{
		public int StatusId { get; set; }

		public int[] CoordinatorIds { get; set; }

		public IEnumerable<CoordinatorGroup> Coordinators { get; set; }

		public bool IsConcurrenceOrderRequired { get; set; }
	}
}
