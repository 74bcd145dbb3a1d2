/*
 * Describes a named link from one entity type to another.
 */
namespace Renvolia.Data.Entities
{
	public interface IEntityRelationship
	{
		string Name { get; }

		IEntityType From { get; }

		IEntityType To { get; }
	}
}
