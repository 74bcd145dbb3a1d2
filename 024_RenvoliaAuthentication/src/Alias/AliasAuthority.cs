namespace Renvolia.Authentication.Alias
{
	using System;
	using System.Collections.Generic;
	using System.DirectoryServices;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Text;
	using Renvolia.Collections;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Time;
	using Renvolia.Tools;
	using Renvolia.Web;

	/// <summary>Authority that maps users to another directory</summary>
	/// <remarks>
	/// The repository file should contain the name of users that can login like this, each one on a separate line:
	/// - guest  	; the user "guest" will be replaced by the user "guest" in the default directory (specified by the configuration)
	/// - guest|Pa$$w0rd ; the password for the user when logging in will be substituted by "Pa$$w0rd" when trying to perform the logon on the other directory
	/// - guest=dwarfs/anonymous ; the user "guest" will be replaced by the user "anonymous" who will be logged in on the directory "DWARFS"
	/// - guest=anonymous ; the user "guest" will be replaced by the user "anonymous" who will be logged in on the default directory
	/// - guest=dwarfs\\anonymous ; the user "guest" will be replaced by the user "anonymous" who will be logged in on the directory "DWARFS"
	/// - guest |Pa$$w0rd = or dwarfs/anonymous ; all options can be combined
	/// 
	/// The file can also contains comments of empty lines.
	/// 
	/// If the directory has the option "bypass-notfound-alias" enabled, then any user not found in this repository will use the same name and password for the directory specified in the "aliased-directory" parameter.
	/// </remarks>
	public sealed class AliasAuthority : IAuthority, IAliasAuthority
	{
		/// <summary>Unique ID of the authority</summary>
		public string Id
		{
			[NotNull]
			get { return "ALIASAUTH"; }
		}

		/// <summary>Indicates if the authority supports other directories logging users</summary>
		[Obsolete]
		public bool CanLogTrusted
		{
			get { return false; }
		}

		/// <summary>Indicates if the authority supports mapping users</summary>
		public bool CanMapUsers
		{
			get { return true; }
		}

		/// <summary>Indicates if the authority supports listing users</summary>
		public bool CanListUsers([NotNull] UserDirectory directory)
		{
			return true;
		}

		/// <summary>Indicates if the authority supports listing groups</summary>
		public bool CanListGroups([NotNull] UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indicates if the authority supports searching for a user by their PUK code</summary>
		public bool CanSearchPukCodes([NotNull] UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indicates if the authority supports validating user PIN codes</summary>
		public bool CanVerifyPinCodes([NotNull] UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indicates if the authority supports users self registration</summary>
		public bool CanSelfRegUsers([NotNull] UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indique si l'auhorité supporte la recherche par adresse email</summary>
		public bool CanSearchByEmail([NotNull] UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indique si l'auhorité supporte la recherche de compte multi paramètres</summary>
		public bool CanSearchByMultiParam([NotNull] UserDirectory directory)
		{
			return false;
		}


		public int PinCodeSize([NotNull] UserDirectory directory)
		{
			return 4;
		}

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "AliasAuthority");

		#region Initialization / Startup

		/// <summary>Initialize the authority, after AuthManager has performed its own initialization</summary>
		public void Init(AuthManager d)
		{
		}

		/// <summary>Shutdown the authority, after AuthManager has performed its own shutdown</summary>
		public void Shutdown(AuthManager d)
		{
		}

		public void InitDirectory(UserDirectory d)
		{
		}

		public void ShutdownDirectory(UserDirectory d)
		{
		}

		#endregion

		#region Users Management...

		/// <summary>
		/// A name listed in the repository always exists. An unlisted name exists only when bypass
		/// is enabled and the aliased directory, which must be another directory, knows it.
		/// </summary>
		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(user, "user");

			if (Sioux.IsDebug) Sioux.Debug("UserExists(" + directory.Id + "," + user + ")");

			//Alias repository
			var repo = LoadTextRepository(directory);

			if (repo.ContainsKey(user)) return true;
			if (!CanBypassNotFound(directory)) return false;

			UserDirectory aliasedDirectory = directory.Manager.GetDirectory(GetAliasedDirectory(directory), false);
			// Stops the bypass from targeting this same directory, or a directory name that does
			// not resolve.
			if (aliasedDirectory == null || aliasedDirectory == directory)
			{
				return false;
			}
			return aliasedDirectory.UserExists(user, options);
		}

	
		/// <summary>Validate a user name and password</summary>
		public bool Logon([NotNull] UserDirectory directory, [NotNull] Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(token, "token");
			Contract.NotNull(user, "user");

			bool mustValidatePassword = !options.HasFlag(LoginOptions.MustValidatePassword);

			UserDirectory aliasDirectory;
			string aliasUser;
			string aliasCode;
			// When no alias is resolved and bypass is enabled, the user name is forwarded
			// unchanged to the aliased directory and no PIN code is supplied.
			bool isAlias = IsUserAlias(directory, user, password, options, out aliasDirectory, out aliasUser, out aliasCode);
			if (!isAlias)
			{
				if (!CanBypassNotFound(directory))
				{ // the username does not appear to be on this directory!
					if (Sioux.IsAudit && IsAuditLogonFailures(directory.Manager)) Sioux.Audit("Failed to find user " + directory.Id + @"\" + user, true);
					throw new SecurityException("Invalid login or password for " + directory.Id + @"\" + user);
				}
				// but we can bypass the missing username and send it as is to the other directory !
				aliasDirectory = directory.Manager.GetDirectory(GetAliasedDirectory(directory), false);
				aliasUser = user;
				aliasCode = null;
			}

			// Directories compare by Id and users ignoring case. An entry like "guest=guest" on a
			// directory whose aliased directory is itself would log on to itself.
			if (aliasDirectory.Id == directory.Id && String.Equals(aliasUser, user, StringComparison.OrdinalIgnoreCase))
			{ // loopback!
				if (Sioux.IsAudit && IsAuditLogonFailures(directory.Manager)) Sioux.Audit("Rejected loopback user " + directory.Id + @"\" + user, true);
				throw new InvalidOperationException("Loopback in proxy directory '" + directory.Id + "' detected!");
			}

			// The target directory's authority must be registered with the manager, or the logon
			// is rejected before any call is made.
			IAuthority aliasAuthority = directory.Manager.GetAuthority(aliasDirectory.AuthorityId);
			if (aliasAuthority == null)
			{ // Directory._Type est nul? !!!
				if (Sioux.IsAudit && IsAuditLogonFailures(directory.Manager)) Sioux.Audit("Rejected unknown authority for " + directory.Id + @"\" + user, true);
				throw new ArgumentException("Invalid type '" + aliasDirectory.AuthorityId + "' for target directory '" + aliasDirectory.Id, "directory");
			}

			try
			{
				// The target is called with LoginOptions.Default, not with the caller's options.
				if (!aliasAuthority.Logon(aliasDirectory, token, LoginOptions.Default, aliasUser, password))
				{ // logon denied on the other directory
					if (Sioux.IsAudit && IsAuditLogonFailures(directory.Manager)) Sioux.Audit("Proxied logon failed for '" + aliasDirectory.Id + @"\" + aliasUser + "' alias '" + directory.Id + @"\" + user + "'", true);
					return false;
				}
			}
			catch (Exception e)
			{
				// Fatal errors always propagate. Any other exception is logged and becomes a plain
				// failure, unless the rethrow below applies.
				if (e.IsFatalError())
				{ // tout se déchaine!
					throw;
				}
				if (Sioux.IsAudit && IsAuditLogonFailures(directory.Manager)) Sioux.Audit("Proxied logon error for '" + aliasDirectory.Id + @"\" + aliasUser + "' alias '" + directory.Id + @"\" + user + "' : " + e.Message, true);
				if (!token.ErrorOccured && e is SecurityException)
				{ // remonter l'exception pour que les headers WWW-Authenticate soient corrects dans le contexte d'une page web
					throw;
				}
				return false;
			}

			// Through a chain of aliases, the inner call has already marked the token with
			// aliasDirectory.Id. That mark is overwritten here, so the outermost alias is the one
			// recorded. A mark from an unrelated domain is kept.
			if (!token.IsAliased || token.AliasedDomain == aliasDirectory.Id)
			{ // mark the alias
				token.IsAliased = true;
				token.AliasedAccount = user;
				token.AliasedDomain = directory.Id;
			}

			// there was a PIN code set in the repository, and no code in the token, so we set the default value
			if (!string.IsNullOrEmpty(aliasCode) && string.IsNullOrEmpty(token.Code))
			{
				token.Code = aliasCode;
			}

			if (Sioux.IsAudit && IsAuditLogonSuccess(directory.Manager)) Sioux.Audit("Login successful for '" + aliasDirectory.Id + @"\" + aliasUser + "' alias '" + directory.Id + @"\" + user + "'", false);
			return true;
		}

		/// <summary>Indicates if a token has been member of a special group</summary>
		public bool IsMemberOf([NotNull] UserDirectory directory, [NotNull] Token token, [NotNull] string group, LoginOptions options)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(token, "token");
			Contract.NotNull(group, "group");

			// Only the fixed group "Comptes Proxy" is known. Membership means the token's name
			// exists for this directory, bypass included.
			return String.Equals(group, "Comptes Proxy", StringComparison.OrdinalIgnoreCase) && UserExists(directory, token.Name, options);
		}

		/// <summary>Obtient le nom du répertoire cible pour les utilisateurs sans répertoires spécifiques</summary>
		/// <remarks>Le nom du répertoire est celui indiqué dans la clé 'aliased-directory' ou le répertoire par défaut si cette clé n'est pas spécifiée ou est vide</remarks>
		public string GetAliasedDirectory([NotNull] UserDirectory directory)
		{
			// Upper-cased the same way as the directory part of an entry in IsUserAlias.
			string dirName = directory.GetString("aliased-directory", null);
			if (!String.IsNullOrEmpty(dirName)) return dirName.ToUpperInvariant();
			return directory.Manager.DefaultDirectory;
		}

		/// <summary>
		/// The out values start as this directory and the given user. They are only meaningful when
		/// the method returns true.
		/// </summary>
		public bool IsUserAlias([NotNull] UserDirectory directory, string user, string password, LoginOptions options, out UserDirectory aliasDirectory, out string aliasUser, out string aliasCode)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(user, "user");

			aliasDirectory = directory;
			aliasUser = user;
			aliasCode = null;

			// cacheHit is set only on the success path, so every false return, and any exception,
			// is profiled as a failure.
			Timestamp startTime = directory.Clock.Ticks;
			bool cacheHit = false;
			try
			{
				//Alias repository
				var repo = LoadTextRepository(directory);

				string aliasName;

				bool is_bypass = false;

				if (!repo.ContainsKey(user))
				{ // no alias by that name
					if (!CanBypassNotFound(directory)) return false;

					UserDirectory aliasedDirectory = directory.Manager.GetDirectory(GetAliasedDirectory(directory), false);
					if (aliasedDirectory == null || aliasedDirectory == directory) return false;
					if (!aliasedDirectory.UserExists(user, options)) return false;
					is_bypass = true;
				}

				if (is_bypass)
				{ // nothing to check!
					// The bypass is reported only when no password is given. With a password,
					// Logon takes its own bypass branch instead.
					if (password != null) return false;

					aliasName = user;
				}
				else if (directory.AllowPasswords)
				{ // check password
					object o;
					// With passwords allowed, an entry holds the target at [0] and the password at
					// [1].
					string[] info = repo.TryGetValue(user, out o) ? o as string[] : null;
					if (info == null)
					{ //not found
						return false;
					}
					if (password != null)
					{ // must check password
						if (info.Length < 2)
						{ // no password for this alias
							return false;
						}
						if (!PasswordEquals(info[1], password))
						{ // wrong password
							return false;
						}

					}
					else
					{ // don't check password
						if (info.Length < 1)
						{ // not valid
							return false;
						}
						// An entry that carries a password never matches a call without a
						// password.
						if (info.Length > 1)
						{ // not valid
							return false;
						}
					}
					aliasName = info[0];
				}
				else
				{ // no password allowed!
					if (!String.IsNullOrEmpty(password))
					{ // le cas d'un user|xxx
						return false;
					}
					object o;
					aliasName = repo.TryGetValue(user, out o) ? o as string : null;
				}

				if (aliasName == null) return false;

				string dirName;
				// "dwarfs/anonymous" or "dwarfs\anonymous" gives dirName "DWARFS" and user
				// "anonymous". "anonymous" uses the aliased directory. "/anonymous" gives an empty
				// dirName, which falls back to the default directory.
				int p = aliasName.IndexOfAny(new[] { '\\', '/' });
				if (p < 0)
				{
					dirName = GetAliasedDirectory(directory);
				}
				else
				{ // spécifié directement dans le répertoire
					dirName = aliasName.Substring(0, p).ToUpperInvariant();
					aliasName = aliasName.Substring(p + 1);
				}
				if (String.IsNullOrEmpty(dirName))
				{
					dirName = directory.Manager.DefaultDirectory;
				}
				aliasDirectory = directory.Manager.GetDirectory(dirName, false);

				// Trim drops blanks left around the name in the file.
				aliasUser = aliasName.Trim();
				cacheHit = true;

				return true;
			}
			finally
			{
				directory.ProfilingUpdate(startTime, "is_user_alias", !cacheHit, ProfilingCacheability.InMemory);
			}
		}


		#endregion

		#region Users and Groups listing...

		public IList<string> ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			Contract.NotNull(directory, "directory");

			Timestamp startTime = directory.Clock.Ticks;
			try
			{
				var repo = LoadTextRepository(directory);

				// Lower-cased to match UserInfo.User from GetUserInfo.
				var users = repo.Keys.Select(x => x.ToLowerInvariant()).ToList();
				directory.ProfilingUpdate(startTime, "list_users", failure: false, cacheability: ProfilingCacheability.InMemory);

				return users;
			}
			catch
			{
				directory.ProfilingUpdate(startTime, "list_users", failure: true, cacheability: ProfilingCacheability.InMemory);
				throw;
			}
		}

		public int GetUsersCount(UserDirectory directory, string filterName)
		{
			Contract.NotNull(directory, "directory");

			var repo = LoadTextRepository(directory);

			return repo.Count;
		}

		public IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException("Alias directories don't support user groups!");
		}

		public int GetGroupsCount(UserDirectory directory)
		{
			return -1;
		}

		/// <summary>
		/// Built from the name alone, without reading the repository, so unlisted names get an
		/// entry too. Directory "PROXY" with name "Guest" gives Account "PROXY\guest" and FullName
		/// "Guest".
		/// </summary>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(name, "name");

			UserInfo info = new UserInfo();
			info.InternalUserId = name;
			info.IsGroup = false;
			info.Domain = directory.Id;
			info.User = name.ToLowerInvariant();
			info.Account = info.Domain + "\\" + info.User;

			info.FullName = name;
			info.Email = null;
			info.IsAdmin = false;
			return info;

		}

		#endregion

		#region Cache Management...

		public void Test(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			Timestamp startTime = directory.Clock.Ticks;
			try
			{
				// Reads the file directly rather than the cached copy, so a missing or unreadable
				// file is reported even while an older copy stays cached.
				string path = PathEnv.ExpandPath(directory.RepositoryPath);
				if (!File.Exists(path))
				{
					throw new FileNotFoundException("Repository file not found: " + path);
				}

				var repo = TextListHelper.ReadFromFile(path, Encoding.Default, StringComparer.OrdinalIgnoreCase, false, null);


				directory.ProfilingUpdate(startTime, "test", failure: false, cacheability: ProfilingCacheability.None);

			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				directory.ProfilingUpdate(startTime, "test", failure: true, cacheability: ProfilingCacheability.None);
				// Wraps the error with the directory Id and the original exception type. The inner
				// exception is kept.
				throw new InvalidOperationException("AliasAuthority test failed on " + directory.Id + ": [" + e.GetType().Name + "] " + e.Message, e);
			}
		}

		public void Reset(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			// Same lock object as LoadTextRepository, so a reset cannot interleave with a load.
			lock (directory)
			{ // Forcer le rechargement de la liste
				// A null list makes the next LoadTextRepository re-read the file. The stored
				// timestamp is replaced on that reload.
				directory["list"] = null;

				directory.ProfilingReset();
			}
		}

		/// <summary>Reset any cache for an individual user account</summary>
		public void ResetUserCache(UserDirectory directory, string user)
		{
		}

		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
		}

		#endregion

		#region Private Methods...

		/// <summary>
		/// Caches the parsed file in directory["list"] and its last write time in
		/// directory["list_lastmodified"]. Both are read and written under lock(directory).
		/// </summary>
		private IDictionary<string, object> LoadTextRepository(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			const bool UseMemoryCache = true;

			IDictionary<string, object> repo;
			if (UseMemoryCache)
			{ // check if the cached version is up-to-date
				lock (directory)
				{
					repo = directory["list"] as IDictionary<string, object>;

					if (repo != null)
					{ // there is a cached version in memory, but may be outdated
						object tmp = directory["list_lastmodified"];
						DateTime lastModified = tmp == null ? DateTime.MinValue : (DateTime)tmp;

						FileInfo fi = new FileInfo(PathEnv.ExpandPath(directory.RepositoryPath));
						// Compared with != rather than >, so restoring an older file also triggers
						// a reload.
						if (fi.LastWriteTime != lastModified)
						{ // the file has been modified since the last time!
							// A missing stamp reads as MinValue, and no "modified" message is
							// logged for it.
							if (Sioux.IsInfo && lastModified != DateTime.MinValue) Sioux.Info("Repository file '" + directory.RepositoryPath + "' has been modified at " + fi.LastWriteTime.ToDateTimeString() + " ! Reloading...");
							directory["list"] = null; //force a reload of the stored list!
							// Other caches held by the directory are dropped together with the old
							// list.
							directory.ClearCaches();
							repo = null;
						}
					}
				}
				if (repo != null)
				{ // valid cache
					directory.ProfilingCache(hit: true);
					return repo;
				}
			}

			directory.ProfilingCache(hit: false);

			//cache is empty for this directory, or disabled, so we need to (re-)load the list from the repoitory file

			lock (directory)
			{
				// Path is expanded again here, so the file read and the stamp taken below always
				// use the same path.
				string path = PathEnv.ExpandPath(directory.RepositoryPath);

				try
				{
					repo = TextListHelper.ReadFromFile(path, Encoding.Default, StringComparer.OrdinalIgnoreCase, directory.AllowPasswords, null);
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
					// Nothing is cached on failure, so the next call tries the file again.
					if (Sioux.IsWarning) Sioux.Warning("The repository file '" + directory.RepositoryPath + "' for directory '" + directory.Id + "' could not be opened! [" + e.GetType().Name + "] " + e.Message);
					throw;
				}

				if (UseMemoryCache)
				{ // cache it
					directory["list"] = repo;
					FileInfo fi = new FileInfo(path);
					if (Sioux.IsProfile) Sioux.Profile("Caching repository file '" + fi.Name + "' last modified " + fi.LastWriteTime.ToDateTimeString());
					// Stamp taken after the read. Any later change to the file's write time forces
					// a reload.
					directory["list_lastmodified"] = fi.LastWriteTime;
				}
				return repo;
			}
		}

		private static bool PasswordEquals(string expected, string actual)
		{
			// Null equals only null.
			if (expected == null || actual == null) return expected == actual;
			// A length difference alone makes the result false. For example, "abc" against
			// "abcabc" gives 3 ^ 6 = 5.
			int diff = expected.Length ^ actual.Length;
			// The loop runs over actual's full length whatever the first mismatch. Its running
			// time depends on actual's length, not on where the strings differ.
			for (int i = 0; i < actual.Length; i++)
			{
				// Expected is reused cyclically by modulo. An empty expected uses '\0', and the
				// length term already rejects any non-empty actual.
				char c = expected.Length > 0 ? expected[i % expected.Length] : '\0';
				diff |= c ^ actual[i];
			}
			return diff == 0;
		}

		private static bool CanBypassNotFound(UserDirectory directory)
		{
			if (directory == null) return false;
			// Bypass is off unless the directory enables "bypass-notfound-alias".
			return directory.GetBoolean("bypass-notfound-alias", defaultValue: false);
		}

		public bool IsAuditLogonFailures(AuthManager auth)
		{
			// Failure auditing defaults to on, success auditing to off.
			return auth.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-failures", defaultValue: true);
		}

		public bool IsAuditLogonSuccess(AuthManager auth)
		{
			return auth.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-success", defaultValue: false);
		}

		#endregion

	}
}
