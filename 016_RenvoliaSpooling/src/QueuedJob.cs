/*
 * Presents a spool ticket as an IHALJob so printer-level code can list, delete and resume it. Job
 * attributes are read from the ticket on every access, and the state flags are constants. Status
 * and StatusMessage change only through UpdateStatus, which is fed SpoolDetailedStatus values.
 * Deletion goes through the queue's Cancel and reports the outcome back to the printer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.HAL.FileAccess;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Spooling
{
	/// <summary>
	/// Adapts a spool ticket waiting in a RenvoliaSpoolingQueue to IHALJob. Most values come from
	/// Ticket.Job, with defaults when Job is null.
	/// </summary>
	public class QueuedJob : IHALJob, IDisposable
	{
		#region IHALJob members

		public SpoolTicket Ticket { get; }

		public RenvoliaSpoolingQueue Queue { get; }
		
		public string Id
		{
			get => this.Ticket.Id;
		}

        public string SpoolerSource
        {
	        // A null or empty source falls back to the fixed tag WINSPL, so callers always get a
	        // non-empty value.
	        get => string.IsNullOrEmpty(this.Ticket.OriginalJobSource) ? "WINSPL" : this.Ticket.OriginalJobSource;
        }

		public string SpoolerId
		{
			get => this.Ticket.OriginalJobId;
		}
		
		public string RemoteServerId
		{
			get => null;
		}

		public IHALDevice Printer { get; }

		public string Title
		{
			get => this.Ticket.Job?.Title;
		}

		public string Station
		{
			get => this.Ticket.Job?.Station;
		}

		public string User
		{
			get => this.Ticket.Job?.User;
		}

		public long Size
		{
			// -1 signals that the ticket carries no job metadata at all.
			get => this.Ticket.Job?.Size ?? -1;
		}

		public HALJobStatus Status { get; private set; }

        public string StatusMessage { get; private set; } = null;
        
        public int Sheets
        {
	        get => this.Ticket.Job?.Pages ?? 0;
        }

        public int LogicalPages
        {
	        get => this.Ticket.Job?.LogicalPages ?? 0;
        }

		public int ColorPages
		{
			get => this.Ticket.Job?.ColorPages ?? 0;
		}

		public int PrintedPages
		{
			get => 0;
		}
		
		public int NumCopies
		{
			get => this.Ticket.Job?.Copies ?? 0;
		}

		public DateTime Date
		{
			// With no job metadata the value is the local time of each read, so it can differ
			// between two calls.
			get => this.Ticket.Job?.Date ?? DateTime.Now;
		}
        
		public DateTime? DateCreated
		{
			get => this.Ticket.Job?.DateCreated;
		}

		public int Priority { get; set; }
		
		public int Position { get; set; }

        public int XDPI
        {
	        get => this.Ticket.Job?.XDPI ?? 0;
        }

		public int YDPI
		{
			get => this.Ticket.Job?.YDPI ?? 0;
		}

		public long PaperWidth { get; }

		public long PaperHeight { get; }

		public double SurfaceRatio { get; }

		public string Media
        {
	        get => this.Ticket.Job?.Media;
        }

		public string Paper
        {
	        get => this.Ticket.Job?.Paper;
        }

		public string Tray
        {
	        get => this.Ticket.Job?.Tray;
        }

        public bool IsIntermediateSpoolFormat
		{
			get => false;
		}
		
		public bool IsSpooling
		{
			get => false;
		}

		public bool IsPrinting
		{
			get => false;
		}

		public bool IsDeleting
		{
			get => false;
		}

		public bool IsReady
		{
			get => true;
		}

		public bool IsError
		{
			get => false;
		}

		/// <summary>
		/// The fixed flags describe a job that is ready, paused and not in error, whatever Status
		/// UpdateStatus has set.
		/// </summary>
		public bool IsPaused { get => true; }

		public bool? IsColor
		{
			get => this.Ticket.Job?.IsColor;
		}

		public bool? IsLandscape
        {
	        get => this.Ticket.Job?.IsLandscape;
        }

		public bool? IsDuplex
        {
	        get => this.Ticket.Job?.IsDuplex;
        }

		public bool? IsStapled
        {
	        get => this.Ticket.Job?.IsStapled;
        }

		public bool? IsFolded
        {
	        get => this.Ticket.Job?.IsFolded;
        }

		public bool? IsEconoMode
        {
	        get => this.Ticket.Job?.IsEconoMode;
        }

		public bool? IsHighQuality {
			get => this.Ticket.Job?.IsHighQuality;
		}

		public int? NupMode
        {
	        get => this.Ticket.Job?.SpoolerNup;
        }

		public bool? HasSeparatorPage { get => this.Ticket.Job?.HasSeparatorPage; }

		#endregion

		/// <summary>
		/// All three arguments are required; Contract.NotNull rejects a null one before anything is
		/// stored.
		/// </summary>
		public QueuedJob(SpoolTicket ticket, RenvoliaSpoolingQueue queue, IHALDevice printer)
		{
			Contract.NotNull(ticket, nameof(ticket));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(printer, nameof(printer));

			this.Ticket = ticket;
			this.Queue = queue;
			this.Printer = printer;
		}

		public void Refresh()
		{
		}

		public bool Update()
		{
			return true;
		}

		public bool Pause()
		{
			return true;
		}

		public void SetTitle(string newTitle)
		{
			// Changes the title on the ticket's job itself, so the Title getter and anything else
			// reading the ticket see the new value.
			this.Ticket.Job.Title = newTitle;
		}

        /// <summary>
        /// Blocks on DeleteAsync, then reports Deleted to the printer when the cancel returned true
        /// or Unknown when it returned false. The same boolean is returned in both cases.
        /// </summary>
        public bool Delete()
        {
	        var result = DeleteAsync(CancellationToken.None).AwaitResult();
	        if (result)
	        {
                this.Printer.JobStatusChanged(this, new JobEventArgs(this.Id, HALJobStatus.Deleted));
                return result;
	        }

	        this.Printer.JobStatusChanged(this, new JobEventArgs(this.Id, HALJobStatus.Unknown));
	        return result;
        }

        public Task<bool> DeleteAsync(CancellationToken ct)
        {
	        // The result is Cancel's result unchanged, given the ticket id and its OwnsDocument
	        // flag.
	        return this.Queue.Cancel(this.Ticket.Id, this.Ticket.OwnsDocument, ct);
        }

		public void AssertPaused()
		{
		}

		public void Restart()
		{
		}

		/// <summary>A spooled job has no driver metadata to archive, as the other jobs that the Windows spooler did not create</summary>
		public string SerializeMetas()
		{
			throw new NotImplementedException();
		}

		public void Resume()
		{
			// Calls Resume on the queue without the ticket id, so the call is not limited to this
			// job.
			this.Queue.Resume();
		}

		/// <summary>
		/// StatusMessage is always overwritten with Details, but Status changes only for the cases
		/// listed below. Any other value, ErrorStored for instance, leaves the previous Status in
		/// place.
		/// </summary>
		public void UpdateStatus(SpoolDetailedStatus status)
		{
			this.StatusMessage = status.Details;

			switch (status.Status)
			{
				case SpoolStatus.Error:
				{
					this.Status = HALJobStatus.Error;
					break;
				}
				case SpoolStatus.PreparingToSend:
				{
					this.Status = HALJobStatus.Printing;
					break;
				}
				case SpoolStatus.Queued:
				{
					this.Status = HALJobStatus.Pending;
					break;
				}
				case SpoolStatus.Retrying:
				{
					this.Status = HALJobStatus.Deferred;
					break;
				}
				case SpoolStatus.Sending:
				{
					this.Status = HALJobStatus.Printing;
					break;
				}
				case SpoolStatus.Sent:
				{
					this.Status = HALJobStatus.Sent;
					break;
				}
				case SpoolStatus.Unknown:
				{
					this.Status = HALJobStatus.Unknown;
					break;
				}
			}
		}

		public virtual Stream GetReadStream() => this.Ticket.GetReadStream();

		/// <summary>
		/// Check if it's still possible to get the job document
		/// (since the temp file can be deleted by the spooler before sent)
		/// </summary>
		public virtual bool IsFileAvailable() => this.Ticket.IsFileAvailable();

		public virtual NoWriteEditableFile GetEditableFile() => this.Ticket.GetEditableFile();

		#region IDisposable Support

		public void Dispose()
		{
		}
		#endregion
	}
}
