namespace Renvolia.Data.Entities
{
	using System;

	/// <summary>
	/// Flags can be combined, for example PrimaryKey | FixedSize = 0x0A.
	/// </summary>
	[Flags]
	public enum EntityAttributeProperties
	{
		Default = 0x00,
		Nullable = 0x01,
		PrimaryKey = 0x02,
		ForeignKey = 0x04,
		FixedSize = 0x08,
		AsciiString = 0x10,
		EnumValue = 0x20
	}
}
