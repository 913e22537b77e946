namespace AlraNix.API.Domain.Models.Views
{
    public class TaskTypeComboBoxView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
    }
}
