/*
 * Bundles the outcome of an authentication attempt: an optional identity, always exposed as a
 * ClaimsIdentity, together with the required properties and description it came with.
 */
using System.Security.Claims;
using System.Security.Principal;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Hosting.Authentication
{
	public sealed class AuthenticateResult
	{
		public AuthenticateResult(IIdentity identity, AuthenticationProperties properties, AuthenticationDescription description)
		{
			Contract.NotNull(properties, nameof(properties));
			Contract.NotNull(description, nameof(description));
			if (identity != null)
			{
				var id = identity as ClaimsIdentity;
				// An identity that is not already a ClaimsIdentity is wrapped in a new one. A null
				// identity leaves Identity null.
				Identity = id ?? new ClaimsIdentity(identity);
			}
			Properties = properties;
			Description = description;
		}

		public AuthenticationDescription Description { get; private set; }

		public ClaimsIdentity Identity { get; private set; }

		public AuthenticationProperties Properties { get; private set; }
	}
}
