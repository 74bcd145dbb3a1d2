/*
 * Describes one document waiting to be spooled and gives access to its bytes, wherever they are
 * stored. A ticket is built in one of two ways: from a live job, copying its accounting data into
 * a HALLogEntry marked as spooling, or through FromJob from a stored ChunkedJob whose metadata
 * carries the same fields. The Source value then decides how GetReadStream, GetEditableFile and
 * IsFileAvailable reach the content. That is either a file path on disk, or delegates set at
 * construction or through the two setters. MoveFilesTo writes the content out under a new path.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Renvolia.Diagnostics.Contracts;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.CoreTypes
{

	public sealed class SpoolTicket
	{

		private Func<Stream> m_getReadStream;
		private Func<NoWriteEditableFile> m_getEditableFile;

		public SpoolTicket(string id, IJob job, DateTime unblockDate, string queueGroup, string queueGeosite, bool isOriginalQueueBlocking, SendSpoolProtocol? protocol, JsonObject senderCommands, bool ownsDocument = true)
		{
			// A null or empty id gets a fresh GUID string, so every ticket built here has a
			// non-empty Id.
			this.Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
			this.Title = job.Title;
			this.OriginalJobSource = job.SpoolerSource;
			this.OriginalJobId = job.SpoolerId;
			this.OriginalQueueId = job.QueueId;
			this.IsOriginalQueueBlocking = isOriginalQueueBlocking;
			this.UserName = job.User;
			this.SendingProtocol = protocol;
			this.SpoolSenderCommands = senderCommands;
			this.OwnsDocument = ownsDocument;

			// A HAL job that exposes a path is read straight from disk, and any other is read
			// through the job's own stream method. Only the read delegate is set here, so for a
			// job-store ticket GetEditableFile throws until SetGetEditableFile supplies one.
			if (job.HALJob is IHALJobWithPath j)
			{ // fichier sur disque
				this.FilePath = j.JobPath;
				this.Source = DocumentSource.FileOnDisk;
			}
			else
			{ // doit venir du job store
				this.SetGetReadStream(job.GetReadStream);
				this.Source = DocumentSource.JobStore;
			}

			// The log entry starts as not printed, not completed and in Spooling status. SpoolerId
			// stays null while the job's spooler id goes to RemoteJobId. Pages and SpoolerPages
			// both take the logical page count, and DateUnblocked and Operation both take
			// unblockDate.
			this.Job = new HALLogEntry
			{
				Code = job.Code,
				ColorPages = job.ColorPages,
				Copies = job.Copies,
				Cost = job.RealCost,
				Date = job.Date,
				DateCreated = job.DateCreated,
				DateUnblocked = unblockDate,
				Density = job.ColorDensity,
				Domain = job.Domain,
				FullName = job.FullName,
				HasSeparatorPage = job.HasSeparatorPage,
				IsColor = job.IsColor,
				IsDuplex = job.IsDuplex,
				IsEconoMode = job.IsEconoMode,
				IsFolded = job.IsFolded,
				IsHighQuality = job.IsHighQuality,
				IsLandscape = job.IsLandscape,
				IsPrinted = false,
				IsCompleted = false,
				IsStapled = job.IsStapled,
				JobId = job.JobId,
				Key = job.Key,
				LogicalPages = job.LogicalPages,
				Media = job.MediaName,
				Operation = unblockDate,
				Pages = job.LogicalPages,
				Printer = job.HALJob.Printer?.Name,
				Queue = job.QueueId,
				SpoolerSource = job.SpoolerSource,
				SpoolerId = null,
				RemoteJobId = job.SpoolerId,
				QueueGroup = queueGroup,
				QueueSite = queueGeosite,
				RealCost = job.RealCost,
				Size = job.Size,
				SpoolerCopies = job.Copies,
				SpoolerNup = job.NupMode,
				SpoolerPages = job.LogicalPages,
				Station = job.StationName,
				StationIP = job.StationIP,
				Status = DocumentStatusCode.Spooling,
				Surface = job.Surface,
				Title = job.Title,
				TransactionId = job.TransactionId,
				Tray = job.HALJob.Tray,
				Type = job.Type,
				User = job.User,
				XDPI = job.XDPI,
				YDPI = job.YDPI
			};

		}

		/// <summary>
		/// Only stores the delegates; every other property keeps its default until set, as FromJob
		/// does.
		/// </summary>
		public SpoolTicket(Func<Stream> getReadStream = null, Func<NoWriteEditableFile> getEditableFile = null)
		{
			m_getReadStream = getReadStream;
			m_getEditableFile = getEditableFile;
		}

		public string Id { get; set; }

		public bool HasEdits { get; set; }

		public string OriginalJobSource { get; set; }

		public string OriginalJobId { get; set; }

		public string OriginalQueueId { get; set; }

		public bool IsOriginalQueueBlocking { get; set; }

		public SendSpoolProtocol? SendingProtocol { get; set; }

		public string SrcHostName { get; set; }

		public string UserName { get; set; }

		public string Title { get; set; }

		public long TotalSpoolSize { get; set; }

		public DocumentSource Source { get; set; }

		public bool OwnsDocument { get; set; }

		public JsonObject SpoolSenderCommands { get; set; }

		public HALLogEntry Job { get; set; }

		public string FilePath { get; set; }

		/// <summary>Time given to send this spool, in milliseconds; when null, the queue's own</summary>
		public int? SendTimeoutMilliseconds { get; set; }

		public void SetGetReadStream(Func<Stream> getReadStream)
		{
			m_getReadStream = getReadStream;
		}

		/// <summary>
		/// For a disk source each call opens the file again for reading, and the caller disposes
		/// the stream. A disk source with no path, or a job-store source with no delegate, throws
		/// InvalidOperationException. Any other Source value throws NotSupportedException.
		/// </summary>
		public Stream GetReadStream()
		{
			switch (this.Source)
			{
				case DocumentSource.FileOnDisk:
				{
					if (string.IsNullOrEmpty(this.FilePath)) throw new InvalidOperationException("Job["+this.Id+"] source is disk and path is null...");
					return File.OpenRead(this.FilePath);
				}
				case DocumentSource.JobStore:
				{
					if (m_getReadStream == null) throw new InvalidOperationException("Job[" + this.Id + "] source is job store and getStreamFunc is null...");
					return m_getReadStream();
				}
				default:
				{
					throw new NotSupportedException($"Job[{this.Id}] source type {this.Source} is not supported");
				}
			}
		}

		public void SetGetEditableFile(Func<NoWriteEditableFile> getEditableFile)
		{
			m_getEditableFile = getEditableFile;
		}

		/// <summary>
		/// Follows the same rules as GetReadStream; for a disk source each call creates a new
		/// MappedWritableFile over FilePath.
		/// </summary>
		public NoWriteEditableFile GetEditableFile()
		{
			switch (this.Source)
			{
				case DocumentSource.FileOnDisk:
				{
					if (string.IsNullOrEmpty(this.FilePath)) throw new InvalidOperationException("Job["+this.Id+"] source is disk and path is null...");
					return new MappedWritableFile(this.FilePath);
				}
				case DocumentSource.JobStore:
				{
					if (m_getEditableFile == null) throw new InvalidOperationException("Job[" + this.Id + "] source is job store and getEditableFileFunc is null...");
					return m_getEditableFile();
				}
				default:
				{
					throw new NotSupportedException($"Job[{this.Id}] source type {this.Source} is not supported");
				}
			}
		}

		/// <summary>
		/// Makes the same checks as GetReadStream without opening anything. For a job-store ticket
		/// only the read delegate is checked, so true here does not mean GetEditableFile will
		/// succeed.
		/// </summary>
		public bool IsFileAvailable()
		{
			switch (this.Source)
			{
				case DocumentSource.FileOnDisk:
				{
					return !string.IsNullOrEmpty(this.FilePath);
				}
				case DocumentSource.JobStore:
				{
					return m_getReadStream != null;
				}
				default:
				{
					throw new NotSupportedException($"Job[{this.Id}] source type {this.Source} is not supported");
				}
			}
		}

		/// <summary>
		/// Source is always JobStore here, so the content comes through the stored job's delegates.
		/// With null Metadata, the metadata-backed fields are null, IsOriginalQueueBlocking falls
		/// back to false and OwnsDocument to true. A missing SpoolSize gives 0.
		/// </summary>
		public static SpoolTicket FromJob(ChunkedJob job)
		{
			var ticket = new SpoolTicket(getReadStream: job.GetReadStream, getEditableFile: job.GetEditableFile);
			ticket.Id			        = job.Id;
			// A non-empty EditionsId marks the ticket as having edits.
			ticket.HasEdits		        = !string.IsNullOrEmpty(job.EditionsId);
			ticket.OriginalJobSource	= job.OriginalJobSource;
			ticket.OriginalJobId	    = job.OriginalJobId;
			ticket.OriginalQueueId		= job.Metadata?.Get<string>("OriginalQueueId", false);
			ticket.IsOriginalQueueBlocking = job.Metadata?.Get<bool>("IsOriginalQueueBlocking", false) ?? false;
			ticket.Title		        = job.Title;
			ticket.TotalSpoolSize	    = job.SpoolSize ?? 0;
			ticket.UserName		        = job.UserId;
			ticket.SendingProtocol	    = job.Metadata?.Get<SendSpoolProtocol?>("SendingProtocol", false);
			ticket.SrcHostName		    = job.Metadata?.Get<string>("SrcHostName", false);
			ticket.Source		        = DocumentSource.JobStore;
			ticket.SpoolSenderCommands  = job.Metadata?.Get<JsonObject>("SpoolSenderCommands", false);
			ticket.Job			        = job.Metadata?.Get<HALLogEntry>("Job", false);
			ticket.OwnsDocument         = job.Metadata?.Get<bool>("OwnsDocument", false) ?? true;
			return ticket;
		}

		/// <summary>
		/// Copies the content into a new file; nothing here removes the source. The name defaults
		/// to Id plus ".SPL", so Id "abc" with no name gives Path.Combine(newBasePath, "abc.SPL").
		/// File.Create replaces an existing file of that name. Returns the new path, or null when
		/// the read stream is null.
		/// </summary>
		internal async Task<string> MoveFilesTo(string newBasePath, string newFileName)
		{
			Contract.NotNullOrEmpty(newBasePath, nameof(newBasePath));

			string spoolFileName = string.IsNullOrEmpty(newFileName) ? $"{this.Id}.SPL" : newFileName;
			string spoolFilePath = Path.Combine(newBasePath, spoolFileName);

			using (Stream s = this.GetReadStream())
			{
				// Checked before File.Create, so a null stream leaves no empty file behind.
				if (s == null) return null;
				using (var f = File.Create(spoolFilePath))
				{
					await s.CopyToAsync(f);
				}
				return spoolFilePath;
			}
		}

	}

}
