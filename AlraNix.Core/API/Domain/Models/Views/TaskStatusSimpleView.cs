/*
 * A task status by id and name, with external and concurrence flags and its required fields held
 * in one string.
 */
namespace AlraNix.API.Domain.Models.Views
{
    public class TaskStatusSimpleView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsExternal { get; set; }
        public bool IsConcurrence { get; set; }
        public string RequiredFields { get; set; }
    }
}
