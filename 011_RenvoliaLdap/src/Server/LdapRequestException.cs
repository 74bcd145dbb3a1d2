/*
 * Exceptions for LDAP requests the server could not serve, carrying the raw request bytes in
 * LdapRequestData for logging. DspLdapServer.ProcessReceive throws the three subclasses for the
 * invalid, unsupported and failed request states after answering, and its own catch logs them.
 */
using System;

namespace Renvolia.Ldap.Server
{
	public class LdapRequestException : Exception
	{
		public LdapRequestException() { }

		/// <summary>
		/// Passes a null data array, so LdapRequestData stays null.
		/// </summary>
		public LdapRequestException(string message) : this(message, null) { }

		public LdapRequestException(string message, byte[] data)
			: base(message)
		{
			LdapRequestData = data;
		}

		/// <summary>
		/// Set only by the constructor and by derived classes.
		/// </summary>
		public virtual byte[] LdapRequestData { get; protected set; }
	}

	public class InvalidLdapRequestException : LdapRequestException
	{
		public InvalidLdapRequestException(string message) : this(message, null) { }

		public InvalidLdapRequestException(string message, byte[] data)
			: base(message, data)
		{
		}
	}

	public class NotSupportedLdapRequestException : LdapRequestException
	{
		public NotSupportedLdapRequestException(string message) : this(message, null) { }

		public NotSupportedLdapRequestException(string message, byte[] data)
			: base(message, data)
		{
		}
	}

	public class LdapRequestOperationException : LdapRequestException
	{
		public LdapRequestOperationException() { }

		public LdapRequestOperationException(string message) : this(message, null) { }

		public LdapRequestOperationException(string message, byte[] data)
			: base(message, data)
		{
		}
	}
}
