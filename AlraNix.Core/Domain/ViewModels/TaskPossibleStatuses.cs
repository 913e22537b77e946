/*
 * Lists the statuses available for a task, with a DependFromChilds flag; Statuses starts as an
 * empty array.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
	public class TaskPossibleStatuses
	{
		public TaskPossibleStatuses()
		{
			Statuses = new StatusView[0];
		}

		public bool DependFromChilds { get; set; }

		public int TaskId { get; set; }
		public IEnumerable<StatusView> Statuses { get; set; }
	}
}
