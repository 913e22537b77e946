/*
 * Display row for a filter notification: the filter id and name, the user name, and the period and
 * send-empty settings as text.
 */
namespace AlraNix.Domain.ViewModels
{
	public class FilterNotificationDetails
	{
		public int Id { get; set; }

		public int FilterId { get; set; }

		public string FilterName { get; set; }

		public string UserName { get; set; }

		public string Period { get; set; }

		public string SendEmpty { get; set; }
	}
}
