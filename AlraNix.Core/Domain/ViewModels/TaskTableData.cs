/*
 * Extends TableData with viewable and new task ids, both empty arrays by default, and an int
 * TaskIssuanceOfSearch.
 */
namespace AlraNix.Domain.ViewModels
{
	public class TaskTableData : TableData
	{
		public TaskTableData()
		{
			ViewableIds = new int[0];
			NewTaskIds = new int[0];
		}

		public int[] ViewableIds { get; set; }

		public int[] NewTaskIds { get; set; }

		public int TaskIssuanceOfSearch { get; set; }
	}
}
