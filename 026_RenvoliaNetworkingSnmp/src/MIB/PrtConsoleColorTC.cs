namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the color of a console light</summary>
	public enum PrtConsoleColorTC
	{
		other = 1,
		unknown = 2,
		white = 3,
		red = 4,
		green = 5,
		blue = 6,
		cyan = 7,
		magenta = 8,
		yellow = 9,
		orange = 10,
	}

}
