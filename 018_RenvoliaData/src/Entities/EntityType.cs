/*
 * Base for entity type descriptions. The constructor keeps the attribute array in its given order
 * for lookup by index and builds case-sensitive ordinal name maps for attributes and
 * relationships. The generic argument supplies the instance type and the comparer.
 */
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Data.Entities
{

	[DebuggerDisplay("Name={Name}, Attributes={m_fieldsByIndex.Length}")]
	public abstract class EntityType<TEntityInfo> : IEntityType
		where TEntityInfo : EntityInfo
	{
		protected readonly IEntityAttributeDefinition[] m_fieldsByIndex;
		protected readonly Dictionary<string, IEntityAttributeDefinition> m_fieldsByName;
		protected readonly Dictionary<string, IEntityRelationship> m_relationshipsByName;

		protected EntityType(string collectionName, string entityName, IEntityAttributeDefinition[] attributes, IEntityRelationship[] relationships)
		{
			Contract.NotNull(collectionName, nameof(collectionName));
			Contract.NotNull(entityName, nameof(entityName));

			Contract.NotNull(attributes, nameof(attributes));
			// An empty attribute list is refused, while an empty relationship list is allowed.
			if (attributes.Length == 0) throw new ArgumentException("At least one attribute is required", nameof(attributes));
			Contract.NotNull(relationships, nameof(relationships));

			this.Name = collectionName;
			this.EntityName = entityName;

			m_fieldsByIndex = attributes;
			m_fieldsByName = MapAttributesByName(attributes);
			m_relationshipsByName = MapRelationshipsByName(relationships);
		}

		/// <summary>
		/// A later attribute with a duplicate name overwrites the earlier one instead of throwing,
		/// so lookup by name finds the last one while the index array still holds both.
		/// </summary>
		protected Dictionary<string, IEntityAttributeDefinition> MapAttributesByName(IList<IEntityAttributeDefinition> attributes)
		{
			var map = new Dictionary<string, IEntityAttributeDefinition>(attributes.Count, StringComparer.Ordinal);
			foreach (var attr in attributes)
			{
				map[attr.Name] = attr;
			}
			return map;
		}

		protected Dictionary<string, IEntityRelationship> MapRelationshipsByName(IList<IEntityRelationship> relationships)
		{
			var map = new Dictionary<string, IEntityRelationship>(relationships.Count, StringComparer.Ordinal);
			foreach (var rel in relationships)
			{
				map[rel.Name] = rel;
			}
			return map;
		}

		public string Name { get; }

		public string EntityName { get; }

		public IEntityAttributeDefinition this[int index] => this.GetAttribute(index);

		public IEntityAttributeDefinition? this[string name] => this.GetAttribute(name);

		public Type GetInstanceType() => typeof(TEntityInfo);

		/// <summary>
		/// An index outside the array returns null.
		/// </summary>
		public IEntityAttributeDefinition GetAttribute(int index)
		{
			// The unsigned cast folds both bounds checks into one: -1 becomes 4294967295, which is
			// never below the length, so negative and too-large indexes both return null.
			return (uint) index < (uint) m_fieldsByIndex.Length ? m_fieldsByIndex[index] : null;
		}

		public IEntityAttributeDefinition? GetAttribute(string name)
		{
			return m_fieldsByName.GetValueOrDefault(name);
		}

		/// <summary>
		/// Returns the attribute's own Index property, not its array position. Unknown names throw
		/// instead of returning -1.
		/// </summary>
		public int GetAttributeIndex(string name)
		{
			if (m_fieldsByName.TryGetValue(name, out var def)) return def.Index;
			throw new ArgumentException("Invalid attribute name", nameof(name));
		}

		/// <summary>
		/// Returns the backing array itself, so callers see, and can write into, the same array
		/// that lookup by index uses.
		/// </summary>
		public IList<IEntityAttributeDefinition> GetAttributes()
		{
			return m_fieldsByIndex;
		}

		public ICollection<IEntityRelationship> GetRelationships()
		{
			return m_relationshipsByName.Values;
		}

		public IEqualityComparer<TEntityInfo> Comparer => EntityComparer<TEntityInfo>.DefaultComparer;

	}

}
