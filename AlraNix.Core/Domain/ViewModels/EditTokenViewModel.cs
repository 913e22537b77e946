/*
 * Holds an edit flag for a user, task and service role, with a timestamp.
 */
namespace AlraNix.Domain.ViewModels
{
	using System;

	public class EditTokenViewModel
	{
		public bool Edit { get; set; }

		public int UserId { get; set; }

		public int TaskId { get; set; }

		public int ServiceRoleId { get; set; }

		public DateTime Timestamp { get; set; }
	}
}
