namespace Renvolia.WES.Scan.HP
{
	/// <summary>Orientation of the scanned media. The member names are the text sent and read on the wire; the code names none of the device's values, so none is declared.</summary>
	public enum MediaOrientation
	{
	}
}
