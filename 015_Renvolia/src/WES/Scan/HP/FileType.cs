namespace Renvolia.WES.Scan.HP
{
	/// <summary>File format of the scanned images. The member names are the text sent and read on the wire, as Pdf, Jpeg or Tiff.</summary>
	public enum FileType
	{
		Pdf,
		Jpeg,
		Tiff,
	}
}
