/*
 * Enumerates the type tags of the binary entity format. Structural markers use high values from
 * 0xE0 up, and value tags are grouped by kind in lower ranges; every value fits in one byte.
 */
namespace Renvolia.Data.Entities
{
	using System;

	public enum BinaryType
	{
		// misc
		Null = 0x00,

		// entity
		EntityFull = 0xFE,
		EntityCompact = 0xFD,

		FieldName = 0xFC,
		EndOfEntity = 0xFB,

		/// <summary>
		/// Stream and Array each pair with an end marker that closes the nested section they open.
		/// </summary>
		Stream = 0xF0, // nested entity
		EndOfStream = 0xF1,

		Array = 0xE0,
		EndOfArray = 0xE1,

		// integers
		BooleanTrue = 0x10,
		BooleanFalse = 0x11,

		/// <summary>
		/// The Int_ and Long_ tags carry a width suffix, so one logical type can be tagged with
		/// several widths.
		/// </summary>
		Int_Byte = 0x20,
		Int_Int16 = 0x21,
		Int_Int32 = 0x22,

		Long_Byte = 0x30,
		Long_Int16 = 0x31,
		Long_Int32 = 0x32,
		Long_Int64 = 0x33,

		// reals
		Single = 0x40,
		Double = 0x41,

		// strings
		String = 0x50,

		// date/time
		DateTime = 0x60,
		TimeSpan = 0x61,

		// misc
		Guid = 0x70
	}
}
