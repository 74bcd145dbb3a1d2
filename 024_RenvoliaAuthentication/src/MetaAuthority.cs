/*
 * Implements an authority that owns no accounts and routes each request to an ordered list of
 * subdirectories named in its configuration under meta/subdirectories/directory. Logon first uses
 * IsUserAlias to find which subdirectory holds the user, then lets that subdirectory's authority
 * check the password. It then rewrites the resulting token so it appears under the meta directory,
 * unless override-domain is set. A per-directory cache, created in InitDirectory, maps a user name
 * to the Id of the subdirectory that matched, and UserExists, IsUserAlias and ResetUserCache all
 * share it. Searches and capability checks walk the subdirectories in configuration order, and
 * each method decides which subdirectory errors it skips.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Time;
using Renvolia.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;

namespace Renvolia.Authentication
{
	public sealed class MetaAuthority : IAuthority, IAliasAuthority, IPukSearchableAuthority, IEmailSearchableAuthority, Renvolia.Authentification.IMultiParamSearchableAuthority
	{
		/// <summary>
		/// Name of the cache region that holds user-to-subdirectory mappings; every cache call in
		/// this class passes it.
		/// </summary>
		private const string CACHE_KEY = "dir_cache";
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "MetaAuthority");
		/// <summary>
		/// Cache timeout arguments for GetCacheTimeout: 8 hours when meta/caching/timeout-dir is
		/// not configured, with 1 second and 30 days passed as the minimum and maximum.
		/// </summary>
		private static readonly TimeSpan DEFAULT_CACHE_TIMEOUT = TimeSpan.FromHours(8.0);
		private static readonly TimeSpan DEFAULT_CACHE_TIMEOUT_MIN = TimeSpan.FromSeconds(1.0);
		private static readonly TimeSpan DEFAULT_CACHE_TIMEOUT_MAX = TimeSpan.FromDays(30.0);

		public string Id
		{ get { return "METAAUTH"; } }

		public bool CanLogTrusted
		{ get { return true; } }

		public bool CanMapUsers
		{ get { return true; } }

		/// <summary>
		/// Self-registration, user listing and group listing are refused whatever the
		/// subdirectories allow; the explicit ListUsers and ListGroups throw NotSupportedException.
		/// </summary>
		public bool CanSelfRegUsers(UserDirectory d)
		{
			return false;
		}

		public bool CanListUsers(UserDirectory d)
		{
			return false;
		}

		public bool CanListGroups(UserDirectory d)
		{
			return false;
		}

		/// <summary>
		/// True as soon as one resolved subdirectory supports PUK search, so an empty or
		/// unresolvable subdirectory list gives false; the two checks below follow the same rule.
		/// </summary>
		public bool CanSearchPukCodes(UserDirectory directory)
		{
			foreach (var sub in GetSubDirectories(directory))
			{
				if (sub.CanSearchPukCodes)
				{
					return true;
				}
			}
			return false;
		}

		public bool CanVerifyPinCodes(UserDirectory directory)
		{
			foreach (var sub in GetSubDirectories(directory))
			{
				if (sub.CanVerifyPinCodes)
				{
					return true;
				}
			}
			return false;
		}

		public bool CanSearchByEmail(UserDirectory directory)
		{
			foreach (var sub in GetSubDirectories(directory))
			{
				if (sub.CanSearchByEmail)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reported true whatever the subdirectories support; SearchUser asks each subdirectory on
		/// its own and skips those that cannot search.
		/// </summary>
		public bool CanSearchByMultiParam(UserDirectory d)
		{
			return true;
		}

		/// <summary>
		/// Fixed at 4 and not taken from any subdirectory.
		/// </summary>
		public int PinCodeSize(UserDirectory directory)
		{
			return 4;
		}

		public void Init(AuthManager d)
		{
		}

		public void Shutdown(AuthManager d)
		{
		}

		public void InitDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));
			// Cached values are the string Id of the matching subdirectory, serialized through
			// UserCacheInfo<string>.
			directory.InitializeCache(CACHE_KEY, directory.GetCacheTimeout("meta/caching/timeout-dir", DEFAULT_CACHE_TIMEOUT, DEFAULT_CACHE_TIMEOUT_MIN, DEFAULT_CACHE_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize, null);
		}

		public void ShutdownDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));
		}

		/// <summary>
		/// Returns the cached subdirectory Id for the user, or null on a miss; forceCache is passed
		/// straight to TryGetFromCache.
		/// </summary>
		private static string GetUserFromCache(UserDirectory directory, string key, bool forceCache)
		{
			if (!directory.TryGetFromCache(CACHE_KEY, key, forceCache, out string value))
			{
				return null;
			}
			return value;
		}

		/// <summary>
		/// A null aliasDir deletes the entry, which ResetUserCache uses to forget a mapping.
		/// </summary>
		private static void AddUserToCache(UserDirectory directory, string key, string aliasDir)
		{
			if (aliasDir == null)
			{
				directory.RemoveFromCache(CACHE_KEY, key);
			}
			else
			{
				directory.AddToCache(CACHE_KEY, key, aliasDir, false);
			}
		}

		/// <summary>
		/// Re-reads the configuration and resolves each name through the manager on every call.
		/// Names that do not resolve are dropped silently, and the rest keep configuration order:
		/// nodes A, X, B with X unknown give [A, B]. Test is where unresolved names are reported.
		/// </summary>
		public static List<UserDirectory> GetSubDirectories(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			var subDirsNodes = directory.ConfigNode.SelectNodes("meta/subdirectories/directory");
			var subDirs = new List<UserDirectory>(subDirsNodes.Count);
			for (int i = 0; i < subDirsNodes.Count; i++)
			{
				string name = subDirsNodes[i].InnerText;
				var sub = directory.Manager.GetDirectory(name, false);
				if (sub != null)
				{
					subDirs.Add(sub);
				}
			}
			return subDirs;
		}

		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));

			// BypassCache in options skips both the lookup and the store below.
			var useCache = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);
			if (useCache)
			{
				// A hit only shows that some subdirectory matched earlier; the stored Id is not
				// resolved here.
				if (GetUserFromCache(directory, user, false) != null)
				{
					directory.ProfilingCache(true);
					return true;
				}
				directory.ProfilingCache(false);
			}

			// ts times the whole lookup, and subTs times only one subdirectory so that its failure
			// is profiled on its own.
			var ts = directory.Clock.Ticks;
			foreach (var sub in GetSubDirectories(directory))
			{
				var subTs = directory.Clock.Ticks;
				try
				{
					// The first subdirectory that reports the user wins and its Id is cached;
					// later subdirectories are not queried.
					if (sub.UserExists(user, options))
					{
						if (useCache)
						{
							AddUserToCache(directory, user, sub.Id);
						}
						directory.ProfilingUpdate(ts, "user_exists", false, ProfilingCacheability.Cacheable);
						return true;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// A non-fatal error from one subdirectory is logged and the loop moves on, so
					// a failing subdirectory does not stop users in the others from being found.
					directory.ProfilingUpdate(subTs, "user_exists", true, ProfilingCacheability.Cacheable);
					if (Sioux.IsWarning) Sioux.Warning("Skipping failed subdirectory " + sub.Id + " : " + e.Message);
				}
			}
			directory.ProfilingUpdate(ts, "user_exists", false, ProfilingCacheability.Cacheable);
			return false;
		}

		/// <summary>
		/// Succeeds only if IsUserAlias finds a subdirectory and that subdirectory's authority
		/// accepts the credentials. A user that no subdirectory knows raises SecurityException,
		/// while a rejected password returns false.
		/// </summary>
		public bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(user, nameof(user));

			bool trustedDomain = !options.HasFlag(LoginOptions.MustValidatePassword);
			if (Sioux.IsDebug) Sioux.Debug(String.Format("Login({0},{1},{2},{3})", directory.Id, user, trustedDomain, password == null ? String.Empty : "****"));
			string aliasCode;
			// IsUserAlias always sets aliasCode to null, and Logon does not read it afterwards.
			if (!this.IsUserAlias(directory, user, password, options, out UserDirectory aliasDir, out string aliasUser, out aliasCode))
			{
				throw new SecurityException("Invalid login or password for " + directory.Id + "\\" + user);
			}
			if (Sioux.IsDebug) Sioux.Debug("> Aliased to " + aliasDir.Id + "\\" + aliasUser);
			// A subdirectory list containing the meta directory itself would resolve back to the
			// same directory and user, so this throws instead of recursing.
			if (aliasDir.Id == directory.Id && String.Equals(aliasUser, user, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("Loopback in meta directory '" + directory.Id + "' detected!");
			}
			// The target's own authority performs the real logon, and that authority can itself be
			// another MetaAuthority.
			IAuthority authority = directory.Manager.GetAuthority(aliasDir.AuthorityId);
			if (authority == null)
			{
				throw new InvalidOperationException("Invalid type '" + aliasDir.AuthorityId + "' for target directory '" + aliasDir.Id);
			}
			if (!authority.Logon(aliasDir, token, options, aliasUser, password))
			{
				if (Sioux.IsAudit) Sioux.Audit("Proxied logon failed for '" + aliasDir.Id + "\\" + aliasUser + "' alias '" + directory.Id + "\\" + user + "'", true);
				return false;
			}
			// When a nested meta directory has already aliased the token, token.Name holds the
			// name it exposed, and that name is what gets exposed again here.
			if (token.IsAliased)
			{
				user = token.Name;
			}
			token.IsAliased = true;
			// Example with meta directory M, user Bob, and a sub-authority that leaves Domain AD
			// and Name bob. By default the token ends with Domain M, Name bob, Account M\bob,
			// AliasedDomain AD and AliasedAccount bob. With meta/override-domain true, the real
			// domain and name stay, AliasedDomain becomes M and AliasedAccount becomes bob.
			if (IsTransitiveDomain(directory))
			{ // no domain override
				token.AliasedDomain = directory.Id;
				token.AliasedAccount = user.ToLowerInvariant();
			}
			else
			{ // mask real domain
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = token.Name;
				token.Domain = directory.Id;
				token.Name = user.ToLowerInvariant();
				token.Account = directory.Id + "\\" + token.Name;
			}
			// The meta directory's PIN mode overrides whatever the sub-authority set: Pin gives @,
			// Puk gives #, and NoPin clears it.
			switch (directory.PinCodes)
			{
				case PinCodeMode.Pin:
					token.PinCode = "@";
					break;
				case PinCodeMode.Puk:
					token.PinCode = "#";
					break;
				case PinCodeMode.NoPin:
					token.PinCode = null;
					break;
			}
			// The print password is overwritten only for Pin or Puk; any other mode keeps the
			// sub-authority's value.
			switch (directory.PrintPassMode)
			{
				case PinCodeMode.Pin:
					token.PrintPassword = "@";
					break;
				case PinCodeMode.Puk:
					token.PrintPassword = "#";
					break;
			}
			if (Sioux.IsAudit) Sioux.Audit("Login successful for '" + token.Account + "' alias '" + aliasDir.Id + "\\" + aliasUser + "'", false);
			return true;
		}

		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(group, nameof(group));

			// An empty group name never counts as a membership.
			if (group.Length == 0) return false;

			// In the default mode AliasedDomain holds the real subdirectory, which is asked first.
			// With override-domain it holds this meta directory's Id, and the ReferenceEquals
			// check skips it.
			UserDirectory userDir = String.IsNullOrEmpty(token.AliasedDomain) ? null : directory.Manager.GetDirectory(token.AliasedDomain, false);
			if (userDir != null && !Object.ReferenceEquals(userDir, directory))
			{ // il faut passer par le directory d'alias pour s'assurer qu'un utilisateur ne soit pas membre d'un groupe via un compte d'un autre dir que ceux indiqué par l'annuaire meta

				if (userDir.IsMemberOf(token, group, options)) return true;
			}

			// The remaining subdirectories are tried in order, skipping the one already asked, and
			// any positive answer wins.
			foreach (var sub in GetSubDirectories(directory))
			{
				if (!Object.ReferenceEquals(sub, userDir))
				{
					if (sub.IsMemberOf(token, group, options)) return true;
				}
			}
			return false;
		}

		public string GetAliasedDirectory(UserDirectory directory)
		{
			return null;
		}

		/// <summary>
		/// Reads meta/ignore-disabled-accounts, false by default; IsUserAlias uses it.
		/// </summary>
		public static bool IgnoreDisabledAccounts(UserDirectory directory)
		{
			return directory.GetBoolean("meta/ignore-disabled-accounts", false);
		}

		/// <summary>
		/// Reads meta/override-domain, false by default. True keeps the real domain in the token
		/// and in PUK search results instead of this directory's Id.
		/// </summary>
		public static bool IsTransitiveDomain(UserDirectory directory)
		{
			return directory.GetBoolean("meta/override-domain", false);
		}

		/// <summary>
		/// Chooses the subdirectory that will handle the user; aliasUser is always the input name
		/// unchanged and aliasCode is always null.
		/// </summary>
		public bool IsUserAlias(UserDirectory directory, string user, string password, LoginOptions options, out UserDirectory aliasDirectory, out string aliasUser, out string aliasCode /* PUK or PIN */ )
		{
			Contract.NotNull(directory, nameof(directory));

			// PUK or PIN
			aliasCode = null;

			// cache
			bool useCache = directory.CacheRequestEnabled;
			// Here only CacheRequestEnabled decides cache use, and the options are not consulted.
			// A cached Id that no longer resolves to a directory counts as a miss.
			if (useCache)
			{
				string dir = GetUserFromCache(directory, user, false);
				UserDirectory cachedDir = dir != null ? directory.Manager.GetDirectory(dir, false) : null;
				if (cachedDir != null)
				{
					directory.ProfilingCache(true);
					aliasDirectory = cachedDir;
					aliasUser = user;
					return true;
				}
				directory.ProfilingCache(false);
			}

			bool ignoreDisabledAccount = IgnoreDisabledAccounts(directory);
			UserDirectory firstDir = null;

			var ts = directory.Clock.Ticks;
			foreach (var sub in GetSubDirectories(directory))
			{
				var subTs = directory.Clock.Ticks;
				try
				{
					if (sub.UserExists(user, options))
					{
						// Subdirectories configured with has-useable-api false are passed over
						// even when the user exists in them.
						if (sub.GetBoolean("has-useable-api", true))
						{
							// Subdirectories whose AuthorityId is OIDCADAUTH are accepted without
							// the disabled-account check.
							if (ignoreDisabledAccount && sub.AuthorityId != "OIDCADAUTH")
							{
								UserInfo info = sub.GetUserInfo(user, options);
								if (info.IsDisabled)
								{
									// Only the first disabled match is remembered, and the loop
									// keeps looking further down for an enabled account.
									if (firstDir == null) firstDir = sub;
									continue;
								}
							}
							if (useCache)
							{
								AddUserToCache(directory, user, sub.Id);
							}
							aliasDirectory = sub;
							aliasUser = user;
							directory.ProfilingUpdate(ts, "is_user_alias", false, ProfilingCacheability.Cacheable);
							return true;
						}
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(subTs, "is_user_alias", true, ProfilingCacheability.Cacheable);
					if (Sioux.IsWarning) Sioux.Warning("Skipping failed subdirectory '" + sub.Id + "': [" + e.GetType().Name + "] " + e.Message);
				}
			}

			// Example: subdirectories A (user disabled), B (no user) and C (user enabled) yield C.
			// Without C, the disabled match in A is returned and cached.
			if (ignoreDisabledAccount)
			{ // if desactivated accounts
				if (firstDir != null)
				{ // return the desactivated result
					if (useCache)
					{
						AddUserToCache(directory, user, firstDir.Id);
					}
					aliasDirectory = firstDir;
					aliasUser = user;
					directory.ProfilingUpdate(ts, "is_user_alias", false, ProfilingCacheability.Cacheable);
					return true;
				}
			}
			directory.ProfilingUpdate(ts, "is_user_alias", false, ProfilingCacheability.Cacheable);
			aliasDirectory = null;
			aliasUser = null;
			return false;
		}

		/// <summary>
		/// Returns the answer of the first subdirectory that does not throw ArgumentException,
		/// always querying with LoginOptions.Default rather than the caller's options. Other
		/// exceptions propagate. If every subdirectory throws ArgumentException, or none resolves,
		/// the result is default(UserInfo).
		/// </summary>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(name, nameof(name));

			UserInfo info = default(UserInfo);
			var subDirs = GetSubDirectories(directory);
			foreach (var sub in subDirs)
			{
				try
				{
					return sub.GetUserInfo(name, LoginOptions.Default);
				}
				catch (ArgumentException e)
				{
					if (Sioux.IsInfo) Sioux.Info("Caugth ArgumentException while searching for user: " + e.Message);
				}
			}
			return info;
		}

		IList<string> IAuthority.ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			throw new NotSupportedException("Meta directories don't support user listing!");
		}

		IList<GroupInfo> IAuthority.ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException("Meta directories don't support group listing!");
		}

		/// <summary>
		/// No counts are available for a meta directory, so both counts return -1.
		/// </summary>
		int IAuthority.GetUsersCount(UserDirectory directory, string filterName)
		{
			return -1;
		}

		int IAuthority.GetGroupsCount(UserDirectory directory)
		{
			return -1;
		}

		/// <summary>
		/// Here an unresolved subdirectory name throws and names the first missing entry, whereas
		/// GetSubDirectories drops it.
		/// </summary>
		public void Test(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			var subDirsNodes = directory.ConfigNode.SelectNodes("meta/subdirectories/directory");
			for (int i = 0; i < subDirsNodes.Count; i++)
			{
				string name = subDirsNodes[i].InnerText;
				var sub = directory.Manager.GetDirectory(name, false);
				if (sub == null)
				{
					throw new InvalidOperationException("The subdirectory '" + name + "' is missing");
				}
			}
		}

		public void Reset(UserDirectory d)
		{
		}

		/// <summary>
		/// Drops this directory's cached mapping for the user and forwards the reset to every
		/// resolved subdirectory.
		/// </summary>
		public void ResetUserCache(UserDirectory directory, string user)
		{
			AddUserToCache(directory, user, null);
			foreach (var sub in GetSubDirectories(directory))
			{
				sub.ResetUserCache(user);
			}
		}

		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
		}

		/// <summary>
		/// The first non-empty login from a subdirectory that supports PUK search wins, and errors
		/// from subdirectories are swallowed silently. fromCache is always false. userDir is this
		/// directory's Id, or, with override-domain, the domain the subdirectory reported, falling
		/// back to its Id when that is null.
		/// </summary>
		public string SearchByPukCode(UserDirectory directory, string pukCode, out string userDir, out bool fromCache)
		{
			fromCache = false;

			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(pukCode, nameof(pukCode));

			foreach (var sub in GetSubDirectories(directory))
			{
				try
				{
					if (sub.CanSearchPukCodes)
					{
						string login = sub.SearchByPukCodes(pukCode, out var domain);
						if (!string.IsNullOrEmpty(login))
						{
							userDir = IsTransitiveDomain(directory) ? (domain ?? sub.Id) : directory.Id;
							return login;
						}
					}
				}
				catch (ArgumentException)
				{
				}
				catch (Exception e)
				when (!e.IsFatalError())
				{
				}
			}
			userDir = null;
			return null;
		}

		/// <summary>
		/// Same walk as SearchByPukCode without reporting a domain; returns null when no
		/// subdirectory gives a non-empty login.
		/// </summary>
		public string SearchByEmail(UserDirectory directory, string email, out bool fromCache)
		{
			fromCache = false;

			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(email, nameof(email));

			foreach (var sub in GetSubDirectories(directory))
			{
				try
				{
					if (sub.CanSearchByEmail)
					{
						string login = sub.SearchByEmail(email);
						if (!string.IsNullOrEmpty(login))
						{
							return login;
						}
					}
				}
				catch (ArgumentException)
				{
				}
				catch (Exception e) when (!e.IsFatalError())
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Concatenates results from every subdirectory that supports multi-parameter search, in
		/// configuration order, without removing duplicates. Only ArgumentException is caught, so
		/// any other error aborts the whole search.
		/// </summary>
		public List<UserInfo> SearchUser(UserDirectory directory, string search, Renvolia.Authentification.SearchAttributes searchAttributes)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(search, nameof(search));

			var result = new List<UserInfo>();
			foreach (var sub in GetSubDirectories(directory))
			{
				try
				{
					if (sub.CanSearchByMultiParam)
					{
						result.AddRange(sub.SearchUser(search, searchAttributes));
					}
				}
				catch (ArgumentException e)
				{
					if (Sioux.IsInfo) Sioux.Info("Caugth ArgumentException while searching for user: " + e.Message);
				}
			}
			return result;
		}

	}
}
