/*
 * Defines the contexts and event hooks used when SSPI authentication completes a handshake or hits
 * an exception. The handler passes a Windows identity in a validate context, and a hook accepts it
 * by calling Validated with a ticket or a claims identity, which sets Ticket. The events class
 * forwards each call to a replaceable delegate that defaults to doing nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Hosting.Authentication.Sspi
{
	public sealed class SspiExceptionContext : ExceptionBaseContext<SspiAuthenticationOptions>
	{
		public SspiExceptionContext(IDspWebContext context, SspiAuthenticationOptions options, Exception exception, AuthenticationTicket ticket)
			: base(context, options, exception, ticket)
		{
		}
	}

	public sealed class SspiValidateIdentityContext : BaseValidatingContext<SspiAuthenticationOptions>
	{
		public SspiValidateIdentityContext(IDspWebContext context, SspiAuthenticationOptions options, System.Security.Principal.WindowsIdentity identity, AuthenticationProperties properties)
			: base(context, options)
		{
			Contract.NotNull(identity, nameof(identity));

			this.Identity = identity;
			// A null properties argument is replaced by an empty set.
			this.Properties = properties ?? new AuthenticationProperties();
		}

		public System.Security.Principal.WindowsIdentity Identity { get; private set; }

		public AuthenticationProperties Properties { get; private set; }

		public AuthenticationTicket Ticket { get; private set; }

		public string UserSid => this.Identity.User.ToString();

		/// <summary>Convert the raw security identifier of the user into the name of the user and the domain of the user</summary>
		public System.Collections.Generic.List<string> TranslateGroups()
		{
			// Translate maps each group SID to an NTAccount, whose Value is the account name added
			// to the list.
			var claims = this.Identity.Groups.Translate(typeof(System.Security.Principal.NTAccount));
			var names = new System.Collections.Generic.List<string>(claims.Count);
			foreach (var i in claims)
			{
				names.Add(i.Value);
			}
			return names;
		}

		/// <summary>Sets a valid ticket to return to the user</summary>
		public bool Validated(AuthenticationTicket ticket)
		{
			Contract.NotNull(ticket, nameof(ticket));
			this.Ticket = ticket;
			// The ticket is stored before the context is marked validated, so the handler can read
			// Ticket once IsValidated is true.
			return this.Validated();
		}

		/// <summary>Sets a valid identity to return to the user</summary>
		/// <param name="identity">Claims identity to send back to the user</param>
		public bool Validated(System.Security.Claims.ClaimsIdentity identity)
		{
			Contract.NotNull(identity, nameof(identity));
			// Reuses the properties of a ticket already set on this context; otherwise it starts
			// with an empty set.
			var props = this.Ticket != null ? this.Ticket.Properties : new AuthenticationProperties();
			return this.Validated(new AuthenticationTicket(identity, props));
		}
	}

	public class SspiAuthenticationEvents : ISspiAuthenticationEvents
	{

		public SspiAuthenticationEvents()
		{
			// Both hooks default to no-ops, so Exception and ValidateIdentity can be called
			// without any handler being assigned.
			this.OnValidateIdentity = static (_, _) => Task.CompletedTask;
			this.OnException = static _ => { };
		}

		public Action<SspiExceptionContext> OnException { get; set; }

		public Func<SspiValidateIdentityContext, CancellationToken, Task> OnValidateIdentity { get; set; }

		public virtual void Exception(SspiExceptionContext context)
		{
			this.OnException(context);
		}

		public virtual Task ValidateIdentity(SspiValidateIdentityContext context, CancellationToken ct)
		{
			// Cancellation is checked before the hook runs, and the hook receives the same token.
			ct.ThrowIfCancellationRequested();
			return this.OnValidateIdentity(context, ct);
		}

	}
}
