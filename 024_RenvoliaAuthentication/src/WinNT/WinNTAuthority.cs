/*
 * Authenticates users against a Windows NT domain through ADSI and fills login tokens and user
 * info from the results. It keeps per-directory caches keyed by the lower-cased ADS path, and
 * InitDirectory must register those caches before any lookup uses them. Logon first proves the
 * account, by an existence check for trusted logons or by a password check through a bind or
 * ADSI.CheckUserPassword. It then takes user details from the info cache or, on a miss, from
 * GetADSIUserInfo, which also stores them. A not-found cache lets repeated trusted logons for
 * missing accounts fail without contacting the domain.
 */
namespace Renvolia.Authentication.WinNT
{
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Time;
	using Renvolia.Tools;
	using Renvolia.Win32.DirectoryServices;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Security;
	
	#region ADSI

	public sealed class WinNTAuthority : IAuthority
	{ // https://msdn.microsoft.com/fr-fr/library/windows/desktop/aa772106(v=vs.85).aspx

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "WinNTAuthority");

		/// <summary>
		/// These names are used when InitDirectory registers the caches, and the same names select
		/// a cache in every TryGetFromCache and AddToCache call below.
		/// </summary>
		private const string INFO_CACHE = "info_cache";
		private const string NOTFOUND_CACHE = "notfound_cache";
		private const string GROUP_CACHE = "group_cache";

		/// <summary>
		/// These lifetimes are passed to InitializeCache: user details are kept longest, and a
		/// not-found entry expires soonest.
		/// </summary>
		private static readonly TimeSpan INFO_TIMEOUT  = TimeSpan.FromHours(24);
		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromHours(1);
		private static readonly TimeSpan GROUP_TIMEOUT = TimeSpan.FromHours(6);

		#region IAuthority Members

		public string Id => "NTLMAUTH";

		public bool CanLogTrusted => true;

		public bool CanMapUsers => false;

		public bool CanSearchPukCodes(UserDirectory d) => false;

		public bool CanVerifyPinCodes(UserDirectory d) => false;

		public bool CanListUsers(UserDirectory d) => false;

		public bool CanListGroups(UserDirectory d) => false;

		public bool CanSelfRegUsers(UserDirectory d) => false;

		public bool CanSearchByEmail(UserDirectory d) => false;

		public bool CanSearchByMultiParam(UserDirectory directory) => false;

		public int PinCodeSize(UserDirectory directory) => 4;

		public void Init(AuthManager d)
		{
		}

		public void Shutdown(AuthManager d)
		{
		}

		public void InitDirectory(UserDirectory directory)
		{
			// Each cache gets a JSON serializer pair: the not-found cache holds one bool per key
			// and the group cache a string array.
			directory.InitializeCache(INFO_CACHE, INFO_TIMEOUT, true, ADSIUserInfo.Serialize, ADSIUserInfo.Deserialize);
			directory.InitializeCache(NOTFOUND_CACHE, NOTFOUND_TIMEOUT, true, UserCacheInfo<bool>.Serialize, UserCacheInfo<bool>.Deserialize);
			directory.InitializeCache(GROUP_CACHE, GROUP_TIMEOUT, true, UserCacheInfo<string[]>.Serialize, UserCacheInfo<string[]>.Deserialize);
			
		}

		public void ShutdownDirectory(UserDirectory directory)
		{
		}

		#endregion

		#region ADSI-specific Info Retrieval...

		[DebuggerDisplay("Name={" + nameof(Name) + "}, DN={DN}, FullName={" + nameof(FullName) + "}")]
		internal sealed class ADSIUserInfo : ICachedUserInfo
		{
			/// <summary>
			/// DN holds the ADS path the info was fetched for; CacheKey lower-cases it so it
			/// matches the lower-cased path that GetUserFromCache looks up.
			/// </summary>
			public string DN;
			public string Name;
			public string Domain;
			public string FullName;
			public string Email;
			public string[] Groups;
			public string HomeFolder;
			public string PukCode;
			/// <summary>
			/// Set from the directory clock at fetch time and exposed as CacheDate.
			/// </summary>
			public DateTime Date;
			
			public string CacheKey => DN.ToLowerInvariant();

			public DateTime CacheDate => Date;

			public static JsonValue Serialize(ICachedUserInfo info, CrystalJsonSettings settings)
			{
				return JsonValue.FromValue((ADSIUserInfo) info, settings);
			}

			public static ICachedUserInfo Deserialize(JsonValue value)
			{
				// Null or missing JSON yields null rather than an empty object.
				return value.IsNullOrMissing() ? null : value.As<ADSIUserInfo>();
			}

		}

		/// <summary>
		/// Returns null both when caching is disabled and on a miss, and callers treat null as
		/// "fetch from ADSI". The path contract is checked only after the cache test, so an empty
		/// path with caching off returns null without failing.
		/// </summary>
		private ADSIUserInfo GetUserFromCache(UserDirectory directory, string adsPath)
		{
			Contract.NotNull(directory);
			if (!directory.CacheRequestEnabled)
			{
				return null;
			}
			Contract.NotNullOrEmpty(adsPath);

			ICachedUserInfo info;
			if (!directory.TryGetFromCache(INFO_CACHE, adsPath.ToLowerInvariant(), false, out info))
			{
				return null;
			}

			return (ADSIUserInfo) info;
		}

		private ADSIUserInfo GetADSIUserInfo(UserDirectory directory, string adsPath)
		{
			Contract.NotNull(directory);
			Contract.NotNullOrEmpty(adsPath);

			string user = null;
			string pwd = null;
			// The directory's bind account is used when binding is configured; otherwise null
			// credentials are passed.
			if (directory.Binding)
			{
				user = directory.BindingLogin;
				pwd = directory.BindingPassword;
			}
			var infos = new ADSIUserInfo
			{
				Date = directory.Clock.Now,
				DN = adsPath
			};
			UserDetails ud;
			Timestamp t0 = directory.Clock.Ticks;
			try
			{
				// A null result is turned into an exception, so this method never returns null;
				// success and failure are both timed under adsi_getinfo before any non-fatal
				// exception propagates.
				ud = ADSI.GetInfos(infos.DN + ",user", user, pwd);
				if (ud == null)
				{
					throw new InvalidOperationException("Internal error: ADSI.GetInfos(" + infos.DN + ",user) returned null!!!");
				}
				directory.ProfilingUpdate(t0, "adsi_getinfo", false);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(t0, "adsi_getinfo", true);
				throw;
			}

			infos.Name        = ud.Name;
			infos.Domain	  = ud.Domain;
			infos.FullName    = ud.FullName;
			infos.Groups      = ud.Groups;
			infos.Email       = ud.Email;
			// An empty home directory is stored as null, so Logon's IsNullOrEmpty test leaves the
			// token's folder untouched.
			infos.HomeFolder  = !string.IsNullOrEmpty(ud.HomeDirectory) ? ud.HomeDirectory : null;
			infos.PukCode     = null;

			if (directory.CacheRequestEnabled)
			{
				directory.AddToCache(INFO_CACHE, infos);
				// Writing false into the not-found cache marks the account as existing, so a later
				// trusted Logon skips its ADSI.UserExists call.
				directory.AddToCache(NOTFOUND_CACHE, infos.CacheKey, false, false);
			}

			return infos;
		}

		/// <summary>
		/// The ADSI helpers take the name first and the domain second, the reverse of these
		/// wrappers.
		/// </summary>
		private string GetUserDN(string domain, string user)
		{
			return ADSI.GetUserADSPath(user, domain);
		}
	
		private string GetGroupDN(string domain, string group)
		{
			return ADSI.GetGroupADSPath(group, domain);
		}
	
		#endregion

		/// <summary>
		/// Checks existence with the bind account when one is configured. A missing user is
		/// recorded as a failure in the user_exists profile; exceptions are recorded the same way
		/// and rethrown. The options argument is not used.
		/// </summary>
		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			Contract.NotNull(directory);

			string dirAccount = null;
			string dirPassword = null;
			if (directory.Binding)
			{
				dirAccount = directory.BindingLogin;
				dirPassword = directory.BindingPassword;
			}

			Timestamp t0 = directory.Clock.Ticks;
			try
			{
				bool exists = ADSI.UserExists(GetUserDN(directory.Id, user), dirAccount, dirPassword);
				directory.ProfilingUpdate(t0, "user_exists", !exists);
				return exists;
			}
			catch
			{
				directory.ProfilingUpdate(t0, "user_exists", true);
				throw;
			}
		}

		public bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory);
			Contract.NotNull(token);
			Contract.NotNull(user);

			// Without MustValidatePassword the logon is trusted: only the account's existence is
			// checked, and the password is not looked at.
			bool windowsLogon = !options.HasFlag(LoginOptions.MustValidatePassword);

			string domain = directory.Id;
			string adsPath = ADSI.GetUserADSPath(user, domain);
			string dirAccount = null;
			string dirPassword = null;
			bool withBind = directory.Binding;
			if (withBind)
			{
				dirAccount = directory.BindingLogin;
				dirPassword = directory.BindingPassword;
			}

			if (windowsLogon)
			{ // trusted logon: only check that the account exists

				Timestamp t0 = directory.Clock.Ticks;
				try
				{
					// it is best to check first if the user exists, because if the account if fake, we don't want to have to do the DNS resolution on the password, which can lead to an timeout humongous if the domain/server is no longer valid...
					// And, for all the bad guys out there trying to hack our system, fails as fast as you possibly can without giving away any info :P
					string key = adsPath.ToLowerInvariant();

					// BypassCache affects only this not-found lookup; the user-info lookup after
					// authentication is gated by CacheRequestEnabled alone.
					bool useCache = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);

					// check the "we don't bother checking the existence of THAT username" cache first
					bool userDoesntExistInDomain = false;
					if (useCache)
					{
						bool notFound;
						// A cached true means the account was found missing within
						// NOTFOUND_TIMEOUT, so the logon fails at once. A cached false, written by
						// GetADSIUserInfo, means the account was seen to exist, and setting
						// userDoesntExistInDomain here makes the next step skip ADSI.UserExists.
						if (directory.TryGetFromCache(NOTFOUND_CACHE, key, false, out notFound))
						{
							directory.ProfilingCache(true);
							if (notFound) throw new SecurityException($"User account '{domain}\\{user}' was not found");
							userDoesntExistInDomain = true;
						}
						else
						{
							directory.ProfilingCache(false);
						}
					}

					if (!userDoesntExistInDomain && !ADSI.UserExists(adsPath, dirAccount, dirPassword))
					{
						if (Sioux.IsAudit && IsAuditLogonFailures(directory))
						{
							Sioux.Audit($"NTLM logon failure for '{adsPath}': Account not found", true);
						}
						// negative cashe
						if (useCache) directory.AddToCache(NOTFOUND_CACHE, key, true, false);
						// Thrown inside the try, so the catch below also records the failure,
						// marks the token failed and logs the error before rethrowing.
						throw new SecurityException($"User account '{domain}\\{user}' was not found");
					}

					directory.ProfilingUpdate(t0, "user_exists", false);
				}
				catch (Exception e)
				{
					directory.ProfilingUpdate(t0, "user_exists", true);
					token.Failed(e);
					Sioux.Error($"NTLM logon failure for user '{adsPath}': [{e.GetType().Name}] {e.Message}");
					throw;
				}

			}
			else
			{

				Timestamp t0 = directory.Clock.Ticks;
				if (withBind)
				{ // we have to open a new session to validate the password
					try
					{
						// The user's own credentials serve as the bind account, so this existence
						// check succeeds only when the password is accepted.
						if (!ADSI.UserExists(adsPath, user, password))
						{
							throw new SecurityException($"Login or password incorrect for '{domain}\\{user}'");
						}

						directory.ProfilingUpdate(t0, "check_pwd_bind", false, ProfilingCacheability.None);
					}
					catch (Exception e)
					{
						directory.ProfilingUpdate(t0, "check_pwd_bind", true, ProfilingCacheability.None);
						token.Failed(e);
						// Fatal errors are rethrown before auditing; other errors are audited
						// together with the configured bind account name.
						if (e.IsFatalError()) throw;
						if (Sioux.IsAudit && IsAuditLogonFailures(directory))
						{
							Sioux.Audit($"NTLM logon failure for '{domain}\\{user}' via account {domain}\\{dirAccount}: {e.Message}", true);
						}
						throw;
					}
				}
				else
				{
					try
					{
						// Only a false result is audited here; an exception from the password
						// check is profiled and rethrown without an audit entry.
						if (!ADSI.CheckUserPassword(user, domain, password))
						{
							if (Sioux.IsAudit && IsAuditLogonFailures(directory))
							{
								Sioux.Audit($"NTLM logon failure for '{domain}\\{user}': login or password invalid", true);
							}
							throw new SecurityException($"Login or password incorrect for '{domain}\\{user}'");
						}
						directory.ProfilingUpdate(t0, "check_pwd", false, ProfilingCacheability.None);
					}
					catch (Exception e)
					{
						directory.ProfilingUpdate(t0, "check_pwd", true, ProfilingCacheability.None);
						token.Failed(e);
						throw;
					}
				}
			}

			// Reached only after authentication succeeded, since every failing path above throws.
			if (Sioux.IsAudit && IsAuditLogonSuccess(directory))
			{
				Sioux.Audit($"ADSI logon successful for '{domain}\\{user}'");
			}

			// try to fetch from cache ...
			var x = GetUserFromCache(directory, adsPath);

			// ... or from ADSI LDAP Server
			if (x == null)
			{
				directory.ProfilingCache(false);
				x = GetADSIUserInfo(directory, adsPath);
				if (x == null)
				{
					throw new ApplicationException($"Could not get user info for {adsPath}");
				}
			}
			else
			{
				directory.ProfilingCache(true);
				token.FromCache = true;
			}

			// Account uses the name as ADSI spells it, not the name the user typed.
			token.InternalUserId = x.DN;
			token.Account = directory.Id + "\\" + x.Name;
			token.Name = x.Name;
			token.Domain = directory.Id;
			token.FullName = x.FullName;
			// Falls back to GetUserEmail, which can still return null.
			token.EMail = x.Email ?? GetUserEmail(directory, x.Name);
			if (!string.IsNullOrEmpty(x.HomeFolder)) token.HomeFolder = x.HomeFolder;
			if (!string.IsNullOrWhiteSpace(x.PukCode)) token.PukCode = x.PukCode.Trim();
			token.AddGroups(x.Groups);
			token.AuthorityId = Id;
			token.IsAnonymous = false;
			token.IsAdmin = false;

			// For example, typing "JDoe" when ADSI returns Name "jdoe" is not an alias. Typing
			// "jd" for that account sets IsAliased with AliasedAccount "jd".
			if (!string.Equals(user, token.Name, StringComparison.OrdinalIgnoreCase))
			{ // alias login
				token.IsAliased = true;
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = user.ToLowerInvariant();
			}
			return true;
		}

		/// <summary>
		/// Membership is decided only from the groups already in the token: each is compared
		/// case-insensitively with the group's ADS path built from the token's domain, with no ADSI
		/// call, and options are ignored. A null or empty group is never a member.
		/// </summary>
		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory);
			Contract.NotNull(token);

			if (string.IsNullOrEmpty(group))
			{
				return false;
			}

			string groupDn = GetGroupDN(token.Domain, group);
			string[] tokenGroups = token.Groups;
			if (tokenGroups != null)
			{
				for (int i = 0; i < tokenGroups.Length; i++)
				{
					if (string.Equals(tokenGroups[i], groupDn, StringComparison.OrdinalIgnoreCase)) return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Follows the same cache-then-ADSI lookup as Logon, but User is the requested name
		/// lower-cased rather than ADSI's Name.
		/// </summary>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory);
			Contract.NotNullOrEmpty(name);

			string adsPath = ADSI.GetUserADSPath(name, directory.Id);
			UserInfo info = default(UserInfo);

			var x = GetUserFromCache(directory, adsPath);
			if (x == null)
			{
				directory.ProfilingCache(false);
				x = GetADSIUserInfo(directory, adsPath);
				if (x == null)
				{
					throw new ApplicationException($"Could not get user info for {adsPath}");
				}
			}
			else
			{
				directory.ProfilingCache(true);
				info.FromCache = true;
			}

			info.InternalUserId = x.DN;
			info.Domain = directory.Id;
			info.User = name.ToLowerInvariant();
			info.Account = info.Domain + "\\" + info.User;
			info.FullName = x.FullName;
			if (x.Email != null)
			{
				info.Email = x.Email;
			}
			else if (directory.EmailDomain != null)
			{
				// Unlike GetUserEmail, this fallback ignores EmailMethod and keeps spaces in the
				// name.
				info.Email = name + "@" + directory.EmailDomain;
			}
			info.IsAdmin = false;

			return info;
		}

		/// <summary>
		/// Consistent with CanListUsers and CanListGroups returning false.
		/// </summary>
		IList<string> IAuthority.ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			throw new NotSupportedException("ADSI directories do not support user listing!");
		}

		IList<GroupInfo> IAuthority.ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException("ADSI directories do not support group listing!");
		}

		/// <summary>
		/// A count of -1 is returned instead of a real count.
		/// </summary>
		int IAuthority.GetUsersCount(UserDirectory directory, string filterName)
		{
			return -1;
		}

		int IAuthority.GetGroupsCount(UserDirectory directory)
		{
			return -1;
		}

		public string GetUserEmail(UserDirectory directory, string user)
		{
			Contract.NotNull(directory);
			Contract.NotNullOrEmpty(user);

			if (directory.EmailMethod != "SUFFIX")
			{
				return null;
			}

			string domain = directory.EmailDomain;
			if (string.IsNullOrEmpty(domain))
			{
				return null;
			}

			string accountName = user.Replace(' ', '.');
			string email = accountName + "@" + domain;

			return email;
		}

		/// <summary>
		/// Unlike the other lookups, this does not record cache hits or misses in profiling.
		/// </summary>
		public string GetUserFullName(UserDirectory directory, string name)
		{
			Contract.NotNull(directory);
			Contract.NotNullOrEmpty(name);

			string adsPath = ADSI.GetUserADSPath(name, directory.Id);
			var x = GetUserFromCache(directory, adsPath);
			if (x == null)
			{
				x = GetADSIUserInfo(directory, adsPath);
				if (x == null) return name;
			}

			return x.FullName;
		}

		public void Test(UserDirectory directory)
		{
		}

		public void Reset(UserDirectory directory)
		{
			Contract.NotNull(directory);

			// Locking the directory object serializes the reset with any other code that locks the
			// same object.
			lock (directory)
			{
				directory.ProfilingReset();
			}
		}

		public void ResetUserCache(UserDirectory directory, string user)
		{
			// nothing to reset at the ADSI-user level
		}

		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			// we don't actually do anything with it
		}

		/// <summary>
		/// Failure auditing defaults to true and success auditing to false in these GetBoolean
		/// calls.
		/// </summary>
		public bool IsAuditLogonFailures(UserDirectory dir)
		{
			return dir.Manager.ConfigAuthentication.GetBoolean("adsi-config/adsi-audit-logon-failures", true);
		}

		public bool IsAuditLogonSuccess(UserDirectory dir)
		{
			return dir.Manager.ConfigAuthentication.GetBoolean("adsi-config/adsi-audit-logon-success", false);
		}
	}

	#endregion

}
