namespace Renvolia.Data.Entities
{

	/// <summary>
	/// Compact writes values only, so the reader must already know the field order.
	/// </summary>
	public enum BinarySerializationMode
	{ 
		/// <summary>Serializes only the values for each entity</summary>
		Compact = 0,
		/// <summary>Includes also entity and field names</summary>
		Full = 1,
		/// <summary>Names that the generated statistics entities use for <see cref="Compact"/></summary>
		FastCompact = Compact,
		Smart = Compact,
		Internal = Compact
	}
}
