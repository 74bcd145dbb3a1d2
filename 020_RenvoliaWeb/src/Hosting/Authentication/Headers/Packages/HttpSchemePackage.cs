namespace Renvolia.Web.Hosting.Authentication.Headers.Packages
{
	using System;
	using System.Security.Claims;

	/// <summary>Scheme of credentials of the header authentication ("Authorization: {Scheme} {parameter}")</summary>
	public abstract class HttpSchemePackage
	{
		protected HttpSchemePackage(string scheme)
		{
			this.Scheme = scheme;
		}

		/// <summary>Name of the scheme, as written in the Authorization header</summary>
		public string Scheme { get; }

		/// <summary>Identity read from the credentials of the request, or null if the request carries none of this scheme</summary>
		public virtual ClaimsIdentity Authenticate(IDspWebContext context)
		{
			var header = context.Request.Headers.Get("Authorization");
			if (string.IsNullOrWhiteSpace(header)) return null;
			header = header.Trim();
			if (header.Length <= this.Scheme.Length || header[this.Scheme.Length] != ' ' || !header.StartsWith(this.Scheme, StringComparison.OrdinalIgnoreCase)) return null;
			return ReadCredentials(header.Substring(this.Scheme.Length + 1).Trim());
		}

		/// <summary>Identity read from the parameter of the Authorization header, or null if it is malformed</summary>
		protected abstract ClaimsIdentity ReadCredentials(string parameter);

		/// <summary>Value of the WWW-Authenticate header that asks for this scheme, or null</summary>
		public virtual string GetChallenge(string realm)
		{
			return string.IsNullOrEmpty(realm) ? this.Scheme : this.Scheme + " realm=" + HttpHeader.EncodeValue(realm, true);
		}
	}

}
