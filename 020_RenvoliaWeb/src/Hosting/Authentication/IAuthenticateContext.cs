namespace Renvolia.Web.Hosting.Authentication
{
	using System.Collections.Generic;
	using System.Security.Claims;
	using Renvolia.Serialization.Json;

	/// <summary>Request to authenticate a web request for some authentication types</summary>
	public interface IAuthenticateContext
	{
		IEnumerable<string> AuthenticationTypes { get; }

		void Authenticated(ClaimsIdentity identity, JsonObject properties, JsonObject description);

		void NotAuthenticated(string authenticationType, JsonObject properties, JsonObject description);
	}

}
