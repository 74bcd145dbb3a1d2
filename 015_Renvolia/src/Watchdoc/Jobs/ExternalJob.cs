/*
 * Adapts a HALLogEntry, a job record read from an external log, to the IJob interface so the rest
 * of the program can handle it like a queued job. Most properties read straight through to the
 * current entry, while user, domain and full name come from the Token when one is set and from the
 * entry otherwise. SetEntry is the one place the entry is replaced, and it also recomputes the
 * page format from the media name and the filtered Title and Type, so assigning Entry keeps those
 * values in step. HALJob wraps the current entry in a new HALExternalJob on each read. Many IJob
 * members return fixed values (no file, no delay, one copy, priority 0) because the job has no
 * local spool data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Renvolia.Watchdoc.HAL;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.PDL;
using Renvolia.HAL.FileAccess;

namespace Renvolia.Watchdoc.Jobs
{
	/// <summary>
	/// Job imported from an external system
	/// </summary>
	[DebuggerDisplay("JobId={m_entry.JobId}, Queue={Queue.Id}, Title={Title}, Type={Type}, User={Token.Account}, Code={m_entry.Code}")]
	public sealed class ExternalJob : IJob, IDisposable
	{

		#region Constructor / Destructor ...

		/// <summary>
		/// The entry must not be null, but the queue may be: OriginalQueueId is then null and
		/// StatId stays 0. SetEntry runs last so that Title, Type and the page format are derived
		/// from the entry.
		/// </summary>
		public ExternalJob(IPrinterQueue queue, HALLogEntry entry, Token token)
		{
			Contract.NotNull(entry, nameof(entry));

			this.Queue = queue;
			this.Token = token;
			this.OriginalQueueId = queue?.Id;

			SetEntry(entry);
		}

		/// <summary>
		/// Special constructor : create an external job linked to a provisional stat already in the database.
		/// </summary>
		public ExternalJob(IPrinterQueue queue, HALLogEntry entry, Token token, long statId)
		{
			Contract.NotNull(entry, nameof(entry));

			this.Queue = queue;
			this.Token = token;
			this.OriginalQueueId = queue?.Id;
			// StatId is get-only, so this constructor is the only way to link the job to an
			// existing stat record.
			this.StatId = statId;

			SetEntry(entry);
		}
		/// <summary>
		/// Clears the queue and the entry. The object must not be used afterwards, because most
		/// members read one of them.
		/// </summary>
		public void Dispose()
		{
			this.Queue = null;
			m_entry = null;
		}

		#endregion

		#region Properties ...

		private HALLogEntry m_entry;
		public HALLogEntry Entry
		{
			get { return m_entry;  }
			// Goes through SetEntry, so a new entry is null-checked and also refreshes Title, Type
			// and the page format.
			set { SetEntry(value); }
		}

		public string JobId
		{
			get { return m_entry.JobId; }
		}

		public string SpoolerSource
		{
			// A null or empty source counts as "WINSPL", the same default that the HALExternalJob
			// constructor uses.
			get { return string.IsNullOrEmpty(m_entry.SpoolerSource)? "WINSPL": m_entry.SpoolerSource ; }
		}

		public string SpoolerId
		{
			// A null or zero numeric id falls back to RemoteJobId. For example, SpoolerId 42 gives
			// "42", while a null SpoolerId gives RemoteJobId.
			get { return m_entry.SpoolerId.GetValueOrDefault() != 0 ? m_entry.SpoolerId.GetValueOrDefault().ToString() : m_entry.RemoteJobId; }
		}

		public string RemoteServerId
		{
			get { return m_entry.QueueSite; }
		}

		public JobState State
		{
			get
			{
				// Cancelled and Deleted both map to Deleted, and Offline maps to Error.
				switch(m_entry.JobStatus)
				{
					case HALJobStatus.Unknown:   	 return JobState.Undefined;
					case HALJobStatus.Spooled:   	 return JobState.Spooled;
					case HALJobStatus.Paused:    	 return JobState.Paused;
					case HALJobStatus.Printing:  	 return JobState.Printing;
					case HALJobStatus.Deleting:  	 return JobState.Deleting;
					case HALJobStatus.Printed:   	 return JobState.Printed;
					case HALJobStatus.Cancelled:  return JobState.Deleted;
					case HALJobStatus.Error:      return JobState.Error;
					case HALJobStatus.Spooling:   return JobState.Spooling;
					case HALJobStatus.Offline:    return JobState.Error;
					case HALJobStatus.Deleted:    return JobState.Deleted;
					case null:
					{
						// With no HAL status, the document status decides: only Printed gives
						// Printed, and any other code gives Paused.
						return m_entry.Status == DocumentStatusCode.Printed ? JobState.Printed : JobState.Paused;
					}
					default:
					{
						return JobState.Undefined;
					}
				}
			}
		}

		public string Key
		{
			// With no key in the entry, this object's hash code is used in uppercase hex, so a
			// hash of 255 gives "FF".
			get { return string.IsNullOrEmpty(m_entry.Key) ? GetHashCode().ToString("X") : m_entry.Key; }
		}

		public string Title
		{
			get;
			private set;
		}
		public string OriginalTitle
		{
			// Title is already filtered by SetEntry, so this returns the filtered title and not
			// the raw entry title.
			get { return this.Title; }
		}

		public string Type
		{
			get;
			private set;
		}

		public Token Token { get; set; }

		public bool IsAnalyzed
		{
			get { return true; }
		}

		public bool IsUnblocked
		{
			get { return true; }
		}

		public bool IsVirtual
		{
			get { return m_entry.Status == DocumentStatusCode.VirtualPrinted || m_entry.Status == DocumentStatusCode.VirtualSpooled; }
		}

		public long StatId { get; }
		public long? TransactionId
		{
			get { return null; }
		}

		public FailureType LastFailureType { get; set; }
		public string LastFilterId { get; set; }
		public string LastEvaluatedFilterId { get; set; }

		public IPrinterQueue Queue { get; private set; }
		IPrinterQueue IJob.Parent
		{
			get { return this.Queue; }
		}
		public IPrinter Printer { get { return null; } }
		IPrinter IJob.ParentPrinter
		{
			get { return this.Printer; }
		}
		public string QueueId
		{
			// QueueId, QueueName and QueueBrand require a non-null Queue.
			get { return this.Queue.Id; }
		}
		public string QueueName
		{
			get { return this.Queue.Name; }
		}
		public string QueueDriver
		{
			// The entry's driver takes precedence, and the queue is read only when the entry has
			// none.
			get { return string.IsNullOrEmpty(m_entry.Driver)? this.Queue.Driver : m_entry.Driver; }
		}
		public string QueueBrand
		{
			get { return this.Queue.Brand; }
		}
		public string OriginalQueueId { get; set; }

		public string Code
		{
			get { return m_entry.Code; }
		}

		public string User
		{
			get { return this.Token != null ? this.Token.Name : m_entry.User; }
		}
		public string Domain
		{
			get { return this.Token != null ? this.Token.Domain : m_entry.Domain; }
		}
		public string FullName
		{
			get { return this.Token != null ? this.Token.FullName : m_entry.FullName; }
		}

		public IStation Station { get { return null; } }
		public string StationName
		{
			get { return m_entry.Station; }
		}
		public string StationIP
		{
			get { return m_entry.StationIP; }
		}
		public string StationDNS
		{
			get { return m_entry.Station; }
		}
		public string StationOS
		{
			get { return null; }
		}

		public IHALJob HALJob
		{
			// The wrapper shares this entry object, so writing its Title changes the entry. The
			// cached Title here is only recomputed by SetEntry.
			get { return new HALExternalJob(m_entry); }
		}
		public string Path
		{
			get { return null; }
		}
		public long Size
		{
			get { return m_entry.Size; }
		}
		public DateTime Date
		{
			get { return m_entry.Date; }
		}
		public DateTime? DateCreated
		{
			get { return m_entry.DateCreated; }
		}
		public DateTime Expiration
		{
			get { return DateTime.MinValue; }
		}

		public TimeSpan Delay
		{
			get { return TimeSpan.Zero; }
		}
		public TimeSpan GetDelay(IPrinterQueue queue = null)
		{
			return TimeSpan.Zero;
		}

		public int Priority
		{
			get { return 0; }
		}

		public int Sheets
		{
			get { return m_entry.Pages; }
		}
		public int LogicalPages
		{
			get { return m_entry.LogicalPages; }
		}
		public int ColorPages
		{
			get { return m_entry.ColorPages; }
		}
		public int GetColorPages(IPrinterQueue queue)
		{
			return m_entry.ColorPages;
		}

		public int Copies
		{
			get { return 1; }
		}
		public int NupMode
		{
			// A spooler N-up of 0 is reported as 1.
			get { return m_entry.SpoolerNup == 0 ? 1 : m_entry.SpoolerNup; }
		}

		public int Surface
		{
			// The cast truncates the product: a format surface of 1.5 over 3 logical pages gives
			// 4.5, reported as 4.
			get { return (int)(m_jpf.Surface * m_entry.LogicalPages); }
		}
		public double SurfaceRatio
		{
			get { return m_jpf.SurfaceA4; }
		}
		public bool IsLargeFormat
		{
			get { return m_jpf.IsLarge; }
		}

		public int ImageDensity
		{
			get { return m_entry.Density; }
		}
		public int ColorDensity
		{
			get { return m_entry.Saturation; }
		}
		public int XDPI
		{
			// A zero X resolution defaults to 600, and YDPI falls back to XDPI, so an entry with
			// both at zero reports 600 by 600.
			get { return (EqualityComparer<int>.Default.Equals(m_entry.XDPI, 0)) ? 600 :  m_entry.XDPI; }
		}
		public int YDPI
		{
			get { return (EqualityComparer<int>.Default.Equals(m_entry.YDPI, 0)) ? this.XDPI : m_entry.YDPI; }
		}

		public bool IsLandscape
		{
			get { return m_entry.IsLandscape; }
		}

		public bool IsColor
		{
			get { return m_entry.IsColor; }
		}
		public bool GetIsColor(IPrinterQueue queue = null)
		{
			return m_entry.IsColor;
		}
		public bool IsDuplex
		{
			get { return m_entry.IsDuplex; }
		}
		public bool GetIsDuplex(IPrinterQueue queue = null)
		{
			return m_entry.IsDuplex;
		}
		public bool CouldBeInDuplex
		{
			get { return GetCouldBeInDuplex(); }
		}
		public bool GetCouldBeInDuplex(IPrinterQueue queue = null)
		{
			if (queue == null) queue = this.Queue;
			// A null queue counts as duplex-capable. For example, a simplex 5-page job with no
			// queue gives true, and a 1-page job gives false.
			return !m_entry.IsDuplex && m_entry.LogicalPages > 1 && (queue == null || queue.IsDuplexCapable);
		}
		public bool IsStapled
		{
			get { return m_entry.IsStapled; }
		}
		public bool IsFolded
		{
			get { return m_entry.IsFolded; }
		}
		public bool IsEconoMode
		{
			get { return m_entry.IsEconoMode; }
		}
		public bool IsHighQuality
		{
			get { return m_entry.IsHighQuality; }
		}

		public bool IsPreviewable
		{
			get { return false; }
		}
		public bool IsResidual
		{
			get { return false; }
		}
		public bool HasSeparatorPage
		{
			get { return m_entry.HasSeparatorPage; }
		}
		public string MediaName
		{
			get { return m_entry.Media; }
		}
		public double PageWidth
		{
			get { return m_jpf.Width; }
		}
		public double PageHeight
		{
			get { return m_jpf.Height; }
		}

		/// <summary>
		/// UnblockCost and RealCost write through to the shared entry. InitialCost reads RealCost
		/// and ignores assigned values.
		/// </summary>
		public double UnblockCost
		{
			get { return m_entry.Cost; }
			set { m_entry.Cost = value; }
		}
		public double RealCost
		{
			get { return m_entry.RealCost; }
			set { m_entry.RealCost = value; }
		}
		public double InitialCost
		{
			get { return m_entry.RealCost; }
			set {}
		}
		public double Cost(Token token, IPrinterQueue queue)
		{
			// The explicit queue wins over the job's own queue. Either must be a PrinterQueue, or
			// an ArgumentException is thrown.
			var pq = (queue ?? this.Queue) as PrinterQueue;
			if (pq == null)
				throw new ArgumentException("Unsupported queue type", nameof(queue));

			var pricing = pq.SelectPricingScheme(token, this);

			// The queue picks a pricing scheme for this token and job. When there is no scheme,
			// the cost is 0.0.
			return pricing?.Evaluate(this, queue) ?? 0.0;
		}

		private PageFormat m_jpf;

		#endregion

		#region Methods ...

		public Stream GetReadStream() { return null; }

		#endregion

		public bool IsNotifiedSpooled { get; set; }
		public bool IsNotifiedPrinting { get; set; }
		public bool IsNotifiedPrinted { get; set; }
		public bool IsNotifiedDeleted { get; set; }

		/// <summary>
		/// Built from queue id and job id, so queue "Q1" with job "123" gives "Q1_123". It needs a
		/// non-null Queue.
		/// </summary>
		public string PreAuthorizationKey => this.QueueId + "_" + this.JobId;

		[MemberNotNull(nameof(Title), nameof(Type), nameof(m_entry))]
		public void SetEntry(HALLogEntry entry)
		{
			Contract.NotNull(entry, nameof(entry));

			m_entry = entry;
			// The page format is resolved once per entry and feeds Surface, SurfaceRatio,
			// IsLargeFormat, PageWidth and PageHeight.
			m_jpf = PageFormat.FromName(entry.Media);

			// Print jobs, meaning an empty type or "print", get their title cleaned by
			// JobTitleFilter, which also reports the job type stored as a keyword. Other types
			// keep their raw title ("No title" when null) and their own type string.
			if (string.IsNullOrEmpty(entry.Type) || entry.Type == "print")
			{
				JobType jt;
				this.Title = JobTitleFilter.Filter(entry.Title, null, out jt);
				this.Type = JobTitleFilter.JobTypeToKeyword(jt);
			}
			else
			{
				this.Title = entry.Title ?? "No title";
				this.Type = entry.Type;
			}
		}
	}
}
