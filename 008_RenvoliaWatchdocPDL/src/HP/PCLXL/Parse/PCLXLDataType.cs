/*
 * Tags that name the type of a PCL XL data value: the low nibble gives the element type (0 for
 * ubyte up to 5 for real32) and the high part gives the shape (C scalar, C8 array, D pair, E box).
 */
namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Parse
{
	/// <summary>PCL XL data type tags</summary>
	public enum PCLXLDataType : byte
	{
		ubyte = 0xC0,
		uint16 = 0xC1,
		uint32 = 0xC2,
		sint16 = 0xC3,
		sint32 = 0xC4,
		real32 = 0xC5,
		ubyte_array = 0xC8,
		uint16_array = 0xC9,
		uint32_array = 0xCA,
		sint16_array = 0xCB,
		sint32_array = 0xCC,
		real32_array = 0xCD,
		ubyte_xy = 0xD0,
		uint16_xy = 0xD1,
		uint32_xy = 0xD2,
		sint16_xy = 0xD3,
		sint32_xy = 0xD4,
		real32_xy = 0xD5,
		ubyte_box = 0xE0,
		uint16_box = 0xE1,
		uint32_box = 0xE2,
		sint16_box = 0xE3,
		sint32_box = 0xE4,
		real32_box = 0xE5,
	}
}
