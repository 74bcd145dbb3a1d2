namespace Renvolia.Web.Hosting.Authentication.Headers.Packages
{
	using System.Security.Claims;

	/// <summary>"Authorization: Plain ID="user" PWD="password"" (as the servers' own clients send it) or "Plain user:password", the credentials in clear (for connections already secured)</summary>
	public class HttpPlainSchemePackage : HttpSchemePackage
	{
		public HttpPlainSchemePackage()
			: base("Plain")
		{ }

		protected override ClaimsIdentity ReadCredentials(string parameter)
		{
			if (parameter.StartsWith("ID=", System.StringComparison.OrdinalIgnoreCase))
				return new UserNamePasswordIdentity(HttpHeader.GetTokenAttribute(parameter, "ID", string.Empty), HttpHeader.GetTokenAttribute(parameter, "PWD", string.Empty), this.Scheme);
			return SplitCredentials(parameter, this.Scheme);
		}

		/// <summary>Identity of "user:password" (the password may hold ':'), or null without ':' or user</summary>
		internal static ClaimsIdentity SplitCredentials(string credentials, string scheme)
		{
			int p = credentials.IndexOf(':');
			if (p <= 0) return null;
			return new UserNamePasswordIdentity(credentials.Substring(0, p), credentials.Substring(p + 1), scheme);
		}
	}

}
