namespace Renvolia.WES.Lexmark.Scan.Models
{
	/// <summary>Values of the LxFileFormat scan setting, keyed by their int codes in the reverse lookup table.</summary>
	public enum LxFileFormat
	{
	}
}
