namespace Renvolia.Printing.Ipp
{
	using System;

	/// <summary>Bits of "printer-type", the CUPS summary of a printer's capabilities</summary>
	[Flags]
	public enum IppPrinterType
	{
		Remote = 0x2,
		BlackAndWhite = 0x4,
		Color = 0x8,
		Duplex = 0x10,
		Small = 0x1000,
		Medium = 0x2000,
		Mfp = 0x4000000,
	}
}
