namespace Renvolia.Web.Hosting.Authentication
{
	using System;
	using System.Security.Claims;

	/// <summary>Base class for authentication events of the HTTP request, with support for ticket validation</summary>
	/// <typeparam name="TOptions">Type of the options being validated</typeparam>
	public abstract class BaseValidatingTicketContext<TOptions> : BaseValidatingContext<TOptions>
	{
		protected BaseValidatingTicketContext(IDspWebContext context, TOptions options, AuthenticationTicket? ticket)
			: base(context, options)
		{
			this.Ticket = ticket;
		}

		/// <summary>Ticket containing the user identity and properties related to the authentication session</summary>
		public AuthenticationTicket? Ticket { get; private set; }

		/// <summary>Validate the request</summary>
		/// <remarks>The ticket can be omitted if the request is not part of an authentication response.</remarks>
		public bool Validated(AuthenticationTicket ticket)
		{
			// The ticket is replaced before the request is marked validated. The refresh-token
			// grant uses this to return a rebuilt ticket.
			this.Ticket = ticket;
			return this.Validated();
		}

		/// <summary>Validate the request</summary>
		public bool Validated(ClaimsIdentity identity)
		{
			// The existing ticket's properties are kept and only the identity is replaced. Without
			// a ticket, empty properties are used.
			var properties = this.Ticket?.Properties ?? new AuthenticationProperties();
			return this.Validated(new AuthenticationTicket(identity!, properties));
		}

		/// <summary>If true, an attempt must be made to apply additional time delay to prevent timing based oracle attack</summary>
		public bool FudgeTimings { get; set; }
	}
}
