/*
 * Executor group contract with an id, name, description, archive flag and read-only HashId.
 */
namespace AlraNix.Domain.Models
{
    public interface IExecutorGroup
    {
        int Id { get; set; }

        string Name { get; set; }

        string Description { get; set; }
        string HashId { get; }
        bool IsArchive { get; set; }
    }
}
