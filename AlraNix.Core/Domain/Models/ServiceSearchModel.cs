/*
 * Holds a service's id, full name and path for search results.
 */
namespace AlraNix.Domain.Models {
    public class ServiceSearchModel {
        public int Id { get; set; }

        public string FullName { get; set; }

        public string Path { get; set; }
    }
}
