/*
 * A named repository that returns the store for an entity type, looked up by name, instance,
 * entity type or CLR type.
 */
namespace Renvolia.Data.Entities
{
	using System;

	public interface IEntityRepository
	{

		string Name { get;}

		IEntityStore GetStore(string entityTypeName);

		IEntityStore GetStore(IEntityInfo entity);

		IEntityStore GetStore(IEntityType entityType);

		IEntityStore GetStore(Type typeOfEntity);
	}
}
