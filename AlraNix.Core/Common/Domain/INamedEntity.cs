/*
 * Extends IEntity with a read-only string Name.
 */
namespace AlraNix.Common.Domain
{
	public interface INamedEntity : IEntity
	{
		string Name { get; }
	}
}
