namespace Renvolia.Web.Hosting.Authentication.Headers
{
	using System;
	using System.Net;
	using System.Threading.Tasks;

	/// <summary>Reads the credentials of the request with the first package that recognizes them, and keeps the ticket only if the application validates it</summary>
	internal sealed class HttpHeaderAuthenticationHandler : AuthenticationHandler<HttpHeaderAuthenticationOptions>
	{
		protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
		{
			foreach (var package in this.Options.Packages)
			{
				var identity = package.Authenticate(this.Context);
				if (identity == null) continue;

				var context = new HttpHeaderValidateIdentityContext(this.Context, this.Options, new AuthenticationTicket(identity, new AuthenticationProperties()));
				await this.Options.Events.ValidateIdentity(context, this.Cancellation).ConfigureAwait(false);
				// the first credentials found decide: rejected ones are not tried with another package
				return context.IsValidated ? context.Ticket : null;
			}
			return null;
		}

		protected override Task ApplyResponseChallengeAsync()
		{
			if (this.Response.StatusCode == HttpStatusCode.Unauthorized)
			{
				foreach (var package in this.Options.Packages)
				{
					var challenge = package.GetChallenge(this.Options.Realm);
					if (challenge != null) this.Response.Headers.Add("WWW-Authenticate", challenge);
				}
			}
			return Task.CompletedTask;
		}
	}

}
