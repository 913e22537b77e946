/*
 * Category contract with an id, name, description, optional parent id and read-only full name.
 */
namespace AlraNix.Domain.Models
{
    public interface ICategory
    {
        int Id { get; set; }

        string Name { get; set; }

        string FullName { get; }

        string Description { get; set; }

        int? ParentId { get; set; }
    }
}
