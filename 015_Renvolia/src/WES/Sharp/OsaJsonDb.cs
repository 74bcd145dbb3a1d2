/*
 * Stores and reads OSA state for a single print queue in the watchdoc JSON store, keeping every
 * entry under a key that begins with the queue id. It holds three kinds of entry: started jobs
 * (one per job uid), one preferences object, and single values for the current session id and the
 * enable-device flag. Each accessor first checks that Context.JsonDbQueues exists and throws
 * InvalidOperationException if it does not. The compound helpers (GetJobTitle, UpdateUiSessionId,
 * GetAllStartedJobs) build on the single-key accessors.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.WES.Sharp.OSA;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Sharp
{
	public class OsaJsonDb
	{
		public WatchdocContext Context { get; }

		public string QueueId { get; }

		/// <summary>
		/// Shared by every instance; only ExistsStartedJobAsync writes to it, and only when
		/// profiling is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(OsaJsonDb));
		/// <summary>
		/// Key templates used with string.Format, where {0} is always the queue id.
		/// </summary>
		public static class Tokens
		{
			/// <summary>
			/// {1} is the job uid, so queue "Q1" and uid "abc" give "Q1:JobStarted:abc".
			/// GetAllStartedJobs relies on this layout and puts "*" in place of the uid.
			/// </summary>
			public static readonly string JobStarted = "{0}:JobStarted:{1}";
			public static readonly string OsaPreferences = "{0}:OsaPrefs";
			public static readonly string CurrentSessionId = "{0}:CurrentSessionId";
			public static readonly string EnableDeviceDone = "{0}:EnableDeviceDone";
		}

		/// <summary>
		/// Both the context and the queue id must be set, because every key and error message uses
		/// them.
		/// </summary>
		public OsaJsonDb(WatchdocContext ctx, string queueId)
		{
			Contract.NotNull(ctx, "ctx");
			Contract.NotNullOrEmpty(queueId, "queueId");
			Context = ctx;
			QueueId = queueId;
		}

		public async System.Threading.Tasks.Task AddJobStarted(OsaStartedJob job, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot store job[{job.JobType}] on session[{job.UiSessionId}], jsondb is null...");

			// The key comes from job.Uid, so GetJobStarted and the delete methods must be called
			// with that same uid to find the entry.
			string sKey = string.Format(OsaJsonDb.Tokens.JobStarted, QueueId, job.Uid);
			await Context.JsonDbQueues.SetAsync(sKey, job, ct);
		}

		public System.Threading.Tasks.Task<bool> RemoveStartedJobs(string jobId, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot remove job[{jobId}], jsondb is null...");

			// Checked only after the store check, so a missing store gives
			// InvalidOperationException even when jobId is null.
			Contract.NotNull(jobId, "jobId");

			// Passes back the bool that DeleteAsync returns.
			return Context.JsonDbQueues.DeleteAsync(string.Format(OsaJsonDb.Tokens.JobStarted, QueueId, jobId), ct);
		}

		public System.Threading.Tasks.Task<OsaStartedJob> GetAndDeleteJobStarted(string jobId, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot remove job[{jobId}], jsondb is null...");

			string sKey = string.Format(OsaJsonDb.Tokens.JobStarted, QueueId, jobId);
			// Reads and removes the entry in one store call, passing null as the value to use when
			// the key is absent.
			return Context.JsonDbQueues.DeleteAndReturnAsync<OsaStartedJob>(sKey, null, ct);
		}

		public System.Threading.Tasks.Task<OsaStartedJob> GetJobStarted(string jobId, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot retrieve job[{jobId}], jsondb is null...");

			string sKey = string.Format(OsaJsonDb.Tokens.JobStarted, QueueId, jobId);
			return Context.JsonDbQueues.GetAsync<OsaStartedJob>(sKey, null, ct);
		}

		/// <summary>
		/// Lists the keys that match the pattern first, then fetches each job one after another, so
		/// the store is called once for the listing and once per key.
		/// </summary>
		public async System.Threading.Tasks.Task<System.Collections.Generic.List<OsaStartedJob>> GetAllStartedJobs(System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot retrieve all started jobs, jsondb is null...");

			// 1. Get all keys
			System.Collections.Generic.List<string> keys = await Context.JsonDbQueues.EnumKeysAsync(string.Format(OsaJsonDb.Tokens.JobStarted, QueueId, "*"), ct);
			// A null or empty key list gives a new empty list, never null.
			if (keys == null || keys.Count == 0)
				return new System.Collections.Generic.List<OsaStartedJob>();

			// 2. Get Data for each key
			System.Collections.Generic.List<OsaStartedJob> res = new System.Collections.Generic.List<OsaStartedJob>(keys.Count);
			foreach (string key in keys)
			{
				OsaStartedJob job = await Context.JsonDbQueues.GetAsync<OsaStartedJob>(key, null, ct);
				// Null values are dropped, so the result can hold fewer jobs than there were keys.
				if (job != null) res.Add(job);
			}

			return res;
		}

		public async System.Threading.Tasks.Task<bool> ExistsStartedJobAsync(string jobId, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot check job[{jobId}], jsondb is null...");
			Contract.NotNullOrEmpty(jobId, "jobId");

			// This is the only await in the class that uses ConfigureAwait(false).
			bool found = await Context.JsonDbQueues.ExistsAsync(string.Format(OsaJsonDb.Tokens.JobStarted, QueueId, jobId), ct).ConfigureAwait(false);

			if (Sioux.IsProfile)
				Sioux.Profile("OSA Job " + jobId + (found ? " found." : " not found"));

			return found;
		}

		/// <summary>
		/// Returns the stored title only when it exists and is at least as long as defaultTitle.
		/// For example, with a default of "Report.pdf" (10 chars) and a stored "Report" (6 chars),
		/// the default is returned. A null default counts as length 0, so any stored non-null title
		/// wins.
		/// </summary>
		public async System.Threading.Tasks.Task<string> GetJobTitle(string jobId, string defaultTitle, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot retrieve job[{jobId}]'s title, jsondb is null...");

			OsaStartedJob startedJob = await GetJobStarted(jobId, ct);
			if (startedJob == null || startedJob.Title == null || startedJob.Title.Length < (defaultTitle?.Length ?? 0))
			{
				return defaultTitle;
			}

			return startedJob.Title;
		}

		public System.Threading.Tasks.Task<OsaPreferences> GetOsaPrefs(System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot retrieve osa preferences, jsondb is null...");

			return Context.JsonDbQueues.GetAsync<OsaPreferences>(string.Format(OsaJsonDb.Tokens.OsaPreferences, QueueId), null, ct);
		}

		public System.Threading.Tasks.Task SaveOsaPrefs(OsaPreferences prefs, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot save osa preferences, jsondb is null...");

			return Context.JsonDbQueues.SetAsync(string.Format(OsaJsonDb.Tokens.OsaPreferences, QueueId), prefs, ct);
		}

		/// <summary>
		/// Reads, changes and writes back the whole preferences object, and skips the write when
		/// the stored id already matches. With no store, the exception comes from GetOsaPrefs.
		/// </summary>
		public async System.Threading.Tasks.Task UpdateUiSessionId(string sessionId, System.Threading.CancellationToken ct)
		{
			Contract.NotNullOrEmpty(sessionId, "sessionId");

			var prefs = await GetOsaPrefs(ct);
			if (prefs != null && prefs.UISessionId == sessionId)
				return;

			// With no stored preferences, a new object is saved that holds only the session id.
			if (prefs == null)
				prefs = new OsaPreferences();

			prefs.UISessionId = sessionId;

			await SaveOsaPrefs(prefs, ct);
		}

		public System.Threading.Tasks.Task SetCurrentSessionId(int currentSessionId, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot save sessionId, jsondb is null...");

			// The value is stored as int? so that it matches the type GetCurrentSessionId reads
			// back.
			return Context.JsonDbQueues.SetAsync(string.Format(OsaJsonDb.Tokens.CurrentSessionId, QueueId), (int?)currentSessionId, ct);
		}

		public System.Threading.Tasks.Task<int?> GetCurrentSessionId(System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot retrieve current sessionId, jsondb is null...");

			// Gives null when no session id is stored, for example after ClearCurrentSessionId.
			return Context.JsonDbQueues.GetAsync<int?>(string.Format(OsaJsonDb.Tokens.CurrentSessionId, QueueId), default(int?), ct);
		}

		public System.Threading.Tasks.Task ClearCurrentSessionId(System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot clear sessionId, jsondb is null...");

			return Context.JsonDbQueues.DeleteAsync(string.Format(OsaJsonDb.Tokens.CurrentSessionId, QueueId), ct);
		}

		public System.Threading.Tasks.Task<bool> IsEnableDeviceDone(System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot retrieve enabledevice status, jsondb is null...");

			// Gives false when the flag has never been stored.
			return Context.JsonDbQueues.GetAsync(string.Format(OsaJsonDb.Tokens.EnableDeviceDone, QueueId), false, ct);
		}

		public System.Threading.Tasks.Task SetEnableDeviceDone(bool value, System.Threading.CancellationToken ct)
		{
			if (Context.JsonDbQueues == null)
				throw new System.InvalidOperationException($"Queue[{QueueId}] Cannot save sessionId, jsondb is null...");

			return Context.JsonDbQueues.SetAsync<bool>(string.Format(Tokens.EnableDeviceDone, QueueId), value, ct);
		}
	}
}
