/*
 * Authenticates and looks up users in a SQL database, using query templates from the directory
 * configuration whose $LOGIN, $PUK, $EMAIL and $VALUE placeholders are replaced with SQLEncode'd
 * input. InitDirectory builds the per-directory caches and stores a SqlProxy under
 * directory["sql"], which every lookup casts back, so it must run before any query; Reset runs
 * ShutdownDirectory then InitDirectory under a lock. GetUserFields is the central read path used
 * by UserExists, Logon, GetUserInfo and GetUserPinCode: it checks the info and not-found caches,
 * runs the user query, maps columns by position into a SqlUserInfo, resolves groups and refills
 * the caches. PUK and email searches run their own queries with their own caches. On SQL failures,
 * cached entries can be returned again with forceCache set when the directory allows a cold cache.
 */
#nullable enable

namespace Renvolia.Authentication.SQL
{
	using System.Diagnostics;
	using System.IO.Compression;
	using System.Security;
	using Renvolia.Authentification;
	using Renvolia.Authentication.LDAP;
	using Renvolia.Configuration;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;

	public class SQLGenericAuthority : IAuthority, IPukSearchableAuthority, IEmailSearchableAuthority, IMultiParamSearchableAuthority
	{
		/// <summary>
		/// Sink for this class's log, audit and profiling messages, under the AUTH category.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "SQLGenericAuthority");

		/// <summary>
		/// Cache of SqlUserInfo entries; the three timeouts below are passed to GetCacheTimeout as
		/// default, minimum and maximum for the configured value.
		/// </summary>
		private const string INFO_CACHE = "info_cache";
		private static readonly TimeSpan USER_TIMEOUT = TimeSpan.FromHours(2);
		private static readonly TimeSpan USER_TIMEOUT_MIN = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan USER_TIMEOUT_MAX = TimeSpan.FromDays(30);

		/// <summary>
		/// Cache of lookups that found no user; its default of one minute is much shorter than the
		/// two hours of the other caches.
		/// </summary>
		private const string NOTFOUND_CACHE = "notfound_cache";
		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MIN = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MAX = TimeSpan.FromDays(7);
		
		/// <summary>
		/// Cache mapping an email address to the login returned by the email query.
		/// </summary>
		private const string EMAIL_CACHE = "email_cache";
		private static readonly TimeSpan EMAIL_TIMEOUT = TimeSpan.FromHours(2);
		private static readonly TimeSpan EMAIL_TIMEOUT_MIN = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan EMAIL_TIMEOUT_MAX = TimeSpan.FromDays(30);

		/// <summary>
		/// Cache mapping a PUK key to the login returned by the PUK query.
		/// </summary>
		private const string PUK_CACHE = "puk_cache";
		private static readonly TimeSpan PUK_TIMEOUT = TimeSpan.FromHours(2);
		private static readonly TimeSpan PUK_TIMEOUT_MIN = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan PUK_TIMEOUT_MAX = TimeSpan.FromDays(30);

		/// <summary>
		/// Counter bumped by OnBreakerStatusChanged each time the database becomes available again;
		/// GetApplicationName appends it once it is above zero.
		/// </summary>
		private int m_applicationSessionId;

		public virtual string Id => "SQLGENAUTH";

		public bool CanLogTrusted => true;

		public bool CanMapUsers => false;

		public bool CanListUsers(UserDirectory d)
			=> true;

		public bool CanListGroups(UserDirectory d)
			=> true;

		public bool CanSearchPukCodes(UserDirectory d)
			=> true;

		public bool CanVerifyPinCodes(UserDirectory d)
			=> true;

		/// <summary>
		/// Self-registration and user mapping are reported as unsupported for every directory,
		/// whatever its configuration.
		/// </summary>
		public bool CanSelfRegUsers(UserDirectory d)
			=> false;

		public bool CanSearchByEmail(UserDirectory d)
			=> true;

		public bool CanSearchByMultiParam(UserDirectory d)
			=> true;

		/// <summary>
		/// Reads the same sqlgen/sql-pincode-size key that GetUserPinCodeAlgorithm passes to
		/// MiniPinCodeAlgorithm, so the reported size matches generated PINs; the long value is
		/// cast to int.
		/// </summary>
		public int PinCodeSize(UserDirectory directory)
			=> (int) directory.GetLong("sqlgen/sql-pincode-size", 4L);

		/// <summary>
		/// Nothing is held at manager level; all per-directory state is created in InitDirectory
		/// and released in ShutdownDirectory.
		/// </summary>
		public void Init(AuthManager d)
		{ }

		public void Shutdown(AuthManager d)
		{ }

		[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "CommentTypo")]
		public virtual void InitDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			if (Sioux.IsVerbose) Sioux.Verbose("Initializing Generic SQL Directory " + directory.Id + "...");

			TimeSpan timeout;

			// Each cache gets a timeout from its own configuration key, bounded by the MIN and MAX
			// constants above.
			timeout = directory.GetCacheTimeout("sqlgen/caching/timeout-fields", USER_TIMEOUT, USER_TIMEOUT_MIN, USER_TIMEOUT_MAX);
			// Entries in this cache are SqlUserInfo objects, converted to and from JSON by the
			// nested class's Serialize and Deserialize.
			directory.InitializeCache(INFO_CACHE, timeout, true, SqlUserInfo.Serialize, SqlUserInfo.Deserialize);

			timeout = directory.GetCacheTimeout("sqlgen/caching/timeout-notfound", NOTFOUND_TIMEOUT, NOTFOUND_TIMEOUT_MIN, NOTFOUND_TIMEOUT_MAX);
			directory.InitializeCache(NOTFOUND_CACHE, timeout, true, UserCacheInfo<bool>.Serialize, UserCacheInfo<bool>.Deserialize);

			timeout = directory.GetCacheTimeout("sqlgen/caching/timeout-email", EMAIL_TIMEOUT, EMAIL_TIMEOUT_MIN, EMAIL_TIMEOUT_MAX);
			directory.InitializeCache(EMAIL_CACHE, timeout, true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);

			timeout = directory.GetCacheTimeout("sqlgen/caching/timeout-puk", PUK_TIMEOUT, PUK_TIMEOUT_MIN, PUK_TIMEOUT_MAX);
			directory.InitializeCache(PUK_CACHE, timeout, true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);

			// The proxy is built from the sqlgen/sql configuration node and the manager's secure
			// configuration, and is named with the current session counter so it can be renamed
			// later by OnBreakerStatusChanged.
			var psql = new SqlProxy(directory.ConfigNode.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig)
			{
				ApplicationName = GetApplicationName()
			};

			// The proxy stored under "sql" is what UserExists, Logon, the searches and the PIN
			// methods cast back and use.
			directory["ready"] = true;
			directory["sql"] = psql;
		}

		public void ShutdownDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));
			// After this, lookups have no proxy until InitDirectory runs again, as Reset does.
			directory["sql"] = null;
			directory["ready"] = false;
		}

		/// <summary>Construit la requête SQL afin de récupérer les infos d'un utilisateur</summary>
		protected virtual string GetRequestUserInfos(SqlProxy proxy, UserDirectory dir)
		{
			// GetUserFields reads the result by column position: 0 login, 1 password, 2 full name,
			// 3 email, then optional 4 group, 5 code and the PUK, home folder and PIN columns, so
			// a custom query must keep this order.
			return dir.GetString("sqlgen/query-user-infos", "SELECT login, password, fullname, email FROM users WHERE login=$LOGIN AND locked=0");
		}

		/// <summary>Construit la requête SQL afin de récupérer les appertenances d'un utilisateur</summary>
		/// <returns>Doit renvoyer 1 ligne par groupe auquel il appertient</returns>
		protected virtual string? GetRequestUserGroups(SqlProxy proxy, UserDirectory dir)
		{
			// GetGroups treats a null, empty or literal "NULL" result as "no group query
			// configured".
			return dir.GetString("sqlgen/query-user-groups", null);
		}

		/// <summary>Construit la requête SQL afin de récupérer la liste des groupes</summary>
		/// <returns>Doit renvoyer une ligne par groupe existant</returns>
		protected virtual string? GetRequestGroupsList(SqlProxy proxy, UserDirectory dir)
		{
			return dir.GetString("sqlgen/query-groups-list", null);
		}

		/// <summary>
		/// Maps a raw group id to a display name through a &lt;group id="..."&gt; element under
		/// sqlgen/groups, falling back to the id when the section, the element or its text is
		/// missing; for example id "adm" with &lt;group id="adm"&gt;Administrators&lt;/group&gt;
		/// gives "Administrators".
		/// </summary>
		private static string GetGroupName(UserDirectory directory, string id)
		{
			var xn = Config.SelectSingleNode(directory.ConfigPath + "/sqlgen/groups");
			if (xn == null) return id;

			// The id is validated before it is spliced into the XPath expression built on the next
			// line.
			KTL.CheckIsValidXmlId(id, null);
			xn = xn.SelectSingleNode("group[@id=\"" + id + "\"]");
			if (xn == null) return id;
			var groupName = xn.InnerText;
			if (string.IsNullOrEmpty(groupName)) return id;
			return groupName;
		}

		/// <summary>
		/// True only when an entry exists and holds true; a missing entry or a cached false (user
		/// found on the last lookup) both give false.
		/// </summary>
		private static bool GetNotFoundFromCache(UserDirectory directory, string key, bool forceCache)
		{
			return directory.TryGetFromCache(NOTFOUND_CACHE, key, forceCache, out bool isNotFound)
				? isNotFound
				: false;
		}

		/// <summary>
		/// A null value removes the entry; false is written after a successful lookup so a stale
		/// "not found" entry does not hide the user.
		/// </summary>
		private static void AddToNotFoundCache(UserDirectory directory, string key, bool? value)
		{
			if (value == null)
			{
				directory.RemoveFromCache(NOTFOUND_CACHE, key);
			}
			else
			{
				directory.AddToCache(NOTFOUND_CACHE, key, value.Value, false);
			}
		}

		private static SqlUserInfo? GetUserInfoFromCache(UserDirectory directory, string user, bool forceCache)
		{
			// Entries of another type, or no entry, give null through the as-cast.
			return directory.GetFromCache(INFO_CACHE, user, forceCache) as SqlUserInfo;
		}

		private static void AddUserInfoToCache(UserDirectory directory, string user, SqlUserInfo? infos)
		{
			if (infos == null)
			{
				directory.RemoveFromCache(INFO_CACHE, user);
			}
			else
			{
				// The entry is stored under its own CacheKey, the UserAccount read from the
				// database, while the removal branch and GetUserInfoFromCache use the user
				// argument as key.
				directory.AddToCache(INFO_CACHE, infos, false);
			}
		}

		private static string? GetUserFromEmailCache(UserDirectory directory, string email, bool forceCache)
		{
			return directory.TryGetFromCache<string>(EMAIL_CACHE, email, forceCache, out string user)
				? user
				: null;
		}

		private static void AddUserToEmailCache(UserDirectory directory, string email, string? user)
		{
			if (user == null)
			{
				directory.RemoveFromCache(EMAIL_CACHE, email);
			}
			else
			{
				directory.AddToCache(EMAIL_CACHE, email, user, false);
			}
		}

		private static string? GetUserFromPukCache(UserDirectory directory, string puk, bool forceCache)
		{
			return directory.TryGetFromCache<string>(PUK_CACHE, puk, forceCache, out string user)
				? user
				: null;
		}

		private static void AddUserToPukCache(UserDirectory directory, string puk, string? user)
		{
			if (user == null)
			{
				directory.RemoveFromCache(PUK_CACHE, puk);
			}
			else
			{
				directory.AddToCache(PUK_CACHE, puk, user, false);
			}
		}

		internal string GetApplicationName()
		{
			// For example, on machine SRV1 with session counter 2 this gives the OEM name followed
			// by " SQL Directory (SRV1)  #2", with two spaces because of the trailing space before
			// the suffix.
			string appName = Oem.Watchdoc.Name + " SQL Directory (" + Environment.MachineName + ") ";
			if (m_applicationSessionId > 0) appName += " #" + m_applicationSessionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
			return appName;
		}

		/// <summary>Obtient les infos de base (password, fullname, email) sur un utilisateur</summary>
		private static SqlUserInfo? GetUserFields(SqlProxy psql, UserDirectory directory, string user, LoginOptions options, out string? uid, out bool fromCache)
		{
			// Outputs are reset first so every early return leaves them defined; uid is only set
			// when infos come from the cache or the database.
			uid = null;
			fromCache = false;
			// With BypassCache set, the caches are neither read here nor written after the query,
			// since both steps are gated by this flag.
			bool useRequestCache = directory.CacheRequestEnabled && ((options & LoginOptions.BypassCache) == 0);
			if (useRequestCache)
			{ // check in the cache first
				var infos = GetUserInfoFromCache(directory, user, false);
				if (infos != null)
				{
					directory.ProfilingCache(hit: true);
					uid = infos.Uid;
					fromCache = true;
					return infos;
				}
				// A cached "not found" returns null with fromCache true; callers see the same
				// result as an unknown user in the database.
				if (GetNotFoundFromCache(directory, user, false))
				{ // user not found previously, no need to check twice in the DB
					directory.ProfilingCache(hit: true);
					if (Sioux.IsDebug && IsDebugUsers(directory)) Sioux.Debug("SQLAuth: failure cache hit for '" + directory.Id + "\\" + user + "'");
					fromCache = true;
					return null;
				}
				directory.ProfilingCache(hit: false);
			}

			// The breaker request is disposed when the method ends; it is marked failed below only
			// for SQL errors.
			using var breaker = directory.CreateNewRequest(false, "get_user_fields");
			// The method is static, so the query template is fetched through the directory's
			// Authority instance, which lets subclass overrides of GetRequestUserInfos apply; any
			// other authority type logs an error and is treated as an unknown user.
			var psql_tmp = directory.Authority as SQLGenericAuthority;
			if (psql_tmp == null)
			{
				if (Sioux.IsError) Sioux.Error($"Wrong type of Authority, please check your configuration: {directory}");
				return null;
			}
			string reqString = psql_tmp.GetRequestUserInfos(psql, directory);
			// The login is trimmed and encoded, then substituted for every $LOGIN occurrence in
			// the template.
			reqString = reqString.Replace("$LOGIN", psql.SQLEncode(user.Trim(), true));
			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("GetUserInfo(" + directory.Id + "): " + reqString);
			var reqCommand = psql.CreateRawQuery(reqString);

			var ticksSqlRead = directory.Clock.Ticks;
			try
			{
				// CloseConnection closes the underlying connection when the reader is disposed at
				// the end of this block.
				using var reader = psql.ExecuteReader(reqCommand, System.Data.CommandBehavior.CloseConnection);
				if (!reader.HasRows)
				{ // the user was not found in the database, add to the failure cache
					reader.Close();
					directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: false, cacheability: ProfilingCacheability.Cacheable);
					// A "not found" is cached only when both request caching and not-found caching
					// are enabled for the directory.
					if (useRequestCache && directory.CacheNotFoundEnabled)
					{
						if (Sioux.IsProfile && IsDebugUsers(directory)) Sioux.Profile("SQLAuth: adding '" + directory.Id + "\\" + user + "' to failure cache!");
						AddToNotFoundCache(directory, user, value: true);
					}
					return null;
				}

				reader.Read();
				// Column 0 falls back to the typed login when null or empty; the database spelling
				// becomes UserAccount, which Logon compares with the typed name to detect aliases.
				string userName = SqlHelper.GetFieldString(reader, fieldIndex: 0, user);
				if (string.IsNullOrEmpty(userName)) userName = user;

				string password = SqlHelper.GetFieldString(reader, fieldIndex: 1, null);
				string? userFullname = SqlHelper.GetFieldString(reader, fieldIndex: 2, userName);
				string? email = SqlHelper.GetFieldString(reader, fieldIndex: 3, null);

				if (string.IsNullOrEmpty(userFullname)) userFullname = userName;

				// Group and code columns are read only when the query returns at least five or six
				// columns.
				string? group = reader.FieldCount >= 5 ? SqlHelper.GetFieldString(reader, fieldIndex: 4, null) : null;
				string? code = reader.FieldCount >= 6 ? SqlHelper.GetFieldString(reader, fieldIndex: 5, defaultValue: null) : null;
				// The internal user id is the expanded query text itself, which Logon copies into
				// token.InternalUserId.
				uid = reqString;
				var infos = new SqlUserInfo { Date = directory.Clock.Now, UserAccount = userName, Password = password, FullName = userFullname, Email = email, Uid = uid };
				// fieldIndex counts columns from 1, so 7 means ordinal 6; each enabled feature
				// takes the next column and moves the index on. With PUK off and home folder on,
				// the home folder comes from ordinal 6; with PUK, home folder and PIN all on, they
				// come from ordinals 6, 7 and 8.
				int fieldIndex = 7;

				if (GetUserHasPukCode(directory) && reader.FieldCount >= fieldIndex)
				{
					// A null or empty PUK column leaves infos.puk unset.
					string inputPuk = SqlHelper.ObjectToString(reader.GetValue(fieldIndex - 1), string.Empty);
					fieldIndex++;
					if (inputPuk != string.Empty)
					{
						// With generation on, the column value is an id that GetUserPuk combines
						// with the domain SID; with it off, the column is copied unchanged.
						if (MustGeneratePukCode(directory))
						{ // must transform an user id in a puk code
							infos.puk = GetUserPuk(directory, inputPuk, userName);
						}
						else
						{ // the value from the database is already a puk code: trust the DBA!
							infos.puk = inputPuk;
						}
					}
				}

				if (GetUserHasHomeFolder(directory) && reader.FieldCount >= fieldIndex)
				{
					string folder = SqlHelper.GetFieldString(reader, fieldIndex: fieldIndex - 1, null);
					fieldIndex++;
					if (!string.IsNullOrEmpty(folder)) infos.HomeFolder = folder;
				}

				if (GetUserHasPinCode(directory) && reader.FieldCount >= fieldIndex)
				{
					string pin = SqlHelper.GetFieldString(reader, fieldIndex: fieldIndex - 1, null);
					if (!string.IsNullOrEmpty(pin)) infos.Pin = pin;
				}

				// A second row means the login is ambiguous; the method returns null, like an
				// unknown user, and nothing is cached.
				if (reader.Read())
				{
					if (Sioux.IsError)
						Sioux.Error("CONFLICT on directory[" + directory.Id + "], several results for login[" + userName + "]");
					return null;
				}

				// A group from column 5 takes precedence and skips the group query; otherwise
				// GetGroups runs, and its null (no query configured) becomes an empty array.
				if (!string.IsNullOrEmpty(group))
				{
					infos.Groups = new string[] { GetGroupName(directory, group) };
				}
				else
				{
					infos.Groups = GetGroups(psql, directory, userName) ?? Array.Empty<string>();
				}

				if (!string.IsNullOrEmpty(code))
				{
					infos.Code = code;
				}

				directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: false, cacheability: ProfilingCacheability.Cacheable);
				// A successful read stores the entry and records "not found = false" for the same
				// login.
				if (useRequestCache)
				{
					AddUserInfoToCache(directory, user, infos);
					AddToNotFoundCache(directory, user, value: false);
				}
				return infos;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: true, cacheability: ProfilingCacheability.Cacheable);
				// Only errors recognised by SqlHelper.IsSqlError mark the breaker request as
				// failed; other exceptions are logged and rethrown without touching it.
				if (IsHardError(e))
				{
					breaker.Failure();
				}

				Sioux.Error("Internal error while fetching infos for user '" + user + "': " + SqlHelper.GetErrorMessage(e, psql));
				// Cold-cache fallback applies only when the breaker reports failure, request
				// caching is on and the directory allows it; entries are then read with forceCache
				// set.
				if (breaker.HasFailed & useRequestCache && directory.CanUseColdCacheOnFailure)
				{
					// return old copy of value in cache
					var infos = GetUserInfoFromCache(directory, user, true);
					if (infos != null)
					{
						fromCache = true;
						return infos;
					}
					if (GetNotFoundFromCache(directory, user, true))
					{ // user not found previously, no need to check twice in the DB
						fromCache = true;
						return null;
					}
				}
				// Without a usable cached value the original exception propagates to the caller.
				throw;
			}
		}

		/// <summary>Obtient les appartenances à des groupes d'un utilisateur</summary>
		private static string[]? GetGroups(SqlProxy psql, UserDirectory directory, string user)
		{
			var psql_tmp = directory.Authority as SQLGenericAuthority;
			if (psql_tmp == null)
			{
				if (Sioux.IsError) Sioux.Error($"Wrong type of Authority, please check your configuration: {directory}");
				return null;
			}
			string? reqString = psql_tmp.GetRequestUserGroups(psql, directory);

			if (string.IsNullOrEmpty(reqString) || reqString == "NULL")
			{ // not configured
				return null;
			}

			// Same encoding and $LOGIN substitution as the user query, using the database login
			// passed by GetUserFields.
			reqString = reqString.Replace("$LOGIN", psql.SQLEncode(user.Trim(), true));
			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("GetGroups(" + directory.Id + "): " + reqString);

			var reqCommand = psql.CreateRawQuery(reqString);
			var ticksSqlRead = directory.Clock.Ticks;
			try
			{
				using var reader = psql.ExecuteReader(reqCommand, System.Data.CommandBehavior.CloseConnection);
				if (!reader.HasRows)
				{ // pas trouvé d'appartenance!
					directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: false, cacheability: ProfilingCacheability.Cacheable);
					return Array.Empty<string>();
				}
				var groups = new List<string>();
				while (reader.Read())
				{
					// Only column 0 is read; each raw value goes through GetGroupName, so
					// configured display names replace database ids.
					string group = reader.GetString(ordinal: 0);
					group = GetGroupName(directory, group);
					if (!string.IsNullOrEmpty(group)) groups.Add(group);
				}
				directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: false, cacheability: ProfilingCacheability.Cacheable);
				return groups.ToArray();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: true, cacheability: ProfilingCacheability.Cacheable);
				Sioux.Error("Internal error while fetching groups for user '" + user + "': " + SqlHelper.GetErrorMessage(e, psql));
				throw;
			}
		}

		/// <summary>
		/// Classifies only SQL errors, as judged by SqlHelper, as hard failures for the breaker;
		/// null gives false.
		/// </summary>
		private static bool IsHardError(Exception? e)
		{
			if (e == null) return false;
			if (SqlHelper.IsSqlError(e)) return true;
			return false;
		}

		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));

			var psql = (SqlProxy)directory["sql"]!;
			// True when GetUserFields returns infos; a cached or fresh "not found" and a
			// duplicate-row conflict all give false, while database errors propagate.
			var infos = GetUserFields(psql, directory, user, options, out string? _, out bool _);
			return infos != null;
		}

		/// <summary>Valide le login et le mot de passe d'un utilisateur</summary>
		/// <param name="directory">Directory du compte</param>
		public virtual bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory);
			Contract.NotNull(token);
			Contract.NotNull(user);

			// Without MustValidatePassword the password argument is ignored and only the account's
			// existence is checked.
			bool mustCheckPassword = ((options & LoginOptions.MustValidatePassword) != 0);
			string? uid;
			var psql = (SqlProxy)directory["sql"]!;
			SqlUserInfo infos;
			bool fromCache;
			try
			{
				infos = GetUserFields(psql, directory, user, options, out uid, out fromCache)!;
			}
			catch (Exception e)
			{
				// The failure is recorded on the token before the exception is rethrown to the
				// caller.
				token.Failed(e);
				throw;
			}

			if (infos == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Unable to find user " + directory.Id + "\\" + user, true);
				throw new SecurityException("Invalid login or password for " + directory.Id + "\\" + user);
			}
			// The comparison with the password column is exact and case-sensitive; a null column
			// matches only a null argument.
			if (mustCheckPassword && password != infos.Password)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Password check failed for user " + directory.Id + "\\" + user, true);
				throw new SecurityException("Login or password invalid for " + directory.Id + "\\" + user);
			}
			if (Sioux.IsAudit && IsAuditLogonSuccess(directory))
				Sioux.Audit("SQL logon successful for '" + directory.Id + "\\" + user + "'", false);

			token.FromCache = fromCache;
			token.InternalUserId = uid;
			token.Account = directory.Id + "\\" + infos.UserAccount;
			token.Name = infos.UserAccount;
			token.Domain = directory.Id;
			token.FullName = infos.FullName;
			// The email is copied only when the directory's EmailMethod is not "NONE".
			if (directory.EmailMethod != "NONE")
				token.EMail = infos.Email;
			token.IsAnonymous = false;
			token.AddGroups(infos.Groups);
			if (infos.Code != null)
				token.Code = infos.Code;
			if (!string.IsNullOrEmpty(infos.HomeFolder))
				token.HomeFolder = infos.HomeFolder;
			token.AuthorityId = Id;
			// An alias is recorded when the typed login differs from the database login other than
			// by case; typing "jdoe.alias" for a row whose login is "jdoe" gives AliasedAccount
			// "jdoe.alias", while "JDOE" for "jdoe" records no alias.
			if (!string.Equals(user, token.Name, StringComparison.OrdinalIgnoreCase))
			{
				token.IsAliased = true;
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = user.ToLowerInvariant();
			}

			if (!string.IsNullOrWhiteSpace(infos.puk))
				token.PukCode = infos.puk.Trim();

			// A PIN stored in the database wins; otherwise, when PINs are enabled, one is
			// generated from the account with subSeed 0, using the same inputs as GetUserPinCode
			// so both give the same value.
			if (!string.IsNullOrWhiteSpace(infos.Pin))
			{ // from cache or by value?
				token.PinCode = infos.Pin!.Trim();
			}
			else if (GetUserHasPinCode(directory))
			{ // must generate from code
				var pc = GetUserPinCodeAlgorithm(directory);
				var seed = GetUserPinCodeDomainSeed(directory);
				long subSeed = 0;
				token.PinCode = pc.GenerateCode(seed, infos.UserAccount, subSeed);
			}

			return true;
		}

		/// <summary>Verifie si un utilisateur apparient à un groupe</summary>
		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory);
			Contract.NotNull(token);
			Contract.NotNull(group);

			// The token must belong to this directory, either directly or through its aliased
			// domain.
			if (token.Domain != directory.Id && token.AliasedDomain != directory.Id) return false;
			if (group.Length == 0) return false;
			var groups = token.Groups;
			if (groups == null || groups.Length == 0) return false;
			// A leading '~' passes the rest of the string as a pattern to KTL.LikeAny; otherwise
			// group names are compared case-insensitively.
			if (group[0] == '~')
			{
				return KTL.LikeAny(token.Groups, group.Substring(1), true);
			}
			foreach (string grp in token.Groups)
				if (group.Equals(grp, StringComparison.OrdinalIgnoreCase)) return true;

			return false;
		}

		/// <summary>Obtient les infos publiques de base (Domaine, Compte, Nom Complet et email) sur un comtpe utilisateur dans ce dossier</summary>
		/// <param name="name">Nom du compte à requêter</param>
		/// <remarks>Si le compte n'existe pas alors une exception ArgumentException est levée !</remarks>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(name, nameof(name));

			var psql = (SqlProxy) directory["sql"]!;
			// Unknown users raise ArgumentException, which also stops SearchUser when one of its
			// rows cannot be resolved.
			var infos = GetUserFields(psql, directory, name, options, out string? uid, out bool fromCache)!;
			if (infos == null)
				throw new ArgumentException("The user " + directory.Id + "\\" + name + " does not exist!");

			// User and Account use the lowercased requested name, not the UserAccount read from
			// the database.
			var db = new UserInfo
			{
				FromCache = fromCache,
				InternalUserId = uid,
				Domain = directory.Id,
				User = name.ToLowerInvariant(),
				Account = directory.Id + "\\" + name.ToLowerInvariant(),
				FullName = infos.FullName,
				Email = infos.Email,
				IsAdmin = false,
				DateCache = infos.Date,
				PukCode = infos.puk,
				PinCode = infos.Pin,
			};

			return db;
		}

		/// <summary>Retourne la liste des utilisateurs dans cet annuaire</summary>
		/// <remarks>NOT IMPLEMENTED</remarks>
		public IList<string> ListUsers(UserDirectory directory, string? filterName, int start, int count, string? sort)
		{
			// Always throws; user listing goes through SQL in no form here.
			throw new NotSupportedException("SQL directories don't support user listing!");
		}

		/// <summary>Retourne le nombre d'utilisateur dans cet annuaire</summary>
		/// <remarks>Retourne toujours -1, car on ne peut sauver lister les utilisateurs!</remarks>
		public int GetUsersCount(UserDirectory directory, string? filterName)
		{
			// pas possible en SQL!
			return -1;
		}

		/// <summary>Liste les groupes existant dans cet annuaire</summary>
		public IList<GroupInfo>? ListGroups(UserDirectory directory, string? filterName, int start, int count)
		{
			Contract.NotNull(directory, nameof(directory));

			var psql = (SqlProxy)directory["sql"]!;
			string reqString = GetRequestGroupsList(psql, directory)!;
			if (!string.IsNullOrEmpty(reqString) && reqString != "NULL")
			{
				var reqCommand = psql.CreateRawQuery(reqString);
				var ticksSqlRead = directory.Clock.Ticks;
				try
				{
					using var reader = psql.ExecuteReader(reqCommand, System.Data.CommandBehavior.CloseConnection);
					if (!reader.HasRows)
					{ // pas trouvé de groupes!
						directory.ProfilingUpdate(ticksSqlRead, "list_groups", failure: false, cacheability: ProfilingCacheability.Cacheable);
						return new List<GroupInfo>(0);
					}
					var groups = new List<GroupInfo>();
					while (reader.Read())
					{
						string sGroup = reader.GetString(ordinal: 0);
						string sGroupName = GetGroupName(directory, sGroup);
						if (!string.IsNullOrEmpty(sGroupName))
						{
							// The raw value is kept as the group id and the mapped name as its
							// display name; rows whose name is empty are skipped.
							groups.Add(new GroupInfo(sGroup, sGroupName, null));
						}
					}
					directory.ProfilingUpdate(ticksSqlRead, "list_groups", failure: false, cacheability: ProfilingCacheability.Cacheable);
					return groups;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(ticksSqlRead, "list_groups", failure: true, cacheability: ProfilingCacheability.Cacheable);
					Sioux.Error("Internal error while list groups in directory '" + directory.Id + "': " + SqlHelper.GetErrorMessage(e, psql));
					throw;
				}
			}

			var xns = Config.SelectNodes(directory.ConfigPath + "/sqlgen/groups/group");
			if (xns!.Count > 0)
			{
				var groups = new List<GroupInfo>(xns.Count);
				foreach (System.Xml.XmlNode xnode in xns)
				{
					string group = xnode.InnerText;
					// In the configuration fallback the element text serves as both id and display
					// name.
					groups.Add(new GroupInfo(group, group, null));
				}
				return groups;
			}

			return null;
		}

		/// <summary>Retourne le nombre de groupes dans cet annuaire</summary>
		/// <returns>Nombre de groupes ou -1 si la requête est impossible</returns>
		public int GetGroupsCount(UserDirectory directory)
		{
			Contract.NotNull(directory);

			//NB: on est obligé de lister toute les lignes!
			var groups = ListGroups(directory, null, 0, -1);
			// The full list is built just to count it; -1 stands for "no group source configured".
			return groups?.Count ?? -1;
		}
		
		/// <summary>Teste la connection avec l'annuaire</summary>
		public void Test(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			var ticksSql = directory.Clock.Ticks;
			try
			{
				// A separate proxy is built from the configuration, so the test does not depend on
				// the one stored by InitDirectory.
				var psql = new SqlProxy(directory.ConfigNode.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig)
				{
					ApplicationName = GetApplicationName()
				};

				if (Sioux.IsVerbose) Sioux.Verbose("Connecting to the user database of directory " + directory.Id + " at " + psql.SecuredConnectionString + " ...");

				using (var connection = psql.Connect(true))
				{
					// Success is profiled as soon as the connection opens, before the server
					// version and driver are queried.
					directory.ProfilingUpdate(ticksSql, "test", failure: false, cacheability: ProfilingCacheability.None);

					var versionSQL = SqlHelper.GetServerVersion(connection);
					var driverSQL = SqlHelper.GetDriver(connection);
					psql.DetectServerSubType(connection);

					if (Sioux.IsInfo) Sioux.Info($"Connected to {psql.SecuredConnectionString}, {psql.Type} version {versionSQL}, using driver {driverSQL}");
				}

				// A failed breaker is reconnected after a successful test, unless an administrator
				// opened it.
				if (directory.HasBreaker && directory.Breaker.IsFailed && directory.Breaker.Status != Renvolia.Integration.CircuitBreakerStatus.OpenedByAdmin)
				{
					directory.Breaker.Reconnect("directory_test");
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(ticksSql, "test", failure: true, cacheability: ProfilingCacheability.None);
				// Any non-fatal failure is profiled and wrapped in InvalidOperationException with
				// the original exception as inner.
				throw new InvalidOperationException("Failed to connect to SQL directory " + directory.Id + " : " + SqlHelper.GetErrorMessage(e), e);
			}
		}

		/// <summary>
		/// Reset this directory (flush ad clear all cache entries)
		/// </summary>
		public void Reset(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			// Locking the directory serialises concurrent resets of the same directory;
			// InitDirectory rebuilds the caches and the proxy.
			lock (directory)
			{
				ShutdownDirectory(directory);
				InitDirectory(directory);
			}
		}

		/// <summary>
		/// Reset the cache entries associated with a specific user
		/// </summary>
		public void ResetUserCache(UserDirectory directory, string user)
		{
			Contract.NotNull(directory, nameof(directory));
			// Only the info and not-found entries for this login are removed; the email and PUK
			// caches are left as they are.
			AddUserInfoToCache(directory, user, null);
			AddToNotFoundCache(directory, user, null);
		}

		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			Contract.NotNull(directory, nameof(directory));
			// On recovery the counter is bumped and the live proxy is renamed, for example from no
			// suffix to " #1" on the first recovery.
			if (!failed)
			{ // SQL user directory has become avaiable again
				++m_applicationSessionId;
				if (directory["sql"] is SqlProxy psql) psql.ApplicationName = GetApplicationName();
			}
		}

		/// <summary>
		/// SQL text is logged when either the directory's own flag or the global sqlgen-debug-sql
		/// flag is set.
		/// </summary>
		private static bool IsDebugSQL(UserDirectory directory)
			// centrale ou SQL authority
			=> directory.GetBoolean("sqlgen/log-requests", false) || directory.Manager.ConfigAuthentication.GetBoolean("sqlgen-config/sqlgen-debug-sql", false);

		/// <summary>
		/// These switches are read from the ldap-config section of the global authentication
		/// configuration, shared with LDAP directories.
		/// </summary>
		private static bool IsDebugGroups(UserDirectory dir)
			=> dir.Manager.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-groups", false);

		private static bool IsDebugUsers(UserDirectory dir)
			=> dir.Manager.ConfigAuthentication.GetBoolean("ldap-config/ldap-debug-users", false);

		/// <summary>
		/// Failed logons are audited by default, successful ones only when enabled.
		/// </summary>
		private static bool IsAuditLogonFailures(UserDirectory dir)
			=> dir.Manager.ConfigAuthentication.GetBoolean("ldap-config/audit-logon-failures", true);

		private static bool IsAuditLogonSuccess(UserDirectory dir)
			=> dir.Manager.ConfigAuthentication.GetBoolean("ldap-config/audit-logon-success", false);

		#region PUK CODES...

		/// <summary>Returns true if the SQL directory has to return user PUK Codes</summary>
		public static bool GetUserHasPukCode(UserDirectory directory)
			=> directory.GetBoolean("sqlgen/sql-has-pukcode", false);

		/// <summary>Retourne true si l'annuaire doit retourner les URL d'accès aux dossiers partagés</summary>
		public static bool GetUserHasHomeFolder(UserDirectory directory)
			=> directory.GetBoolean("sqlgen/sql-has-homefolder", false);

		/// <summary>
		/// Defaults to true: the PUK column holds an id to convert, and SearchByPukCode decodes
		/// entered codes back to ids.
		/// </summary>
		public static bool MustGeneratePukCode(UserDirectory directory)
			=> directory.GetBoolean("sqlgen/sql-generate-pukcode", true);

		/// <summary>Retourne le SID du domaine</summary>
		public static string GetDomainSid(UserDirectory directory)
			=> directory.GetString("sqlgen/sql-domainsid", "S-1-5-21-2028368854-1954180304-1861945104")!;

		/// <summary>
		/// Throws unless PUK mode is enabled; the algorithm receives "&lt;domain
		/// SID&gt;-&lt;id&gt;" plus the account name, so id "42" gives "&lt;domain SID&gt;-42".
		/// </summary>
		public static string GetUserPuk(UserDirectory directory, string id, string name)
		{
			if (!GetUserHasPukCode(directory))
			{
				throw new InvalidOperationException("PUK mode is not enabled on the directory " + directory.Id);
			}

			IPukCodeAlgorithm pukCodeAlgorithm = GetUserPukCodeAlgorithm(directory);
			return pukCodeAlgorithm.ToPukCode(GetDomainSid(directory) + "-" + id, name);
		}

		public string? SearchByPukCode(UserDirectory directory, string pukCode, out string? userDir, out bool fromCache)
		{
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(pukCode, nameof(pukCode));

			if (!GetUserHasPukCode(directory))
			{
				throw new NotSupportedException("PUK Codes are not enabled on User Directory '" + directory.Id + "'");
			}

			// The BypassCache option plays no part here; only the directory's request-cache switch
			// applies.
			bool useRequestCache = directory.CacheRequestEnabled;
			if (useRequestCache)
			{ // check in the cache first
				var cachedUser = GetUserFromPukCache(directory, pukCode, false);
				if (cachedUser != null)
				{
					directory.ProfilingCache(hit: true);
					userDir = directory.Id;
					fromCache = true;
					return cachedUser;
				}
				directory.ProfilingCache(hit: false);
			}

			var pukCodeInput = pukCode;
			IPukCodeAlgorithm? algo = null;
			int seedNoControl = 0;
			// With generation on, the entered code is decoded to a SID whose last dash segment is
			// the database id, so a value ending in "-42" queries "42"; seedNoControl is kept for
			// the control check after the query.
			bool hasControl = MustGeneratePukCode(directory);
			if (hasControl)
			{
				string domainSid = GetDomainSid(directory);
				algo = GetUserPukCodeAlgorithm(directory);
				string? trySid = algo.ToUserSid(pukCode, domainSid, out seedNoControl);
				// Codes that cannot be decoded fail here with ArgumentException, before any SQL
				// runs.
				if (trySid == null) throw new ArgumentException("Malformed PUK Code", nameof(pukCode));

				pukCode = trySid.Substring(trySid.LastIndexOf('-') + 1);
			}

			var psql = (SqlProxy)directory["sql"]!;
			string reqString = GetRequestUserByPuk(psql, directory);
			// $PUK receives the decoded id when generation is on, the entered code otherwise.
			reqString = reqString.Replace("$PUK", psql.SQLEncode(pukCode.Trim(), true));
			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("SearchByPukCode(" + directory.Id + "): " + reqString);

			var reqCommand = psql.CreateRawQuery(reqString);
			var ticksSqlRead = directory.Clock.Ticks;
			string? user;
			try
			{
				using (var reader = psql.ExecuteReader(reqCommand, System.Data.CommandBehavior.CloseConnection))
				{
					// No row returns null without caching and without a profiling update.
					if (!reader.HasRows)
					{
						reader.Close();
						userDir = null;
						return null;
					}

					reader.Read();
					user = SqlHelper.GetFieldString(reader, fieldIndex: 0, string.Empty);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: true, cacheability: ProfilingCacheability.Cacheable);
				Sioux.Error("Internal error while fetching user for puk '" + pukCode + "': " + SqlHelper.GetErrorMessage(e, psql));

				// The cold-cache fallback here depends only on the cache switches, not on the
				// breaker state.
				if (useRequestCache && directory.CanUseColdCacheOnFailure)
				{
					var cachedUser = GetUserFromPukCache(directory, pukCode, true);
					if (cachedUser != null)
					{
						// return old copy of value in cache
						fromCache = true;
						userDir = directory.Id;
						return cachedUser;
					}
				}

				throw;
			}

			// A row found for a code whose control value does not match the account is rejected
			// and not cached.
			if (hasControl && !algo!.VerifyControlValue(seedNoControl, user))
			{
				Sioux.Warning($"Found a matching account '{user}' for PUK Code '{pukCodeInput}' but the control value does not match! This is probably an invalid input by the user, but if you see this error a lot, please investigate!");
				userDir = null;
				return null;
			}

			if (useRequestCache)
			{
				// The key is pukCode as rewritten above: the decoded id when generation is on, the
				// entered code otherwise.
				AddUserToPukCache(directory, pukCode, user);
			}

			userDir = directory.Id;
			return user;
		}

		public static IPukCodeAlgorithm GetUserPukCodeAlgorithm(UserDirectory directory)
		{
			// Unknown seed modes, including none, give seedExtra 0, so codes do not change over
			// time.
			string algo = directory.GetString("sqlgen/sql-pukcode-algo", "MEDIUMCRYPTO")!;

			string seed = directory.GetString("sqlgen/sql-pukcode-seed", null);
			int seedExtra;
			switch (seed)
			{
				case "DAY":
				{
					// DAY counts whole days since the 2000-01-01 base; ten days after it gives 10.
					seedExtra = (int) directory.Clock.Now.Date.Subtract(new DateTime(2000, 1, 1)).TotalDays;
					break;
				}
				case "WEEK":
				{
					DateTime now = directory.Clock.Now.Date;
					// Maps DayOfWeek to Monday 0 through Sunday 6, so Sunday (0) gives 6 and the
					// subtraction below lands on that week's Monday.
					int weekday = ((int) now.DayOfWeek + 6) % 7;
					DateTime lastMonday = now.AddDays(-weekday);
					// For a Monday with DayOfYear 15 in year 2010, this gives 15 / 7 + 10 * 54 = 2
					// + 540 = 542.
					seedExtra = lastMonday.DayOfYear / 7 + (lastMonday.Year - 2000) * 54;
					break;
				}
				case "MONTH":
				{
					DateTime now = directory.Clock.Now.Date;
					// MONTH gives Year * 12 + Month, so Year 2010 and Month 3 give 24123.
					seedExtra = now.Year * 12 + now.Month;
					break;
				}
				default:
				{
					seedExtra = 0;
					break;
				}
			}

			// Algorithm names are matched case-insensitively, defaulting to MEDIUMCRYPTO; any
			// other name throws NotSupportedException.
			switch (algo.ToUpperInvariant())
			{
				case "WEAK":
				{ // 8 Lettres
					return new ShortPukCodeAlgorithm(seedExtra);
				}
				case "MEDIUMFAST":
				{ // 26 Caracteres + 682 chiffres
					return new SeededPukCodeAlgorithm(seedExtra, cryptographic: false);
				}
				case "MEDIUMCRYPTO":
				{ // 26 Caracteres + 15*5 + 13*1 chiffres
					return new SeededPukCodeAlgorithm(seedExtra, cryptographic: true);
				}
				default:
				{
					throw new NotSupportedException("Unsupported PUK algorithm '" + algo + "' for User Directory " + directory.Id);
				}
			}
		}

		/// <summary>Construit la requête SQL afin de récupérer le compte associé à un code PUK</summary>
		/// <returns>Doit renvoyer une ligne, avec le nom du compte</returns>
		protected virtual string GetRequestUserByPuk(SqlProxy proxy, UserDirectory dir)
		{
			// Must return the login in column 0 of the first row; SearchByPukCode reads nothing
			// else.
			return dir.GetString("sqlgen/query-user-bypuk", "SELECT crdUSER as 'login' FROM cards WHERE crdID=$PUK")!;
		}
		#endregion

		#region PIN Codes...

		/// <summary>Returns true if the SQL directory has to return user PIN Codes</summary>
		public static bool GetUserHasPinCode(UserDirectory directory)
			=> directory.GetBoolean("sqlgen/sql-has-pincode", false);

		/// <summary>
		/// Uses the same DAY, WEEK and MONTH formulas as the PUK seed, read from its own key; any
		/// other value gives 0.
		/// </summary>
		public static long GetUserPinCodeDomainSeed(UserDirectory directory)
		{
			var seed = directory.GetString("sqlgen/sql-pincode-seed", null);
			switch (seed)
			{
				case "DAY":
				{
					return (int) directory.Clock.Now.Date.Subtract(new DateTime(2000, 1, 1)).TotalDays;
				}
				case "WEEK":
				{
					DateTime now = directory.Clock.Now.Date;
					int weekday = ((int) now.DayOfWeek + 6) % 7;
					DateTime lastMonday = now.AddDays(-weekday);
					return lastMonday.DayOfYear / 7 + (lastMonday.Year - 2000) * 54;
				}
				case "MONTH":
				{
					DateTime now = directory.Clock.Now.Date;
					return now.Year * 12 + now.Month;
				}
				default:
				{
					return 0;
				}
			}
		}

		public static IPinCodeAlgorithm GetUserPinCodeAlgorithm(UserDirectory directory)
		{
			string algoId = directory.GetString("sqlgen/sql-pincode-algo", "MINIPIN")!;
			// The secret is read from the sqlgen key first, then from the sql key; a blank result
			// falls back to a built-in constant, and a blank domain falls back to the directory
			// Id.
			string? secret = directory.GetString("sqlgen/sql-pincode-secret", null) ?? directory.GetString("sql/sql-pincode-secret", null);
			if (string.IsNullOrWhiteSpace(secret)) secret = "<PINCODE_SECRET>";
			string? domain = directory.GetString("sqlgen/sql-pincode-domain", null);
			if (string.IsNullOrWhiteSpace(domain)) domain = directory.Id;

			// MINIPIN is the only accepted id, matched case-insensitively, with zero padding to
			// the configured size.
			switch (algoId.ToUpperInvariant())
			{
				case "MINIPIN":
				{
					int size = (int) directory.GetLong("sqlgen/sql-pincode-size", 4L);
					return new MiniPinCodeAlgorithm(size, domain, secret, zeroPad: true);
				}
				default:
				{
					throw Fail_InvalidPinCodeAlgorithm(algoId);
				}
			}
		}

		private static Exception Fail_InvalidPinCodeAlgorithm(string id)
			=> new InvalidOperationException("Invalid PIN Code algorithm '" + id + "'");

		public string? GetUserPinCode(UserDirectory directory, string user, out bool fromCache)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(user, nameof(user));

			if (!GetUserHasPinCode(directory))
			{
				throw new NotSupportedException($"PIN Codes are not enabled on User Directory '{directory.Id}'");
			}

			var psql = (SqlProxy) directory["sql"]!;
			// Loads the account through GetUserFields with default options, so the caches are used
			// and fromCache is passed through.
			var infos = GetUserFields(psql, directory, user, LoginOptions.Default, out string? _, out fromCache);
			if (infos == null) return null;
			// A stored PIN wins; otherwise the code is generated exactly as Logon does, so both
			// return the same value for the same account and seed period.
			if (!string.IsNullOrEmpty(infos.Pin)) return infos.Pin;

			IPinCodeAlgorithm pinCodeAlgorithm = GetUserPinCodeAlgorithm(directory);
			long seedExtra = GetUserPinCodeDomainSeed(directory);
			long subSeed = 0;
			return pinCodeAlgorithm.GenerateCode(seedExtra, infos.UserAccount, subSeed);
		}

		public bool CheckPinCode(UserDirectory directory, string user, string pinCode)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(user, nameof(user));
			Contract.NotNullOrEmpty(pinCode, nameof(pinCode));

			// Throws like GetUserPinCode when PINs are disabled; an unknown user gives false
			// without a warning.
			var actualPinCode = GetUserPinCode(directory, user, out bool _);
			if (actualPinCode == null) return false;
			// The comparison ignores case, so letters in generated or stored PINs match in either
			// case.
			if (!string.Equals(actualPinCode, pinCode, StringComparison.OrdinalIgnoreCase))
			{
				Sioux.Warning($"Found a matching account '{directory.Id}\\{user}' but the specified PIN value does not match the expected value! This is probably an invalid input by the user, but if you see this error a lot, please investigate!");
				return false;
			}

			return true;
		}

		#endregion

		/// <summary>Construit la requête SQL afin de récupérer l'utilisateur associé à une email</summary>
		/// <returns>Doit renvoyer 0 ou 1 ligne, avec le login de l'utilisateur</returns>
		protected virtual string? GetRequestUserByEmail(SqlProxy proxy, UserDirectory dir)
		{
			return dir.GetString("sqlgen/query-user-byemail", null);
		}

		public virtual string? GetRequestSearchUser(SqlProxy proxy, UserDirectory dir, SearchAttributes searchAttributes)
		{
			// The base class has no search query, so SearchUser throws InvalidOperationException
			// unless a subclass returns a template.
			return null;
		}
		/// <summary>Recherche un email dans l'annuaire</summary>
		public string? SearchByEmail(UserDirectory directory, string email, out bool fromCache)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(email, nameof(email));
			fromCache = false;

			bool useRequestCache = directory.CacheRequestEnabled;
			if (useRequestCache)
			{ // check in the cache first
				// The key is the email as given, without the trimming applied before the query.
				var user = GetUserFromEmailCache(directory, email, false);
				if (user != null)
				{
					directory.ProfilingCache(hit: true);
					fromCache = true;
					return user;
				}
				directory.ProfilingCache(hit: false);
			}

			var psql = (SqlProxy)directory["sql"]!;

			string reqString = GetRequestUserByEmail(psql, directory)!;
			if (string.IsNullOrEmpty(reqString))
				throw new InvalidOperationException("Cannot search user by email, because there is no SQL request template configured on directory " + directory.Id);
			reqString = reqString.Replace("$EMAIL", psql.SQLEncode(email.Trim(), true));
			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("SearchByEmail(" + directory.Id + "): " + reqString);

			var reqCommand = psql.CreateRawQuery(reqString);
			var ticksSqlRead = directory.Clock.Ticks;
			string userName;
			try
			{
				using (var reader = psql.ExecuteReader(reqCommand, System.Data.CommandBehavior.CloseConnection))
				{
					// No row returns null and is not cached, so the next search for the same email
					// queries again.
					if (!reader.HasRows)
					{
						reader.Close();
						return null;
					}

					reader.Read();
					// Only the first row is read; extra rows are ignored, unlike the duplicate
					// check in GetUserFields.
					userName = SqlHelper.GetFieldString(reader, fieldIndex: 0, string.Empty);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: true, cacheability: ProfilingCacheability.Cacheable);
				Sioux.Error("Internal error while fetching infos for email '" + email + "': " + SqlHelper.GetErrorMessage(e, psql));

				if (useRequestCache && directory.CanUseColdCacheOnFailure)
				{
					var user = GetUserFromEmailCache(directory, email, true);
					if (user != null)
					{
						// return old copy of value in cache
						fromCache = true;
						return user;
					}
				}

				throw;
			}

			if (useRequestCache)
			{
				AddUserToEmailCache(directory, email, userName);
			}

			return userName;
		}

		public List<UserInfo>? SearchUser(UserDirectory directory, string value, SearchAttributes searchAttributes)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(value, nameof(value));

			var psql = (SqlProxy)directory["sql"]!;

			string reqString = GetRequestSearchUser(psql, directory, searchAttributes)!;
			if (string.IsNullOrEmpty(reqString))
				throw new InvalidOperationException("Cannot search user, because there is no SQL request template configured on directory " + directory.Id);
			// The value is trimmed and given a trailing '%' before encoding, so a template using
			// LIKE matches by prefix; "jo" becomes "jo%".
			reqString = reqString.Replace("$VALUE", psql.SQLEncode(value.Trim() + '%', true));
			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("SearchUser(" + directory.Id + "): " + reqString);

			var reqCommand = psql.CreateRawQuery(reqString);
			var ticksSqlRead = directory.Clock.Ticks;
			var userNames = new List<UserInfo>();
			try
			{
				using (var reader = psql.ExecuteReader(reqCommand, System.Data.CommandBehavior.CloseConnection))
				{
					if (!reader.HasRows)
					{
						reader.Close();
						return userNames;
					}

					while (reader.Read())
					{
						var userName = SqlHelper.GetFieldString(reader, fieldIndex: 0, string.Empty)!;
						// Each matching login is resolved through GetUserInfo, which may run a
						// query per row unless cached; an unresolvable row raises
						// ArgumentException, which is logged and rethrown below.
						var userInfo = GetUserInfo(directory, userName, LoginOptions.Default);
						userNames.Add(userInfo);
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(ticksSqlRead, "db_read", failure: true, cacheability: ProfilingCacheability.Cacheable);
				Sioux.Error("Internal error while fetching infos for search user '" + value + "': " + SqlHelper.GetErrorMessage(e, psql));

				throw;
			}

			return userNames;
		}

		/// <summary>
		/// Cache entry for one account, serialised to JSON through Serialize and Deserialize;
		/// CacheKey is the database login and CacheDate is the time it was loaded.
		/// </summary>
		[DebuggerDisplay("UserAccount={UserAccount}, Uid={Uid}")]
		private sealed class SqlUserInfo : ICachedUserInfo
		{

			public string UserAccount { get; set; } = null!;

			public string? Password { get; set; }

			public string? FullName { get; set; }

			public string? Email { get; set; }

			public string[]? Groups { get; set; }

			public string? Code { get; set; }

			public string? Uid { get; set; }

			public string? puk { get; set; }

			public string? Pin { get; set; }

			public string? HomeFolder { get; set; }

			/// <summary>
			/// Set from the directory clock when the row is read; GetUserInfo reports it as
			/// DateCache.
			/// </summary>
			public DateTime Date { get; internal set; }

			string ICachedUserInfo.CacheKey => UserAccount;

			DateTime ICachedUserInfo.CacheDate => Date;

			public static JsonValue Serialize(ICachedUserInfo value, CrystalJsonSettings? settings)
			{
				// The cast assumes the info cache only ever holds SqlUserInfo, as InitDirectory
				// configures it.
				return JsonValue.FromValue((SqlUserInfo) value, settings, null);
			}

			public static ICachedUserInfo? Deserialize(JsonValue? value)
			{
				// Null or missing JSON gives null, which GetUserInfoFromCache treats as a cache
				// miss.
				return !value.IsNullOrMissing()
					? value.As<SqlUserInfo>()
					: null;
			}

		}

	}

}
