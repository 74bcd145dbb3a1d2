namespace Renvolia.Web
{
	/// <summary>HTTP method of a request, as decoded by <see cref="HttpParser.DecodeHttpVerb"/></summary>
	/// <remarks>Each verb has the bit of the same name in <see cref="HttpVerbs"/>, so that a verb can be cast to the flags.</remarks>
	public enum HttpVerb
	{
		/// <summary>No verb specified</summary>
		None = 0,
		GET = 1,
		HEAD = 2,
		POST = 4,
		PUT = 8,
		DELETE = 16,
		PATCH = 32,
		OPTIONS = 64,
		PROPFIND = 128,
		PROPPATCH = 256,
		MKCOL = 512,
		COPY = 1024,
		MOVE = 2048,
		/// <summary>Method that is not supported</summary>
		Invalid = -1,
	}

}
