using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Security;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Integration;
using Renvolia.Serialization.Json;
using Renvolia.Time;
using Renvolia.Tools;

namespace Renvolia.Authentication.SQL
{
	/// <summary>Sioux Authentication Provider that delegates queries to an external SQL database</summary>
	public sealed class SqlProxyAuthority : IAuthority, IAliasAuthority
	{

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "SqlProxyAuthority");

		/// <summary>Model type of the authority</summary>
		public string Id => "SQLPROXYAUTH";

		/// <summary>Returns <id>TRUE</id> if the backend can logon users (with card id and PIN code, or login and password)</summary>
		public bool CanLogTrusted => false;

		/// <summary>Returns <id>TRUE</id> if the backend can map users to accounts of another directory</summary>
		public bool CanMapUsers => true;

		/// <summary>Returns <id>TRUE</id> is the associated Directory can return a list of all the Users</summary>
		public bool CanListUsers(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Returns <id>TRUE</id> is the associated Directory can return a list of the Groups that contain the Users</summary>
		public bool CanListGroups(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Returns <id>TRUE</id> if the directory can recover cards from a CodeP</summary>
		public bool CanSearchPukCodes(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Returns <id>TRUE</id> if the directory can search for users by any combination of Login, PinCode, P-UK, etc...</summary>
		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Returns the maximum length of a UPC</summary>
		public int PinCodeSize(UserDirectory directory)
		{
			return 0;
		}

		/// <summary>Returns <id>TRUE</id> if the directory support identify+PIN login</summary>
		public bool CanVerifyPinCodes(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Returns <b>true</b> if self-registration is supported</summary>
		public bool CanSelfRegUsers(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Returns <b>true</b> if users can be searched by E-Mail</summary>
		public bool CanSearchByEmail(UserDirectory directory)
		{
			return false;
		}


		#region IAuthority Members : Init, Shutdown, InitDirectory, ShutdownDirectory...

		/// <summary>Called when the AuthManager is being initialized</summary>
		public void Init(AuthManager d)
		{ }

		/// <summary>Called when the AuthManger is begin shutdown</summary>
		public void Shutdown(AuthManager d)
		{ }

		/// <summary>Called when a user directory is being initialized</summary>
		public void InitDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			if (Sioux.IsVerbose) Sioux.Verbose("Initializing SQL Proxy directory " + directory.Id + " ...");

			// Both caches must exist before any lookup. The constants are passed as default,
			// minimum and maximum: mappings default to 2 hours within 10 seconds to 30 days, and
			// misses to 1 minute within 1 second to 7 days.
			directory.InitializeCache(MAPPING_CACHE, directory.GetCacheTimeout("sqlgen/caching/timeout-fields", MAPPING_TIMEOUT, MAPPING_TIMEOUT_MIN, MAPPING_TIMEOUT_MAX), true, SqlMappingInfo.Serialize, SqlMappingInfo.Deserialize);
			directory.InitializeCache(NOTFOUND_CACHE, directory.GetCacheTimeout("sqlgen/caching/timeout-notfound", NOTFOUND_TIMEOUT, NOTFOUND_TIMEOUT_MIN, NOTFOUND_TIMEOUT_MAX), true, UserCacheInfo<bool>.Serialize, UserCacheInfo<bool>.Deserialize);

			var psql = new SqlProxy(directory.ConfigNode.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig);
			psql.ApplicationName = GetApplicationName();

			directory["ready"] = true;
			directory["sql"] = psql;
		}

		/// <summary>Called when a user directory is no longer needed</summary>
		public void ShutdownDirectory(UserDirectory directory)
		{
			directory["sql"] = null;
			directory["ready"] = false;
		}

		#endregion

		#region Caching...

		private static readonly string MAPPING_CACHE = "mapping_cache";
		private static readonly string NOTFOUND_CACHE = "notfound_cache";

		private static readonly TimeSpan MAPPING_TIMEOUT = TimeSpan.FromHours(2d);
		private static readonly TimeSpan MAPPING_TIMEOUT_MIN = TimeSpan.FromSeconds(10d);
		private static readonly TimeSpan MAPPING_TIMEOUT_MAX = TimeSpan.FromDays(30d);

		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromMinutes(1d);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MIN = TimeSpan.FromSeconds(1d);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MAX = TimeSpan.FromDays(7d);


		private static void AddToMappingCache(UserDirectory directory, string cardId, SqlMappingInfo fields)
		{
			if (fields == null)
			{
				directory.RemoveFromCache(MAPPING_CACHE, cardId);
			}
			else
			{
				// No key is passed because the cache key is taken from the entry's CardId. Callers
				// must set CardId to the same value they later look up with.
				directory.AddToCache(MAPPING_CACHE, fields, false);
			}
		}

		private static SqlMappingInfo GetFromMappingCache(UserDirectory directory, string cardId, bool forceCache)
		{
			var obj = directory.GetFromCache(MAPPING_CACHE, cardId, forceCache);
			return obj as SqlMappingInfo;
		}

		private static void AddToNotFoundCache(UserDirectory directory, string cardId, bool? doesNotExist)
		{
			if (doesNotExist.HasValue)
			{
				directory.AddToCache(NOTFOUND_CACHE, cardId, doesNotExist.Value);
			}
			else
			{
				directory.RemoveFromCache(NOTFOUND_CACHE, cardId);
			}

		}

		private static bool GetFromNotFoundCache(UserDirectory directory, string cardId, bool forceCache)
		{
			// Returns true only when an entry exists and holds true. A stored false, written after
			// a successful read, counts as "not known to be missing".
			return directory.TryGetFromCache<bool>(NOTFOUND_CACHE, cardId, forceCache, out var res) && res;
		}

		#endregion


		/// <summary>
		/// This counter is held by the authority, so a reconnect on any directory using it changes
		/// the name for all of them.
		/// </summary>
		private int m_applicationSessionId = 0;

		internal string GetApplicationName()
		{
			string appName = $"{Oem.Watchdoc.Name} SQL Proxy Directory ({Environment.MachineName}) ";
			if (m_applicationSessionId > 0) appName += " #" + m_applicationSessionId;
			return appName;
		}

		#region Info from SQL DB...

		private static string GetCardMappingQuery(UserDirectory directory)
		{
			return directory.GetString("sqlgen/query-user-mapping", "SELECT crdUSER as 'login', crdPASSWORD as 'password', crdBILLINGCODE as 'code' FROM cards WHERE crdCARDID=$CARD AND crdDOMAIN=$DOMAIN");
		}

		/// <summary>Retrieve a card information, either from the mapping cache, or from the SQL DB</summary>
		/// <param name="psql"></param>
		/// <param name="directory"></param>
		/// <param name="cardId"></param>
		/// <param name="options"></param>
		/// <param name="uid"></param>
		/// <param name="fromCache"></param>
		/// <returns></returns>
		private static SqlMappingInfo GetMappingFields(SqlProxy psql, UserDirectory directory, string cardId, LoginOptions options, out string uid, out bool fromCache)
		{
			uid = null;
			fromCache = false;

			// BypassCache skips cache reads and also every cache write below, since both are gated
			// on this flag.
			bool cached = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);

			if (cached)
			{
				var fields = GetFromMappingCache(directory, cardId, forceCache: false);
				if (fields != null)
				{
					directory.ProfilingCache(true);

					uid = fields.Request;
					fromCache = true;
					return fields;
				}

				if (GetFromNotFoundCache(directory, cardId, forceCache: false))
				{ // quick return from the "not-found" cache
					directory.ProfilingCache(true);

					uid = cardId;
					fromCache = true;
					return null;
				}

				directory.ProfilingCache(false);
			}

			// we have not choice but to read it from the DB
			string query = GetCardMappingQuery(directory);
			query = query.Replace("$CARD", psql.SQLEncode(cardId.Trim(), true));
			query = query.Replace("$DOMAIN", psql.SQLEncode(directory.Id, false));

			var request = psql.CreateRawQuery(query);
			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug($"GetMappingFields({directory.Id}, {cardId}) request: {request}");

			using (var op = directory.CreateNewRequest(false, "get_mapping_fields"))
			{
				var tStart = directory.Clock.Ticks;
				try
				{
					// With CloseConnection, disposing the reader in the finally block also closes
					// the connection it used.
					var reader = psql.ExecuteReader(request, CommandBehavior.CloseConnection);
					try
					{
						// No rows means the card is unknown. When several rows match, only the
						// first is read.
						if (!reader.HasRows)
						{
							reader.Close();

							directory.ProfilingUpdate(tStart, "db_read", false, ProfilingCacheability.Cacheable);

							// update "not-found" cache if necessary
							if (cached && directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, cardId, doesNotExist: true);

							return null;
						}

						reader.Read();

						int fieldCount = reader.FieldCount;
						var result = new SqlMappingInfo();

						result.RequestDate = directory.Clock.Now;
						result.CardId = cardId;

						// Column 0 must hold the user account. Columns 1 to 3 are optional and
						// read by position, and any further columns are ignored. Empty strings are
						// stored as null.
						result.UserAccount = SqlHelper.GetFieldString(reader, 0);
						if (fieldCount >= 2)
						{ // password
							result.Password = SqlHelper.GetFieldString(reader, 1);
							if (result.Password != null && result.Password.Length == 0) result.Password = null;
						}
						if (fieldCount >= 3)
						{ // code / ID Number
							result.Code = SqlHelper.GetFieldString(reader, 2);
							if (result.Code != null && result.Code.Length == 0) result.Code = null;
						}
						if (fieldCount >= 4)
						{ // group
							result.Group = SqlHelper.GetFieldString(reader, 3);
							if (result.Group != null && result.Group.Length == 0) result.Group = null;
						}

						// uid is the rendered query text and is kept as Request. A later cache hit
						// returns it as uid, while a not-found hit returns the card id instead.
						uid = request.ToString();
						result.Request = uid;

						directory.ProfilingUpdate(tStart, "db_read", false, ProfilingCacheability.Cacheable);

						// also update the mapping cache
						if (cached)
						{
							AddToMappingCache(directory, cardId, result);
							// Writes false so that an earlier not-found entry for this card no
							// longer short-circuits lookups.
							AddToNotFoundCache(directory, cardId, doesNotExist: false);
						}

						return result;
					}
					finally
					{
						reader?.Dispose();
					}
				}
				catch(Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(tStart, "db_read", true, ProfilingCacheability.Cacheable);

					// Only SQL errors mark the request as failed here. The cold-cache fallback
					// below also requires the request to have failed.
					if (IsHardError(e)) op.Failure();

					Sioux.Error("Internal error while fetching mapping infos for card '" + cardId + "': " + SqlHelper.GetErrorMessage(e, psql));

					// On failure, the cached mapping is tried first and then the cached not-found
					// flag, both with forceCache set. If neither holds an entry, the original
					// exception is rethrown.
					if (op.HasFailed && cached && directory.CanUseColdCacheOnFailure)
					{
						var fields = GetFromMappingCache(directory, cardId, forceCache: true);
						if (fields != null)
						{
							fromCache = true;
							return fields;
						}
						if (GetFromNotFoundCache(directory, cardId, forceCache: true))
						{
							fromCache = true;
							return null;
						}
					}

					throw;
				}
			}
		}

		private static bool IsHardError(Exception e)
		{
			if (e == null) return false;
			if (SqlHelper.IsSqlError(e)) return true;
			return false;
		}

		#endregion

		#region User Mapping

		/// <summary>
		/// Returns <b>true</b> if the user has been found, <b>false</b> otherwise.
		/// </summary>
		public bool UserExists(UserDirectory directory, string cardId, LoginOptions options)
		{
			var psql = (SqlProxy)directory["sql"];
			var fields = GetMappingFields(psql, directory, cardId, options, out _, out _);

			return fields != null;
		}

		public bool Logon(UserDirectory directory, Token token, LoginOptions options, string cardId, string password)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(cardId, nameof(cardId));

			bool requireCredentials = !options.HasFlag(LoginOptions.MustValidatePassword);
			UserDirectory loginDir = null;
			string loginUser = null;
			string loginCode = null;
			bool isAlias = false;

			try
			{
				// A SecurityException means the card has no mapping row. It is swallowed so that
				// isAlias stays false and the bypass below may still apply. Any other error is
				// recorded on the token and rethrown.
				isAlias = IsUserAlias(directory, cardId, password, options, out loginDir, out loginUser, out loginCode);
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (x is SecurityException)
				{ // account not found, or expired
				}
				else
				{
					token.Failed(x);
					throw;
				}
			}

			// isAlias is false both when no row exists and when the row has an empty user account.
			// Both cases are rejected unless "bypass-notfound-alias" is set, and it defaults to
			// false.
			if (!isAlias)
			{ // no mapping file found

				// .. or test using the gateway desired login
				if(!directory.GetBoolean("bypass-notfound-alias", false))
				{
					if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Failed to find user '" + directory.Id + "\\" + cardId+ "'", true);

					throw new SecurityException("Invalid login or password for '" + directory.Id + "\\" + cardId + "'");
				}

				// bypass: we'll try using the cardId as the user's name in the aliased directory
				loginDir = directory.Manager.GetDirectory(GetAliasedDirectory(directory), false);
				loginUser = cardId;
				loginCode = null;
			}

			// safeguard, we don't want to loop infinitely...
			if (loginDir.Id == directory.Id && String.Equals(loginUser, cardId, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Rejected loopback user '" + directory.Id + "\\" + cardId + "'", true);

				token.Failed(new InvalidOperationException("Loopback in proxy directory '" + directory.Id + "' detected!"));
				throw token.Error;
			}

			// get the authority for the aliased directory
			var authority = directory.Manager.GetAuthority(loginDir.AuthorityId);
			if (authority == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Rejected unknown authority for '" + directory.Id + "\\" + cardId + "'", true);

				token.Failed(new ArgumentException("Invalid type '" + loginDir.AuthorityId + "' for target directory '" + loginDir.Id, nameof(directory)));
				throw token.Error;
			}

			// Any error from the target authority is turned into a plain false result, so it never
			// reaches the caller.
			try
			{
				// call the property authority to directly login the aliased user
				if (!authority.Logon(loginDir, token, options, loginUser, password))
				{
					if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Proxied logon failed for '" + loginDir.Id + "\\" + loginUser + "' alias '" + directory.Id + "\\" + cardId + "'", true);

					return false;
					//Note: we don't want to propagate the token error. A failure here in normal.
				}
			}
			catch(Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Proxied logon error for '" + loginDir.Id + "\\" + loginUser + "' alias '" + directory.Id + "\\" + cardId + "' : " + x.Message, true);

				return false;
			}

			// Copy flags from the token
			if (!token.IsAliased || token.AliasedDomain == loginDir.Id)
			{ // remember the username in the token in case we are using DOMAIN1\Name@Domain2 login
				token.IsAliased = true;
				token.AliasedAccount = cardId;
				token.AliasedDomain = directory.Id;
			}
			if (!String.IsNullOrEmpty(loginCode) && String.IsNullOrEmpty(token.Code)) token.Code = loginCode;

			if (Sioux.IsAudit && IsAuditLogonSuccess(directory)) Sioux.Audit("Login successful for '" + loginDir.Id + "\\" + loginUser + "' alias '" + directory.Id + "\\" + cardId + "'", false);

			return true;
		}

		#endregion

		#region Alias...

		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(group, nameof(group));

			//we cannot track groups membership using this authority
			return false;
		}

		/// <summary>Returns the name of the real directory associated with this directory</summary>
		/// <returns>The configured aliased directory name, or the default directory if none is configured.</returns>
		public string GetAliasedDirectory(UserDirectory directory)
		{
			string dir = directory.GetString("aliased-directory", null);
			// The configured name is upper-cased, matching the upper-cased prefix taken from
			// mapped accounts.
			return !String.IsNullOrEmpty(dir) ? dir.ToUpperInvariant() : directory.Manager.DefaultDirectory;
		}

		/// <summary>Returns <b>true</b> if there is an alias between this directory and another. In this case, the <paramref name="aliasDirectory" />, <paramref name="aliasUser" /> and <paramref name="aliasCode" /> arguments will receive the information about the mapping.</summary>
		/// <returns><b>true</b> if a mapping with a user account was found for the specified <paramref name="cardId" />, <b>false</b> if the mapping has no user account.<br />
		/// Throws a <see cref="SecurityException" /> if no mapping exists for <paramref name="cardId" />.</returns>
		public bool IsUserAlias(UserDirectory directory, string cardId, string password, LoginOptions options, out UserDirectory aliasDirectory, out string aliasUser, out string aliasCode)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(cardId, nameof(cardId));

			// The outputs default to this directory and the raw card id. That is what a caller
			// sees when the row has no user account.
			aliasDirectory = directory;
			aliasUser = cardId;
			aliasCode = null;

			var psql = (SqlProxy)directory["sql"];

			var fields = GetMappingFields(psql, directory, cardId, options, out var uid, out bool fromCache);

			if (fields == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Unable to find user '" + directory.Id + "\\" + cardId + "'", true);

				// throws an exception that is a refusal to continue, but has a cleaner message
				throw new SecurityException("Invalid login or password for '" + directory.Id + "\\" + cardId + "'");
			}

			var userAccount = fields.UserAccount;
			if (String.IsNullOrEmpty(userAccount))
			{
				return false;
			}

			// The login may already contain a ProxyID
			string domainAlias;
			// An optional "DOMAIN\" prefix selects the target directory. For example, "CORP\jdoe"
			// becomes directory CORP with user jdoe, and plain "jdoe" goes to the aliased
			// directory. "\jdoe" yields an empty domain, which falls to the default directory
			// below.
			int slash = userAccount.IndexOf('\\');
			if (slash < 0)
			{ // not aliased, so use the current directory
				domainAlias = GetAliasedDirectory(directory);
			}
			else
			{ // strip the alias domain from the login
				domainAlias = userAccount.Substring(0, slash).ToUpperInvariant();
				userAccount = userAccount.Substring(slash + 1);
			}

			// Covers an account such as "\jdoe" and a configured aliased directory that is empty.
			if (String.IsNullOrEmpty(domainAlias))
			{ // Fix result put in the Cache: Main -> DefaultDirectory
				Debug.Assert(directory.Manager.DefaultDirectory != null, "SQLProxy: actual mapping result is an empty name. System is misconfigured. Manager.DefaultDirectory not set.");
				domainAlias = directory.Manager.DefaultDirectory;
			}

			aliasDirectory = directory.Manager.GetDirectory(domainAlias, false);
			aliasUser = userAccount;

			return true;
		}

		#endregion

		#region IDirectory Members : List, Search, GetUserInfo...

		IList<string> IAuthority.ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			throw new NotImplementedException("Alias directories don't support listing users!");
		}

		int IAuthority.GetUsersCount(UserDirectory directory, string filterName)
		{
			return -1;
		}

		IList<GroupInfo> IAuthority.ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException("Alias directories don't support user groups!");
		}

		int IAuthority.GetGroupsCount(UserDirectory directory)
		{
			return -1;
		}

		/// <summary>Returns the information about a user in this directory</summary>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(name, nameof(name));

			var info = new UserInfo();
			info.InternalUserId = name;
			info.IsGroup = false;
			info.Domain = directory.Id;
			// The user is lower-cased and FullName keeps the given case. For example, "JDoe" in
			// CARDS gives the account "CARDS\jdoe".
			info.User = name.ToLowerInvariant();
			info.Account = info.Domain + "\\" + info.User;
			info.FullName = name;
			info.Email = null;
			info.IsAdmin = false;

			return info;
		}

		#endregion

		public void Test(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			var tStart = directory.Clock.Ticks;

			var configNode = directory.ConfigNode;
			var psql = new SqlProxy(configNode.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig);
			psql.ApplicationName = GetApplicationName();
			try
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Connecting to the proxy database of directory " + directory.Id + " at " + psql.SecuredConnectionString + " ...");

				using (var conn = psql.Connect(true))
				{
					directory.ProfilingUpdate(tStart, "test", false, ProfilingCacheability.None);

					var version = SqlHelper.GetServerVersion(conn);
					var driver = SqlHelper.GetDriver(conn);
					psql.DetectServerSubType(conn);

					if (Sioux.IsInfo) Sioux.Info(String.Format(@"Connected to {0}, {1} version {2}, using driver {3}", psql.SecuredConnectionString, psql.Type, version, driver));
				}

				directory.ProfilingUpdate(tStart, "test", false, ProfilingCacheability.None);

				// maybe close the breaker
				if (directory.HasBreaker && directory.Breaker.IsFailed && directory.Breaker.Status != CircuitBreakerStatus.OpenedByAdmin)
				{
					directory.Breaker.Reconnect("directory_test");
				}
			}
			catch(Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(tStart, "test", true, ProfilingCacheability.None);

				Sioux.Error("Failed to connect to the proxy database of directory " + directory.Id + " at " + psql.SecuredConnectionString + ": " + SqlHelper.GetErrorMessage(e));
				throw new InvalidOperationException("SqlProxyAuthority test failed on " + directory.Id + ": " + SqlHelper.GetErrorMessage(e), e);
			}
		}

		public void Reset(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			// The shutdown/init pair runs under the directory lock, so two Reset calls cannot
			// interleave. The other members here take no such lock.
			lock (directory)
			{
				ShutdownDirectory(directory);
				InitDirectory(directory);
			}
		}

		public void ResetUserCache(UserDirectory directory, string user)
		{
			AddToMappingCache(directory, user, null);
			AddToNotFoundCache(directory, user, null);
		}


		/// <summary>Called when the directory breaker has changed status</summary>
		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			if (!failed)
			{ // reconnected with db: new app session!
				// Each reconnect gives the SQL session a new application name. For example, after
				// the second reconnect the name ends with "#2". Only the proxy stored in the
				// directory is renamed.
				++this.m_applicationSessionId;

				if (directory["sql"] is SqlProxy psql)
				{
					psql.ApplicationName = GetApplicationName();
				}
			}
		}

		private static bool IsDebugSQL(UserDirectory dir)
		{
			return dir.GetBoolean("sqlgen/log-requests", false) || dir.Manager.ConfigAuthentication.GetBoolean("slqproxyauth-config/sqlproxyauth-debug-sql", false);
		}

		private static bool IsAuditLogonFailures(UserDirectory dir)
		{
			return dir.Manager.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-failures", true);
		}

		private static bool IsAuditLogonSuccess(UserDirectory dir)
		{
			return dir.Manager.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-success", false);
		}

		[DebuggerDisplay("CardId={CardId}, UserAccount={UserAccount}")]
		private sealed class SqlMappingInfo : ICachedUserInfo
		{
			public string CardId;
			public string UserAccount;
			public string Password;
			public string Code;
			public string Group;
			public string Request;
			public DateTime RequestDate;

			/// <summary>
			/// The card id is the cache key, which lets AddToCache store entries without a separate
			/// key argument.
			/// </summary>
			string ICachedUserInfo.CacheKey => CardId;

			DateTime ICachedUserInfo.CacheDate => RequestDate;

			public static JsonValue Serialize(ICachedUserInfo info, CrystalJsonSettings settings)
			{
				return JsonValue.FromValue((SqlMappingInfo) info, settings);
			}

			public static ICachedUserInfo Deserialize(JsonValue value)
			{
				// Null or missing JSON gives null, which the mapping cache lookup treats as a
				// miss.
				return value.IsNullOrMissing() ? null : value.As<SqlMappingInfo>();
			}

		}

	}

}
