/*
 * Display row for one event log entry, with the date held as a string.
 */
namespace AlraNix.Domain.ViewModels
{
	public class EventLogElement
	{
		public int Id { get; set; }

		public string Date { get; set; }

		public string Type { get; set; }

		public string Name { get; set; }

		public string Description { get; set; }
	}
}
