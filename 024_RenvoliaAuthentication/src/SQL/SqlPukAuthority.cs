/*
 * Resolves card codes (PUKs) to user accounts through a SQL table, then forwards logons and alias
 * lookups to the directory that owns the account. InitDirectory must run first: it stores the SQL
 * proxy, seed, code algorithm and reset schedule in the directory's property bag, and every later
 * method reads them from there. Lookups by card check a mapping cache and a not-found cache before
 * querying the table, and they can fall back to expired cache entries when the database fails. New
 * codes are created in one of three ways: from a seeded hash of the user id, from a cryptographic
 * random draw, or by asking the master server. Each new code is then inserted as a row for the
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Integration;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Time;
using Renvolia.Web.Client;
using System.Linq;
using Renvolia.IO.Hashing;
using Renvolia.Security;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Authentication.SQL
{
	using Renvolia.Diagnostics;
	using System.Net;

	/// <summary>
	/// Keeps no per-directory fields of its own; the only instance state is the session counter
	/// that feeds the SQL application name.
	/// </summary>
	public class SqlPukAuthority : IAuthority, IAliasAuthority, IPukSearchableAuthority
	{
		/// <summary>
		/// Table used by the built-in insert, delete and test queries; the configurable select
		/// queries name their table in their own text.
		/// </summary>
		private const string TABLE_ALIASES = "cards";
		/// <summary>
		/// Holds UserInfo values keyed by ComputePukCacheKey, separate from the mapping cache that
		/// holds SqlMappingInfo keyed by the raw card code.
		/// </summary>
		private const string INFO_CACHE = "info_cache";
		/// <summary>
		/// Range for six-digit random codes; both NextCryptoInt and Random.Next exclude the upper
		/// bound, so draws fall in 0..524286, and 524287 equals the 19-bit mask used by the
		/// six-character deterministic generator.
		/// </summary>
		private const int MAX_VALUE_6_DIGITS = 524287;
		private const int MIN_VALUE_6_DIGITS = 0;
		/// <summary>
		/// Full signed 32-bit range; GenerateRandomPuk casts the draw to uint, so negative draws
		/// land in 2147483648..4294967295 and D10 formatting always gives exactly ten digits.
		/// </summary>
		private const int MAX_VALUE_10_DIGITS = 2147483647;
		private const int MIN_VALUE_10_DIGITS = -2147483648;

		#region Private Members ...

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "SqlPukAuthority");
		/// <summary>
		/// Keyed by the card code exactly as passed in, since SqlMappingInfo returns PUK as its
		/// cache key.
		/// </summary>
		private static readonly String MAPPING_CACHE = "mapping_cache";
		/// <summary>
		/// Holds one bool per card code: true means the card was not found, false means a row was
		/// seen for it.
		/// </summary>
		private static readonly String NOTFOUND_CACHE = "notfound_cache";

		/// <summary>
		/// Default, floor and ceiling handed to GetCacheTimeout for both the mapping cache and the
		/// info cache.
		/// </summary>
		private static readonly TimeSpan MAPPING_TIMEOUT = TimeSpan.FromHours(2);
		private static readonly TimeSpan MAPPING_TIMEOUT_MIN = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan MAPPING_TIMEOUT_MAX = TimeSpan.FromDays(30);
		/// <summary>
		/// Not-found entries default to one minute, bounded between one second and seven days.
		/// </summary>
		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MIN = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MAX = TimeSpan.FromDays(7);

		/// <summary>
		/// Shared cryptographic source used by NextCryptoInt for seeds and random codes.
		/// </summary>
		private static readonly System.Security.Cryptography.RandomNumberGenerator CryptoRng = System.Security.Cryptography.RandomNumberGenerator.Create();

		/// <summary>
		/// Incremented on each breaker recovery; any value above zero is appended to the SQL
		/// application name.
		/// </summary>
		private int m_applicationSessionId;

		#endregion

		/// <summary>Simple SQL mapping informations</summary>
		/// <remarks>The INFO_CACHE should only point to such info!</remarks>
		private sealed class SqlMappingInfo : ICachedUserInfo
		{
			/// <summary>
			/// Card code the row belongs to; it also serves as the cache key.
			/// </summary>
			public String PUK;
			/// <summary>
			/// Column 0 of the card query, an account that may carry a "DIR\" prefix.
			/// </summary>
			public String UserAccount;
			/// <summary>
			/// Column 1 when present; an empty string is turned into null.
			/// </summary>
			public String Password;
			/// <summary>
			/// Column 2 when present; an empty string is turned into null.
			/// </summary>
			public String Code;
			/// <summary>
			/// Filled from column 3 only by the login lookup.
			/// </summary>
			public String Group;
			/// <summary>
			/// SQL text that produced this row, returned as uid on cache hits.
			/// </summary>
			public String Request;

			/// <summary>
			/// Clock time when the row was read; it is exposed as the cache date.
			/// </summary>
			public DateTime RequestDate;
			/// <summary>
			/// Filled from column 3 only by the card lookup, which reads crdEXTRA1 in the default
			/// query.
			/// </summary>
			public String UserInfo;

			#region ICachedUserInfo ...

			// we don't remember the requested login, so we implicitly return the pukcode as the key
			string ICachedUserInfo.CacheKey
			{
				// Returning PUK means AddToCache stores the entry under the same key that
				// GetFromMappingCache looks up.
				get { return this.PUK; }
			}

			/// <summary>
			/// Age of the entry is measured from the database read, not from when it was added to
			/// the cache.
			/// </summary>
			DateTime ICachedUserInfo.CacheDate
			{
				get { return this.RequestDate; }
			}

			/// <summary>
			/// The cast assumes every entry in the mapping cache is a SqlMappingInfo; any other
			/// type makes it throw InvalidCastException.
			/// </summary>
			public static JsonValue Serialize(ICachedUserInfo info, CrystalJsonSettings settings)
			{
				return JsonValue.FromValue((SqlMappingInfo) info, settings);
			}

			public static ICachedUserInfo Deserialize(JsonValue value)
			{
				// A null or missing JSON value yields a null entry instead of an empty object.
				return value.IsNullOrMissing() ? null : value.As<SqlMappingInfo>();
			}

			#endregion
		}

		/// <summary>
		/// Gates the cache-hit debug line in GetUserInfo.
		/// </summary>
		public bool IsDebugUsers { get; private set; }

		/// <summary>
		/// Fixed authority id string.
		/// </summary>
		public string Id => "SQLPUKAUTH";

		/// <summary>
		/// This authority only resolves card codes: of the capability checks below, only
		/// CanSearchPukCodes answers true.
		/// </summary>
		bool IAuthority.CanLogTrusted => false;

		bool IAuthority.CanMapUsers => false;

		bool IAuthority.CanListUsers(UserDirectory directory)
		{
			return false;
		}

		bool IAuthority.CanListGroups(UserDirectory directory)
		{
			return false;
		}
		bool IAuthority.CanSearchPukCodes(UserDirectory directory)
		{
			return true;
		}

		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}

		public int PinCodeSize(UserDirectory directory)
		{
			return 0;
		}

		bool IAuthority.CanVerifyPinCodes(UserDirectory directory)
		{
			return false;
		}
		bool IAuthority.CanSelfRegUsers(UserDirectory directory)
		{
			return false;
		}
		bool IAuthority.CanSearchByEmail(UserDirectory directory)
		{
			return false;
		}
		/// <summary>
		/// Per-directory setup happens in InitDirectory and ShutdownDirectory, so these global
		/// hooks are empty.
		/// </summary>
		public void Init(AuthManager auth)
		{
		}

		public void Shutdown(AuthManager auth)
		{
		}

		/// <summary>
		/// Registers the three caches, builds the SQL proxy, migrates legacy seed settings and
		/// publishes sql, seed, algo, variability and ready in the directory bag; Reset calls this
		/// again after ShutdownDirectory.
		/// </summary>
		public void InitDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));
			if (Sioux.IsVerbose) Sioux.Verbose("Initializing SQL PUK directory " + directory.Id + " ...");

			// The mapping and not-found caches are registered here so that GetMappingFieldsFromPuk
			// can read and write them by name.
			directory.InitializeCache(
				MAPPING_CACHE,
				directory.GetCacheTimeout("sqlgen/caching/timeout-fields", MAPPING_TIMEOUT, MAPPING_TIMEOUT_MIN, MAPPING_TIMEOUT_MAX),
				true,
				SqlMappingInfo.Serialize,
				SqlMappingInfo.Deserialize
			);
			directory.InitializeCache(
				NOTFOUND_CACHE,
				directory.GetCacheTimeout("sqlgen/caching/timeout-notfound", NOTFOUND_TIMEOUT, NOTFOUND_TIMEOUT_MIN, NOTFOUND_TIMEOUT_MAX),
				true,
				UserCacheInfo<bool>.Serialize,
				UserCacheInfo<bool>.Deserialize
			);
			// The info cache reads the same timeout key as the mapping cache, so one setting
			// controls both.
			directory.InitializeCache(INFO_CACHE, directory.GetCacheTimeout("sqlgen/caching/timeout-fields", MAPPING_TIMEOUT, MAPPING_TIMEOUT_MIN, MAPPING_TIMEOUT_MAX), true, UserCacheInfo<UserInfo>.Serialize, UserCacheInfo<UserInfo>.Deserialize);
			SqlProxy psql;
			// UseStatsDb points the proxy at the global stats connection instead of the
			// directory's own sqlgen/sql node.
			if (directory.UseStatsDb)
			{
				psql = new SqlProxy(Config.GetConfigNode("stats/stats-config/statssql"), directory.Manager.SecureConfig);
			}
			else
			{
				psql = new SqlProxy(directory.ConfigNode.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig);
			}
			psql.ApplicationName = this.GetApplicationName();

			{ // legacy: migration
				// Older configs kept puk-seed and sql-pukcode-algo at the directory root; they are
				// moved under pukauth/ and the root nodes removed.
				long? seed = directory.ConfigNode.GetLong("puk-seed");
				string algo = directory.ConfigNode.GetString("sql-pukcode-algo");
				if (seed != null || algo != null)
				{ // need to migrate!
					if (seed != null)
					{
						directory.ConfigNode.SetLong("pukauth/puk-seed", seed);
						directory.ConfigNode.RemoveNode("puk-seed");
					}
					if (!String.IsNullOrEmpty(algo))
					{
						directory.ConfigNode.SetString("pukauth/sql-pukcode-algo", algo);
						directory.ConfigNode.RemoveNode("sql-pukcode-algo");
					}
					// Migration always clears the variability, so GetResetAllPukCodeDate returns
					// null until it is configured again.
					directory.ConfigNode.SetString("pukauth/puk-seed-variability", string.Empty);
					if (Sioux.IsInfo) Sioux.Info("Successfully migrated");
					Config.SaveLater();
				}
			}

			// When no seed is configured, a random 32-bit value is created and written back, so
			// deterministic codes stay the same after the next InitDirectory.
			long? dseed = directory.ConfigNode.GetLong("pukauth/puk-seed");
			if (dseed == null)
			{ // create a random seed
				dseed = (uint)NextCryptoInt(MIN_VALUE_10_DIGITS, MAX_VALUE_10_DIGITS);
				directory.ConfigNode.SetLong("pukauth/puk-seed", dseed.Value);
			}

			// Stored boxed as uint; CreatePukIfNeeded and ResetAllPuks unbox it with a uint cast,
			// so storing any other type would throw there.
			directory["seed"] = (uint)dseed.Value;
			directory["sql"] = psql;

			// Any value other than "WEAK", including this default, selects ten-digit codes in the
			// generators below.
			var sqlPukCodeAlgo = directory.ConfigNode.GetString("pukauth/sql-pukcode-algo", "MEDIUMCRYPTO");
			directory["algo"] = sqlPukCodeAlgo;

			string dvariability = directory.ConfigNode.GetString("pukauth/puk-seed-variability");
			directory["variability"] = dvariability;

			// Set last, after every other bag entry has been filled.
			directory["ready"] = true;
		}

		/// <summary>
		/// Clears the bag entries; methods that then cast directory["sql"] get a null proxy.
		/// </summary>
		public void ShutdownDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));
			directory["sql"] = null;
			directory["sql_version"] = null;
			directory["sql_driver"] = null;
			directory["ready"] = false;
		}

		/// <summary>
		/// Treats user as a card code, honours BypassCache, and answers true when the mapping row
		/// comes from either the cache or the database.
		/// </summary>
		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			SqlProxy psql = (SqlProxy) directory["sql"];

			// get mapping infos
			string uid;
			bool fromCache;
			SqlMappingInfo fields = GetMappingFieldsFromPuk(psql, directory, user, options, out uid, out fromCache);
			return fields != null;
		}

		/// <summary>
		/// Maps the card to an account, finds the owning directory and authority, runs that
		/// authority's Logon with the caller's password, and on success marks the token as aliased
		/// to this card.
		/// </summary>
		bool IAuthority.Logon(UserDirectory directory, Token token, LoginOptions options, string pukCode, string password)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			if (Sioux.IsProfile) Sioux.Profile("Login(" + directory.Id + "," + pukCode + "," + (password == null ? String.Empty : "****") + ")");

			string puk_password, login;
			bool fromCache;

			// puk_password receives the user part of the mapped account, and login receives its
			// directory part.
			puk_password = SearchByPukCode(directory, pukCode, out login, out fromCache);
			if (puk_password == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Failed to find user '" + directory.Id + '\\' + pukCode + "' !", true);
				throw directory.FailInvalidLoginOrPassword(pukCode);
			}
			// An account stored without a directory prefix logs on in the aliased directory.
			if (String.IsNullOrWhiteSpace(login))
			{
				login = this.GetAliasedDirectory(directory);
			}
			if (Sioux.IsProfile) Sioux.Profile("> PUK " + pukCode + " is owned by '" + login + '\\' + puk_password + '\'');
			// Resolves the owning directory by name; the target's Logon receives puk_password as
			// the user name.
			UserDirectory targetDirectory = directory.Manager.GetDirectory(login, true);

			//HACK : In a circuit of alias, we have the first SqlPukAuthority which can't have a proxy on AD. The AD proxy should
			//be in the second authority. So we need loop back the authentication to the second authority of the domain.
			//This loopback happend through the AliasUser authority which is always the first of the list of any option list.
			if (targetDirectory.Id == directory.Id && String.Equals(puk_password, pukCode, StringComparison.OrdinalIgnoreCase))
			{
				// This branch is reached when the card maps back to this same directory under the
				// card's own code, which would send the logon straight back here; the token is
				// marked failed and its error thrown.
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Rejected loopback user '" + directory.Id + '\\' + pukCode + "'", true);
				token.Failed(new InvalidOperationException("Loopback in proxy directory '" + directory.Id + "' detected!"));
				throw token.Error;
			}
			// The target directory's authority id must be registered with the manager; otherwise
			// the logon fails with an ArgumentException.
			var targetAuthority = directory.Manager.GetAuthority(targetDirectory.AuthorityId);
			if (targetAuthority == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Rejected unknown authority for '" + directory.Id + '\\' + pukCode + "'", true);
				token.Failed(new ArgumentException("Invalid type '" + targetDirectory.AuthorityId + "' for target directory '" + targetDirectory.Id + '\'', nameof(directory)));
				throw token.Error;
			}

			try
			{
				// The card code is placed on the token before the proxied logon, so the target
				// authority receives it.
				token.PukCode = pukCode;
				// A plain false from the target is passed on unchanged, without marking the token
				// failed here.
				if (!targetAuthority.Logon(targetDirectory, token, options, puk_password, password))
				{
					if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Proxied logon failed for '" + targetDirectory.Id + '\\' + puk_password + "' alias '" + directory.Id + '\\' + pukCode + "'", true);
					return false;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Non-fatal exceptions from the target are logged, recorded on the token and
				// turned into false, not rethrown.
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Proxied logon error for '" + targetDirectory.Id + '\\' + puk_password + "' alias '" + directory.Id + '\\' + pukCode + "' : " + e.Message, true);
				token.Failed(e);
				return false;
			}

			//we need to alias the user only if is from a different user directory, otherwise can produce folder alias error!!!
			if (!token.IsAliased || token.AliasedDomain == targetDirectory.Id)
			{ // mark for aliasing - if not already done!
				// This block runs when the token is not aliased yet, or when it is aliased to the
				// target directory itself; afterwards the token shows this directory and the card
				// code as its alias.
				token.IsAliased = true;
				token.AliasedAccount = pukCode;
				token.AliasedDomain = directory.Id;
			}

			// Success auditing is off unless alias-audit-logon-success is set.
			if (Sioux.IsAudit && IsAuditLogonSuccess(directory))
			{
				Sioux.Audit("Login successful for '" + targetDirectory.Id + '\\' + puk_password + "' alias '" + directory.Id + '\\' + pukCode + '\'');
			}
			return true;
		}

		/// <summary>
		/// Checks the arguments and which directory the token belongs to; every path then returns
		/// false.
		/// </summary>
		bool IAuthority.IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(group, nameof(group));

			if (token.Domain != directory.Id && token.AliasedDomain != directory.Id)
				return false;

			if (group.Length == 0)
				return false;

			if (Sioux.IsDebug) Sioux.Debug("The directory Id[AuthorityId does not handle groups. Returning false for '" + token.FullName + "' in group: '" + group + '\'');
			return false;
		}


		/// <summary>
		/// Listing and counting are unsupported, matching the false capability flags above.
		/// </summary>
		public IList<String> ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			throw new NotSupportedException();
		}


		int IAuthority.GetUsersCount(UserDirectory directory, string filterName)
		{
			throw new NotSupportedException();
		}

		public IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException();
		}

		int IAuthority.GetGroupsCount(UserDirectory directory)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Builds a UserInfo for a card from one SQL row plus the JSON in column 5, using
		/// custom-properties to name which JSON keys fill which fields; results are cached in
		/// INFO_CACHE unless caching is bypassed.
		/// </summary>
		UserInfo IAuthority.GetUserInfo(UserDirectory directory, string puk, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));

			SqlProxy psql = (SqlProxy)directory["sql"];

			// Caching is used only when the directory enables it and the caller did not pass
			// BypassCache.
			var useCache = directory.CacheRequestEnabled && ((options & LoginOptions.BypassCache) != LoginOptions.BypassCache);

			if (useCache)
			{
				// Example: card "AB12" is looked up as "PUK:ab12", so the lookup ignores case.
				var cacheKey = ComputePukCacheKey(puk);
				var cacheValue = GetInfoFromCache(directory, cacheKey, false);
				if (cacheValue != null)
				{ // got a hit!
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && this.IsDebugUsers) Sioux.Debug("PUKUserInfo: cache hit for " + puk);
					//note: technically, we should not have added ourselves into the cache if there was a FromCache property!
					var userInfo = cacheValue.Value;
					// UserInfo is a value type, so this flag is set on a local copy and the cached
					// entry is left unchanged.
					userInfo.FromCache = true;
					return userInfo;
				}
				directory.ProfilingCache(false);
			}

			var cfg = directory.ConfigNode;
			var xprops = cfg.GetConfigNode("custom-properties");
			// The method refuses to run unless custom-properties is enabled, and it refuses before
			// touching the database.
			bool extendedPropertiesEnabled = KTL.GetAttributeBool(xprops.Node, "enabled", false);
			if (!extendedPropertiesEnabled)
			{
				throw new NotSupportedException("The current configuration does not support GetUserInfo in this directory");
			}
			// Each setting names a JSON key in column 5; an empty setting leaves the field null or
			// false.
			cfg = directory.ConfigNode; string propEmail = cfg.GetString("custom-properties/email");
			cfg = directory.ConfigNode; string propIsAdmin = cfg.GetString("custom-properties/is-admin");
			cfg = directory.ConfigNode; string propId = cfg.GetString("custom-properties/account-id");
			cfg = directory.ConfigNode; string propFullname = cfg.GetString("custom-properties/fullname");
			cfg = directory.ConfigNode; string propNickname = cfg.GetString("custom-properties/nickname");
			cfg = directory.ConfigNode; string propIsDisabled = cfg.GetString("custom-properties/is-disabled");
			cfg = directory.ConfigNode; string propIsExpired = cfg.GetString("custom-properties/is-expired");
			cfg = directory.ConfigNode; string propCulture = cfg.GetString("custom-properties/culture");
			cfg = directory.ConfigNode; string propPrintPassword = cfg.GetString("custom-properties/print-password");
			cfg = directory.ConfigNode; string propPin = cfg.GetString("custom-properties/pin-code");
			cfg = directory.ConfigNode; string propFolder = cfg.GetString("custom-properties/home-folder");
			cfg = directory.ConfigNode; string propDynCode = cfg.GetString("custom-properties/dyn-code");
			cfg = directory.ConfigNode; string propDynGroup = cfg.GetString("custom-properties/dyn-group");

			// The query must keep the $CARD and $DOMAIN placeholders; the card is trimmed before
			// it is encoded.
			string query = GetUserInfosQuery(directory);
			query = query.Replace("$CARD", psql.SQLEncode(puk.Trim(), true));
			query = query.Replace("$DOMAIN", psql.SQLEncode(directory.Id, false));

			SqlRawQuery sql = psql.CreateRawQuery(query);

			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug(String.Format("GetUserInfo({0}, {1}) request: {2}", directory.Id, puk, sql));

			// The request scope lets a hard SQL error be recorded through r.Failure().
			using (var r = directory.CreateNewRequest(false, "get_user_infos"))
			{
				var started = directory.Clock.Ticks;

				try
				{
					// CloseConnection releases the connection when the reader is disposed.
					using (var reader = psql.ExecuteReader(sql, System.Data.CommandBehavior.CloseConnection))
					{
						// With no rows the card is recorded in the not-found cache; the
						// ArgumentException thrown here also passes through the catch below, which
						// logs it and rethrows it.
						if (!reader.HasRows)
						{
							reader.Close();
							directory.ProfilingUpdate(started, "db_read", false, ProfilingCacheability.Cacheable);
							if (useCache && directory.CacheNotFoundEnabled)
							{
								AddToNotFoundCache(directory, puk, true);
							}

							throw new ArgumentException("The PUK code: '" + directory.Id + '\\' + puk + "' does not exist!");
						}
						reader.Read();

						//column 0
						string userAccount = SqlHelper.GetFieldString(reader, 0);
						// Columns are read by position: 0 account, 1 updated date, 2 expiration, 3
						// locked, 5 JSON; a custom query must keep this order.
						DateTime? Updated = SqlHelper.GetFieldDateNullable(reader, 1);
						DateTime? Expiration = SqlHelper.GetFieldDateNullable(reader, 2);
						int? Locked = SqlHelper.GetFieldIntNullable(reader, 3);

						// Column 5 must hold non-empty JSON, or no UserInfo is built.
						var json = SqlHelper.GetFieldString(reader, 5);
						if (string.IsNullOrEmpty(json))
						{
							throw new InvalidOperationException($"No backup data found in the column 'crdEXTRA1' for PUK code: '{puk}'. Cannot proceed.");
						}

						// The JSON must parse into an object; the property keys configured above
						// are read from it.
						JsonObject extra = CrystalJson.Parse(json).AsObject(false);
						string userDomain = directory.Id.ToUpperInvariant();
						// With no account-id property, the column 0 account is used as is;
						// otherwise the JSON value is lowercased.
						string userId = string.IsNullOrEmpty(propId) ? userAccount : extra.Get<string>(propId).ToLowerInvariant(); // if propId empty means props disabled, then use the account instead
						// Example: directory "bf" and user "joe" give Domain "BF" and Account
						// "BF\joe".
						string userSid = userDomain + '\\' + userId;
						var uinfo = new UserInfo()
						{
							InternalUserId = userId,
							Domain = userDomain,
							User = userId,
							Account = userSid,
							FullName = !string.IsNullOrEmpty(propFullname) ? extra.Get<string>(propFullname) : null,
							NickName = !string.IsNullOrEmpty(propNickname) ? extra.Get<string>(propNickname) : null,
							Email = !string.IsNullOrEmpty(propEmail) ? extra.Get<string>(propEmail) : null,
							PukCode = puk,
							PinCode = !string.IsNullOrEmpty(propPin) ? extra.Get<string>(propPin) : null,
							HomeFolder = !string.IsNullOrEmpty(propFolder) ? extra.Get<string>(propFolder) : null,
							DynCode = !string.IsNullOrEmpty(propDynCode) ? extra.Get<string>(propDynCode) : null,
							DynGroup = !string.IsNullOrEmpty(propDynGroup) ? extra.Get<string>(propDynGroup) : null,
							Culture = !string.IsNullOrEmpty(propCulture) ? extra.Get<string>(propCulture) : null,

							DateCache = Updated ?? DateTime.MinValue,

							IsDisabled = !string.IsNullOrEmpty(propIsDisabled) ? extra.Get<bool>(propIsDisabled) : false,
							IsAdmin =  !string.IsNullOrEmpty(propIsAdmin) ? extra.Get<bool>(propIsAdmin) : false,
							IsGroup = false,
							PrintPassword = !string.IsNullOrEmpty(propPrintPassword) ? extra.Get<string>(propPrintPassword) : null,
							IsExpired = !string.IsNullOrEmpty(propIsExpired) ? extra.Get<bool>(propIsExpired) : false
						};
						// The copy is cached before FromCache is set to false on the returned
						// value.
						if (useCache)
						{
							AddToInfoCache(directory, ComputePukCacheKey(puk), uinfo);
						}

						// note: do not add this to the cache, it won't get returned later!
						uinfo.FromCache = false;
						return uinfo;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(started, "db_read", true, ProfilingCacheability.Cacheable);
					// Only SQL errors mark the request as failed; other errors are logged and
					// rethrown without that mark.
					if (IsHardError(e))
					{
						r.Failure();
					}
					Sioux.Error("Internal error while fetching mapping infos for PUK '" + puk + "': " + SqlHelper.GetErrorMessage(e, psql));
					throw;
				}
			}
		}

		/// <summary>
		/// Opens a separate proxy with the same connection choice as InitDirectory, checks the
		/// connection and the table, and reconnects a failed breaker unless an administrator opened
		/// it.
		/// </summary>
		public void Test(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			var before = directory.Clock.Ticks;
			try
			{
				SqlProxy psql;
				if (directory.UseStatsDb)
				{
					psql = new SqlProxy(Config.GetConfigNode("stats/stats-config/statssql"), directory.Manager.SecureConfig);
				}
				else
				{
					var cfg = directory.ConfigNode;
					psql = new SqlProxy(cfg.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig);
				}
				// Below, only a timeout of exactly 60 is lowered to 10 seconds; any other
				// configured value is kept.
				psql.ApplicationName = this.GetApplicationName();
				//Note: auth tests should always use a lower timeout!
				if (psql.CommandTimeout == 60) psql.CommandTimeout = 10;

				psql.CheckConnection();

				// Naming every expected column makes the test fail if one is missing; limiting to
				// one row and counting it as a subquery keeps the result at 0 or 1.
				SqlSelectQuery query = psql.CreateSelectQuery(
					"crdID, crdDOMAIN, crdCARDID, crdUSER, crdCREATED, crdUPDATED, crdEXPIRATION, crdLOCKED, crdLOST, crdPASSWORD, crdBILLINGCODE, crdLASTSEEN, crdLOGINCOUNT, crdRETRIES",
					TABLE_ALIASES
				);
				query.Count = 1;
				SqlSelectQuery test = psql.CreateSelectQuery(
					"count(*)",
					query.ToSubQuery("T")
				);

				// A null or unconvertible scalar counts as 0, which is logged only as an empty
				// table.
				int n = SqlHelper.ObjectToInt(psql.ExecuteScalar(test), 0);
				if (n == 0)
				{
					if (Sioux.IsDebug) Sioux.Debug("SQL PUK data source " + psql + " exists but seems to be empty");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("SQL PUK data source " + psql + " exists, and contains at least one row");
				}

				directory.ProfilingUpdate(before, "test", false, ProfilingCacheability.None);
				// A breaker opened by an administrator stays open even when the test succeeds.
				if (directory.HasBreaker)
				{
					if (directory.Breaker.IsFailed && directory.Breaker.Status != CircuitBreakerStatus.OpenedByAdmin)
					{
						directory.Breaker.Reconnect("directory_test");
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Every non-fatal failure is wrapped in InvalidOperationException with the
				// directory id and the SQL error text.
				directory.ProfilingUpdate(before, "test", true, ProfilingCacheability.None);
				throw new InvalidOperationException("SqlPukAuthority test failed on " + directory.Id + " : " + SqlHelper.GetErrorMessage(e), e);
			}
		}

		/// <summary>
		/// Holding the directory lock keeps concurrent Reset calls on the same directory from
		/// running shutdown and init interleaved.
		/// </summary>
		public void Reset(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			lock (directory)
			{
				ShutdownDirectory(directory);
				InitDirectory(directory);
			}
		}

		/// <summary>
		/// Entries are not removed per user here; they expire by cache timeout.
		/// </summary>
		public void ResetUserCache(UserDirectory directory, string user)
		{
		}

		/// <summary>
		/// On recovery (failed is false) the session counter moves on and the live proxy is
		/// renamed, e.g. from "... #1" to "... #2".
		/// </summary>
		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			if (!failed)
			{
				++m_applicationSessionId;
				var sql = (SqlProxy) directory["sql"];
				if (sql != null)
				{
					sql.ApplicationName = this.GetApplicationName();
				}
			}
		}

		/// <summary>
		/// Passing null removes the card's entry; otherwise the entry is stored under its own PUK
		/// key.
		/// </summary>
		private static void AddToMappingCache(UserDirectory directory, string puk, SqlMappingInfo fields)
		{
			if (fields == null)
			{
				directory.RemoveFromCache(MAPPING_CACHE, puk);
				return;
			}

			directory.AddToCache(MAPPING_CACHE, fields, false);
		}

		private static SqlMappingInfo GetFromMappingCache(UserDirectory directory, string puk, bool forceCache)
		{
			return directory.GetFromCache(MAPPING_CACHE, puk, forceCache) as SqlMappingInfo;
		}

		/// <summary>
		/// true stores "not found", false stores "exists", and null removes the entry.
		/// </summary>
		private static void AddToNotFoundCache(UserDirectory directory, string puk, bool? doesNotExist)
		{
			if (doesNotExist != null)
			{
				directory.AddToCache(NOTFOUND_CACHE, puk, doesNotExist.Value, false);
			}
			else
			{
				directory.RemoveFromCache(NOTFOUND_CACHE, puk);
			}
		}

		/// <summary>
		/// The non-short-circuit &amp; yields true only when an entry was found and its stored
		/// value is true.
		/// </summary>
		private static bool GetFromNotFoundCache(UserDirectory directory, string puk, bool forceCache)
		{
			bool exists;
			return directory.TryGetFromCache(NOTFOUND_CACHE, puk, forceCache, out exists) & exists;
		}

		/// <summary>
		/// The name starts with the Oem name and the machine name; a session suffix such as " #2"
		/// is added only after a breaker recovery.
		/// </summary>
		internal string GetApplicationName()
		{
			string name = Oem.Watchdoc.Name + " SQL Proxy Directory (" + Environment.MachineName + ") ";

			if (m_applicationSessionId > 0)
			{
				name += " #" + m_applicationSessionId;
			}
			return name;
		}

		/// <summary>
		/// Default card query; custom queries must return the account first and may add password,
		/// code and user info columns in that order.
		/// </summary>
		private static string GetPukMappingQuery(UserDirectory directory)
		{
		   return directory.GetString("sqlgen/query-puk-mapping", "SELECT crdUSER, crdPASSWORD, crdBILLINGCODE, crdEXTRA1 FROM cards WHERE crdCARDID=$CARD AND crdDOMAIN=$DOMAIN");
		}

		/// <summary>
		/// Default login query; custom queries must return the card code first.
		/// </summary>
		private static string GetUserMappingQuery(UserDirectory directory)
		{
			return directory.GetString("sqlgen/query-user-mapping", "SELECT crdCARDID, crdPASSWORD, crdBILLINGCODE FROM cards WHERE crdUSER=$LOGIN AND crdDOMAIN=$DOMAIN");
		}

		/// <summary>
		/// Default info query; GetUserInfo reads its columns by position.
		/// </summary>
		private static string GetUserInfosQuery(UserDirectory directory)
		{
			return directory.GetString("sqlgen/query-userinfos-mapping", "SELECT crdUSER, crdUPDATED, crdEXPIRATION, crdLOCKED, crdBILLINGCODE, crdEXTRA1 FROM cards WHERE crdCARDID=$CARD AND crdDOMAIN=$DOMAIN");
		}

		/// <summary>
		/// Order of lookup: mapping cache, then not-found cache, then the database; on a hard SQL
		/// error it may fall back to expired cache entries; null means the card is unknown.
		/// </summary>
		private static SqlMappingInfo GetMappingFieldsFromPuk(SqlProxy psql, UserDirectory directory, String puk, LoginOptions options, out String uid, out Boolean fromCache)
		{
			uid = null;
			fromCache = false;

			var useCache = directory.CacheRequestEnabled && ((options & LoginOptions.BypassCache) != LoginOptions.BypassCache);

			if (useCache)
			{
				// check the cache
				SqlMappingInfo cached = GetFromMappingCache(directory, puk, false);
				if (cached != null)
				{ // got a hit!
					directory.ProfilingCache(true);
					// On a hit, uid is the SQL text saved with the entry, not the text of a new
					// query.
					uid = cached.Request;
					fromCache = true;
					return cached;
				}

				// check not found cache
				if (GetFromNotFoundCache(directory, puk, false))
				{ // got a hit!
					// A cached "not found" returns null with uid set to the card code itself.
					directory.ProfilingCache(true);
					uid = puk;
					fromCache = true;
					return null;
				}
				// Counted as a cache miss only when caching was used and both caches missed.
				directory.ProfilingCache(false);
			}

			string query = GetPukMappingQuery(directory);
			query = query.Replace("$CARD", psql.SQLEncode(puk.Trim(), true));
			query = query.Replace("$DOMAIN", psql.SQLEncode(directory.Id, false));

			SqlRawQuery sql = psql.CreateRawQuery(query);

			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug(String.Format("GetMappingFieldsFromPuk({0}, {1}) request: {2}", directory.Id, puk, sql));

			using (var r = directory.CreateNewRequest(false, "get_mapping_fields_from_puk"))
			{
				var started = directory.Clock.Ticks;

				try
				{
					using (var reader = psql.ExecuteReader(sql, System.Data.CommandBehavior.CloseConnection))
					{
						if (!reader.HasRows)
						{
							reader.Close();
							directory.ProfilingUpdate(started, "db_read", false, ProfilingCacheability.Cacheable);
							if (useCache && directory.CacheNotFoundEnabled)
							{
								AddToNotFoundCache(directory, puk, true);
							}

							return null;
						}
						reader.Read();

						// Optional columns are read only when the query returns them, so a
						// one-column custom query still works.
						int nc = reader.FieldCount;
						var fields = new SqlMappingInfo()
						{
							RequestDate = directory.Clock.Now,
							PUK = puk,
							UserAccount = SqlHelper.GetFieldString(reader, 0)
						};
						if (nc >= 2)
						{
							fields.Password = SqlHelper.GetFieldString(reader, 1);
							if (fields.Password != null && fields.Password.Length == 0) fields.Password = null;
						}

						if (nc >= 3)
						{
							fields.Code = SqlHelper.GetFieldString(reader, 2);
							if (fields.Code != null && fields.Code.Length == 0) fields.Code = null;
						}

						if (nc >= 4)
						{
							fields.UserInfo = SqlHelper.GetFieldString(reader, 3);
							if (fields.UserInfo != null && fields.UserInfo.Length == 0) fields.UserInfo = null;
						}

						// The final SQL text becomes uid and is saved with the entry for later
						// cache hits.
						uid = sql.ToString();
						fields.Request = uid;
						directory.ProfilingUpdate(started, "db_read", false, ProfilingCacheability.Cacheable);

						// add to cache
						if (useCache)
						{
							// A found row also overwrites any "not found" mark with false.
							AddToMappingCache(directory, puk, fields);
							AddToNotFoundCache(directory, puk, false);
						}

						return fields;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(started, "db_read", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e))
					{
						r.Failure();
					}
					Sioux.Error("Internal error while fetching mapping infos for card '" + puk + "': " + SqlHelper.GetErrorMessage(e, psql));

					// Expired entries are used only when this request was marked failed by a hard
					// error and the directory allows cold-cache fallback; otherwise the error is
					// rethrown.
					if (r.HasFailed && useCache && directory.CanUseColdCacheOnFailure)
					{
						var cached = GetFromMappingCache(directory, puk, true);
						if (cached != null)
						{
							fromCache = true;
							return cached;
						}
						if (GetFromNotFoundCache(directory, puk, true))
						{
							fromCache = true;
							return null;
						}
					}

					throw;
				}
			}
		}

		/// <summary>
		/// Reverse lookup from account to card; it never reads or writes the caches, so each call
		/// queries the database.
		/// </summary>
		private SqlMappingInfo GetMappingFieldsFromLogin(SqlProxy psql, UserDirectory directory, String user, out String uid)
		{
			uid = null;

			string query = GetUserMappingQuery(directory);
			query = query.Replace("$LOGIN", psql.SQLEncode(user.Trim(), true));
			query = query.Replace("$DOMAIN", psql.SQLEncode(directory.Id, false));

			SqlRawQuery sql = psql.CreateRawQuery(query);

			if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug(String.Format("GetMappingFieldsFromLogin({0}, {1}) request: {2}", directory.Id, user, sql));

			using (var r = directory.CreateNewRequest(false, "get_mapping_fields_from_login"))
			{
				var started = directory.Clock.Ticks;

				try
				{
					using (var reader = psql.ExecuteReader(sql, System.Data.CommandBehavior.CloseConnection))
					{
						if (!reader.HasRows)
						{
							reader.Close();
							directory.ProfilingUpdate(started, "db_read", false, ProfilingCacheability.Cacheable);
							return null;
						}

						reader.Read();
						int nc = reader.FieldCount;
						var fields = new SqlMappingInfo()
						{
							RequestDate = directory.Clock.Now,
							UserAccount = user,
							PUK = SqlHelper.GetFieldString(reader, 0)
						};

						if (nc >= 2)
						{
							fields.Password = SqlHelper.GetFieldString(reader, 1);
							if (fields.Password != null && fields.Password.Length == 0) fields.Password = null;
						}

						if (nc >= 3)
						{
							fields.Code = SqlHelper.GetFieldString(reader, 2);
							if (fields.Code != null && fields.Code.Length == 0) fields.Code = null;
						}

						// Column 3 here goes to Group, unlike the card lookup, which puts it in
						// UserInfo.
						if (nc >= 4)
						{
							fields.Group = SqlHelper.GetFieldString(reader, 3);
							if (fields.Group != null && fields.Group.Length == 0) fields.Group = null;
						}

						uid = sql.ToString();
						fields.Request = uid;
						directory.ProfilingUpdate(started, "db_read", false, ProfilingCacheability.Cacheable);
						return fields;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(started, "db_read", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e))
					{
						r.Failure();
					}
					Sioux.Error("Internal error while fetching mapping infos for card '" + user + "': " + SqlHelper.GetErrorMessage(e, psql));
					throw;
				}
			}
		}

		/// <summary>
		/// Example with aliased directory "CORP": ("Joe", "BF") gives "BF\joe", while ("Joe",
		/// "corp") or ("Joe", null) gives "joe".
		/// </summary>
		private string GetUserAccount(UserDirectory directory, String aliasUser, String aliasDomain)
		{
			string account = aliasUser.ToLowerInvariant();
			if (aliasDomain != null && !String.Equals(aliasDomain, directory.AliasedDirectory, StringComparison.OrdinalIgnoreCase))
			{
				account = aliasDomain.ToUpperInvariant() + '\\' + aliasUser.ToLowerInvariant();
			}
			return account;
		}

		/// <summary>
		/// Inserts one row for the directory; the account is built as in GetUserAccount and
		/// crdCREATED uses local time.
		/// </summary>
		public void InsertPuk(SqlProxy psql, UserDirectory directory, String puk, String aliasUser, String aliasDomain, String extra = null)
		{
			var account = GetUserAccount(directory, aliasUser, aliasDomain);

			using (var r = directory.CreateNewRequest(false, "get_mapping_fields_from_login"))
			{
				var query = psql.CreateInsertQuery(TABLE_ALIASES);
				query.AddField("crdDOMAIN")
					.AddField("crdCARDID")
					.AddField("crdUSER")
					.AddField("crdCREATED")
					.AddField("crdEXTRA1")
					.AddValue(directory.Id)
					.AddValue(puk)
					.AddValue(account)
					.AddValue(DateTime.Now)
					.AddValue(extra);

				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("Inserting fields for puk " + puk + " : " + query);

				var started = directory.Clock.Ticks;
				try
				{
					int r_affected = psql.ExecuteNonQuery(query);
					// Any row count other than one is raised as InvalidOperationException, which
					// the catch below logs and rethrows.
					if (r_affected != 1)
					{
						throw new InvalidOperationException(String.Format("The INSERT query failed, {0} rows were affected", r_affected));
					}
					directory.ProfilingUpdate(started, "db_create", false, ProfilingCacheability.None);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(started, "db_create", true, ProfilingCacheability.None);
					if (IsHardError(e))
					{
						r.Failure();
					}
					Sioux.Error("Internal error while creating infos for card '" + puk + "': " + SqlHelper.GetErrorMessage(e, psql));
					throw;
				}
			}
		}

		/// <summary>
		/// Deletes rows by card column; any affected count other than one returns false instead of
		/// throwing.
		/// </summary>
		public Boolean RemovePuk(SqlProxy psql, UserDirectory directory, String puk)
		{
			using (var r = directory.CreateNewRequest(false, "delete_puk"))
			{
				var query = psql.CreateDeleteQuery(TABLE_ALIASES);
				query.AddWhereEQ("crdCARDID", puk);

				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("deleting fields with puk " + puk + " : " + query);

				var started = directory.Clock.Ticks;
				try
				{
					int r_affected = psql.ExecuteNonQuery(query);
					if (r_affected != 1)
					{
						if (Sioux.IsDebug) Sioux.Debug($"Could not delete puk={puk}, nb affected = {r_affected}");
						return false;
					}
					directory.ProfilingUpdate(started, "db_create", false, ProfilingCacheability.None);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(started, "db_create", true, ProfilingCacheability.None);
					if (IsHardError(e))
					{
						r.Failure();
					}
					Sioux.Error("Internal error while creating infos for card '" + puk + "': " + SqlHelper.GetErrorMessage(e, psql));
					throw;
				}
			}

			return true;
		}

		/// <summary>
		/// A non-SQL exception, or a null one, does not count as a hard error.
		/// </summary>
		private static bool IsHardError(Exception e)
		{
			if (e == null) return false;

			if (SqlHelper.IsSqlError(e))
			{
				return true;
			}
			return false;
		}

		#region IPukAuthority Members

		/// <summary>Retrieve the user name from a puk code.</summary>
		public String SearchByPukCode(UserDirectory directory, String pukCode, out String userDir, out Boolean fromCache)
		{
			// Same lookup, with the user info column discarded.
			string userInfo;
			return SearchByPukCode(directory, pukCode, out userDir, out fromCache, out userInfo);
		}

		/// <summary>Retrieve the user name from a puk code.</summary>
		public String SearchByPukCode(UserDirectory directory, String pukCode, out String userDir, out Boolean fromCache, out String userInfo)
		{
			SqlProxy psql = (SqlProxy)directory["sql"];

			// get mapping infos
			string uid;
			// LoginOptions.Default lets the caches answer.
			SqlMappingInfo fields = GetMappingFieldsFromPuk(psql, directory, pukCode, LoginOptions.Default, out uid, out fromCache);

			String userAccount = fields != null ? fields.UserAccount : null;
			if (String.IsNullOrEmpty(userAccount))
			{
				userDir = null;
				userInfo = null;
				return null;
			}

			string dir, user;
			// Splits the stored account into directory and user; with no directory part, the
			// aliased directory is used.
			Token.ParseAccount(userAccount, out dir, out user);
			userDir = dir ?? GetAliasedDirectory(directory);
			userInfo = fields != null ? fields.UserInfo : null;
			return user;
		}

		/// <summary>
		/// BypassCache forces a database read and skips cache writes, so stale entries cannot hide
		/// a row that was just inserted or deleted.
		/// </summary>
		public Boolean PukExists(UserDirectory directory, String pukCode)
		{
			SqlProxy psql = (SqlProxy)directory["sql"];

			// get mapping infos
			string uid;
			bool fromCache;
			SqlMappingInfo fields = GetMappingFieldsFromPuk(psql, directory, pukCode, LoginOptions.BypassCache, out uid, out fromCache);
			return fields != null;
		}

		/// <summary>Retrieve the puk code for a user.</summary>
		public Boolean TryGetUserPuk(UserDirectory directory, String aliasUser, String aliasDomain, out String puk)
		{
			// Looks the card up by the same account string that InsertPuk writes, so both must use
			// GetUserAccount.
			string account = GetUserAccount(directory, aliasUser, aliasDomain);

			// get mapping infos
			SqlProxy psql = (SqlProxy)directory["sql"];
			String uid;
			SqlMappingInfo fields = GetMappingFieldsFromLogin(psql, directory, account, out uid);

			puk = fields != null ? fields.PUK : null;
			return !String.IsNullOrEmpty(puk);
		}

		/// <summary>Erase the current card for a user</summary>
		/// <returns>The new PUK</returns>
		public String RegeneratePukCode(UserDirectory directory, String aliasUser, String aliasDomain)
		{
			// Removes the user's current card from both caches and the table, then inserts a fresh
			// random code that PukExists reports as unused.
			String pukCodeAlgo = (String)directory["algo"];

			SqlProxy psql = (SqlProxy)directory["sql"];

			string puk;
			if (TryGetUserPuk(directory, aliasUser, aliasDomain, out puk))
			{
				// Remove the flush from the cache if it is still here.
				AddToMappingCache(directory, puk, null);
				AddToInfoCache(directory, ComputePukCacheKey(puk), null);
				RemovePuk(psql, directory, puk);
			}

			// Regenerate a new puk
			String newPuk = GenerateRandomPuk(pukCodeAlgo);

			// Draws repeat until the database has no row for the code; each check is a direct
			// query.
			while (PukExists(directory, newPuk))
			{
				newPuk = GenerateRandomPuk(pukCodeAlgo);
			}
			InsertPuk(psql, directory, newPuk, aliasUser, aliasDomain);
			return newPuk;
		}

		/// <summary>
		/// Posts a signed JSON request to the master server and returns its PukCode; an
		/// unauthorized reply, a bad request, any other failure status, an empty code or a
		/// non-fatal exception all yield null.
		/// </summary>
		private string GetOrCreatePukFromMaster(UserDirectory directory, string aliasUser, string userId, string extra = null)
		{
			JsonObject payload;
			IWatchdocContext ctx = directory.Manager.WatchdocContext;
			try
			{
				var masterUri = ctx.GetMasterUri();
				// The master URI's path is cut off so that the client is given the base address.
				var host = masterUri.AbsoluteUri.Replace(masterUri.AbsolutePath,"");

				using (var client = new DspWebClient(host))
				{
					// The random UUID makes repeated payloads differ, as the note on its line
					// explains.
					payload = new JsonObject
					{
						["DirectoryId"] = directory.Id,
						["UserId"] = userId,
						["UserAlias"] = aliasUser,
						["UserInfos"] = extra,
						["UUID"] = (new Random()).Next(), // Add a cachebusting-proof object as salt to let direct POST request handling machines calculate their own async code
					};
					// Signs the payload with SHA256 under "server-<id>" and sends the signer,
					// algorithm and signature in the Authorization header.
					client.AuthenticationHandler = (q, ct) =>
					{
						const string signatureAlgorithm = "SHA256";
						var signerId = $"server-{ctx.ServerId}";
						var signature = ctx.Server.MessageSigner.GetSignature(payload, signatureAlgorithm, signerId);
						q.Request.Authorization = $"KEY=\"{signerId}\" HASH_ALGO=\"{signatureAlgorithm}\" CHALLENGE=\"{signature}\"";
					};
					// The reply is inspected through task.Response, status first, before the body
					// is read.
					var task = client.PostJson<JsonObject>("/api/1.0/puk/getorcreate", payload);

					if (task.Response.StatusCode == HttpStatusCode.Unauthorized)
					{
						if (Sioux.IsWarning)
							Sioux.Warning($"An error occured while trying to reach master to get/create a PUK code for user '{aliasUser}[{userId}]' in the directory '{directory.Id}' : Watchdoc server Unauthorized'.");
						return null;
					}
					if(task.Response.StatusCode == HttpStatusCode.BadRequest)
					{
						if (Sioux.IsWarning)
							Sioux.Warning($"An error occured while trying to reach master to get/create a PUK code for user '{aliasUser}[{userId}]' in the directory '{directory.Id}' : {task.Response.ReasonPhrase}'.");
						return null;
					}
					if (!task.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsWarning)
							Sioux.Warning($"Could not get/create PUK from master for user '{aliasUser}[{userId}]' in directory '{directory.Id}', server responded with  {task.Response.StatusCode}: {task.Response.ReasonPhrase}");
						return null;
					}

					// A missing object or missing PukCode is treated the same as an empty code.
					var result = task.ResultAsJsonObject(false);
					var pukcode = result?.Get<string>("PukCode", false);
					if (string.IsNullOrEmpty(pukcode))
					{
						if (Sioux.IsError)
							Sioux.Error($"An error occured while trying to reach master to get/create a PUK code for user '{aliasUser}[{userId}]' in the directory '{directory.Id} : get PUK code null'.");
						return null;
					}

					return pukcode;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError)
					Sioux.Error($"An error occured while trying to reach master to get/create a PUK code for user: '{aliasUser}[{userId}]' in the directory: '{directory.Id}'.", e);
				return null;
			}
		}

		/// <summary>Compute the PUK code if it is not done already. Also creates the equivalent entry in SQL alias table</summary>
		/// <returns>The new or already computed PUK.</returns>
		public String CreatePukIfNeeded(UserDirectory directory, String aliasUser, String aliasDomain, Slice userId, String extra=null, bool isPukDelegatedToMaster=false)
		{
			// Returns the existing card if one is mapped; otherwise creates one from the master,
			// from a seeded hash, or at random, inserts it, and returns it.
			String puk;
			if (TryGetUserPuk(directory, aliasUser, aliasDomain, out puk))
			{ // already exists
				return puk;
			}

			//at this point, we really need to create a PUK and insert a new row in the DB

			SqlProxy psql = (SqlProxy)directory["sql"];

			//if we are using a SQL Proxy, this means that the project is likely to have a wide distribution of servers (bscs / devices) so we can't use the SID as the puk, nor stored algoritms,
			//because of upgrade/migration chances. For example, a new device that hasn't been updated yet may be seeded differently and could produce an already allocated puk!
			//since all SQLPuk servers should see the same database instance, we can ensure a proper puk creation by always checking it isn't already allocated

			if (isPukDelegatedToMaster)
			{
				// With master delegation, a null or empty reply returns null and no row is
				// inserted.
				puk = GetOrCreatePukFromMaster(directory, aliasUser, userId.ToString(), extra);
				if (String.IsNullOrEmpty(puk)) return null;
				InsertPuk(psql, directory, puk, aliasUser, aliasDomain, extra);
				return puk;
			}
			String pukCodeAlgo = (String) directory["algo"];
			uint seed = (uint) directory["seed"];

			// Example for the ten-digit algorithm: the FNV-1 hash of userId XOR the seed,
			// zero-padded to ten digits.
			puk = GenerateDeterministicPukForUser(pukCodeAlgo, userId, seed);

			// The deterministic code is used only when no row already holds it.
			if (!PukExists(directory, puk))
			{ // uses deterministic puk
				InsertPuk(psql, directory, puk, aliasUser, aliasDomain, extra);
				return puk;
			}

			// else get new random puk
			puk = GenerateRandomPuk(pukCodeAlgo);
			// When the deterministic code is taken, random draws repeat until one is unused.
			while (PukExists(directory, puk))
			{
				puk = GenerateRandomPuk(pukCodeAlgo);
			}
			InsertPuk(psql, directory, puk, aliasUser, aliasDomain, extra);
			return puk;
		}


		/// <summary>Return the current puk code for a login (no other infos loaded from database)</summary>
		/// <returns>The puk or null if the user was not found.</returns>
		public String GetPukCode(UserDirectory directory, String aliasUser, String aliasDomain)
		{
			// check mapping infos
			SqlProxy psql = (SqlProxy)directory["sql"];
			// Unlike TryGetUserPuk, this returns the PUK column as read, which may be null or
			// empty.
			string account = GetUserAccount(directory, aliasUser, aliasDomain);
			String uid;
			SqlMappingInfo fields = GetMappingFieldsFromLogin(psql, directory, account, out uid);
			if (fields == null)
				return null;

			// puk is in mapping infos
			return fields.PUK;
		}

		/// <summary>Convert a PUK and Domain SID to the corresponding UserIdentitySid.</summary>
		public String ToUserSid(String pukCode, String domainSid, out Int32 controlValue)
		{
			// SID conversion is not supported by this authority.
			throw new NotSupportedException();
		}

		/// <summary>Verify that the authenticate function is working as expected.</summary>
		public Boolean VerifyControlValue(Int32 controlValue, String account)
		{
			// Control values are not supported by this authority.
			throw new NotSupportedException();
		}
		#endregion

		/// <summary>Generate a new puk code</summary>
		public static String GenerateDeterministicPukForUser(String algo, Slice userId, UInt32 seed)
		{
			// Only "WEAK" selects six characters; any other value, including null, selects ten
			// digits.
			if (algo == "WEAK") return GenerateDeterministic6CharPukForUser(userId, seed);
			return GenerateDeterministic10CharPukForUser(userId, seed);
		}

		/// <summary>Reset all puk codes for a user directory</summary>
		public Boolean ResetAllPuks(UserDirectory directory)
		{
			// Deletes every card of the directory and stores a new seed that differs from the
			// current one; any exception is logged and answered with false.
			try
			{
				SqlProxy psql = (SqlProxy)directory["sql"];
				var query = psql.CreateDeleteQuery(TABLE_ALIASES);
				query.AddWhereEQ("crdDOMAIN", directory.Id);

				psql.ExecuteNonQuery(query);

				// generate a new seed (make sure it's different from current seed
				uint currentSeed = (uint) directory["seed"];
				// The new seed is drawn again while it equals the current one.
				uint newSeed = (uint) NextCryptoInt(int.MinValue, int.MaxValue);
				while (currentSeed == newSeed) newSeed = (uint) NextCryptoInt(int.MinValue, int.MaxValue);

				// save in config
				directory.ConfigNode.SetLong("pukauth/puk-seed", newSeed);
				// Only the configuration is updated; directory["seed"] keeps the old value until
				// InitDirectory reads the config again, for example through Reset.
				Config.SaveLater();

				return true;
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("Failed to reset all the puk codes. Will retry in a few moments...", ex);
				return false;
			}
		}

		/// <summary>
		/// Gives the next local midnight at which all codes should be reset, or null when the
		/// variability is empty or unsupported.
		/// </summary>
		public DateTime? GetResetAllPukCodeDate(UserDirectory directory)
		{
			String variability = (String)directory["variability"];
			if (String.IsNullOrEmpty(variability))
				return null;

			DateTime date = DateTime.Now.Date; // 00:00
			// Examples: DAY on 15 March gives 16 March 00:00; MONTH on 15 March goes back to 1
			// March and then forward to 1 April 00:00.
			if (variability == "DAY")
				date = date.AddDays(1); // Tomorrow 00:00
			else if (variability == "WEEK")
			{
				// Monday maps to 0 and Sunday to 6, so 7 − d always reaches the next Monday:
				// Wednesday gives d=2 and adds 5, while Monday adds a full 7.
				var d = ((int)date.DayOfWeek + 6) % 7;
				date = date.AddDays((-d + 7)); // End of week - 00:00
			}
			else if (variability == "MONTH")
				date = (date.AddDays(-date.Day + 1)).AddMonths(1); // First of the next month - 00:00
			else
			{
				if (Sioux.IsWarning) Sioux.Warning("Unsupported SqlPukAuthority Variability '" + variability + "' when retrieving date for PukCode reset alarm!");
				return null;
			}

			return date;
		}

		/// <summary>Generate a new deterministic puk code</summary>
		public static String GenerateDeterministic10CharPukForUser(Slice userId, UInt32 seed)
		{
			// FNV-1 32-bit hash of the user id bytes; XOR with the seed stays within uint, and D10
			// pads it to exactly ten digits.
			var hash = Fnv1Hash32.FromBytes(userId);
			return (hash ^ seed).ToString("D10");
		}

		/// <summary>Generate a new HASH_6alpha_2num puk code to be compatible with the older algorithm used by T2SMonitor</summary>
		public static String GenerateDeterministic6CharPukForUser(Slice userId, UInt32 seed)
		{
			// Only the low 19 bits of the seed are mixed in.
			const int PUKCODE_MASK = 0x7FFFF; // 19 bits ;

			// The hash is split into bytes; missing trailing bytes count as zero.
			var hash = Fnv1Hash32.FromBytes(userId);
			var x = Slice.FromUInt32(hash);
			byte low0 = x[0];
			byte low1 = x.Count > 1 ? x[1] : (byte) 0;
			byte high0 = x.Count > 2 ? x[2] : (byte) 0;
			byte high1 = x.Count > 3 ? x[3] : (byte) 0;

			// The first two bytes plus the low three bits of the third form one value, the high
			// five bits of the third plus the fourth form another, and the two are XORed.
			hash = Slice.CreateUnsafe(new[] { low0, low1, (byte) (high0 & 0x07) }, 0, 3).ToUInt24()
				 ^ Slice.CreateUnsafe(new[] { (byte) (high0 & 0xF8), high1 }, 0, 2).ToUInt24();

			// The folded hash is XORed with the masked seed and padded to at least six digits.
			uint puk = hash ^ (seed & PUKCODE_MASK);
			return puk.ToString("D6");
		}

		/// <summary>Generate a new random puk code</summary>
		public static String GenerateRandomPuk(String algo, Random rnd = null)
		{
			// Bounds and formatting are chosen together, so a code is never drawn in one range and
			// printed in the other's width.
			int minValue, maxValue;
			Func<uint, string> toString;

			// "WEAK" gives six digits; every other value gives ten.
			if (algo == "WEAK")
			{
				minValue = MIN_VALUE_6_DIGITS;
				maxValue = MAX_VALUE_6_DIGITS;
				toString = (n) => n.ToString("D6");
			}
			else
			{
				minValue = MIN_VALUE_10_DIGITS;
				maxValue = MAX_VALUE_10_DIGITS;
				toString = (n) => n.ToString("D10");
			}

			int puk;
			// Without a caller-supplied Random, the cryptographic source is used.
			if (rnd == null)
			{
				puk = NextCryptoInt(minValue, maxValue);
			}
			else
			{
				// A shared Random is locked because its instance methods are not thread-safe.
				lock (rnd)
				{
					puk = rnd.Next(minValue, maxValue);
				}
			}
			// The uint cast keeps six-digit draws unchanged and moves negative ten-digit draws
			// into the upper half of the uint range.
			return toString((uint)puk);
		}

		/// <summary>Returns a uniformly distributed integer in [minValue, maxValue) from a cryptographic source</summary>
		private static int NextCryptoInt(int minValue, int maxValue)
		{
			// Computed in long so that the full int range (2^32 − 1) does not overflow; an empty
			// or reversed range returns minValue.
			long range = (long)maxValue - minValue;
			if (range <= 0) return minValue;
			// There are 2^32 possible four-byte values.
			const ulong space = uint.MaxValue + 1UL;
			// Values at or above limit are redrawn so that every result is equally likely; for the
			// six-digit range 2^32 mod 524287 is 8192, so limit is 4294959104.
			ulong limit = space - (space % (ulong)range);
			var buffer = new byte[4];
			while (true)
			{
				CryptoRng.GetBytes(buffer);
				uint value = BitConverter.ToUInt32(buffer, 0);
				// For the full int range only 4294967295 is redrawn.
				if (value < limit)
				{
					// Offsetting from minValue in long arithmetic keeps the sum in range before
					// the cast back to int.
					return (int)(minValue + (long)(value % (ulong)range));
				}
			}
		}

		/// <summary>
		/// Either the directory's own flag or the global proxy debug flag turns on SQL logging.
		/// </summary>
		private static bool IsDebugSQL(UserDirectory dir)
		{
			return dir.GetBoolean("sqlgen/log-requests", false)
				|| dir.Manager.ConfigAuthentication.GetBoolean("slqproxyauth-config/sqlproxyauth-debug-sql", false);
		}

		/// <summary>
		/// Failure auditing is on unless it is disabled in alias-config.
		/// </summary>
		private static bool IsAuditLogonFailures(UserDirectory dir)
		{
			return dir.Manager.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-failures", true);
		}

		/// <summary>
		/// Success auditing is off unless it is enabled in alias-config.
		/// </summary>
		private static bool IsAuditLogonSuccess(UserDirectory dir)
		{
			return dir.Manager.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-success", false);
		}

		/// <summary>
		/// Resolves a card to the directory and user it aliases; an unknown card throws the
		/// directory's invalid-login failure, and the password and options are not used.
		/// </summary>
		public bool IsUserAlias(UserDirectory directory, string pukCode, string password, LoginOptions options, out UserDirectory aliasDirectory, out string aliasUser, out string aliasCode)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(pukCode, nameof(pukCode));

			aliasDirectory = directory;
			aliasUser = pukCode;
			aliasCode = null;

			string loginAccount, fullName;
			bool fromCache;
			// The card is resolved through the cached SearchByPukCode path.
			loginAccount = SearchByPukCode(directory, pukCode, out fullName, out fromCache);

			if (loginAccount == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Unable to find PUK '" + directory.Id + '\\' + pukCode + '\'', true);
				throw directory.FailInvalidLoginOrPassword(pukCode);
			}

			// GetTargetDomain may strip a "DIR\" prefix from loginAccount and throws when the
			// directory is not configured.
			aliasDirectory = GetTargetDomain(directory, ref loginAccount);
			aliasUser = loginAccount;
			aliasCode = null;
			return true;
		}

		private UserDirectory GetTargetDomain(UserDirectory directory, ref string account)
		{
			String targetDomain;

			// Only the first backslash splits, so "A\B\c" gives directory "A" and user "B\c".
			int pos = account.IndexOf("\\", StringComparison.Ordinal);
			if (pos < 0)
			{ // 'joe' -> 'BF\joe'
				targetDomain = GetAliasedDirectory(directory);
			}
			else
			{ // 'BF\joe' -> 'BF', 'joe'
				targetDomain = account.Substring(0, pos).ToUpperInvariant();
				account = account.Substring(pos + 1);
			}

			// apply default domain (world|local) if not specified
			if (String.IsNullOrEmpty(targetDomain)) targetDomain = directory.Manager.DefaultDirectory;

			// Get the final directory where to logon
			UserDirectory targetDirectory = directory.Manager.GetDirectory(targetDomain, false);
			// Any directory name that the manager does not know is an error, not a fallback to a
			// default.
			if (targetDirectory == null)
			{
				throw new InvalidOperationException("The domain '" + targetDomain + "' linked to this card was not found in the local configuration.");
			}

			return targetDirectory;
		}

		/// <summary>
		/// Returns the configured aliased-directory in upper case, or the manager's default
		/// directory when it is empty.
		/// </summary>
		public string GetAliasedDirectory(UserDirectory directory)
		{
			var aliased = directory.GetString("aliased-directory", null);
			if (!String.IsNullOrEmpty(aliased)) return aliased.ToUpperInvariant();
			return directory.Manager.DefaultDirectory;
		}

		/// <summary>
		/// Example: "AB12" becomes "PUK:ab12".
		/// </summary>
		private static string ComputePukCacheKey(string pukCode)
		{
			return "PUK:" + pukCode.ToLowerInvariant();
		}

		/// <summary>
		/// Returns null on a miss, so callers can tell a miss from a cached value.
		/// </summary>
		protected UserInfo? GetInfoFromCache(UserDirectory directory, String key, Boolean forceCache)
		{
			UserInfo uinfo;
			if (!directory.TryGetFromCache(INFO_CACHE, key, forceCache, out uinfo))
				return default(UserInfo?);
			return uinfo;
		}

		/// <summary>
		/// Passing null removes the key; otherwise the value is stored under it.
		/// </summary>
		protected void AddToInfoCache(UserDirectory directory, string key, UserInfo? info)
		{
			if (!info.HasValue)
			{
				directory.RemoveFromCache(INFO_CACHE, key);
				return;
			}
			directory.AddToCache(INFO_CACHE, key, info.Value, false);
		}
	}
}
