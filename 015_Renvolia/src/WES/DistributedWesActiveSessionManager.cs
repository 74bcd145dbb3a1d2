namespace Renvolia.WES
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using NodaTime;

	/// <summary>
	/// Keeps sessions per print queue in the shared store. Each user is meant to have one index
	/// list holding one session id. The repair paths below deal with lists that hold several ids,
	/// or ids whose session record is gone.
	/// </summary>
	public class DistributedWesActiveSessionManager // NOSONAR Sonar has trouble analyzing this code base
	{

		public static class Tokens
		{
			/// <summary>
			/// With the queue id "Q", a session lives under "WesActiveSessions:Q:12", the user's id
			/// list under "WesActiveSessions:Q:Indexes:DOM:user", and the id counter under
			/// "WesActiveSessions:Q:LatestId". "WesActiveSessions:Q" marks the queue, so that every
			/// store lists it under Queues (the disk store lists no folders).
			/// </summary>
			public const string Queues = "WesActiveSessions:*";
			public const string QueueById = "WesActiveSessions:{0}";
			public const string QueueSessions = "WesActiveSessions:{0}:*";
			public const string SessionById = "WesActiveSessions:{0}:{1}";
			public const string IndexByUser = "WesActiveSessions:{0}:Indexes:{1}";
			public const string LatestSequenceByQueue = "WesActiveSessions:{0}:LatestId";
		}

		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(DistributedWesActiveSessionManager));

		/// <summary>
		/// Ids are the queue counter modulo this value, so they range from 0 to 31998 and wrap
		/// around.
		/// </summary>
		public const int MaxId = 31999;

		public JsonDatabase JsonDb { get;}
		public IClock Clock { get; }

		public DistributedWesActiveSessionManager(JsonDatabase jsdb, IClock clock = null)
		{
			Contract.NotNull(jsdb);
			this.JsonDb = jsdb;
			this.Clock = clock ?? SystemClock.Instance;
		}

		public Task<WesActiveSession> AddNewSession(string queueId, Token userToken, CancellationToken ct, bool jobSession = false)
		{
			Contract.NotNullOrEmpty(queueId);
			Contract.NotNull(userToken);
			// The other overload and EncodeKey reject an empty domain, so a token without a domain
			// is stored under the literal "NULL".
			return AddNewSession(
				queueId,
				string.IsNullOrEmpty(userToken.Domain) ? "NULL" : userToken.Domain,
				userToken.Name,
				ct,
				userToken.Code,
				jobSession,
				false
			);
		}

		public async Task<WesActiveSession> AddNewSession(string queueId, string domain, string login, CancellationToken ct, string billingCode = null, bool jobSession = false, bool forceCreate = false)
		{
			Contract.NotNullOrEmpty(queueId);
			Contract.NotNullOrEmpty(domain);
			Contract.NotNullOrEmpty(login);

			// reuse the id of the user, or generate a new one
			int sessionId;
			// forceCreate skips reuse and always takes a fresh id. The user's index list then
			// grows by one entry, which the multi-index paths sort out later.
			if (!forceCreate)
				sessionId = await this.GetIdForUser(queueId, domain, login, ct).ConfigureAwait(false);
			else
				sessionId = await this.GetIdAsync(queueId, ct);

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"queue[{queueId}] adding session[{sessionId}] for user[{domain}\\{login}]");
			}

			ct.ThrowIfCancellationRequested();

			// create the session data
			var sessionInfo = new WesActiveSession(
				sessionId: sessionId,
				domain: domain,
				user: login,
				billingCode: billingCode,
				jobSession: jobSession,
				now: this.Clock.GetCurrentInstant()
			);

			// if session already in indexes, use existing id
			string userKey = EncodeKey(domain, login);
			// The index is read again after GetIdForUser, which may already have rewritten it.
			var indexes = await this.JsonDb.GetAsync(string.Format(Tokens.IndexByUser, queueId, userKey), (List<int>) null, ct);
			if (!forceCreate)
			{
				if (indexes != null && indexes.Count == 1)
				{ // user already has a session so we keep that id

					sessionInfo.Id = indexes[0];
					sessionId = indexes[0];
				}
				else if (indexes != null && indexes.Count > 1)
				{ // corrupted list of indexes: we take care of it and gather everything

					var best = await this.GetBestSessionAndClear(queueId, domain, login, indexes, ct);

					// if we can't find any valid session in the list of indexes, we need a new ID without a session attached to it.
					sessionId = best?.Id ?? await this.GetIdAsync(queueId, ct);
					sessionInfo.Id = sessionId;
				}
			}

			// add new session
			await this.JsonDb.SetAsync(string.Format(Tokens.SessionById, queueId, sessionId), sessionInfo, ct);
			await this.JsonDb.SetAsync(string.Format(Tokens.QueueById, queueId), true, ct);

			// add new session index, unless the id is already listed
			if (indexes == null || !indexes.Contains(sessionId))
				await this.JsonDb.ListAddAsync(string.Format(Tokens.IndexByUser, queueId, userKey), sessionId, ct);

			return sessionInfo;
		}

		public async Task<WesActiveSession> GetSessionByUser(string queueId, string domain, string login, CancellationToken ct, bool deleteIfSeveral = true)
		{
			Contract.NotNullOrEmpty(queueId);
			Contract.NotNullOrEmpty(domain);
			Contract.NotNullOrEmpty(login);

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"GetSessionForUser {domain}\\{login} on queue {queueId}");
			}

			string userKey = EncodeKey(domain, login);

			// search for potential indexes to sessions for this user
			var indexes = await this.JsonDb.GetAsync(string.Format(Tokens.IndexByUser, queueId, userKey), (List<int>) null, ct);
			if (indexes == null || indexes.Count == 0)
			{// no index file
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"queue[{queueId}, no session found for user[{domain}\\{login}]...");
				}
				return null;
			}

			// With a single index entry, this can still return null if the session record is gone.
			if (indexes.Count == 1)
				return await this.JsonDb.GetAsync(string.Format(Tokens.SessionById, queueId, indexes[0]), (WesActiveSession) null, ct);

			// GetBestSession only ever deletes non-job sessions, and it returns null when every
			// surviving session is a job session.
			if (!deleteIfSeveral)
				return await this.GetBestSession(queueId, domain, login, indexes, ct);

			return await this.GetBestSessionAndClear(queueId, domain, login, indexes, ct);
		}

		public async Task<WesActiveSession> GetSessionById(string queueId, int sessionId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			var session = await this.JsonDb.GetAsync(string.Format(Tokens.SessionById, queueId, sessionId), (WesActiveSession) null, ct);
			if (session == null)
				return null;

			// Every lookup by id refreshes LastUsed, which keeps the session out of
			// CleanupOldSessions.
			session.LastUsed = this.Clock.GetCurrentInstant();
			await this.JsonDb.SetAsync(string.Format(Tokens.SessionById, queueId, sessionId), session, ct);
			return session;
		}

		public async Task CleanupOldSessionsInAllQueues(Duration maxAge, CancellationToken ct)
		{
			var queues = await this.JsonDb.EnumKeysAsync(Tokens.Queues, ct);
			foreach (var queueId in queues)
			{
				if (!string.IsNullOrEmpty(queueId))
					await this.CleanupOldSessions(queueId, maxAge, ct);
			}
		}

		public async Task CleanupOldSessions(string queueId, Duration maxAge, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			var now = this.Clock.GetCurrentInstant();

			var keys = await this.JsonDb.EnumKeysAsync(string.Format(Tokens.QueueSessions, queueId), ct);
			foreach (string jsonDbKey in keys)
			{
				// The sequence counter shares the queue prefix and is not a session.
				if (jsonDbKey == "LatestId")
					continue;

				var session = await this.JsonDb.GetAsync(string.Format(Tokens.SessionById, queueId, jsonDbKey), (WesActiveSession) null, ct);
				// Removal needs the age to be strictly greater than maxAge. With maxAge 30 min, a
				// session last used 31 min ago goes; one used exactly 30 min ago stays.
				if (session == null || now - session.LastUsed <= maxAge)
					continue;

				// Goes through RemoveSession so the user's index entry is dropped as well.
				await this.RemoveSession(queueId, session.Id, ct);
			}
		}

		public async Task RemoveSession(string queueId, int sessionId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			// The deleted record supplies the domain and login needed to find the index. If the
			// record is already gone, the index is left untouched.
			var session = await this.JsonDb.DeleteAndReturnAsync(string.Format(Tokens.SessionById, queueId, sessionId), (WesActiveSession) null, ct);
			if (session == null)
				return;

			string userKey = EncodeKey(session.Domain, session.Login);
			await this.JsonDb.ListRemoveAsync<int>(string.Format(Tokens.IndexByUser, queueId, userKey), session.Id, null, ct);
		}

		public async Task RemoveAllSessions(string queueId, CancellationToken ct)
		{
			Contract.NotNull(queueId);

			var keys = await this.JsonDb.EnumKeysAsync(string.Format(Tokens.QueueSessions, queueId), ct);
			foreach (var jsonDbKey in keys)
			{
				// LatestId is kept, so new ids carry on from the same sequence.
				if (jsonDbKey == "LatestId")
					continue;

				await this.JsonDb.DeleteAsync(string.Format(Tokens.SessionById, queueId, jsonDbKey), ct);
			}
		}

		public async Task<int> GetIdForUser(string queueId, string domain, string login, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);
			ct.ThrowIfCancellationRequested();

			string userKey = EncodeKey(domain, login);

			var indexes = await this.JsonDb.GetAsync(string.Format(Tokens.IndexByUser, queueId, userKey), (List<int>) null, ct);
			if (indexes == null || indexes.Count == 0)
			{ // user doesn't have any index: we create a new id
				return await this.GetIdAsync(queueId, ct);
			}

			if (indexes.Count == 1)
			{ // user has an id for his session
				// The id is reused only if its session record still exists.
				var exists = await this.JsonDb.GetAsync(string.Format(Tokens.SessionById, queueId, indexes[0]), (WesActiveSession) null, ct);

				if (exists != null)
					return indexes[0];

				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Index desynchro occured for user {login} on queue {queueId}, index[{indexes[0]}] exists but could not find attached session... removing index.");
				}

				// The whole index list is dropped before a new id is allocated, so the caller's
				// ListAdd starts a fresh list.
				await this.JsonDb.DeleteAsync(string.Format(Tokens.IndexByUser, queueId, userKey), ct);

				return await this.GetIdAsync(queueId, ct);
			}

			// corrupted index: there is more than one session index for this user
			if (Sioux.IsWarning)
			{
				Sioux.Warning($"Index desynchro for user {login} on queue {queueId}, user has {indexes.Count} sessions in index...");
			}

			var best = await this.GetBestSessionAndClear(queueId, domain, login, indexes, ct);
			if (best != null)
				return best.Id;

			return await this.GetIdAsync(queueId, ct);
		}

		private async Task<int> GetIdAsync(string queueId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			int id;
			bool exists;
			do
			{
				// For example, counter value 32000 gives id 1 and 31999 gives id 0. Ids that still
				// have a session record are skipped and the counter is bumped again.
				long sequence = await this.JsonDb.IncrementAsync(string.Format(Tokens.LatestSequenceByQueue, queueId), ct);
				id = (int) (sequence % MaxId);
				exists = await this.JsonDb.ExistsAsync(string.Format(Tokens.SessionById, queueId, id), ct);
			}
			while (exists);

			return id;
		}

		private async Task<WesActiveSession> GetBestSessionAndClear(string queueId, string domain, string login, List<int> indexes, CancellationToken ct)
		{
			var sessions = new List<WesActiveSession>(indexes.Count);
			var actualIndexes = new List<int>(indexes.Count);

			// An id listed twice, as an older AddNewSession could store it, is read once, so
			// that its session is not taken for another one and deleted.
			foreach (var index in indexes.Distinct())
			{ 
				// get the session associated with this index
				var session = await this.JsonDb.GetAsync(string.Format(Tokens.SessionById, queueId, index), (WesActiveSession) null, ct);
				// Index entries without a session record are dropped from the rebuilt list.
				if (session == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Index[{index}] for user[{login}] has no attached session, will be removed...");
				}
				else
				{
					sessions.Add(session);
					actualIndexes.Add(index);
				}
			}

			string userKey = EncodeKey(domain, login);
			if (sessions.Count == 1)
			{ // maybe someone didn't clear the indexes or cleared the session

				if (Sioux.IsWarning) Sioux.Warning("Desynchro for user[" + login + "] was only on index side, updating indexes...");

				// The index list is rewritten to hold only the surviving id.
				await this.JsonDb.SetAsync(string.Format(Tokens.IndexByUser, queueId, userKey), actualIndexes, ct);
				return sessions[0];
			}

			// more than 1 session for this user: we keep one and delete the others
			var orderedSessions = sessions.OrderByDescending(s => s.LastUsed).ToList();

			if (Sioux.IsWarning) Sioux.Warning("Desynchro for user[" + login + "] was due to several sessions, deleting oldest ones");

			for (int i = 1; i < orderedSessions.Count; ++i)
			{
				// delete session 
				await this.JsonDb.DeleteAsync(string.Format(Tokens.SessionById, queueId, orderedSessions[i].Id), ct);
			}

			// When no session is live, the index list is left as is and null is returned, so the
			// caller allocates a new id.
			if (sessions.Count == 0)
			{
				return null;
			}

			await this.JsonDb.SetAsync(string.Format(Tokens.IndexByUser, queueId, userKey), new List<int> { orderedSessions[0].Id }, ct);
			return orderedSessions[0];
		}

		private async Task<WesActiveSession> GetBestSession(string queueId, string domain, string login, List<int> indexes, CancellationToken ct)
		{
			var sessions = new List<WesActiveSession>(indexes.Count);
			var actualIndexes = new List<int>(indexes.Count);

			foreach (var index in indexes.Distinct())
			{
				// get the session associated with this index
				var session = await this.JsonDb.GetAsync(string.Format(Tokens.SessionById, queueId, index), (WesActiveSession) null, ct);
				if (session == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Index[{index}] for user[{login}] has no attached session, will be removed...");
				}
				else
				{
					sessions.Add(session);
					actualIndexes.Add(index);
				}
			}

			string userKey = EncodeKey(domain, login);
			if (sessions.Count == 1)
			{ // maybe someone didn't clear the indexes or cleared the session

				if (Sioux.IsWarning) Sioux.Warning("Desynchro for user[" + login + "] was only on index side, updating indexes...");

				await this.JsonDb.SetAsync(string.Format(Tokens.IndexByUser, queueId, userKey), actualIndexes, ct);
				return sessions[0];
			}

			// more than 1 session for this user: we keep one and delete the others
			var orderedSessions = sessions.Where(s => s.JobSession == false).OrderByDescending(s => s.LastUsed).ToList();
			if (orderedSessions.Count == 1)
				return orderedSessions[0];
			if (orderedSessions.Count == 0)
				return null;

			if (Sioux.IsWarning) Sioux.Warning("Desynchro for user[" + login + "] was due to several non job sessions, deleting oldest ones");

			for (int i = 1; i < orderedSessions.Count; i++)
			{ // delete old sessions
				var session = orderedSessions[i];
				actualIndexes.Remove(session.Id);

				await this.JsonDb.DeleteAsync(string.Format(Tokens.SessionById, queueId, session.Id), ct);
			}

			await this.JsonDb.SetAsync(string.Format(Tokens.IndexByUser, queueId, userKey), actualIndexes, ct);

			return orderedSessions[0];
		}

		public static string EncodeKey(string domain, string login)
		{
			Contract.NotNullOrEmpty(domain);
			Contract.NotNullOrEmpty(login);
			return domain + ":" + login;
		}
	}
}
