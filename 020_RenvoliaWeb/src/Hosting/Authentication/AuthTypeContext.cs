namespace Renvolia.Web.Hosting.Authentication
{
	using System.Collections.Generic;

	/// <summary>Collects the authentication types supported by the handlers of a request</summary>
	public sealed class AuthTypeContext
	{
		public List<AuthenticationDescription> Results { get; } = new List<AuthenticationDescription>();
	}

}
