namespace AlraNix.API.Domain.Models.Views
{
    public class CategoryView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
        public string BreadCrumbs { get; set; }
    }
}
