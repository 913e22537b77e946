/*
 * Minimal contract for an entity exposing a read-only integer Id.
 */
namespace AlraNix.Common.Domain
{
	public interface IEntity
	{
		int Id { get; }
	}
}
