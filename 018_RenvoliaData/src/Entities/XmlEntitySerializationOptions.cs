/*
 * Flags for XML output that can be combined with bitwise OR; Default sets none.
 */
namespace Renvolia.Data.Entities
{
	using System;

	[Flags]
	public enum XmlEntitySerializationOptions
	{
		Default = 0x00,
		NewLine = 0x01,
		Identation = 0x02
	}
}
