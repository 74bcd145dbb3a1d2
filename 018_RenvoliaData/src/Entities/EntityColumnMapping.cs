/*
 * Pairs an entity attribute with a column name and a DbType, all fixed once in the constructor and
 * read-only afterwards.
 */
using System.Data;
using System.Diagnostics;

namespace Renvolia.Data.Entities
{
	[DebuggerDisplay("{Type} {Name} [{Field.Index}, {Field.Name}]")]
	public sealed class EntityColumnMapping
	{
		public EntityColumnMapping(IEntityAttributeDefinition field, string name, DbType type)
		{
			this.Field = field;
			this.Name = name;
			this.Type = type;
		}

		public IEntityAttributeDefinition Field { get; }

		public string Name { get; }

		public DbType Type { get; }
	}
}
