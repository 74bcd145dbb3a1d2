/*
 * In-memory HAL job whose spool data is reached only through callbacks supplied at construction:
 * one opens a read stream, one yields an editable file and one deletes the files. The job records
 * printing metadata in plain settable properties and cannot be paused, restarted or refreshed.
 * Delete reports Deleting, then Deleted or a failure, through the owning device's JobStatusChanged
 * callback. It calls the delete callback only when OwnsFiles is set.
 */
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.HAL;
using System;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using System.IO;
using System.Xml.Linq;
using Renvolia.Collections.Caching;
using Renvolia.Serialization;
using Renvolia.Text;
using Renvolia.Threading.Tasks;

namespace Renvolia.Watchdoc.Queues
{
	[DebuggerDisplay("Id={Id}, Title={Title}")]
	public sealed class UniversalJob : IHALJob, IDisposable
	{
		/// <summary>
		/// True by default; UniversalDevice.CloneJob clears it so that a clone never deletes files
		/// the source job still uses.
		/// </summary>
		public bool OwnsFiles { get; set; } = true;
		public UniversalJob(string id, string spoolerSource, string spoolerId, IHALDevice printer, Func<Stream> getReadStream, Func<NoWriteEditableFile> getEditable, Func<bool> deleteJob)
		{
			this.Id = id;
			// A null source becomes "LEGACY", so SpoolerSource is never null; SpoolerId may stay
			// null.
			this.SpoolerSource = spoolerSource ?? "LEGACY";
			this.SpoolerId = spoolerId;
			this.Printer = printer;
			this.GetReadStreamFunc = getReadStream;
			this.DeleteFilesFunc = deleteJob;
			this.GetEditableFileFunc = getEditable;
		}

		public string Id { get; }

		public IHALDevice Printer { get; }

		public string SpoolerSource { get; }

		public string SpoolerId { get; }

		public string Title { get; set; }

		public string Station { get; set; }

		public string User { get; set; }

		public long Size { get; set; }

		public HALJobStatus Status { get; set; }

		public string StatusMessage { get; set; }

		public int Sheets { get; set; }

		public int LogicalPages { get; set; }

		public int ColorPages { get; set; }

		public int PrintedPages { get; set; }

		public int NumCopies { get; set; }

		public DateTime Date { get; set; }

		public DateTime? DateCreated { get; set; }

		public int Priority { get; set; }

		public int Position { get; set; }

		public int XDPI { get; set; }

		public int YDPI { get; set; }

		public long PaperWidth { get; set; }

		public long PaperHeight { get; set; }

		public double SurfaceRatio { get; set; }

		public string Media { get; set; }

		public string Paper { get; set; }

		public string Tray { get; set; }

		public long? ExpectedSize { get; set; }

		public bool IsIntermediateSpoolFormat { get; set; }

		public bool IsSpooling => this.Status == HALJobStatus.Spooling;

		public bool IsPrinting => this.Status == HALJobStatus.Printing;

		public bool IsDeleting => this.Status == HALJobStatus.Deleting;

		public bool IsReady => this.Status == HALJobStatus.Idle;

		public bool IsError => this.Status == HALJobStatus.Error;

		public bool IsPaused => false; // cannot be paused

		public bool? IsColor { get; set; }

		public bool? IsLandscape { get; set; }

		public bool? IsDuplex { get; set; }

		public bool? IsStapled { get; set; }

		public bool? IsFolded { get; set; }

		public bool? IsEconoMode { get; set; }

		public bool? IsHighQuality { get; set; }

		public int? NupMode { get; set; }


		public bool? HasSeparatorPage { get; set; }

		public string RemoteServerId { get; set; }

		public void AssertPaused()
		{
		}

		public Func<bool> DeleteFilesFunc { get; }

		public bool Delete()
		{
			// Printer and its JobStatusChanged callback must both be set, since neither is checked
			// for null.
			Printer.JobStatusChanged(this, new JobEventArgs(this.Id, HALJobStatus.Deleting));

			// Starting at true means a job that does not own its files reports Deleted without
			// touching them.
			var isDeleted = true;
			if (this.OwnsFiles)
			{
				// A null delete callback counts as failure: OwnsFiles true with DeleteFilesFunc
				// null gives false.
				isDeleted = this.DeleteFilesFunc?.Invoke() ?? false;
			}

			if (isDeleted)
			{
				Printer.JobStatusChanged(this, new JobEventArgs(this.Id, HALJobStatus.Deleted));
			}
			else
			{
				// On failure the status sent is the cast value -1 rather than Deleted.
				Printer.JobStatusChanged(this, new JobEventArgs(this.Id, (HALJobStatus)(-1)));
			}

			return isDeleted;
		}

		void IDisposable.Dispose()
		{
			
		}

		bool IHALJob.Pause() => false; // cannot be paused


		// FILES

		public bool IsFileAvailable()
		{
			return this.GetReadStreamFunc != null;
		}

		public Func<Stream> GetReadStreamFunc { get; private set; }

		public Stream GetReadStream()
		{
			// Returns null when no read callback was given; otherwise each call invokes the
			// callback again, so each caller gets whatever stream it produces.
			return this.GetReadStreamFunc?.Invoke();
		}

		/// <summary>
		/// Replaces the read callback and rejects null through Contract.NotNull, so a job that is
		/// available cannot be made unavailable this way.
		/// </summary>
		public void SetGetReadStream(Func<Stream> func)
		{
			Contract.NotNull(func, nameof(func));
			this.GetReadStreamFunc = func;
		}

		public Func<NoWriteEditableFile> GetEditableFileFunc { get; }

		public NoWriteEditableFile GetEditableFile()
		{
			return this.GetEditableFileFunc?.Invoke();
		}

		void IHALJob.Refresh()
		{
			// NOP
		}

		void IHALJob.Restart()
		{
		}

		void IHALJob.Resume()
		{
		}

		/// <summary>What the archive keeps of the job beside its spool (a Win32Job keeps its driver's settings; this job has only what it was given)</summary>
		string IHALJob.SerializeMetas()
		{
			// Size and Date use XElement's own formatting; a null Title, User or Station gives an
			// empty element.
			return new XElement("UniversalJob", new XAttribute("id", this.Id),
				new XElement("Source", this.SpoolerSource), new XElement("SpoolerId", this.SpoolerId),
				new XElement("Title", this.Title), new XElement("User", this.User), new XElement("Station", this.Station),
				new XElement("Size", this.Size), new XElement("Date", this.Date)).ToString();
		}


		public void SetTitle(string newTitle)
		{
			this.Title = newTitle;
		}

		public bool Update()
		{
			return true; // NOP
		}
	}
}
