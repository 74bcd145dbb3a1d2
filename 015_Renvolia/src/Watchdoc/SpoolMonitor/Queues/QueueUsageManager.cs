/*
 * Keeps, for each queue, a most-recent-first list of the users who printed to it, stored in a JSON
 * database under the key "<queueId>:Usage". Per-user counters are also recorded through the user
 * settings manager with origin "WES", and read back from there.
 */
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Queues;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.SpoolMonitor.Queues
{
	public class QueueUsageManager
	{

		private static readonly SiouxSink Sioux = new SiouxSink("QUEUE", "QueueUsageManager");

		/// <summary>Horloge interne</summary>
		public IClock Clock { get; }

		public WatchdocContext Context { get; }
		public JsonDatabase JsonDbQueues { get; }
		public UserSettingsManager UserSettingsManager { get; }

		public int NbUsersHistory { get; set; }

		public QueueUsageManager(WatchdocContext context, JsonDatabase jsonDbQueue, UserSettingsManager userSettingsManager, IClock clock = null)
		{
			this.Context = context;
			this.Clock = clock ?? SystemClock.Instance;
			this.JsonDbQueues = jsonDbQueue;
			this.UserSettingsManager = userSettingsManager;
		}


		/// <summary>
		/// Returns without updating anything when the database is offline or the queue id is
		/// unknown, logging a warning in both cases.
		/// </summary>
		public async Task QueueUsed(Token userToken, string queueId, string application, CancellationToken ct)
		{

			var (isOnline, error) = await JsonDbQueues.CheckConnectionAsync(ct);
			if (!isOnline)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot update queue usage counters, jsonDbQueue is not online, error is "+ error + "...");
				return;
			}

			var queue = this.Context.GetQueue(queueId);

			if (queue == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot update queue usage counters, Queue is not exist. QueueId is " + queueId + ".");
				return;
			}

			var now = Clock.GetCurrentInstant();

			// The update keeps the array ordered by last use, capped at queue.NbUser entries. With
			// a cap of 3 and [A,B,C], a new user D trims C and gives [D,A,B]; a repeat by B moves
			// it to the front as [B,A,C] with its count incremented.
			JsonDbQueues.AddOrUpdate<JsonArray>(queueId + ":Usage",
				() =>
				{
					return new JsonArray();
				},
				(arr, created) =>
				{
					QueueUserEntry entry = null;
					//Recreate list sorted by LastDate
					for (int i = 0; i < arr.Count; i++)
					{
						// Users are matched by account only; the first match is removed so it can
						// be reinserted at the front.
						var item = arr.Get<QueueUserEntry>(i);
						if(item!=null && item.UserAccount == userToken.Account)
						{
							entry = item;

							entry.Usages++;
							entry.LastDate = now;
							arr.RemoveAt(i);
							break;
						}
					}
					if (entry == null)
					{
						entry = new QueueUserEntry()
						{
							AliasedDomain = userToken.AliasedDomain,
							AliasedAccount = userToken.AliasedAccount,
							UserAccount = userToken.Account,
							Email = userToken.EMail,
							FullName = userToken.FullName,
							Pseudo = userToken.NickName,

							Usages = 1,
							LastDate = now
						};
					}

					// Trims from the tail until one slot remains under the cap, leaving room for
					// the insert below.
					while (arr.Count >= queue.NbUser)
					{
						arr.RemoveAt(arr.Count - 1);
					}

					arr.Insert(0, JsonObject.FromObject(entry));
				},
				ct);

			// The per-user counter is written separately from the queue list, using the same
			// timestamp.
			await this.UserSettingsManager.RegisterQueueUsage(userToken, new UserSettingsManager.UsageRecord() { QueueId = queueId, Application = application, Date = now, Origin = "WES", Delta = 1 }, ct);
		}


		/// <summary>
		/// Reads the same array that QueueUsed maintains, deserialized as a list in stored order.
		/// </summary>
		public Task<List<QueueUserEntry>> GetLastUsersForQueue(string queueId, CancellationToken ct)
		{
			return this.JsonDbQueues.GetAsync<List<QueueUserEntry>>(queueId + ":Usage", ct);
		}

		public Task ClearUsageForQueue(string queueId, CancellationToken ct)
		{
			return this.JsonDbQueues.DeleteAsync(queueId + ":Usage", ct);
		}

		/// <summary>
		/// Returns null if the user has no "WES" usage or no "Queues" object.
		/// </summary>
		public async Task<List<UserQueueEntry>> GetQueueUsageForUser(Token userToken, CancellationToken ct)
		{
			var usage = await this.UserSettingsManager.GetQueueUsageFromOrigin(userToken, "WES", ct);
			if (usage == null)
				return null;
			var queues = usage.GetObject("Queues");
			if (queues == null)
				return null;

			var results = new List<UserQueueEntry>();
			foreach (var p in queues)
			{
				var obj = p.Value.AsObject();
				var stats = obj.GetObject("Usage");
				var job = new UserQueueEntry
				{
					QueueId = p.Key,
					LastUsage = obj.Get<Instant>("LastUsed"),
					Usages = stats?.OrderByDescending((kvp) => 
					{
						// we expect integer keys, but make sure this doesn't break
						return int.TryParse(kvp.Key, out var a) ? a : 0;
					}).First().Value.As<int>() ?? 0,
				};
				results.Add(job);
			}
			return results;
		}
	}

	/// <summary>
	/// One element of a queue's usage array, holding the user's identity from the token plus their
	/// use count and last use time.
	/// </summary>
	public class QueueUserEntry
	{
		public string UserAccount { get; set; }
		public string AliasedAccount { get; set; }
		public string AliasedDomain { get; set; }
		public string Email { get; set; }
		public string FullName { get; set; }

		public string Pseudo { get; set; }
		public NodaTime.Instant LastDate { get; set; }
		public int Usages { get; set; }
	}
	/// <summary>
	/// One queue in a user's usage summary, built by GetQueueUsageForUser.
	/// </summary>
	public class UserQueueEntry
	{
		public string QueueId { get; set; }
		public NodaTime.Instant LastUsage { get; set; }
		public int Usages { get; set; }
	}

}
