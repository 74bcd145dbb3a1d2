/*
 * Sends a 302 redirect to a fixed location. It first clears any content type, so the redirect goes
 * out with no body type.
 */
namespace Renvolia.Web.Hosting
{
	using System.Diagnostics;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;

	[DebuggerDisplay("=> {m_location}")]
	public class DspRedirectResult : DspResult
	{
		private readonly string m_location;

		public DspRedirectResult(string location)
			: base(System.Net.HttpStatusCode.Found, null)
		{
			// A null location is rejected at construction, so ExecuteAsync always has a target to
			// send.
			Contract.NotNull(location);
			m_location = location;
		}

		public string Location => m_location;

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			response.ContentType = null; // we don't want any ContentType on redirects
			// Code and Message are defaulted (302 Found)
			return response.RedirectAsync(m_location, "Found", false);
		}

		public override string ToString()
		{
			return "302 -> " + m_location;
		}

	}

}
