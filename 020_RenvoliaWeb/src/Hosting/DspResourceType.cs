namespace Renvolia.Web.Hosting
{

	/// <summary>Kind of a resource served by a content provider</summary>
	public enum DspResourceType
	{
		/// <summary>A single file</summary>
		File,
		/// <summary>Several files compiled into one (scripts, styles)</summary>
		Bundle,
	}

}
