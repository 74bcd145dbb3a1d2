/*
 * Holds the identity, lease timing, group list and cached permission answers of one user, either
 * authenticated or anonymous. A token is built by Create, which marks it anonymous and sets Issued
 * and Expires from the configured lease time, or by the copy constructor, which copies most fields
 * of another token. Every boolean property reads or writes one bit of a single TokenFlags field
 * through HasFlag and UpdateFlag. Failed and ClearError keep the ErrorOccured bit in step with the
 * stored exception. Permission answers are stored in a dictionary that is created on the first
 * SetPermission and guarded by a lock on the token itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Text;
using Renvolia.Tools;

namespace Renvolia.Authentication
{
	[DebuggerDisplay("Account={Account}, Key={Key}, IP={IP}, Flags={m_flags}, UserId={InternalUserId}")]
	public sealed class Token
	{

		#region Constants...

		public const string SECRET_EXTERNAL_CLEARTEXT = "@";
		public const string SECRET_EXTERNAL_HASHED = "#";

		/// <summary>
		/// Reserved key values that IsValidKey rejects even though they are non-empty.
		/// </summary>
		public static readonly string KEY_INVALID = "invalid";
		public static readonly string KEY_UNAUTHORIZED = "unauthorized";

		#endregion

		/// <summary>
		/// Null on tokens made by Create; IsValidKey treats null, empty and the two reserved values
		/// as having no key.
		/// </summary>
		public string Key;
		public string Instance;

		/// <summary>Login ou address Email</summary>
		public string Account;

		/// <summary>Station de travail d'ou provient la demande</summary>
		public string Station;

		/// <summary>Mot de passe</summary>
		public string Password;

		/// <summary>Code de l'utilisateur</summary>
		public string Code;

		public string DynGroup;

		public string Queue;

		public string IP;

		public string Domain;

		/// <summary>Nom de l'utilisateur</summary>
		public string Name;

		/// <summary>Nom compose de l'utilisateur</summary>
		public string FullName;

		/// <summary>NickName de l'utilisateur</summary>
		public string NickName;

		/// <summary>Adresse email de l'utilisateur</summary>
		public string EMail;

		/// <summary>Code PUK</summary>
		public string PukCode;

		/// <summary>Code PIN</summary>
		public string PinCode;

		public string PrintPassword;

		public string AliasedAccount;

		public string AliasedDomain;

		/// <summary>ID interne de l'utilisateur</summary>
		public string InternalUserId;

		public string Sid;

		/// <summary>Le nom DNS de l'utilisateur</summary>
		public string DNS;

		/// <summary>La date d'émission</summary>
		public DateTime Issued;

		/// <summary>La date d'expiration</summary>
		public DateTime Expires;

		/// <summary>Delais d'extension du jeton</summary>
		public TimeSpan LeaseExtension;

		/// <summary>Liste des groupes auxquels appartient l'utilisateur</summary>
		public string[] Groups;

		public string AuthorityId;

		/// <summary>Chemin vers le dossier home de l'utilisateur</summary>
		public string HomeFolder;

		public string Culture;

		public DateTime DateCache;

		#region Constructors...

		/// <summary>Private constructor</summary>
		private Token()
		{
			//note: c'est le role de 'Create()' de creer les tokens
		}

		/// <summary>Clone un existing token</summary>
		public Token(Token token):this()
		{
			Contract.NotNull(token, nameof(token));

			// Key, DynGroup, PrintPassword, InternalUserId, Sid, DateCache and the cached
			// permissions are not copied, so they start at their defaults in the new token. Groups
			// is copied by reference, but AddGroups on either token replaces the array rather than
			// changing it, so the two tokens stay independent.
			m_flags = token.m_flags;
			m_error = token.m_error;
			Instance = token.Instance;
			Account = token.Account;
			Station = token.Station;
			Password = token.Password;
			Code = token.Code;
			Queue = token.Queue;
			IP = token.IP;
			Domain = token.Domain;
			Name = token.Name;
			FullName = token.FullName;
			NickName = token.NickName;
			EMail = token.EMail;
			PukCode = token.PukCode;
			PinCode = token.PinCode;
			DNS = token.DNS;
			Issued = token.Issued;
			Expires = token.Expires;
			LeaseExtension = token.LeaseExtension;
			Groups = token.Groups;
			AuthorityId = token.AuthorityId;
			AliasedAccount = token.AliasedAccount;
			AliasedDomain = token.AliasedDomain;
			Culture = token.Culture;
			HomeFolder = token.HomeFolder;
		}

		/// <summary>Create un anonymous token</summary>
		public static Token Create(string culture = null)
		{
			// The lease is read once, so Expires minus Issued always equals LeaseExtension; both
			// times are local time.
			var now = DateTime.Now;
			var leaseTime = DefaultLeaseTime;

			var token = new Token
			{
				Key = null, // aucune cle
				IsAnonymous = true,
				Name = string.Empty,
				FullName = string.Empty,
				Issued = now,
				Expires = now.Add(leaseTime),
				LeaseExtension = leaseTime,
				Culture = culture
			};
			return token;
		}

		#endregion

		#region Public properties...

		#region Flags...

		/// <summary>
		/// Single bit field behind every boolean property below; the copy constructor copies it as
		/// a whole and ToString prints it when it is non-zero.
		/// </summary>
		private TokenFlags m_flags;
		private Exception m_error;

		public TokenFlags Flags
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_flags; }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set	{ m_flags = value; }
		}

		public bool IsGroup
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.Group); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set	{ UpdateFlag(TokenFlags.Group, value); }
		}

		public bool IsAliased
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.Aliased); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { UpdateFlag(TokenFlags.Aliased, value); }
		}

		public bool AccountDisabled
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.AccountDisabled); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { UpdateFlag(TokenFlags.AccountDisabled, value); }
		}

		public bool AccountExpired
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get	{ return HasFlag(TokenFlags.AccountExpired); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { UpdateFlag(TokenFlags.AccountExpired, value); }
		}

		public bool IsAnonymous
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.Anonymous); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set	{ UpdateFlag(TokenFlags.Anonymous, value); }
		}

		public bool IsAdmin
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.IsAdmin); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set	{ UpdateFlag(TokenFlags.IsAdmin, value); }
		}

		public bool IsTrusted
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.Trusted); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { UpdateFlag(TokenFlags.Trusted, value); }
		}

		public bool FromSource
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.FromSource); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { UpdateFlag(TokenFlags.FromSource, value); }
		}

		public bool FromCache
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.FromCache); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { UpdateFlag(TokenFlags.FromCache, value); }
		}

		public bool FromExpiredData
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.FromExpiredData); }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { UpdateFlag(TokenFlags.FromExpiredData, value); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private bool HasFlag(TokenFlags flag)
		{
			// True if any bit of flag is set, so a combined mask passes when at least one of its
			// bits is set, not all of them.
			return (m_flags & flag) != 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void UpdateFlag(TokenFlags flag, bool isSet)
		{
			// Sets or clears only the bits in flag and leaves every other bit as it was.
			if (isSet)
				m_flags |= flag;
			else
				m_flags = m_flags & ~flag;
		}

		public void UpdateCacheStatus(bool fromCache)
		{
			// Only ever sets a bit. True sets FromCache and false sets FromSource, and neither
			// call clears the other bit, so a token updated both ways carries both flags.
			UpdateFlag(fromCache ? TokenFlags.FromCache : TokenFlags.FromSource, isSet: true);
		}

		public Exception Error
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_error; }
		}

		public bool ErrorOccured
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return HasFlag(TokenFlags.ErrorOccured); }
		}

		public void Failed(Exception e)
		{
			// Passing null clears the flag and the stored exception, which gives the same result
			// as ClearError.
			UpdateFlag(TokenFlags.ErrorOccured, e != null);
			m_error = e;
		}

		public void ClearError()
		{
			UpdateFlag(TokenFlags.ErrorOccured, false);
			m_error = null;
		}

		#endregion

		#endregion

		public override string ToString()
		{
			var sb = StringBuilderCache.Acquire(128);
			sb.Append("Token[");
			if (this.Instance != null) sb.Append(",inst=").Append(this.Instance);
			if (this.IsAnonymous) sb.Append(",GUEST@").Append(this.IP);
			if (this.IsAdmin) sb.Append(",ADMIN");
			if (this.Account != null) sb.Append(",acc=").Append(this.Account);
			if (this.IsAliased) sb.Append(",orig=").Append(this.AliasedDomain).Append('\\').Append(this.AliasedAccount);
			if (this.Station != null) sb.Append(",sta=").Append(this.Station);
			if (this.Queue != null) sb.Append(",q=").Append(this.Queue);
			if (this.IP != null) sb.Append(",IP=").Append(this.IP);
			if (this.AccountDisabled) sb.Append(",DISABLED");
			if (this.AccountExpired) sb.Append(",EXPIRED");
			// The comparison uses the enum's underlying value, so any set bit appends the enum's
			// own text for the whole combination, even the bits already shown by name above.
			if (m_flags > 0) sb.Append(',').Append(m_flags.ToString());
			sb.Append(']');
			return StringBuilderCache.GetStringAndRelease(sb);
		}

		public void AddGroup(string group)
		{
			Contract.NotNull(group, nameof(group));
			// Wraps the single name so that it goes through the same merge path as AddGroups.
			this.AddGroups(new string[] { group });
		}

		public void AddGroups(string[] newGroups)
		{
			Contract.NotNull(newGroups, nameof(newGroups));

			// Empty input leaves Groups untouched. A null or empty current list takes the caller's
			// array itself rather than a copy, so later changes to that array also show in Groups.
			if (newGroups.Length == 0) return;

			if (this.Groups == null || this.Groups.Length == 0)
			{
				this.Groups = newGroups;
				return;
			}

			// il faut fusionner...
			var prev = this.Groups;
			// Array.Resize allocates a new array and points prev at it, so the old Groups array is
			// not modified. Duplicates are kept: {a,b} plus {b} gives {a,b,b}.
			Array.Resize(ref prev, this.Groups.Length + newGroups.Length);
			Array.Copy(newGroups, 0, prev, this.Groups.Length, newGroups.Length);
			this.Groups = prev;
		}

		private Dictionary<string, bool> m_permissions;

		public bool TryGetPermission(string name, out bool value)
		{
			value = false;
			// First checked outside the lock so that a token with no stored permission returns
			// false without locking. It is checked again inside because the field is only assigned
			// under the lock. value is false whenever the method returns false.
			if (m_permissions == null) return false;

			lock (this)
			{
				if (m_permissions == null) return false;
				return m_permissions.TryGetValue(name, out value);
			}
		}

		public void SetPermission(string name, bool granted)
		{
			lock (this)
			{
				// The ordinal comparer makes names case-sensitive, and a later call with the same
				// name overwrites the earlier answer.
				if (m_permissions == null) m_permissions = new Dictionary<string, bool>(StringComparer.Ordinal);
				m_permissions[name] = granted;
			}
		}

		public static TimeSpan DefaultLeaseTime
		{
			get
			{
				// Read from configuration on every access, with five minutes as the default.
				return Config.GetDuration("authentification/lease-time", TimeSpan.FromMinutes(5));
			}
		}

		#region Helpers...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsValidKey(string key)
		{
			// Uses ordinal, case-sensitive equality, so "Invalid" or "INVALID" still counts as a
			// valid key.
			return !string.IsNullOrEmpty(key)
				&& key != KEY_INVALID
				&& key != KEY_UNAUTHORIZED;
		}

		public static void ParseAccount(string account, out string domain, out string login)
		{
			int p = account.IndexOf('\\');
			if (p < 0)
			{
				domain = null;
				login = account.Trim();
			}
			else
			{
				domain = account.Substring(0, p).Trim();
				login = account.Substring(p + 1).Trim();
			}
		}

		#endregion

	}

}
