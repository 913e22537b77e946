/*
 * A saved filter by id and name, with flags marking it common and default.
 */
namespace AlraNix.API.Domain.Models.Views
{
    public class FilterView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsCommon { get; set; }
        public bool IsDefault { get; set; }
    }
}
