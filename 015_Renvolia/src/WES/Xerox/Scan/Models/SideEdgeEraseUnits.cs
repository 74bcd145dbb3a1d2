namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the SideEdgeEraseUnits element of a scan job ticket, written by its member name.</summary>
	public enum SideEdgeEraseUnits
	{
		mm,
		inches
	}
}
