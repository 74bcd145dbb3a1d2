namespace Renvolia.Web.Hosting.Authentication.Headers
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Events raised by the header authentication</summary>
	public class HttpHeaderAuthenticationEvents
	{
		/// <summary>By default, every identity is rejected: the application decides who may enter</summary>
		public HttpHeaderAuthenticationEvents()
		{
			this.OnValidateIdentity = (context, ct) =>
			{
				context.Rejected();
				return Task.CompletedTask;
			};
		}

		/// <summary>Called with the ticket read from the request, to validate or reject it</summary>
		public Func<HttpHeaderValidateIdentityContext, CancellationToken, Task> OnValidateIdentity { get; set; }

		public virtual Task ValidateIdentity(HttpHeaderValidateIdentityContext context, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			return this.OnValidateIdentity(context, ct);
		}
	}

}
