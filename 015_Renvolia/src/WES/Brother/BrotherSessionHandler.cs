namespace Renvolia.WES.Brother
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Security;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Authentication.LDAP;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Queues = Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.HAL;

	/// <summary>
	/// Per-queue Brother session: tracks self-registration state and encodes or decodes account
	/// aliases.
	/// </summary>
	public class BrotherSessionHandler : WesDeviceSessionHandler
	{
		#region Private Static Fields..

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "BrotherSessionHandler");

		#endregion

		private readonly SeededPukCodeAlgorithm m_pukCodeAlgo;

		protected BrotherSessionHandler(Queues.JobQueue queue, string netPodId, BrotherWesInstance instance)
			: base(queue, netPodId, instance)
		{
			// The seed comes from the FNV-1 hash of the queue id, so a queue keeps the same seed
			// across restarts. Aliases decode only with the seed they were made with.
			m_pukCodeAlgo = new SeededPukCodeAlgorithm((int) (Renvolia.IO.Hashing.Fnv1Hash32.FromString(queue.Id)), true);
		}

		public static BrotherSessionHandler CreateFromQueue(Queues.JobQueue queue, BrotherWesInstance instance)
		{
			Contract.NotNull(queue);
			return new BrotherSessionHandler(queue, queue.Id, instance);
		}

		#region Public Properties...

		public override InstanceType Type => InstanceType.WesBrother;

		public override bool CanInitiateLogin => true;

		public override bool CanLimitFeatures => true;

		public override bool IsDeviceConnected
		{
			// The Brother WES does not send a tcp connexion but HTTP. It is not able to sent a ligth device connexion / disconnexion
			get { if (LastAction == DateTime.MinValue) return false; return true; } 
		}

		#endregion

		#region Session

		public override Task EndCurrentSessionAsync(CancellationToken ct)
		{
			// Self-registration state is cleared before the base class ends the session.
			SelfRegCardId = null;
			SelfRegSession = false;

			return base.EndCurrentSessionAsync(ct);
		}

		/// <summary> Brother native device handler </summary>
		public BrotherDevice BrotherDevice { get; private set; }

		public void CreateDeviceIfMissing()
		{
			// culture will change on updates by ClientInfo of a copy / scan
			if (string.IsNullOrEmpty(Culture)) Culture = WesInstance.LanguageCode;

			// An existing device re-reads its configuration only when it reports that it needs to.
			if (BrotherDevice is not null)
			{ // Check for Heart reconnect --> readConfiguration
				if (BrotherDevice.NeedToReadConfiguration(this)) BrotherDevice.ReadConfiguration(this);
			}
			else
			{ // No handler
				if (Sioux.IsWarning) Sioux.Warning("BrotherDevice is missing, it will be restored with last known or default values. (The device has not rebooted since the queue/Watchdoc service has been restarted).");

				// Create default
				BrotherDevice = new BrotherDevice(this);
			}
		}

		#endregion

		#region Self Registration...

		/// <summary> Get when a self registration sequence has been made </summary>
		public bool SelfRegSession { get; private set; }

		/// <summary> CardId used for Registration </summary>
		public string? SelfRegCardId { get; private set; }

		/// <summary> Flag card-id from IC Card reader </summary>
		/// <param name="cardId"></param>
		public void SelfRegRegisterCardId(string cardId)
		{
			SelfRegSession = true;
			SelfRegCardId = cardId;
		}

		/// <summary> Flag a new session to start </summary>
		public void SelfRegBeginNewSession()
		{
			SelfRegSession = false;
			SelfRegCardId = null;
		}

		/// <summary> Clear card id for tests </summary>
		public void SelfRegClearCardId()
		{
			SelfRegCardId = null;
		}

		#endregion

		#region Generate and Decode alias ...

		/// <summary> GenerateAlias </summary>
		/// <param name="token"></param>
		/// <param name="length"></param>
		internal string GenerateAlias(Token token, int length)
		{
			// Without a SID the name is cut to length and sent plain. With no "##" prefix,
			// DecodeAlias returns it unchanged. length applies only to this fallback.
			if (string.IsNullOrEmpty(token.Sid))
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot generate alias for account[" + token.Account + "], token does not contains SID, probably invalid directory type...");
				return token.Name!.Length > length ? token.Name.Substring(0, length) : token.Name;
			}

			// The "##" prefix is what marks an alias for DecodeAlias and ParseAccounting.
			return "##" + m_pukCodeAlgo.ToPukCode(token.Sid, token.Account);
		}

		/// <summary> DecodeAlias </summary>
		/// <param name="alias"></param>
		internal (string Account, string Domain) DecodeAlias(string alias)
		{
			Contract.NotNullOrEmpty(alias);

			// Plain names pass through with the keyboard domain.
			if (!alias.StartsWith("##", StringComparison.Ordinal)) return (alias, WesInstance.KeyboardDomain);

			alias = alias.Substring(2);

			string domain = WesInstance.KeyboardDomain;

			// An aliased directory is followed one level only.
			var queueDirectory = Context.Directories[domain];
			if (queueDirectory?.AliasedDirectory is not null)
			{
				queueDirectory = Context.Directories[queueDirectory.AliasedDirectory];
			}

			if (queueDirectory is null)
			{
				if (Sioux.IsError) Sioux.Error($"Queue[{QueueId}] Cannot find keyboard directory {domain}");
				return (alias, WesInstance.KeyboardDomain);
			}

			List<UserDirectory>? directories = null!;
			if (queueDirectory.Authority is MetaAuthority)
			{
				directories = MetaAuthority.GetSubDirectories(queueDirectory);
			}
			else
			{
				directories = new() { queueDirectory };
			}

			// Only Microsoft LDAP directories can decode, and the first that maps to an account
			// wins. If none does, the alias without its prefix is returned with the keyboard
			// domain.
			foreach (var dir in directories)
			{
				if (dir.Authority is MicrosoftLDAPAuthority ldapAuth)
				{
					// compute a pukcode to compare with the xmlpuck of the user's entry
					string sid = m_pukCodeAlgo.ToUserSid(alias, ldapAuth.GetDomainSid(dir), out int code);

					// the pukcode is compared to the one retrieved on every LdapEntry ie on every local user of the dir entered at the construction of ldapAuth

					if (!string.IsNullOrEmpty(sid))
					{
						// compare to alias and return found user
						string account = ldapAuth.MapDecodedPukToUser(dir, m_pukCodeAlgo, alias, sid, code, true, "objectSID", out string? scookey, out bool isInCache);
						if (!string.IsNullOrEmpty(account))
						{
							return (account, dir.Id);
						}
					}
				}
			}

			return (alias, WesInstance.KeyboardDomain);
		}

		#endregion
	}
}
