/*
 * Persists the spooler's queue list and each queue's configuration in a JsonDatabase named
 * "Spooler". Queue ids live in a list under the "Queues" key. Each queue's QueueInfos (its id plus
 * SpoolingQueueConfig) is stored under "Queues:{id}:Infos". The tickets of a queue are kept by
 * JsonDbSpoolingQueueSerializer under their own key in the same database. A constructor opens the
 * database, Init compares the stored schema version and wipes everything on a mismatch, and the
 * other methods read or update the list and the info records. The serializer disposes the database
 * when it is disposed.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.Serialization
{
	public class JsonDbSpoolerSerializer : ISpoolerSerialiser
	{
		/// <summary>DO NOT FORGET TO INCREASE WHEN CHANGING MODEL!!</summary>
		public static readonly int DbVersion = 2;

		private static readonly SiouxSink Sioux = new SiouxSink("SPLR", nameof(JsonDbSpoolerSerializer));

		public static class Tokens
		{
			public const string DbName = "Spooler";

			public const string Queues = "Queues";

			public const string Version = "Version";

			/// <summary>
			/// Format for a queue's info key: queue id "Q1" gives "Queues:Q1:Infos".
			/// </summary>
			public static string QueueInfos = "Queues:{0}:Infos";
		}


		public JsonDatabase Database { get; }

		public IClock Clock { get; }

		/// <summary>
		/// Opens a database at path, or an empty in-memory one when inMemory is set. It writes
		/// compact JSON with enums as strings and uses resolver as the default type resolver; clock
		/// is only stored.
		/// </summary>
		public JsonDbSpoolerSerializer(string path, IClock clock = null, bool inMemory = false, ICrystalJsonTypeResolver resolver = null)
		{
			// A null or empty path falls back to "%data%", which PathEnv.MapPath resolves in the
			// next step like any other path.
			if (string.IsNullOrEmpty(path)) path = @"%data%";
			this.Clock = clock;
			path = PathEnv.MapPath(path);

			JsonDbConfiguration settings;
			if (!inMemory)
				settings = JsonDbDiskConfiguration.FromPath(path, false);
			else
				settings = JsonDbMemoryConfiguration.Empty();

			settings.DefaultResolver = resolver;
			settings.JsonSettings = CrystalJsonSettings.JsonCompact.WithEnumAsStrings();

			JsonDatabase db = null;
			try
			{
				db = new JsonDatabase(Tokens.DbName, settings);
				db.Open();
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				// If the database was constructed but Open failed, it is disposed before the error
				// is logged and rethrown. Fatal errors bypass this handler entirely.
				db?.Dispose();
				if (Sioux.IsError) Sioux.Error("could not open jsonDb", ex);
				throw;
			}

			this.Database = db;
		}

		/// <summary>
		/// Wraps an existing database and opens it. On failure the database is not disposed here,
		/// so the caller still holds it. On success Dispose on this serializer will dispose it.
		/// </summary>
		public JsonDbSpoolerSerializer(JsonDatabase db, IClock clock = null)
		{
			Contract.NotNull(db, nameof(db));

			try
			{
				db.Open();
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("could not open jsonDb", ex);
				throw;
			}

			this.Clock = clock;
			this.Database = db;
		}

		public async Task Init(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			// A missing Version key yields -1, which never equals DbVersion, so a new or empty
			// database also goes through the delete step.
			var existingVersion = await this.Database.GetAsync<int>(Tokens.Version, -1, ct: ct);
			if (existingVersion != DbVersion)
			{
				if (Sioux.IsWarning) Sioux.Warning($"{existingVersion} detected in base when this component uses {DbVersion}... deleting everything...");
				await this.Database.DeleteEverythingAsync(everyDataWillBeLostForever: true, ct: ct);
			}
		}

		/// <summary>
		/// Erases every key at once: the queue list, all info records and all ticket lists.
		/// </summary>
		public Task ClearAll(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			if (Sioux.IsWarning) Sioux.Warning($"SpoolerSerializer.ClearAll called!");
			return this.Database.DeleteEverythingAsync(everyDataWillBeLostForever: true, ct: ct);
		}

		public async Task<ISpoolingQueueSerializer> GetOrCreateQueueSerializer(string id, SpoolingQueueConfig config, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			Contract.NotNull(config, nameof(config));

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			//check if the queue exists
			if (!await this.Database.ListContainsAsync<string>("Queues", (s) => s == id, ct: ct))
			{
				// A new id is appended to the list and gets an info record. For an id already
				// listed, the stored config is left unchanged, yet the returned serializer uses
				// the config passed in.
				await this.Database.ListAddAsync("Queues", id, ct: ct);
				await this.Database.SetAsync(string.Format(Tokens.QueueInfos, id), new QueueInfos() { QueueId = id, Config = config }, ct: ct);
			}

			return new JsonDbSpoolingQueueSerializer(id, config, this.Database);
		}

		/// <summary>
		/// Builds one serializer per listed id. Ids whose info record is missing, has no config or
		/// fails IsValid are skipped, so the result can be shorter than the list. An absent or
		/// empty list gives an empty result.
		/// </summary>
		public async Task<List<(QueueInfos info, ISpoolingQueueSerializer serialiser)>> GetAllQueues(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			var queueids = await this.Database.ListEnumAsync<string>("Queues", ct: ct);

			var res = new List<(QueueInfos, ISpoolingQueueSerializer)>();

			if (queueids == null || queueids.Count == 0)
			{
				return res;
			}

			foreach (var queueid in queueids)
			{
				var queueInfos = await this.Database.GetAsync<QueueInfos>(string.Format(Tokens.QueueInfos, queueid), ct: ct);
				if (queueInfos?.Config != null)
				{
					if (queueInfos.Config.IsValid())
					{
						// The serializer is built from the stored QueueId, not from the list
						// entry.
						res.Add((queueInfos, new JsonDbSpoolingQueueSerializer(queueInfos.QueueId, queueInfos.Config, this.Database)));
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Upserts: an unknown id is also appended to the queue list, and in both branches the info
		/// record is replaced by a new one holding config.
		/// </summary>
		public async Task UpdateQueueConfig(string queueId, SpoolingQueueConfig config, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNull(config, nameof(config));

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			if (!await this.Database.ListContainsAsync<string>("Queues", (s) => s == queueId, ct: ct))
			{
				await this.Database.ListAddAsync("Queues", queueId, ct: ct);
				await this.Database.SetAsync(string.Format(Tokens.QueueInfos, queueId), new QueueInfos() { QueueId = queueId, Config = config }, ct: ct);
			}
			else
			{
				await this.Database.SetAsync(string.Format(Tokens.QueueInfos, queueId), new QueueInfos() { QueueId = queueId, Config = config }, ct: ct);
			}
		}

		public async Task DeleteQueue(string queueId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			//remove from  queues list
			var queues = await this.Database.GetAsync<List<string>>(Tokens.Queues, ct: ct);
			// Finds the index of the first entry equal to queueId. found stays false when the list
			// is absent or lacks the id, and then nothing is removed from the list.
			int i = 0;
			bool found = false;
			if (queues != null)
			{
				for (; i < queues.Count; ++i)
				{
					if (queues[i] == queueId)
					{
						found = true;
						break;
					}
				}
			}
			if (found)
			{
				// Only that first matching position is removed.
				await this.Database.ListRemoveAtAsync(Tokens.Queues, i, ct: ct);
			}

			//remove the queue from this database
			var infos = await this.Database.DeleteAndReturnAsync<QueueInfos>(string.Format(Tokens.QueueInfos, queueId), null, ct: ct);

			// The info record is deleted even when the id was not in the list. Without a record,
			// the queue's ticket list key is left untouched.
			if (infos == null)
			{
				// no infos, not need to delete everything in queue since it probably does not exists...
				return;
			}

			// A temporary queue serializer derives the ticket key from the stored QueueId and
			// deletes it.
			var queue = new JsonDbSpoolingQueueSerializer(infos.QueueId, infos.Config, this.Database);
			await queue.RemoveEverythingAsync(ct);
		}

		/// <summary>
		/// Also disposes a database handed to the second constructor.
		/// </summary>
		public void Dispose()
		{
			this.Database.Dispose();
		}


	}

	/// <summary>
	/// Stored value for one queue: its id and config, read back by GetAllQueues and DeleteQueue.
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(QueueId) + "}")]
	public sealed class QueueInfos
	{
		public string QueueId { get; set; }

		public SpoolingQueueConfig Config { get; set; }
	}

}
