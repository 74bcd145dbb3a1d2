namespace Renvolia.Web
{

	/// <summary>Compression of the body of dynamic content (server responses, or client requests and responses)</summary>
	public enum DspDynamicCompressionMode
	{
		/// <summary>Use the setting of the server (or application)</summary>
		Default = 0,
		/// <summary>Never compress</summary>
		None,
		/// <summary>Compress when it is expected to reduce the size</summary>
		Auto,
		/// <summary>Always compress</summary>
		Enabled,
		/// <summary>Accept every compression format</summary>
		All,
		/// <summary>Prefer Brotli</summary>
		Brotli,
		/// <summary>Prefer GZip</summary>
		PreferGZip,
	}

}
