/*
 * Three request objects handed to the authentication handlers for challenge, sign-in and sign-out.
 * Each holds what is asked: the types or identities, plus properties that may be null. Each also
 * collects in Accepted the authentication types of the handlers that took part, in the order in
 * which they call Accept. The list only grows, so a type accepted twice appears twice.
 */
namespace Renvolia.Web.Hosting.Authentication
{
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;

	/// <summary>Request that the handlers of some authentication types challenge the client</summary>
	public sealed class ChallengeContext
	{
		private readonly List<string> m_accepted = new List<string>();

		public ChallengeContext(IEnumerable<string> authenticationTypes, JsonObject properties)
		{
			Contract.NotNull(authenticationTypes, nameof(authenticationTypes));
			this.AuthenticationTypes = authenticationTypes;
			// Properties may be null; only the types are checked.
			this.Properties = properties;
		}

		public IEnumerable<string> AuthenticationTypes { get; }

		public JsonObject Properties { get; }

		public IEnumerable<string> Accepted => m_accepted;

		/// <summary>
		/// The description argument is not stored; only the type goes into Accepted.
		/// </summary>
		public void Accept(string authenticationType, JsonObject description) => m_accepted.Add(authenticationType);
	}

	/// <summary>Request that the handlers of the identities' authentication types sign the user in</summary>
	public sealed class SignInContext
	{
		private readonly List<string> m_accepted = new List<string>();

		public SignInContext(IEnumerable<System.Security.Claims.ClaimsIdentity> identities, JsonObject properties)
		{
			Contract.NotNull(identities, nameof(identities));
			this.Identities = identities;
			this.Properties = properties;
		}

		public IEnumerable<System.Security.Claims.ClaimsIdentity> Identities { get; }

		public JsonObject Properties { get; }

		public IEnumerable<string> Accepted => m_accepted;

		/// <summary>
		/// As in ChallengeContext, the description is dropped.
		/// </summary>
		public void Accept(string authenticationType, JsonObject description) => m_accepted.Add(authenticationType);
	}

	/// <summary>Request that the handlers of some authentication types sign the user out</summary>
	public sealed class SignOutContext
	{
		private readonly List<string> m_accepted = new List<string>();

		/// <summary>
		/// Sign-out carries no properties, only the types to sign out of.
		/// </summary>
		public SignOutContext(IEnumerable<string> authenticationTypes)
		{
			Contract.NotNull(authenticationTypes, nameof(authenticationTypes));
			this.AuthenticationTypes = authenticationTypes;
		}

		public IEnumerable<string> AuthenticationTypes { get; }

		public IEnumerable<string> Accepted => m_accepted;

		public void Accept(string authenticationType, JsonObject description) => m_accepted.Add(authenticationType);
	}

}
