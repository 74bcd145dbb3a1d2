namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Parse
{
	/// <summary>Values of the ClipRegion attribute</summary>
	public enum PCLXLClipMode : byte
	{
		/// <summary>The interior of the path</summary>
		Normal = 0,
	}
}
