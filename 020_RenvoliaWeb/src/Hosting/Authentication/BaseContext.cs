/*
 * Two base classes give authentication event contexts access to the web context and its request
 * and response. The generic one also holds a required options value.
 */
namespace Renvolia.Web.Hosting.Authentication
{
	using Renvolia.Diagnostics.Contracts;

	public abstract class BaseContext
	{
		protected BaseContext(IDspWebContext context)
		{
			Contract.NotNull(context, nameof(context));
			WebContext = context;
		}

		public IDspWebContext WebContext { get; }

		/// <summary>
		/// Request and Response are read from the web context on each access rather than cached.
		/// </summary>
		public DspWebRequest Request => this.WebContext.Request;

		public DspWebResponse Response => this.WebContext.Response;
	}

	public abstract class BaseContext<TOptions>
	{
		protected BaseContext(IDspWebContext context, TOptions options)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNullAllowStructs(options, nameof(options));

			WebContext = context;
			Options = options;
		}

		public IDspWebContext WebContext { get; }

		public TOptions Options { get; private set; }

		public DspWebRequest Request => this.WebContext.Request;

		public DspWebResponse Response => this.WebContext.Response;
	}
}
