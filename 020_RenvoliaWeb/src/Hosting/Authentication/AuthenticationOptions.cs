namespace Renvolia.Web.Hosting.Authentication
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Settings shared by the authentication plug-ins</summary>
	public abstract class AuthenticationOptions
	{
		protected AuthenticationOptions(string authenticationType)
		{
			Contract.NotNull(authenticationType, nameof(authenticationType));
			this.Description = new AuthenticationDescription(new Renvolia.Serialization.Json.JsonObject());
			this.AuthenticationType = authenticationType;
			this.AuthenticationMode = DspAuthenticationMode.Active;
		}

		/// <summary>Name of the authentication type (kept in the description)</summary>
		public string AuthenticationType
		{
			get => this.Description.AuthenticationType;
			set => this.Description.AuthenticationType = value;
		}

		/// <summary>Active: the plug-in authenticates every request. Passive: only when asked for its authentication type.</summary>
		public DspAuthenticationMode AuthenticationMode { get; set; }

		/// <summary>Description of the authentication type, given to the clients</summary>
		public AuthenticationDescription Description { get; set; }
	}

}
