/*
 * Stores and reads per-user JSON documents in a JsonDatabase, one document per user and section,
 * keyed as domain, first letter of the user name, user and section joined by colons. Thin getters,
 * setters and deleters wrap the database for any section, and each overload taking a Token just
 * forwards its Domain and Name. Read-modify-write work goes through the Mutate methods, whose
 * handler receives the loaded or newly created object. Favorite queues, per-origin queue usage
 * counters, authentication tokens, security settings, scan profiles and scan settings are built on
 * top of these primitives. All time checks read one injected clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Collections;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Data.JsonDb;
using Renvolia.WES.Scan;
using Renvolia.Web.Hosting.Authentication;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>
	/// Keeps no per-user state in memory: every call reads or writes the database through the keys
	/// built by GetUserSettingsKey, so two instances over the same database see the same data.
	/// </summary>
	public class UserSettingsManager
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", nameof(UserSettingsManager));

		public const int MAX_QUEUE_COUNT = 20;
		public const int MAX_QUEUE_RETENTION_DAYS = 60;

		/// <summary>
		/// Section that holds both the Favorites array and the queue usage data, so one document
		/// read serves GetQueueUsagesAndFavorite.
		/// </summary>
		private const string FAVORITE_QUEUES = "FavoriteQueues";

		/// <summary>
		/// An access token is dropped once more than this many hours have passed since its Issued
		/// time.
		/// </summary>
		public const int ACCESS_TOKENS_EXPIRATION_HOURS = 1;
		/// <summary>
		/// A refresh token is dropped once more than this many days have passed since its Issued
		/// time.
		/// </summary>
		public const int REFRESH_TOKENS_EXPIRATION_DAYS = 365;
		private static readonly Duration AccessTokenDuration = Duration.FromHours(ACCESS_TOKENS_EXPIRATION_HOURS);
		private static readonly Duration RefreshTokenDuration = Duration.FromDays(REFRESH_TOKENS_EXPIRATION_DAYS);

		/// <summary>
		/// Section holding both token arrays; the two names below are the array properties inside
		/// that one document, and GetTokens accepts only these two values.
		/// </summary>
		private const string TOKENS = "Tokens";
		private const string REFRESH_TOKENS = "RefreshTokens";
		private const string ACCESS_TOKENS = "AccessTokens";

		/// <summary>
		/// Format strings for section names; the placeholder receives a scan instance id or a
		/// setting name, for example "ScanSettings:SortOrder".
		/// </summary>
		private const string SCAN_PROFILES = "ScanProfiles:{0}";
		private const string SINGLE_SCAN_SETTINGS = "ScanSettings:{0}";
		private const string SCAN_PROFILE_USAGES = "ScanSettings:ProfilesLastUse:{0}";
		private const string SCAN_DESTINATION_SETTINGS = "ScanSettings:DestinationSettings";

		/// <summary>
		/// The clock defaults to the system clock; usage slots, token expiry and security
		/// timestamps all read it, so passing a fixed clock makes those results repeatable.
		/// </summary>
		public UserSettingsManager(JsonDatabase db, IClock clock = null)
		{
			Contract.NotNull(db, nameof(db));
			this.JsonDb = db;
			this.Clock = clock ?? SystemClock.Instance;
		}

		public JsonDatabase JsonDb { get; }

		private IClock Clock { get; }

		private static Exception ErrorJsonDbNotEnabled()
		{
			throw new InvalidOperationException("User settings database is not enabled!");
		}

		/// <summary>
		/// Builds the storage key for one user section. Domain and user must be non-blank, and a
		/// null or empty section maps to "global". The first character of the user name is placed
		/// between domain and user, so keys of users sharing an initial sit next to each other.
		/// </summary>
		internal string GetUserSettingsKey(string domain, string user, string section)
		{
			Contract.NotNullOrWhiteSpace(domain, nameof(domain));
			Contract.NotNullOrWhiteSpace(user, nameof(user));
			if (string.IsNullOrEmpty(section)) section = "global";

			// Colons separate the key parts, so a colon inside domain or user would make two
			// different accounts produce overlapping keys; the section is not checked and may
			// itself contain colons, as the scan section names do.
			if (domain.IndexOf(':') >= 0 || user.IndexOf(':') >= 0) throw new ArgumentException("User account or domain name contains an invalid character");

			// Example: domain "DOM", user "user1", section null gives "DOM:u:user1:global"; with
			// section "*" it gives "DOM:u:user1:*", the pattern handed to EnumKeys.
			return string.Concat(domain, ":", user[0].ToString(), ":", user, ":", section);
		}

		public Task<JsonObject> GetUserSettingsAsync(Token token, string section, UserSettingOptions options, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return GetUserSettingsAsync(token.Domain, token.Name, section, options, ct);
		}

		public JsonObject GetUserSettings(Token token, string section, UserSettingOptions options, CancellationToken ct = default)
		{
			Contract.NotNull(token, nameof(token));
			return GetUserSettings(token.Domain, token.Name, section, options, ct);
		}

		public Task<TSettings> GetUserSettingsAsync<TSettings>(Token token, string section, UserSettingOptions options, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));

			return GetUserSettingsAsync<TSettings>(token.Domain, token.Name, section, options, ct);
		}

		public TSettings GetUserSettings<TSettings>(Token token, string section, UserSettingOptions options, CancellationToken ct = default)
		{
			Contract.NotNull(token, nameof(token));
			return GetUserSettings<TSettings>(token.Domain, token.Name, section, options, ct);
		}

		/// <summary>
		/// Returns the raw JSON document of one section, or whatever the database returns for a
		/// missing key; the synchronous overload below does the same through GetDocument.
		/// </summary>
		public Task<JsonObject> GetUserSettingsAsync(string domain, string user, string section, UserSettingOptions options, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsDebug) Sioux.Debug($"Reading '{section}' settings for user {domain}\\{user}...");

			return db.GetDocumentAsync(GetUserSettingsKey(domain, user, section), ct);
		}

		public JsonObject GetUserSettings(string domain, string user, string section, UserSettingOptions options, CancellationToken ct = default)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsDebug) Sioux.Debug($"Reading '{section}' settings for user {domain}\\{user}...");

			return db.GetDocument(GetUserSettingsKey(domain, user, section), ct);
		}

		public Task<TSettings> GetUserSettingsAsync<TSettings>(string domain, string user, string section, UserSettingOptions options, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsDebug) Sioux.Debug($"Reading '{section}' settings for user {domain}\\{user}...");

			// default(TSettings) is handed to the database as the value to fall back on when the
			// key holds nothing, so a missing section yields null for reference types and zero
			// values for structs.
			return db.GetAsync<TSettings>(GetUserSettingsKey(domain, user, section), default(TSettings), ct);
		}

		public TSettings GetUserSettings<TSettings>(string domain, string user, string section, UserSettingOptions options, CancellationToken ct = default)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsDebug) Sioux.Debug($"Reading '{section}' settings for user {domain}\\{user}...");

			return db.Get<TSettings>(GetUserSettingsKey(domain, user, section), default(TSettings), ct);
		}

		public Task<JsonObject> GetAllUserSettingsAsync(Token token, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return GetAllUserSettingsAsync(token.Domain, token.Name, ct);
		}

		public JsonObject GetAllUserSettings(Token token)
		{
			Contract.NotNull(token, nameof(token));
			return GetAllUserSettings(token.Domain, token.Name);
		}

		/// <summary>
		/// Collects every section of one user into a single object whose property names are the
		/// enumerated keys and whose values are the stored documents; returns null when nothing is
		/// found.
		/// </summary>
		public async Task<JsonObject> GetAllUserSettingsAsync(string domain, string user, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsDebug) Sioux.Debug($"Reading all settings for user {domain}\\{user}...");

			// The "*" section turns the key into a pattern covering all sections of this user; the
			// returned keys are then passed back through GetUserSettingsKey one by one.
			var keys = await db.EnumKeysAsync(GetUserSettingsKey(domain, user, "*"), ct);
			if (keys.Count == 0)
			{
				if (Sioux.IsVerbose) Sioux.Debug($"Found no settings for user {domain}\\{user}.");
				return null;
			}

			var results = new JsonObject();
			foreach (var key in keys)
			{
				// Documents are read sequentially, one await per key; a key whose document comes
				// back null is left out, so the result count can be lower than the key count.
				var obj = await db.GetDocumentAsync(GetUserSettingsKey(domain, user, key), ct);
				if (obj != null) results[key] = obj;
			}

			if (Sioux.IsVerbose) Sioux.Debug($"Found {results.Count} settings for user {domain}\\{user}.");

			// An empty result is reported as null, the same as when no keys exist, so callers need
			// only one check.
			return results.Count > 0 ? results : null;
		}

		public JsonObject GetAllUserSettings(string domain, string user, CancellationToken ct = default)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsDebug) Sioux.Debug($"Reading all settings for user {domain}\\{user}...");

			var keys = db.EnumKeys(GetUserSettingsKey(domain, user, "*"), ct);
			if (keys.Count == 0)
			{
				if (Sioux.IsVerbose) Sioux.Debug($"Found no settings for user {domain}\\{user}.");
				return null;
			}

			var results = new JsonObject();
			foreach (var key in keys)
			{
				var obj = db.GetDocument(GetUserSettingsKey(domain, user, key), ct);
				if (obj != null) results[key] = obj;
			}

			if (Sioux.IsVerbose) Sioux.Debug($"Found {results.Count} settings for user {domain}\\{user}.");

			return results.Count > 0 ? results : null;
		}

		public Task<bool> DeleteUserSettingsAsync(Token token, string section, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return DeleteUserSettingsAsync(token.Domain, token.Name, section, ct);
		}

		/// <summary>
		/// Removes one section document and returns the database's boolean result for the delete.
		/// </summary>
		public Task<bool> DeleteUserSettingsAsync(string domain, string user, string section, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsInfo) Sioux.Debug($"Removing '{section}' settings for user {domain}\\{user}...");

			return db.DeleteAsync(GetUserSettingsKey(domain, user, section), ct);
		}

		public Task DeleteAllUserSettingsAsync(Token token, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return DeleteAllUserSettingsAsync(token.Domain, token.Name, ct);
		}

		/// <summary>
		/// Enumerates the user's keys with the same "*" pattern and deletes them one after another;
		/// a failure on one delete stops the loop and leaves the remaining sections in place.
		/// </summary>
		public async Task DeleteAllUserSettingsAsync(string domain, string user, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (Sioux.IsDebug) Sioux.Debug($"Deleting all settings for user {domain}\\{user}...");

			var keys = await db.EnumKeysAsync(GetUserSettingsKey(domain, user, "*"), ct);
			if (keys.Count > 0)
			{
				foreach (var key in keys)
				{
					await db.DeleteAsync(GetUserSettingsKey(domain, user, key), ct);
				}

				if (Sioux.IsInfo) Sioux.Debug($"Deleted all settings for user {domain}\\{user}.");
			}
			else
			{
				if (Sioux.IsVerbose) Sioux.Debug($"Found no settings to delete for user {domain}\\{user}.");
			}
		}

		public Task UpdateUserSettingsAsync(Token token, string section, JsonObject settings, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return UpdateUserSettingsAsync(token.Domain, token.Name, section, settings, ct);
		}

		public void UpdateUserSettings(Token token, string section, JsonObject settings, CancellationToken ct = default)
		{
			Contract.NotNull(token, nameof(token));
			UpdateUserSettings(token.Domain, token.Name, section, settings, ct);
		}

		public Task UpdateUserSettingsAsync<TSettings>(Token token, string section, TSettings settings, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return UpdateUserSettingsAsync<TSettings>(token.Domain, token.Name, section, settings, ct);
		}

		public void UpdateUserSettings<TSettings>(Token token, string section, TSettings settings, CancellationToken ct = default)
		{
			Contract.NotNull(token, nameof(token));
			UpdateUserSettings<TSettings>(token.Domain, token.Name, section, settings, ct);
		}

		/// <summary>
		/// A null settings object deletes the section instead of writing it, so passing null is the
		/// way to clear a section through this method; the other Update overloads follow the same
		/// rule.
		/// </summary>
		public Task UpdateUserSettingsAsync(string domain, string user, string section, JsonObject settings, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (settings == null)
			{
				if (Sioux.IsInfo) Sioux.Debug($"Removing '{section}' settings for user {domain}\\{user}...");

				return db.DeleteAsync(GetUserSettingsKey(domain, user, section), ct);
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Debug($"Updating '{section}' settings for user {domain}\\{user}...");

				return db.SetDocumentAsync(GetUserSettingsKey(domain, user, section), settings, ct);
			}
		}

		public void UpdateUserSettings(string domain, string user, string section, JsonObject settings, CancellationToken ct = default)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (settings == null)
			{
				if (Sioux.IsInfo) Sioux.Debug($"Removing '{section}' settings for user {domain}\\{user}...");

				db.Delete(GetUserSettingsKey(domain, user, section), ct);
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Debug($"Updating '{section}' settings for user {domain}\\{user}...");

				db.SetDocument(GetUserSettingsKey(domain, user, section), settings, ct);
			}
		}

		public Task UpdateUserSettingsAsync<TSettings>(string domain, string user, string section, TSettings settings, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (settings == null)
			{
				if (Sioux.IsInfo) Sioux.Info($"Removing '{section}' settings for user {domain}\\{user}...");

				return db.DeleteAsync(GetUserSettingsKey(domain, user, section), ct);
			}
			else
			{
				if (Sioux.IsDebug) Sioux.Debug($"Updating '{section}' settings for user {domain}\\{user}...");

				return db.SetAsync(GetUserSettingsKey(domain, user, section), settings, ct);
			}
		}

		public void UpdateUserSettings<TSettings>(string domain, string user, string section, TSettings settings, CancellationToken ct = default)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			if (settings == null)
			{
				if (Sioux.IsInfo) Sioux.Info($"Removing '{section}' settings for user {domain}\\{user}...");

				db.Delete(GetUserSettingsKey(domain, user, section), ct);
			}
			else
			{
				if (Sioux.IsDebug) Sioux.Debug($"Updating '{section}' settings for user {domain}\\{user}...");

				db.Set(GetUserSettingsKey(domain, user, section), settings, ct);
			}
		}

		/// <summary>
		/// Read-modify-write helper: the database's AddOrUpdate either loads the existing document
		/// or creates an empty JsonObject from the factory, then calls the handler with that object
		/// and a flag the callers here treat as "just created". Every feature below that changes
		/// part of a document goes through these four overloads rather than a separate get and set.
		/// </summary>
		public Task MutateUserSettingsAsync(string domain, string user, string section, Action<JsonObject, bool> handler, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			return db.AddOrUpdateAsync(
				GetUserSettingsKey(domain, user, section),
				() => new JsonObject(),
				handler,
				ct
			);
		}

		public void MutateUserSettings(string domain, string user, string section, Action<JsonObject, bool> handler, CancellationToken ct = default)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			db.AddOrUpdate(
				GetUserSettingsKey(domain, user, section),
				() => new JsonObject(),
				handler,
				ct
			);
		}

		/// <summary>
		/// Same as above, but the handler's return value is passed back to the caller, which the
		/// favorite and token methods use to report whether anything changed.
		/// </summary>
		public Task<TResult> MutateUserSettingsAsync<TResult>(string domain, string user, string section, Func<JsonObject, bool, TResult> handler, CancellationToken ct)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			return db.AddOrUpdateAsync(
				GetUserSettingsKey(domain, user, section),
				() => new JsonObject(),
				handler,
				ct
			);
		}

		public TResult MutateUserSettings<TResult>(string domain, string user, string section, Func<JsonObject, bool, TResult> handler, CancellationToken ct = default)
		{
			var db = this.JsonDb;
			if (db == null) throw ErrorJsonDbNotEnabled();

			return db.AddOrUpdate(
				GetUserSettingsKey(domain, user, section),
				() => new JsonObject(),
				handler,
				ct
			);
		}

		/// <summary>
		/// Filters a queue array in place. Non-object entries are always removed; entries not
		/// marked Sticky whose LastAccess is earlier than the deadline are removed too. The entry
		/// whose Id equals queueId, if it survives, is returned; with several matches the last one
		/// seen wins.
		/// </summary>
		private static JsonObject CleanupOldEntries(JsonArray queues, Instant? deadline, string queueId = null)
		{
			JsonObject candidate = null;

			queues.RemoveAll((item) =>
			{
				if (!(item is JsonObject queueInfo)) return true;

				// A null deadline disables age-based removal, and entries without a LastAccess
				// value are kept regardless of age.
				if (!queueInfo.Get<bool>("Sticky") && deadline != null)
				{
					var date = queueInfo.Get<Instant?>("LastAccess");
					if (date != null && date < deadline.Value)
					{
						return true;
					}
				}

				if (queueId != null && queueInfo.Get<string>("Id") == queueId)
				{
					candidate = queueInfo;
				}

				return false;
			});

			return candidate;
		}

		/// <summary>
		/// Example: with the clock at day 100 after the epoch, the deadline is day 40, that is now
		/// minus the 60-day retention.
		/// </summary>
		private Instant ComputeDeadline()
		{
			return this.Clock.GetCurrentInstant() + Duration.FromDays(-MAX_QUEUE_RETENTION_DAYS);
		}

		/// <summary>
		/// Adds queueId to the Favorites array of the favorites section, creating the array when
		/// missing. Returns false without writing a second copy when the id is already there, so
		/// the array holds no duplicates added through this method.
		/// </summary>
		public Task<bool> AddToFavoriteQueueAsync(string domain, string user, string queueId, CancellationToken ct)
		{
			return MutateUserSettingsAsync(
				domain,
				user,
				FAVORITE_QUEUES,
				(settings, created) =>
				{
					var favorites = settings.GetOrCreateArray("Favorites");
					var id = JsonString.Return(queueId);
					if (favorites.Contains(id)) return false;
					favorites.Add(id);
					return true;
				},
				ct
			);
		}

		/// <summary>
		/// Removes queueId from Favorites and returns true only when it was present. A freshly
		/// created document cannot hold the id, so the created flag short-circuits the lookup and
		/// the result is false.
		/// </summary>
		public Task<bool> RemoveFromFavoriteQueueAsync(string domain, string user, string queueId, CancellationToken ct)
		{
			return MutateUserSettingsAsync(
				domain,
				user,
				FAVORITE_QUEUES,
				(settings, created) =>
				{
					if (!created && settings.TryGetArray("Favorites", out JsonArray favorites))
					{
						var p = favorites.IndexOf(JsonString.Return(queueId));
						if (p >= 0)
						{
							// Both branches leave an empty array when the id was the only entry;
							// otherwise just that one position is removed.
							if (favorites.Count == 1)
							{
								favorites.Clear();
							}
							else
							{
								favorites.RemoveAt(p);
							}
							return true;
						}
					}
					return false;
				},
				ct
			);
		}

		public Task<string[]> GetFavoriteQueuesAsync(Token token, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return GetFavoriteQueuesAsync(token.Domain, token.Name, ct);
		}

		public async Task<string[]> GetFavoriteQueuesAsync(string domain, string user, CancellationToken ct)
		{
			var settings = await this.GetUserSettingsAsync(domain, user, FAVORITE_QUEUES, UserSettingOptions.Default, ct).ConfigureAwait(false);
			return GetFavoriteQueues(settings);
		}

		/// <summary>
		/// Converts the Favorites array to strings; a missing document, missing array or empty
		/// array all give an empty array, never null.
		/// </summary>
		private string[] GetFavoriteQueues(JsonObject userSettings)
		{
			if (userSettings == null) return Array.Empty<string>();

			var favorites = userSettings.GetArray("Favorites", false);
			if (favorites == null || favorites.Count == 0) return Array.Empty<string>();

			return favorites.ToArray<string>();
		}

		public Task<bool> PurgeFavoriteQueuesAsync(Token token, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return PurgeFavoriteQueuesAsync(token.Domain, token.Name, ct);
		}

		/// <summary>
		/// Deletes the whole favorites section, which also removes the queue usage data stored in
		/// the same document.
		/// </summary>
		public Task<bool> PurgeFavoriteQueuesAsync(string domain, string user, CancellationToken ct)
		{
			return this.DeleteUserSettingsAsync(domain, user, FAVORITE_QUEUES, ct);
		}

		/// <summary>
		/// Returns parent[section][name], creating the intermediate section object and the named
		/// entry when either is missing, so callers can write properties on the result directly.
		/// </summary>
		private static JsonObject GetOrCreateNamedSection(JsonObject parent, string section, string name)
		{
			var scope = parent.GetOrCreateObject(section);

			// ensure that entry exists
			if (!scope.TryGetObject(name, out var obj))
			{
				obj = new JsonObject();
				scope[name] = obj;
			}

			return obj;
		}

		/// <summary>
		/// Turns an instant into a day number: the UTC calendar date counted in whole days from
		/// 1970-01-01. Example: any time on 1970-01-03 UTC gives 2; two instants on the same UTC
		/// day always share a slot.
		/// </summary>
		public int GetUsageTimeslotKey(Instant ts)
		{
			var timeslotKey = ts.InUtc().Date;
			var period = Period.Between(new LocalDate(1970, 1, 1), timeslotKey, PeriodUnits.Days);
			return period.Days;
		}

		/// <summary>Number of days (including today) that is considerer as 'current'</summary>
		public int TimeslotCurrentSpan => 2;
		/// <summary>Number of days (including today) that is considerer as 'recent'</summary>
		public int TimeslotRecentSpan => 7;
		/// <summary>Number of days (including today) that is considerer as 'averaged' or 'recurrent'</summary>
		public int TimeslotRecurrentSpan => 28;
		/// <summary>Number of days (including today) kept inside the index</summary>
		public int TimeslotRetentionSpan => 84;

		/// <summary>
		/// An empty or null domain is replaced by "NULL" because GetUserSettingsKey rejects a blank
		/// domain.
		/// </summary>
		public Task RegisterQueueUsage(Token token, UsageRecord entry, CancellationToken ct)
		{
			return RegisterQueueUsage(string.IsNullOrEmpty(token.Domain) ? "NULL" : token.Domain, token.Name, entry, ct);
		}

		/// <summary>
		/// Records one usage entry inside the favorites section in a single mutation and stamps the
		/// document with an Updated time.
		/// </summary>
		public Task RegisterQueueUsage(string domain, string user, UsageRecord entry, CancellationToken ct)
		{
			return MutateUserSettingsAsync(
				domain,
				user,
				FAVORITE_QUEUES,
				(settings, created) =>
				{
					// The time is read inside the handler, so the current slot used for retention
					// and the Updated stamp reflect the moment the mutation runs.
					var now = this.Clock.GetCurrentInstant();
					AddQueueUsageRecord(settings, entry, now);
					settings["Updated"] = now;
				},
				ct
			);
		}

		public Task RegisterQueueUsages(Token token, IEnumerable<UsageRecord> entries, CancellationToken ct)
		{
			return RegisterQueueUsages(token.Domain, token.Name, entries, ct);
		}

		/// <summary>
		/// Applies every entry inside one mutation, so the batch is written as a single document
		/// update and all entries share the same "now".
		/// </summary>
		public Task RegisterQueueUsages(string domain, string user, IEnumerable<UsageRecord> entries, CancellationToken ct)
		{
			return MutateUserSettingsAsync(
				domain,
				user,
				FAVORITE_QUEUES,
				(settings, created) =>
				{
					var now = this.Clock.GetCurrentInstant();
					foreach (var entry in entries)
					{
						AddQueueUsageRecord(settings, entry, now);
					}
					settings["Updated"] = now;
				},
				ct
			);
		}

		/// <summary>
		/// Sums the per-day counts in obj.Usage into three nested windows measured from
		/// currentSlot: current covers ages 0 to 1, recent ages 0 to 6, recurrent ages 0 to 27,
		/// using the span properties. Keys that are not integers and slots later than currentSlot
		/// are ignored.
		/// </summary>
		public void ComputeUsageCounters(JsonObject obj, int currentSlot, out long current, out long recent, out long recurrent)
		{
			current = 0;
			recent = 0;
			recurrent = 0;

			var currentSpan = this.TimeslotCurrentSpan;
			var recentSpan = this.TimeslotRecentSpan;
			var recurrentSpan = this.TimeslotRecurrentSpan;

			if (obj.TryGetObject("Usage", out var usage))
			{
				foreach (var kv in usage)
				{
					if (int.TryParse(kv.Key, out var timeslot))
					{
						int age = currentSlot - timeslot;
						// Example: currentSlot 100 with Usage {"100":3, "95":2, "80":5} gives ages
						// 0, 5 and 20, so current 3, recent 5 and recurrent 10.
						if (age >= 0 && age < recurrentSpan)
						{
							var value = kv.Value.As<long>();

							recurrent += value;
							if (age < recentSpan)
							{
								recent += value;
								if (age < currentSpan)
								{
									current += value;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds obj.Usage from scratch: slots older than the 84-day retention, future slots and
		/// non-numeric keys are dropped, and entryDelta is added to entrySlot's count.
		/// </summary>
		private void UpdateUsageCounters(JsonObject obj, int entrySlot, int entryDelta, int currentSlot)
		{
			var retention = this.TimeslotRetentionSpan;

			var res = new JsonObject();
			bool found = false;

			if (obj.TryGetObject("Usage", out var usage))
			{
				foreach (var kv in usage)
				{
					if (int.TryParse(kv.Key, out var timeslot))
					{
						int age = currentSlot - timeslot;
						// Example: currentSlot 200, entrySlot 199, delta 2, existing {"199":1,
						// "100":4}: slot 100 has age 100 and is dropped, slot 199 becomes 3,
						// giving {"199":3}.
						if (age >= 0 && age < retention)
						{
							var value = kv.Value.As<long>();
							if (timeslot == entrySlot)
							{
								value += entryDelta;
								found = true;
								res[kv.Key] = value;
							}
							else
							{
								res[kv.Key] = kv.Value;
							}
						}
					}
				}
			}
			// When the entry's slot had no count yet, it is added with the delta as its value, but
			// only if that slot itself falls inside the retention window; an entry dated 90 days
			// back or in the future is discarded.
			if (!found)
			{
				var age = currentSlot - entrySlot;
				if (age >= 0 && age < retention)
				{
					res[entrySlot.ToString()] = entryDelta;
				}
			}

			// Replacing the whole object, rather than editing in place, is what removes the
			// expired slots.
			obj["Usage"] = res;
		}

		/// <summary>
		/// Writes one usage entry into the favorites document: top-level LastOrigin and LastQueue,
		/// then Origins.{origin} with LastQueue and LastUpdated, Queues.{queueId} with LastUsed and
		/// the Usage day counters, and Apps.{app} with LastUsed and LastQueue. A missing origin or
		/// application is stored under "unknown".
		/// </summary>
		private void AddQueueUsageRecord(JsonObject settings, UsageRecord entry, Instant now)
		{
			var queueId = entry.QueueId;
			var origin = entry.Origin ?? "unknown";
			var app = entry.Application ?? "unknown";

			var date = entry.Date;

			// top-level
			settings["LastOrigin"] = origin;
			settings["LastQueue"] = queueId;

			// by origins
			var originObj = GetOrCreateNamedSection(settings, "Origins", origin);
			originObj["LastQueue"] = queueId;
			originObj["LastUpdated"] = now;

			// The entry's own date picks the slot to increment, while "now" sets the retention
			// window, so an old entry can update an older slot as long as it is within 84 days.
			var slot = this.GetUsageTimeslotKey(date);
			var currentSlot = this.GetUsageTimeslotKey(now);

			var queueObj = GetOrCreateNamedSection(originObj, "Queues", queueId);
			queueObj["LastUsed"] = date;
			UpdateUsageCounters(queueObj, slot, entry.Delta, currentSlot);

			var appObj = GetOrCreateNamedSection(originObj, "Apps", app);
			appObj["LastUsed"] = date;
			appObj["LastQueue"] = queueId;
		}

		/// <summary>
		/// Reads the favorites section once and derives both the usage copy and the favorites list
		/// from that same document.
		/// </summary>
		public async Task<(JsonObject Usages, string[] Favorites)> GetQueueUsagesAndFavorite(Token token, CancellationToken ct)
		{
			var settings = await GetUserSettingsAsync(token.Domain, token.Name, FAVORITE_QUEUES, UserSettingOptions.Default, ct).ConfigureAwait(false);
			return (
				GetQueuesUsages(settings),
				GetFavoriteQueues(settings)
			);
		}

		public Task<JsonObject> GetQueueUsages(Token token, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return GetQueueUsages(token.Domain, token.Name, ct);
		}

		public async Task<JsonObject> GetQueueUsages(string domain, string user, CancellationToken ct)
		{
			var settings = await this.GetUserSettingsAsync(domain, user, FAVORITE_QUEUES, UserSettingOptions.Default, ct).ConfigureAwait(false);
			return GetQueuesUsages(settings);
		}

		/// <summary>
		/// Returns a deep copy, so callers can modify the result without touching the loaded
		/// document; a missing document yields an empty object.
		/// </summary>
		private JsonObject GetQueuesUsages(JsonObject userSettings)
		{
			return (userSettings?.Copy(deep: true)) ?? new JsonObject();
		}

		public Task<JsonObject> GetQueueUsageFromOrigin(Token token, string origin, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return GetQueueUsageFromOrigin(token.Domain, token.Name, origin, ct);
		}

		/// <summary>
		/// Returns a deep copy of Origins.{origin}, or null when the document, the Origins object
		/// or that origin is missing.
		/// </summary>
		public async Task<JsonObject> GetQueueUsageFromOrigin(string domain, string user, string origin, CancellationToken ct)
		{
			var settings = await this.GetUserSettingsAsync(domain, user, FAVORITE_QUEUES, UserSettingOptions.Default, ct).ConfigureAwait(false);
			if (settings != null && settings.TryGetObject("Origins", out var origins))
			{
				if (origins.TryGetObject(origin, out var obj))
				{
					return obj.Copy(deep: true);
				}
			}

			return null;
		}

		#region Tokens Management...

		/// <summary>Add a new authentication token</summary>
		public Task AddToken<TToken>(TToken token, CancellationToken ct) where TToken : class, IAuthenticationToken
		{
			// The token id is decoded to find the owning account and whether it is a refresh
			// token, so the id alone decides where the token is stored.
			var parsed = AuthenticationTokenProvider.DecodeToken(token.Id);
			Token.ParseAccount(parsed.Account, out string domain, out string user);
			return AddAuthenticationToken(domain, user, token, parsed.IsRefreshToken, ct);
		}

		/// <summary>Return an existing token, or null if not found or expired</summary>
		public async Task<TToken> GetToken<TToken>(string tokenId, CancellationToken ct) where TToken : class, IAuthenticationToken
		{
			// The account and token kind come from the id itself, so lookup needs no user
			// parameters.
			var parsed = AuthenticationTokenProvider.DecodeToken(tokenId);

			Token.ParseAccount(parsed.Account, out string domain, out string user);

			var settings = await this.GetUserSettingsAsync(domain, user, TOKENS, UserSettingOptions.Default, ct);
			if (settings == null) return null;

			// Only the array matching the token kind is searched; an access id is never matched
			// against refresh entries.
			var tokens = settings.GetArray(parsed.IsRefreshToken ? REFRESH_TOKENS : ACCESS_TOKENS);
			if (tokens == null) return null;

			// Expired and non-object entries are removed from the loaded array before the search,
			// so an expired token yields null instead of being returned.
			CleanupOldTokenEntries<TToken>(tokens, parsed.IsRefreshToken ? RefreshTokenDuration : AccessTokenDuration);

			foreach (var item in tokens)
			{
				// Each entry is converted to TToken and compared by Id; the first match in array
				// order is returned.
				var token = item.As<TToken>();
				if (token.Id == tokenId)
				{
					return token;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns access and refresh tokens of one user, each list filtered with its own lifetime,
		/// access entries first followed by refresh entries.
		/// </summary>
		public async Task<JsonArray> GetAllTokens<TToken>(string domain, string user, CancellationToken ct) where TToken : class, IAuthenticationToken
		{
			var results = JsonArray.Empty;

			var settings = await this.GetUserSettingsAsync(domain, user, TOKENS, UserSettingOptions.Default, ct).ConfigureAwait(false);
			if (settings == null) return results;

			var access = settings.GetArray("AccessTokens", false);
			var refresh = settings.GetArray("RefreshTokens", false);
			if (access == null && refresh == null) return results;

			if (access != null)
			{
				CleanupOldTokenEntries<TToken>(access, AccessTokenDuration);
				results.AddRange(access);
			}
			if (refresh != null)
			{
				CleanupOldTokenEntries<TToken>(refresh, RefreshTokenDuration);
				results.AddRange(refresh);
			}

			return results;
		}

		public Task<JsonArray> GetAllTokens<TToken>(Token token, CancellationToken ct) where TToken : class, IAuthenticationToken
		{
			return GetAllTokens<TToken>(token.Domain, token.Name, ct);
		}

		/// <summary>
		/// tokenType must be "AccessTokens" or "RefreshTokens"; any other value throws
		/// NotSupportedException, but only when the document and an array of that name exist, since
		/// the earlier checks return an empty array first.
		/// </summary>
		public async Task<JsonArray> GetTokens<TToken>(string domain, string user, string tokenType, CancellationToken ct) where TToken : class, IAuthenticationToken
		{
			var results = JsonArray.Empty;

			var settings = await this.GetUserSettingsAsync(domain, user, TOKENS, UserSettingOptions.Default, ct).ConfigureAwait(false);
			if (settings == null) return results;

			var tokens = settings.GetArray(tokenType, false);
			if (tokens == null) return results;

			switch (tokenType)
			{
				case ACCESS_TOKENS: CleanupOldTokenEntries<TToken>(tokens, AccessTokenDuration); break;
				case REFRESH_TOKENS: CleanupOldTokenEntries<TToken>(tokens, RefreshTokenDuration); break;
				default: throw new NotSupportedException($"The token type: '{tokenType}' is not supported yet.");
			}

			return tokens;
		}

		public Task<JsonArray> GetTokens<TToken>(Token token, string tokenType, CancellationToken ct) where TToken : class, IAuthenticationToken
		{
			return GetTokens<TToken>(token.Domain, token.Name, tokenType, ct);
		}

		/// <summary>
		/// Decodes the id to locate the user and token kind, then removes the entry with that Id
		/// inside one mutation; returns true when at least one entry was removed.
		/// </summary>
		public async Task<bool> DeleteToken<TToken>(string tokenId, CancellationToken ct) where TToken : class, IAuthenticationToken
		{
			var parsedToken = AuthenticationTokenProvider.DecodeToken(tokenId);

			Token.ParseAccount(parsedToken.Account, out string domain, out string user);

			return await MutateUserSettingsAsync(domain, user, TOKENS, (settings, created) =>
			{
				var tokens = settings.GetArray(parsedToken.IsRefreshToken ? REFRESH_TOKENS : ACCESS_TOKENS, false);
				if (tokens == null) return false;

				// Non-object entries are removed as well, so the result can be true even when no
				// entry had the requested Id.
				var nbRemoved = tokens.RemoveAll(item =>
				{
					if (!(item is JsonObject tokenObject)) return true;

					if (tokenObject != null && tokenObject.Get<string>("Id") == tokenId)
					{
						return true;
					}

					return false;
				});

				return nbRemoved > 0;
			}, ct);
		}

		/// <summary>
		/// Deletes the whole Tokens section, removing access and refresh tokens together.
		/// </summary>
		public Task<bool> PurgeUserTokens(string domain, string login, CancellationToken ct)
		{
			return this.DeleteUserSettingsAsync(domain, login, TOKENS, ct);
		}

		/// <summary>
		/// Inserts the token at the front of the array for its kind, so arrays are ordered newest
		/// first, after pruning expired entries of that kind within the same mutation.
		/// </summary>
		Task AddAuthenticationToken<TToken>(string domain, string user, TToken token, bool isRefresh, CancellationToken ct) where TToken: class, IAuthenticationToken
		{
			string UserToken = isRefresh ? REFRESH_TOKENS : ACCESS_TOKENS;
			return MutateUserSettingsAsync(
				domain,
				user,
				TOKENS,
				(settings, created) =>
				{
					// A missing array is replaced by an empty one before GetOrCreateArray, so the
					// code below always works on a JsonArray under that name.
					if (created || !settings.ContainsKey(UserToken))
					{
						settings[UserToken] = new JsonArray();
					}

					var queues = settings.GetOrCreateArray(UserToken);

					// Pruning is done before the insert, so the new entry is not checked against
					// its own lifetime.
					var candidate = CleanupOldTokenEntries<TToken>(queues, isRefresh ? RefreshTokenDuration : AccessTokenDuration, default);

					if (candidate == null) candidate = JsonObject.FromObject(token);

					queues.Insert(0, candidate);
				},
				ct
			);
		}

		/// <summary>
		/// Filters the token array in place. Non-object entries are removed; with a lifetime given,
		/// entries whose Issued time plus that lifetime is earlier than now are removed, while
		/// entries without Issued are kept. An entry whose Id equals token.Id is removed too and
		/// returned.
		/// </summary>
		JsonObject CleanupOldTokenEntries<TToken>(JsonArray tokens, Duration? expiration, TToken token = null) where TToken: class, IAuthenticationToken
		{
			Instant now = this.Clock.GetCurrentInstant();

			JsonObject candidate = null;

			tokens.RemoveAll((item) =>
			{
				if (!(item is JsonObject tokenObject)) return true;

				if (expiration != null)
				{
					var issued = tokenObject.Get<Instant?>("Issued");
					if (issued != null)
					{
						// Example: an access token issued at 10:00 survives until 11:00 inclusive
						// and is removed by any check after 11:00.
						if (now > issued.Value + expiration.Value)
						{
							return true;
						}
					}
				}

				if (token != null && tokenObject.Get<string>("Id") == token.Id)
				{
					candidate = tokenObject;
					return true;
				}

				return false;
			});

			return candidate;
		}

		#endregion

		#region Security Settings

		/// <summary>
		/// Returns the Security section, or an empty object when the user has none, so callers can
		/// read properties without a null check.
		/// </summary>
		public async Task<JsonObject> GetSecuritySettingsAsync(string domain, string user, CancellationToken ct)
		{
			var res = await this.GetUserSettingsAsync(domain, user, "Security", UserSettingOptions.RequireAuthoritativeAnswer, ct);
			return res ?? new JsonObject();
		}

		public JsonObject GetSecuritySettings(string domain, string user, CancellationToken ct = default)
		{
			var res = this.GetUserSettings(domain, user, "Security", UserSettingOptions.RequireAuthoritativeAnswer, ct);
			return res ?? new JsonObject();
		}

		/// <summary>
		/// Writes the whole Security object; passing null deletes the section through
		/// UpdateUserSettingsAsync.
		/// </summary>
		public Task SetSecuritySettingsAsync(string domain, string user, JsonObject settings, CancellationToken ct)
		{
			return this.UpdateUserSettingsAsync(domain, user, "Security", settings, ct);
		}

		/// <summary>Sets the value of an specific security setting to the specified value and renews its stamp key.</summary>
		public Task SetSecuritySettingAsync(string domain, string user, string stampKey, string key, JsonValue value, CancellationToken ct)
		{
			// Sets one key inside the Security section through MutateSecuritySettingsAsync, which
			// also renews the stamp under stampKey and updates LastModified.
			return MutateSecuritySettingsAsync(domain, user,
				stampKey,
				(obj, _) => { obj[key] = value; },
				ct
			);
		}

		/// <summary>
		/// Mutates security settings for the specified user..
		/// </summary>
		public Task<JsonObject> MutateSecuritySettingsAsync(string domain, string user,
			string stampKey,
			Action<JsonObject, Guid> handler, 
			CancellationToken ct)
		{
			// A new Guid is made for every mutation, given to the handler, then written under
			// stampKey after the handler returns, so the handler cannot leave an old stamp in
			// place. LastModified is set in the same write, and the resulting object is returned.
			Contract.NotNullOrEmpty(stampKey, nameof(stampKey));
			return MutateUserSettingsAsync(domain, user, "Security",
				(obj, created) =>
				{
					var stamp = Guid.NewGuid();
					handler(obj, stamp);
					obj[stampKey] = stamp;
					obj["LastModified"] = this.Clock.GetCurrentInstant();
					return obj;
				},
				ct
			);
		}

		#endregion
	

		#region Scan Profiles

		/// <summary>
		/// Adds new or updates existing scan profile template.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <param name="scanInstanceId">The scanInstanceId.</param>
		/// <param name="profile">The profile.</param>
		public Task AddOrUpdateScanProfile(Token token, string scanInstanceId, ScanProfile profile, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			Contract.NotNullOrEmpty(scanInstanceId, nameof(scanInstanceId));
			Contract.NotNull(profile, nameof(profile));

			return AddOrUpdateScanProfile(token.Domain, token.Name, scanInstanceId, profile, ct);
		}

		/// <summary>
		/// Adds new or updates existing scan profile template.
		/// </summary>
		public Task AddOrUpdateScanProfile(string domain, string user, string scanInstanceId, ScanProfile profile, CancellationToken ct)
		{
			Contract.NotNull(domain, nameof(domain));
			Contract.NotNull(user, nameof(user));
			Contract.NotNull(scanInstanceId, nameof(scanInstanceId));
			Contract.NotNull(profile, nameof(profile));

			// Stores the profile in section "ScanProfiles:{id}", inside ScanProfiles.{id} as an
			// array. Existing entries with the same Id are replaced; otherwise the profile is
			// appended.
			return MutateUserSettingsAsync(domain, user, string.Format(SCAN_PROFILES, scanInstanceId),
				(settings, created) =>
				{
					// Both containers are recreated when the document is new or the key is
					// missing, so GetObject and GetArray below find the expected types.
					if (created || !settings.ContainsKey("ScanProfiles"))
					{
						settings["ScanProfiles"] = new JsonObject();
					}
					var scanProfilesSettings = settings.GetObject("ScanProfiles", true);
					if (created || !scanProfilesSettings.ContainsKey(scanInstanceId))
					{
						scanProfilesSettings[scanInstanceId] = new JsonArray();
					}

					var profiles = scanProfilesSettings.GetArray(scanInstanceId, true);

					var found = false;
					// The loop does not stop at the first match, so every entry sharing the
					// profile's Id is overwritten with the new value.
					for (int i = 0; i < profiles.Count; i++)
					{
						var obj = profiles[i].AsObject();
						if (obj.Get<string>("Id") == profile.Id)
						{
							profiles[i] = JsonValue.FromValue(profile);
							found = true;
						}
					}

					if (!found) profiles.Add(JsonValue.FromValue(profile));

				},
				ct
			);
		}

		/// <summary>
		/// Overwrite specified scan profiles templates.
		/// </summary>
		/// <param name="userToken">The user token.</param>
		/// <param name="scanInstanceId">The scanInstanceId.</param>
		/// <param name="profiles">Profiles to force.</param>
		public Task OverrideScanProfiles(Token userToken, string scanInstanceId, List<ScanProfile> profiles, CancellationToken ct)
		{
			Contract.NotNull(userToken, nameof(userToken));
			Contract.NotNull(scanInstanceId, nameof(scanInstanceId));
			Contract.NotNull(profiles, nameof(profiles));

			return OverrideScanProfiles(userToken.Domain, userToken.Name, scanInstanceId, profiles, ct);
		}

		/// <summary>
		/// Overwrite specified scan profiles templates.
		/// </summary>
		public Task OverrideScanProfiles(string domain, string user, string scanInstanceId, List<ScanProfile> profiles, CancellationToken ct)
		{
			Contract.NotNull(domain, nameof(domain));
			Contract.NotNull(user, nameof(user));
			Contract.NotNull(scanInstanceId, nameof(scanInstanceId));
			Contract.NotNull(profiles, nameof(profiles));

			// Cancellation is checked before any database call, so a cancelled request throws
			// without touching storage.
			ct.ThrowIfCancellationRequested();

			return MutateUserSettingsAsync(domain, user, string.Format(SCAN_PROFILES, scanInstanceId),
				(settings, created) =>
				{
					if (created || !settings.ContainsKey("ScanProfiles"))
					{
						settings["ScanProfiles"] = new JsonObject();
					}

					var scanProfilesSettings = settings.GetObject("ScanProfiles", true);
					// Replaces the whole array for this scan instance with the given list; entries
					// not in the list are gone afterwards.
					scanProfilesSettings.Set(scanInstanceId, JsonArray.FromValues(profiles));
				},
				ct
			);
		}

		/// <summary>
		/// Gets the user scan templates.
		/// </summary>
		/// <param name="token">The login token.</param>
		/// <param name="scanInstanceId">The scanInstanceId.</param>
		public Task<List<ScanProfile>> GetUserScanTemplates(Token token, string scanInstanceId, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(scanInstanceId, nameof(scanInstanceId));

			return GetUserScanTemplates(token.Domain, token.Name, scanInstanceId, ct);
		}

		/// <summary>
		/// Gets the user scan templates.
		/// </summary>
		public async Task<List<ScanProfile>> GetUserScanTemplates(string domain, string user, string scanInstanceId, CancellationToken ct)
		{
			// Reads ScanProfiles.{id} from the instance's section and converts it to a list; a
			// missing document, object or array each gives an empty list.
			Contract.NotNullOrEmpty(domain, nameof(domain));
			Contract.NotNullOrEmpty(user, nameof(user));
			Contract.NotNullOrEmpty(scanInstanceId, nameof(scanInstanceId));

			var obj = await this.GetUserSettingsAsync(domain, user, string.Format(SCAN_PROFILES, scanInstanceId), UserSettingOptions.Default, ct).ConfigureAwait(false);
			if (obj == null) return new List<ScanProfile>();

			var profiles = obj.GetObject("ScanProfiles", ensureCreated: false);
			if (profiles == null) return new List<ScanProfile>();

			var scanTemplates = profiles.GetArray(scanInstanceId, false);
			if (scanTemplates == null) return new List<ScanProfile>();

			return scanTemplates.As<List<ScanProfile>>();
		}

		/// <summary>
		/// Deletes a specified scan profile template.
		/// </summary>
		public Task RemoveScanTemplate(Token token, string scanInstanceId, string scanTemplateId, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(scanInstanceId, nameof(scanInstanceId));
			Contract.NotNull(scanTemplateId, nameof(scanTemplateId));

			return RemoveScanTemplates(token.Domain, token.Name, scanInstanceId, new List<string> { scanTemplateId }, ct);
		}

		/// <summary>
		/// Deletes specified scan profiles templates.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="user">The user.</param>
		/// <param name="scanInstanceId">The scanInstanceId.</param>
		/// <param name="scanTemplates">The scan templates identifiers to remove.</param>
		/// <param name="ct">The cancellation token.</param>
		public Task RemoveScanTemplates(string domain, string user, string scanInstanceId, List<string> scanTemplates, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(domain, nameof(domain));
			Contract.NotNullOrEmpty(user, nameof(user));
			Contract.NotNullOrEmpty(scanInstanceId, nameof(scanInstanceId));
			Contract.NotNull(scanTemplates, nameof(scanTemplates));

			// An empty list returns immediately without opening a mutation.
			if (scanTemplates.Count == 0) return Task.CompletedTask;

			// Ids are matched with ordinal, case-sensitive comparison, and duplicates in the input
			// are collapsed.
			var templates = scanTemplates.ToHashSet(StringComparer.Ordinal);
			int nbRemoved = 0;

			return MutateUserSettingsAsync(domain, user, string.Format(SCAN_PROFILES, scanInstanceId),
				(settings, created) =>
				{
					// A new document or a missing container means there is nothing to remove, so
					// the handler returns without changes.
					if (created || !settings.ContainsKey("ScanProfiles"))
					{
						return;
					}

					// Extract ScanProfiles section
					var profiles = settings.GetObject("ScanProfiles", ensureCreated: false);
					if (profiles == null || !profiles.ContainsKey(scanInstanceId))
					{
						return;
					}

					// Retrieved profile list for the scanInstance
					var scanTemplatesToUpdate = profiles.GetArray(scanInstanceId, false);
					if (scanTemplatesToUpdate == null)
					{
						return;
					}

					// After a removal the index is stepped back so the element that shifted into
					// position i is checked too; without it, two adjacent matches would leave the
					// second in place.
					for (int i = 0; i < scanTemplatesToUpdate.Count; i++)
					{
						var tmp = scanTemplatesToUpdate[i].AsObject();

						if (templates.Contains(tmp.Get<string>("Id")))
						{
							scanTemplatesToUpdate.RemoveAt(i);
							nbRemoved++;
							i--;
						}
					}
				},
				ct
			);
		}
		#endregion End Scan Profiles

		#region ScanSettings

		public Task AddOrUpdateScanProfilesSortOrder(Token token, ProfileSortOrder order, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return AddOrUpdateSingleScanSetting(token.Domain, token.Name, "SortOrder", JsonValue.FromValue(order), ct);
		}

		public Task AddOrUpdateScanProfilesSortOrder(string domain, string user, ProfileSortOrder order, CancellationToken ct)
		{
			return AddOrUpdateSingleScanSetting(domain, user, "SortOrder", JsonValue.FromValue(order), ct);
		}

		public Task AddOrUpdateScanAddOrUpdateProfilePanelOpened(Token token, bool isOpenned, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return AddOrUpdateSingleScanSetting(token.Domain, token.Name, "IsProfilePanelOpenned", isOpenned, ct);
		}

		public Task AddOrUpdateScanAddOrUpdateProfilePanelOpened(string domain, string user, bool isOpenned, CancellationToken ct)
		{
			return AddOrUpdateSingleScanSetting(domain, user, "IsProfilePanelOpenned", isOpenned, ct);
		}

		/// <summary>
		/// Each single scan setting lives in its own section "ScanSettings:{name}" with one
		/// property of the same name, so changing one never rewrites the others.
		/// </summary>
		private Task AddOrUpdateSingleScanSetting(string domain, string user, string settingName, JsonValue settingValue, CancellationToken ct)
		{
			Contract.NotNull(domain, nameof(domain));
			Contract.NotNull(user, nameof(user));
			Contract.NotNull(settingName, nameof(settingName));

			return MutateUserSettingsAsync(domain, user, string.Format(SINGLE_SCAN_SETTINGS, settingName),
				(settings, created) => settings.Set(settingName, settingValue),
				ct
			);
		}

		public Task AddOrUpdateScanProfileUsage(Token token, string scanInstanceId, string profileId, Instant date, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return AddOrUpdateScanProfileUsage(token.Domain, token.Name, scanInstanceId, profileId, date, ct);
		}

		public Task AddOrUpdateScanProfileUsage(string domain, string user, string scanInstanceId, string profileId, Instant date, CancellationToken ct)
		{
			Contract.NotNull(domain, nameof(domain));
			Contract.NotNull(user, nameof(user));
			Contract.NotNull(profileId, nameof(profileId));

			// Stores profileId mapped to its last-use date in the instance's ProfilesLastUse
			// section; a later call for the same id overwrites the date.
			return MutateUserSettingsAsync(domain, user, string.Format(SCAN_PROFILE_USAGES, scanInstanceId),
				(settings, created) => settings.Set(profileId, date),
				ct
			);
		}

		public Task AddOrUpdateScanDestinationSettings(Token token, DestinationSettings toAdd, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			return AddOrUpdateScanDestinationSettings(token.Domain, token.Name, toAdd, ct);
		}

		public Task AddOrUpdateScanDestinationSettings(string domain, string user, DestinationSettings toAdd, CancellationToken ct)
		{
			Contract.NotNull(domain, nameof(domain));
			Contract.NotNull(user, nameof(user));
			Contract.NotNull(toAdd, nameof(toAdd));

			// Each destination field carries a value and a Type; a field is recorded only when it
			// is present and Type is above zero, and Type is then passed as the number of recent
			// values to keep for that list.
			return MutateUserSettingsAsync(domain, user, SCAN_DESTINATION_SETTINGS,
				(settings, created) =>
				{
					if (toAdd.FileName != null)
					{
						if (toAdd.FileName.Value.Type > 0)
						{
							AddToListAndRotate(settings, "FileNames", toAdd.FileName.Value.Item1, toAdd.FileName.Value.Type);
						}
					}

					if (toAdd.Subfolder != null)
					{
						if (toAdd.Subfolder.Value.Type > 0)
						{
							AddToListAndRotate(settings, "Subfolders", toAdd.Subfolder.Value.Item1, toAdd.Subfolder.Value.Type);
						}
					}

					if (toAdd.MailObject != null)
					{
						if (toAdd.MailObject.Value.Type > 0)
						{
							AddToListAndRotate(settings, "MailObjects", toAdd.MailObject.Value.Item1, toAdd.MailObject.Value.Type);
						}
					}

					if (toAdd.MailBody != null)
					{
						if (toAdd.MailBody.Value.Type > 0)
						{
							AddToListAndRotate(settings, "MailBodies", toAdd.MailBody.Value.Item1, toAdd.MailBody.Value.Type);
						}
					}

					if (toAdd.ToMails != null)
					{
						if (toAdd.ToMails.Value.Type > 0)
						{
							// The mail address lists also need a non-null list, since the list
							// overload of AddToListAndRotate rejects null.
							if(toAdd.ToMails.Value.Value != null)
								AddToListAndRotate(settings, "ToMails", toAdd.ToMails.Value.Value, toAdd.ToMails.Value.Type);
						}
					}

					if (toAdd.CcMails != null)
					{
						if (toAdd.CcMails.Value.Type > 0)
						{
							if (toAdd.CcMails.Value.Value != null)
								AddToListAndRotate(settings, "CcMails", toAdd.CcMails.Value.Value, toAdd.CcMails.Value.Type);
						}
					}
				},
				ct
			);
		}

		/// <summary>
		/// Builds the scan settings view with four separate reads: sort order, panel state,
		/// per-profile last-use dates for this instance, and recent destination values. Missing
		/// sections leave their fields null.
		/// </summary>
		public async Task<WesScanUserSettings> GetUserScanSettings(string domain, string user, string scanInstanceId, CancellationToken ct)
		{
			Contract.NotNull(domain, nameof(domain));
			Contract.NotNull(user, nameof(user));
			Contract.NotNull(scanInstanceId, nameof(scanInstanceId));

			var result = new WesScanUserSettings();

			var settingsObj = await GetUserSettingsAsync(domain, user, string.Format(SINGLE_SCAN_SETTINGS, "SortOrder"), UserSettingOptions.Default, ct);
			result.SortOrder = settingsObj?.Get<ProfileSortOrder>("SortOrder");

			settingsObj = await GetUserSettingsAsync(domain, user, string.Format(SINGLE_SCAN_SETTINGS, "IsProfilePanelOpenned"), UserSettingOptions.Default, ct);
			result.IsProfilePanelOpenned = settingsObj?.Get<bool>("IsProfilePanelOpenned");

			settingsObj = await GetUserSettingsAsync(domain, user, string.Format(SCAN_PROFILE_USAGES, scanInstanceId), UserSettingOptions.Default, ct);
			result.ProfilesLastUse = settingsObj?.As<Dictionary<string, Instant>>();

			settingsObj = await GetUserSettingsAsync(domain, user, SCAN_DESTINATION_SETTINGS, UserSettingOptions.Default, ct);
			// Recent destination values are set only when that document exists and has values;
			// otherwise LastDestinationValues stays unset.
			if (settingsObj != null && settingsObj.HasValues)
			{
				var lastDestinationValues = new DestinationsSettings
				{
					CcMails = settingsObj.Get<List<string>>("CcMails"),
					FileNames = settingsObj.Get<List<string>>("FileNames"),
					ToMails = settingsObj.Get<List<string>>("ToMails"),
					MailBodies = settingsObj.Get<List<string>>("MailBodies"),
					MailObjects = settingsObj.Get<List<string>>("MailObjects"),
					Subfolders = settingsObj.Get<List<string>>("Subfolders")
				};

				result.LastDestinationValues = lastDestinationValues;
			}

			return result;
		}

		/// <summary>
		/// Keeps a most-recent-first list of at most nbSaved values under key: an equal existing
		/// value is removed, the new one goes to the front and the tail is trimmed.
		/// </summary>
		private void AddToListAndRotate(JsonObject settings, string key, JsonValue value, int nbSaved)
		{
			Contract.NotNull(settings, nameof(settings));
			Contract.NotNull(key, nameof(key));
			Contract.NotNull(value, nameof(value));

			var values = settings.GetArray(key, false);
			if (values == null)
			{
				values = new JsonArray(1);
				settings.Set(key, values);
			}

			// Removing the earlier copy before inserting keeps each value once and moves it to the
			// front.
			var existing = values.IndexOf(value);
			if (existing >= 0)
			{
				values.RemoveAt(existing);
			}

			values.Insert(0, value);
			if (values.Count > nbSaved)
			{
				// Example: ["a","b","c"], adding "b" with nbSaved 2 gives ["b","a","c"], then the
				// trim leaves ["b","a"]. With nbSaved 0 the loop removes everything, including the
				// new value.
				for (int i = values.Count - 1; i > nbSaved - 1; i--)
				{
					values.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// List version of the rotation: each input value is moved or inserted at the front in
		/// turn, and trimming happens once at the end.
		/// </summary>
		private void AddToListAndRotate(JsonObject settings, string key, List<string> values, int nbSaved)
		{
			Contract.NotNull(settings, nameof(settings));
			Contract.NotNull(key, nameof(key));
			Contract.NotNull(values, nameof(values));

			var existingvalues = settings.GetArray(key, false);
			if (existingvalues == null)
			{
				existingvalues = new JsonArray(1);
				settings.Set(key, existingvalues);
			}

			for (var valueIndex = 0; valueIndex < values.Count; valueIndex++)
			{
				var value = values[valueIndex];
				var existing = existingvalues.IndexOf(JsonValue.FromValue(value));
				if (existing >= 0)
				{
					existingvalues.RemoveAt(existing);
				}

				// Because each value goes to index 0, the last input value ends up first. Example:
				// existing ["x"], values ["p","q"], nbSaved 3 gives ["q","p","x"].
				existingvalues.Insert(0, value);
			}

			// Trimming after all inserts means that when the input holds more than nbSaved values,
			// only the last nbSaved of them remain.
			if (existingvalues.Count > nbSaved)
			{
				for (int i = existingvalues.Count - 1; i > nbSaved - 1; i--)
				{
					existingvalues.RemoveAt(i);
				}
			}
		}

		#endregion End Saved scan

		#region Nested Class

		/// <summary>
		/// Identifies a unique usage of a queue at a certain date.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Date={Date}, Delta={Delta}, Queue={QueueId}, Origin={Origin}, Application={Application}")]
		public sealed class UsageRecord
		{
			/// <summary>Time of the usage entry</summary>
			public Instant Date { get; set; }

			/// <summary>Id of the queue</summary>
			public string QueueId { get; set; }

			/// <summary>Name of the origin of the job</summary>
			public string Origin { get; set; }

			/// <summary>Name of the application of the origin of the job</summary>
			public string Application { get; set; }

			/// <summary>Number of jobs</summary>
			public int Delta { get; set; }
		}

		#endregion End Nested Class
	}
}
