/*
 * Reads Basic credentials by decoding the base64 header parameter as UTF-8 and splitting it at the
 * first colon.
 */
namespace Renvolia.Web.Hosting.Authentication.Headers.Packages
{
	using System;
	using System.Security.Claims;
	using System.Text;

	/// <summary>"Authorization: Basic base64(user:password)" (RFC 7617)</summary>
	public class HttpBasicSchemePackage : HttpSchemePackage
	{
		public HttpBasicSchemePackage()
			: base("Basic")
		{ }

		protected override ClaimsIdentity ReadCredentials(string parameter)
		{
			string decoded;
			try
			{
				decoded = Encoding.UTF8.GetString(Convert.FromBase64String(parameter));
			}
			catch (FormatException)
			{
				// Text that is not valid base64 gives no identity, so the handler goes on to the
				// next package.
				return null;
			}
			return HttpPlainSchemePackage.SplitCredentials(decoded, this.Scheme);
		}
	}

}
