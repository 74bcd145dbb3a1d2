namespace Renvolia.WES.Scan.HP
{
	/// <summary>How the two sides of a duplex scan are assembled. The member names are the text sent and read on the wire; the code names none of the device's values, so none is declared.</summary>
	public enum ScanDuplexFormat
	{
	}
}
