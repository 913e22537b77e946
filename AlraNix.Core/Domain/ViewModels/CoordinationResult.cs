/*
 * Outcome of a coordination step. It records whether coordination happened, a message, an optional
 * redirect action with parameters, the collected exceptions, and the task, target status and
 * coordinator ids involved.
 */
namespace AlraNix.Domain.ViewModels
{
	using System.Collections.Generic;

	public class CoordinationResult
	{
		public CoordinationResult()
		{
			// Exceptions starts as an empty list, so callers can add to it directly.
			this.Exceptions = new List<System.Exception>();
		}
	
		public bool Coordinated { get; set; }

		public string CoordinatedMessage { get; set; }

		public string RedirectActionName { get; set; }

		public string[] RedirectActionParameters { get; set; }

		public ICollection<System.Exception> Exceptions { get; set; }

		public int TaskId { get; set; }

		public int ToStatusId { get; set; }

		public int[] CoordinatorIds { get; set; }

		public bool CallSendToCoordination { get; set; }
	}
}
