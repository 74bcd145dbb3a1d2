/*
 * Maps smart-card identifiers to user accounts stored in a SQL "cards" table, and authenticates a
 * card by finding its owning account and handing the logon to the authority of the target
 * directory. InitDirectory must run first: it sets up three per-directory caches, stores a
 * SqlProxy in directory["sql"] and probes the table columns to set SchemaVersion; the database
 * helpers read that proxy through GetSqlProxy, which throws if it is missing. Card lookups go
 * through GetCardFields, which checks the fields cache and the not-found cache before querying.
 * The create, update, delete and usage paths update those caches and the per-user "has cards"
 * cache so later reads match the table. Card ids can be encrypted before storage with a key that
 * is derived on first use and kept in directory["crypto_key"], and the self-registration methods
 * add, remove, flag and list card rows per user.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Integration;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Json;
using Renvolia.Time;
using Renvolia.Tools;
using Renvolia.Authentication.Tools;
using System.Data;

namespace Renvolia.Authentication.Card
{
	/// <summary>Authentification interactive par Carte à puce</summary>
	/// <remarks>Attention: ne pas oublier toutes les méthodes dupliquées dans ProxyCardAuthority !</remarks>
	public sealed class SqlCardAuthority : IAuthority, IAliasAuthority, ISelfRegistrableAuthority
	{
		/// <summary>
		/// Logical table name passed to every query builder and to CheckTable. Queries that match
		/// on the card id or the user also filter on crdDOMAIN = directory.Id, so several
		/// directories can share one table without seeing each other's cards.
		/// </summary>
		private const string TABLE_ALIASES = "cards";
		/// <summary>
		/// Length limits are checked only in AddSelfRegistrationEntry, before any database call, so
		/// oversized input is rejected with an ArgumentException rather than a SQL error.
		/// </summary>
		private const int MAX_SIZE_CARDID = 128;
		private const int MAX_SIZE_USER = 128;

		// Cache des card dans un SqlCardAuthority distant
		private static readonly string FIELDS_CACHE = "cardfields_cache";
		/// <summary>
		/// Default, minimum and maximum lifetime handed to GetCacheTimeout together with the
		/// "sqlgen/caching/timeout-fields" key when the fields cache is created.
		/// </summary>
		private static readonly TimeSpan FIELDS_TIMEOUT = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan FIELDS_TIMEOUT_MIN = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan FIELDS_TIMEOUT_MAX = TimeSpan.FromDays(1);

		/// <summary>
		/// Negative-lookup cache keyed by the clear-text card id: true means the card is known to
		/// be absent, false means it is known to exist. Its one-minute default limits how long a
		/// card inserted by another process can still read as absent.
		/// </summary>
		private static readonly string NOTFOUND_CACHE = "notfound_cache";
		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MIN = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MAX = TimeSpan.FromDays(1);

		/// <summary>
		/// Per-user cache of whether an account owns at least one card. It gets two lifetimes in
		/// InitDirectory, 60 minutes by default for true and 1 minute for false, so a new
		/// registration is noticed sooner than a removal.
		/// </summary>
		private static readonly string USERCARDS_CACHE = "usercards_cache";
		private static readonly TimeSpan USERCARDS_TIMEOUT_TRUE = TimeSpan.FromMinutes(60);
		private static readonly TimeSpan USERCARDS_TIMEOUT_FALSE = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan USERCARDS_TIMEOUT_MIN = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan USERCARDS_TIMEOUT_MAX = TimeSpan.FromDays(7);

		/// <summary>
		/// One static sink shared by every instance. Each call is guarded by its IsXxx level check
		/// so the message strings are built only when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "SqlCardAuthority");

		/// <summary>
		/// Instance field written by CheckCardsTableVersion and copied into
		/// directory["cards-schema-version"] right after each probe. CreateCardFields reads the
		/// copy in the directory, not this field.
		/// </summary>
		private CardsSchemaVersion SchemaVersion;

		public string Id { get { return "SQLCARDAUTH"; } }

		/// <summary>
		/// Capability answers for this authority: among these, only CanMapUsers and CanSelfRegUsers
		/// report true, matching the alias lookup and self-registration members below.
		/// </summary>
		public bool CanLogTrusted { get { return false; } }

		public bool CanMapUsers { get { return true; } }

		public bool CanListUsers(UserDirectory d) { return false; }

		public bool CanListGroups(UserDirectory d) { return false; }

		public bool CanSearchPukCodes(UserDirectory d) { return false; }

		public bool CanVerifyPinCodes(UserDirectory d) { return false; }

		public bool CanSelfRegUsers(UserDirectory d) { return true; }

		public bool CanSearchByEmail(UserDirectory d) { return false; }

		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}

		public int PinCodeSize(UserDirectory directory)
		{
			// Configured PIN size, read as a long with a default of 4 and narrowed to int.
			return (int)directory.GetLong("sqlgen/sql-pincode-size", 4);
		}

		/// <summary>
		/// All state lives in each UserDirectory, so there is nothing to prepare or release for the
		/// manager as a whole.
		/// </summary>
		public void Init(AuthManager d)
		{
			// rien à faire à ce level là
		}

		public void Shutdown(AuthManager d)
		{
			// rien à faire à ce level là
		}

		/// <summary>
		/// Must run before any other database member. Caches are created before the connection
		/// attempt, so they exist even when the database cannot be reached.
		/// </summary>
		public void InitDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			if (Sioux.IsVerbose) Sioux.Verbose("Initializing SQL card directory " + directory.Id + " ...");

			// reset des profiling locaux
			directory.ProfilingReset();

			// initialiser les caches
			directory.InitializeCache(FIELDS_CACHE, directory.GetCacheTimeout("sqlgen/caching/timeout-fields", FIELDS_TIMEOUT, FIELDS_TIMEOUT_MIN, FIELDS_TIMEOUT_MAX), true, SqlCardInfo.Serialize, SqlCardInfo.Deserialize);
			directory.InitializeCache(NOTFOUND_CACHE, directory.GetCacheTimeout("sqlgen/caching/timeout-notfound", NOTFOUND_TIMEOUT, NOTFOUND_TIMEOUT_MIN, NOTFOUND_TIMEOUT_MAX), true, UserCacheInfo<bool>.Serialize, UserCacheInfo<bool>.Deserialize);
			// This cache takes two timeouts, one for users with cards and one for users without;
			// AddToUserCardsCache passes a different final flag for true and false entries to
			// match them.
			directory.InitializeCache(USERCARDS_CACHE, directory.GetCacheTimeout("sqlgen/caching/timeout-userhascards", USERCARDS_TIMEOUT_TRUE, USERCARDS_TIMEOUT_MIN, USERCARDS_TIMEOUT_MAX), directory.GetCacheTimeout("sqlgen/caching/timeout-usernocard", USERCARDS_TIMEOUT_FALSE, USERCARDS_TIMEOUT_MIN, USERCARDS_TIMEOUT_MAX), true, UserCacheInfo<bool>.Serialize, UserCacheInfo<bool>.Deserialize);

			var config = directory.ConfigNode;

			// Connection settings come from the "sqlgen/sql" config node together with the
			// manager's secure configuration. The application name tags the connection with this
			// machine and the current session number.
			var sql = new SqlProxy(config.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig);
			sql.ApplicationName = GetApplicationName();
			// A value of exactly 60 is treated as the untouched default and lowered to 5 seconds;
			// any other configured value is kept, for example 30 stays 30.
			if (sql.CommandTimeout == 60) sql.CommandTimeout = 5; // on évite de se tirer une balle dans le pied, on assume un max de 5 secondes...

			if (Sioux.IsVerbose) Sioux.Verbose("Connecting to the card database of directory " + directory.Id + " at " + sql.SecuredConnectionString + " ...");

			// Ticks are taken before connecting so the "db_connect" profiling entry covers the
			// connection and the schema probe.
			var timestamp = directory.Clock.Ticks;
			try
			{
				// The connection is used only to read server metadata and the table layout, and is
				// disposed before any card query runs.
				using (var cnx = sql.Connect(true))
				{
					var version = SqlHelper.GetServerVersion(cnx);
					string driver = SqlHelper.GetDriver(cnx);

					sql.DetectServerSubType(cnx);

					// Server version and driver are published in the directory property bag;
					// ShutdownDirectory clears them again.
					directory["sql_version"] = version;
					directory["sql_driver"] = driver;

					if (Sioux.IsInfo) Sioux.Info(string.Format("Connected to {0}, {1} version {2}, using driver {3}", sql.SecuredConnectionString, sql.Type, version, driver));

					// Lets try to find the version of the table in use
					CheckCardsTableVersion(cnx, sql, version);
				}

				directory.ProfilingUpdate(timestamp, "db_connect", false, ProfilingCacheability.None);
			}
			catch (Exception e)
			{
				// Fatal errors propagate. Any other failure is logged and swallowed with the
				// schema left Unknown, so the directory still comes up and CreateCardFields will
				// try the probe again later.
				if (e.IsFatalError()) throw;

				directory.ProfilingUpdate(timestamp, "db_connect", true, ProfilingCacheability.None);

				Sioux.Error("Failed to connect to the card database of directory " + directory.Id + " at " + sql.SecuredConnectionString + ": " + SqlHelper.GetErrorMessage(e));
				SchemaVersion = CardsSchemaVersion.Unknown;
			}

			// Set even after a failed connection; the proxy is stored anyway, so later requests
			// reconnect on their own and fail one by one if the server is still down.
			directory["ready"] = true;
			directory["sql"] = sql;
			directory["cards-schema-version"] = SchemaVersion;
		}

		/// <summary>
		/// Same connection and probe as InitDirectory, without recreating caches or the proxy.
		/// CreateCardFields calls it when the schema is still unknown, and it only rewrites
		/// "cards-schema-version".
		/// </summary>
		private void RetrieveTableSchemaVersion(UserDirectory directory, SqlProxy sql)
		{
			if (Sioux.IsVerbose) Sioux.Verbose("Connecting to the card database of directory " + directory.Id + " at " + sql.SecuredConnectionString + " ...");

			var timestamp = directory.Clock.Ticks;
			try
			{
				using (var cnx = sql.Connect(true))
				{
					var version = SqlHelper.GetServerVersion(cnx);
					string driver = SqlHelper.GetDriver(cnx);

					sql.DetectServerSubType(cnx);

					if (Sioux.IsInfo) Sioux.Info(string.Format("Connected to {0}, {1} version {2}, using driver {3}", sql.SecuredConnectionString, sql.Type, version, driver));

					// Lets try to find the version of the table in use
					CheckCardsTableVersion(cnx, sql, version);
				}

				directory.ProfilingUpdate(timestamp, "db_connect", false, ProfilingCacheability.None);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;

				directory.ProfilingUpdate(timestamp, "db_connect", true, ProfilingCacheability.None);

				Sioux.Error("Failed to connect to the card database of directory " + directory.Id + " at " + sql.SecuredConnectionString + ": " + SqlHelper.GetErrorMessage(e));
				SchemaVersion = CardsSchemaVersion.Unknown;
			}

			directory["cards-schema-version"] = SchemaVersion;
		}

		/// <summary>
		/// After this, GetSqlProxy throws InvalidOperationException for the directory until
		/// InitDirectory runs again; Reset uses the pair to rebuild the connection.
		/// </summary>
		public void ShutdownDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			// désactiver le Proxy
			directory["sql"] = null;
			directory["sql_version"] = null;
			directory["sql_driver"] = null;

			directory["ready"] = false;

			// reset le cache de la clé privée, tant qu'à faire?
			var key=directory["crypto_key"] as IDisposable;
			if (key != null) lock (key) key.Dispose();
			// Clearing both entries makes the next GetPrivateDbKey call derive the key again,
			// including after an earlier failed attempt.
			directory["crypto_key"] = null;
			directory["crypto_failed"] = null;
		}

		/// <summary>
		/// A null value evicts the entry. Otherwise the cache key comes from the entry itself
		/// (SqlCardInfo.CardId through ICachedUserInfo.CacheKey), so cardId is used only for
		/// removal.
		/// </summary>
		private static void AddToFieldsCache(UserDirectory directory, string cardId, SqlCardInfo fields)
		{
			if (fields == null)
			{
				directory.RemoveFromCache(FIELDS_CACHE, cardId);
			}
			else
			{
				directory.AddToCache(FIELDS_CACHE, fields, false);
			}
		}

		/// <summary>
		/// forceCache is passed through unchanged; in this class it is true only in the cold-cache
		/// fallback, the usage patch and ResetUserCache.
		/// </summary>
		private static SqlCardInfo GetFromFieldsCache(UserDirectory directory, string cardId, bool forceCache)
		{
			return directory.GetFromCache(FIELDS_CACHE, cardId, forceCache) as SqlCardInfo;
		}

		/// <summary>
		/// Tri-state: true records that the card is absent, false records that it exists, and null
		/// drops the entry entirely.
		/// </summary>
		private static void AddToNotFoundCache(UserDirectory directory, string cardId, bool? doesNotExist)
		{
			if (doesNotExist != null)
			{
				directory.AddToCache(NOTFOUND_CACHE, cardId, doesNotExist.Value, false);
			}
			else
			{
				directory.RemoveFromCache(NOTFOUND_CACHE, cardId);
			}
		}

		/// <summary>
		/// Returns true only when an entry exists and holds true. A cache miss and a cached false
		/// ("known present") both give false, so callers then go on to the database.
		/// </summary>
		private static bool GetFromNotFoundCache(UserDirectory directory, string cardId, bool forceCache)
		{
			bool cached;
			return directory.TryGetFromCache(NOTFOUND_CACHE, cardId, forceCache, out cached) && cached;
		}

		/// <summary>
		/// null forgets the user's state; true and false are stored with different final flags to
		/// pick the long or the short lifetime set up in InitDirectory.
		/// </summary>
		private static void AddToUserCardsCache(UserDirectory directory, string userId, bool? value)
		{
			if (value == null)
			{
				directory.RemoveFromCache(USERCARDS_CACHE, userId);
			}
			else if (value.Value == true)
			{
				directory.AddToCache(USERCARDS_CACHE, userId, true, false);
			}
			else
			{
				directory.AddToCache(USERCARDS_CACHE, userId, false, true);
			}
		}

		internal string GetApplicationName()
		{
			// The base name ends with a space and the suffix starts with one, so after two breaker
			// recoveries the result reads "... (HOST)  #2" with two spaces; while the session id
			// is 0 no suffix is added.
			string name = Oem.Watchdoc.Name + " SQL Card Directory (" + Environment.MachineName + ") ";
			if (m_applicationSessionId > 0) name += " #" + m_applicationSessionId;
			return name;
		}

		private static SqlProxy GetSqlProxy(UserDirectory directory)
		{
			// Reads the proxy stored by InitDirectory; a null here means the directory was never
			// initialized or has been shut down.
			SqlProxy sql = directory["sql"] as SqlProxy;
			if (sql == null)
			{
				throw new InvalidOperationException("SQL Proxy is not initialized for directory '" + directory.Id + "'");
			}
			return sql;
		}

		internal static bool IsCardIdEncypted(UserDirectory directory)
		{
			// Single switch for card-id encryption; the encode, decode and read paths all consult
			// it, so changing it while rows exist makes stored ids stop matching lookups.
			return directory.GetBoolean("crypto/crypto-enabled", false);
		}

		public static string EncodeCardIdForDbStorage(UserDirectory directory, string cardId)
		{
			// Empty or null ids fail the contract before any encryption is attempted.
			Contract.NotNullOrEmpty(cardId, "cardId");

			if (!IsCardIdEncypted(directory))
			{ // Le chiffrement est désactivé
				return cardId;
			}

			// The key is passed as a factory, so GetPrivateDbKey is called only on this encrypting
			// path. The salt comes from encrypted config, with the quoted default when none is
			// set.
			return CryptographyHelper.EncryptCardId(cardId,
				directory.GetEncryptedString("crypto/data-salt", "$CardId$"),
				() => GetPrivateDbKey(directory)
			);
		}

		public static string DecodeCardIdIntoClearText(UserDirectory directory, string dbCardId)
		{
			// Inverse of EncodeCardIdForDbStorage, using the same salt and key; with encryption
			// off the stored value is returned as is.
			Contract.NotNullOrEmpty(dbCardId, "dbCardId");

			if (IsCardIdEncypted(directory))
			{ // Le chiffrement est activé
				return CryptographyHelper.DecryptCardId(dbCardId,
					directory.GetEncryptedString("crypto/data-salt", "$CardId$"),
					() => GetPrivateDbKey(directory)
				);
			}

			return dbCardId;
		}

		/// <summary>
		/// Locking on the directory serializes key derivation and shares that lock with Reset. The
		/// key and IV bytes are cached as a tuple, and each call builds a fresh AES instance from
		/// them.
		/// </summary>
		private static SymmetricAlgorithm GetPrivateDbKey(UserDirectory directory)
		{
			lock (directory)
			{
				var keyAndIV = directory["crypto_key"] as Tuple<byte[], byte[]>;
				if (keyAndIV == null)
				{
					var hasTried = directory["crypto_failed"];
					// Derivation is attempted only when no attempt is recorded or the last one
					// succeeded; after a failure, crypto_failed stays true and later calls fall
					// through to the exception below without retrying until ShutdownDirectory
					// clears it.
					if (hasTried == null || ((hasTried is bool && !(bool)hasTried)))
					{ // tenter d'initialiser
						try
						{
							keyAndIV = CryptographyHelper.InitializePrivateDbKey(directory.GetEncryptedString("crypto/key-password"), directory.GetEncryptedString("crypto/key-salt", "SqlCardAuthority"));
						}
						catch (Exception)
						{
							// on cache l'échec
							directory["crypto_failed"] = true;
							throw;
						}
					}

					if (keyAndIV == null)
					{
						// Also reached when InitializePrivateDbKey returns null instead of
						// throwing.
						throw new CryptographicException("The Private Encryption Key is missing for Directory '" + directory.Id + "'. You must provide a valid private key in order to encrypt and decrypt the contents of the database");
					}

					// mettre le résultat en cache
					directory["crypto_key"] = keyAndIV;
					// On success the failure flag is reset to false, so this branch still allows
					// another derivation if the key entry is later cleared.
					directory["crypto_failed"] = false;
				}

				return CryptographyHelper.BuildAesFromKeyAndIV(keyAndIV);
			}
		}

		/// <summary>
		/// Central card lookup used by logon, membership and registration. It returns null for an
		/// unknown card and sets fromCache when the answer, found or absent, came from a cache.
		/// </summary>
		private static SqlCardInfo GetCardFields(UserDirectory directory, string cardId, LoginOptions options, out bool fromCache)
		{
			fromCache = false;

			var sql = GetSqlProxy(directory);

			// Caching applies only when the directory enables it and the caller did not pass
			// LoginOptions.BypassCache; with it off, every call queries and no cache entry is
			// written here.
			bool useCache = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);
			if (useCache)
			{ // tenter le cache en premier
				var ui = GetFromFieldsCache(directory, cardId, false);
				if (ui != null)
				{ // trouvé dans le cache
					directory.ProfilingCache(true);
					fromCache = true;
					return ui;
				}

				// A cached "absent" answer also counts as a cache hit and returns null without
				// touching the database.
				if (GetFromNotFoundCache(directory, cardId, false))
				{ // déjà checké et pas trouvé?
					directory.ProfilingCache(true);
					fromCache = true;
					return null;
				}

				// on a manqué le cache
				directory.ProfilingCache(false);
			}

			// va chercher l'info dans le SQL
			string card_id = EncodeCardIdForDbStorage(directory, cardId.Trim());

			using (var request = directory.CreateNewRequest(false, "get_card_fields"))
			{
				// SELECT * is read by position in ReadCardInfo, so the table's column order must
				// match the order listed in CheckCardsTableVersion.
				var query = sql.CreateSelectQuery("*", TABLE_ALIASES);
				query.AddWhereEQ("crdDOMAIN", directory.Id, true);
				query.AddWhereEQ("crdCARDID", card_id);

				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("GetCardFields(" + directory.Id + ", " + cardId + ") request: " + query);

				var timestamp = directory.Clock.Ticks;
				try
				{
					// CloseConnection ties the pooled connection's lifetime to this reader, so
					// disposing the reader also closes the connection.
					using (var reader = sql.ExecuteReader(query, CommandBehavior.CloseConnection))
					{
						// cardId not found?
						if (!reader.HasRows)
						{
							// An absent card is cached only when not-found caching is enabled, and
							// is still counted as a successful read.
							reader.Close();
							directory.ProfilingUpdate(timestamp, "db_read", false, ProfilingCacheability.Cacheable);
							if (useCache && directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, cardId, true);
							return null;
						}

						// cardId found
						reader.Read();

						// read fields
						var ci = ReadCardInfo(directory, reader);

						// Just to make sure we have the actual request being sent to the server
						ci.Request = query.ToString();

						directory.ProfilingUpdate(timestamp, "db_read", false, ProfilingCacheability.Cacheable);

						// mettre en cache
						if (useCache)
						{
							// A found card refreshes its fields, clears any "absent" mark and
							// marks its owner as having cards, whatever the user cache held
							// before.
							AddToFieldsCache(directory, cardId, ci);
							AddToNotFoundCache(directory, cardId, false);

							// Always overwrite the cached CardCount to TRUE
							AddToUserCardsCache(directory, ci.UserAccount, true);
						}

						return ci;
					}
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					directory.ProfilingUpdate(timestamp, "db_read", true, ProfilingCacheability.Cacheable);
					// Only errors that SqlHelper recognises as SQL errors mark the request as
					// failed, and a failed request is what allows the cold-cache fallback below.
					if (IsHardError(e)) request.Failure();
					Sioux.Error("Internal error while fetching infos for card '" + cardId + "': " + SqlHelper.GetErrorMessage(e, sql));

					if (request.HasFailed && useCache && directory.CanUseColdCacheOnFailure)
					{ // on est dans la life-borat donc on evite de planter l'utilisateur si possible
						// The fallback reads with forceCache true, so a failed query can still
						// answer from earlier results, including a remembered "absent".
						var ci = GetFromFieldsCache(directory, cardId, true);
						if (ci != null)
						{
							fromCache = true;
							return ci;
						}

						if (GetFromNotFoundCache(directory, cardId, true))
						{
							fromCache = true;
							return null;
						}
					}

					// With no usable cached answer, the original exception is rethrown after it
					// has been logged.
					throw;
				}
			}
		}

		/// <summary>
		/// Columns are read by index 0 to 14 in table order, each with a fallback value. A NULL
		/// expiration becomes DateTime.MaxValue (never expires) and a NULL retry count becomes -1;
		/// CreateCardFields and UpdateCardFields write those same values back as NULL.
		/// </summary>
		private static SqlCardInfo ReadCardInfo(UserDirectory directory, DbDataReader reader)
		{
			var fields = new SqlCardInfo
			{
				RequestDate = directory.Clock.Now,
				Id = SqlHelper.GetFieldLong(reader, 0, 0),
				Domain = SqlHelper.GetFieldString(reader, 1, directory.Id),
				CardId = SqlHelper.GetFieldString(reader, 2, null),
				UserAccount = SqlHelper.GetFieldString(reader, 3, null),
				Created = SqlHelper.GetFieldDate(reader, 4, DateTime.MinValue),
				Updated = SqlHelper.GetFieldDate(reader, 5, DateTime.MinValue),
				Expiration = SqlHelper.GetFieldDate(reader, 6, DateTime.MaxValue),
				IsLocked = SqlHelper.GetFieldBool(reader, 7, false),
				IsLost = SqlHelper.GetFieldBool(reader, 8, false),
				Password = SqlHelper.GetFieldString(reader, 9, null),
				Code = SqlHelper.GetFieldString(reader, 10, null),
				LastSeen = SqlHelper.GetFieldDate(reader, 11, DateTime.MinValue),
				LastQueue = SqlHelper.GetFieldString(reader, 12, null),
				LoginCount = SqlHelper.GetFieldInt(reader, 13, 0),
				Retries = (SqlHelper.GetFieldInt(reader, 14, -1))
			};

			if (IsCardIdEncypted(directory))
			{
				// The stored id is decrypted so callers and the fields cache see the clear-text id
				// that GetCardFields was called with.
				fields.CardId = DecodeCardIdIntoClearText(directory, fields.CardId);
			}

			return fields;
		}

		/// <summary>
		/// Returns an open reader that the caller must dispose; CloseConnection makes that disposal
		/// also release the connection. The request scope ends before the rows are read, so only
		/// the execution is covered by its failure tracking.
		/// </summary>
		private DbDataReader GetUserCards(UserDirectory directory, string userId)
		{
			var sql = GetSqlProxy(directory);

			using (var request = directory.CreateNewRequest(false, "list_user_cards"))
			{
				var query = sql.CreateSelectQuery("*", TABLE_ALIASES);
				query.AddWhereEQ("crdDOMAIN", directory.Id, true);
				query.AddWhereEQ("crdUSER", userId);

				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug(string.Format("GetUserCards({0}, {1}) request: {2}", directory.Id, userId, query));

				var timestamp = directory.Clock.Ticks;
				try
				{
					var reader = sql.ExecuteReader(query, CommandBehavior.CloseConnection);
					directory.ProfilingUpdate(timestamp, "db_read", false, ProfilingCacheability.Cacheable);
					return reader;
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					directory.ProfilingUpdate(timestamp, "db_read", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) request.Failure();
					Sioux.Error("Internal error while fetching cards for user '" + userId + "': " + SqlHelper.GetErrorMessage(e, sql));
					throw;
				}
			}
		}

		private long CreateCardFields(UserDirectory directory, SqlCardInfo fields)
		{
			// Do we have the version of the cards schema yet?
			object version = directory["cards-schema-version"];
			if (version == null || (CardsSchemaVersion)version == CardsSchemaVersion.Unknown)
			{ // We don't (not audited yet, etc..)
				try
				{
					// A failed probe is logged but does not stop the insert; the v1 column layout
					// is used as a fallback.
					RetrieveTableSchemaVersion(directory, GetSqlProxy(directory));
					version = directory["cards-schema-version"];
					if (version == null || ((CardsSchemaVersion)version == CardsSchemaVersion.Unknown))
					{
						if (Sioux.IsWarning) Sioux.Warning("The 'Cards' table version could not be determined successfully, Attempting to insert using the v1 schema");
					}
				}
				catch (Exception ex)
				{
					if (Sioux.IsError) Sioux.Error("Unable to retrieve the 'Cards' table version", ex);
					if (Sioux.IsWarning) Sioux.Warning("The 'Cards' table version could not be been determined successfully, Attempting to insert using the v1 schema");
				}
			}

			using (var request = directory.CreateNewRequest(false, "create_card_fields"))
			{
				var sql = GetSqlProxy(directory);

				// Only this local copy is encrypted; fields.CardId stays clear text because it is
				// also the cache key used further down.
				string cardId = EncodeCardIdForDbStorage(directory, fields.CardId.Trim());

				var query = sql.CreateInsertQuery(TABLE_ALIASES);
				// The first column (crdID) is marked as the seed and gets no value; the 14 values
				// that follow fill crdDOMAIN through crdRETRIES, the v1 layout.
				query.FirstIsSeed = true;
				query.AddValueAscii(directory.Id);
				query.AddValue(cardId);
				query.AddValue(fields.UserAccount);
				query.AddValue(fields.Created);
				query.AddNULL(); // updated=NULL
				// Sentinel dates are stored as NULL: MaxValue expiration means "never", which
				// UserHasActiveCard treats as still active, and MinValue last-seen means "not yet
				// used".
				query.AddValueOrNULL(fields.Expiration, DateTime.MaxValue);
				query.AddValue(fields.IsLocked);
				query.AddValue(fields.IsLost);
				query.AddValue(fields.Password);
				query.AddValue(fields.Code);
				query.AddValueOrNULL(fields.LastSeen, DateTime.MinValue);
				query.AddValue(fields.LastQueue);
				query.AddValue(fields.LoginCount);
				query.AddNULL(); // retries=NULL
				// Unknown (0) and null both fail this test, so the 5 extra v2 columns are added
				// only when the v2 schema was detected, giving 19 values for a 20-column table.
				if (version != null && (CardsSchemaVersion)version >= CardsSchemaVersion.Version2)
				{
					query.AddNULL();  // fullname=null
					query.AddNULL(); // label=null
					query.AddNULL(); // selfreg = null
					query.AddNULL(); // extra1
					query.AddNULL(); // extra2
				}

				// We will need to read back the crdId of the newly inserted row...
				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("Inserting fields for card " + fields.CardId + " : " + query);

				// A follow-up statement reads back the identity value, which
				// ExecuteNonQueryThenScalar runs right after the INSERT.
				var command = sql.GetLastIdentityQuery(TABLE_ALIASES, "crdID");

				var timestamp = directory.Clock.Ticks;
				try
				{
					// execute the INSERT and query the new crdID directly
					long crdid = SqlHelper.ObjectToLong(sql.ExecuteNonQueryThenScalar(query, command), -1);
					if (crdid == -1) throw new InvalidOperationException("The INSERT query failed to return a valid crdID ! Check the SQL database");

					fields.Id = crdid;

					directory.ProfilingUpdate(timestamp, "db_create", false, ProfilingCacheability.None);

					// mettre en cache
					if (directory.CacheRequestEnabled)
					{
						// A new card is cached as present, and its owner is marked as having
						// cards.
						AddToFieldsCache(directory, fields.CardId, fields);
						if (directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, fields.CardId, false);
						AddToUserCardsCache(directory, fields.UserAccount, true);
					}

					return crdid;
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					directory.ProfilingUpdate(timestamp, "db_create", true, ProfilingCacheability.None);
					if (IsHardError(e)) request.Failure();
					Sioux.Error("Internal error while creating infos for card '" + fields.CardId + "': " + SqlHelper.GetErrorMessage(e, sql));
					throw;
				}
			}

		}

		private static bool DeleteCardFields(UserDirectory directory, SqlCardInfo fields)
		{
			Contract.NotNull(fields, "fields");
			// Deletion is by primary key, so only infos read from the table or returned by an
			// insert (Id > 0) are accepted.
			Contract.GreaterThan(fields.Id, 0, "fields");

			using (var request = directory.CreateNewRequest(false, "delete_card_fields"))
			{
				var sql = GetSqlProxy(directory);

				var query = sql.CreateDeleteQuery(TABLE_ALIASES);
				query.AddWhereEQ("crdID", fields.Id);

				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("Deleting fields for card #" + fields.Id + " : " + query);

				var timestamp = directory.Clock.Ticks;
				try
				{
					int rows = sql.ExecuteNonQuery(query);

					directory.ProfilingUpdate(timestamp, "db_delete", false, ProfilingCacheability.None);

					// vire du cache
					if (directory.CacheRequestEnabled)
					{
						// Drops the cached fields, marks the card as absent, and forgets the
						// owner's "has cards" value because the user may still own other cards.
						AddToFieldsCache(directory, fields.CardId, null);
						if (directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, fields.CardId, true);
						AddToUserCardsCache(directory, fields.UserAccount, null);
					}

					// false means no row matched the id, for example when it was already deleted
					// elsewhere.
					return rows > 0;
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					directory.ProfilingUpdate(timestamp, "db_delete", true, ProfilingCacheability.None);
					if (IsHardError(e)) request.Failure();
					Sioux.Error("Internal error while deleting infos for card '" + fields.CardId + "': " + SqlHelper.GetErrorMessage(e, sql));
					throw;
				}
			}

		}

		/// <summary>
		/// Rewrites every mutable column of one row, matched by crdID; usage columns (last seen,
		/// last queue, login count) are left to UpdateCardUsage. The fields cache is not updated
		/// here.
		/// </summary>
		private static void UpdateCardFields(UserDirectory directory, SqlCardInfo fields)
		{
			using (var request = directory.CreateNewRequest(false, "update_card_fields"))
			{
				var sql = GetSqlProxy(directory);

				var query = sql.CreateUpdateQuery(TABLE_ALIASES);
				query.AddWhereEQ("crdID", fields.Id);
				query.AddSetValueAscii("crdUSER", fields.UserAccount);
				// Sentinels map back to NULL: MinValue updated date, MaxValue expiration and a
				// retry count of -1.
				query.AddSetValueOrNULL("crdUPDATED", fields.Updated, DateTime.MinValue);
				query.AddSetValueOrNULL("crdEXPIRATION", fields.Expiration, DateTime.MaxValue);
				query.AddSetValue("crdLOCKED", fields.IsLocked);
				query.AddSetValue("crdLOST", fields.IsLost);
				query.AddSetValue("crdPASSWORD", fields.Password);
				query.AddSetValue("crdBILLINGCODE", fields.Code);
				query.AddSetValueOrNULL("crdRETRIES", fields.Retries, -1);

				//note: important de toujours s'assurer d'une transaction à 1 row, sinon les pompes à incrémenter le LoginCount vont vite se rendre visibles! d'ou le WhereID=...

				var timestamp = directory.Clock.Ticks;
				try
				{
					int rows = sql.ExecuteNonQuery(query);

					// Zero rows means the row no longer exists; the card is marked absent and the
					// call is profiled as a failure, but no exception is raised.
					if (rows == 0)
					{
						if (Sioux.IsWarning) Sioux.Warning("UpdateCardFields(" + directory.Id + ", " + fields.CardId + ", #" + fields.Id + ") did not update any rows?");
						directory.ProfilingUpdate(timestamp, "db_update", true, ProfilingCacheability.None);
						if (directory.CacheRequestEnabled && directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, fields.CardId, true);
					}
					else
					{
						directory.ProfilingUpdate(timestamp, "db_update", false, ProfilingCacheability.None);
						if (directory.CacheRequestEnabled && directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, fields.CardId, false);
					}
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					directory.ProfilingUpdate(timestamp, "db_update", true, ProfilingCacheability.None);
					if (IsHardError(e)) request.Failure();
					Sioux.Error("Internal error while updating infos for card '" + fields.CardId + "': " + SqlHelper.GetErrorMessage(e, sql));
					throw;
				}
			}

		}

		private static bool DoNotUpdateCardUsage(UserDirectory directory)
		{
			// When true, Logon skips UpdateCardUsage, so no usage write happens on any logon.
			return directory.GetBoolean("disable-usage-update", false);
		}

		private static bool AllowMultipleCardsPerUser(UserDirectory directory)
		{
			// Defaults to true; AddSelfRegistrationEntry checks UserHasActiveCard only when this
			// returns false.
			return directory.GetBoolean("allow-multiple-card", true); // default to allowing card sharing
		}

		/// <summary>
		/// Records a logon: sets last-seen to the directory clock, stores the queue (null becomes
		/// NULL) and increments the login count. Rows are matched by domain and encrypted card id,
		/// not by crdID.
		/// </summary>
		private static void UpdateCardUsage(UserDirectory directory, string cardId, string queue)
		{
			var now = directory.Clock.Now;
			string card_id = EncodeCardIdForDbStorage(directory, cardId.Trim());

			using (var request = directory.CreateNewRequest(false, "update_card_usage"))
			{
				var sql = GetSqlProxy(directory);

				var query = sql.CreateUpdateQuery(TABLE_ALIASES);
				query.AddWhereEQ("crdDOMAIN", directory.Id, true);
				query.AddWhereEQ("crdCARDID", card_id);
				query.AddSetValue("crdLASTSEEN", now);
				query.AddSetValueOrNULL("crdLASTQUEUE", queue, null);
				// The increment is done by the server in one statement, so concurrent logons on
				// the same card each add one instead of overwriting a value read earlier.
				query.AddSet("crdLOGINCOUNT = crdLOGINCOUNT + 1");

				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug("Update usage data for card #" + cardId + " : " + query);

				var timestamp = directory.Clock.Ticks;
				try
				{
					int rows = sql.ExecuteNonQuery(query);

					if (rows == 0)
					{
						if (Sioux.IsWarning) Sioux.Warning("UpdateCardUsage(" + directory.Id + ", " + cardId + ") did not update any rows?");
						directory.ProfilingUpdate(timestamp, "db_update", true, ProfilingCacheability.None);
						if (directory.CacheRequestEnabled)
						{
							// A missing row evicts the cached fields and records the card as
							// absent.
							AddToFieldsCache(directory, cardId, null);
							if (directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, cardId, true);
						}
					}
					else
					{
						directory.ProfilingUpdate(timestamp, "db_update", false, ProfilingCacheability.None);
						if (directory.CacheRequestEnabled)
						{
							// Instead of reloading, the cached entry (looked up with forceCache
							// true) gets the same changes as the database row, keeping counts such
							// as LoginCount in step until it is refreshed.
							var ci = GetFromFieldsCache(directory, cardId, true);
							if (ci != null)
							{ // c'est pas le top mais on patch le cache comme ça on retarde la refresh
								ci.LastSeen = now;
								ci.LastQueue = queue;
								ci.LoginCount++;
								AddToUserCardsCache(directory, ci.UserAccount, true);
							}
							if (directory.CacheNotFoundEnabled) AddToNotFoundCache(directory, cardId, false);
						}
					}
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					directory.ProfilingUpdate(timestamp, "db_update", true, ProfilingCacheability.None);
					if (IsHardError(e)) request.Failure();
					Sioux.Error("Internal error while updating usage for card '" + cardId + "': " + SqlHelper.GetErrorMessage(e, sql));
					// When cold-cache operation is allowed and the request failed, the error is
					// dropped after logging, so Logon proceeds as if the usage had been written.
					if (request.HasFailed && directory.CanUseColdCacheOnFailure)
					{ // on essaye de limiter la casse, donc on vire l'exception, mais il n'est pas certain que ca couvre vraiment tous les cas...
						return;
					}
					throw;
				}
			}
		}

		private static bool IsHardError(Exception e)
		{
			// Only failures that SqlHelper.IsSqlError recognises count as hard; null and any other
			// exception return false, so they never mark a request as failed.
			if (e == null) return false;

			// délégué au helper
			if (SqlHelper.IsSqlError(e)) return true;

			return false;
		}

		internal static long ComputeIdenticode(string id)
		{
			// 32-bit FNV-1a hash of "crd:" followed by the trimmed id, so " 42 " and "42" give the
			// same code.
			return Fnv1aHash32.FromString("crd:" + id.Trim());
		}

		/// <summary>
		/// Cached snapshot of one card row. InitializeCache receives Serialize and Deserialize
		/// below for the fields cache; the cache key is CardId and the cache date is RequestDate,
		/// when the row was read or built.
		/// </summary>
		[DebuggerDisplay("Id={Id}, CardId={Domain}/{CardId}, User={UserAccount}")]
		private sealed class SqlCardInfo : ICachedUserInfo
		{
			public long Id;
			public string Domain;
			public string CardId;
			public string UserAccount;
			public DateTime Created;
			public DateTime Updated;
			public DateTime Expiration;
			public bool IsLocked;
			public bool IsLost;
			public string Password;
			public string Code;
			public DateTime LastSeen;
			public string LastQueue;
			public long LoginCount;
			public int Retries;
			public string Request;
			public DateTime RequestDate;

			string ICachedUserInfo.CacheKey { get { return this.CardId; } }

			DateTime ICachedUserInfo.CacheDate { get { return this.RequestDate; } }

			public static JsonValue Serialize(ICachedUserInfo info, CrystalJsonSettings settings)
			{
				return JsonValue.FromValue((SqlCardInfo)info, settings);
			}

			public static ICachedUserInfo Deserialize(JsonValue value)
			{
				// A null or missing JSON value yields null, which the caller treats as a cache
				// miss.
				return !value.IsNullOrMissing() ? value.As<SqlCardInfo>() : null;
			}
		}

		#region IAuthority Members

		/// <summary>Retourne true si la carte existe, false si elle n'existe pas</summary>
		public bool UserExists(UserDirectory directory, string cardId, LoginOptions options)
		{
			bool fromCache;

			// Goes through the same caches as Logon; database errors propagate instead of
			// returning false.
			var ci = GetCardFields(directory, cardId, options, out fromCache);

			return ci != null;
		}

		/// <summary>Authentifier une carte</summary>
		/// <remarks>Ne doit retourner true QUE si la Card est trouvée et qu'elle appartient à ce domaine!</remarks>
		public bool Logon(UserDirectory directory, Token token, LoginOptions options, string cardId, string password)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(token, "token");

			UserDirectory aliasDirectory = null;
			string aliasUser = null;
			string aliasCode = null;

			bool mustCheckPassword = !options.HasFlag(LoginOptions.MustValidatePassword);

			if (Sioux.IsProfile) Sioux.Profile("Login(" + directory.Id + "," + mustCheckPassword + "," + cardId + "," + (password == null ? String.Empty : "****") + ")");

			bool found;
			SqlCardInfo ci;

			try
			{
				bool fromCache;
				ci = GetCardFields(directory, cardId, options, out fromCache);

				// Cached answers are flagged on the token so the result can be told apart from a
				// live lookup.
				if (fromCache)
				{
					token.FromCache = true;
				}

				if (ci == null)
				{
					found = false;
				}
				else if (string.IsNullOrEmpty(ci.UserAccount))
				{
					found = false;
				}
				else
				{
					// destination user
					aliasUser = ci.UserAccount;
					// target directory
					aliasDirectory = GetTargetDomain(directory, ref aliasUser);
					// card billing code
					aliasCode = String.IsNullOrEmpty(ci.Code) ? null : ci.Code;
					found = true;
				}
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				token.Failed(e);
				throw;
			}

			if (!found)
			{
				// With "bypass-notfound-alias" set, an unknown card id is passed on unchanged as a
				// user name in the aliased directory, and no card password or billing code
				// applies.
				if (!directory.GetBoolean("bypass-notfound-alias", false))
				{
					if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Failed to find user '" + directory.Id + "\\" + cardId + "' !", true);
					throw directory.FailInvalidLoginOrPassword(cardId);
				}
				// On considère que l'utilisateur reférencé tel que.
				aliasDirectory = directory.Manager.GetDirectory(GetAliasedDirectory(directory), false);
				aliasUser = cardId;
				aliasCode = null;
			}
			// On a des valeurs en retour
			if (Sioux.IsProfile) Sioux.Profile("> Card " + cardId + " is owned by '" + aliasDirectory.Id + "\\" + aliasUser + "'");

			// Attention, au loopback!
			if (aliasDirectory.Id == directory.Id && string.Equals(aliasUser, cardId, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Rejected loopback user '" + directory.Id + "\\" + cardId + "'", true);
				token.Failed(new InvalidOperationException("Loopback in proxy directory '" + directory.Id + "' detected!"));
				throw token.Error;
			}

			// Si on peut vérifier le password de cet alias
			if (password != null && ci != null && ci.Password != null)
			{
				if (!string.Equals(password, ci.Password))
				{
					//KSEC-ANSSI-CPFE-2012-MESURE10 -- bien répondre la même chose de toute manière!
					if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Failed to validate password for user " + directory.Id + "\\" + cardId, true);
					throw directory.FailInvalidLoginOrPassword(cardId);
				}
				// il faut empêcher le target d'effectuer la validation de nouveau, sinon il l'effectuera sur le password de l'alias, qui est différent!
				password = null;
			}

			// On doit maintenant authentifier le COMPTE cible dans le bon Domaine
			var a = directory.Manager.GetAuthority(aliasDirectory.AuthorityId);
			if (a == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Rejected unknown authority for '" + directory.Id + "\\" + cardId + "'", true);
				token.Failed(new ArgumentException("Invalid type '" + aliasDirectory.AuthorityId + "' for target directory '" + aliasDirectory.Id + "'", "directory"));
				throw token.Error;
			}

			try
			{
				// A false result and an exception both give false here; only the exception is also
				// recorded on the token.
				if (!a.Logon(aliasDirectory, token, options, aliasUser, password))
				{
					if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Proxied logon failed for '" + aliasDirectory.Id + "\\" + aliasUser + "' alias '" + directory.Id + "\\" + cardId + "'", true);
					return false;
				}
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;

				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Proxied logon error for '" + aliasDirectory.Id + "\\" + aliasUser + "' alias '" + directory.Id + "\\" + cardId + "' : " + e.Message, true);
				token.Failed(e);
				return false;
			}

			//HACKHACK: pour accélérer les choses, on aliase toujours le token!!! ne pas le virer!
			if (!token.IsAliased || token.AliasedDomain == aliasDirectory.Id)
			{
				token.IsAliased = true;
				token.AliasedAccount = cardId;
				token.AliasedDomain = directory.Id;
			}

			// d'éventuelles autres informations sont retournée dans le Token
			if (!String.IsNullOrEmpty(aliasCode) && String.IsNullOrEmpty(token.Code)) token.Code = aliasCode; // Billing code extracted from the card

			// flags du compte sont retournée dans le Token
			if (ci != null)
			{
				if (ci.IsLocked) token.AccountDisabled = true;
				if (GlobalTime.HasExpired(directory.Clock, ci.Expiration)) token.AccountExpired = true;
			}

			// effectuer la mise à jour des données d'usage
			if (!DoNotUpdateCardUsage(directory))
			{
				// Usage recording is best effort: any non-fatal error is logged at debug level and
				// the logon still succeeds.
				try
				{
					UpdateCardUsage(directory, cardId, token.Queue);
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					//on failure, le login quand meme (au pire, on se fera chier si on est viré pour utilisation de carte obsolète, mais on realtera)
					if (Sioux.IsDebug) Sioux.Debug("Failed to update usage data for SQL card '" + cardId + "': [" + e.GetType().Name + "] " + e.Message);
				}
			}

			if (Sioux.IsAudit && IsAuditLogonSuccess(directory)) Sioux.Audit("Login successful for '" + aliasDirectory.Id + "\\" + aliasUser + "' alias '" + directory.Id + "\\" + cardId + "'", false);
			return true;
		}

		/// <summary>
		/// Supports only the pseudo-groups All, Lost, Locked and Expired (case-insensitive), using
		/// token.Name as the card id; any other group name returns false.
		/// </summary>
		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(token, "token");
			Contract.NotNull(group, "group");

			if (String.Equals(group, "All", StringComparison.OrdinalIgnoreCase))
			{ // tous les utilisateurs appartiennent à ce groupe par définition, si le login réussi
				// "All" holds for any card that exists, whatever its flags.
				return UserExists(directory, token.Name, options);
			}

			bool fromCache;

			if (String.Equals(group, "Lost", StringComparison.OrdinalIgnoreCase))
			{ // check le flag "Lost"
				var ci = GetCardFields(directory, token.Name, options, out fromCache);
				return ci != null && ci.IsLost;
			}

			if (String.Equals(group, "Locked", StringComparison.OrdinalIgnoreCase))
			{ // check le flag "Locked"
				var ci = GetCardFields(directory, token.Name, options, out fromCache);
				return ci != null && ci.IsLocked;
			}

			if (String.Equals(group, "Expired", StringComparison.OrdinalIgnoreCase))
			{ // check le flag "Expired"
				var ci = GetCardFields(directory, token.Name, options, out fromCache);
				// Expiration is checked against the directory clock; a NULL expiration was read as
				// DateTime.MaxValue and never expires.
				return ci != null && GlobalTime.HasExpired(directory.Clock, ci.Expiration);
			}

			// unsupported group requested
			return false;
		}

		#endregion

		#region IAliasAuthority Members

		/// <summary>Retourne le domaine défini pour le Alias</summary>
		public string GetAliasedDirectory(UserDirectory directory)
		{
			// A configured name is upper-cased; the manager's default directory is used as is when
			// the setting is empty.
			string domain = directory.GetString("aliased-directory");
			return String.IsNullOrEmpty(domain) ? (directory.Manager.DefaultDirectory) : domain.ToUpperInvariant();
		}

		/// <summary>
		/// Unknown cards throw the invalid-login error. A card with no account returns false and
		/// leaves the outputs as the card itself; otherwise the outputs hold the resolved
		/// directory, account and billing code.
		/// </summary>
		public bool IsUserAlias(UserDirectory directory, string cardId, string password, LoginOptions options, out UserDirectory aliasDirectory, out string aliasUser, out string aliasCode)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(cardId, "cardId");

			// par défaut, c'est l'utilisateur lui-même
			aliasDirectory = directory;
			aliasUser = cardId;
			aliasCode = null;

			bool fromCache;
			var ci = GetCardFields(directory, cardId, options, out fromCache);
			if (ci == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures(directory)) Sioux.Audit("Unable to find user '" + directory.Id + "\\" + cardId + "'", true);
				throw directory.FailInvalidLoginOrPassword(cardId);
			}

			string account = ci.UserAccount;
			if (String.IsNullOrEmpty(account)) return false;

			// calculer le domaine cible
			aliasDirectory = GetTargetDomain(directory, ref account);
			aliasUser = account;
			aliasCode = String.IsNullOrEmpty(ci.Code) ? null : ci.Code;
			return true;
		}

		private UserDirectory GetTargetDomain(UserDirectory directory, ref string account)
		{
			// Lire le userDomain
			string domainName;

			int p = account.IndexOf(@"\", StringComparison.Ordinal);
			if (p < 0)
			{	// on prend le domaine de référence par défaut
				domainName = GetAliasedDirectory(directory);
			}
			else
			{	// Récupérer le domaine spécifié
				domainName = account.Substring(0, p).ToUpperInvariant();
				account = account.Substring(p + 1);
			}

			if (string.IsNullOrEmpty(domainName))
			{	// on prend le domaine par défaut de la Gateway
				domainName = directory.Manager.DefaultDirectory;
			}
			var aliasDirectory = directory.Manager.GetDirectory(domainName, false);
			if (aliasDirectory == null)
			{
				// An unknown domain throws instead of returning null, so callers always get a
				// usable directory.
				throw new InvalidOperationException("The domain '" + domainName + "' linked to this card was not found in the local configuration.");
			}
			return aliasDirectory;
		}

		#endregion

		#region ISelfRegistrableAuthority Members

		//note: tout les appels avec le même cardId doivent être sérializés!

		IList<string> IAuthority.ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			// Note: pas possible, c'est un alias de card authority

			throw new NotSupportedException("Alias directories don't support listing users!");
		}

		/// <summary>
		/// -1 reports that counting is not supported, since the target directory may not be backed
		/// by SQL.
		/// </summary>
		int IAuthority.GetUsersCount(UserDirectory directory, string filterName)
		{
			//note: on peut pas faire du comptage de users sur une card-aliased directory, la cible peut ne pas être un SQL table, via un LDAP ???

			return -1;
		}

		public IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException("Alias directories don't support user groups!");
		}

		public int GetGroupsCount(UserDirectory directory)
		{
			// -1 reports that groups cannot be counted here.
			return -1;
		}

		/// <summary>
		/// Récupère les informations de l'utilisateur
		/// </summary>
		/// <param name="directory">Directory</param>
		/// <param name="name">Nom de l'utilisateur</param>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(name, "name");

			string userDomain;
			string userAccount;
			name = FormatUserAccount(directory, name, out userDomain, out userAccount);

			return new UserInfo
			{
				InternalUserId = name,
				IsGroup = false,
				Domain = userDomain.ToUpperInvariant(),
				User = userAccount.ToLowerInvariant(),
				Account = userDomain.ToUpperInvariant() + "\\" + userAccount.ToLowerInvariant(),
				FullName = userAccount,
				Email = null,
				IsAdmin = false
			};
		}

		/// <summary>Test et initialise le Proxy SQL</summary>
		public void Test(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			var timestamp = directory.Clock.Ticks;

			try
			{
				var config = directory.ConfigNode;
				// A separate throwaway proxy is used, so testing does not change the one stored in
				// the directory; as in InitDirectory, an untouched 60-second timeout is lowered,
				// here to 10 seconds.
				var sql = new SqlProxy(config.GetConfigNode("sqlgen/sql"), directory.Manager.SecureConfig);
				sql.ApplicationName = GetApplicationName();
				if (sql.CommandTimeout == 60) sql.CommandTimeout = 10; // on évite de se tirer une balle dans le pied, on assume un max de 10 secondes...

				// check la connexion
				sql.CheckConnection();

				// Naming the v1 columns explicitly makes the query fail when any of them is
				// missing; Count = 1 with count(*) over the subquery yields 0 or 1, telling an
				// empty table from a populated one.
				var query = sql.CreateSelectQuery("crdID, crdDOMAIN, crdCARDID, crdUSER, crdCREATED, crdUPDATED, crdEXPIRATION, crdLOCKED, crdLOST, crdPASSWORD, crdBILLINGCODE, crdLASTSEEN, crdLOGINCOUNT, crdRETRIES", TABLE_ALIASES);
				query.Count = 1;

				var subQuery = sql.CreateSelectQuery("count(*)", query.ToSubQuery("T"));

				var rows = SqlHelper.ObjectToInt(sql.ExecuteScalar(subQuery), 0);
				if (rows == 0)
				{
					if (Sioux.IsDebug) Sioux.Debug("SQL Card data source " + sql + " exists but seems to be empty");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("SQL Card data source " + sql + " exists, and contains at least one row");
				}
				directory.ProfilingUpdate(timestamp, "test", false);

				// A successful test reconnects a failed circuit breaker, except one opened by an
				// administrator, which stays open.
				if (directory.HasBreaker && directory.Breaker.IsFailed && directory.Breaker.Status != CircuitBreakerStatus.OpenedByAdmin)
				{
					directory.Breaker.Reconnect("directory_test");
				}
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;

				directory.ProfilingUpdate(timestamp, "test", true);
				// Non-fatal errors are wrapped with the directory id, and the original is kept as
				// the inner exception.
				throw new InvalidOperationException("SqlCardAuthority test failed on " + directory.Id + " : " + SqlHelper.GetErrorMessage(e), e);
			}
		}

		/// <summary>Reset the Proxy SQL</summary>
		public void Reset(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			// reset la connexion, en assumant que ca va foirer!
			lock (directory)
			{
				ShutdownDirectory(directory);
				InitDirectory(directory);
			}
		}

		public void ResetUserCache(UserDirectory directory, string cardId)
		{
			// The fields entry is read with forceCache true before it is evicted, so the owner's
			// "has cards" entry can be dropped too.
			var fields = GetFromFieldsCache(directory, cardId, true);
			if (fields != null)
			{
				directory.RemoveFromCache(USERCARDS_CACHE, fields.UserAccount);
			}
			AddToFieldsCache(directory, cardId, null);
			AddToNotFoundCache(directory, cardId, null);
		}

		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			// Only a recovery (failed = false) starts a new session number and renames the stored
			// proxy; a transition to failed changes nothing.
			if (!failed)
			{
				// on profite d'une reconnexion pour redémarrer un nouveau "session"
				m_applicationSessionId++;

				// mettre à jour le nom du proxy (notamment si l'IP a changée)
				var sql = GetSqlProxy(directory);
				if (sql != null)
				{ // mettre à jour le session ID avec le nouveau n° de session ...
					sql.ApplicationName = GetApplicationName();
				}
			}
		}

		/// <summary>Add an entry for the given card</summary>
		public void AddSelfRegistrationEntry(UserDirectory directory, string cardId, string aliasUser, string aliasPassword, string aliasCode, string registeringQueue, DateTime expiration, bool locked, bool lost)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(cardId, "cardId");
			Contract.NotNull(aliasUser, "aliasUser");

			string targetDomain;
			string targetUser;
			SqlCardInfo cardFields;
			string cardUser;

			// targetUser is the normalized form from FormatUserAccount, keeping a "DOMAIN\" prefix
			// only when the domain differs from the aliased directory; that is what gets stored
			// and compared.
			targetUser = FormatUserAccount(directory, aliasUser, out targetDomain, out cardUser);
			UserDirectory targetDirectory;
			if (targetDomain != null)
			{
				targetDirectory = directory.Manager.GetDirectory(targetDomain, false);
				if (targetDirectory == null)
				{
					throw new InvalidOperationException("Cannot register card for user in domain '" + targetDomain + "' because it does not exist in the local configuration.");
				}
			}

			if (cardId.Length > MAX_SIZE_CARDID) throw new ArgumentException("The specified card ID cannot exceed " + MAX_SIZE_CARDID + " characters", "cardId");
			// The user limit applies to the normalized name, prefix included; the card limit
			// applies to the raw id as given.
			if (targetUser.Length > MAX_SIZE_USER) throw new ArgumentException("The specified user name cannot exceed " + MAX_SIZE_USER + " characters", "aliasUser");

			bool fromCache;
			// Goes through the caches, so a card that is cached as present counts as already
			// registered.
			cardFields = GetCardFields(directory, cardId, LoginOptions.Default, out fromCache);
			// There is a record associated with this alias
			if (cardFields != null)
			{
				if (!String.Equals(cardFields.UserAccount, targetUser, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("There is already an existing registration for Card ID '" + cardFields.CardId + "' pointing to user '" + cardFields.UserAccount + "' ! You need to either delete or update the previous registration.");
				}

				if (Sioux.IsWarning) Sioux.Warning("There was already a registration for Card ID '" + cardFields.CardId + "' pointing to user '" + cardFields.UserAccount + "', so we did nothing. Still, this should not happen...");
				return;
			}

			// Only active cards (not locked, not expired) block a second registration; a user
			// whose only card is locked can register another.
			if (!AllowMultipleCardsPerUser(directory) && UserHasActiveCard(directory, targetUser))
			{ // Le réglage du domaine interdit le partage des cartes
				// Cette exception est là pour empêcher sans ambiguité l'insertion d'une nouvelle entrée dans les tables
				// Si cela n'est pas effectué ici, on sera considéré comme l'utilisateur propriétaire de la nouvelle carte!
				throw new ArgumentException("There is already a registered card for user '" + targetUser + "' in directory '" + directory.Id + "'.", "aliasUser");
			}

			cardFields = new SqlCardInfo
			{
				RequestDate = directory.Clock.Now,
				Domain = directory.Id,
				CardId = cardId,
				UserAccount = targetUser,
				Created = directory.Clock.Now,
				Updated = DateTime.MinValue,
				Expiration = expiration == DateTime.MinValue ? DateTime.MaxValue : expiration,
				LastQueue = registeringQueue,
				Password = aliasPassword,
				Code = aliasCode,
				LoginCount = 0,
				IsLocked = locked,
				IsLost = lost
			};

			// Last-seen is set to the creation time only when a registering queue is given;
			// otherwise it stays MinValue and is written as NULL.
			if (!string.IsNullOrEmpty(registeringQueue)) cardFields.LastSeen = cardFields.Created;

			// execute the actual insert
			CreateCardFields(directory, cardFields);
		}

		/// <summary>Remove the self-registered entry for the specified card</summary>
		public bool RemoveSelfRegistrationEntry(UserDirectory directory, string card_id)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(card_id, "card_id");

			bool fromCache;
			// The lookup can be served from cache, so the row id used for the delete may come from
			// a cached entry.
			var ci = GetCardFields(directory, card_id, LoginOptions.Default, out fromCache);
			if (ci == null)
			{ // n'existe pas? "succès"?
				// An absent card returns false instead of throwing, the same result as a delete
				// that matches no row.
				return false;
			}

			return DeleteCardFields(directory, ci);
		}

		/// <summary>Update the registered card</summary>
		public void UpdateSelfRegistrationEntry(UserDirectory directory, string aliasUser, string aliasPassword, string aliasCode, DateTime? expiration, bool? locked, bool? lost, bool clearUsage)
		{
			throw new NotSupportedException("Card directories don't support updating registrations by user!");
		}

		public void UpdateSelfRegistrationEntryLostFlag(UserDirectory directory, string card_id, bool lost)
		{
			bool fromCache;
			// An absent card is ignored silently; otherwise the whole row is rewritten with only
			// the lost flag changed.
			var ci = GetCardFields(directory, card_id, LoginOptions.Default, out fromCache);
			if (ci == null)
			{ // n'existe pas
				return;
			}

			ci.IsLost = lost;

			UpdateCardFields(directory, ci);
		}

		public void UpdateSelfRegistrationEntryLockedFlag(UserDirectory directory, string card_id, bool locked)
		{
			bool fromCache;
			// Same pattern as the lost flag: no-op when absent, full-row rewrite otherwise.
			var ci = GetCardFields(directory, card_id, LoginOptions.Default, out fromCache);
			if (ci == null)
			{ // n'existe pas
				return;
			}

			ci.IsLocked = locked;

			UpdateCardFields(directory, ci);
		}

		/// <summary>Liste les alias appartenant à un utilisateur</summary>
		public List<JsonObject> ListSelfRegistrationEntries(UserDirectory directory, string user, string domain)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(user, "user");

			bool useCache = directory.CacheRequestEnabled;
			bool checkNotFound = directory.CacheNotFoundEnabled;

			if (!string.IsNullOrEmpty(domain))
			{
				user = domain.ToUpperInvariant() + @"\" + user.ToLowerInvariant();
			}

			string userAccount;
			string userDomain;

			user = FormatUserAccount(directory, user, out userDomain, out userAccount);

			var results = new List<JsonObject>();

			using (var reader = GetUserCards(directory, user))
			{
				while (reader.Read())
				{
					var ci = ReadCardInfo(directory, reader);
					if (useCache)
					{
						AddToFieldsCache(directory, ci.CardId, ci);
					}
					if (checkNotFound)
					{
						AddToNotFoundCache(directory, ci.CardId, false);
					}

					var count = reader.FieldCount;
					var rs = new JsonObject();
					for (int i = 0; i < count; i++)
					{
						// Values are copied as stored, so with encryption on crdCARDID holds the
						// stored form until it is replaced just below.
						rs[reader.GetName(i)] = JsonValue.FromValue(reader.GetValue(i), reader.GetFieldType(i));
					}
					if (IsCardIdEncypted(directory))
					{
						// Swaps the stored card id for the clear-text value decrypted by
						// ReadCardInfo.
						rs["crdCARDID"] = JsonValue.FromValue(ci.CardId, typeof(string));
					}

					var cardId = rs.Get<string>("crdID");
					if (!string.IsNullOrEmpty(cardId))
					{
						// The identicode is computed from the row's crdID value read as a string,
						// not from the card id.
						rs["crdIDENTICODE"] = ComputeIdenticode(cardId);
					}

					results.Add(rs);
				}
			}

			if (useCache)
				AddToUserCardsCache(directory, user, results.Count > 0);

			return results;
		}

		/// <summary>Check qu'un utilisateur a des entrées dans la table d'alias</summary>
		public bool HasSelfRegistrationEntry(UserDirectory directory, string user, string domain)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(user, "user");

			string searchUser = !string.IsNullOrEmpty(domain) ? (domain.ToUpperInvariant() + @"\" + user.ToLowerInvariant()) : user;

			string userAccount;
			string userDomain;
			searchUser = FormatUserAccount(directory, searchUser, out userDomain, out userAccount);

			bool useCache = directory.CacheRequestEnabled;
			bool hasCards = false;
			if (useCache)
			{
				if (directory.TryGetFromCache<bool>(USERCARDS_CACHE, searchUser, false, out hasCards))
				{
					return hasCards;
				}
			}

			using (var reader = GetUserCards(directory, searchUser))
			{
				// Reading stops at the first row, since only existence matters.
				while (reader.Read())
				{
					hasCards = true;
					break;
				}
			}

			if (useCache)
			{
				AddToUserCardsCache(directory, searchUser, hasCards);
			}

			return hasCards;
		}

		private string FormatUserAccount(UserDirectory directory, string name, out string userDomain, out string userAccount)
		{
			var aliasDomain = GetAliasedDirectory(directory);
			userAccount = name.ToLowerInvariant();
			userDomain = null;
			var i = name.IndexOf('\\');
			if (i >= 0)
			{
				if (i > 0) userDomain = name.Substring(0, i).ToUpperInvariant();
				userAccount = name.Substring(i + 1).ToLowerInvariant();
			}
			if (string.IsNullOrEmpty(userDomain))
			{
				userDomain = aliasDomain;
			}
			if (!string.Equals(userDomain, aliasDomain))
			{
				return userDomain + @"\" + userAccount;
			}
			return userAccount;
		}

		/// <summary>
		/// Check that a user is associated with an Active Account
		/// </summary>
		/// <param name="directory">Directory</param>
		/// <param name="user">Account name that the card is registered onto</param>
		/// <returns>True if there is an active account, false otherwise.</returns>
		public bool UserHasActiveCard(UserDirectory directory, string user)
		{
			string userAccount;
			string userDomain;
			user = FormatUserAccount(directory, user, out userDomain, out userAccount);

			var sql = GetSqlProxy(directory);

			using (var request = directory.CreateNewRequest(false, "get_card_fields"))
			{
				// The comparison time is taken from the directory clock when the query is built,
				// so expirations are checked against the current time.
				var timestamp = directory.Clock.Now; // we use our own timestamp there because the req.RequestDate will not be close enough to 'now'
				var query = sql.CreateSelectQuery("*", TABLE_ALIASES);
				query.AddWhereEQ("crdDOMAIN", directory.Id, true);
				query.AddWhereEQ("crdUSER", user.Trim());
				query.AddWhereNE("crdLOCKED", true);
				query.AddWhereOR(
					query.GetWhereGT("crdEXPIRATION", timestamp),
					query.GetWhereNULL("crdEXPIRATION")
				);

				if (Sioux.IsDebug && IsDebugSQL(directory)) Sioux.Debug(string.Format("UserHasActiveCard({0}, {1}) request: {2}", directory.Id, user, query));

				var startTicks = directory.Clock.Ticks;
				try
				{
					bool hasData;
					using (var reader = sql.ExecuteReader(query, CommandBehavior.CloseConnection))
					{
						// cardId not found?
						hasData = reader.HasRows;
						reader.Close();
						directory.ProfilingUpdate(startTicks, "db_read", false, ProfilingCacheability.Cacheable);
					}
					return hasData;
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;

					directory.ProfilingUpdate(startTicks, "db_read", true, ProfilingCacheability.Cacheable);
					if (IsHardError(e)) request.Failure();
					Sioux.Error("Internal error while fetching infos for card '" + user + "': " + SqlHelper.GetErrorMessage(e, sql));
					throw;
				}
			}
		}

		#endregion

		private static bool IsDebugSQL(UserDirectory dir)
		{
			// SQL text is logged when either the directory setting or the global card-auth debug
			// switch is on, and only at debug level.
			return dir.GetBoolean("sqlgen/log-requests", false) || dir.Manager.ConfigAuthentication.GetBoolean("cardauth-config/cardauth-debug-sql", false);
		}

		private static bool IsAuditLogonFailures(UserDirectory dir)
		{
			// Logon failures are audited by default; successes are audited only when enabled.
			return dir.Manager.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-failures", true);
		}

		private static bool IsAuditLogonSuccess(UserDirectory dir)
		{
			return dir.Manager.ConfigAuthentication.GetBoolean("alias-config/alias-audit-logon-success", false);
		}

		/// <summary>
		/// Sets SchemaVersion from the table layout: all 20 columns gives Version2; a partial match
		/// whose first missing column is crdFULLNAME gives Version1, since v1 lacks the five
		/// columns from crdFULLNAME on; any other result gives Unknown.
		/// </summary>
		private void CheckCardsTableVersion(DbConnection cnx, SqlProxy proxy, Version version)
		{
			Contract.NotNull(cnx, "cnx");
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(version, "version");

			var columns = new[] { "crdID", "crdDOMAIN", "crdCARDID", "crdUSER", "crdCREATED", "crdUPDATED", "crdEXPIRATION", "crdLOCKED", "crdLOST", "crdPASSWORD", "crdBILLINGCODE", "crdLASTSEEN", "crdLASTQUEUE", "crdLOGINCOUNT", "crdRETRIES", "crdFULLNAME", "crdLABEL", "crdSELFREG", "crdEXTRA1", "crdEXTRA2" };

			List<string> missingColumns;
			List<string> extraColumns;
			List<string> invalidColumns;
			var result = proxy.CheckTable(cnx, TABLE_ALIASES, columns, false, out missingColumns, out extraColumns, out invalidColumns, version);
			// Only the first missing column is checked, so the Version1 result depends on
			// CheckTable listing missing columns in the order given in the columns array.
			string firstMissing = missingColumns != null ? missingColumns.FirstOrDefault() : null;

			if (result == SqlProxy.CheckTableResult.Success)
			{
				SchemaVersion = CardsSchemaVersion.Version2;
			}
			else if (result == SqlProxy.CheckTableResult.PartialMissingFields && firstMissing != null && firstMissing == "crdFULLNAME")
			{ // the v1 schema lacks all the columns starting from crdFULLNAME
				SchemaVersion = CardsSchemaVersion.Version1;
			}
			else
			{
				SchemaVersion = CardsSchemaVersion.Unknown;
			}

			if (Sioux.IsInfo) Sioux.Info(string.Format("The Cards table version has been found to be '{0}'", SchemaVersion));
		}

		/// <summary>
		/// Starts at 0 so application names carry no session suffix until the first breaker
		/// recovery; it is per instance and shared by all directories this instance serves.
		/// </summary>
		private int m_applicationSessionId = 0;

		/// <summary>
		/// Values are ordered so CreateCardFields can test "&gt;= Version2"; Unknown is 0, the
		/// enum's default.
		/// </summary>
		public enum CardsSchemaVersion
		{
			Unknown = 0,
			Version1 = 1,
			Version2 = 2,
		}
	}
}
