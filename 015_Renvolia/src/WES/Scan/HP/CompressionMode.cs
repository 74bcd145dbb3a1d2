namespace Renvolia.WES.Scan.HP
{
	/// <summary>Compression of a scanned PDF or XPS file. The member names are the text sent and read on the wire; the code names none of the device's values, so none is declared.</summary>
	public enum CompressionMode
	{
	}
}
