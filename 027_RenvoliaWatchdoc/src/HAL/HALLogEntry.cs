/*
 * Describes one print, copy, scan or fax job as a flat set of settable properties, read and
 * written by XmlSerializer under the name "LogEntry". It covers job identity, user and station,
 * page and cost counts, finishing options, spool-format details and audit fields. Entries can be
 * copied two ways: the copy constructor assigns properties one by one, and ShallowCopy clones
 * every field. The static helpers build a one-page test job, and Validate checks that a job has at
 * least one logical page.
 */
using System;
using System.Xml.Serialization;
using System.Diagnostics;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.HAL
{
	/// <summary>
	/// Serializable lets the binary path in HALLogEntrySerializer accept this type. DebuggerDisplay
	/// shows an entry in the debugger as, for example, "JobId=1, Date=…, User=DOM\bob, Title=…,
	/// Pages=1/1/0".
	/// </summary>
	[Serializable]
	[XmlType(TypeName = "LogEntry")]
	[DebuggerDisplay("JobId={JobId}, Date={Date}, User={Domain}\\{User}, Title={Title}, Pages={Pages}/{LogicalPages}/{ColorPages}")]
	public sealed class HALLogEntry
	{
		private static readonly SiouxSink Sioux = new SiouxSink("HALLOG", "HALLogEntry");

		#region Basic stuff...

		public int Version { get; set; }
		public string JobId { get; set; }
		public string SpoolerSource { get; set; }
		public int? SpoolerId { get; set; }
		public string RemoteJobId { get; set; }
		public string Key { get; set; }
		public string Type { get; set; }
		public string Title { get; set; }
		public string Queue { get; set; }
		public string QueueGroup { get; set; }
		public string QueueSite { get; set; }
		public string Printer { get; set; }
		public string Domain { get; set; }
		public string User { get; set; }
		public string FullName { get; set; }
		public bool LoginTrusted { get; set; }
		public string Station { get; set; }
		public string StationIP { get; set; }
		public string PrintServerIP { get; set; }
		public string Driver { get; set; }
		public string Code { get; set; }

		/// <summary>
		/// OnePageJob sets Date and DateCreated to the same instant. DateCreated is nullable and
		/// may be absent, unlike Date.
		/// </summary>
		public DateTime Date { get; set; }
		public DateTime? DateCreated { get; set; }
		
		public long Size { get; set; }
		public int Pages { get; set; }
		public int LogicalPages { get; set; }
		public int Copies { get; set; }
		public int ColorPages { get; set; }

		public double Cost { get; set; }
		public double RealCost { get; set; }

		public string Media { get; set; }
		public int Surface { get; set; }
		public int Saturation { get; set; }
		public int Density { get; set; }

		public string Destination { get; set; }
		public DateTime Operation { get; set; }

		public bool IsPrinted { get; set; }
		public bool IsCompleted { get; set; }
		public DocumentStatusCode Status { get; set; }
		public HALJobStatus? JobStatus { get; set; }
		public string StatusMessage { get; set; }

		public bool IsLandscape { get; set; }
		public bool IsColor { get; set; }
		public string Paper { get; set; }
		public string Tray { get; set; }
		public string OutputBin { get; set; }

		public bool IsDuplex { get; set; }
		public bool IsFolded { get; set; }
		public bool IsStapled { get; set; }
		public bool IsEconoMode { get; set; }
		public bool IsHighQuality { get; set; }

		public string Features { get; set; }

		public string UID { get; set; }
		public DateTime DateUnblocked { get; set; }
		public bool AlreadyPaid { get; set; }
		public long? TransactionId { get; set; }

		#endregion

		#region PDL Info...

		public string Application { get; set; }
		public int NumJobs { get; set; }
		public string SpoolFormat { get; set; }
		public int SpoolerPages { get; set; }
		public int SpoolerCopies { get; set; }
		public int SpoolerNup { get; set; }
		public bool HasSeparatorPage { get; set; }

		public int XDPI { get; set; }
		public int YDPI { get; set; }

		#endregion

		#region Remote Print...

		/// <summary>
		/// PreAuthorizationKey below has no setter and is rebuilt on each read from Queue and
		/// JobId. For example, Queue "Q1" and JobId "42" give "Q1_42". A null Queue is concatenated
		/// as empty, giving "_42".
		/// </summary>
		public bool RemotePrint { get; set; }
		/// <summary>Generate the unique key used to preauthorize this job</summary>
		public string PreAuthorizationKey { get { return Queue + "_" + JobId; } }

		#endregion

		#region Auditing...
		public string TicketId { get; set; }
		public string ActorType { get; set; }
		public string ActorVersion { get; set; }
		public string ActorOrigin { get; set; }
		#endregion

		#region Constructors

		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to create entries when
		/// deserializing.
		/// </summary>
		public HALLogEntry()
		{
		}

		/// <summary>Performs a deep clone of the Log Entry object</summary>
		/// <remarks>If an entry contains references to other objects (ex: list), the clone will reference the original object, not a copy!</remarks>
		public HALLogEntry(HALLogEntry e)
		{
			// Each property is assigned by hand, so a property added to the class is not copied
			// unless a line is added here, whereas ShallowCopy picks it up automatically. A null e
			// throws NullReferenceException on this first read.
			this.AlreadyPaid = e.AlreadyPaid;
			this.Application = e.Application;
			this.Code = e.Code;
			this.ColorPages = e.ColorPages;
			this.Copies = e.Copies;
			this.Cost = e.Cost;
			// A DateTime rebuilt from Ticks alone gets Kind Unspecified. A Local Date such as the
			// one OnePageJob sets keeps its clock value but loses its Kind in the copy. Operation
			// and DateUnblocked below behave the same way.
			this.Date = new DateTime(e.Date.Ticks);
			// A null DateCreated stays null. Otherwise it is rebuilt from its ticks like Date.
			this.DateCreated = e.DateCreated != null ? new DateTime(e.DateCreated.Value.Ticks) : null;
			this.DateUnblocked = new DateTime(e.DateUnblocked.Ticks);
			this.Density = e.Density;
			this.Destination = e.Destination;
			this.Domain = e.Domain;
			this.Driver = e.Driver;
			this.Features = e.Features;
			this.FullName = e.FullName;
			this.HasSeparatorPage = e.HasSeparatorPage;
			this.IsColor = e.IsColor;
			this.IsDuplex = e.IsDuplex;
			this.IsEconoMode = e.IsEconoMode;
			this.IsFolded = e.IsFolded;
			this.IsHighQuality = e.IsHighQuality;
			this.IsLandscape = e.IsLandscape;
			this.IsPrinted = e.IsPrinted;
			this.IsCompleted = e.IsCompleted;
			this.IsStapled = e.IsStapled;
			this.JobId = e.JobId;
			this.Key = e.Key;
			this.LogicalPages = e.LogicalPages;
			this.LoginTrusted = e.LoginTrusted;
			this.Media = e.Media;
			this.NumJobs = e.NumJobs;
			this.Operation = new DateTime(e.Operation.Ticks);
			this.OutputBin = e.OutputBin;
			this.Pages = e.Pages;
			this.Paper = e.Paper;
			this.Printer = e.Printer;
			this.PrintServerIP = e.PrintServerIP;
			this.Queue = e.Queue;
			this.QueueGroup = e.QueueGroup;
			this.QueueSite = e.QueueSite;
			this.RealCost = e.RealCost;
			this.Saturation = e.Saturation;
			this.Size = e.Size;
			this.SpoolerCopies = e.SpoolerCopies;
			this.SpoolerNup = e.SpoolerNup;
			this.SpoolerPages = e.SpoolerPages;
			this.SpoolFormat = e.SpoolFormat;
			this.Station = e.Station;
			this.StationIP = e.StationIP;
			this.Status = e.Status;
			this.Surface = e.Surface;
			this.Title = e.Title;
			this.TransactionId = e.TransactionId;
			this.Tray = e.Tray;
			this.Type = e.Type;
			this.UID = e.UID;
			this.User = e.User;
			this.Version = e.Version;
			this.XDPI = e.XDPI;
			this.YDPI = e.YDPI;
			this.SpoolerSource = e.SpoolerSource;
			this.SpoolerId = e.SpoolerId;
			this.RemoteJobId = e.RemoteJobId;
			this.JobStatus = e.JobStatus;
			this.StatusMessage = e.StatusMessage;
			this.RemotePrint = e.RemotePrint;
			this.TicketId = e.TicketId;
			this.ActorType = e.ActorType;
			this.ActorVersion = e.ActorVersion;
			this.ActorOrigin = e.ActorOrigin;
		}

		/// <summary>Performs a shallow clone of the Log Entry object</summary>
		/// <remarks>If an entry contains references to other objects (ex: list), the clone will reference the original object, not a copy!</remarks>
		public HALLogEntry ShallowCopy()
		{
			// MemberwiseClone copies all fields, including the backing fields of the
			// auto-properties. Strings are immutable, so sharing them between the two entries is
			// harmless.
			return (HALLogEntry)this.MemberwiseClone();
		}

		#endregion

		#region Helpers

		/// <summary>
		/// CopyJob, PrintJob, ScanJob and FaxJob differ only in the type string they pass to
		/// OnePageJob.
		/// </summary>
		public static HALLogEntry CopyJob(bool isColor, bool isDuplex, string media)
		{
			return OnePageJob(isColor, isDuplex, media, "copy");
		}

		public static HALLogEntry PrintJob(bool isColor, bool isDuplex, string media)
		{
			return OnePageJob(isColor, isDuplex, media, "print");
		}

		public static HALLogEntry ScanJob(bool isColor, bool isDuplex, string media)
		{
			return OnePageJob(isColor, isDuplex, media, "scan");
		}

		public static HALLogEntry FaxJob(bool isColor, bool isDuplex, string media)
		{
			return OnePageJob(isColor, isDuplex, media, "fax");
		}

		public static HALLogEntry OnePageJob(bool isColor, bool isDuplex, string media, string type)
		{
			// The clock is read once so that Date and DateCreated hold exactly the same value.
			DateTime now = DateTime.Now;
			// The result is a single-page job. For example, PrintJob(true, false, "") gives Type
			// "print", Title "printjob 1p", Media "A4" (the fallback for null or empty media),
			// Pages 1, LogicalPages 1 and ColorPages 1. With isColor false, ColorPages is 0. The
			// result passes Validate.
			return new HALLogEntry
			{
				Date = now,
				DateCreated = now,
				IsColor = isColor,
				IsDuplex = isDuplex,
				IsPrinted = false,
				IsCompleted = false,
				JobId = "1",
				SpoolerId = 1,
				ColorPages = isColor ? 1 : 0,
				LogicalPages = 1,
				Media = String.IsNullOrEmpty(media) ? "A4" : media,
				Pages = 1,
				Title = type + "job 1p",
				Type = type,
				Version = 0
			};
		}
		#endregion

		#region Validation...

		public void Validate()
		{
			// Zero or negative logical pages are rejected. Nothing else is checked, so Pages or
			// ColorPages can be any value.
			if (this.LogicalPages <= 0)
				throw new InvalidOperationException("LogicalPages must be greater than 0!");
		}

		#endregion
	}

}
