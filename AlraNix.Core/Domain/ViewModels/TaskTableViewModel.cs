/*
 * Wraps task table data with executor assignment flags, a block message, an update timeout, role,
 * permission strings, the service and whether it has child services.
 */
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
	public class TaskTableViewModel
	{
		public TaskTableData TableData { get; set; }

		public bool AssignOtherExecutors { get; set; }

		public bool AssignSelfExecutor { get; set; }

		public string BlockCreateMessage { get; set; }

		public int UpdateTimeout { get; set; }

		public Role Role { get; set; }

		public string[] Permissions { get; set; }

		public Service Service { get; set; }

		public bool HasChildServices { get; set; }
	}
}
