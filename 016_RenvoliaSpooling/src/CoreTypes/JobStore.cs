using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Renvolia.Crypto;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.HAL.FileAccess;
using Renvolia.Memory;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.Spooling.CoreTypes
{
	/// <summary>Management object in charge of storing job and byte chunks</summary>
	public class JobStore
	{
		static readonly SiouxSink Sioux = new("SPLR", nameof(JobStore));

		bool m_initialized;

		/// <summary>Files store on disk</summary>
		public IDataManager FileStore { get; }

		/// <summary>Serializer of job definitions</summary>
		public JsonDbJobStoreSerializer Serializer { get; }

		/// <summary>Reference clock</summary>
		public IClock Clock { get; }

		/// <summary>Create a new job store, which with store jobs files in a folder, and jobs definitions in a jsondb store</summary>
		/// <param name="fileStore">Files store</param>
		/// <param name="serializer">Serializer of job definitions</param>
		/// <param name="clock">Rference clock (default is NodaTime.SystemClock.Instance)</param>
		/// <exception cref="ArgumentNullException"><paramref name="fileStore"/> ou <paramref name="serializer"/> sont null.</exception>
		public JobStore(IDataManager fileStore, JsonDbJobStoreSerializer serializer, IClock? clock = null)
		{
			Contract.NotNull(fileStore, nameof(fileStore));
			Contract.NotNull(serializer, nameof(serializer));

			this.FileStore = fileStore;
			this.Serializer = serializer;
			// The clock sets every LastWriteDate and the idle cutoff in RemovePartialJobsAsync, so
			// an injected clock controls both.
			this.Clock = clock ?? SystemClock.Instance;
		}

		/// <summary>Initialize the job basoe</summary>
		/// <param name="ct">Cancellation token</param>
		public async Task Init(CancellationToken ct)
		{
			// m_initialized is set only after both inits succeed. If either throws, every other
			// member keeps throwing InvalidOperationException.
			await this.Serializer.Init(ct);
			this.FileStore.Init();
			m_initialized = true;
		}

		/// <summary>Create a new chunked job and prepare space to store chunks</summary>
		/// <param name="queueId">Queue where the job will be stored</param>
		/// <param name="userId">User who created the job</param>
		/// <param name="jobId">Identifier of the job or null if we generate a new one</param>
		/// <param name="size">Expected size of the document or null if unknown</param>
		/// <param name="metadata">Document details, containing document statistics, and other information used to process the document</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<ChunkedJob> CreateNewJobAsync(string queueId, string userId, string? title, string? jobId, string? originalJobSource, string? originalJobId, long? size, JsonObject? metadata, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first");
			}

			// A null size makes the lifted comparison false, and so does a size of 0 or less. The
			// free-space check is then skipped, so jobs of unknown size are always accepted here.
			if (size > 0 && !this.FileStore.CanStoreFile(size.Value))
			{
				throw new InvalidOperationException($"Cannot store file of {size:N0} bytes because there is not enough free space on disk");
			}

			// A caller-supplied id is used as given. This method does no existence check, unlike
			// the AddJob overloads.
			if (jobId is null) jobId = Guid.NewGuid().ToString();

			// Creates an empty spool file (null stream) under the job id before the record exists.
			// If BeginFile then fails, that file stays behind until a later add with the same id
			// finds and deletes it as an orphan.
			await this.FileStore.CreateFromStreamAsync(null, jobId, ct);

			// The creation instant becomes the first last-write date, which is what the idle purge
			// measures from.
			var storedJob = await this.Serializer.BeginFile(jobId, queueId, userId, title, originalJobSource, originalJobId, size: size, metadata: metadata, date: this.Clock.GetCurrentInstant(), ct: ct);

			return ChunkedJob.FromStoredJob(storedJob, this.FileStore);
		}

		/// <summary>Upload a chunk of data for a specific job</summary>
		/// <param name="jobId">Identifier of the job already created</param>
		/// <param name="queueId">Queue containing the job</param>
		/// <param name="offset">Expected offset of end of current file (for each chunk...)</param>
		/// <param name="content">Content of the chunk (size should be less than or equal to the advertised max size)</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>New size of the document/</returns>
		public async Task<long> UploadChunkAsync(string jobId, string queueId, long offset, Slice content, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}

			// Jobs are looked up by the pair (jobId, queueId). The same id in another queue is not
			// found.
			var job = await this.Serializer.GetJob(jobId, queueId, ct);
			if (job == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot upload chunk on Job[{jobId}] job does not exists...");
				throw new InvalidOperationException("Job does not exists");
			}

			var current = await this.FileStore.GetFileDescriptorAsync(jobId, ct);
			if (current.HasValue && current.Value.FileSize != offset)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot upload chunk on Job[{jobId}]: offset {offset:N0} does not match current size {current.Value.FileSize:N0}");
				throw new InvalidOperationException($"Chunk offset {offset:N0} does not match current size {current.Value.FileSize:N0}");
			}

			try
			{
			using (var s = new SliceStream(content))
			{
				// Returns the new total file size. A false success is turned into an exception, so
				// the catch below handles it.
				var (success, newFileSize) = await this.FileStore.AppendAsync(jobId, s, ct);
				if (!success)
				{
					throw new InvalidOperationException("Failed to append chunk to file.");
				}

				// Runs only after the bytes are on disk. If it fails, the catch below marks the
				// job as Error even though the chunk was written.
				await this.Serializer.SetChunkWriten(jobId, queueId, newFileSize, this.Clock.GetCurrentInstant(), ct);
				return newFileSize;
			}
			}
			catch (Exception x)
			{ // failed to append at end of file: mostly I/O issues...
				// This also catches the exception thrown above for a failed append, so every
				// failure flags the job as Error before rethrowing. If SetJobError itself throws,
				// that exception propagates instead of the original one.
				Sioux.Error($"Failed to store upload chunk of {content.Count} bytes for Job[{jobId}]: [{TypeHelper.GetFriendlyName(x.GetType())}] {x.Message}");
				// flag job as in Error
				await this.Serializer.SetJobError(jobId, queueId, x, this.Clock.GetCurrentInstant(), ct);
				throw;
			}
		}

		/// <summary>Set a job as finished</summary>
		/// <param name="jobId">Identifier of the job</param>
		/// <param name="queueId">Queue containing the job</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<ChunkedJob> FinishJobAsync(string jobId, string queueId, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}
			var job = await this.Serializer.GetJob(jobId, queueId, ct);

			if (job == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot set Job[{jobId}] finished, job does not exists...");
				throw new InvalidOperationException("Job does not exists");
			}

			// Finishing needs the spool file to still exist. Without it, the job is flagged Error
			// with "FileIsMissing" and the call throws.
			var fi = await this.FileStore.GetFileDescriptorAsync(jobId, ct);
			if (!fi.HasValue) // hum... no file, ohoh...
			{	// flag job as failed
				await this.Serializer.SetJobError(jobId, queueId, "FileIsMissing", this.Clock.GetCurrentInstant(), ct);
				throw new InvalidOperationException($"Cannot complete upload of Job[{jobId}] because : spool file '{job.Id}' is not there anymore.");
			}

			await this.Serializer.SetJobFinished(jobId, queueId, this.Clock.GetCurrentInstant(), ct);
			// Built from the record read above, before SetJobFinished ran.
			return ChunkedJob.FromStoredJob(job, this.FileStore);
		}

		/// <summary>Add existing job on disk to the job store</summary>
		/// <param name="ticket">Spool ticket</param>
		/// <param name="queueId">Identifier of the new queue</param>
		/// <param name="editions">Optional editions</param>
		/// <param name="status">Options status for the job (Queued by default)</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<ChunkedJob> AddJobAsync(SpoolTicket ticket, string queueId, SerializableNWE? editions, CancellationToken ct, ChunkedJobStatus? status = null)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}
			if (ticket.Source != DocumentSource.FileOnDisk)
			{
				throw new NotSupportedException($"cannot import jobs from {ticket.Source} into jobstore");
			}

			// Besides the lookup, this deletes any orphan spool file with the same id.
			if (await CheckJobExistsAsync(ticket.Id, queueId, ct))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot add job[{ticket.Id}] to queue[{queueId}] job already exists...");
				throw new InvalidOperationException($"job already exists");
			}

			string? editsId = null;

			FileDescriptor? fi;
			try
			{
				// FileOnDisk tickets are assumed to carry a path.
				fi = await this.FileStore.CreateFromFileAsync(ticket.FilePath!, ticket.Id, ct);
				if (editions != null)
				{
					using (var stream = new MemoryStream())
					{
						editions.SerializeTo(stream);
						stream.Seek(0, SeekOrigin.Begin);
						// The store generates the edits file id. The job keeps it as EditionsId.
						var editsFileId = await this.FileStore.CreateAsync(stream, ct);
						editsId = editsFileId;
					}
				}
			}
			catch (Exception ex)
			{	// most probably a disk problem, so best not to wait to free space
				if (Sioux.IsWarning) Sioux.Warning($"Could not create new job, deleting created file..., Exception occured {ex}");
				// Only the spool file named ticket.Id is deleted here. If this delete throws, that
				// exception propagates in place of the original one.
				await this.FileStore.DeleteAsync(ticket.Id, ct);
				throw;
			}

			// The create call can return no descriptor without throwing, and that case is treated
			// as a failure.
			if (!fi.HasValue)
			{	// got no file object to continue...
				if (Sioux.IsWarning) Sioux.Warning($"Could not store file for job[{ticket.Id}], unknown error...");
				throw new InvalidOperationException($"Could not store file for job[{ticket.Id}], unknown error...");
			}

			// Keeps a snapshot of the ticket as metadata. Source is rewritten to JobStore and
			// FilePath cleared, because the document now lives in the store under the job id.
			var metadata = JsonObject.FromObject(ticket);
			metadata.Set("Source", DocumentSource.JobStore);
			metadata.Set("FilePath", null);

			// The size is taken from the stored file descriptor, not from the ticket.
			var storedJob = await this.Serializer.AddJobAsync(ticket.Id, queueId, ticket.UserName, ticket.Title, ticket.OriginalJobSource, ticket.OriginalJobId, ticket.Job?.Station, this.Clock.GetCurrentInstant(), fi.Value.FileSize, editsId, metadata, ct, status);
			return ChunkedJob.FromStoredJob(storedJob, this.FileStore);
		}

		/// <summary>Add existing job on disk to the job store</summary>
		/// <param name="id">Identifier of the job</param>
		/// <param name="queueId">Identifier of the queue</param>
		/// <param name="userId">User identifier</param>
		/// <param name="title">Title of the job</param>
		/// <param name="originalJobSource">Original job's source</param>
		/// <param name="originalJobId">Original job's identifier</param>
		/// <param name="station">Optional computer on which that job was created, or empty</param>
		/// <param name="filePath">Full path to the file on disk</param>
		/// <param name="status">Options status for the job (Queued by default)</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<ChunkedJob> AddJobAsync(string id, string queueId, string userId, string? title, string? originalJobSource, string? originalJobId, string? station, string filePath, CancellationToken ct, ChunkedJobStatus? status = null)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}
			if (await CheckJobExistsAsync(id, queueId, ct))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot add job[{id}] to queue[{queueId}] job already exists...");
				throw new InvalidOperationException($"job already exists");
			}

			FileDescriptor? fi;
			try
			{
				fi = await this.FileStore.CreateFromFileAsync(filePath, id, ct);
			}
			catch (Exception x)
			{	// most probably a disk problem, so best not to wait to free space
				if (Sioux.IsWarning) Sioux.Warning($"Could not create new job, deleting created file..., Exception occured {x}");
				await this.FileStore.DeleteAsync(id, ct);
				throw;
			}

			if (!fi.HasValue)
			{	// got no file object to continue...
				if (Sioux.IsWarning) Sioux.Warning("Could not store file for job[" + id + "], unknown error...");
				throw new InvalidOperationException("Could not store file for job[" + id + "], unknown error...");
			}

			var storedJob = await this.Serializer.AddJobAsync(id, queueId, userId, title, originalJobSource, originalJobId, station, this.Clock.GetCurrentInstant(), fi.Value.FileSize, null, null, ct, status);
			return ChunkedJob.FromStoredJob(storedJob, this.FileStore);
		}

#pragma warning disable CS0618 // Type or member is obsolete

		/// <summary>Add existing job on disk to the job store</summary>
		/// <param name="id">Identifier of the job</param>
		/// <param name="queueId">Identifier of the queue</param>
		/// <param name="isOriginalQueueBlocking">If True, the original queue is a blocking queue</param>
		/// <param name="userId">User identifier</param>
		/// <param name="title">Title of the job</param>
		/// <param name="originalJobSource">Original job's source</param>
		/// <param name="originalJobId">Original job's identifier</param>
		/// <param name="station">Optional computer on which that job was created, or empty</param>
		/// <param name="filePath">Full path to the file on disk</param>
		/// <param name="status">Options status for the job (Queued by default)</param>
		[Obsolete("Use the override that does not take isOriginalQueueBlocking")]
		public ChunkedJob AddJob(string id, string queueId, bool isOriginalQueueBlocking, string userId, string? title, string originalJobSource, string originalJobId, string? station, string filePath, ChunkedJobStatus? status = null)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}

			// Only this overload validates its arguments up front.
			Contract.NotNullOrEmpty(id);
			Contract.NotNullOrEmpty(queueId);
			Contract.NotNullOrEmpty(originalJobSource);
			Contract.NotNullOrEmpty(originalJobId);

			if (CheckJobExists(id, queueId))
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot add Job[" + id + "] to Queue '" + queueId + "' because job already exists...");
				throw new InvalidOperationException($"Job already exists.");
			}

			FileDescriptor? fi;
			try
			{
				// The synchronous path cannot be cancelled.
				fi = this.FileStore.CreateFromFile(filePath, id, CancellationToken.None);
			}
			catch (Exception x)
			{	// most probably a disk problem, so best not to wait to free space
				if (Sioux.IsWarning) Sioux.Warning("Could not create new Job[" + id + "], deleting temporary file from store: [" + x.GetType().Name + "] " + x.Message);
				// The delete failure is logged and swallowed, so the original creation exception
				// is the one rethrown.
				try
				{
					this.FileStore.Delete(id);
				}
				catch (Exception e)
				{
					Sioux.Warning($"Failed to delete temporary file for Job[{id}] from store!", e);
				}
				throw;
			}

			if (!fi.HasValue)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not store file for Job[" + id + "], unknown error...");
				throw new InvalidOperationException("Could not store file for Job[" + id + "]");
			}

			// The blocking flag of the original queue is kept only inside the job metadata.
			var storedJob = this.Serializer.AddJob(id, queueId, userId, title, originalJobSource, originalJobId, station, this.Clock.GetCurrentInstant(), fi.Value.FileSize, JsonObject.FromObject(new { IsOriginQueueBlocking = isOriginalQueueBlocking }), status);
			return ChunkedJob.FromStoredJob(storedJob, this.FileStore);
		}

		/// <summary>Add existing job on disk to the job store</summary>
		/// <param name="id">Identifier of the job</param>
		/// <param name="queueId">Identifier of the queue</param>
		/// <param name="isOriginalQueueBlocking">If True, the original queue is a blocking queue</param>
		/// <param name="userId">User identifier</param>
		/// <param name="title">Title of the job</param>
		/// <param name="originalJobSource">Original job's source</param>
		/// <param name="originalJobId">Original job's identifier</param>
		/// <param name="station">Optional computer on which that job was created, or empty</param>
		/// <param name="readStream">Stream of document to add</param>
		/// <param name="status">Options status for the job (Queued by default)</param>
		[Obsolete("Use the override that does not take isOriginalQueueBlocking")]
		public ChunkedJob AddJob(string id, string queueId, bool isOriginalQueueBlocking, string userId, string? title, string originalJobSource, string originalJobId, string? station, Stream readStream, ChunkedJobStatus? status = null)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}
			if (CheckJobExists(id, queueId))
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot add Job[" + id + "] to queue '" + queueId + "' because the job already exists...");
				throw new InvalidOperationException($"Job already exists.");
			}

			FileDescriptor? fi;
			try
			{
				// readStream is not disposed here, so the caller keeps ownership of it.
				fi = this.FileStore.CreateFromStream(readStream, id, CancellationToken.None);
			}
			catch (Exception x)
			{   // most probably a disk problem, so best not to wait to free space
				if (Sioux.IsWarning) Sioux.Warning("Could not create new Job[" + id + "], deleting temporary file from store: [" + x.GetType().Name + "] " + x.Message);
				try
				{
					this.FileStore.Delete(id);
				}
				catch (Exception e)
				{
					Sioux.Warning($"Failed to delete temporary file for Job[{id}] from store!", e);
				}
				throw;
			}
			if (!fi.HasValue)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not store file for Job[" + id + "], unknown error...");
				throw new InvalidOperationException("Could not store file for Job[" + id + "]");
			}

			var storedJob = this.Serializer.AddJob(id, queueId, userId, title, originalJobSource, originalJobId, station, this.Clock.GetCurrentInstant(), fi.Value.FileSize, JsonObject.FromObject(new { IsOriginQueueBlocking = isOriginalQueueBlocking }), status);
			return ChunkedJob.FromStoredJob(storedJob, this.FileStore);
		}

#pragma warning restore CS0618 // Type or member is obsolete

		/// <summary>Return current status and size of the file associated with a job</summary>
		/// <param name="jobId">Job to lookup</param>
		/// <param name="queueId">Queue containing the job</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>Tuple containing the job status, and the size of the document so far (or 0 if the job does not exist anymore or choked)</returns>
		public async Task<(ChunkedJobStatus Status, long Size)> GetStatusForJob(string jobId, string queueId, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}

			// An unknown job reports Missing with size 0 rather than throwing.
			var job = await this.Serializer.GetJob(jobId, queueId, ct);
			if (job == null)
				return (ChunkedJobStatus.Missing, 0);

			var fi = await this.FileStore.GetFileDescriptorAsync(jobId, ct);
			if (!fi.HasValue) // hum... no file, ohoh...
			{
				// Flags the error only once, so repeated status polls do not rewrite the error
				// entry each time.
				if (job.Status != ChunkedJobStatus.Error)
				{ // flag job as failed
					await this.Serializer.SetJobError(jobId, queueId, "FileIsMissing", this.Clock.GetCurrentInstant(), ct);
				}
				return (ChunkedJobStatus.Error, 0);
			}
			else
			{
				// The size comes from the file on disk, not from the stored record.
				return (job.Status, fi.Value.FileSize);
			}
		}

		/// <summary>Returns a job details</summary>
		/// <param name="jobId">Identifier of the job</param>
		/// <param name="queueId">Queue containing the job</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<ChunkedJob?> GetJob(string jobId, string queueId, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Object not initialized");
			}
			if (Sioux.IsProfile) Sioux.Profile("GetJob called for Job[" + jobId + "]");

			var storedJob = await this.Serializer.GetJob(jobId, queueId, ct);
			return ChunkedJob.FromStoredJob(storedJob, this.FileStore);
		}

		/// <summary>Returns a read only file corresponding to the job. This file is not memory-mapped in memory but only used to peek quickly informations such as size, number of page, etc...</summary>
		public NoWriteEditableFile GetEditableFile(string jobId, string queueId)
		{
			if (!m_initialized) throw new InvalidOperationException("Perform init first!");

			var job = this.Serializer.GetJob(jobId, queueId);
			if (job == null)
			{
				throw new InvalidOperationException("Job[" + jobId + "] not found on queue '" + queueId + "'");
			}

			// With no edits file, the document is opened as is. Otherwise the saved editions are
			// applied.
			if (string.IsNullOrEmpty(job.EditionsId))
			{
				return this.FileStore.GetEditableFile(jobId);
			}
			else
			{
				using (var stream = this.FileStore.GetReadStream(job.EditionsId))
				{
					var option = SerializableNWE.Deserialize(stream);
					// The options are fully deserialized before the edits stream is disposed at
					// the end of the using block.
					return this.FileStore.GetEditableFile(jobId, option);
				}
			}

		}

		/// <summary>Returns a list of jobs with a specific identifier (on any queues)</summary>
		/// <param name="ids">Identifiers of the jobs to find</param>
		/// <param name="queueId">Identifier of the queue where needs to be the jobs</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>List of jobs corresponding to the id specified</returns>
		public Task<(List<ChunkedJob> Jobs, List<(string JobId, string QueueId)> NotFoundIds)> GetJobs(List<string> ids, string queueId, CancellationToken ct)
		{
			// Every id is looked up in the single queueId given.
			return GetJobs(ids.Select(id => (id, queueId)).ToList(), ct);
		}

		/// <summary>Returns a list of jobs with a specific identifier (on any queues)</summary>
		/// <param name="ids">List of Job and Queue Identifiers of the jobs to find</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>List of jobs corresponding to the id specified</returns>
		public async Task<(List<ChunkedJob> Jobs, List<(string JobId, string QueueId)> NotFoundIds)> GetJobs(List<(string JobId, string QueueId)> ids, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Object not initialized");
			}

			// Pairs that are not found are passed through unchanged for the caller to report.
			var (storedJobs, notFoundIds) = await this.Serializer.GetJobs(ids, ct);
			var chunkedJobs = storedJobs.Select(j => ChunkedJob.FromStoredJob(j, this.FileStore)).ToList();
			return (chunkedJobs, notFoundIds);
		}

		/// <summary>Update job values and move it to another queue</summary>
		public async Task<ChunkedJob?> MutateJob(string jobId, string originalQueueId, string newQueueId, SpoolTicket values, SerializableNWE? editions, ChunkedJobStatus? status, CancellationToken ct)
		{
			if (!m_initialized) throw new InvalidOperationException("Perform init first!");

			Contract.NotNullOrEmpty(jobId);

			if (!m_initialized)
			{
				throw new InvalidOperationException("Object not initialized");
			}

			// The file is checked before anything is written. When it is missing, the job is
			// flagged Error in its original queue and returned without being moved.
			var fi = await this.FileStore.GetFileDescriptorAsync(jobId, ct);
			if (!fi.HasValue)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Job[{jobId}] mutate job called but file is missing...");

				// flag job as failed
				await this.Serializer.SetJobError(jobId, originalQueueId, "FileIsMissing", this.Clock.GetCurrentInstant(), ct);
				return await GetJob(jobId, originalQueueId, ct);
			}

			string? editsId = null;
			// The new edits file is written before the record is updated, so the record never
			// points at an edits file that does not exist yet.
			if (editions != null)
			{
				using (var stream = new MemoryStream())
				{
					editions.SerializeTo(stream);
					stream.Seek(0, SeekOrigin.Begin);
					var editsFileId = await this.FileStore.CreateAsync(stream, ct);
					editsId = editsFileId;
				}
			}

			if (Sioux.IsInfo) Sioux.Info($"Job[{jobId}] MutateJob called, switching to queue {newQueueId} and to status {status}");

			// single statement in update (serializer will we one statement that deals with atomicity issue on file)
			string? prevEditsId = null;
			// Replaces the editions link even when editions is null. Passing null therefore
			// unlinks the previous edits file, and the code after this call deletes it. When
			// values is non-null, it replaces the whole metadata object, the title, both
			// original-job fields and the user. Status changes only when one is given.
			var job = await this.Serializer.UpdateJob(jobId, originalQueueId, newQueueId, (j) =>
			{
				if (values != null)
				{
					var metadata = JsonObject.FromObject(values);
					j.Title = values.Title;
					j.OriginalJobSource = values.OriginalJobSource;
					j.OriginalJobId = values.OriginalJobId;
					j.Metadata = metadata;
					j.UserId = values.UserName;
				}
				if (status != null)
				{
					j.Status = status.Value;
				}

				// Captured inside the update so the old file is deleted only after the record
				// stops referring to it.
				prevEditsId = j.EditionsId;
				j.EditionsId = editsId;
				j.QueueId = newQueueId;
			}, ct);

			// delete editing file only now that job stored the new one...
			if (!string.IsNullOrEmpty(prevEditsId))
			{
				// Runs only after UpdateJob has returned. If the update throws, the record still
				// names the old edits file, and that file is left in place.
				await this.FileStore.DeleteAsync(prevEditsId, ct);
			}

			return ChunkedJob.FromStoredJob(job, this.FileStore);
		}

		/// <summary>Return the list of all jobs in a queue</summary>
		/// <param name="queueId">Identifier of the queue</param>
		/// <param name="status">Optional status to match</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<List<ChunkedJob>> GetJobsForQueueAsync(string queueId, CancellationToken ct, ChunkedJobStatus? status = null)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Object not initialized");
			}
			if (Sioux.IsDebug) Sioux.Debug("GetJobs called for queue[" + queueId + "]");

			// A null status means no filter, so every job in the queue is returned.
			var jobs = await this.Serializer.GetJobsForQueueAsync(queueId, status != null ? j => j?.Status == status : null, ct);
			return jobs.Select(j => ChunkedJob.FromStoredJob(j, this.FileStore)).ToList();
		}

		/// <summary>Return the list of all jobs in a queue</summary>
		/// <param name="queueId">Identifier of the queue</param>
		/// <param name="status">Optional status to match</param>
		public List<ChunkedJob> GetJobsForQueue(string queueId, ChunkedJobStatus? status = null)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Object not initialized");
			}
			if (Sioux.IsDebug) Sioux.Debug("GetJobs called for queue[" + queueId + "]");

			var jobs = this.Serializer.GetJobsForQueue(queueId, status != null ? j => j?.Status == status : null);
			return jobs.Select(j => ChunkedJob.FromStoredJob(j, this.FileStore)).ToList();
		}

		/// <summary>Abort a job that is not yet complete</summary>
		/// <param name="jobId">Identifier of the job</param>
		/// <param name="queueId">Queue containing the job</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>True if the job was successfully aborted, but False if the job is not longer present, or if deleting the document file failed</returns>
		/// <exception cref="InvalidOperationException">Object not initialized</exception>
		public async Task<bool> AbortJobAsync(string jobId, string queueId, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}

			var job = await this.Serializer.GetJob(jobId, queueId, ct);

			// Complete jobs cannot be aborted. Any other status, including Queued and Error, can.
			if (job == null || job.Status == ChunkedJobStatus.Complete)
			{	// not found, or job finished...
				return false;
			}

			try
			{
				// The file is removed before the record. If record removal then fails, the record
				// stays behind, and a later status query flags it as "FileIsMissing".
				await this.FileStore.DeleteAsync(jobId, ct); // delete le fichier de spool (s'il existe)
				await this.Serializer.RemoveJobAsync(jobId, queueId, ct);
			}
			catch (Exception e)
			{	// physical file was not deleted, or job still there?
				if (Sioux.IsWarning) Sioux.Warning("Could not abort job[" + jobId + "]: [" + e.GetType().Name + "] " + e.Message);
				return false;
			}

			return true;
		}

		/// <summary>Remove a job from the job store</summary>
		/// <param name="jobId">Identifier of the job</param>
		/// <param name="queueId">Queue containing the job</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<bool> RemoveJobAsync(string jobId, string queueId, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}
			try
			{
				// The result is false when no spool file was deleted or no record was removed. The
				// edits file is deleted only when both earlier steps succeeded. Example: the file
				// is missing but the record exists, so the record is removed, false is returned
				// and the edits file stays.
				var success = await this.FileStore.DeleteAsync(jobId, ct); // delete le fichier de spool (s'il existe)
				var j = await this.Serializer.RemoveJobAsync(jobId, queueId, ct); // delete la trace de l'existence du job

				success &= (j != null);
				if (success && j!.EditionsId != null)
				{
					success &= await this.FileStore.DeleteAsync(j.EditionsId, ct);
				}

				return success;
			}
			catch (Exception e)
			{	// physical file was not deleted, or job still there?
				if (Sioux.IsWarning) Sioux.Warning("Could not delete Job[" + jobId + "]: [" + e.GetType().Name + "] " + e.Message);
				return false;
			}
		}

		/// <summary>Remove a job from the job store</summary>
		/// <param name="jobId">Identifier of the job</param>
		/// <param name="queueId">queue containing the job</param>
		public bool RemoveJob(string jobId, string queueId)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}
			try
			{
				// Same ordering and result rules as RemoveJobAsync.
				var success = this.FileStore.Delete(jobId); // delete le fichier de spool (s'il existe)
				var res = this.Serializer.RemoveJob(jobId, queueId); // delete la trace de l'existence du job

				success &= (res != null);
				if (success && res!.EditionsId != null)
				{
					success &= this.FileStore.Delete(res.EditionsId);
				}
				return success;
			}
			catch (Exception e)
			{	// physical file was not deleted, or job still there?
				if (Sioux.IsWarning) Sioux.Warning("Could not delete Job[" + jobId + "]: [" + e.GetType().Name + "] " + e.Message);
				return false;
			}
		}

		/// <summary>Remove all jobs that have been idle (in "partial" state) for a longer time than <paramref name="idleFor"/></summary>
		/// <param name="idleFor">Minimum time to be idle</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>Number of jobs that were removed</returns>
		public async Task<int> RemovePartialJobsAsync(Duration idleFor, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}

			var now = this.Clock.GetCurrentInstant();

			// Removes every job that is neither Complete nor Queued, so jobs in Error count too,
			// once its last write is strictly older than idleFor. Example: idleFor is one hour,
			// the last write was at 10:00 and now is 11:30, so 90 min > 60 min and the job is
			// removed. At exactly 11:00 it is kept. Records are removed first, then the spool
			// files are deleted.
			var jobs = await this.Serializer.RemoveJobsWhen(
				j => j.Status != ChunkedJobStatus.Complete && j.Status != ChunkedJobStatus.Queued && now - j.LastWriteDate > idleFor,
				ct
			);

			foreach (var id in jobs)
			{
				await this.FileStore.DeleteAsync(id, ct);
				// only the file is deleted
			}
			// Counts removed records, whatever the file deletions returned.
			return jobs.Count;
		}


		/// <summary>Remove all jobs for a specific queue</summary>
		/// <param name="queueId">Identifier of the queue</param>
		/// <param name="status">If not null, only cancels job that match this specific status</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>Number of canceled jobs</returns>
		/// <exception cref="InvalidOperationException">Object not initialized</exception>
		public async Task<int> CancelJobsForQueue(string queueId, ChunkedJobStatus? status, CancellationToken ct)
		{
			if (!m_initialized)
			{
				throw new InvalidOperationException("Perform init first!");
			}

			// get jobs to cancel 
			var jobIds = await this.Serializer.RemoveJobsForQueueWhen(queueId, status != null ? j => j?.Status == status : null, ct);

			// Counts removed records. The file deletions below do not change it, and their results
			// are ignored.
			var count = jobIds.Count;

			// cancel job in file store
			foreach (var jobId in jobIds)
			{
				await this.FileStore.DeleteAsync(jobId, ct);
			}
			return count;
		}

		/// <summary>Remove all jobs from all queues</summary>
		/// <param name="ct">Cancellation token</param>
		/// <returns>Number of canceled jobs</returns>
		/// <exception cref="InvalidOperationException">Object not initialized</exception>
		public async Task<int> ClearAllJobs(CancellationToken ct)
		{
			if (!m_initialized) throw new InvalidOperationException("Perform init first!");

			var jobIds = await this.Serializer.RemoveAllJobs(ct);

			// cancel job in file store
			foreach (var id in jobIds)
			{
				// Files are deleted only after all records are gone, so a failure here leaves
				// files without records, not records without files.
				await this.FileStore.DeleteAsync(id, ct);
			}
			return jobIds.Count;
		}

		/// <summary>Returns True if the job with the specified identifierexists in the file store, but no longer in the serializer</summary>
		private async Task<bool> CheckJobExistsAsync(string id, string queueId, CancellationToken ct)
		{
			if ((await this.Serializer.GetJob(id, queueId, ct)) != null)
			{	// job exists in the job store
				return true;
			}

			// This check deletes the file. A spool file with this id but no record is treated as
			// an orphan and removed, so callers can create the file under this id from scratch.
			// Returns true only when the record exists.
			if (await this.FileStore.DeleteAsync(id, ct))
			{	// file existed but no trace of job in jsondb
				if (Sioux.IsWarning) Sioux.Warning("Job[" + id + "] was found (and deleted) in file store but tracking reference was lost, synchronisation issue...");
			}
			return false;
		}

		/// <summary>Returns True if the job with the specified identifierexists in the file store, but no longer in the serializer</summary>
		private bool CheckJobExists(string id, string queueId)
		{
			// Same rule as CheckJobExistsAsync: an orphan spool file is deleted and only an
			// existing record returns true.
			if (this.Serializer.GetJob(id, queueId) != null)
			{   // job exists in the job store
				return true;
			}

			if (this.FileStore.Delete(id))
			{   // le fichier existait mais pas de traces du job dans le jsondb ?
				if (Sioux.IsWarning) Sioux.Warning("Job[" + id + "] was found (and deleted) in file store but tracking reference was lost, synchronisation issue...");
			}
			return false;
		}

	}

}
