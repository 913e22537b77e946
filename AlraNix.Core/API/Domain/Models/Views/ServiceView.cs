namespace AlraNix.API.Domain.Models.Views
{
    public class ServiceView
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsArchive { get; set; }
        public bool IsPublic { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
    }
}
