/*
 * Holds one user's session on a queue as a mutable record: its id, domain and login, billing code,
 * job-or-panel flag, last-used instant, and a flag that both value constructors start as true.
 */
namespace Renvolia.WES
{
	using NodaTime;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using System.Diagnostics;

	[DebuggerDisplay("Id={" + nameof(WesActiveSession.Id) + "}, User={" + nameof(WesActiveSession.Domain) + "}\\{" + nameof(WesActiveSession.Login) + "}, Code={" + nameof(WesActiveSession.BillingCode) + "}")]
	public sealed class WesActiveSession
	{
		public int Id { get; set; }
		public string Domain { get; set; }
		public string Login { get; set; }
		public bool JobSession { get; set; }
		public Instant LastUsed { get; set; }
		public string BillingCode { get; set; }
		public bool KmFirstCounterRequest { get; set; }

		/// <summary>
		/// Leaves every property at its default, so KmFirstCounterRequest starts false here, unlike
		/// in the other two constructors.
		/// </summary>
		public WesActiveSession()
		{
		}

		/// <summary>
		/// Takes Domain, Login and BillingCode from the token's Domain, Name and Code.
		/// </summary>
		public WesActiveSession(int sessionId, Token userToken, bool jobSession, Instant now)
		{
			this.Id = sessionId;
			this.Domain = userToken.Domain;
			this.Login = userToken.Name;
			this.BillingCode = userToken.Code;
			this.JobSession = jobSession;
			this.KmFirstCounterRequest = true;
			this.LastUsed = now;
		}

		public WesActiveSession(int sessionId, string domain, string user, string billingCode, bool jobSession, Instant now)
		{
			Contract.NotNullOrEmpty(user);

			this.Id = sessionId;
			this.Domain = domain;
			this.Login = user;
			this.BillingCode = billingCode;
			this.JobSession = jobSession;
			this.KmFirstCounterRequest = true;
			this.LastUsed = now;
		}

		public override string ToString()
		{
			// For id 12, a job session of DOM\bob with code X, this builds "Session #12 (JOB) :
			// DOM\bob [X] " and then LastUsed in parentheses.
			var s = new System.Text.StringBuilder(@"Session #").Append(this.Id)
				.Append(this.JobSession ? " (JOB) : " : " (PANEL) : ")
				.Append(this.Domain).Append(@"\").Append(this.Login);
			if (!string.IsNullOrEmpty(this.BillingCode))
			{
				s.Append(" [").Append(this.BillingCode).Append("] ");
			}
			s.Append('(').Append(this.LastUsed).Append(')');
			return s.ToString();
		}
	}
}
