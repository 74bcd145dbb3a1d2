namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Content elements by their ContentNumber, for the visitors that handle only some of them</summary>
	public enum XpsContentElementType
	{
		SolidColorBrushContent = XpsSolidColorBrushContent.UniqueNumber,
		ImageBrushContent = XpsImageBrushContent.UniqueNumber,
		GlyphsContent = XpsGlyphsContent.UniqueNumber,
		PathContent = XpsPathContent.UniqueNumber,
		ResourceDictionaryContent = XpsResourceDictionaryContent.UniqueNumber,
	}
}
