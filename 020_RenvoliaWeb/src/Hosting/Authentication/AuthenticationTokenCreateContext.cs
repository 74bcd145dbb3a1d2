/*
 * Holds the ticket and the format that protects it for the create step of a token provider:
 * SerializeTicket only returns the ticket's protected text without storing it, and Token changes
 * only through SetToken or a derived class.
 */
namespace Renvolia.Web.Hosting.Authentication
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Holds a ticket for the create step; Token stays null until SerializeTicket or SetToken fills it</summary>
	public class AuthenticationTokenCreateContext : BaseContext
	{
		public AuthenticationTokenCreateContext(IDspWebContext context, ISecureDataFormat<AuthenticationTicket> secureDataFormat, AuthenticationTicket ticket)
			: base(context)
		{
			Contract.NotNull(secureDataFormat, nameof(secureDataFormat));
			Contract.NotNull(ticket, nameof(ticket));

			this.SecureDataFormat = secureDataFormat;
			this.Ticket = ticket;
		}

		public string Token { get; protected set; }

		public AuthenticationTicket Ticket { get; protected set; }

		protected ISecureDataFormat<AuthenticationTicket> SecureDataFormat { get; set; }

		public string SerializeTicket() => this.SecureDataFormat.Protect(this.Ticket);

		/// <summary>
		/// A null token is refused by the contract check, so this method never sets Token back to
		/// null.
		/// </summary>
		public void SetToken(string tokenValue)
		{
			Contract.NotNull(tokenValue, nameof(tokenValue));
			this.Token = tokenValue;
		}
	}

}
