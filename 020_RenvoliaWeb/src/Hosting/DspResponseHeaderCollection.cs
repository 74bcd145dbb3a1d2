/*
 * Response headers, created with a list of denied names and the base flag set to false.
 */
namespace Renvolia.Web.Hosting
{
	public sealed class DspResponseHeaderCollection : HttpHeaderCollection
	{
		/// <summary>
		/// Denied names passed to the base collection.
		/// </summary>
		private static readonly string[] DeniedResponseHeaders = new[]
			{
				"Connection",
				"Content-Encoding",
				"Content-Length",
				"Content-Type",
				"Cookie",
				"Date",
				"ETag",
				"Last-Modified",
				"Server",
				"Transfer-Encoding"
			};

		public DspResponseHeaderCollection()
			: base(DeniedResponseHeaders, false)
		{
		}
	}

}
