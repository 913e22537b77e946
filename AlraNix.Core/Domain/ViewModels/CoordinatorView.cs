/*
 * Per-coordinator view of a coordination. It holds the user, their status and coordinated flag,
 * the last change time, and their dated comments, each comment with its own coordinated flag.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
	public class CoordinationComment
	{
		public bool IsCoordinated { get; set; }
		public DateTime Date { get; set; }
		public string Comment { get; set; }
	}

	public class CoordinatorView
	{
		public int Id { get; set; }
		public CoordinationComment[] CoordinationComments { get; set; }
		public bool IsCoordinated { get; set; }
		public DateTime? Changed { get; set; }
		public TaskCoordinatorStatus TaskCoordinatorStatus { get; set; }
		public UserView User { get; set; }
	}
}
