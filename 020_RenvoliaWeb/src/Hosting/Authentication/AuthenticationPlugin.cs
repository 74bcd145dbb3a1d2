namespace Renvolia.Web.Hosting.Authentication
{
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Link of the chain of authentication plug-ins of an application (see <see cref="AuthenticationManager.Use"/>)</summary>
	public abstract class AuthenticationPlugin
	{
		/// <summary>Next plug-in of the chain, or null</summary>
		public AuthenticationPlugin Next { get; internal set; }

		/// <summary>Runs this plug-in, then the next ones, unless one of them returns a result to send instead of the response</summary>
		public async Task<DspResult> InvokeAsync(IDspWebContext context)
		{
			var result = await InvokeCoreAsync(context).ConfigureAwait(false);
			if (result != null || this.Next == null) return result;
			return await this.Next.InvokeAsync(context).ConfigureAwait(false);
		}

		protected abstract Task<DspResult> InvokeCoreAsync(IDspWebContext context);
	}

	/// <summary>Plug-in that creates a handler for each request</summary>
	public abstract class AuthenticationPlugin<TOptions> : AuthenticationPlugin
		where TOptions : AuthenticationOptions
	{
		protected AuthenticationPlugin(TOptions options)
		{
			Contract.NotNull(options, nameof(options));
			this.Options = options;
		}

		public TOptions Options { get; }

		protected abstract AuthenticationHandler<TOptions> CreateHandler();

		protected override Task<DspResult> InvokeCoreAsync(IDspWebContext context)
		{
			return CreateHandler().InitializeAsync(this.Options, context);
		}
	}

}
