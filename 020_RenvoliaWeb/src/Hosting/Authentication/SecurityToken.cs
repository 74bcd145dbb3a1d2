namespace Renvolia.Web.Hosting.Authentication
{
	using System;
	using System.Runtime;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>
	/// Abstract representation of Tokens. 
	/// </summary>
	public abstract class SecurityToken
	{
		/// <summary>
		/// Ten days below DateTime.MaxValue, so adding a span of up to ten days to it cannot
		/// overflow.
		/// </summary>
		internal static readonly DateTime MaxUtcDateTime = new DateTime(DateTime.MaxValue.Ticks - TimeSpan.TicksPerDay * 10, DateTimeKind.Utc);

		/// <summary>
		/// Gets the unique identifier of the security token.
		/// </summary>
		/// <remarks>Returns null if no id is associated with the token.</remarks>
		public abstract string Id { get; }

		/// <summary>
		/// Gets the first instant in time at which this security token is valid.
		/// </summary>
		public abstract DateTime ValidFromUtc { get; }

		/// <summary>
		/// Gets the last instant in time at which this security token is valid.
		/// </summary>
		public abstract DateTime ValidToUtc { get; }
	}

	public class UserNameSecurityToken : SecurityToken
	{
		private readonly string m_id;
		private readonly DateTime m_effectiveTimeUtc;

		/// <summary>
		/// Id is null and validity starts at the current UTC time.
		/// </summary>
		public UserNameSecurityToken(string userName, string password)
			: this(userName, password, null, DateTime.UtcNow)
		{
		}

		/// <summary>
		/// The user name must be non-empty; the password is stored unchecked and may be null or
		/// empty.
		/// </summary>
		public UserNameSecurityToken(string userName, string password, string id, DateTime effectiveTimeUtc)
		{
			Contract.NotNullOrEmpty(userName, nameof(userName));

			m_id = id;
			m_effectiveTimeUtc = effectiveTimeUtc;
			this.UserName = userName;
			this.Password = password;
		}

		public string UserName { get; private set; }

		public string Password { get; private set; }

		public override string Id => m_id;

		public override DateTime ValidFromUtc => m_effectiveTimeUtc;

		/// <summary>
		/// User-name tokens never expire: their end of validity is always MaxUtcDateTime.
		/// </summary>
		public override DateTime ValidToUtc => MaxUtcDateTime;
	}
}
