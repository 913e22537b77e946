/*
 * Identifies a task observer by id, name and company.
 */
namespace AlraNix.Domain.ViewModels
{
    public class TaskObserver
    {
		public int Id { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
	}
}
