namespace Renvolia.Web.Hosting.Authentication
{
	using System;

	/// <summary>Base class for an exception on the web context</summary>
	/// <typeparam name="TOptions">Type of the options being validated</typeparam>
	public abstract class ExceptionBaseContext<TOptions> : BaseContext<TOptions>
	{
		protected ExceptionBaseContext(IDspWebContext context, TOptions options, Exception exception, AuthenticationTicket? ticket)
			: base(context, options)
		{
			this.Exception = exception;
			// Rethrow starts as true. A handler sets it to false to ask that the exception not be
			// rethrown.
			this.Rethrow = true;
			this.Ticket = ticket;
		}

		public Exception Exception { get; private set; }

		public bool Rethrow { get; set; }

		/// <summary>Authentication ticket</summary>
		public AuthenticationTicket? Ticket { get; set; }
	}
}
