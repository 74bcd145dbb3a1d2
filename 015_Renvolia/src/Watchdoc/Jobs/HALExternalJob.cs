/*
 * Exposes a HALLogEntry through IHALJob as a job with no file or device behind it. The constructor
 * fixes Id and the spooler identity once, while the other properties read the entry on each access
 * and so follow later changes to it. Title and SetTitle write back into the entry. The control
 * methods do nothing, and those returning bool report success. File access returns null or false,
 * and setting Priority or Position throws NotImplementedException.
 */
using System;
using System.IO;
using Renvolia.Diagnostics.Contracts;
using Renvolia.HAL.FileAccess;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.Watchdoc.Jobs
{
    /// <summary>HAL job provider of external jobs</summary>
    [System.Diagnostics.DebuggerDisplay("Id={Id}, Title={Title}, Source={SpoolerSource}/{SpoolerId}")]
    public sealed class HALExternalJob : IHALJob, IDisposable
    {
		#region Constructors

        /// <summary>
        /// The log must not be null. It is kept by reference and read live by the properties.
        /// </summary>
        public HALExternalJob(HALLogEntry log)
        {
			Contract.NotNull(log, nameof(log));

			m_log = log;

			this.Id = log.JobId;
			// With no source, this reports "WINSPL" and the numeric id, so a null SpoolerId
			// becomes "0". With a source, RemoteJobId is used and the numeric id only when
			// RemoteJobId is null; an empty string is kept. ExternalJob.SpoolerId instead prefers
			// a non-zero numeric id.
			if (string.IsNullOrEmpty(log.SpoolerSource))
			{
				this.SpoolerSource = "WINSPL";
				this.SpoolerId = log.SpoolerId.GetValueOrDefault().ToString();
			}
			else
			{
				this.SpoolerSource = log.SpoolerSource;
				this.SpoolerId = log.RemoteJobId ?? log.SpoolerId.GetValueOrDefault().ToString();
			}
        }
        #endregion

        #region Properties & Methods...

        private PageFormat PageFormat
		{
			// The format is rebuilt on every read, with the orientation taken from the entry.
			// PaperWidth, PaperHeight and SurfaceRatio each call this.
			get { return PageFormat.FromName(Media, m_log.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait); }
		}

		public HALLogEntry Entry
		{
			get { return m_log; }
		}

		public string Id { get; }
		public string SpoolerSource { get; }
		public string SpoolerId { get; }

        public string RemoteServerId
		{
			get { return null; }
        }

		public IHALDevice Printer { get { return null; } }

		public string Title
		{
			get { return m_log.Title; }
			set { m_log.Title = value; }
		}
		public string Station
		{
			// The IP address takes precedence over the station name.
			get { return !string.IsNullOrEmpty(m_log.StationIP) ? m_log.StationIP : m_log.Station; }
		}
		public string User
		{
			get { return !string.IsNullOrEmpty(m_log.Domain)? m_log.Domain + @"\" + m_log.User : m_log.User; }
		}

		public long Size
		{
			get { return m_log.Size; }
		}
		public HALJobStatus Status
		{
			get
			{
				// An explicit HAL status wins. Otherwise the document status is mapped: Deleted
				// becomes Cancelled, and any unlisted code becomes Error.
				if (m_log.JobStatus != null) return m_log.JobStatus.Value;
				switch(m_log.Status)
				{
					case DocumentStatusCode.Printed: return HALJobStatus.Printed;
					case DocumentStatusCode.Printing: return HALJobStatus.Printing;
					case DocumentStatusCode.Cancelled: return HALJobStatus.Cancelled;
					case DocumentStatusCode.Deleted: return HALJobStatus.Cancelled;
					case DocumentStatusCode.Error: return HALJobStatus.Error;
					case DocumentStatusCode.Spooled: return HALJobStatus.Spooled;
					case DocumentStatusCode.Paused: return HALJobStatus.Paused;
					default: return HALJobStatus.Error;
				}
			}
		}
		public string StatusMessage
		{
			get { return m_log.StatusMessage; }
		}
		public int Sheets
		{
			get { return m_log.Pages; }
		}
		public int LogicalPages
		{
			get { return m_log.LogicalPages; }
		}
		public int ColorPages
		{
			// A job not marked as color reports no color pages, whatever the entry count.
			get { return m_log.IsColor ? m_log.ColorPages : 0; }
		}
		public int PrintedPages
		{
			// Logical pages count as printed only when Status resolves to Printed, so for example
			// a Spooled job reports 0.
			get { return (this.Status == HALJobStatus.Printed) ? m_log.LogicalPages : 0; }
		}
		public int NumCopies
		{
			get { return 1; }
		}
		public int? NupMode
		{
			get { return null; }
		}

		public DateTime Date
		{
			get { return m_log.Date; }
		}
		public DateTime? DateCreated
		{
			get { return m_log.DateCreated; }
		}

        public int Priority
        {
            get { return 0; }
            set { throw new NotImplementedException("HALExternalJob.set_Priority"); }
        }
        public int Position
        {
            get { return 0; }
            set { throw new NotImplementedException("HALExternalJob.set_Position"); }
        }
		public int XDPI
		{
			get { return 300; }
		}
		public int YDPI
		{
			get { return 300; }
		}

		public long PaperWidth
		{
			// The casts truncate fractional sizes from the page format.
			get { return (long)this.PageFormat.Width; }
        }
		public long PaperHeight
		{
			get { return (long)this.PageFormat.Height; }
        }
		public double SurfaceRatio
		{
			get { return this.PageFormat.SurfaceA4; }
		}
		public string Media
		{
			get { return m_log.Media; }
        }
		public string Paper
		{
			get { return m_log.Paper; }
        }
		public string Tray
		{
			get { return m_log.Tray; }
		}
		public string JobPath
		{
			get { return null; }
			set {}
		}

		public Stream GetReadStream()
		{
			return null;
		}
		public bool IsFileAvailable()
		{
			return false;
		}
		public NoWriteEditableFile GetEditableFile()
		{
			return null;
		}

        /// <summary>
        /// Refresh, Update, Pause, Delete, AssertPaused, Resume and Restart have no effect. Those
        /// returning bool always report true.
        /// </summary>
        public void Refresh()
        {
        }
        public bool Update()
        {
			return true;
        }
        public void Dispose()
        {
			// After this, only SetTitle still checks for a null log. The other members read it
			// directly.
			m_log = null;
        }

        public bool Pause()
        {
            return true;
        }
        public bool Delete()
        {
            return true;
        }
        public void SetTitle(string newTitle)
        {
			if (m_log != null) m_log.Title = newTitle;
        }

		public bool IsIntermediateSpoolFormat
		{
			get { return false; }
		}
        public bool IsSpooling
        {
            get { return false; }
        }
        public bool IsPrinting
        {
			// Unlike Status, IsPrinting and IsError look only at the document status and ignore
			// JobStatus.
			get { return m_log.Status == DocumentStatusCode.Printing; }
        }
        public bool IsDeleting
        {
			get { return false; }
        }
        public bool IsReady
        {
			get { return false; }
        }
        public bool IsError
        {
			get { return m_log.Status == DocumentStatusCode.Error; }
        }
        public bool IsPaused
        {
			get { return false; }
        }

		/// <summary>
		/// These wrap the entry's plain bool flags, so they never return null here.
		/// </summary>
		public bool? IsColor
		{
			get { return m_log.IsColor; }
		}
		public bool? IsLandscape
		{
			get { return m_log.IsLandscape; }
		}
		public bool? IsDuplex
		{
			get { return m_log.IsDuplex; }
		}
		public bool? IsStapled
		{
			get { return m_log.IsStapled; }
		}
		public bool? IsFolded
		{
			get { return m_log.IsFolded; }
		}
		public bool? IsEconoMode
		{
			get { return m_log.IsEconoMode; }
		}
		public bool? IsHighQuality
		{
			get { return m_log.IsHighQuality; }
		}
		public bool? HasSeparatorPage
		{
			get { return m_log.HasSeparatorPage; }
		}

		public string SerializeMetas()
		{
			// Throws NotImplementedException on every call.
			throw new NotImplementedException();
		}
		public void AssertPaused()
		{
		}
		public void Resume()
		{
		}
		public void Restart()
		{
		}

        public string Type { get { return m_log.Type; } }
        public string Code { get { return m_log.Code; } }

		#endregion

		private HALLogEntry m_log;
    }
}
