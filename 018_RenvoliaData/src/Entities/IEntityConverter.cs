/*
 * Converts entities between types. CanConvert checks a pair of entity types or CLR types, and
 * TryConvert reports failure through its return value.
 */
namespace Renvolia.Data.Entities
{
	using System;

	public interface IEntityConverter
	{
		bool CanConvert(IEntityType from, IEntityType to);

		bool CanConvert(Type from, Type to);

		bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result);

		IEntityInfo Convert(IEntityInfo entity, Type into);

		TEntityInfo Convert<TEntityInfo>(IEntityInfo entity) where TEntityInfo : IEntityInfo;
	}
}
