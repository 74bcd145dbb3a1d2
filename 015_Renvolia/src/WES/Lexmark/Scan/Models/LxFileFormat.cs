namespace Renvolia.WES.Lexmark.Scan.Models
{
	/// <summary>Values of the LxFileFormat scan setting, keyed by their int codes in the reverse lookup table.</summary>
	public enum LxFileFormat
	{
		e_TIFF,
		e_JPEG,
		e_PDF,
		e_RAW,
		e_SECURE_PDF,
		e_XPS,
		e_TXT,
		e_RTF,
		e_DOCX
	}
}
