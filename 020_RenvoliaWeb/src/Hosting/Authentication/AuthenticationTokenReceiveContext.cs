/*
 * Carries a received token string through token handling. Handlers fill in the ticket either by
 * unprotecting serialized data with the supplied format or by setting a ticket directly.
 */
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Hosting.Authentication
{
	public class AuthenticationTokenReceiveContext : BaseContext
	{
		public AuthenticationTokenReceiveContext(IDspWebContext context, ISecureDataFormat<AuthenticationTicket> secureDataFormat, string token)
			: base(context)
		{
			Contract.NotNull(secureDataFormat, nameof(secureDataFormat));
			Contract.NotNull(token, nameof(token));

			this.SecureDataFormat = secureDataFormat;
			this.Token = token;
		}

		public string Token { get; protected set; }
		/// <summary>
		/// Stays null until DeserializeTicket or SetTicket runs. DeserializeTicket stores whatever
		/// Unprotect returns.
		/// </summary>
		public AuthenticationTicket Ticket { get; protected set; }
		protected ISecureDataFormat<AuthenticationTicket> SecureDataFormat { get; set; }

		public void DeserializeTicket(string protectedData)
		{
			Contract.NotNull(protectedData, nameof(protectedData));
			this.Ticket = this.SecureDataFormat.Unprotect(protectedData);
		}

		public void SetTicket(AuthenticationTicket ticket)
		{
			Contract.NotNull(ticket, nameof(ticket));
			this.Ticket = ticket;
		}
	}
}
