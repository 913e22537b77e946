/*
 * Bundles the services and service task types on offer, the selected service id, a warning text,
 * the previous service and type ids, and a Create flag.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
	public class SelectServiceViewModel
	{
		public bool Create { get; set; }
		public IEnumerable<ServiceView> Services { get; set; }

		public IEnumerable<ServiceTaskTypeView> ServiceTaskTypes { get; set; }

		public int? SelectedServiceId { get; set; }
		public string SelectServiceWarning { get; set; }
		public int? OldTypeId { get; set; }

		public int? OldServiceId { get; set; }
	}
}
