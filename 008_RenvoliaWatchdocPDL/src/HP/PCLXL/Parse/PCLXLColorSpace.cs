namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Parse
{
	/// <summary>Values of the ColorSpace attribute</summary>
	public enum PCLXLColorSpace : byte
	{
		Gray = 1,
		RGB = 2,
	}
}
