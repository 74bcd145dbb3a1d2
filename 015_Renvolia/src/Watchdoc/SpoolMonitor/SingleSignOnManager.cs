namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Net.NetworkInformation;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Configuration;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.SpoolMonitor.Certificates;
	using NodaTime;

	/// <summary>Manager that takes care of handling SSO logic and caching it into db</summary>
	public class SingleSignOnManager
	{
		/// <summary>
		/// Each host has a timeline: a JSON array of [instant, user] rows appended in arrival
		/// order. A row with a null user records a logoff.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SSO", nameof(SingleSignOnManager));

		/// <summary>Key for Hosts JsonArray in caching db</summary>
		public const string KEY_HOSTS = "Hosts";

		/// <summary>Watchdoc Context</summary>
		public WatchdocContext Context { get; set; }

		/// <summary>Json Database used for caching data</summary>
		public JsonDatabase Db => this.Context?.JsonDbQueues;

		/// <summary>Constructor</summary>
		/// <param name="context"></param>
		public SingleSignOnManager(WatchdocContext context)
		{
			this.Context = context;
		}

		#region Cache related functions

		/// <summary>Retreive current sessions of the host</summary>
		/// <param name="hostName">Host name</param>
		/// <param name="ct">Cancellation token</param>
		private Task<JsonArray> GetHostTimeline(string hostName, CancellationToken ct)
		{ // propriété HOSTS:<hostname>
			// The key uses the lowercased host name, so names that differ only in case share one
			// timeline.
			return this.Db.GetAsync<JsonArray>(KEY_HOSTS + ":" + hostName.ToLowerInvariant(), ct);
		}

		/// <summary>Set host's JsonTable</summary>
		private Task SetHostTimeline(string hostName, JsonArray timeline, CancellationToken ct)
		{
			// Old rows are trimmed on every write and never on a read.
			CleanupTimeline(timeline);
			return this.Db.SetAsync(KEY_HOSTS + ":" + hostName.ToLowerInvariant(), timeline, ct);		// propriété HOSTS:<hostname>
		}

		/// <summary>Triggered when a new session is opened on remote host</summary>
		/// <param name="userAccount">User account</param>
		/// <param name="hostName">Remote host Id</param>
		/// <param name="loginDate">Login date from remote host</param>
		/// <param name="ct">Cancellation token</param>
		/// <return>TRUE if the event was received and handled successfully, FALSE otherwise</return>
		public async Task<bool> LogonAsync(string userAccount, string hostName, Instant loginDate, CancellationToken ct)
		{
			Contract.NotNull(hostName);

			if (this.Db == null)
			{
				throw new InvalidOperationException("SSO Manager was not initialized properly");
			}

			if (Sioux.IsDebug) Sioux.Debug(String.Format("Received LOGON event of '{0}' from {1} @{2}", userAccount, hostName, loginDate));

			try
			{
				// retreive current sessions
				var data = (await GetHostTimeline(hostName, ct).ConfigureAwait(false)) ?? JsonArray.Create();

				// save new session event
				data.Add(JsonArray.Create(loginDate, userAccount));

				// store updated session table
				await SetHostTimeline(hostName, data, ct).ConfigureAwait(false);

				if (Sioux.IsInfo) Sioux.Info(String.Format("Session LOGON event of user '{0}' received from {1} @{2}", userAccount, hostName, loginDate));

				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning(String.Format("Failed to handle LOGON event of '{0}' from {1} @{2}", userAccount, hostName, loginDate), e);
				return false;
			}
		}

		/// <summary>Triggered when a session is closed on remote host</summary>
		/// <param name="hostName">Remote host Id</param>
		/// <param name="logoffDate">Logoff date from remote host</param>
		/// <param name="ct">Cancellation token</param>
		/// <return>TRUE if the event was received and handled successfully, FALSE otherwise</return>
		public async Task<bool> LogoffAsync(string hostName, Instant logoffDate, CancellationToken ct)
		{
			Contract.NotNull(hostName);

			if (this.Db == null)
			{
				throw new InvalidOperationException("SSO Manager was not initialized properly");
			}

			if (Sioux.IsDebug) Sioux.Debug(String.Format("Received Logoff event from {0} @{1}", hostName, logoffDate));

			try
			{
				// retreive current sessions
				var data = (await GetHostTimeline(hostName, ct).ConfigureAwait(false)) ?? JsonArray.Create();

				// save new session event
				data.Add(JsonArray.Create(logoffDate, JsonNull.Null));

				await SetHostTimeline(hostName, data, ct).ConfigureAwait(false);

				if (Sioux.IsInfo) Sioux.Info(String.Format("Session LOGOFF event received from {0} @{1}", hostName, logoffDate));

				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning(String.Format("Failed to handle LOGOFF event from {0} @{1}", hostName, logoffDate), e);
				return false;
			}
		}

		/// <summary>Triggered when the session events of a remote host (periodic resync event)</summary>
		/// <param name="hostName">Remote host Id</param>
		/// <param name="loginDate">Login date from remote host</param>
		/// <param name="user">User name</param>
		/// <param name="ct">Cancellation token</param>
		public async Task UserConnectedAsync(string user, string hostName, Instant loginDate, CancellationToken ct)
		{
			Contract.NotNull(hostName);

			if (this.Db == null)
			{
				throw new InvalidOperationException("SSO Manager was not initialized properly");
			}

			if (Sioux.IsProfile) Sioux.Profile(String.Format("Received periodic session event from {0} @{1} for {2}", hostName, loginDate, !String.IsNullOrEmpty(user) ? user : "<nobody>"));

			try
			{
				// retreive current sessions
				var data = (await GetHostTimeline(hostName, ct).ConfigureAwait(false)) ?? JsonArray.Create();

				// try to spot an error in the data
				string previousUser = null;
				// With an empty timeline previousUser stays null. A null user then writes nothing,
				// while any other value, even an empty string, adds a row.
				Instant previousLogin = default(Instant);
				if (data.Count > 0)
				{
					previousLogin = data[data.Count - 1][0].ToInstant();
					previousUser = data[data.Count - 1][1].ToStringOrDefault();
				}

				// A row is written only when the user changes. A repeated resync for the same user
				// leaves the timeline alone and keeps the earlier login time. The comparison is
				// ordinal and case-sensitive.
				if (previousUser != user)
				{
					// there is a difference !!
					if (Sioux.IsWarning) Sioux.Warning(String.Format("Corrected session events of {0} @{1} due to mismatch: {2} -> {3}", hostName, loginDate, previousUser ?? "<nobody>", user ?? "<nobody>"));

					// adjust timestamp if we had intersecting sessions
					if (loginDate <= previousLogin)
					{
						loginDate = previousLogin.Plus(Duration.FromMilliseconds(1));
					}

					// resync with the correct data
					data.Add(JsonArray.Create(loginDate, JsonString.Return(user)));

					// store updated session table
					await SetHostTimeline(hostName, data, ct).ConfigureAwait(false);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning(String.Format("Failed to add cached data 'UserConnected' for SSO : {0} on {1} @{2}", user, hostName, loginDate), e);
			}
		}

		/// <summary>Return the user that was connected on a remote workstation at the specified date</summary>
		/// <param name="timestamp">Timestamp</param>
		/// <param name="hostName">Host name</param>
		/// <param name="ct">Cancellation token on this task</param>
		/// <returns>Tuple: (Login) User name of the connected user; (Found) true if an entry was found in the timeline</returns>
		public async Task<(string Login, bool Found)> FindLoggedInUserAsync(Instant timestamp, string hostName, CancellationToken ct)
		{
			Contract.NotNull(hostName);

			if (this.Db == null)
			{
				throw new InvalidOperationException("SSO Manager was not initialized properly");
			}

			try
			{
				if (Sioux.IsProfile) Sioux.Profile(String.Format("FindLoggedInUserAsync for {0} @{1}", hostName, timestamp));

				// get timeline
				var data = await GetHostTimeline(hostName, ct).ConfigureAwait(false);
				if (data == null || data.Count == 0)
				{ // not found ?
					if (Sioux.IsWarning) Sioux.Warning(String.Format("No timeline found for {0} @{1}", hostName, timestamp));
					return (null, false);
				}

				// search first entry after
				int p = 0;
				for (; p < data.Count; p++)
				{
					var row = data[p];
					var date = row[0].ToInstant();

					if (timestamp < date) break;
				}

				// No row exists at or before the timestamp, so no user can be attributed.
				if (p == 0)
				{ // we are before the first entry !!
					if (Sioux.IsDebug) Sioux.Debug($"The timestamp {timestamp} is earlier than the first timestamp in the timeline on {hostName}");
					return (null, false);
				}
				// return the previous entry
				var login = data[p - 1][1].ToStringOrDefault();

				if (Sioux.IsDebug) Sioux.Debug(String.Format("Found user {0} connected on {1} @{2}", login, hostName, timestamp));

				return (login, true); // found.
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning($"Failed to retrieve SSO User connected @{timestamp} for {hostName}", e);
				return (null, false); // not found
			}
		}

		/// <summary>Indique si un host a déjâ des données dans la DB de cache (clé 'Hosts:$hostName')</summary>
		/// <param name="hostName">Hostname</param>
		/// <param name="ct">Cancellation token</param>
		public Task<bool> GetIfJSDBContainsNetbiosAsync(string hostName, CancellationToken ct)
		{
			if (this.Db == null)
			{
				return Task.FromException<bool>(new InvalidOperationException("SSO Manager was not initialized properly"));
			}

			// Unlike the other public methods, a null hostName is not rejected here. The key then
			// ends with the colon.
			return this.Db.Store.ExistsAsync($"{KEY_HOSTS}:{hostName?.ToLowerInvariant()}", ct);
		}

		/// <summary>Clear the timeline of old data</summary>
		/// <param name="data">The timeline array to cleanup</param>
		private void CleanupTimeline(JsonArray data)
		{
			// Drops the first row only while the second row is also older than the threshold. This
			// keeps the row in effect at the threshold and always keeps at least one row. With a
			// 48 h retention and rows at -72 h, -50 h and -10 h, only -72 h is removed.
			var threshold = SystemClock.Instance.GetCurrentInstant().Minus(this.GetMaxJobExpirationDuration());

			while (data.Count > 1 && data[1][0].ToInstant() < threshold)
			{
				// remove oldest entry
				data.RemoveAt(0);
			}
		}

		private Duration GetMaxJobExpirationDuration()
		{
			// The setting is read again on every cleanup, defaulting to 48 hours.
			return Duration.FromTimeSpan(Config.GetDuration("general/sso/retention-delay", TimeSpan.FromHours(48)));
		}
		#endregion

	}
}
