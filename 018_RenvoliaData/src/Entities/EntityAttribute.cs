/*
 * Describes one typed attribute of an entity: its position, name, maximum length and a flags value
 * that the Is... properties test bit by bit. The CLR type comes from the generic argument, and
 * Cast turns an untyped value into that type.
 */
using System;
using System.Diagnostics;

namespace Renvolia.Data.Entities
{

	[DebuggerDisplay("Index={Index}, Name={Name}, MaxLen={MaxLength}, Properties={Properties}")]
	public sealed class EntityAttribute<TValue> : IEntityAttributeDefinition
	{
		public EntityAttribute(int index, string name, EntityAttributeProperties properties = EntityAttributeProperties.Default, int maxLength = 0)
		{
			this.Index = index;
			this.Name = name;
			this.Properties = properties;
			this.MaxLength = maxLength;
		}

		public int Index { get; }

		public string Name { get; }

		public Type Type => typeof(TValue);

		public EntityAttributeProperties Properties { get; }

		public bool IsPrimaryKey => ((this.Properties & EntityAttributeProperties.PrimaryKey) != 0);

		public bool IsNullable => ((this.Properties & EntityAttributeProperties.Nullable) != 0);

		public int MaxLength { get; }

		public bool IsFixedSize => ((this.Properties & EntityAttributeProperties.FixedSize) != 0);

		public bool IsAscii => ((this.Properties & EntityAttributeProperties.AsciiString) != 0);

		public bool IsEnum => ((this.Properties & EntityAttributeProperties.EnumValue) != 0);

		[DebuggerStepThrough]
		public TValue Cast(object? value)
		{
			// A null input gives default(TValue), so it becomes 0 or false for value types. Any
			// other value must already be a TValue, or the cast throws InvalidCastException.
			return value != null ? (TValue) value : default!;
		}

		public override string ToString() => this.Name;
	}

}
