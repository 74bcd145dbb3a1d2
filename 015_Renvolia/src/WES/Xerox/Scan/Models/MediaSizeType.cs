namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the MediaSizeType element of a scan job ticket, written by its member name.</summary>
	public enum MediaSizeType
	{
		Value,
		Mixed,
		ISO_A3SEF,
		ISO_A4LEF,
		ISO_A4SEF,
		ISO_A5LEF,
		ISO_A5SEF,
		ISO_A6LEF,
		ISO_A6SEF,
		ISO_B4SEF,
		ISO_B5SEF,
		ISO_B5LEF,
		ISO_216x315SEF,
		ISO_216x335SEF,
		ISO_B6SEF
	}
}
