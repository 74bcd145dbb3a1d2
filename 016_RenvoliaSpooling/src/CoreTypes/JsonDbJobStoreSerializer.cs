/*
 * Keeps spool job records in a key-value JSON database, one record per job under a key built from
 * its queue id and job id, plus a marker key per queue so that queues can be listed later. Init
 * opens the database through OpenAsync. Creation methods write the job record first and the queue
 * marker second. Status changes go through AddOrUpdateAsync with a factory that yields null; when
 * the record had to be created, the update lambda returns false and leaves the fields alone.
 * ChunkedJob turns a stored record into one whose delegates read content through a data manager,
 * either straight from the job's data or through an edition overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Data.JsonDb;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Spooling.CoreTypes
{
	/// <summary>
	/// Maps job lifecycle operations (create, mark chunk written, finish, error, move, remove) onto
	/// key-value calls against JsonDb.
	/// </summary>
	public class JsonDbJobStoreSerializer
	{
		public JsonDatabase JsonDb { get; }

		public JsonDbJobStoreSerializer(JsonDatabase jsonDb)
		{
			this.JsonDb = jsonDb;
		}
		public static class Keys
		{
			/// <summary>
			/// Filled as queue then job: queue "q1" and job "42" give "Jobs:q1:42".
			/// </summary>
			public static readonly string JobKey = "Jobs:{0}:{1}";
			/// <summary>
			/// Wildcard pattern for EnumKeys; callers format each enumerated value back into JobKey
			/// as the bare job id.
			/// </summary>
			public static readonly string JobsForQueue = "Jobs:{0}:*";
			public static readonly string Queues = "Queues:*";
			/// <summary>
			/// Stored with the value true; only enumeration through the Queues pattern reads these
			/// keys, and removing jobs never deletes them.
			/// </summary>
			public static readonly string QueueKey = "Queues:{0}";
		}


		public Task Init(CancellationToken ct)
		{
			return JsonDb.OpenAsync(ct);
		}

		/// <summary>
		/// Creates a record in Created status with no station or editions id, overwriting any
		/// record already under the same key.
		/// </summary>
		public async Task<StoredChunkedJob> BeginFile(string id, string queueId, string userId, string title, string originalJobSource, string originalJobId, long? size, JsonObject metadata, Instant date, CancellationToken ct)
		{
			var job = new StoredChunkedJob
			{
				Id = id,
				QueueId = queueId,
				UserId = userId,
				Title = title,
				OriginalJobSource = originalJobSource,
				OriginalJobId = originalJobId,
				Status = ChunkedJobStatus.Created,
				SpoolSize = size,
				Metadata = metadata,
				LastWriteDate = date
			};
			await JsonDb.SetAsync(String.Format(Keys.JobKey, queueId, id), job, ct);
			await JsonDb.SetAsync(String.Format(Keys.QueueKey, queueId), true, ct);
			return job;
		}

		public Task<bool> SetChunkWriten(string jobId, string queueId, long fileSize, Instant date, CancellationToken ct)
		{
			// The factory returns null, so a job id not already stored reaches the lambda with
			// created set to true and the call reports false.
			return JsonDb.AddOrUpdateAsync<StoredChunkedJob, bool>(String.Format(Keys.JobKey, queueId, jobId),
											() => { return null; },
											(job, created) =>
											{
												if (created)
												{
													return false;
												}
												// Replaces the size with fileSize rather than adding
												// to it, so callers pass the running total written
												// so far.
												job.SpoolSize = fileSize;
												job.LastWriteDate = date;
												job.Status = ChunkedJobStatus.Partial;
												return true;
											}, ct);
		}
		/// <summary>
		/// Marks the job Complete and refreshes its date, leaving the size from the last chunk
		/// untouched; returns false when no record was found.
		/// </summary>
		public Task<bool> SetJobFinished(string jobId, string queueId, Instant date, CancellationToken ct)
		{
			return JsonDb.AddOrUpdateAsync<StoredChunkedJob, bool>(String.Format(Keys.JobKey, queueId, jobId),
											() => { return null; },
											(job, created) =>
											{
												if (created)
												{
													return false;
												}
												job.LastWriteDate = date;
												job.Status = ChunkedJobStatus.Complete;

												return true;
											}, ct);
		}


		/// <summary>
		/// Like BeginFile but also records station and editions id, and defaults the status to
		/// Complete unless one is given.
		/// </summary>
		public async Task<StoredChunkedJob> AddJobAsync(string jobId, string queueId, string userId, string title, string originalJobSource, string originalJobId, string station, Instant date, long? size, string editsId, JsonObject metadata, CancellationToken ct, ChunkedJobStatus? status = null)
		{
			var job = new StoredChunkedJob
			{
				Id = jobId,
				EditionsId = editsId,
				QueueId = queueId,
				UserId = userId,
				Title = title,
				OriginalJobSource = originalJobSource,
				OriginalJobId = originalJobId,
				Station = station,
				Status = status ?? ChunkedJobStatus.Complete,
				SpoolSize = size,
				Metadata = metadata,
				LastWriteDate = date
			};
			await JsonDb.SetAsync(string.Format(Keys.JobKey, queueId, jobId), job, ct);
			await JsonDb.SetAsync(String.Format(Keys.QueueKey, queueId), true, ct);
			return job;
		}

		/// <summary>
		/// Synchronous variant; it takes no editions id, so EditionsId stays null on the stored
		/// record.
		/// </summary>
		public StoredChunkedJob AddJob(string jobId, string queueId, string userId, string title, string originalJobSource, string originalJobId, string station, Instant date, long? size, JsonObject metadata, ChunkedJobStatus? status = null)
		{
			var job = new StoredChunkedJob
			{
				Id = jobId,
				QueueId = queueId,
				UserId = userId,
				Title = title,
				OriginalJobSource = originalJobSource,
				OriginalJobId = originalJobId,
				Status = status ?? ChunkedJobStatus.Complete,
				SpoolSize = size,
				Metadata = metadata,
				Station = station,
				LastWriteDate = date
			};
			JsonDb.Set(string.Format(Keys.JobKey, queueId, jobId), job);
			JsonDb.Set(String.Format(Keys.QueueKey, queueId), true);
			return job;
		}

		public Task SetJobError(string jobId, string queueId, Exception error, Instant date, CancellationToken ct)
		{
			// Only the exception message is stored; type and stack trace are not kept.
			return SetJobError(jobId, queueId, error.Message, date, ct);
		}

		public Task SetJobError(string jobId, string queueId, string message, Instant date, CancellationToken ct)
		{
			// Sets Error status and the message; the returned task carries the bool but the
			// signature hides it.
			return JsonDb.AddOrUpdateAsync<StoredChunkedJob, bool>(string.Format(Keys.JobKey, queueId, jobId),
											() => { return null; },
											(job, created) =>
											{
												if (created)
												{
													return false;
												}
												job.LastWriteDate = date;
												job.Status = ChunkedJobStatus.Error;
												job.Error = message;
												return true;
											}, ct);
		}

		public Task<StoredChunkedJob> GetJob(string jobId, string queueId, CancellationToken ct)
		{
			return JsonDb.GetAsync<StoredChunkedJob>(string.Format(Keys.JobKey, queueId, jobId), null, ct);
		}

		public StoredChunkedJob GetJob(string jobId, string queueId)
		{
			return JsonDb.Get<StoredChunkedJob>(string.Format(Keys.JobKey, queueId, jobId), null);
		}

		public async Task<(List<StoredChunkedJob> results, List<(string id, string queue)> unknown)> GetJobs(List<(string id, string queue)> ids, CancellationToken ct)
		{
			// Task.WhenAll keeps input order, so jobs[i] belongs to ids[i]; for ids
			// [("a","q"),("b","q")] with only "a" stored, results holds a's record and unknown
			// holds ("b","q").
			var jobs = await Task.WhenAll(ids.Select(t => JsonDb.GetAsync<StoredChunkedJob>(String.Format(Keys.JobKey, t.queue, t.id), null, ct))).ConfigureAwait(false);
			var results = new List<StoredChunkedJob>();
			var unknown = new List<(string id, string queue)>();
			for (int i = 0; i < jobs.Length; i++)
			{
				var job = jobs[i];
				if (job != null)
					results.Add(job);
				else
					unknown.Add(ids[i]);
			}
			return (results, unknown);
		}

		public async Task<List<StoredChunkedJob>> GetJobsForQueueAsync(string queueId, Func<StoredChunkedJob, bool> selector, CancellationToken ct)
		{
			// Lists the queue's job ids, then fetches every record in parallel before applying the
			// optional selector.
			var jobs = await Task.WhenAll((await JsonDb.EnumKeysAsync(String.Format(Keys.JobsForQueue, queueId), ct))
				.Select(id => JsonDb.GetAsync<StoredChunkedJob>(string.Format(Keys.JobKey, queueId, id), null, ct))).ConfigureAwait(false);
			if (selector != null)
				return jobs.Where(selector).ToList();
			return jobs.ToList();
		}

		public List<StoredChunkedJob> GetJobsForQueue(string queueId, Func<StoredChunkedJob, bool> selector)
		{
			// Synchronous variant; records are loaded lazily and read only when ToList runs.
			var jobs = JsonDb.EnumKeys(String.Format(Keys.JobsForQueue, queueId)).Select(key => JsonDb.Get<StoredChunkedJob>(String.Format(Keys.JobKey, queueId, key), default(CancellationToken)));
			if (selector != null)
				return jobs.Where(selector).ToList();
			return jobs.ToList();
		}

		/// <summary>
		/// Same queue: updates in place, and the callback runs inside AddOrUpdateAsync. Different
		/// queue: deletes from the old key, applies update, then writes under the new key and marks
		/// the new queue. QueueId on the record changes only if update sets it.
		/// </summary>
		public async Task<StoredChunkedJob> UpdateJob(string jobId, string originalQueueId, string newQueueId, Action<StoredChunkedJob> update, CancellationToken ct)
		{
			if (originalQueueId == newQueueId)
			{
				return await JsonDb.AddOrUpdateAsync<StoredChunkedJob, StoredChunkedJob>(string.Format(Keys.JobKey, originalQueueId, jobId),
										  () => { return null; },
										  (j, created) =>
										  {
											  // A missing job yields null, and update is never
											  // called.
											  if (created || j == null)
												  return null;
											  update(j);
											  return j;
										  }, ct);
			}

			// The delete happens before the new write, so a failure in update or in SetAsync
			// leaves the job stored under neither queue.
			var job = await JsonDb.DeleteAndReturnAsync<StoredChunkedJob>(string.Format(Keys.JobKey, originalQueueId, jobId), null, ct);
			if (job == null)
				return null;
			update(job);
			await JsonDb.SetAsync(string.Format(Keys.JobKey, newQueueId, jobId), job, ct);
			await JsonDb.SetAsync(String.Format(Keys.QueueKey, newQueueId), true, ct);
			return job;
		}

		public Task<StoredChunkedJob> RemoveJobAsync(string jobId, string queueId, CancellationToken ct)
		{
			return JsonDb.DeleteAndReturnAsync<StoredChunkedJob>(string.Format(Keys.JobKey, queueId, jobId), null, ct);
		}

		public StoredChunkedJob RemoveJob(string jobId, string queueId)
		{
			return JsonDb.DeleteAndReturn<StoredChunkedJob>(string.Format(Keys.JobKey, queueId, jobId), null);
		}

		/// <summary>
		/// Runs the per-queue removal over every marked queue in parallel and flattens the removed
		/// ids, which include editions ids.
		/// </summary>
		public async Task<List<string>> RemoveJobsWhen(Func<StoredChunkedJob, bool> selector, CancellationToken ct)
		{
			var queues = await EnumQueues(ct);
			var jobids = await Task.WhenAll(queues.Select(q => RemoveJobsForQueueWhen(q, selector, ct)));
			return jobids.SelectMany(lis => lis).ToList();
		}

		public Task<List<string>> RemoveAllJobs(CancellationToken ct)
		{
			// A null selector removes every job in every marked queue.
			return RemoveJobsWhen(null, ct);
		}

		public async Task<List<string>> RemoveJobsForQueueWhen(string queueId, Func<StoredChunkedJob, bool> selector, CancellationToken ct)
		{
			var jobs = await JsonDb.EnumKeysAsync(String.Format(Keys.JobsForQueue, queueId), ct);
			if (selector == null)
			{
				// Without a selector every key is deleted; records are read back as ChunkedJob,
				// and keys already gone yield null and are skipped.
				var jids = await Task.WhenAll(jobs.Select(j => JsonDb.DeleteAndReturnAsync<ChunkedJob>(String.Format(Keys.JobKey, queueId, j), null, ct)));
				// Each removed job contributes its id and, if set, its editions id: job "7" with
				// EditionsId "e7" gives ["7","e7"].
				return jids.Where(cj => cj != null).SelectMany(cj => String.IsNullOrEmpty(cj.EditionsId)
										? new string[] { cj.Id }
										: new string[] { cj.Id, cj.EditionsId }).ToList();
			}
			else
			{
				// With a selector each record is loaded, tested, and deleted only on a match.
				var jids = (await Task.WhenAll(jobs.Select(async j =>
				{
					var job = await JsonDb.GetAsync<StoredChunkedJob>(String.Format(Keys.JobKey, queueId, j), null, ct);
					if (job != null && selector(job))
					{
						await JsonDb.DeleteAsync(String.Format(Keys.JobKey, queueId, j), ct);
						if (!String.IsNullOrEmpty(job.EditionsId))
							return new string[] { job.Id, job.EditionsId };
						return new string[] { job.Id };
					}
					// Non-matching or missing jobs yield a pair of nulls, which the filter below
					// drops.
					return new string[] { null, null };
				})));
				return jids.SelectMany(v => v).Where(j => !String.IsNullOrEmpty(j)).ToList();

			}
		}

		public Task<List<string>> EnumQueues(CancellationToken ct)
		{
			// Values are used directly as queue ids by RemoveJobsWhen.
			return JsonDb.EnumKeysAsync(Keys.Queues, ct);
		}


	}

	public sealed class ChunkedJob : StoredChunkedJob
	{
		/// <summary>
		/// Built by FromStoredJob; without an editions id it opens the job's data with no edition
		/// record.
		/// </summary>
		public Func<HAL.FileAccess.NoWriteEditableFile> GetEditableFile { get; set; }

		public static ChunkedJob FromStoredJob(StoredChunkedJob job, Crypto.IDataManager manager)
		{
			// A null input gives a null result, so a lookup that missed can be passed straight in.
			if (job == null)
				return null;

			Func<Stream> getReadStream;
			Func<long, int, CancellationToken, Task<Slice>> read;
			Func<HAL.FileAccess.NoWriteEditableFile> geteditable;

			// With no editions id, all three delegates go straight to the manager using the job
			// id.
			if (String.IsNullOrEmpty(job.EditionsId))
			{
				getReadStream = () => manager.GetReadStream(job.Id);
				read = (offset, count, ct) => manager.ReadAsync(job.Id, offset, count, ct);
				geteditable = () => manager.GetEditableFile(job.Id, null);
			}
			else
			{
				// With an editions id, the blob under that id is deserialized into an edition
				// record, which is applied over the job's data to build the editable file. The
				// stream wraps that file, and the source blob is closed first.
				getReadStream = () =>
				{
					HAL.FileAccess.NoWriteEditableFile edit;
					using (var stream = manager.GetReadStream(job.EditionsId))
					{
						var sedit = HAL.FileAccess.SerializableNWE.Deserialize(stream);
						edit = manager.GetEditableFile(job.Id, sedit);
					}
					return new FinishingEdition.SpoolEdition.FileAccess.NWEFReadOnlyStream(edit, true);

				};
				// Rebuilds the edition on every call and reads synchronously into a new buffer of
				// count bytes, returning an already completed task; ct is not consulted.
				read = (offset, count, ct) =>
				{
					using (var stream = manager.GetReadStream(job.EditionsId))
					{
						var sedit = HAL.FileAccess.SerializableNWE.Deserialize(stream);
						using (var edit = manager.GetEditableFile(job.Id, sedit))
						{
							var buff = new byte[count];
							edit.ReadBytes(buff, offset, count, 0);
							return Task.FromResult(buff.AsSlice());
						}
					}
				};
				// The caller receives the editable file and is responsible for disposing it.
				geteditable = () =>
				{
					using (var stream = manager.GetReadStream(job.EditionsId))
					{
						var edit = HAL.FileAccess.SerializableNWE.Deserialize(stream);
						return manager.GetEditableFile(job.Id, edit);
					}
				};
			}

			// Copies every stored field and attaches the three delegates.
			return new ChunkedJob
			{
				Id = job.Id,
				EditionsId = job.EditionsId,
				UserId = job.UserId,
				QueueId = job.QueueId,
				OriginalJobSource = job.OriginalJobSource,
				OriginalJobId = job.OriginalJobId,
				Station = job.Station,
				Title = job.Title,
				Metadata = job.Metadata,
				Status = job.Status,
				SpoolSize = job.SpoolSize,
				LastWriteDate = job.LastWriteDate,
				Error = job.Error,
				GetReadStream = getReadStream,
				Read = read,
				GetEditableFile = geteditable
			};
		}
	}

	/// <summary>
	/// Plain record persisted in JsonDb; GetReadStream and Read are populated only on ChunkedJob
	/// instances built by FromStoredJob.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Id={Id}, Queue={QueueId}, User={UserId}, Title={Title}")]
	public class StoredChunkedJob
	{
		public string Id { get; set; }
		public string EditionsId { get; set; }
		public string UserId { get; set; }
		public string QueueId { get; set; }
		public string OriginalJobSource { get; set; }
		public string OriginalJobId { get; set; }
		public string Title { get; set; }
		public string Station { get; set; }
		public JsonObject Metadata { get; set; }
		public ChunkedJobStatus Status { get; set; }
		public Func<Stream> GetReadStream { get; set; }
		public Func<long, int, CancellationToken, Task<Slice>> Read { get; set; }
		/// <summary>
		/// Nullable; BeginFile and AddJob pass their size through, and SetChunkWriten replaces it
		/// with the latest file size.
		/// </summary>
		public long? SpoolSize { get; set; }
		public Instant LastWriteDate { get; set; }
		public string Error { get; set; }
	}
}
