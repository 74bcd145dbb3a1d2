namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Scan resolution in dots per inch, horizontal by vertical, as SerializableResolution writes it.</summary>
	public enum Resolution
	{
		R72X72,
		R100X100,
		R150X150,
		R200X100,
		R200X200,
		R300X300,
		R400X400,
		R600X600
	}
}
