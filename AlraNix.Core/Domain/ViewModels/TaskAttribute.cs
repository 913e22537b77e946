/*
 * Marks a task, by id, with NewTask and NewComment flags.
 */
namespace AlraNix.Domain.ViewModels
{
	public class TaskAttribute
	{
		public bool NewTask { get; set; }

		public bool NewComment { get; set; }
		public int TaskId { get; set; }
	}
}
