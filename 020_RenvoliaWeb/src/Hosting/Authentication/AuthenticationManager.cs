namespace Renvolia.Web.Hosting.Authentication
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Authentication settings of a web application</summary>
	public class AuthenticationManager
	{
		/// <summary>When the requests are authenticated</summary>
		public DspAuthenticationMode AuthenticationMode { get; set; } = DspAuthenticationMode.Default;

		/// <summary>First plug-in of the chain that authenticates the requests, or null if there is none</summary>
		public AuthenticationPlugin Handler { get; set; }

		/// <summary>Adds a plug-in at the end of the chain</summary>
		public AuthenticationManager Use(AuthenticationPlugin plugin)
		{
			Contract.NotNull(plugin, nameof(plugin));
			if (this.Handler == null)
			{
				this.Handler = plugin;
			}
			else
			{
				var last = this.Handler;
				while (last.Next != null) last = last.Next;
				last.Next = plugin;
			}
			return this;
		}
	}

}
