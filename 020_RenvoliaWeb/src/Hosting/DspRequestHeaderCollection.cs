/*
 * Request headers, created with no denied names and the base flag set to true.
 */
namespace Renvolia.Web.Hosting
{
	public sealed class DspRequestHeaderCollection : HttpHeaderCollection
	{
		public DspRequestHeaderCollection()
			: base(null, true)
		{
		}
	}
}
