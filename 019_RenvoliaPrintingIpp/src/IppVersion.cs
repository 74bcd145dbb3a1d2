namespace Renvolia.Printing.Ipp
{
	/// <summary>Version of the IPP protocol, as encoded in a frame: major in the high byte, minor in the low byte</summary>
	public enum IppVersion : ushort
	{
		None = 0,
		Unknown = None,
		Ipp10 = 0x0100,
		Ipp11 = 0x0101,
		Ipp20 = 0x0200,
	}
}
