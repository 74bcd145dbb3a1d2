namespace Renvolia.Data.Entities
{
	using System;

	/// <summary>Describes an Attribute (Field, Column) of an Entity</summary>
	public interface IEntityAttributeDefinition
	{
		/// <summary>Name of this attribute</summary>
		string Name { get; }

		/// <summary>Index of this attribute (0-based)</summary>
		int Index { get; }

		/// <summary>.NET runtime type of this attribute</summary>
		Type Type { get; }

		/// <summary>True if attribute is part of the primary key</summary>
		bool IsPrimaryKey { get; }

		/// <summary>True if attribute can contain a NULL value (or DBNULL since SQL is used as a storage backend)</summary>
		bool IsNullable { get; }

		/// <summary>Maximum length in chars of the attribute (when string), depends on subclass implementation</summary>
		int MaxLength { get; }

		/// <summary>True if atribute has a fixed length (if so, MaxLength returns this fixed value, False if attribute has a variable length)</summary>
		bool IsFixedSize { get; }

		/// <summary>True if attribute is an ANSI string (not UNICODE). Implies that IsFixedSize and IsString must also be true.</summary>
		bool IsAscii { get; }
	}

}
