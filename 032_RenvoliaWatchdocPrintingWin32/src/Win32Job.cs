/*
 * Wraps one Windows spooler print job for the HAL layer, exposing its JOB_INFO_2 fields, DEVMODE
 * settings and driver private data as IHALJob properties. A job is built empty, from a known
 * JOB_DESC_2 snapshot, or from an ADDJOB_INFO_1 that supplies only an id and a spool path. The
 * cached m_jd2 snapshot is the state most members read: after construction it is replaced by
 * Refresh and cleared by Dispose. Priority and Position setters edit that snapshot and mark it
 * dirty, and Update pushes it back through the owning Win32Printer. DEVMODE-based properties go
 * through HasDMField, so they return defaults whenever CanTrustDevMode judged the snapshot
 * untrustworthy.
 */
namespace Renvolia.Watchdoc.Printing.Win32
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.HAL.FileAccess;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Printing.Win32.API;
	using Renvolia.Win32;
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Xml.Serialization;

	[DebuggerDisplay("JobId={JobId}, Printer={m_printer.m_name}, Path={m_path}")]
	public sealed class Win32Job : IHALJobWithPath, IHALJob, IDisposable
	{
		#region Private Members...

		/// <summary>
		/// Cached snapshot of the native job description. It is null for jobs built without one and
		/// after Dispose, and the getters fall back to defaults when it is null.
		/// </summary>
		private JOB_DESC_2	m_jd2;
		/// <summary>
		/// Set when the snapshot holds local edits not yet sent. Update only calls SetJob while
		/// this is true, and Refresh clears it.
		/// </summary>
		private bool		m_dirty;

		// readonly
		private Win32Printer	m_printer;
		private string			m_path;
		/// <summary>
		/// Result of CanTrustDevMode for the current snapshot. HasDMField refuses every DEVMODE
		/// field while this is false.
		/// </summary>
		private bool			m_canTrustDevMode;

		/// <summary>
		/// Text form of JobId, computed once. JobId is get-only, so the cache cannot go stale.
		/// </summary>
		private string			m_cachedId;

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("WINSPL", "Win32Job");

		private static XmlSerializer s_Serializer;

		#endregion

		#region Constructors...

		/// <summary>
		/// Build an empty instance.
		/// </summary>
		internal Win32Job(Win32Printer printer)
		{
			m_printer = printer;
			// -1 marks a job that has no spooler id yet.
			JobId = -1;
			m_dirty = true;
		}

		/// <summary>
		/// Wraps around an already known native job.
		/// </summary>
		internal Win32Job(Win32Printer printer, JOB_DESC_2 jd2)
		{
			Contract.NotNull(jd2, nameof(jd2));

			m_printer = printer;

			// m_dirty stays false here, so Update does nothing until a setter changes the
			// snapshot.
			JobId = jd2.JI2.JobId;
			m_jd2 = jd2;
			m_canTrustDevMode = CanTrustDevMode(jd2);
		}

		/// <summary>
		/// Builds a deferred job, that can later be hydrated into a native job.
		/// </summary>
		internal Win32Job(Win32Printer printer, ADDJOB_INFO_1 aji1)
		{
			m_printer = printer;
			JobId = aji1.JobId;
			// Only the id and spool path are known. m_jd2 stays null until Refresh fetches it, so
			// the descriptive getters return defaults meanwhile.
			m_path = aji1.Path;
			m_dirty = true;
		}

		#endregion

		#region IHALJob + IHALJobWithPath...

		/// <summary>
		/// Local ID of this job.
		/// </summary>
		public string Id
		{
			get { return m_cachedId ?? (m_cachedId = this.JobId.ToString(CultureInfo.InvariantCulture)); }
		}

		public string SpoolerSource => "WINSPL";

		public string SpoolerId => this.Id;

		/// <summary>
		/// Spooler ID of the job.
		/// </summary>
		public int JobId { get; }

		/// <summary>
		/// NOT SUPPORTED: no remote server.
		/// </summary>
		public string RemoteServerId { get { return null; } }

		public IHALDevice Printer
		{
			get { return m_printer; }
			// The cast throws InvalidCastException for any non-null device that is not a
			// Win32Printer.
			set { m_printer = (Win32Printer) value; }
		}

		public string Title
		{
			get { return m_jd2?.JI2.pDocument ?? string.Empty; }
		}

		public void SetTitle(string newTitle)
		{
			// The title goes both into the cached snapshot and straight to the spooler through the
			// printer, so it does not wait for Update.
			if (m_jd2 != null) m_jd2.JI2.pDocument = newTitle;
			if (m_printer != null) m_printer.SetJobTitle(this.JobId, newTitle);
		}


		public string Station
		{
			get
			{
				var jd2 = m_jd2;
				if (jd2 == null) return string.Empty;

				// Station is taken from a user name of the form 'user (station)'. For 'user (PC1)'
				// the match is at 4, the text after ' (' is 'PC1)', and dropping its last
				// character gives 'PC1'. Without that pattern the snapshot's machine name is
				// returned.
				var stationPos = jd2.JI2.pUserName?.IndexOf(" (", StringComparison.Ordinal);
				if (stationPos != null && stationPos.Value >= 0)
				{
					// user[@]*(station)
					var tmp = jd2.JI2.pUserName.Substring(stationPos.Value + 2);
					return tmp.Substring(0, tmp.Length - 1);
				}

				return jd2.JI2.pMachineName;
			}
		}

		public string User
		{
			get
			{
				var jd2 = m_jd2;
				if (jd2 == null) return string.Empty;

				var userName = jd2.JI2.pUserName;
				// With no snapshot the result is an empty string, but with an empty user name it
				// is null.
				if (string.IsNullOrEmpty(userName)) return null;
				userName = userName.Trim();

				int pos;
				// A trailing [..] block is cut off when '[' is not the first character, so 'user
				// [PC1]' gives 'user'; the result then reaches the final return.
				if (userName.EndsWith("]", StringComparison.Ordinal))
				{ // Could be prefixed with station
					pos = userName.LastIndexOf("[", StringComparison.Ordinal);
					if (pos > 0) userName = userName.Substring(0, pos).Trim();
				}
				else if (userName.EndsWith(")", StringComparison.Ordinal))
				{ // Could be suffixed with station
					pos = userName.IndexOf(" (", StringComparison.Ordinal);
					if (pos > 0)
					{
						return userName.Substring(0, pos).Trim();
					}
					// A whole name wrapped in parentheses, such as '(user)', loses them and gives
					// 'user'. Any other name ending in ')' is returned trimmed.
					if (userName.Length > 2 && userName[0] == '(' && userName[userName.Length-1] == ')')
					{ // no station, but surrounded with a ()
						return (userName.Substring(1, userName.Length - 2));
					}
					return userName;
				}

				return userName;
			}
		}

		public long Size
		{
			get { return m_jd2?.JI2.Size ?? 0; }
		}

		public HALJobStatus Status
		{
			get
			{
				var jd2 = m_jd2;
				// Without a snapshot, the status is the unchecked cast of -1 instead of a value
				// produced by MapStatus.
				return jd2 != null ? MapStatus(jd2.JI2.Status) : unchecked((HALJobStatus)(-1));
			}
		}

		private bool IsStatus(JOB_STATUS status)
		{
			var jd2 = m_jd2;
			// True when any bit of the given mask is set in the cached status.
			return jd2 != null && (jd2.JI2.Status & status) != 0;
		}

		public string StatusMessage
		{
			get
			{
				var lang = WmlMessages.CurrentApplication.GetLanguagePack(null, false);
				string job = null, error = null;
				string paper = null;

				// Only the first matching activity is used, in the order spooling, printing,
				// deleting, offline.
				if (IsStatus(JOB_STATUS.SPOOLING)) job = lang.GetMessage("status/job-spooling");
				else if (IsStatus(JOB_STATUS.PRINTING)) job = lang.GetMessage("status/job-printing");
				else if (IsStatus(JOB_STATUS.DELETING)) job = lang.GetMessage("status/job-deleting");
				else if (IsStatus(JOB_STATUS.OFFLINE)) job = lang.GetMessage("status/job-offline");
				
				if (IsStatus(JOB_STATUS.PAPEROUT)) paper = lang.GetMessage("status/paper-out");

				if (IsStatus(JOB_STATUS.ERROR) || IsStatus(JOB_STATUS.BLOCKED)) error = lang.GetMessage("status/job-error");
				else if (IsStatus(JOB_STATUS.USER_INTERVENTION)) error = lang.GetMessage("status/job-user-intervention");
				
				
				// Worked through: ERROR alone leaves job null, so the error text becomes the main
				// message and is not repeated. PRINTING|PAPEROUT gives the printing text, then ',
				// ' and the paper-out text. No relevant bits give the online text, or the paused
				// text if PAUSED is set.
				if (job == null)
				{ // No special status
					if (error == null)
					{ // no error (including paper out)
						if (IsStatus(JOB_STATUS.PAUSED)) job = lang.GetMessage("status/job-paused");
						else job = lang.GetMessage("status/job-online");
					}
					else
					{ // No special job status (normal), but an error
						job = error;
						error = null; // Cancel error display
					}
				}

				if (error != null) job += ", " + error;
				if (paper != null) job += ", " + paper;
			
				return job;
			}
		}

		public int Sheets
		{
			get
			{
				if (m_jd2 != null)
				{
					// Sheets and LogicalPages both report the spooler's total page count.
					return m_jd2.JI2.TotalPages;
				}
				return 0;
			}
		}

		public int LogicalPages
		{
			get
			{
				if (m_jd2 != null)
				{
					return m_jd2.JI2.TotalPages;
				}
				return 0;
			}
		}

		public int ColorPages
		{
			get
			{
				// A null (unknown) or false IsColor means no color pages; otherwise every logical
				// page counts as color.
				if (IsColor != true) return 0;
				return this.LogicalPages;
			}
		}

		public int NumCopies
		{
			get
			{
				// Copies default to 1 when the field is absent or the DEVMODE is untrusted, and
				// any value of 1 or less is clamped to 1.
				if (!HasDMField(DevModeFields.COPIES)) return 1;
				if (m_jd2.DevMode.dmCopies <= 1) return 1;
				return m_jd2.DevMode.dmCopies;
			}
		}

		public int PrintedPages
		{
			get
			{
				if (m_jd2 == null) return 0;
				var pagesPrinted = m_jd2.JI2.PagesPrinted;
				// Negative counts yield -1. Counts above 0xFFFF keep only their low 16 bits, so
				// 0x10003 becomes 3.
				if (pagesPrinted < 0) return -1;
				if (pagesPrinted == 0) return 0;
				if (pagesPrinted > 0xFFFF) pagesPrinted &= 0xFFFF;
				return pagesPrinted;
			}
		}

		/// <summary>The date of the job submission (or the time of the job instanciation/request if job not spooled)</summary>
		public DateTime Date
		{
			// Without a snapshot this falls back to the current time, so successive reads return
			// different values.
			get { return m_jd2?.JI2.Submitted.ToDateTime() ?? DateTime.Now; }
		}

		/// <summary>
		/// The date when the printer received the job.
		/// </summary>
		public DateTime? DateCreated
		{
			get { return (m_jd2 == null ? DateTime.Now : m_jd2.JI2.Submitted.ToDateTime()); }
		}

		public int Priority
		{
			get { return m_jd2?.JI2.Priority ?? 0; }
			set
			{
				// Priority and Position only edit the cached snapshot; the spooler sees the change
				// when Update is called.
				if (m_jd2 != null) m_jd2.JI2.Priority = value;
				// Don't need to change the place of the job now, instead just update when exiting this method
				m_dirty = true;
			}
		}

		public int Position
		{
			get { return m_jd2?.JI2.Position ?? 0; }
			set
			{
				if (m_jd2 != null) m_jd2.JI2.Position = value;
				// Don't need to change the place of the job now, instead just update when exiting this method
				m_dirty = true;
			}
		}

		public int XDPI
		{
			get
			{
				// Non-positive values fall back to 300, so negative quality presets stored in
				// dmPrintQuality never show up as a resolution.
				if (!HasDMField(DevModeFields.PRINTQUALITY)) return 300;

				var xDPI = m_jd2.DevMode.dmPrintQuality;
				if (xDPI <= 0) return 300;
				return xDPI;
			}
		}

		public int YDPI
		{
			get
			{
				// YDPI follows the same rule as XDPI but reads dmYResolution under its own field
				// flag.
				if (!HasDMField(DevModeFields.YRESOLUTION)) return 300;

				var yDPI = m_jd2.DevMode.dmYResolution;
				if (yDPI <= 0) return 300;
				return yDPI;
			}
		}

		public string Media
		{
			get
			{
				// A form name takes precedence. Without one, only the paper-size codes that have a
				// return are named; the small and unlisted sizes yield null.
				if (!HasDMField(DevModeFields.FORMNAME))
				{
					if (HasDMField(DevModeFields.PAPERSIZE))
					{
						switch ((DevModePaperSize)m_jd2.DevMode.dmPaperSize)
						{
							case DevModePaperSize.LETTERSMALL:
							case DevModePaperSize.TABLOID:
							case DevModePaperSize.STATEMENT:
							case DevModePaperSize.A4SMALL:
								break;
							case DevModePaperSize.A4:
								return "A4";
							case DevModePaperSize.A3:
								return "A3";
							case DevModePaperSize.A2:
								return "A2";
							case DevModePaperSize.A5:
								return "A5";
							case DevModePaperSize.LETTER:
								return "LETTER";
							case DevModePaperSize.LEGAL:
								return "LEGAL";	
							case DevModePaperSize.LEDGER:
								return "LEDGER";
							case DevModePaperSize.EXECUTIVE:
								return "EXECUTIVE";
							default:
								break;
						}
					}
					return null;
				}

				var media = m_jd2.DevMode.dmFormName;
				// A form name that is flagged but empty counts as A4; any other name is
				// upper-cased, so 'a4' becomes 'A4'.
				if (string.IsNullOrEmpty(media)) return "A4";
				return media.ToUpper();
			}
		}
		
		public string Paper
		{
			get
			{
				if (!HasDMField(DevModeFields.MEDIATYPE)) return null;
				// Only media type codes 1 to 3 are named; any other code yields null.
				switch (m_jd2.DevMode.dmMediaType)
				{
					case 1: return "STANDARD";
					case 2: return "TRANSPARENT";
					case 3: return "GLOSSY";
					default: return null;
				}
			}
		}

		public long PaperWidth
		{
			get
			{
				if (!HasDMField(DevModeFields.PAPERWIDTH)) return 0;
				// DEVMODE paper dimensions are in tenths of a millimetre, so dividing by 10 gives
				// truncated millimetres: 2970 becomes 297.
				return m_jd2.DevMode.dmPaperWidth / 10;
			}
		}

		public long PaperHeight
		{
			get
			{
				if (!HasDMField(DevModeFields.PAPERLENGTH)) return 0;
				return m_jd2.DevMode.dmPaperLength / 10;
			}
		}

		public double SurfaceRatio
		{
			get
			{
				// Area relative to A4, taken from the Media name. The first letter picks the
				// series and the last character the size, so 'A3' gives 2.0 and 'B4' gives 1.4149.
				// Names shorter than two characters, unknown series and unmatched digits give 1.0.
				string media = Media;
				if (media == null || media.Length < 2) return 1.0;
				switch (media[0])
				{
					case 'A':
						switch (media[media.Length - 1])
						{
							case '6': return 0.25;
							case '5': return 0.50;
							case '4': return 1.00;
							case '3': return 2.00;
							case '2': return 4.00;
							case '1': return 8.00;
							case '0': return 16.00;
							default: return 1.00;
						}
					case 'B':
						switch (media[media.Length - 1])
						{
							case '6': return 0.3527;
							case '5': return 0.7054;
							case '4': return 1.4149;
							case '3': return 2.8298;
							case '2': return 5.6677;
							case '1': return 11.3355;
							case '0': return 22.6711;
							default: return 1.00;
						}
					case 'L':
						// L-series names must match exactly; any other name starting with L falls
						// through to the final 1.0.
						if (media == "LETTER") return 1.00;
						if (media == "LEGAL") return 1.25;
						if (media == "LEDGER") return 2.00;
						break;
				}
				return 1.0;
			}
		}

		public string Tray
		{
			get
			{
				if (!HasDMField(DevModeFields.DEFAULTSOURCE)) return null;
				// Enum ToString yields the member name, or the numeric text for a code the enum
				// does not define.
				return ((DevModeDefaultSource)m_jd2.DevMode.dmDefaultSource).ToString();
			}
		}

		public string JobPath
		{
			get
			{
				// The path is resolved once and cached. A failed lookup stores null, so the next
				// read calls FindJobPath again.
				if (m_path != null) return m_path;
				if (m_printer == null) return null;
				m_path = FindJobPath();
				return m_path;
			}
			set { m_path = value; }
		}

		#endregion

		#region IHALjob Methods...

		public void Refresh()
		{
			// After Dispose the printer is null, so Refresh refuses to run.
			if (m_printer == null)
			{
				throw new ObjectDisposedException("Job[" + this.JobId + "]");
			}

			// A fresh snapshot also re-evaluates whether its DEVMODE can be trusted.
			var jd = m_printer.GetJD2(this.JobId);
			if (jd != null)
			{
				m_jd2 = jd;
				m_canTrustDevMode = CanTrustDevMode(jd);
			}
			else
			{
				// A job that never had a snapshot cannot be marked deleted, so this case throws
				// instead.
				if (m_jd2 == null) throw new InvalidOperationException($"The cloned Job[{this.JobId}] has no valid JOB_INFO_2 !");

				// The job has disappeared, mark it as deleted!
				// This means that the original job has overflown the job slots and got overwritten.
				m_jd2.JI2.Status |= JOB_STATUS.DELETED;
			}
			// Any Priority or Position edit not yet sent through Update is lost here, because the
			// snapshot is replaced and the flag is cleared.
			m_dirty = false;
		}

		public bool Update()
		{
			// With nothing pending, Update reports success without contacting the spooler or
			// checking disposal.
			if (!m_dirty) return true;

			ThrowIfDisposed();
			if (!m_printer.SetJob(this.JobId, m_jd2))
			{
				// A failed SetJob is logged and reported as false. m_dirty stays set, so a later
				// Update tries the push again.
				Sioux.Warning($"Update(Job[{this.JobId}]): SetJob error {KTL32.GetErrorMessage(Marshal.GetLastWin32Error())}");
				return false;
			}
			m_dirty = false;
			return true;
		}

		public void AssertPaused()
		{
			ThrowIfDisposed();

			// The check uses the cached status, which reflects the job only as of the last
			// Refresh.
			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
				Sioux.Profile($"AssertPaused() on Job[{this.JobId}] ({m_jd2.JI2.Status})");

			// Only mess with the job status if the job has not been paused already
			if ((m_jd2.JI2.Status & JOB_STATUS.PAUSED) == 0)
				m_printer.SendJobCommand(this.JobId, JOB_CONTROL.PAUSE);
		}

		public void Resume()
		{
			ThrowIfDisposed();
			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
				Sioux.Profile($"Resume() on Job[{this.JobId}] ({m_jd2.JI2.Status})");
			// Resume and Restart send their command unconditionally.
			m_printer.SendJobCommand(this.JobId, JOB_CONTROL.RESUME);
		}

		public void Restart()
		{
			ThrowIfDisposed();
			if (Sioux.IsProfile && Win32Spool.IsDebugSpoolerEvents)
				Sioux.Profile($"Restart on Job[{this.JobId}] ({m_jd2.JI2.Status})");
			m_printer.SendJobCommand(this.JobId, JOB_CONTROL.RESTART);
		}

		private void ThrowIfDisposed()
		{
			// Both the printer and the snapshot are required, so a job built from an id alone also
			// counts as disposed here until Refresh supplies a snapshot.
			if (m_printer == null || m_jd2 == null)
				throw new ObjectDisposedException($"Job[{this.JobId}]");
		}

		public void Dispose()
		{
			// After this, ThrowIfDisposed fails, JobPath returns null unless it is set again, and
			// the getters return their defaults.
			try
			{
			}
			finally 
			{
				m_printer = null;
				m_jd2 = null;
				m_canTrustDevMode = false;
				m_path = null;
			}
		}

		public bool Pause()
		{
			// Pause and Delete return the printer's result for the command.
			return SendJobCommand(JOB_CONTROL.PAUSE);
		}

		public bool Delete()
		{
			return SendJobCommand(JOB_CONTROL.DELETE);
		}

		public Stream GetReadStream()
		{
			// Reading JobPath may call FindJobPath on first use; when no file is found, this
			// throws InvalidOperationException instead of opening a file.
			if (string.IsNullOrEmpty(this.JobPath)) throw new InvalidOperationException("No job path");

			return File.OpenRead(this.JobPath);
		}

		public bool IsFileAvailable()
		{
			return !string.IsNullOrEmpty(this.JobPath);
		}

		public NoWriteEditableFile GetEditableFile()
		{
			return new MappedWritableFile(this.JobPath);
		}
		#endregion IHALjob Methods...

		#region Support method...

		public bool IsIntermediateSpoolFormat
		{
			// Only RAW and TEXT count as raw. Any other data type, including null, makes this
			// true.
			get { return m_jd2 != null && !IsRawDataType(m_jd2.JI2.pDatatype); }
		}

		public bool IsSpooling
		{
			get { return m_jd2 != null && m_jd2.JI2.Status.StatusIsSpooling(); }
		}

		public bool IsPrinting
		{
			get { return m_jd2 != null && m_jd2.JI2.Status.StatusIsPrinting(); }
		}

		public bool IsDeleting
		{
			get { return m_jd2 != null && m_jd2.JI2.Status.StatusIsDeleting(); }
		}

		public bool IsReady
		{
			get
			{
				if (m_jd2 == null) return false;
				var rawStatus = m_jd2.JI2.Status;
				// Uses exact equality: status 0, PAUSED alone, or exactly ERROR together with
				// PRINTING. Any extra bit, such as PAUSED|PRINTING, makes the job not ready.
				return rawStatus == 0
					|| rawStatus == JOB_STATUS.PAUSED
					|| rawStatus == (JOB_STATUS.ERROR | JOB_STATUS.PRINTING);
			}
		}

		public bool IsError
		{
			// A job with no snapshot is reported as in error.
			get { return m_jd2 == null || m_jd2.JI2.Status.StatusIsProblem(); }
		}

		public bool IsPaused
		{
			get { return m_jd2 != null && (m_jd2.JI2.Status & JOB_STATUS.PAUSED) != 0; }
		}

		public bool? IsColor
		{
			get
			{
				if (!HasDMField(DevModeFields.COLOR)) return null;
				// Only the value 2 counts as color. A flagged field with any other value gives
				// false; an absent field gives null.
				return m_jd2.DevMode.dmColor == 2;
			}
		}

		public bool? IsLandscape
		{
			get 
			{
				// These return false rather than null when the field is absent or untrusted.
				return (HasDMField(DevModeFields.ORIENTATION) && m_jd2.DevMode.dmOrientation == (short)DevModeOrientation.LANDSCAPE);
			}
		}

		public bool? IsDuplex
		{
			get
			{
				// Any duplex code above SIMPLEX counts as duplex.
				return (HasDMField(DevModeFields.DUPLEX) && m_jd2.DevMode.dmDuplex > (short)DevModeDuplex.SIMPLEX);
			}
		}

		public bool? IsStapled
		{
			get { return null; }
		}

		public bool? IsFolded
		{
			get { return null; }
		}

		public bool? IsEconoMode
		{
			get
			{
				// Some printer drivers give the economode information the standard way.
				if (HasDMField(DevModeFields.PRINTQUALITY) && m_jd2.DevMode.dmPrintQuality == -2) return true;

				// Otherwise, look into the driver's private data.
				if (m_jd2 == null || m_jd2.PrivData == null || m_jd2.PrivData.Length < 256) return false;

				// The driver's private data is recognised by the value read at offset 0, and each
				// recognised value has its own layout. For the first one, the data needs at least
				// 1024 bytes and a second marker at offset 576; the bytes from 580 are then
				// decoded with Encoding.Default and searched for the NUL-separated Economode True
				// entry.
				var privData = m_jd2.PrivData;
				var privDriverWidth = (long)BitFlobuler.ToUInt32BE(privData, 0);

				if (privDriverWidth == 0x44494E55
					&& privData.Length >= 1024
					&& BitFlobuler.ToUInt32BE(privData, 576) == 0x534D544A)
				{
					var sz = System.Text.Encoding.Default.GetString(privData, 580, privData.Length - 580);
					return sz.IndexOf("Economode\0True", StringComparison.Ordinal) >= 0;
				}

				// In this layout, bytes 12 and 11 both zero mean economode.
				if (privDriverWidth == 0xE2A497BC)
				{
					var byte1 = privData[12];
					var byte2 = privData[11];

					if (byte1 == 0 && byte2 == 0) return true; // Economode
					else return false; // Normal Quality
				}

				// Not supported: return false as default.
				return false;
			}
		}

		public bool? IsHighQuality
		{
			get
			{
				// The standard DEVMODE quality preset is checked first; the private data is read
				// only when it does not say HIGH.
				if (HasDMField(DevModeFields.PRINTQUALITY) && m_jd2.DevMode.dmPrintQuality == (short)DevModeQuality.HIGH) return true;

				if (m_jd2 == null || m_jd2.PrivData == null || m_jd2.PrivData.Length < 256) return false;

				var privData = m_jd2.PrivData;
				var privDriverWidth = (long)BitFlobuler.ToUInt32BE(privData, 0);

				// Same layout as in IsEconoMode: byte 12 zero together with byte 11 equal to 3
				// means high quality.
				if (privDriverWidth == 0xE2A497BC)
				{
					var byte1 = privData[12];
					var byte2 = privData[11];

					if (byte1 == 0 && byte2 == 3) return true;
					else return false;
				}

				return false;
			}
		}

		public bool? HasSeparatorPage
		{
			get
			{
				if (m_printer != null)
				{
					// The answer comes from the printer's separator file setting, not from the
					// job; it is null only when the job has no printer.
					return !string.IsNullOrEmpty(m_printer.SeparatorFile);
				}
				else return null;
			}
		}

		public int? NupMode
		{
			get
			{
				// Returns pages per sheet. Each recognised value at offset 0 selects its own byte
				// offset and code table: in the third group, byte 159 holding 0x10 gives 16, while
				// in the fourth, byte 385 holding 0x07 also gives 16.
				if (m_jd2 == null || m_jd2.PrivData == null || m_jd2.PrivData.Length < 256) return null;

				var privData = m_jd2.PrivData;
				try
				{
					var privDriverWidth = (long)BitFlobuler.ToUInt32BE(privData, 0);
					switch(privDriverWidth)
					{
						case 0x44494E55:
						{
							// This layout is accepted only when byte 4 holds its expected value;
							// otherwise the mode is unknown.
							if (privData[4] != 34) return null;
							switch (privData[24])
							{
								case 0: return 1;
								case 1: return 2;
								case 2: return 4;
								case 3: return 6;
								case 4: return 9;
								case 5: return 16;
								default: return null;
							}
						}
						case 0x50524956:
						{
							if (privData[4] != 226 || privData[5] != 48) return null;
							switch (privData[136])
							{
								case 0: return 1;
								case 1: return 2;
								case 2: return 4;
								case 3: return 6;
								case 4: return 9;
								case 5: return 16;
								default: return null;
							}
						}
						case 0x10500410:
						case 0x10510020:
						case 0x20500C10:
						case 0x20518121:
						{
							switch (privData[159]) // NUP_MODE, see Winspool.h
							{
								case 0x01: return 1;
								case 0x02: return 2;
								case 0x04: return 4;
								case 0x06: return 6;
								case 0x09: return 9;
								case 0x10: return 16;
								default: return null;
							}
						}
						case 0xE2A497BC:
						{
							// This offset lies past the 256-byte minimum checked above, so shorter
							// data yields null.
							if (privData.Length < 400) return null;
							switch (privData[385])
							{
								case 0x00: return 1;
								case 0x01: return 2;
								case 0x03: return 4;
								case 0x04: return 6;
								case 0x05: return 9;
								case 0x07: return 16;
								default: return null;
							}
						}
						case 0xE4010000:
						{
							switch (privData[121])
							{
								case 0x81: return 1;
								case 0x02: return 2;
								case 0x04: return 4;
								case 0x09: return 9;
								case 0x10: return 16;
							}
							// Unlisted codes break out of the switch and reach the final null.
							break;
						}
					}
				}
				catch
				{
					// Just trap this exception
				}

				// Any exception while reading the private data is swallowed, so unreadable data
				// yields null instead of failing the caller.
				return null;
			}
		}
		#endregion

		#region Private methods...

		/// <summary>
		/// Check if the Job__INFO_2 internal datas are reliable or not!
		/// </summary>
		internal static bool CanTrustDevMode(JOB_DESC_2 jd2)
		{
			Contract.NotNull(jd2, nameof(jd2));

			// Without a DEVMODE there is nothing to trust.
			if (!jd2.HasDevMode)
			{
				return false;
			}

			// Because && binds tighter than ||, the DEVMODE is trusted when the data type is not
			// RAW or TEXT, or when the device name starts with two backslashes, or when the job
			// comes from this machine and its user name does not look LPD-formatted. A RAW job
			// from this machine with user 'u@h' is therefore untrusted.
			return !IsRawDataType(jd2.JI2.pDatatype) || IsRemoteDeviceName(jd2.DevMode.dmDeviceName) || IsFromLocalHost(jd2.JI2.pMachineName) && !IsFromLocalLPDService(jd2.JI2.pUserName);
		}

		/// <summary>
		/// Check if the datatype leads to RAW.
		/// </summary>
		internal static bool IsRawDataType(string dataType)
		{
			return dataType != null && (dataType == "RAW" || dataType == "TEXT");
		}

		/// <summary>
		/// Check if the device name is a remote machine.
		/// </summary>
		internal static bool IsRemoteDeviceName(string deviceName)
		{
			// Starts with \\
			return deviceName != null && deviceName.Length > 2 && deviceName[0] == '\\' && deviceName[1] == '\\';
		}

		/// <summary>
		/// Check if the machine name is a name of the localhost.
		/// </summary>
		internal static bool IsFromLocalHost(string machineName)
		{
			// The comparison is ordinal and case-sensitive against two backslashes plus
			// Environment.MachineName, so a differently cased name does not count as local.
			return machineName != null && machineName.Length > 2 && machineName[0] == '\\' && machineName[1] == '\\' && string.Equals(machineName, "\\\\" + Environment.MachineName);
		}

		/// <summary>
		/// Check if the username was sent through the local LPD service. The first
		/// check finds accounts in the format: user@host.
		/// The second check finds accounts in the format: user (station)
		/// </summary>
		internal static bool IsFromLocalLPDService(string userName)
		{
			if (string.IsNullOrEmpty(userName)) return false;
			// An '@' after the first character, or a final ')' with ' (' after the first
			// character, marks an LPD-style name: 'user@host' and 'user (PC1)' both match.
			if (userName.IndexOf('@') > 0) return true;
			if (userName[userName.Length - 1] == ')' && userName.IndexOf(" (", StringComparison.Ordinal) > 0) return true;
			return false;
		}
		#endregion

		#region Job description update helpers...

		/// <summary>
		/// Maps the status of a job to its corresponding IHALJobStatus.
		/// </summary>
		internal static HALJobStatus MapStatus(JOB_STATUS status)
		{
			// Checks run in a fixed order: deleting first, then problems, spooling and printing.
			// The first matching group decides, so DELETING|DELETED gives Completed even if ERROR
			// is also set.
			if (status.StatusIsDeleting())
			{
				if (status.StatusIsDeleted())
				{
					return HALJobStatus.Completed;
				}

				if (status.StatusIsPrinted() || status.StatusIsPrinting())
				{
					return HALJobStatus.Unknown;
				}

				return HALJobStatus.Deleting;
			}

			if (status.StatusIsProblem())
			{
				// Within problems, a sent job maps to Unknown, a restarted one to Error, and
				// anything else to Warning.
				if (status.StatusIsSent())
				{
					return HALJobStatus.Unknown;
				}

				if (status.StatusIsRestarted())
				{
					return HALJobStatus.Error;
				}

				return HALJobStatus.Warning;
			}

			if (status.StatusIsSpooling())
			{
				return HALJobStatus.Spooling;
			}

			if (status.StatusIsPrinting())
			{
				if (status.StatusIsDeleted())
				{
					return HALJobStatus.Unknown;
				}

				if (status.StatusIsPrinted())
				{
					return HALJobStatus.Unknown;
				}

				// A printing job that was sent and not restarted maps to Unknown; other printing
				// jobs with no printed or deleted flag map to Error.
				if (status.StatusIsSent() && !status.StatusIsRestarted())
				{
					return HALJobStatus.Unknown;
				}
				return HALJobStatus.Error;
			}

			// A status that matches none of the checked groups, including 0, maps to Printing.
			return HALJobStatus.Printing;
		}

		private bool HasDMField(DevModeFields field)
		{
			// Every DEVMODE property depends on this: the snapshot must exist, be trusted, carry a
			// DEVMODE and flag the field in dmFields.
			return m_jd2 != null && m_canTrustDevMode && m_jd2.HasDevMode && (m_jd2.DevMode.dmFields & field) != 0;
		}
		#endregion

		#region Internal Methods...

		/// <summary>
		/// Internal accessor over the JOB_INFO_2 this current job is wrapping.
		/// </summary>
		internal JOB_DESC_2 JD2 { get { return m_jd2; } }

		internal string FindJobPath()
		{
			string path;

			// With the SHD manager enabled, the path comes only from it. A null answer is logged
			// and returned without trying the spool folder.
			if (Win32Spool.IsSHDManagerEnabled && Win32Spool.SHDManager != null)
			{
				path = Win32Spool.SHDManager.GetJobSpoolPath(this.JobId);
				if (path == null)
				{
					Sioux.Warning($"Failed to locate the path of Job[{this.JobId}]: no corresponding SHD or SPL file found! Please disable Server File Pooling");
					return null;
				}
			}
			else
			{
				// Otherwise the path is the printer's spool folder plus the job id padded by
				// KTL.Pad to width 5 and '.SPL'. The SHD check only decides which warning is
				// logged.
				path = Path.Combine(m_printer.SpoolPath, KTL.Pad(this.JobId, 5) + ".SPL");
				if (!File.Exists(path))
				{
					var hasShd = File.Exists(Path.Combine(m_printer.SpoolPath, KTL.Pad(this.JobId, 5) + ".SHD"));
					if (hasShd)
					{
						Sioux.Warning($"Failed to locate the path of Job[{this.JobId}]: Found SHD file, but SPL spool file is missing at {path}");
					}
					else
					{
						Sioux.Warning($"Failed to locate the path of Job[{this.JobId}]: Found neither SHD nor SPL file at {path}");
					}
					return null;
				}
			}

			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
				Sioux.Debug($"The path for the Job[{this.JobId}] is '{path}'");

			return path;
		}

		/// <summary>
		/// Wrapper on the SendJobCommand method of the Win32Printer instance.
		/// </summary>
		/// <param name="command">Job control command.</param>
		/// <returns>TRUE if the command was sent successfully; otherwise, FALSE.</returns>
		internal bool SendJobCommand(JOB_CONTROL command)
		{
			return m_printer.SendJobCommand(this.JobId, command);
		}
		#endregion

		/// <summary>
		/// Gets the serializer for the job metas.
		/// </summary>
		internal static XmlSerializer Serializer
		{
			// Created on first use and then reused by every job.
			get { return s_Serializer ?? (s_Serializer = new XmlSerializer(typeof(Win32JobMetas))); }
		}

		/// <summary>
		/// After setting JOB_INFO_2, DEVMODE and JOB_INFO_2.PrivateData XMLSerialize it.
		/// </summary>
		/// <returns></returns>
		public string SerializeMetas()
		{
			// Only the snapshot is needed, so this works without a printer but throws after
			// Dispose or when no snapshot was ever set.
			if (m_jd2 == null) throw new ObjectDisposedException($"Job[{this.JobId}]");

			var sb = new StringBuilder();
			using (var writer = new StringWriter(sb))
			{
				// The metas bundle the JOB_INFO_2, the DEVMODE and the private data into one
				// object, so the XML holds all three.
				var metas = new Win32JobMetas(m_jd2.JI2, m_jd2.DevMode, m_jd2.PrivData);
				Serializer.Serialize(writer, metas);
			}
			return sb.ToString();
		}
	}
}
