/*
 * Wraps one entity and a data set name as a replication item that can be recast to another entity
 * type and rebuilt from a JSON object.
 */
namespace Renvolia.Data.Replication
{
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using System;

	/// <summary>Simple DTO that represents an element that will be copied (moved or synchronized) from a source data point, to the correct target data point.</summary>
	public sealed class SimpleEntityReplicationItem : IDataReplicationItem
	{
		private readonly String m_what;

		/// <summary>
		/// Never null once constructed, since the constructor checks it.
		/// </summary>
		public readonly IEntityInfo Entity;

		public SimpleEntityReplicationItem(IEntityInfo entity, String what)
		{
			Contract.NotNull(entity, "entity");
			// Stored as given and may be null here, although DeserializeSimple rejects a missing
			// What.
			m_what = what;
			this.Entity = entity;
		}

		/// <summary>
		/// Returns the same entity instance when it already has the requested type and only
		/// otherwise calls the converter.
		/// </summary>
		public TEntityInfo Recast<TEntityInfo>(IEntityConverter converter)
			where TEntityInfo : IEntityInfo
		{
			if (this.Entity is TEntityInfo) return (TEntityInfo)this.Entity;
			return converter.Convert<TEntityInfo>(this.Entity);
		}

		public String What { get { return m_what; } }

		/// <summary>
		/// Accepts only a JSON object with non-null What and Entity members; the entity is resolved
		/// through the given resolver.
		/// </summary>
		public static object DeserializeSimple(JsonValue value, Type type, ICrystalJsonTypeResolver resolver)
		{
			if (!value.IsMap) throw new InvalidOperationException("Only JsonObject are valid source for deserializing SimpleEntityReplicationItem");
			var obj = (JsonObject)value;
			var what = obj.Get<string>("What");
			if (what == null) throw new ArgumentException("Missing 'What' property'", "value");
			var entity = obj.Get<IEntityInfo>("Entity", resolver);
			if (entity == null) throw new ArgumentException("Missing 'Entity' property'", "value");
			return new SimpleEntityReplicationItem(entity, what);
		}
	
	}

}
