namespace AlraNix.API.Domain.Models.Views
{
    public class TaskPriorityView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Image16Url { get; set; }
    }
}
