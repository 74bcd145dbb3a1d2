using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvolia;
using System.Threading;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.FinishingEdition;
using Renvolia.HAL.FileAccess;
using Renvolia.IO;
using Renvolia.SpoolEditing;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.WES;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.Win32;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Ticketing;
using System.Drawing;
using Renvolia.Globalization.Wml;
using Renvolia.Spooling;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.Archiving.Local;
using Renvolia.Serialization;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Json;
using Renvolia.Printing.Ipp;
using Renvolia.Printing.Ipp.Server;
using Renvolia.Spooling.CoreTypes;


namespace Renvolia.Watchdoc.Jobs
{

	/// <summary>
	/// Wraps one spooler job (HALJob) together with its analysis result (Document), owner Token and
	/// accounting state. Most state changes happen under lock(this). Dispose can run while analysis
	/// or credential processing is in progress, which is why those paths check State ==
	/// JobState.Disposed again after long steps.
	/// </summary>
	[DebuggerDisplay("JobId={m_id}, State={State}, Alzd={m_isAnalyzed}, Queue={Queue.Id}, Title={m_title}, Type={m_type}, User={m_domain}/{m_user}, Code={m_code}")]
	public class Job : IJob, IDisposable
	{

		private readonly string m_id;
		private string m_title;

		private string m_domain;
		private string m_user;
		private string m_code;

		private string m_stationName;

		private string m_type;
		private bool m_isAnalyzed;
		private JobParseError m_fallbackParseError;
		private DateTime m_dateSpooled;

		private long? m_tid;
		/// <summary>
		/// Zero means unset (see InitialCost).
		/// </summary>
		private double m_initialCost;

		/// <summary>
		/// Set only when logs are scrambled; LoggedTitle falls back to m_title.
		/// </summary>
		private string m_loggedTitle;
		private string m_originalTitle;
		private string m_previousId;

		public SpoolMonitor.WatchdocContext Context { get; }

		/// <summary>
		/// Set once and never reset.
		/// </summary>
		private bool PreviewHasBeenScheduled { get; set; }

		public JobExpirationAction ExpirationAction { get; set; } = JobExpirationAction.Delete;

		public string DeletedBy { get; private set; } = string.Empty;
		public string DeletedByName { get; private set; } = Oem.Watchdoc.Name;

		/// <summary>Language class of the parser that analyzed the spool</summary>
		public string Parser { get; private set; } = string.Empty;

		/// <summary>
		/// 100 × 1024 × 1024 = 104857600 bytes. Larger jobs are analyzed as big jobs.
		/// </summary>
		public const long BigJobSizeThreshold = 104857600L; // 100Mb

		private readonly WesJobFeatures m_jobFeatures;

		private string m_serverId;

		/// <summary>
		/// Identifiant global du job (unique partout au sein d'un réseau)
		/// </summary>
		/// <remarks>
		/// - Local job = "INSTANCE:JOBID"  (ex: "XWService:4")
		/// - Remote job = "$" + "TICKET_ID" (ex: "$l6D1Kc0cM8a2gQ6")
		/// </remarks>
		private string m_globalId;

		/// <summary>
		/// Always swapped with Interlocked.Exchange so that it is disposed only once.
		/// </summary>
		private IDisposable m_ticketRegistration;

		private string m_logUID;
		private static System.Security.Cryptography.RandomNumberGenerator LogUidRandomGenerator;
		#region Constructors...

		/// <summary>Initialize a new instance of the Job class</summary>
		/// <param name="context">The Watchdoc context object</param>
		/// <param name="queue">The queue in which the job will be located after analysis</param>
		/// <param name="log">The log entry describing the job.</param>
		/// <param name="token">Token of the job's owner</param>
		/// <param name="jobFeatures">Optional job features</param>
		/// <param name="useLogKey">If true, the key of the log entry is used instead of generating a new one</param>
		/// <param name="jobConfig">Optional job finishing configuration</param>
		/// <remarks>Used for IPP Jobs</remarks>
		public Job([NotNull] SpoolMonitor.WatchdocContext context, [CanBeNull] JobQueue queue, [NotNull] HALLogEntry log, Token token, WesJobFeatures jobFeatures = null, bool useLogKey = false, DesiredJobConfiguration jobConfig = null)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(log, nameof(log));

			this.Context = context;

			JobPrinter output = null;
			if (queue != null)
			{
				// The output prefers the queue's shadow printer and falls back to the shared one.
				// Without a queue the job has no printer.
				output = queue.Shadow ?? queue.Shared;
			}

			var job = new HALExternalJob(log);

			HALJob = job;

			m_id = job.Id;
			this.SpoolerSource = job.SpoolerSource;
			this.SpoolerId = job.SpoolerId;

			int wjid;
			// StatJobId is set only for "WINSPL" jobs whose spooler id is an invariant-culture
			// integer. When it stays null, GenerateKey uses GenerateJobKey instead of the legacy
			// key.
			if (this.SpoolerSource == "WINSPL" && int.TryParse(this.SpoolerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out wjid))
			{
				this.StatJobId = wjid;
			}

			this.Queue = queue;
			this.Printer = output;
			this.OriginalQueueId = this.Queue?.Id;
			m_dateSpooled = HALJob.Date;
			this.DateCreated = default;

			// With a log key, the job is held (not released) and DateUnblocked is MaxValue,
			// meaning "never released". Otherwise it counts as released at the log entry date.
			if (useLogKey)
			{
				IsUnblocked = false;
				this.DateUnblocked = DateTime.MaxValue;
			}
			else
			{
				IsUnblocked = true;
				this.DateUnblocked = log.Date;
			}
			this.Expiration = DateTime.MaxValue;

			m_preauthKey = log.PreAuthorizationKey;

			// When a non-empty log key is supplied, LoadInfos skips key generation and the log key
			// is assigned just after.
			LoadInfos(!useLogKey || string.IsNullOrEmpty(log.Key));

			if (useLogKey && !string.IsNullOrEmpty(log.Key))
			{
				this.Key = log.Key;
			}

			// Dummy jobs report IsAnalyzed and can be priced by Cost without a document, although
			// m_isAnalyzed stays false.
			this.IsDummy = true;
			m_isAnalyzed = false;
			this.State = JobState.Processed;

			this.Document = null;
			this.Token = token;
			if (!string.IsNullOrEmpty(log.Type))
			{
				// Stored in lower case, the same as the Type setter.
				m_type = log.Type.ToLowerInvariant();
			}

			this.SpoolTransformationTicket = new JobFinishingOptions();
			this.JobConfiguration = jobConfig ?? new DesiredJobConfiguration();

			m_jobFeatures = jobFeatures;

			m_serverId = log.QueueSite;
			if (string.IsNullOrEmpty(m_serverId))
			{ // fallback
				m_serverId = this.Context.Server.Id;
			}
			// A ticket id gives a remote global id starting with "$", which IsRemoteJob checks.
			// Otherwise the id is "server:job", for example "XWService:4".
			if (log.TicketId != null)
			{
				m_globalId = "$" + log.TicketId;
			}
			else
			{
				m_globalId = m_serverId + ":" + m_id;
			}

		}

		/// <summary>Initialize a new instance of the Job class</summary>
		/// <param name="context">The Watchdoc context object</param>
		/// <param name="queue">The queue in which the job will be spooled</param>
		/// <param name="job">The platform-specific job instance</param>
		/// <param name="cloned">Should be equal to false when spooling, and true when cloning or unblocking a job</param>
		/// <param name="jobConfig">Optional job finishing configuration</param>
		internal Job([NotNull] SpoolMonitor.WatchdocContext context, [NotNull] JobQueue queue, [NotNull] IHALJob job, bool cloned, DesiredJobConfiguration jobConfig = null)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(job, nameof(job));

			this.Context = context;

			JobPrinter output = null;
			if (queue != null)
			{
				output = queue.Shadow ?? queue.Shared;
			}

			m_id = job.Id;
			this.SpoolerSource = job.SpoolerSource;
			this.SpoolerId = job.SpoolerId;

			int wjid;
			if (this.SpoolerSource == "WINSPL" && int.TryParse(this.SpoolerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out wjid))
			{
				this.StatJobId = wjid;
			}

			this.Printer = output;
			this.Queue = queue;
			this.OriginalQueueId = this.Queue.Id;
			this.HALJob = job;
			m_dateSpooled = HALJob.Date;
			this.DateCreated = HALJob.DateCreated;
			this.DateUnblocked = this.IsUnblocked ? DateTime.Now : DateTime.MaxValue;
			this.Expiration = DateTime.MaxValue;

			// Cloned jobs stop after the basic fields. Title, user, document, key and global id
			// stay unset until Clone() is called, as the release paths do right after
			// construction.
			if (cloned)
			{
				this.State = JobState.Shadowed;
			}
			else
			{
				LoadInfos();
				m_isAnalyzed = false;

				// A job whose spool is already readable starts as Stable and is queued for
				// analysis. Otherwise it stays Loaded until a spooler status event marks it
				// stable.
				this.State = this.IsStable ? JobState.Stable : JobState.Loaded;
				this.Document = null;

				this.SpoolTransformationTicket = new JobFinishingOptions();

				this.JobConfiguration = jobConfig ?? new DesiredJobConfiguration();

				m_serverId = job.RemoteServerId;
				if (string.IsNullOrEmpty(m_serverId))
				{ // fallback
					m_serverId = this.Context.Server.Id;
				}
				m_globalId = m_serverId + ":" + m_id;


				if (this.IsStable)
				{
					ScheduleForAnalysis();
				}

			}
		}

		/// <summary>Initialize a new instance of the Job class</summary>
		/// <param name="context"></param>
		/// <param name="printer">The printer object to which this job belongs</param>
		/// <param name="job">The platform-specific job instance</param>
		/// <param name="cloned">Should be equal to false when spooling, and true when cloning or unblocking a job</param>
		/// <param name="jobConfig">Optional job finishing configuration</param>
		internal Job([NotNull] SpoolMonitor.WatchdocContext context, [NotNull] JobPrinter printer, [NotNull] IHALJob job, bool cloned, DesiredJobConfiguration jobConfig = null)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(printer, nameof(printer));
			Contract.NotNull(job, nameof(job));

			this.Context = context;

			m_id = job.Id;
			this.SpoolerSource = job.SpoolerSource;
			this.SpoolerId = job.SpoolerId;

			int wjid;
			if (job.SpoolerSource == "WINSPL" && int.TryParse(this.SpoolerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out wjid))
			{
				this.StatJobId = wjid;
			}

			this.Printer = printer;
			this.Queue = printer.Queue as JobQueue;
			// The printer's queue must be a JobQueue; every later use of Queue relies on it.
			if (this.Queue is null)
				throw new ArgumentException("Invalid PrinterQueue type for '" + printer.Name + "' ! Only JobQueue objects are allowed", nameof(printer));

			this.OriginalQueueId = this.Queue.Id;
			this.HALJob = job;
			m_dateSpooled = HALJob.Date;
			this.DateCreated = HALJob.DateCreated;
			// Jobs created on a shadow printer count as already released, so DateUnblocked is now
			// instead of MaxValue.
			this.IsUnblocked = printer.IsShadow;
			this.DateUnblocked = this.IsUnblocked ? DateTime.Now : DateTime.MaxValue;
			this.Expiration = DateTime.MaxValue;

			if (cloned)
			{
				this.State = JobState.Shadowed;
			}
			else
			{
				LoadInfos();
				m_isAnalyzed = false;

				this.State = this.IsStable ? JobState.Stable : JobState.Loaded;
				this.Document = null;

				this.SpoolTransformationTicket = new JobFinishingOptions();

				this.JobConfiguration = jobConfig ?? new DesiredJobConfiguration();

				m_serverId = job.RemoteServerId;
				if (string.IsNullOrEmpty(m_serverId))
				{ // fallback
					m_serverId = this.Context.Server.Id;
				}
				m_globalId = m_serverId + ":" + m_id;


				if (this.IsStable)
				{
					ScheduleForAnalysis();
				}
			}
		}

		/// <summary>Make a clone of another job</summary>
		/// <param name="parent">Parent job</param>
		/// <param name="cloneDocument">If true, the document will be cloned. If false, the document will be moved (and parent.Document will be null)</param>
		/// <param name="keepKey">If true, keep the same KEY as <paramref name="parent"/>, otherwise generate a new KEY based on this job</param>
		internal void Clone([NotNull] Job parent, bool cloneDocument, bool keepKey)
		{
			if (!parent.IsAnalyzed)
				throw new ArgumentException("Cannot clone the non-analyzed job " + parent + " !", nameof(parent));

			// When the document is moved rather than cloned, the parent loses it and drops back to
			// not analyzed, so it no longer prices or previews from a document it does not own.
			if (cloneDocument)
			{
				this.Document = new JobDocument(parent.Document);
			}
			else
			{
				this.Document = parent.Document;
				parent.Document = null;
				parent.m_isAnalyzed = false;
			}
			// The clone counts as analyzed and stable only if it received a document.
			this.m_isAnalyzed = this.Document != null;
			this.IsStable = m_isAnalyzed;
			this.State = parent.State;

			if (!m_isAnalyzed)
			{ // warning
				Sioux.Warning(string.Format("Trying to clone a non-analysed job: {0} (cloneDocument={1})", parent, cloneDocument));
			}

			m_title = parent.m_title;
			m_loggedTitle = parent.m_loggedTitle;
			m_stationName = parent.m_stationName;

			this.Station = parent.Station;
			// The clone shares the parent's Station and registers itself on it, balancing the
			// Release in Dispose and LoadInfos.
			this.Station.Acquire(this);

			this.OriginalQueueId = parent.OriginalQueueId;
			m_type = parent.m_type;

			m_user = parent.m_user;
			m_domain = parent.m_domain;
			this.Parser = parent.Parser;
			// A new Token instance is built from the parent's, so each job holds its own token
			// object.
			this.Token = new Token(parent.Token);
			m_code = parent.m_code;

			this.UnblockCost = parent.UnblockCost;
			this.LastFilterId = parent.LastFilterId;
			this.LastEvaluatedFilterId = parent.LastEvaluatedFilterId;
			this.LastAclProfile = parent.LastAclProfile;
			this.LastFailureType = parent.LastFailureType;

			m_fallbackParseError = parent.m_fallbackParseError;
			m_initialCost = parent.m_initialCost;
			this.RealCost = parent.RealCost;
			m_dateSpooled = parent.m_dateSpooled;
			this.DateCreated = parent.DateCreated;
			this.DateUnblocked = parent.DateUnblocked;
			m_tid = parent.m_tid;
			// Records the parent id only when it differs; ToString shows it as "was Job[...]".
			m_previousId = parent.m_id != m_id ? parent.m_id : null;
			this.SpoolerPages = parent.SpoolerPages;
			this.SpoolerCopies = parent.SpoolerCopies;
			this.SpoolerNup = parent.SpoolerNup;
			m_logUID = parent.m_logUID;

			//inbound

			this.CanUpdateInColumns = parent.CanUpdateInColumns;

			this.InIsColor = parent.InIsColor;
			this.ColorTransformation = parent.ColorTransformation;

			this.InIsDuplex = parent.InIsDuplex;
			this.DuplexTransformation = parent.DuplexTransformation;

			this.InCopies = parent.InCopies;
			this.CopiesTransformation = parent.CopiesTransformation;

			this.CutPagesColorCount = parent.CutPagesColorCount;
			this.CutPagesMonoCount = parent.CutPagesMonoCount;
			// The transformation ticket and JobConfiguration are assigned by reference, so parent
			// and clone share the same instances.
			this.SpoolTransformationTicket = parent.SpoolTransformationTicket;

			this.JobConfiguration = parent.JobConfiguration;
			m_serverId = parent.m_serverId;
			// The global id keeps the parent's server but uses this job's id, for example
			// "XWService:7" for job 7.
			m_globalId = m_serverId + ":" + m_id;


			// Keeping the key lets history lookups and preview cache entries still match after a
			// release. A new key is hashed from this job's own id, size, date and title.
			if (keepKey)
			{
				this.Key = parent.Key;
			}
			else
			{
				GenerateKey();
			}

		}

		/// <summary>Reload all the job information from the base HAL job object</summary>
		private void LoadInfos(bool generateKey = true)
		{
			lock (this)
			{
				// Status
				this.HistoryStatusCode = this.IsUnblocked ? DocumentStatusCode.Unblocked : DocumentStatusCode.Blocked;

				// Titre, Station, User
				m_title = HALJob.Title;
				EnsureLoggedTitleIsScrambled();

				m_stationName = HALJob.Station;
				if (string.IsNullOrEmpty(m_stationName))
				{
					// A job without a station name is attributed to the server's DNS name.
					m_stationName = Context.ServerDns;
				}

				// The previous station is released before acquiring the new one, so a reload does
				// not leave an extra registration. The name is then normalised to the station's
				// DNS name.
				this.Station?.Release(this);
				this.Station = this.Context.AcquireStation(m_stationName, this);
				m_stationName = this.Station.DNS;

				var user = HALJob.User ?? "anonymous";
				// Splits at the first backslash. "CORP\bob" gives domain "CORP" and user "bob". A
				// name without a backslash uses the default directory, and a null user becomes
				// "anonymous".
				int pos = user.IndexOf('\\');
				if (pos < 0)
				{ // pas de domaine spécifié => domaine par défaut
					m_domain = Context.Directories.DefaultDirectory;
					m_user = user;
				}
				else
				{ // trouvé => domain\user
					m_domain = user.Substring(0, pos);
					m_user = user.Substring(pos + 1);
				}

				// Example fallback title: "Job #12 - bob - PC01 - " followed by the formatted
				// spool date.
				if (string.IsNullOrEmpty(m_title))
				{
					m_title = "Job #" + m_id + " - " + m_user + " - " + this.Station.Name + " - " + StringConverters.ToDateTimeString(m_dateSpooled);
					if (Sioux.IsDebug)
						Sioux.Debug("No title found for Job[" + m_id + "] ! Setting to '" + m_title + "'");
				}
				else
				{
					string title;

					// Titles encrypted by PropertyChanged are decrypted back before filtering.
					if (JobTitleFilter.CouldBeEncryptedTitle(m_title) &&
						JobTitleFilter.TryDecryptTitle(m_title, out title))
					{
						m_title = title;
					}
				}

				// The key is generated here, before JobTitleFilter.Filter and title masking. The
				// legacy key therefore hashes the raw (decrypted) spooler title, not the filtered
				// one.
				if (generateKey)
				{
					GenerateKey();
				}
				m_title = JobTitleFilter.Filter(this);

				// The unmasked title is kept in m_originalTitle so that filters, and the login
				// extraction in Analyse, can still work on it after m_title has been replaced.
				if (Queue?.IsObfuscateTitle ?? false)
				{ // we save the original title, so that we can reapply the filters on it later
					m_originalTitle = m_title;
					m_title = ComputeObfuscatedTitle();
				}

				// Runs again because filtering and masking may have replaced m_title.
				EnsureLoggedTitleIsScrambled();

				// Analyse de l'accessibilité du fichier de spool
				if (this.IsReady)
				{ // IsReady <=> le job était dans la queue
					// Stable only when the spool file can be found. Otherwise a document is
					// created just to carry the parse error, and the queue is told, with
					// exceptions from the queue logged and swallowed.
					if (HALJob.IsFileAvailable())
					{
						IsError = false;
						IsStable = true;
					}
					else
					{ // Impossible de lire le fichier
						if (this.Document == null) this.Document = new JobDocument(m_id);
						Document.ParseError.AddMessage(true, JobParseErrorCode.UnknownBug, "Failed to locate the spool file path!", null, -1, "MAIN");
						this.IsError = true;
						try
						{
							if (this.Queue != null)
								this.Queue.OnJobAnalyseError(this);
							else if (Sioux.IsWarning)
								Sioux.Warning("OnJobAnalyseError: m_queue was null...");
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (Sioux.IsWarning)
								Sioux.Warning("OnJobAnalyseError: [" + e.GetType().Name + "] " + e.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Windows spooler jobs keep the legacy 8-hex-digit key. All others get a Base64url key
		/// derived from JobId only.
		/// </summary>
		private void GenerateKey()
		{
			if (this.StatJobId != null)
			{
				this.Key = GenerateLegacyJobKey("KEY", this.StatJobId.Value, this.Size, this.Date, this.Title);
			}
			else
			{
				this.Key = GenerateJobKey(this.JobId);
			}
		}

		/// <summary>
		/// Computes a hash of the <paramref name="title"/>, used in place of the title when the logs are obfuscated.
		/// </summary>
		public static string ScrambleJobTitleForLogs(string title)
		{
			// A null title stays null. The hash is printed in upper-case hex with no padding, so
			// it may be shorter than 8 digits.
			return (title != null ? Fnv1aHash32.FromString(title, false, null).ToString("X") : null);
		}

		private void EnsureLoggedTitleIsScrambled()
		{
			if (Context.IsObfuscateLogs)
			{
				m_loggedTitle = ScrambleJobTitleForLogs(m_title);
			}
		}

		/// <summary>Legacy key of a print job. Please use GenerateJobKey for new projects</summary>
		public static string GenerateLegacyJobKey([NotNull] string seed, int jobId, long jobSize, DateTime date, [NotNull] string title)
		{
			// The seed, spooler id, size, date to the second and title are concatenated, for
			// example "KEY" + "5" + "1024" + a 14-digit timestamp + the title. A change to any of
			// them changes the key.
			string temp = seed + jobId.ToString(CultureInfo.InvariantCulture) + jobSize.ToString(CultureInfo.InvariantCulture) + date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (!string.IsNullOrEmpty(title) ? title : string.Empty);
			uint hash = Fnv1Hash32.FromString(temp, false, null);

			return Renvolia.Tools.KTL.Hex(hash, 8); // 8 hex digits
		}

		/// <summary>
		/// Compute the ID of a print job, from the unique jobId string
		/// </summary>
		/// <param name="jobId">Print job id, provided by the source</param>
		/// <returns>Generate Job (approximately unique, suitable for use as an ID tag in URLs)</returns>
		/// <remarks>Not for security purpose! Do not use for external authentication!</remarks>
		public static string GenerateJobKey(string jobId)
		{
			// Hybrid Fnv1a64 + XxHash64 for suitable entropy

			ulong hash1 = Fnv1aHash64.FromString(jobId, false, System.Text.Encoding.UTF8);
			ulong hash2 = XxHash64.FromText(jobId);

			// 12 bytes encode to exactly 16 Base64url characters with no padding. The same jobId
			// always gives the same key.
			var id = new byte[12];
			BitFlobuler.WriteUInt32(id, 0, (uint) hash1);
			BitFlobuler.WriteUInt32(id, 4, (uint) (hash1 >> 32) ^ (uint) hash2);
			BitFlobuler.WriteUInt32(id, 8, (uint) hash2);

			string key = Base64Encoding.ToBase64UrlString(id);

			return key;
		}

		#endregion

		#region Dispose...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (Sioux.IsProfile)
				Sioux.Profile("Disposing Job[" + m_id + "]");

			// State and AbortTasks are set first, so handlers running at the same time see
			// Disposed and stop.
			this.AbortTasks = true;
			this.State = JobState.Disposed;
			m_isAnalyzed = false;

			if (disposing)
			{
				// The exchange makes sure the ticket registration is disposed only once, even if
				// ScheduleDeletion or a status event races with this.
				Interlocked.Exchange(ref m_ticketRegistration, null)?.Dispose();

				if (this.IsAnalysisScheduled)
				{
					Context.Scheduler?.Purge(this);
				}

				if (this.Alarm != null)
				{
					if (this.Alarm.Enabled)
					{
						Context.Scheduler?.ClearAlarm(this.Alarm);
					}
				}
				if (this.Printer != null)
				{
					this.Printer.ResetPageCache();
				}
				// The station, document and HAL job are released under the job lock, so analysis
				// and LoadInfos never see them half-disposed.
				lock (this)
				{
					if (this.Station != null)
					{
						this.Station.Release(this);
					}
					this.Document?.Dispose();
					HALJob?.Dispose();
				}
			}

			// After this, Date returns MinValue and ToString reports the job as deleted (DEL!).
			this.Alarm = null;
			this.Station = null;
			this.Document = null;
			m_fallbackParseError = null;
			this.HALJob = null;
			this.Printer = null;
			this.Queue = null;
			this.TargetQueue = null;
			m_prices = null;
		}

		#endregion

		#region ScheduleDeletion...

		/// <summary>Scheduled method to ask for the deletion of this job when the job->print spooling is done</summary>
		private bool ScheduleDeletion()
		{
			// OldVersion makes later Printed events ignored, and IPP reports the job as cancelled.
			State = JobState.OldVersion;
			this.AbortTasks = true;
			Interlocked.Exchange(ref m_ticketRegistration, null)?.Dispose();

			try
			{
				// A failed deletion is logged and returns false. The scheduler is purged for this
				// job in every case.
				var result = HALJob.Delete();

				return result;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Deletion failed for Job[" + m_id + "]: " + e.Message, e);
				return false;
			}
			finally
			{
				Context.Scheduler?.Purge(this);
			}
		}

		#endregion

		#region Properties: IJob...

		/// <summary>
		/// AbortTasks is also set on dispose and after a release, so IsDeleted is true in those
		/// cases too.
		/// </summary>
		public bool IsDeleted => AbortTasks;

		public bool IsPrinted { get; private set; }

		public bool? IsModified { get; private set; }

		public bool? HasPhysicalInput => false;

		public bool? HasPhysicalOutput => true;

		public bool? IsSaving { get; private set; }

		#endregion

		#region Job Scheduling...

		/// <summary>Is true when a state analysis is pending/scheduled</summary>
		public bool IsAnalysisScheduled { get; private set; }

		public bool IsCryptoMoveScheduled { get; private set; }

		/// <summary>Schedules the move of the spool file into the secure spool storage</summary>
		internal void ScheduleForCryptoMove()
		{
			// Unlocked pre-check, then checked again under the lock, so the move is scheduled only
			// once.
			if (this.IsCryptoMoveScheduled)
				return;

			lock (this)
			{
				if (this.IsCryptoMoveScheduled)
					return;

				this.IsCryptoMoveScheduled = true;

				this.State = JobState.Stable;
			}

			if (Sioux.IsProfile) Sioux.Profile("Scheduling Job[" + m_id + "] for cryptoMove...");

			// Jobs over 1 GiB use the big-job crypto move. Analysis uses the lower 100 MiB
			// threshold.
			if (this.HALJob.Size > 1073741824) // 1 Gio
			{
				Context.Scheduler.DoAsync(this, Scheduling.Operation.DoCryptoMoveBigJob, Queue.CustomOutput?.Store, Scheduling.Priority.Normal);
			}
			else
			{
				Context.Scheduler.DoAsync(this, Scheduling.Operation.DoCryptoMove, Queue.CustomOutput?.Store, Scheduling.Priority.Normal);
			}
		}

		/// <summary>Schedules the analysis of the job content</summary>
		internal void ScheduleForAnalysis()
		{
			// With secure spool storage enabled, jobs that are not UniversalJob go to the crypto
			// move instead, and analysis is not scheduled by this call.
			if (Context.IsSecureSpoolStorageEnabled)
			{
				if (!(this.HALJob is UniversalJob))
				{
					ScheduleForCryptoMove();
					return;
				}
			}

			// Cheap unlocked tests first; both are repeated under the lock below.
			if (m_isAnalyzed) return;

			if (this.IsAnalysisScheduled) return;

			lock (this)
			{
				// - We use the m_isAnalyzed var as a flag here (so that we don't have to add another variable just for dirty non-locked-read tests)
				// - After acquiring the lock, we need to test again because the job could have been acquired by another thread between here and the start
				if (m_isAnalyzed) return;
				if (this.IsAnalysisScheduled) return;

				this.IsAnalysisScheduled = true;

				this.State = JobState.Stable;
			}
			if (Sioux.IsProfile) Sioux.Profile("Scheduling Job[" + m_id + "] for analysis...");


			// Jobs over BigJobSizeThreshold (100 × 1024 × 1024 bytes) are analyzed with
			// DoAnalyseBigJob.
			if (this.Size > BigJobSizeThreshold)
			{ // Low Priority for Huge Jobs
				Context.Scheduler.DoAsync(this, Scheduling.Operation.DoAnalyseBigJob);
			}
			else
			{ // Normal priority
				Context.Scheduler.DoAsync(this, Scheduling.Operation.DoAnalyseJob);
			}
		}

		/// <summary>Schedules the rendering of the job first pages for faster user experience</summary>
		internal void ScheduleForPreview()
		{
			// Preview scheduling happens at most once per job; the flag is never reset.
			if (this.PreviewHasBeenScheduled) return;

			if (!Context.IsPreviewCacheEnabled)
				return;

			if (!Context.ConfigPreview.GetBoolean("preview-enabled", false))
			{ // aucun preview
				return;
			}
			if (!Context.ConfigPreview.GetBoolean("preview-ahead-first", false))
			{ // preview ahead ne s'applique pas
				return;
			}

			lock (this)
			{
				if (this.PreviewHasBeenScheduled) return;
				// When the job is not analyzed yet, analysis is scheduled and the flag stays
				// false, so a later call can schedule the preview.
				if (!m_isAnalyzed)
				{ // on demande de schéduler un preview alors que le doc n'est pas encore analysé... on schedule donc d'abord l'analyse
					ScheduleForAnalysis();
					return;
				}

				this.PreviewHasBeenScheduled = true;
			}
			// calcul de la largeur/hauteur demandées
			double dpi = Context.ConfigPreview.GetDouble("preview-ahead-dpi", 75); // resolution dans le fichier de config
			// The page size is divided by 2.54, so it is taken as centimetres. Example: 21 × 29.7
			// at 75 dpi gives 620 × 877 pixels.
			int prv_width = (int)Math.Round(dpi * PageWidth / 2.54); // fix DPI derriere afin d'avoir un preview identique sur l'ensemble des devices
			int prv_height = (int)Math.Round(dpi * PageHeight / 2.54);

			var prms = PreviewParams.CreateBrowse(0, prv_width, prv_height, Context.PreviewCache.BrowseQuality);
			if (this.IsLandscape)
				prms.Rotate();

			if (!Context.PreviewCache.Exists(m_id, Key, prms))
			{ // pas de preview => demande de cachage de ce preview
				Context.Scheduler.DoAsync(this, Scheduling.Operation.DoCachePreview, prms, Scheduling.Priority.Low);
			}

			if (Context.ConfigPreview.GetBoolean("preview-ahead-all", false))
			{ // on ajoute aussi une demande en plus basse prio sur les pages suivantes
				int logpages = this.LogicalPages;
				// At most 20 pages. Page 0 is already requested above, so pages 1 to 19 are queued
				// at the lowest priority.
				if (logpages > 20) logpages = 20;
				for (int n = 1; n < logpages; n++)
				{ // Preview de chaque page (en commencant par la seconde)
					var pageParams = PreviewParams.Copy(prms, n);
					if (!Context.PreviewCache.Exists(m_id, Key, pageParams))
					{ // pas de preview => demande de cachage de ce preview
						Context.Scheduler.DoAsync(this, Scheduling.Operation.DoCachePreview, pageParams, Scheduling.Priority.Lowest);
					}
				}
			}
		}

		#endregion

		#region Custom Job Mangement...

		/// <summary>Change the current status of this job (called internally by the Printer, via the HAL events on HALJob)</summary>
		/// <param name="status"></param>
		internal void StatusChanged(HALJobStatus status)
		{
			// Status events that arrive after Dispose are dropped, since HALJob and Printer are
			// already null.
			if (this.State == JobState.Disposed)
			{
				if (Sioux.IsProfile)
					Sioux.Profile(string.Format("Lagged status change notification ({0}) for Job[{1}] ignored!", status, m_id));
				return;
			}

			lock (this)
			{
				switch (status)
				{
					case HALJobStatus.Created:
						if (Sioux.IsVerbose)
							Sioux.Verbose("Status Created for " + this);
						// On a non-shadow printer a new job is paused right away, so it waits for
						// release.
						if (Printer.IsShadow == false)
						{ // mode PROXY
							HALJob.AssertPaused();
						}
						if (Context.IsPreviewCacheEnabled)
						{
							try
							{ // effacement des éventuelles pages en cache pour ce jobId...
								Context.PreviewCache.DeleteFromCache(m_id);
							}
							catch (Exception e) when (!e.IsFatalError())
							{ //EXCEPTION AUTORISEE: car le script externe n'est pas sous notre controle !
								Sioux.Warning("Failed to clear the cache folder for Job[" + this.JobId + "]: [" + e.GetType().Name + "] " + e.Message);
							}
						}
						return;

					case HALJobStatus.Printed:
						// The guard makes the queue receive OnJobPrinted once. Repeated events, or
						// events after a deletion has been scheduled (OldVersion), are ignored.
						if (this.State != JobState.Printed && this.State != JobState.OldVersion)
						{
							this.State = JobState.Printed;
							this.IsPrinted = true;
							try
							{
								Queue.OnJobPrinted(this);
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning("OnJobPrinted error: [" + e.GetType().Name + "] " + e.Message);
							}
							if (Sioux.IsVerbose) Sioux.Verbose("Status Printed for " + this);

							if (!this.IsDeleted)
							{ // anticipate deletion of the job object
								Delete(JobDeletionReason.PrintingCompleted);
							}
						}
						return;

					case HALJobStatus.Deleted:
						Interlocked.Exchange(ref m_ticketRegistration, null)?.Dispose();

						// Jobs that were already printed are not also reported to the queue as
						// deleted.
						if (!this.IsPrinted)
						{
							try
							{
								Queue.OnJobDeleted(this);
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning("OnJobDeleted error: [" + e.GetType().Name + "] " + e.Message);
							}
						}

						// RemoveJob must run before Dispose, because Dispose clears HALJob and
						// Printer.
						Printer.RemoveJob(HALJob);

						if (Sioux.IsDebug) Sioux.Debug("Status Deleted for Job[" + m_id + "] on " + Printer.Name);
						// After Dispose, m_id is still valid, so the cache cleanup below can use
						// it.
						Dispose();
						this.Printer = null;
						if (Context.IsPreviewCacheEnabled)
						{
							try
							{ // effacement des éventuelles pages en cache pour ce jobId...
								Context.PreviewCache.DeleteFromCache(m_id);
							}
							catch (Exception e) when (!e.IsFatalError())
							{ //EXCEPTION AUTORISEE: car le script externe n'est pas sous notre controle !
								Sioux.Warning("Failed to clear the cache folder for Job[" + this.JobId + "]: [" + e.GetType().Name + "] " + e.Message);
							}
						}
						return;

					case HALJobStatus.Printing:
						if (this.State != JobState.Printing)
						{
							this.State = JobState.Printing;
							if (HALJob != null)
							{
								HALJob.Refresh();
								if (Sioux.IsDebug) Sioux.Debug(string.Format("Status Printing (size={0}, pages={1}/{2}) for Job[{3}] on {4}", HALJob.Size, HALJob.PrintedPages, HALJob.LogicalPages, m_id, Printer.Name));
							}
							try
							{
								if (Queue != null) Queue.OnJobPrinting(this);
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning("OnJobPrinting error: [" + e.GetType().Name + "] " + e.Message);
							}
						}
						return;

					case HALJobStatus.Deleting:
						if (Sioux.IsProfile) Sioux.Profile("Status Deleting for Job[" + m_id + "] on " + Printer.Name);
						Interlocked.Exchange(ref m_ticketRegistration, null)?.Dispose();
						Printer?.ResetPageCache();
						return;

					case HALJobStatus.Error:
						HALJob.Refresh();
						Printer?.ResetPageCache();
						if (Sioux.IsDebug) Sioux.Debug(string.Format("Status Error '{0}' for {1}", HALJob.StatusMessage, this));
						// The failure is recorded only when statistics are ready. ParseError still
						// receives the message, building a fallback error object when there is no
						// document.
						if (Context.Statistics.IsReady)
						{
							Context.Statistics.FailureAddDocument(this, Statistics.FailureCode.JobError, FailureType.JobPrintError, HALJob.StatusMessage, Queue.GetExtendedErrorMessage(WmlMessages.CurrentApplication.GetLanguagePack()));
						}
						ParseError.AddMessage(true, JobParseErrorCode.SpoolerError, "Job[" + this.JobId + "] " + this.StatusMessage, null , -1, "WINSPOOL");
						Context.Notifications.SendJobErrorEvent(this);
						return;

					case HALJobStatus.Spooling:
						HALJob.Refresh();
						if (Sioux.IsDebug) Sioux.Debug(string.Format("Status Spooling (size={0}, pages={1}/{2}) for Job[{3}] on {4}", HALJob.Size, HALJob.LogicalPages, HALJob.PrintedPages, m_id, Printer.Name));
						return;

					case HALJobStatus.Idle:
						HALJob.Refresh();
						if (Printer != null)
						{
							Printer.ResetPageCache();
							if (Sioux.IsDebug) Sioux.Debug(string.Format("Status Idle (size={0}, pages={1}) for Job[{2}] on {3}", HALJob.Size, HALJob.LogicalPages, m_id, Printer.Name));
						}
						else
						{
							if (Sioux.IsDebug) Sioux.Debug(string.Format("Status Idle (size={0}, pages={1}) for Job[{2}] on null printer", HALJob.Size, HALJob.LogicalPages, m_id));
						}
						// Idle and unrecognised statuses break out of the switch instead of
						// returning. They are the only statuses that reach the stability check
						// below; every other case has already returned.
						break;

					default:
						HALJob.Refresh();
						if (Sioux.IsDebug) Sioux.Debug(string.Format("Unknown Status '{0}' for {1}", status, this));
						break;
				}

				// on peut avoir ce status alors que le job est entièrement spoolé (dans le cas d'un gros job ?)
				// => on test si le status correspond vraiment à la fin du spoolage
				if (!this.IsReady)
					return;
				// Once the job is analyzed or queued for analysis, further Idle events change
				// nothing here.
				if (this.IsAnalyzed || this.IsAnalysisScheduled)
					return;

				// A job becomes stable only when its spool file can be opened. LoadInfos, which
				// runs next, then reloads the title, station and user and regenerates the key from
				// the fuller spooler data.
				if (HALJob.IsFileAvailable())
				{
					IsStable = true;
				}

				// On utilise cet evt pour marquer la stabilité du job ET pour lancer l'analyse du job...
				// 1ere étape: initialisation des infos du nouvau JOB (plus complètes que la première série d'infos)
				LoadInfos();
				// Snapshots the pre-analysis colour, duplex and copies as the inbound values.
				// Analyse takes the snapshot again once the document is known.
				SetInboundValues();

				if (!IsStable)
					return;

				// le job est stable => on lance l'analyse
				if (Sioux.IsDebug)
				{
					Sioux.Debug("Stable state reached for " + this);
				}

				ScheduleForAnalysis(); // on lance l'analyse du doc dans un thread séparé
			}
		}

		internal void RegisterWithPool(JobPool pool)
		{
			// Any previous registration is disposed before the new one is stored.
			m_ticketRegistration?.Dispose();
			m_ticketRegistration = pool.RegisterTicket(this);
		}

		/// <summary>Change a property of this job (called internally by the Printer, via the HAL events on HALJob)</summary>
		/// <param name="property">Name of the changed job property</param>
		/// <param name="value">Value of the changed job property (note: may be null)</param>
		internal void PropertyChanged(string property, string value)
		{
			if (this.State == JobState.Disposed)
			{
				if (Sioux.IsProfile)
					Sioux.Profile("Lagged property change notification (" + property + ") for Job[" + m_id + "] ignored!");
				return;
			}

			lock (this)
			{
				switch (property)
				{
					case "Title": // JobTile changed (some "low-quality" editors modify the title after creation?): re-encrypt it if needed
						// A title the driver sets after creation is encrypted again with the job
						// id. Empty titles, the listed downlevel placeholder titles and titles
						// that already look encrypted are left alone, so SetTitle never encrypts
						// twice.
						if (Queue.IsEncryptSpoolTitle)
						{
							// Windows PDF Creator seems to set this value "Document local de bas niveau" instead of an empty string...
							if (!string.IsNullOrEmpty(value)
								&& !string.Equals(value, "Document local de bas niveau", StringComparison.OrdinalIgnoreCase)
								&& !string.Equals(value, "Document distant de bas niveau", StringComparison.OrdinalIgnoreCase)
								&& !string.Equals(value, "Local downlevel document", StringComparison.OrdinalIgnoreCase)
								&& !string.Equals(value, "Remote downlevel document", StringComparison.OrdinalIgnoreCase)
								&& !JobTitleFilter.CouldBeEncryptedTitle(value)
								)
							{
								// Writes the encrypted title back to the spooler, with the job id
								// used in the encryption.
								value = JobTitleFilter.EncryptTitle(value, m_id);
								HALJob.SetTitle(value);
							}
						}
						break;
				}
			}
		}

		#endregion

		#region Actions, notifications...

		/// <summary>Insert a new record for this job in DOC_HISTORY</summary>
		/// <returns>Returns the ID of the the inserted operation (0 if it could not be saved into the DB)</returns>
		internal long InsertHistoryStatus()
		{
			// Idempotent: a non-zero StatId means the row already exists.
			if (this.StatId != 0)
				return this.StatId; // nothing to do

			if (!Context.Statistics.IsReady)
				return 0;

			// WES accounting queues get no row from here and 0 is returned.
			if (UseWesAccounting(this.Queue))
				return 0; // ignore

			try
			{
				long opId = 0;
				// Residual jobs first look for an existing row by StatJobId and Key to avoid a
				// duplicate insert.
				if (IsResidual)
				{ // peut-être... insertion tardive...
					opId = Context.Statistics.DocumentFindOperation(this.StatJobId, this.Key);
				}
				if (opId == 0)
				{
					opId = Context.Statistics.DocumentAddOperation(this, IsUnblocked ? DocumentStatusCode.Unblocked : DocumentStatusCode.Blocked, false, false, m_tid, null, null);
				}
				this.StatId = opId;
				return opId;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not insert Job[" + m_id + "] into history: [" + e.GetType().Name + "] " + e.Message);
				// Logged and rethrown. Analyse catches it and resets StatId to 0.
				throw;
			}
		}

		/// <summary>Updates the status of this job in DOC_HISTORY</summary>
		internal void UpdateHistoryStatus(DocumentStatusCode statusCode, IPaymentTransaction transaction, bool completed, bool printed, bool force)
		{
			// Does nothing when the status is unchanged, unless force is set.
			if (force == false && this.HistoryStatusCode == statusCode)
				return; // Pas de changement => on sort

			if (UseWesAccounting(this.Queue))
			{ // WesAccounting => on ne met à pas jour le status de la lignes pour un unblock ou une impression
				if (Sioux.IsProfile)
				{ // DEBUG
					Sioux.Profile("WesAccounting : UpdateHistoryStatus : jobId="+JobId+",statuscode="+statusCode.ToString() + ", completed=" + completed + ", printed=" + printed + ", force=" + force);
				}
				// Under WES accounting, these statuses return before HistoryStatusCode is updated,
				// so the in-memory code keeps its previous value.
				if ((statusCode == DocumentStatusCode.Unblocked) || (statusCode == DocumentStatusCode.Completed) || (statusCode == DocumentStatusCode.Printed))
				{ // Pas de change : on ne crée pas de nouvelle ligne dans le cas d'un unblock et d'un printed (pour WES)
					if (Sioux.IsProfile)
					{ // DEBUG
						Sioux.Profile("WesAccounting : UpdateHistoryStatus : skipping for jobId=" + JobId + ",statuscode=" + statusCode.ToString());
					}
					return;
				}
			}

			// The in-memory status is updated even when statistics are not ready.
			this.HistoryStatusCode = statusCode;
			if (Context.Statistics.IsReady)
			{
				try
				{
					if (StatId == 0)
					{ // Reseach in SQL for this job
						this.StatId = Context.Statistics.DocumentFindOperation(this.StatJobId, this.Key);
					}
					// Only held jobs get a new row here. Released jobs get one only when their
					// original queue is virtual.
					if (StatId == 0 && !this.IsUnblocked)
					{ // première apparition du job: => on l'enregistre
						StatId = Context.Statistics.DocumentAddOperation(this, statusCode, completed, printed, m_tid, null, null);
					}
					if (StatId == 0)
					{ // traceback: On essaie de retrouver le doc dans la table principale (doc_history)
						var queue = Context.GetQueue(this.OriginalQueueId);
						if (queue != null && this.IsUnblocked && queue.IsVirtualQueue)
						{ //Gérer le cas où le job est libéré à partir de la Queue filtré. On doit crée le DocID et l'insérer.
							StatId = Context.Statistics.DocumentAddOperation(this, statusCode, completed, printed, m_tid, null, null);
							Context.Statistics.DocumentAddRoles(StatId, this.Token);
						}
					}

					if (StatId != 0)
					{
						string title = null, type = null;
						// Title and type are sent only for held jobs with a non-release status;
						// otherwise null is passed for both.
						if (!IsUnblocked && statusCode != DocumentStatusCode.Unblocked)
						{
							title = this.Title;
							type = this.Type;
						}

						Context.Statistics.DocumentUpdateStatus(StatId, statusCode, 0, transaction != null ? transaction.Id : 0, completed, printed, LastFilterId, title, type);
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{ //EXCEPTION AUTORISEE: on ne peut pas arrêter un IO system parce qu'il y a un exception inter-thread de SQL
					if (Sioux.IsWarning) Sioux.Warning(string.Format("Failed to update status to {0}/{1}{2} for Job[{3}] at docID={4} : [{5}] {6}", statusCode, completed ? "Completed" : "NotCompleted", printed ? "Printed" : "NotPrinted", m_id, this.StatId, e.GetType().Name, e.Message));
				}
			}
		}

		/// <summary>Notify StatCollector of a (recoverable) failure during the job treatment</summary>
		internal void NotifyFailure(Statistics.FailureCode failureCode, FailureType failureType, string message, string description)
		{
			var stat = Context.Statistics;
			if (!stat.IsReady || stat.IsReadOnly)
				return;

			// Failures are recorded only for jobs that already have a history row.
			if (this.StatId != 0)
			{
				try
				{
					Context.Statistics.FailureAddDocument(this, failureCode, failureType, message, description);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning(string.Format("Failed to insert failure {0}/{1}/'{2}' for Job[{3}] : {4}", failureCode, failureType, message, m_id, e.Message));
				}
			}
		}

		#endregion

		#region Job analysis...

		public Stream GetReadStream()
		{
			return HALJob.GetReadStream();
		}

		public NoWriteEditableFile GetEditableFile()
		{
			return HALJob.GetEditableFile();
		}


		/// <summary>Do the real scheduled analysis of this job content + call ProcessCredentials when complete</summary>
		/// <remarks>Should be called by the JobPool only (when JobPool is in single thread mode)</remarks>
		public bool Analyse()
		{
			IHALJob job;

			var ct = CancellationToken.None;

			// Checking the state and switching to Analyzing happen under one lock, so two threads
			// cannot both analyze the job. Parsing itself runs outside the lock.
			lock (this) // Do not analyze it twice
			{
				// Returning true means there is nothing left to do (already analyzed, disposed or
				// in progress). It does not mean this call succeeded.
				if (m_isAnalyzed)
				{ // We analysed it 2x
					return true;
				}
				if (this.State == JobState.Disposed)
				{ // job has been deleted
					return true;
				}
				if (this.State == JobState.Analyzing)
				{ // Analyze in progress
					return true;
				}

				if (this.IsStable == false)
				{
					throw new InvalidOperationException("Job[" + m_id + "] is not in a stable state!");
				}

				// Doc non analysé et prêt
				job = HALJob;
				if (job == null)
				{
					throw new InvalidOperationException("Doh? m_job is null for Job[" + m_id + "]. Aborting!");
				}

				if (job.IsFileAvailable() == false)
				{
					throw new InvalidOperationException("Spool file not found for Job[" + m_id + "]");
				}

				// Indiquer via le status que l'op est commencée
				this.State = JobState.Analyzing;
			}

			// 2e. Insertion de l'opération
			if (StatId <= 0 && Context.Statistics.IsReady)
			{
				// The history row is inserted before parsing. A database failure only resets
				// StatId to 0 and never stops the analysis; a call taking over 2 seconds is logged
				// as a freeze.
				DateTime stime = DateTime.Now;
				try
				{
					InsertHistoryStatus();
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error("AddStatError(Job[" + m_id + "])", ex);
					StatId = 0; // Reset to 0
				}
				var etime = DateTime.Now;
				var freeze = etime.Subtract(stime);
				if (freeze.TotalSeconds > 2.0)
				{
					if (Sioux.IsWarning) Sioux.Warning("DocumentAddOperation(Job[" + m_id + "]) SQL freeze (" + freeze.FormatDuration() + ") ! Check the status of the database server.");
				}
			}

			// Specifics for empties jobs 
			if (job.Size == 0 && Context.IsAutoDeleteEmpty)
			{ // Suppression avant analyse dans le cas des documents de 0Ko
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Empty job deletion (0 bytes): {this}");
				}
				// With automatic deletion of empty jobs enabled, 0-byte jobs are deleted before
				// any parsing and the analysis counts as handled.
				Delete(JobDeletionReason.Empty);
				return true;
			}

			Queue.OnJobAnalyzing(this);

			// The raw spooler counts are kept so that HasSquaredCopiesBug can compare them with
			// what the parser finds. A null NupMode becomes 0.
			SpoolerPages = job.LogicalPages;
			SpoolerCopies = job.NumCopies;
			SpoolerNup = job.NupMode ?? 0;

			var document = new JobDocument(m_id);
			// The document is attached before parsing, so every error below ends up in
			// Document.ParseError. m_isAnalyzed stays false until the very end.
			Document = document;

			// Spooler and queue settings are written into the document (copies, duplex,
			// DEVMODE_BLACK, DEVICE_BLACK, nup, media) before the parser fills it.
			if (job.NumCopies > 1) document.NbCopies = job.NumCopies;
			if (job.IsDuplex == true) document.Duplex = true;
			if (job.IsColor == false) document.MetaSetBool("DEVMODE_BLACK", true);
			if (Queue.IsColorCapable == false) document.MetaSetBool("DEVICE_BLACK", true);
			document.MetaSetBool("SKIP_PREVIEW", Context.ConfigPreview.GetBoolean("preview-enabled", false) == false);
			if (Queue.IsIgnoreSpoolNup == false && job.NupMode > 1) document.MetaSetInt64("SHD_NUP_NUMBER", job.NupMode.Value);
			// Only a media name that is not empty and not "A4" is recorded.
			if (!string.IsNullOrEmpty(job.Media) && job.Media != "A4") document.MetaSetString("SHD_JOB_MEDIA", job.Media);
			if (Queue.IsAutoDeleteLastEmptyPage) document.MetaSetBool("REMOVE_LAST_EMPTY", true);


			// Ouverture + Autodetect
			BufferedBinaryStream stream = null;
			try
			{
				try
				{
					stream = new BufferedBinaryStream(HALJob.GetReadStream());
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					stream = null;
					// In failsafe mode, a spool that cannot be opened does not fail the job. The
					// stream stays null, autodetection is skipped and the failsafe parser is used
					// below.
					if (Queue.IsFailSafe)
					{ // en mode failsafe, les failures sont plus acceptables ;)
						Sioux.Warning("Failed to open Job[" + m_id + "] => switching to FailSafe: [" + e.GetType().Name + "] " + e.Message);
					}
					else
					{
						this.State = JobState.Failed;
						Sioux.Error(string.Format("Unable to open the spool for {0}: [{1}] {2}", this, e.GetType().Name, e.Message));
						document.ParseError.AddMessage(true, JobParseErrorCode.InvalidSpool, WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/error-cannot-open-spool") + " [" + e.GetType().Name + "] " + e.Message, null, -1, "MAIN");
						IsError = true;
						Queue.OnJobAnalyseError(this);
						return false;
					}
				}

				Exception autoDetectException = null;
				ILanguageParser autoDetectResult = null;
				if (stream != null)
				{
					try
					{
						autoDetectResult = LanguageFactory.AutoDetect(stream);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						autoDetectResult = null;
						autoDetectException = e;
					}
				}

				// A non-null autodetect result implies a non-null stream, so stream.Position is
				// safe to read here.
				if (autoDetectResult != null)
				{ //ok
					this.Parser = autoDetectResult.LanguageClass;
					if (Sioux.IsDebug) Sioux.Debug(string.Format("Auto detected {0} at pos 0x{1:X} for {2}", this.Parser, stream.Position, this));
				}
				else
				{
					// The stream is closed and set to null so that the parse step below is skipped
					// for the failsafe parser.
					stream?.Dispose();
					stream = null;
					if (Queue.IsFailSafe)
					{ // mode failsafe activé: on utilise le générateur de nombres
						autoDetectResult = LanguageFactory.GetFailSafeParser();
						this.Parser = autoDetectResult.LanguageClass;

						if (autoDetectException == null)
						{
							if (Sioux.IsVerbose) Sioux.Verbose("Unknown format for Job[" + m_id + "] on '" + Queue.Name + "': using failsafe mode!");
						}
						else
						{
							if (Sioux.IsError) Sioux.Error("Failed to autodetect Job[" + m_id + "] on '" + Queue.Name + "': using failsafe mode!", autoDetectException);
						}
					}
					else
					{ // Sinon =>
						this.State = JobState.Failed;
						if (autoDetectException == null)
						{
							Sioux.Error(string.Format("Unable to autodetect the format of {0}", this));
							document.ParseError.AddMessage(true, JobParseErrorCode.DetectLanguageFailed, WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/error-cannot-autodetect"), null, 0, "MAIN");
						}
						else
						{
							Sioux.Error(string.Format("System failure while autodetecting {0}", this), autoDetectException);
							document.ParseError.AddMessage(true, JobParseErrorCode.UnknownBug, autoDetectException.ToString(), null, 0, "MAIN");
						}
						this.IsError = true;
						Queue.OnJobAnalyseError(this);
						return false;
					}
				}

				// Analyse
				bool success = false;
				// The FAILSAFE parser never reads the spool; its pages are produced by SpoofPages
				// further down. This means success stays false on that path as well.
				if (stream != null && this.Parser != "FAILSAFE")
				{
					try
					{
						success = autoDetectResult.Analyse(document, stream);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						success = false;
						autoDetectException = e;
					}
				}
				if (success == false)
				{
					if (Queue.IsFailSafe)
					{ // mode FailSafe: on essaye de générer le document afin de forcer l'impression!

						if (autoDetectException != null)
						{
							Sioux.Error(string.Format("System failure while analyzing {0}", this), autoDetectException);
							document.ParseError.AddMessage(true, JobParseErrorCode.UnknownBug, autoDetectException.Message, null, stream?.Position ?? -1, "MAIN");
						}
						else if (this.Parser != "FAILSAFE")
						{
							Sioux.Error(string.Format("Failed while analyzing {0} : {1}, {2} at 0x{3:X}", this, document.ParseError.Code, document.ParseError.Reason, document.ParseError.Position));
						}

						// The failsafe document is built from the spooler's own values and cannot
						// be previewed. The default format is A4 unless the media name is known or
						// a non-zero paper size is given. Each group of values sits in its own try
						// block, so values already set survive a later failure.
						document.CanPreview = false;
						document.DefaultFormat = PageFormat.A4;
						try
						{
							document.ColorFound = document.ColorAuto = job.IsColor == true;
							document.NbCopies = job.NumCopies;
							document.Duplex = job.IsDuplex == true;
							document.Folded = job.IsFolded == true;
							document.Stapled = job.IsStapled == true;
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (Sioux.IsWarning) Sioux.Warning("Internal (1) failsafe failure: [" + e.GetType().Name + "] " + e.Message);
						}
						try
						{
							document.DefaultXDPI = job.XDPI;
							document.DefaultYDPI = job.YDPI;
							document.Paper = job.Paper;
							document.Tray = job.Tray;
							if (PageFormat.IsFormatKnown(job.Media))
							{
								document.DefaultFormat = PageFormat.FromName(job.Media, job.IsLandscape == true ? PageOrientation.Landscape : PageOrientation.Portrait);
							}
							else if (job.PaperWidth != 0 && job.PaperHeight != 0)
							{
								document.DefaultFormat = PageFormat.FromSize(job.Media, job.PaperWidth, job.PaperHeight);
							}
						}
						catch (Exception e) when (!e.IsFatalError())
						{ //EXCEPTION AUTORISEE: car les HybridMedias sont dangereux
							Sioux.Warning("Internal (2) failsafe failure: [" + e.GetType().Name + "] " + e.Message);
						}
						try
						{
							document.SpoofPages(job.LogicalPages, document.ColorFound, this.Parser, document.DefaultFormat, document.DefaultXDPI, document.DefaultYDPI);
						}
						catch (Exception e) when (!e.IsFatalError())
						{ //EXCEPTION AUTORISEE: car les HybridMedias sont dangereux
							Sioux.Error("Failsafe mode failed for Job[" + JobId + "] !!!", e);
						}
					}
					else
					{ // Ouverture stream OK, mais exception durant l'analyse => on bloque!
						this.State = JobState.Failed;
						if (autoDetectException != null)
						{
							Sioux.Error(string.Format("System failure while analyzing {0}", this), autoDetectException);
							document.ParseError.AddMessage(true, JobParseErrorCode.UnknownBug, autoDetectException.ToString(), null, stream?.Position ?? -1, "MAIN");
						}
						else
						{
							Sioux.Error(string.Format("Failed while analyzing {0} : {1}, {2} at 0x{3:X}", this, document.ParseError.Code, document.ParseError.Reason, document.ParseError.Position));
						}
						this.IsError = true;
						Queue.OnJobAnalyseError(this);
						return false;
					}
				}
			}
			finally
			{
				// Runs on every path, including the early returns above, so the spool file handle
				// is always released.
				stream?.Dispose();
			}
			//fin T0: ouverture + mode failsafe


			// on va s'assurer que le document est complet
			// peut changer éventuellement le nombre de pages, l'orientation des medias et l'info couleur...
			document.CleanUp();
			// CleanUp may change the page count, which is why the zero-page check comes after it.
			// The Analyzed state set here is replaced by Failed when the queue is not failsafe.
			this.State = JobState.Analyzed;
			if (document.NbLogicalPages == 0)
			{
				document.ParseError.AddMessage(true, JobParseErrorCode.NoPages, WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/error-no-pages"), null, 0, "MAIN");
				this.IsError = true;

				if (Queue.IsFailSafe == false)
				{
					this.State = JobState.Failed;
					try
					{
						Queue.OnJobAnalyseError(this);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						//AUTHORIZED EXCEPTION: we cannot let the IO system die
					}
					return false;
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning(string.Format("Failsafe enabled for 0-page {0} {1}", this.Parser, this));
					// Zero pages in failsafe mode: the spooler page count is spoofed (at least 1
					// page) in A4 at 300 dpi, with preview disabled.
					document.SpoofPages(job.LogicalPages == 0 ? 1 : job.LogicalPages, job.IsColor == true, "FAILSAFE", PageFormat.A4, 300, 300);
					document.CanPreview = false;
				}
			}
			if (document.CanPreview)
			{ // prépararer les préviews qui seront demandés lors de bkpJobAdded
				if (Context.IsPreviewCacheEnabled)
				{ // Pregenerate preview for the large client map to speed this up
					var thumb = Context.PreviewCache.ThumbnailParams(document.DefaultFormat.IsLandscape, 1);
					this.PreviewThumbWidth = thumb.Width;
					this.PreviewThumbHeight = thumb.Height;

					var large = Context.PreviewCache.LargeParams(document.DefaultFormat.IsLandscape, 1);
					this.PreviewLargeWidth = large.Width;
					this.PreviewLargeHeight = large.Height;

					if (Sioux.IsProfile)
						Sioux.Profile(string.Format("Preview scheduled for Job[{0}] with parameters {1}x{2} + {3}x{4}", this.JobId, this.PreviewThumbWidth, this.PreviewThumbHeight, this.PreviewLargeWidth, this.PreviewLargeHeight));
				}
			}
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose(string.Format("Found {0}x{1} pages {2} for {3}", document.NbCopies, document.NbLogicalPages, document.DefaultFormat.Name, this));
			}
			Printer?.ResetPageCache(); // si déjà sette

			if (!string.IsNullOrEmpty(document.Code))
			{
				m_code = document.Code;
			}
			// The queue can discard the code found in the spool. ProcessCredentials may still
			// replace m_code with the account's code.
			if (!string.IsNullOrEmpty(m_code) && Queue.IsIgnoreSpoolCode)
			{
				m_code = null;
			}
			// On ignore le titre du spool s' il n'est pas significatif
			bool titleIsFromSpool = false;
			// The spool title replaces the spooler title only when JobTitleFilter considers it
			// meaningful and the queue does not ignore it. It is then filtered and scrambled for
			// the logs again.
			if (JobTitleFilter.IsLegitTitle(document.Title) && !Queue.IsIgnoreSpoolTitle)
			{
				m_title = document.Title;
				m_title = JobTitleFilter.Filter(this);
				EnsureLoggedTitleIsScrambled();
				titleIsFromSpool = true;
			}

			// The identity found in the spool is dropped when the queue ignores it, when the job
			// configuration names an owner, or when the job came from the "PAPI" source.
			if (!string.IsNullOrEmpty(document.UserName) && (Queue.IsIgnoreSpoolIdentity || this.JobConfiguration?.Owner != null || this.SpoolerSource == "PAPI"))
			{ // on ignore le user/domaine du spool
				document.ClearUserIdentity();
			}

			if (!string.IsNullOrEmpty(document.Station) && (Queue.IsIgnoreSpoolStation || this.JobConfiguration?.Origin != null || this.SpoolerSource == "PAPI"))
			{ // on ignore le station/IP/DNS du spool
				document.ClearStationIdentity();
			}
			// A station name found in the spool replaces the spooler's station. The old station is
			// released first so that its job count stays balanced.
			if (!string.IsNullOrEmpty(document.Station))
			{
				Station?.Release(this);
				Station = Context.AcquireStation(document.Station, this);
				m_stationName = Station.DNS;
			}
			// Under "FORCE", the domain is set only when the forced directory exists. An empty
			// user name is filled with the spooler user.
			if (Queue.UseSpoolDomain == "FORCE")
			{
				var dir = Context.Directories[Queue.ForceSpoolDomain];
				if (dir != null) document.UserDomain = dir.Id;
				if (string.IsNullOrEmpty(document.UserName)) document.UserName = m_user;
			}
			if (Queue.IsIgnoreSpoolCopies) document.NbCopies = 1;
			if (Queue.IsIgnoreSpoolDuplex) document.Duplex = false;
			if (!Queue.IsColorCapable) document.BlackForced = true;

			// Using the station as the login overrides any user name found so far. Extraction from
			// the title below can still override it.
			if (!string.IsNullOrEmpty(m_stationName) && Queue.IsUseStationAsLogin)
			{
				document.UserName = m_stationName;
			}

			if (Queue.IsExtractLoginFromTitle)
			{
				string mask = Queue.ExtractLoginFromTitleMask;
				try
				{
					if (!string.IsNullOrEmpty(mask))
					{
						// Only the first capture of group 1 is used. For example, a mask "^(\w+)-"
						// on the title "bob-report" gives the login "bob". Without a match, the
						// user name is left unchanged.
						System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(mask);
						var title = m_originalTitle ?? m_title; // perfom extraction from the original title (that did not go through the secure spool)
						System.Text.RegularExpressions.Match match = rx.Match(title);
						if (match != null && match.Success)
						{
							// il y a une capture, on extrait
							if (match.Groups.Count > 1)
							{
								System.Text.RegularExpressions.CaptureCollection caps = match.Groups[1].Captures;
								if (caps != null && caps.Count > 0)
								{
									document.UserName = caps[0].Value;
									if (Sioux.IsDebug) Sioux.Debug("Extracted login '" + document.UserName + "' from title '" + title + "' of Job[" + m_id + "]");
								}
							}
						}

						// This runs whenever the mask is non-empty, whether or not it matched. It
						// copies whatever user name the document holds at this point.
						if (string.IsNullOrEmpty(document.Password) && Queue.IsUseLoginAsPassword)
						{
							document.Password = document.UserName;
						}
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{ //EXCEPTION AUTORISEE: on ne veut pas arrêter l'analyse parce que l'extraction du login a échoué!
					Sioux.Warning("ExtractLoginFromTitle ('"+mask+"') failed with title '"+m_title+"': [" + e.GetType().Name + "] " + e.Message);
				}

			}
			// journaliser l'analyse
			if (Sioux.IsProfile)
			{
				Sioux.Profile("Pass here right before testing the SSO user remapping for Job[" + JobId + "] for queue " + QueueId);
			}
			if (Queue.IsSsoAccountMappingEnabled && Context.SSOManager != null)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Trying to remap spool " + (document.Title ?? "<notitle>") + " for Job[" + JobId + "] for queue " + QueueId);
				}
				var isRemappingEnabled = true;

				if (isRemappingEnabled)
				{
					// NOTE: we do not support multi node ticket when ssoAccountMapping feature is opened! 
					// So we gather the hostname based on the current node hostname (Windows terminal services or similar)
					string hostnames = this.StationName;
					if (Sioux.IsProfile)
					{
						Sioux.Profile("Looking up SSO Host " + (m_stationName ?? "<no-hosts>")
						  + " in the json db. Other values StationName:" + (StationName ?? "<noname>")
						  + " - StationDNS:" + (StationDNS ?? "<nodns>")
						  + " - "+ (StationIP ?? "<noip>")
						  );
					}
					if (!string.IsNullOrEmpty(hostnames))
					{
						// Looks up who was logged on to the station at the spool time (converted
						// to UTC). The call blocks on the async lookup, and ct is
						// CancellationToken.None, so it cannot be cancelled.
						var (userName, success) = Context.SSOManager.FindLoggedInUserAsync(NodaTime.Instant.FromDateTimeUtc(job.Date.ToUniversalTime()), hostnames, ct)
							.AwaitResult();

						if (success)
						{
							if (userName == null)
							{
								if (Sioux.IsWarning)
								{
									Sioux.Warning("Failed to find a valid user account for anonymous account '" + document.UserName + "' on host '" + hostnames + "' for Job[" + JobId + "] !");
								}
							}
							else
							{
								string domain = null;
								var domainIdx = userName.IndexOf('\\');
								if (domainIdx >= 0)
								{
									domain = userName.Substring(0, domainIdx).Trim();
									userName = userName.Substring(domainIdx + 1).Trim();
								}

								if (Sioux.IsInfo) Sioux.Info("Remapped anonymous account '" + document.UserName + "' to " + (string.IsNullOrEmpty(domain) ? "" : domain + "\\") + userName + " on host '" + hostnames + "' for Job[" + JobId + "] !");

								document.UserName = userName;
								document.UserDomain = domain;
							}
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning("Could not find any logged user for the hostname Hosts:" + hostnames);
						}
					}
				}
			}

			IsError = false;
			// m_isAnalyzed is set only after all document adjustments. Properties such as User,
			// Copies and Sheets switch from spooler values to document values at that moment.
			m_isAnalyzed = true;

			// The masked title is rebuilt here because page count, colour and media are only known
			// now. A title taken from the spool becomes the original title first.
			if (Queue.IsObfuscateTitle)
			{
				if (titleIsFromSpool)
					m_originalTitle = m_title;
				m_title = ComputeObfuscatedTitle();
				EnsureLoggedTitleIsScrambled();
			}

			// Example: the spooler reports 10 copies of 1 page, but the parser finds 10 copies of
			// 10 pages (100 pages). With auto-fix on, document copies drop to 1, giving 10 pages.
			if (HasSquaredCopiesBug)
			{
				if (Queue.IsAutoFixSquaredCopies)
				{
					Sioux.Warning($"The detected page count of Job[{m_id}] on '{Queue.Id}' ({Queue.Model}) was invalid and has been corrected: The number of copies appeared to be squared! Detected {SpoolerCopies}x{SpoolerCopies}x{SpoolerPages} = {LogicalPages * Copies} pages, changed to {SpoolerCopies}x{SpoolerPages} = {SpoolerCopies * SpoolerPages} pages.");
					document.NbCopies = 1;
				}
				else
				{
					Sioux.Warning($"The detected page count of Job[{m_id}] on '{Queue.Id}' ({Queue.Model}) seems invalid: The number of copies appears to be squared! Detected {SpoolerCopies}x{SpoolerCopies}x{SpoolerPages} = {LogicalPages * Copies} pages, instead of {SpoolerCopies}x{SpoolerPages} = {SpoolerCopies * SpoolerPages} pages.");
					Context.Statistics.FailureAddDocument(this, Statistics.FailureCode.AnalyzeError, FailureType.JobCreationPrintError, "Number of pages may be invalid: the number of copies appears to be squared!", $"Detected {SpoolerCopies}x{SpoolerCopies}x{SpoolerPages} = {LogicalPages * Copies} pages, instead of {SpoolerCopies}x{SpoolerPages} = {SpoolerCopies * SpoolerPages} pages. Driver: {Queue.Model}");
				}
			}

			SetInboundValues();
			// With no scheduler, or in synchronous mode, credentials are processed inline.
			// Otherwise Analyse returns true before ownership and cost are known.
			if (Context.Scheduler?.SynchronousMode ?? true)
			{
				ProcessCredentials(null);
			}
			else
			{ // thread séparé: event delegation
				ThreadMaster.UnsafeQueueUserWorkItem(ProcessCredentials, null, "Job[" + m_id + "]_ProcessCredentials");
			}

			return true;
		}

		/// <summary>Do the post-analysis processing + update all stats/modification for DOC_HISTORY</summary>
		/// <remarks>Should be called by the JobPool only (when JobPool is in single thread mode)</remarks>
		public void ProcessCredentials(object state)
		{
			JobDocument document;
			lock (this)
			{
				// Only the disposed check and the document read happen under the lock. Dispose can
				// run during the slow login and database calls below, hence the repeated State
				// checks.
				if (this.State == JobState.Disposed)
					return;

				document = Document;
			}

			if (m_isAnalyzed == false) throw new InvalidOperationException("Job should be analyzed before calling Process() !"); // si on arrive ici: c'est un pb
			if (document == null) throw new InvalidOperationException("Job[" + m_id + "].m_document == null !?");
			JobQueue queue = Queue;
			if (queue == null) throw new InvalidOperationException("Job[" + m_id + "].m_queue == null !?");

			try
			{
				bool hasLogin = false;
				Token token;

				// Every run starts from a fresh token, replacing any previous one. User and Domain
				// are then resolved from the document and spooler data, because the new token has
				// no name yet.
				this.Token = token = Token.Create();

				string domain, account;
				// hasLogin is true only when the user comes from the spool. For released jobs
				// owned by SYSTEM or PRINTMAN, the owner is recovered from the history database by
				// StatJobId and Key.
				if (!string.IsNullOrEmpty(document.UserName))
				{
					hasLogin = true;
				}
				else if (this.IsUnblocked)
				{
					// si le système ne trouve pas le user (ex: spool via LPR/IPP/FTP), on recherche le propriétaire dans la base
					if (string.Equals(m_user, "SYSTEM", StringComparison.OrdinalIgnoreCase) || string.Equals(m_user, "PRINTMAN", StringComparison.OrdinalIgnoreCase))
					{
						if (StatId > 0)
						{ // appel de DocumentGetUserDomain si SYSTEM avec le DOC_ID = StatId
							domain = Context.Statistics.DocumentGetUserDomain(this.StatJobId, this.Key);
							account = Context.Statistics.DocumentGetUserName(this.StatJobId, this.Key);
							var station = Context.Statistics.DocumentGetStation(this.StatJobId, this.Key);
							// Both account and domain must be found in history before they replace
							// the document identity. The station is applied on its own.
							if (account != null && domain != null)
							{
								document.UserDomain = domain;
								document.UserName = account;

								if (Sioux.IsDebug)
									Sioux.Debug(string.Format("According to the stats database, {0}\\{1} is the owner of {2}", this.Domain, this.User, this));

								hasLogin = true;
							}
							if (!string.IsNullOrEmpty(station))
							{
								document.Station = station;
							}
						}
					}
				}

				bool loginSuccess = false;
				if (this.User != null)
				{
					long time1 = HiPerfTimer.Ticks;
					try
					{
						loginSuccess = Context.Authentication.Login(token, LoginOptions.None, this.User, this.Domain);

						if (loginSuccess == false || token.ErrorOccured)
						{
							Sioux.Info("Login failed for user " + Domain + "\\" + User + " on Job[" + m_id + "]");
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						if (Sioux.IsAudit) Sioux.Audit("Login error for user " + Domain + "\\" + User + " on Job[" + m_id + "] : " + ex.Message, true);
						loginSuccess = false;
					}
					time1 = HiPerfTimer.Ticks - time1;
					var waitLogin = HiPerfTimer.GetDuration(time1);
					// The first login warns above 1.5 seconds and the proxy login below above 1.0
					// second.
					if (waitLogin.TotalSeconds > 1.5) Sioux.Warning("User Login Freeze (" + HiPerfTimer.FormatDurationSec(time1) + ") for " + Domain + "\\" + User + " on Job[" + m_id + "] !");

					// Test proxy account
					if (loginSuccess == false)
					{
						// The proxy retry with the spooler's own user applies only when the failed
						// identity came from the spool and differs from the spooler user.
						if (hasLogin)
						{
							if (m_domain != Domain || m_user != User)
							{
								time1 = HiPerfTimer.Ticks;
								try
								{
									loginSuccess = Context.Authentication.Login(token, LoginOptions.None, m_user, m_domain);
									if (loginSuccess == false || token.ErrorOccured)
									{
										document.ParseError.AddMessage(true, JobParseErrorCode.UnknownBug, "Both initial (" + Domain + "\\" + User + ") and proxy (" + m_domain + "\\" + m_user + ") user accounts are invalid! Job will be treated as anonymous.", null, 0, "MAIN");
										if (Sioux.IsAudit) Sioux.Audit("Proxy login failed for user '" + m_domain + "\\" + m_user + " on Job[" + m_id + "]. Job will be considered anonymous.", true);
									}
									else
									{
										document.ParseError.AddMessage(false, JobParseErrorCode.UnknownBug, "User account " + Domain + "\\" + User + " is invalid! Reverting to proxy account " + m_domain + "\\" + m_user, null, 0, "MAIN");
										document.UserDomain = m_domain;
										document.UserName = m_user;
									}
								}
								catch (Exception ex) when (!ex.IsFatalError())
								{ //EXCEPTION AUTORISEE: activeDirectory peut tjs foirer...
									loginSuccess = false;
									if (Sioux.IsAudit) Sioux.Audit("Proxy login error for user '" + m_domain + "\\" + m_user + "' (was '" + Domain + "\\" + User + "'): " + ex.Message, true);
								}
								time1 = HiPerfTimer.Ticks - time1;
								waitLogin = HiPerfTimer.GetDuration(time1);
								if (waitLogin.TotalSeconds > 1.0)
								{
									Sioux.Warning("User Login Freeze (" + HiPerfTimer.FormatDurationSec(time1) + ") for " + Domain + "\\" + User + " on Job[" + m_id + "] !!");
								}
							}
						}
					}
				}

				if (this.State == JobState.Disposed)
				{
					Sioux.Warning("Job[" + m_id + "] was disposed while processing credentials!");
					return;
				}
				if (this.Token == null)
				{
					throw new InvalidOperationException("Job[" + m_id + "] was disposed while processing credentials! m_token==null");
				}

				// With no verified owner, the unknown-as-anonymous setting decides between the
				// anonymous account and the raw spooler identity.
				if (!loginSuccess)
				{
					if (Context.IsSecurityUnknownAsAnonymous)
					{
						token.Account = "NULL://ANONYMOUS";
						token.Domain = "";
						token.Name = "ANONYMOUS";
						token.IsAnonymous = true;
						token.IsAdmin = false;
						token.FullName = "?" + m_domain + "\\" + m_user;
					}
					else
					{
						token.Account = m_domain + "\\" + m_user;
						token.Domain = m_domain.ToUpper();
						token.Name = m_user.ToUpper();
						token.IsAnonymous = false;
						token.IsAdmin = false;
						token.FullName = "?" + m_domain + "\\" + m_user;
					}
				}
				else
				{
					try
					{
						if (Context.Filters.CheckRole(token, "$ROLE_ADMIN"))
						{
							token.IsAdmin = true;
						}
						if (Context.Filters.CheckRole(token, "$ROLE_GUEST"))
						{
							token.IsAnonymous = true;
							// The guest role wins over the admin role.
							token.IsAdmin = false; // un guest est forcément non admin
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{ //EXCEPTION AUTORISEE.
						if (Sioux.IsWarning) Sioux.Warning("Impossible de tester les roles $ROLE_ADMIN et/ou $ROLE_GUEST! Vérifiez la validité du fichier de configuration!!", ex);
						// If the roles cannot be evaluated, the user is treated as neither admin
						// nor guest.
						token.IsAdmin = false;
						token.IsAnonymous = false;
					}
				}

				token.Queue = queue.Id;
				token.Station = this.StationDNS;
				token.IP = this.StationIP;
				token.DNS = token.Station;
				token.Password = document.Password;

				// on remplace le code initial (non authentifié) par le code du compte s'il existe...
				if (!string.IsNullOrEmpty(token.Code))
				{
					// The account's code, when the account has one, replaces the unauthenticated
					// code taken from the spool.
					m_code = token.Code;
				}

				if (this.State == JobState.Disposed)
				{
					if (Sioux.IsWarning)
						Sioux.Warning("Job[" + m_id + "] was disposed while processing credentials!");
					return;
				}

				try
				{ // Evaluation du cout réel si un seuil de prix pour le user/queue est déjà disponible
					// RealCost and InitialCost start equal. If the computation fails, both keep
					// their previous values.
					this.RealCost = this.InitialCost = queue.ComputeRealCost(this);
				}
				catch (Exception e) when (!e.IsFatalError())
				{ //EXCEPTION AUTORISEE: car les token externes et pricingschme externes peuvent être problématiques
					if (Sioux.IsWarning) Sioux.Warning("Failed to compute real cost for Job[" + m_id + "] : " + e.Message);
				}

				if (this.IsDeleted == false)
				{
					// on met juste a jour l' operation correspondant au job dans la table "DOC_HISTORY"
					if (Context.Statistics.IsReady)
					{
						long time1 = HiPerfTimer.Ticks;
						try
						{
							// WES accounting queues skip this update. A StatId of 0 means no row
							// exists yet.
							if (StatId > 0 && !this.UseWesAccounting(this.Queue))
							{ // update le job dans DOC_HISTORY
								Context.Statistics.DocumentUpdateOperation(this);
							}
							//else: dans le cas d'une insertion tardive, l'update peut arriver avant l'insertion du job
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{ //EXCEPTION AUTORISEE: on ne peut pas stopper un thread IO pour un pb d'insertion en DB!
							Sioux.Warning("DocumentUpdateOperation failed for Job[" + m_id + "]: [" + ex.GetType().Name + "] " + ex.Message);
						}
						time1 = HiPerfTimer.Ticks - time1;
						var waitDb = HiPerfTimer.GetDuration(time1);
						if (waitDb.TotalSeconds > 2.0)
						{
							if (Sioux.IsWarning) Sioux.Warning("DocumentUpdateOperation(Job[" + m_id + "]) SQL freeze (" + HiPerfTimer.FormatDurationSec(time1) + ") ! Check the status of the database server.");
						}
					}
				}

				if (this.State == JobState.Disposed)
				{
					if (Sioux.IsWarning) Sioux.Warning("Job[" + m_id + "] was disposed while processing credentials!");
					return;
				}

				// Released (shadow) jobs end as Shadowed, held jobs as Processed.
				// FillIppAttributes maps both to pending-held.
				this.State = IsUnblocked ? JobState.Shadowed : JobState.Processed;

				try
				{
					if (Sioux.IsDebug) Sioux.Debug(string.Format("Analysis completed for Job[{0}] by {1}", m_id, token));
					queue.OnJobSpooled(this, true);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("OnJobSpooled failed for Job[" + m_id + "]: [" + e.GetType().Name + "] " + e.Message);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Internal credential processing exception for Job[" + m_id + "]", e);
				throw;
			}
		}

		/// <summary>Fills a HALLogEntry with some points of this Job's content</summary>
		/// <param name="entry">HALLogEntry instance to update/fill</param>
		internal void FillLogEntry(HALLogEntry entry)
		{
			entry.JobId = m_id;
			entry.Key = null;

			entry.Type = this.Type;
			entry.Title = this.Title;
			entry.Queue = Queue.Id;
			entry.QueueGroup = Queue.GroupId;
			entry.QueueSite = Queue.ServerId;
			entry.Printer = Printer.Name;

			entry.Domain = this.Domain;
			entry.User = this.User;
			entry.FullName = this.FullName;
			entry.LoginTrusted = true;
			entry.Station = this.StationDNS;
			entry.StationIP = this.StationIP;
			entry.Code = this.Code;

			entry.Date = this.Date;
			entry.DateCreated = this.DateCreated;
			entry.Size = this.Size;
			entry.Pages = this.Sheets;
			entry.LogicalPages = this.LogicalPages;
			entry.ColorPages = this.ColorPages;
			entry.Cost = 0;
			entry.RealCost = this.RealCost;
			entry.Media = this.MediaName;
			entry.Surface = this.Surface;
			entry.Saturation = 0;
			entry.Density = 0;
			entry.Destination = null;

			entry.Operation = DateTime.Now;
			entry.IsPrinted = false;
			entry.IsCompleted = false;

			entry.Status = IsUnblocked ? DocumentStatusCode.Unblocked : DocumentStatusCode.Blocked;
			entry.JobStatus = Status;

			entry.IsLandscape = IsLandscape;
			entry.IsColor = this.IsColor;
			entry.Paper = this.Paper;
			entry.Tray = this.Tray;
			entry.OutputBin = null;
			entry.IsDuplex = this.IsDuplex;
			entry.IsFolded = this.IsFolded;
			entry.IsStapled = this.IsStapled;
			entry.Features = null;
			entry.TransactionId = this.TransactionId;
		}

		#endregion

		#region User actions...

		/// <summary>Generate a Preview for this job</summary>
		/// <param name="prms">Destination image resolution</param>
		/// <returns>An image corresponding to the job's "visual preview" at the requested resolution (or close to it)</returns>
		public Image Preview(PreviewParams prms)
		{
			// With previews disabled, null is returned before the license check.
			if (!Context.ConfigPreview.GetBoolean("preview-enabled", false))
				return null; // no way to compute preview

			Image image = null;

			try
			{
				if (Context.License?.IsPreviewEnabled != true)
					throw new InvalidOperationException("The preview is not allowed by the current license.");

				// Loaded jobs skip the wait. Stable or Analyzing jobs are polled every 100 ms for
				// at most 20 rounds (2 seconds), and null is returned if analysis is still
				// pending.
				if (m_isAnalyzed == false && this.State != JobState.Loaded)
				{
					try
					{ // ne doit pas arriver normalement (le job devrait toujours arriver ici un couple de millisecondes après sa création/finishSpoolling)
						// mais c'est déjà arrivé comme il faut gérer et informer!

						if (this.State == JobState.Analyzing || this.State == JobState.Stable)
						{
							if (Sioux.IsDebug) Sioux.Debug("Waiting for analysis to complete for Job[" + m_id + "] ...");
							// on attend un maximum de 2 sec que le fichier soit analysé!
							for (int iter = 0; iter < 20; iter++)
							{ // sleep 0,1sec
								Thread.Sleep(100);
								// break loop when analyzed
								if (this.State != JobState.Analyzing || this.State == JobState.Stable)
								{
									break;
								}
							}
							// test for job analysis aknowledged
							if (this.State == JobState.Analyzing || this.State == JobState.Stable)
							{
								if (Sioux.IsWarning) Sioux.Warning("Preview was aborted because analysis took to long to complete for Job[" + m_id + "]");
								return null;
							}
						}

						if (!m_isAnalyzed) return null;
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						throw new InvalidOperationException("Failed to analyze Job[" + m_id + "] for preview: " + e.Message, e);
					}
				}


				// Utilisation de la page déjà en cache...
				if (Context.IsPreviewCacheEnabled)
				{
					try
					{ // On lit le cache (return null si non trouvé)
						// Lookup order: exact cache entry, then the best cached match, then a
						// fresh render. Cache failures are only logged.
						image = Context.PreviewCache.GetFromCache(m_id, Key, prms);
					}
					catch (Exception e) when (!e.IsFatalError())
					{ //EXCEPTION AUTORISEE: le preview cache est optionel alors kbq si le preview cache foire
						Sioux.Warning(string.Format("Failed to load preview cache for page {0} of Job[{1}]: [{2}] {3}", prms.Page, m_id, e.GetType().Name, e.Message));
					}
					if (image != null) return image;

					// on a pas trouvé de préview approprié
					// -> on va donc essayer de chopper le meilleur fit possible dans cache!
					try
					{ // On lit le cache (return null si non trouvé)
						image = Context.PreviewCache.CreateFromBestMatch(m_id, Key, prms);
					}
					catch (Exception e) when (!e.IsFatalError())
					{ //EXCEPTION AUTORISEE: le preview cache est optionel alors kbq si le preview cache foire
						Sioux.Warning(string.Format("Failed to find best match for page {0} of Job[{1}]: [{2}] {3}", prms.Page, m_id, e.GetType().Name, e.Message));
					}
					if (image != null) return image;
				}

				if (Document == null)
				{ // Should not happen because of m_isAnalyzed test above...
					throw new InvalidOperationException("Internal error: m_document is null for Job[" + m_id + "]");
				}

				var page = Document.GetPage(prms.Page);
				// A page number outside the document returns null rather than throwing.
				if (page == null)
				{ //hors page => null
					return null;
				}

				var parser = LanguageFactory.GetParser(page.Parser);
				if (parser == null)
				{ // Should not happen because of m_isAnalyzed test above...
					throw new InvalidOperationException("The spool parser '" + page.Parser + "' is invalid for Job[" + m_id + "]");
				}

				if (!parser.IsSupported(LanguageParserProperty.jobPreview))
				{ //non supporté => null
					return null;
				}

				// Generate new
				try
				{
					using (var stream = new BufferedBinaryStream(HALJob.GetReadStream()))
					{
						image = parser.RenderImage(Document, stream, prms.Page, prms.Width, prms.Height, 0, 0, false, false, prms.Quality);
					}

				}
				catch (Exception e) when (!e.IsFatalError())
				{
					throw new Exception(string.Format("Failed to render the preview image of page {0} for Job[{1}]: {2}",prms.Page,m_id,e.Message),e);
				}

				// si on a correctement afficher le fichier...
				if (image != null)
				{
					if (Context.IsPreviewCacheEnabled)
					{ // On met ca dans le cache
						try
						{
							// Only IOException from the cache write is ignored. Any other
							// exception reaches the outer catch, which disposes the image and
							// rethrows.
							Context.PreviewCache?.AddToCache(image, m_id, Key, prms);
						}
						catch (IOException e)
						{ //AUTHORIZED EXCEPTION: Le cache est optionnel et il faut pas locker ici 
							Sioux.Warning(string.Format("Failed to add page {0} to preview cache for Job[{1}] : {2}", prms.Page, m_id, e.Message));
						}
					}
				}

				return image;

			}
			catch (ThreadAbortException)
			{
				// The partly built image is disposed and never returned when rendering fails or
				// the thread is aborted.
				image?.Dispose();
				image = null;
				throw;
			}
			catch (Exception e)
			{
				Sioux.Error(string.Format("Job[{0}] page {1} preview failure at {2}x{3}/{4}", m_id, prms.Page,prms.Width,prms.Height,prms.Quality), e);
				image?.Dispose();
				image = null;
				throw;
			}
		}


		/// <summary>Delete this job</summary>
		/// <returns>Returns true if the deletion was successful</returns>
		public bool Delete(JobDeletionReason reason, Token user)
		{
			if (user != null)
			{
				// Without a user, DeletedBy and DeletedByName keep their defaults.
				this.DeletedBy = user.Account;
				this.DeletedByName = user.FullName;
			}
			return Delete(reason);
		}

		/// <summary>Delete this job</summary>
		/// <returns>Returns true if the deletion was successful</returns>
		public bool Delete(JobDeletionReason reason)
		{
			this.DeletionReason = reason;

			// Routine deletions (empty, printed, filtered) are not logged at info level.
			if (reason != JobDeletionReason.Empty && reason != JobDeletionReason.PrintingCompleted && reason != JobDeletionReason.Filtered && Sioux.IsInfo)
				Sioux.Info(string.Format("Deleting ({0}) {1}", reason, this));

			return ScheduleDeletion();
		}

		/// <summary>Apply some modifications to the job</summary>
		/// <param name="program">Processing to apply</param>
		/// <param name="isSpoolTransformationEnabled">Whether the spool editing is enabled or not</param>
		/// <param name="isWesAccounting">If true, we must change the DOC_HISTORY table for this job</param>
		public bool ProcessProgram(JobProcessingProgram program, bool isSpoolTransformationEnabled = false, bool isWesAccounting = false)
		{
			// Counts taken before processing, used to report the pages removed.
			int pagesCountBefore = Sheets;
			int logPagesCountBefore = LogicalPages;
			int colorPagesCountBefore = ColorPages;
			int surfaceBefore = Surface;

			// Only Win32Job is supported, because the spool file is replaced on disk through
			// JobPath.
			var win32Job = HALJob as Win32Job;
			if (win32Job == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Job[" + JobId + "] process program called with a non win32Job, cannot process program...");
				return false;
			}

			// Cached pages no longer match once the spool is rewritten.
			if (Context.IsPreviewCacheEnabled)
			{
				try
				{
					Context.PreviewCache.DeleteFromCache(m_id);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to clear Preview Cache for Job[" + m_id + "]: [" + e.GetType().Name + "] " + e.Message);
				}
			}

			BufferedBinaryStream inStream;

			try
			{
				inStream = new BufferedBinaryStream(HALJob.GetReadStream());
			}
			catch (IOException e)
			{
				Sioux.Error(string.Format("Unable to process {0}: {1}", this, e.Message));
				Document.ParseError.AddMessage(true, JobParseErrorCode.InvalidSpool, WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/error-cannot-open-spool") + " " + e.Message, null, -1, "MAIN");
				IsError = true;
				try
				{
					Queue.OnJobAnalyseError(this);
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (Exception)
				{
					//AUTHORIZED EXCEPTION: we cannot let the IO system die
				}
				return false;
			}

			// on va voir le type de spool...
			var parser = LanguageFactory.AutoDetect(inStream);
			if (parser == null)
			{ // on a beau tester, on les connait pas...
				inStream.Dispose();
				Sioux.Error(string.Format("Unable to autodetect the format of {0} !!!", this));
				Document.ParseError.AddMessage(true, JobParseErrorCode.DetectLanguageFailed, WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/error-cannot-autodetect"), null, 0, "MAIN");
				IsError = true;
				try
				{
					Queue.OnJobAnalyseError(this);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					//AUTHORIZED EXCEPTION: we cannot let the IO system die
				}
				return false;
			}

			if (Sioux.IsDebug) Sioux.Debug(string.Format("AutoDetected {0} at pos 0x{1:X} for {2}", this.Parser, inStream.Position, this));

			// nouveau spool
			string tmpPath = Printer.SpoolPath + "/AWD" + m_id + ".tmp";
			// The new spool is written to "AWD" + id + ".tmp" in the printer's spool folder,
			// opened exclusively with a 1 MiB buffer.
			using (var outStream = new FileStream(tmpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1024 * 1024))
			{
				try
				{
					parser.Process(Document, inStream, program, outStream);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error(string.Format("Unable to process {0}: [{1}] {2}", this, e.GetType().Name, e.Message));
					inStream.Dispose();
					IsError = true;
					return false;
				}
			}
			inStream.Dispose();
			try
			{
				// Swap order: original to ".old", temp file into place, then ".old" deleted. If
				// the second move fails, the original is moved back and fatal errors are rethrown
				// after the restore.
				File.Move(win32Job.JobPath, win32Job.JobPath + ".old");
			}
			catch (Exception e)
			{
				File.Delete(tmpPath);
				throw new ArgumentException("Impossible de remplacer le document avec la version modifiée (" + win32Job.JobPath + ") : " + e.Message, e);
			}

			try
			{
				File.Move(tmpPath, win32Job.JobPath);
			}
			catch (Exception e)
			{
				File.Move(win32Job.JobPath + ".old", win32Job.JobPath); // restore original doc
				File.Delete(tmpPath);
				if (e.IsFatalError()) throw;

				throw new ArgumentException("Impossible de remplacer le document avec la version modifiée (" + tmpPath + ") : " + e.Message, e);
			}
			// now delete the .old file
			try
			{
				File.Delete(win32Job.JobPath + ".old");
			}
			catch (Exception e) when (!e.IsFatalError())
			{ //AUTHORIZED EXCEPTION: on ne peut pas empecher une operation robuste d'écriture que pour un fichier temporaire!
				Sioux.Warning("Impossible de supprimer le fichier temporaire " + win32Job.JobPath + ".old! Veuillez le supprimer manuellement. " + e.Message, e);
			}

			// on va forcer la réévaluation complete des statistiques et préviews associées à ce job
			m_isAnalyzed = false;
			// Cached prices depend on the content, so they are cleared before the job is analyzed
			// again.
			lock (m_prices)
			{
				m_prices.Clear();
			}
			// Analyse requires IsStable. It returns false when the reprocessed spool cannot be
			// analyzed.
			if (!Analyse())
				return false;

			// on tien compte de suppressions éventuelles
			if (pagesCountBefore > Sheets)
			{
				// A PAGECUT entry is added only for WES accounting without spool transformation.
				// Example: 10 sheets before and 7 after give Pages = 3. The other deltas are
				// clamped at 0.
				if (isSpoolTransformationEnabled == false && isWesAccounting == true)
				{ //WES et la fin de l'analyse n'a pas modifiée le nombre de pages au delà des tickets de transformation
					var newEntry = new HALLogEntry();
					this.FillLogEntry(newEntry);
					newEntry.Status = DocumentStatusCode.PageCut;
					newEntry.Pages = pagesCountBefore - Sheets;
					newEntry.LogicalPages = logPagesCountBefore - LogicalPages;
					if (newEntry.LogicalPages < 0)
						newEntry.LogicalPages = 0;
					newEntry.ColorPages = colorPagesCountBefore - ColorPages;
					if (newEntry.ColorPages < 0)
						newEntry.ColorPages = 0;
					newEntry.IsColor = newEntry.ColorPages > 0;
					newEntry.Surface = surfaceBefore - Surface;
					if (newEntry.Surface < 0)
						newEntry.Surface = 0;
					newEntry.Title += "[1]";
					newEntry.JobId = this.m_id;

					newEntry.SpoolFormat = Oem.Watchdoc.Name.ToUpperInvariant()+"/PAGECUT";

					Queue.AddExternalLog(newEntry, Token);
				}
			}
			return true;
		}

		/// <summary>Features given to the constructor (the "JobFeatures" of a job's JSON record), or null</summary>
		public WesJobFeatures JobFeatures => m_jobFeatures;

		public WesJobFeatures ComputeJobFeatures(PrinterQueue queue = null)
		{
			// Features passed to the constructor always win over computed ones.
			return m_jobFeatures ?? WesJobFeatures.FromJobNoForcing(this, queue);
		}

		public async Task<UnblockingResult> Unblock(bool deleteJob, bool hasIs, JobQueue outputQueue, CancellationToken ct, Action<SpoolDetailedStatus> storeSpoolStatus = null, Action<string> deleteSubscription = null)
		{
			// GetOutput may set TargetQueue, so it runs under the job lock.
			if (outputQueue == null)
			{
				lock (this)
				{
					outputQueue = GetOutput();
				}
			}
			var context = Context;
			var queueToUse = outputQueue ?? Queue;
			// Virtual and universal queues cannot be release targets.
			if (queueToUse.Type == QueueType.VirtualSpool ||
				queueToUse.Type == QueueType.Universal)
				throw new InvalidOperationException("Job[" + JobId + "] trying to unblock on " + queueToUse.Id + " which is a virtual or universal queue...");

			var document = Document;

			var ippActivated = queueToUse.ConfigNode.GetBoolean("queue-config/ipps/enabled", false);
			var isSpoolerCapabilityOk = context.Spooler?.CanSendSpool(SpoolFormat, queueToUse) ?? false;
			// On an IPP-enabled queue, the custom spooler must accept the spool format; otherwise
			// an error code is returned instead of throwing.
			if (ippActivated)
			{
				if (context.Spooler == null || isSpoolerCapabilityOk == false)
				{ // spool format is PDF or native spool format
					if (Sioux.IsWarning) Sioux.Warning($"Job[{JobId}] cannot unblock via IPP on Queue[{queueToUse.Id}], spool format is {SpoolFormat}");
					return new UnblockingResult { ResultJob = null, ErrorCode = "format_not_supported_with_ipp" };
				}
			}

			if (!isSpoolerCapabilityOk)
			{
				// Universal and queued jobs, or a proxy output queue, can only be sent through the
				// custom spooler, so an unsupported format makes the release fail.
				if (this.HALJob is UniversalJob || HALJob is QueuedJob || outputQueue is ProxyQueue)
				{
					if (Sioux.IsError) Sioux.Error($"Cannot send Job[{JobId}] to Queue '{outputQueue?.Id}' because it is not a supported file format and it cannot be printed using the local Windows Spooler.");
					throw new InvalidOperationException("Job cannot be unblocked because it does not meet the requirements.");
				}
			}

			var customSpoolerRequirements = queueToUse.ConfigNode.GetString("queue-config/spool-sending/cstm-splr-usage", "USEGROUP");
			// "USEGROUP" (the default) defers to the group setting, and "FORCED" forces the custom
			// spooler. Any other value means not forced.
			var forcedCustomSpooler = customSpoolerRequirements == "USEGROUP" ?
				queueToUse.Group.ConfigNode.GetBoolean("spool-sending/cstm-splr-forced", false) : customSpoolerRequirements == "FORCED";


			var(isTransformationEnforced, desiredTransformations) = queueToUse.ReadSpoolTransformationEnforceConfig();
			// The ticket carries LogUID so that its log lines can be matched with this job's.
			SpoolTransformationTicket.JobToken = this.LogUID;
			var needsTransformation = SpoolTransformationTicket.HasTransformation (SpoolFormat, document, Token, JobConfiguration, queueToUse.FinishingEditor.Capabilities, enforceTransformations: isTransformationEnforced, enforcementConfig: desiredTransformations);
			// Brand conversion is needed when the source queue's brand differs from the output's
			// spool edition profile.
			var convertScheme = Queue.Brand != (outputQueue ?? Queue).FinishingEditor.SpoolEditionProfile;

			Renvolia.SpoolEditing.SpoolEdition.ConversionQueueParameters conversionParameters = null;
			if (convertScheme)
			{
				conversionParameters = new Renvolia.SpoolEditing.SpoolEdition.ConversionQueueParameters()
				{
					QueueBrand = (outputQueue ?? Queue).FinishingEditor.SpoolEditionProfile,
					QueueModel = (outputQueue ?? Queue).Model,
					QueueId = (outputQueue ?? Queue).Id
				};
			}

			var customSpoolerRequired = (forcedCustomSpooler || needsTransformation
										 || ippActivated
										 || HALJob is QueuedJob || outputQueue is ProxyQueue
										 || HALJob is UniversalJob
										 || SpoolFormat == "PDF")
										  || (convertScheme); // Custom spool sending required OR CustomEdition required OR IPP Custom spool sending

			// When the custom spooler cannot take the format, the job goes through the Windows
			// spooler as is, without finishing edition.
			if (customSpoolerRequired && !isSpoolerCapabilityOk)
			{
				if (Sioux.IsWarning) Sioux.Warning("Job["+JobId+"] would require to be sent from custom spooler but cannot be sent, disabling finishing edition and sending document as is...");
				customSpoolerRequired = false;
			}

			if (customSpoolerRequired)
			{ // use custom spooling
				if (context.Spooler == null)
				{ // custom spooler is required but disabled
					if (Sioux.IsError) Sioux.Error("Cannot send Job[" + JobId + "] to Queue '" + outputQueue?.Id + "' because it requires special handling, but the custom spooler is DISABLED!");
					throw new InvalidOperationException("Cannot unblock job because a required component is disabled.");
				}
				try
				{
					var (spoolFile, ippAttributes) = await queueToUse.FinishingEditor.ComputeValues(document, JobConfiguration, SpoolFormat, GetEditableFile, SpoolTransformationTicket, queueToUse.ExportFinishingTemplates(), conversionParameters, ct);

					// Inbound values are snapshot before the ticket is applied, so the In* values
					// keep the pre-transformation counts.
					SetInboundValues();
					ApplyTransformationTicketToDocument(queueToUse.IsDuplexCapable);

					// Mono is forced only when the job is colour now and the ticket or
					// configuration asks for monochrome.
					var mono = IsColor && (SpoolTransformationTicket.ColorMode == TargetColorMode.ForceMono || JobConfiguration.Mono == true);
					var duplex = IsDuplex && (SpoolTransformationTicket.DuplexMode == DuplexMode.ForceDuplex || JobConfiguration.PlexingMode == PlexingMode.Simplex);
					// Copies from a forced ticket win only when they differ from the current
					// count. Otherwise the configuration's copies are used, which may be null.
					int? copies = (SpoolTransformationTicket.CopiesMode.Mode == NbCopiesMode.ForceNbCopies && SpoolTransformationTicket.CopiesMode.NbCopies != Copies) ? SpoolTransformationTicket.CopiesMode.NbCopies : JobConfiguration.NbCopies;

					return await UnblockWithCustomSpooler(context.Spooler, queueToUse.CustomOutput, ct, spoolFile, ippAttributes, storeSpoolStatus, deleteSubscription, forceMono: mono, forceDuplex: duplex, forceCopies: copies).ConfigureAwait(false);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("Job[" + JobId + "] Error occured while processing spool (edition/send to printer) on Queue[" + outputQueue?.Id + "] : [" + e.GetType().Name + "] " + e.Message);
					throw;
				}
			}
			else
			{
				var newJob = UnblockWithWindowsSpooler(deleteJob, hasIs, queueToUse.Shadow);
				return new UnblockingResult {ResultJob = newJob, ErrorCode = newJob == null ? "unblock_failed" : null};
			}
		}

		/// <summary>Unblock the job (ie. send it to the ShadowQueue instead of the current queue)</summary>
		/// <param name="deleteJob">True if the job must be moved instead of beiing cloned</param>
		/// <param name="hasIs">True if the spool is IS (will test it)</param>
		/// <param name="output">The destination queue</param>
		/// <returns>Returns the new job, or null if it could not be unblocked</returns>
		/// <exception cref="ApplicationException">Thrown if it could not be unblocked</exception>
		[Obsolete("Use the async version instead, it takes care of spool transformation if necessary")]
		public Job UnblockWithWindowsSpooler(bool deleteJob, bool hasIs, JobPrinter output)
		{
			// A job that has already been released cannot be released again.
			if (IsUnblocked)
				throw new InvalidOperationException(string.Format("The {0} is already unblocked!", this));

			var halJob = HALJob as IHALJobWithPath;
			if (halJob == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Job[" + JobId + "] spooler unblock called with a non win32Job, cannot continue, job should be unblocked using renvolia spooler");
				throw new InvalidOperationException(string.Format("The {0} cannot be unblocked by spooler, it is not a win32Job...", this));
			}

			lock (this)
			{
				if (output == null)
				{
					// Without an explicit output, the shadow printer of GetOutput() is used.
					output = GetOutput()?.Shadow;
				}
				if (output == null)
				{
					Sioux.Warning("Cannot unblock Job[" + JobId + "] because the output device is null");
					return null;
				}
				if (output.Device == null)
				{
					Sioux.Warning("Internal error! Job[" + JobId + "], output[" + output.Name + "].Device is NULL !!");
					return null;
				}
				if (Sioux.IsInfo)
				{
					Sioux.Info(string.Format("Unblocking {0} onto {1} {2}", this, output.Name, deleteJob ? "[move]" : "[copy]"));
				}


				// A colour job moving to a queue without colour is forced black before cloning, so
				// the clone inherits it and is priced as black.
				if (this.Queue != output.Queue &&
					this.IsColor &&
					output.Queue.IsColorCapable == false &&
					Document != null)
				{ // si c'est un job color on doit la convertir en NB...
					Document.BlackForced = true;
				}

				bool alreadyPrinted = false;

				Job job;
				// Locking the device serialises move and clone operations on it.
				lock (output.Device)
				{
					IHALJob newJob = null;

					try
					{
						if (deleteJob)
						{
							newJob = output.Device.MoveJob(HALJob);
						}
						else
						{
							newJob = output.Device.CloneJob(HALJob);
						}
						if (newJob == null)
						{
							throw new ApplicationException("Internal error: newjob == NULL after " + (deleteJob ? "move" : "clone") + " operation !");
						}
						// If the new job cannot be refreshed or paused, it is taken as already
						// printed (for example a zero-page or very fast job).
						try
						{
							newJob.Refresh();
							newJob.AssertPaused();
						}
						catch (System.Exception e) when (!e.IsFatalError())
						{
							if (Sioux.IsDebug) Sioux.Debug("Job[" + newJob.Id + "] already printed? [" + e.GetType().Name + "] " + e.Message);
							alreadyPrinted = true;
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// If the move created the new job and then failed, the source is deleted
						// so it cannot be released twice.
						if (deleteJob && newJob != null)
						{ // tentative de suppression du job si le newjob est deja créé (pour éviter les doubles/REENTRANT unblock!)
							try
							{
								Delete(JobDeletionReason.UnblockFailure);
							}
							catch (Exception de) when (!de.IsFatalError())
							{ //EXCEPTION AUTORISEE: on ne peut pas stopper si le spooler foire alors qu'on peut relibérer le spool plus tard!
							}
						}
						else if (deleteJob)
						{ // test des "causes" possibles...
							// The move failed without a new job. A missing .SPL with its .SHD
							// still present means the spooler lost the file; if both are missing,
							// the file has disappeared.
							var newPath = halJob.JobPath;
							if (!string.IsNullOrEmpty(newPath) && !File.Exists(newPath))
							{ // erreur plausible
								if (File.Exists(newPath.Replace(".SPL", ".SHD")))
								{
									Sioux.Warning("The spool file of Job[" + m_id + "] was lost or deleted by the spooler! (" + newPath + ")");
									Delete(JobDeletionReason.UnblockFailure);
								}
								else
								{ // fichier disparu
									Sioux.Warning("The spool file of Job[" + m_id + "] has disappeared !? (" + newPath + ")");
									Delete(JobDeletionReason.FileMissing);
								}
							}
						}


						if (e is FileNotFoundException)
						{
							throw new FileNotFoundException(string.Format("Could not unblock {0} because the spool file is missing! Check that the File Pooling is disabled. {1}", this, e.Message));
						}
						if (e is Win32Exception)
						{ // DO NOT display internal error to user, but return a "nice one"
							throw new InvalidOperationException(string.Format("Could not unblock {0}. Check that the device is not monitored by two queues at the same time! Spooler error: {1}", this, e.Message));
						}

						throw new Exception(string.Format("Could not unblock {0}. Internal error: {1}", this, e.Message), e);
					}

					if (Sioux.IsVerbose) Sioux.Verbose("Renamed Job[" + m_id + "] into Job[" + newJob.Id + "] on " + newJob.Printer.Name);

					// The new job is built as a clone. A move hands the document over, while a
					// copy duplicates it, and the key is kept.
					job = new Job(Context, output, newJob, true, null);
					lock (job)
					{
						job.Clone(this, !deleteJob, true);
						job.DateUnblocked = DateTime.Now;
						// The price is recomputed when black was forced or the queue changed.
						if ((this.Document != null && this.Document.BlackForced) || this.OriginalQueueId != job.QueueId)
						{ // on remet à jour les prix
							job.RealCost = job.Queue.ComputeRealCost(job);
						}
						job.State = JobState.Shadowed;
						output.AddJob(job); // MUST be done before updating the DB because status transitions depend on job.UnblockState being initialised!

						if (Context.Statistics.IsReady && !UseWesAccounting(output.Queue))
						{
							try
							{
								// The row status is Unblocked on a shadow printer and Blocked
								// otherwise.
								job.StatId = Context.Statistics.DocumentAddOperation(job, output.IsShadow ? DocumentStatusCode.Unblocked : DocumentStatusCode.Blocked, false, false, job.TransactionId, null, null);
								if (job.StatId > 0)
								{
									Context.Statistics.DocumentAddRoles(job.StatId, job.Token);
								}
							}
							catch (Exception e) when (!e.IsFatalError())
							{ //EXCEPTION AUTORISEE: on ne veut pas coller le unblock parce qu'une connexion DB foire
								Sioux.Error("Failed to log the statistics for Job[" + job.JobId + "] (was Job[" + m_id + "]): [" + e.GetType().Name + "] " + e.Message);
							}
						}

						if (alreadyPrinted)
						{ // Le job a déjà été printé => cas d'un job de 0 pages ou d'un job très rapide : le MoveJob n'a pas d'effet
							// => evenement manqué par la callback...
							job.Queue.OnJobPrinted(job);
						}
					}

					// Only shadow outputs are resumed; on other outputs the job stays paused.
					if (output.IsShadow)
					{
						newJob.Resume();
					}
				}
				if (deleteJob)
				{ // Note: on peut faire un delete impunément sur un job déjà detruit
					this.Delete(JobDeletionReason.UnblockSuccess);
				}
				// The source is marked aborted even after a copy, so IsDeleted turns true.
				this.AbortTasks = true;
				return job;
			}
		}

		public async Task<UnblockingResult> UnblockWithCustomSpooler([NotNull] RenvoliaSpooler spooler, JobPrinter output, CancellationToken ct, SerializableNWE spool = null, JsonObject ippAttributes = null, Action<SpoolDetailedStatus> storeLatestStatus = null, Action<string> removeSubscription = null, bool? forceMono = null, bool? forceDuplex = null, int? forceCopies = null)
		{
			#region Checkings/Init...

			Contract.NotNull(spooler, nameof(spooler));

			if (this.IsUnblocked)
				throw new InvalidOperationException(string.Format("The {0} is already unblocked!", this));

			// EMF, and XPS on the two listed brands, are intermediate formats that the custom
			// spooler refuses.
			if (this.IsIntermediateSpoolFormat || SpoolFormat == "EMF" || (SpoolFormat == "XPS" && (this.Queue.Brand == "hp" || this.Queue.Brand == "lexmark")))
				throw new InvalidOperationException("Cannot print Job[" + JobId + "] using custom spooler, intermediate spool format "+ SpoolFormat +" detected!");

			#endregion

			lock (this)
			{
				if (output == null)
				{
					return new UnblockingResult { ErrorCode = "output_missing" };
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info($"Unblocking {this} onto {output.Name} [move]");
				}
				// Overrides are applied to this job's document, which Clone below then moves to
				// the new job.
				if ((this.Queue != output.Queue && this.IsColor && output.Queue.IsColorCapable == false) || forceMono == true)
				{
					if (this.Document != null) this.Document.BlackForced = true;
				}
				if (forceDuplex == true && Document != null)
				{
					Document.PostTransfoDuplex = true;
				}
				// A null forceCopies makes the lifted comparison false, so copies are left
				// unchanged.
				if (forceCopies > 0 && Document != null)
				{
					Document.NbCopies = forceCopies.Value;
				}
			}

			// step 0: retrieve or create the queue

			var queue = await spooler.GetOrCreateQueue(output.Queue, ct).ConfigureAwait(false);

			// With transformation attributes, IPPS is preferred, then IPP. If neither is enabled,
			// only a warning is logged and the protocol stays null.
			SendSpoolProtocol? protocol = null;
			if (ippAttributes != null)
			{ // spool transformation options can only be sent using IPP(S)
				if (queue.Config.IsProtocolEnabled(SendSpoolProtocol.Ipps))
				{
					if (Sioux.IsInfo) Sioux.Info("Job[" + JobId + "] forcing the usage of IPPS because of spool transformation options");
					protocol = SendSpoolProtocol.Ipps;
				}
				else if (queue.Config.IsProtocolEnabled(SendSpoolProtocol.Ipp))
				{
					if (Sioux.IsInfo) Sioux.Info("Job[" + JobId + "] forcing the usage of IPP because of spool transformation options");
					protocol = SendSpoolProtocol.Ipp;
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning("Job[" + JobId + "] error while unblocking, should be unblocked using IPPS or IPP but none of those protocols are enabled on target Queue[" + queue.QueueId + "]");
				}
			}

			// Path-based jobs get no ticket id. The document is owned by the ticket unless the
			// original queue type is Virtual.
			var spoolInfos = new SpoolTicket(id: (HALJob is IHALJobWithPath) ? null : JobId,
											 job: this, unblockDate: DateTime.Now,
											 queueGroup: Queue.Group?.Id,
											 queueGeosite: Queue.GeoSiteId,
											 isOriginalQueueBlocking: Queue.OriginalQueueType == QueueType.Block,
											 protocol,
											 senderCommands: ippAttributes,
											 ownsDocument: Queue.OriginalQueueType != QueueType.Virtual);

			if (Sioux.IsInfo)
			{
				Sioux.Verbose("Renamed Job[" + m_id + "] into Job[" + spoolInfos.Id + "] on RenvoliaSpooler queue[" + output.Queue.Id + "]");
			}
			// A history row is needed for the one brand accepting an accounting token, or for
			// queues not using WES accounting.
			bool needToAddRecordInDB = CanInsertAccountingToken(output.Queue) || !UseWesAccounting(output.Queue);

			IDisposable subscription;

			// The spool is handed to the spooler before the new Job exists. If that call throws,
			// this job is left untouched.
			var res = await queue.PrintDocument(spoolInfos, spool, ct).ConfigureAwait(false);

			var job = new QueuedJob(res.Ticket, queue, output.Device);
			Job newJob;
			lock (this)
			{
				newJob = new Job(this.Context, output, job, true);
				lock (newJob)
				{
					// The document moves to the new job (the source loses it), and the key is
					// kept.
					newJob.Clone(this, false, true); // keep the same job key
					newJob.DateUnblocked = DateTime.Now;


					// Repriced with the same overrides when the spool was replaced, black was
					// forced or the queue changed.
					if (spool != null || (this.Document != null && this.Document.BlackForced) || this.OriginalQueueId != newJob.QueueId)
					{
						newJob.RealCost = newJob.Queue.ComputeRealCost(newJob, forceMono, forceDuplex, forceCopies);
					}

					if (Context.Statistics.IsReady & needToAddRecordInDB)
					{
						try
						{
							newJob.StatId = Context.Statistics.DocumentAddOperation(newJob, DocumentStatusCode.Unblocked, false, false, newJob.TransactionId, null, null);
							Context.Statistics.DocumentAddRoles(newJob.StatId, newJob.Token);
						}
						catch (Exception e) when (!e.IsFatalError())
						{ //AUTHORIZED EXCEPTION: We should not let the printing stop because the DB connection got lost
							Sioux.Error("Failed to log the statistics for Job[" + newJob.JobId + "]: [" + e.GetType().Name + "] " + e.Message);
						}
					}

					newJob.State = JobState.Printing;

					// disallow the deletion of the file by the system
					if (this.HALJob is UniversalJob universalJob)
					{
						universalJob.OwnsFiles = false;
					}

					Delete(JobDeletionReason.UnblockSuccess); // we can do that: the file has been copied onto the server
					output.AddJob(newJob);
				}
			}

			int finalStatusSeen = 0;
			Func<SpoolDetailedStatus, Task> onStatus = async (detailedStatus) =>
			{
				var status = detailedStatus.Status;
				// heartbeat
				job.UpdateStatus(detailedStatus);
				storeLatestStatus?.Invoke(detailedStatus);

				// Non-final statuses only refresh the queued job and the stored status.
				if (status != SpoolStatus.Sent && status != SpoolStatus.Cancelled && status != SpoolStatus.Error) { return; }
				// the final status is handled once, whether the subscription or the spool's last status brings it
				if (Interlocked.Exchange(ref finalStatusSeen, 1) == 1) { return; }

				if (Context.Statistics.IsReady & needToAddRecordInDB)
				{
					try
					{
						// Sent maps to Printed in history; Cancelled and Error map to
						// Deleted.
						var printed = status == SpoolStatus.Sent ? true : false;
						if (newJob.StatId == 0)
						{
							newJob.StatId = Context.Statistics.DocumentAddOperation(newJob, status == SpoolStatus.Sent ? DocumentStatusCode.Printed : DocumentStatusCode.Deleted, false, false, newJob.TransactionId, null, null);
							Context.Statistics.DocumentAddRoles(newJob.StatId, newJob.Token);
						}
						else
						{
							newJob.UpdateHistoryStatus(printed ? DocumentStatusCode.Printed : DocumentStatusCode.Deleted, null, printed, printed, true);
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to log the statistics for Job[" + newJob.JobId + "]: " + e.Message);
					}
				}

				if (status == SpoolStatus.Sent)
				{
					newJob.HistoryStatusCode = DocumentStatusCode.Printed;
					newJob.StatusChanged(HALJobStatus.Printed);
					newJob.Dispose();
				}
				else if (status == SpoolStatus.Cancelled)
				{
					newJob.HistoryStatusCode = DocumentStatusCode.Deleted;
					newJob.StatusChanged(HALJobStatus.Deleted);
					newJob.Dispose();
				}
				else
				{
					if (newJob.StatId == 0)
					{
						newJob.StatId = Context.Statistics.DocumentAddOperation(newJob, DocumentStatusCode.Unblocked, false, false, newJob.TransactionId, null, null);
					}
					newJob.HistoryStatusCode = DocumentStatusCode.Deleted;
					newJob.Queue.OnJobError(newJob, Statistics.FailureCode.PrinterError);

					if (status == SpoolStatus.Error)
					{
						// On Error, the job is requeued in its original queue (or its current one)
						// from the job store. Without a queue, output or stored ticket, the
						// requeue is given up.
						var requeueId = (OriginalQueueId ?? QueueId);
						var newQueue = Context.GetQueue(requeueId) as JobQueue;
						JobPrinter newOutput = newQueue?.CustomOutput;
						if (newQueue is UniversalQueue)
						{ // universal output is a shared job...
							newOutput = newQueue.Shared;
						}
						if (newQueue == null || newOutput == null)
						{
							if (Sioux.IsWarning) Sioux.Warning("Cannot requeue job[" + JobId + "], could not find proper queue or device...");
							newJob.Delete(JobDeletionReason.UnblockFailure);
							return;
						}

						var jobStore = Context.JobStore;
						var storedTicket = jobStore != null ? await jobStore.GetJob(spoolInfos.Id, requeueId, ct) : null;
						if (storedTicket == null)
						{ // bummer
							if (Sioux.IsWarning) Sioux.Warning("Job[" + spoolInfos.Id + "] should have been stored but could not find it in store...");
							return;
						}

						// replace the current queued job with a new one
						var requeuedJob = new Job(Context, newQueue, new UniversalJob(storedTicket.Id, storedTicket.OriginalJobSource, storedTicket.OriginalJobId, newOutput.Device, storedTicket.GetReadStream, () => { return Context.JobStore.GetEditableFile(storedTicket.Id, storedTicket.QueueId); }, () => { return Context.JobStore.RemoveJob(storedTicket.Id, storedTicket.QueueId); }), true);
						// The requeued job keeps the key and history row. The ticket stops owning
						// the document, so the spooler does not delete the local copy.
						requeuedJob.Clone(newJob, true, true); // keep the same key
						requeuedJob.StatId = newJob.StatId;

						requeuedJob.PrepareForRequeue(newQueue);
						res.Ticket.OwnsDocument = false; // don't let the spooler delete the local spool
						newJob.Delete(default(JobDeletionReason));

						newOutput.AddJob(requeuedJob);
						newOutput?.Device?.JobStatusChanged?.Invoke(newOutput.Device, new JobEventArgs(requeuedJob.JobId, HALJobStatus.Idle));
						newQueue.OnJobSpooled(requeuedJob, true);
					}
				}
			};
			subscription = res.Subscribe.Invoke(onStatus, (error) =>
			{
				if (Sioux.IsError) Sioux.Warning($"Error while processing {this} onto {output.Name}: [{error.GetType().Name}] {error.Message}");
				removeSubscription?.Invoke(res.SpoolId);
			}, () =>
			{
				removeSubscription?.Invoke(res.SpoolId);
			}, (detailedStatus) =>
			{
				return true;
			});
			// a send that ended before the subscription is told by the spool's last status, followed since the spool was queued
			res.LastStatus.ContinueWith(last => last.Result == null ? Task.CompletedTask : onStatus(last.Result), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap().Observed();

			return new UnblockingResult { ResultJob = newJob, ErrorCode = newJob == null ? "unblock_failed" : null, SpoolerId = res.SpoolId, Subscription = subscription };
		}

		/// <summary>
		/// Compute the desired output of this job (i.e: unblock on this queue, or on the forced transfer target)
		/// </summary>
		/// <returns></returns>
		private PhysicalQueue GetOutput()
		{
			var queue = TargetQueue;
			// TargetQueue defaults to the job's own queue and is stored. A forced transfer to a
			// physical primary target replaces it; any other target leaves the job on its own
			// queue.
			if (queue == null)
			{
				TargetQueue = queue = Queue;
			}

			if (queue is PhysicalQueue physicalQueue)
			{
				if (queue.IsTransfertForced)
				{
					var targetQueue = queue.TransfertPrimaryTarget;
					if (targetQueue is PhysicalQueue targetPhysical)
					{
						TargetQueue = targetQueue;
						return targetPhysical;
					}
					else
					{
						if (Sioux.IsInfo)
						{
							if (targetQueue == null)
							{
								Sioux.Info("Failed to force redirect Job[" + JobId + "] from '" + Queue.Name + "' because there are no target available for this queue!");
							}
							else
							{
								Sioux.Info("Failed to force redirect Job[" + JobId + "] from '" + Queue.Name + "' to '" + targetQueue.Name + "' because the target does not have a valid output device!");
							}
						}
					}
				}

				return physicalQueue;
			}
			// A queue that is not physical has no output.
			return null;
		}

		public void PrepareForRequeue(JobQueue queue)
		{
			// Back to Processed with an empty transformation ticket.
			State = JobState.Processed;

			if (queue != null)
			{ // inbound modifications are allowed
				var currentTransformationTicket = SpoolTransformationTicket;
				this.SpoolTransformationTicket = new JobFinishingOptions();

				// spool transformation options are lost for stage 1 => 2 and since a job cannot (yet) go from a physical
				// to another, this has no impact as of today

				QueueType path = QueueType.Physical;
				bool isPreview = false, isVerbose = false;
				bool isHandled = false;
				bool skipVerbose = true; //can skip verbose notifications when requeuing cloned jobs

				if (Document != null)
				{
					// document state to be able to output the custom formatting options again
					// (custom spooler based queues only do a generic transformation)
					Document.BlackForced = currentTransformationTicket.ColorMode != TargetColorMode.ForceMono && Document.BlackForced;
					Document.ColorFound = this.InIsColor;
					Document.Duplex = this.InIsDuplex;
					Document.NbCopies = this.InCopies;

				}
				// The queue re-evaluates its events for the requeued job; changes to the local
				// queue variable do not reach the caller.
				queue.EvaluateJobEvents(this, ref path, ref isPreview, ref isVerbose, ref queue, ref isHandled, ref skipVerbose);
			}
		}

		/// <summary>
		/// Updates the job document based on the spool transformations planned
		/// </summary>
		/// <param name="output"></param>
		/// <returns>Returns a triplet (isColor,isDuplex,nbCopies) with the settings before the transformation</returns>
		public (bool isColor, bool isDuplex, int copies) ApplyTransformationTicketToDocument(JobPrinter output)
		{
			return ApplyTransformationTicketToDocument(output?.Queue.IsDuplexCapable ?? true);
		}

		/// <summary>
		/// Updates the job document based on the spool transformations planned
		/// </summary>
		/// <param name="isDuplexCapable"></param>
		/// <returns>Returns a triplet (isColor,isDuplex,nbCopies) with the settings before the transformation</returns>
		public (bool isColor, bool isDuplex, int copies) ApplyTransformationTicketToDocument(bool isDuplexCapable)
		{
			// The values returned are those before any change.
			var result = (IsColor, IsDuplex, Copies);

			if (Document == null)
			{ // SHOULD NOT HAPPEN
				if (Sioux.IsWarning) Sioux.Warning("Cannot apply transformations to Job[" + JobId + "], because parsing has not completed yet!");
				return result;
			}
			if (SpoolTransformationTicket.ColorMode == TargetColorMode.ForceMono)
			{
				Document.BlackForced = true;
			}
			if (SpoolTransformationTicket.DuplexMode == DuplexMode.ForceSimplex)
			{
				Document.PostTransfoDuplex = false;
			}
			// Duplex is forced only on duplex-capable queues; forced simplex always applies.
			if (SpoolTransformationTicket.DuplexMode == DuplexMode.ForceDuplex && isDuplexCapable)
			{
				Document.PostTransfoDuplex = true;
			}
			// Forced copies apply only when greater than 0.
			if (SpoolTransformationTicket.CopiesMode.Mode == NbCopiesMode.ForceNbCopies && SpoolTransformationTicket.CopiesMode.NbCopies > 0)
			{
				Document.NbCopies = SpoolTransformationTicket.CopiesMode.NbCopies;
			}

			return result;
		}

		public void SetInboundValues()
		{
			// Snapshots the current effective values as the inbound ones, before any
			// transformation.
			this.InIsDuplex = this.IsDuplex;
			this.InIsColor = this.IsColor;
			this.InCopies = this.Copies;
			this.CanUpdateInColumns = true;
		}

		public void ApplySpoolTransformations(List<FinishingModification> transformations, string billingCode)
		{
			var ticket = SpoolTransformationTicket;

			// Update billing code
			if (!string.IsNullOrEmpty(billingCode))
			{
				// The billing code is appended to the caller's list.
				transformations.Add(FinishingModification.ChangeBillingCode(billingCode));
			}

			// this is little state machine to track what transformations are already in place
			// so that we don't add double transformations about that...
			bool colorInJobConfiguration = false;
			bool forceSimplex = false, forceDuplex = false;
			FinishingModification copyInJobConfiguration = null;

			foreach (var tx in transformations)
			{
				switch (tx.Type)
				{
					case FinishingOption.Color:
						colorInJobConfiguration = true;
						break;

					case FinishingOption.ToSimplex:
						forceSimplex = true;
						break;
					case FinishingOption.ToDuplexLongEdge:
					case FinishingOption.ToDuplexShortEdge:
						forceDuplex = true;
						break;

					case FinishingOption.ChangeCopies:
						// Only the first copies instruction counts. For billing codes, the last
						// one wins.
						if (copyInJobConfiguration == null)
						{ // the first nbCopies instruction will be the one applied
							copyInJobConfiguration = tx;
						}
						break;

					case FinishingOption.ChangeBillingCode:
						Code = tx.BillingCode;
						break;
				}
			}

			// On this case force inverse color after color transformation
			if (ticket.ColorMode == TargetColorMode.SuggestMono ||
				ticket.ColorMode == TargetColorMode.ConvertToMono)
			{
				// Flags are only added with OR and never cleared here, so repeated calls
				// accumulate them.
				this.ColorTransformation = this.ColorTransformation | FinishingModificationType.Suggested;
			}
			else if (ticket.ColorMode == TargetColorMode.ForceMono)
			{
				this.ColorTransformation = this.ColorTransformation | FinishingModificationType.Forced;
			}
			if ((!colorInJobConfiguration && (ticket.ColorMode == TargetColorMode.SuggestMono || ticket.ColorMode == TargetColorMode.ConvertToMono )) ||
				(colorInJobConfiguration && ticket.ColorMode == TargetColorMode.AsIs && this.IsColor))
			{
				this.ColorTransformation = this.ColorTransformation | FinishingModificationType.UserDefined;
			}



			if (ticket.DuplexMode == DuplexMode.ConvertToSimplex ||
				ticket.DuplexMode == DuplexMode.SuggestDuplex ||
				ticket.DuplexMode == DuplexMode.ConvertToDuplex ||
				ticket.DuplexMode == DuplexMode.SuggestSimplex)
			{
				this.DuplexTransformation = this.DuplexTransformation | FinishingModificationType.Suggested;
			}
			else if (ticket.DuplexMode == DuplexMode.ForceSimplex
						|| ticket.DuplexMode == DuplexMode.ForceDuplex)
			{
				this.DuplexTransformation = this.DuplexTransformation | FinishingModificationType.Forced;
			}
			if ((ticket.DuplexMode == DuplexMode.ConvertToSimplex || ticket.DuplexMode == DuplexMode.ConvertToDuplex) && !forceDuplex
				|| ((ticket.DuplexMode == DuplexMode.SuggestDuplex || ticket.DuplexMode == DuplexMode.SuggestSimplex) && !forceSimplex)
				|| (ticket.DuplexMode == DuplexMode.AsIs && (!IsDuplex && forceSimplex || IsDuplex && forceDuplex)))
			{ // apply duplex transform
				DuplexTransformation = DuplexTransformation | FinishingModificationType.UserDefined;
			}

			if (ticket.CopiesMode.Mode == NbCopiesMode.SuggestNbCopies)
			{ // applying saturation level to copies
				this.CopiesTransformation = this.CopiesTransformation | FinishingModificationType.Suggested;
			}
			else if (ticket.CopiesMode.Mode == NbCopiesMode.ForceNbCopies)
			{ // case of forced nbCopies !
				this.CopiesTransformation = this.CopiesTransformation | FinishingModificationType.Forced;
			}
			if ((ticket.CopiesMode.Mode == NbCopiesMode.SuggestNbCopies && (copyInJobConfiguration == null || (copyInJobConfiguration.NbCopies != ticket.CopiesMode.NbCopies))) ||
				(ticket.CopiesMode.Mode == NbCopiesMode.AsIs && copyInJobConfiguration != null))
			{ // apply custom copies transform
				this.CopiesTransformation = this.CopiesTransformation | FinishingModificationType.UserDefined;
			}

			// Only the first page-deletion descriptor is used. Duplicates and out-of-range page
			// numbers are not counted.
			var deletePagesDescriptor = transformations.FirstOrDefault(t => t.Type == FinishingOption.DeletePages);
			if (deletePagesDescriptor != null)
			{
				var blackPages = 0;
				var colorPages = 0;
				var delPages = deletePagesDescriptor.PageNumbers.Distinct();
				foreach (var pageNum in delPages)
				{
					if (pageNum >= 0 && pageNum < LogicalPages)
					{
						if (Document.GetPage(pageNum).ColorFound)
							colorPages++;
						else
							blackPages++;
					}
				}
				// The check uses the raw list, duplicates included. It runs after the billing code
				// and Code have changed, but before the cut counts and ticket are updated.
				if (deletePagesDescriptor.PageNumbers.Count > LogicalPages) // disallow to delete all pages from the doc!
					throw new InvalidOperationException("Cannot delete ALL pages from the document for Job[" + JobId + "]");
				this.CutPagesColorCount = colorPages; // count ONLY the pages really found in the document...
				this.CutPagesMonoCount = blackPages;
			}

			// save the transformations
			ticket.AddTransformations(transformations);

		}

		/// <summary>Returns true if this job can be seen by the specified user</summary>
		/// <param name="token">Token of the user</param>
		/// <param name="targetQueue">Queue used for the visibility test (the job's queue by default)</param>
		public bool IsMatch(Token token, JobQueue targetQueue = null)
		{
			// Jobs that are not analyzed are never visible.
			if (!m_isAnalyzed)
			{
				return false;
			}

			if (token.Password != null)
			{ // matching by password
				// Password matching skips queue visibility. An empty password matches jobs without
				// one, and a non-empty one must be equal ordinally.
				if (token.Password.Length == 0)
				{
					if (string.IsNullOrEmpty(this.Token.Password))
					{
						return true;
					}
				}
				else if (this.Token.Password != null)
				{
					return string.Equals(token.Password, this.Token.Password, StringComparison.Ordinal);
				}
				return false;
			}

			// Without a password, the queue decides, using targetQueue when given.
			return (targetQueue ?? Queue).IsJobVisible(token, this);
		}

		#endregion

		#region User properties...

		public string LastFilterId { set; get; }
		public string LastEvaluatedFilterId { set; get; }
		public string LastAclProfile { set; get; }

		#endregion

		#region The ugly bit: Properties...

		public string JobId => m_id;

		public string SpoolerSource { get; }
		public string SpoolerId { get; }

		public int? StatJobId { get; }

		public string ServerId => m_serverId;

		/// <summary>
		/// Remote when the server id differs from this server's, or when the global id comes from a
		/// ticket ("$...").
		/// </summary>
		public bool IsRemoteJob => (m_serverId != null && m_serverId != Context.ServerId) || (m_globalId != null && m_globalId.StartsWith("$", StringComparison.Ordinal));

		public string GlobalId => m_globalId;

		/// <summary>Spool edition options as saved in DB</summary>
		public JobFinishingOptions SpoolTransformationTicket { get; set; }

		public DesiredJobConfiguration JobConfiguration { get; set; }

		/// <summary>Returns the JobPrinter instance to which this job is assigned</summary>
		public JobPrinter Printer { get; private set; }

		public IPrinter ParentPrinter => Printer;

		/// <summary>Returns the PrinterQueue instance to which this job is assigned</summary>
		public JobQueue Queue { get; private set; }

		public IPrinterQueue Parent => Queue;

		/// <summary>Returns the unique ID of the JobQueue instance to which this job is assigned</summary>
		public string QueueId => Queue.Id;

		/// <summary>Name of the JobQueue instance to which this job is assigned (from configuration file)</summary>
		public string QueueName => Queue.Name;

		/// <summary>Type of the JobQueue instance to which this job is assigned (from configuration file)</summary>
		public string QueueDriver => Queue.Driver;

		/// <summary>Brand of the JobQueue instance to which this job is assigned (from configuration file)</summary>
		public string QueueBrand => Queue.Brand;

		/// <summary>ID de la queue au moment où le job a été analysé</summary>
		public string OriginalQueueId { get; private set; }

		/// <summary>Job analysis results</summary>
		public JobDocument Document { get; private set; }

		/// <summary>Platform specific job instance</summary>
		public IHALJob HALJob { get; private set; }

		/// <summary>
		/// Keyed by "&lt;token key&gt;_&lt;queue id&gt;" and guarded by lock(m_prices); cleared
		/// when the spool is reprocessed.
		/// </summary>
		private Dictionary<string, double> m_prices = new Dictionary<string, double>();

		/// <summary>
		/// A4 until the job is analyzed.
		/// </summary>
		public PageFormat PageFormat => m_isAnalyzed ? Document.DefaultFormat : PageFormat.A4;

		public double PageWidth => PageFormat.Width;

		public double PageHeight => PageFormat.Height;

		public string SpoolFormat
		{
			get
			{
				if (!m_isAnalyzed)
				{
					return "OTHER";
				}

				if (Document == null || string.IsNullOrEmpty(Parser) || Parser == "FAILSAFE")
				{
					return "FAILSAFE";
				}
				// check if we also have a non default nested parser (eg. PJL over PCL5e OR PJL over PDF, etc.)
				var ovrlyParser = Document.NbLogicalPages > 0 ? Document.GetPage(0).Parser : null;
				// Example: Parser "PJL" with page 0 parsed as "PCL5E" gives "PJL/PCL5E". Before
				// analysis the format is "OTHER".
				if (string.IsNullOrEmpty(ovrlyParser) || ovrlyParser == Parser)
				{
					return Parser;
				}
				else
				{
					return Parser + "/" + ovrlyParser;
				}
			}
		}


		/// <summary>Authentication token for the user who sent the job to the spooler or from who the spooler received the job</summary>
		public Token Token { get; private set; }

		/// <summary>Some retrieved additional metadata (could be a projects, services id...)</summary>
		/// <remarks>Null as long as the job has not been analyzed</remarks>
		public string Code
		{
			// Null until IsAnalyzed is true, which includes dummy jobs.
			get
			{
				if (!IsAnalyzed)
				{
					return null;
				}
				return m_code;
			}
			set
			{
				m_code = value;
			}
		}

		public string Password
		{
			get { return m_isAnalyzed && (this.Token != null) ? Token.Password : null; }
		}

		/// <summary>Compute the cost of this job</summary>
		/// <param name="queue">The queue for which to get the cost</param>
		/// <returns>The total (color, duplex and multicopy) cost of this job for the specified user and queue</returns>
		public double Cost(Token token, IPrinterQueue queue)
		{
			var ticket = SpoolTransformationTicket;
			// Ticket mapping: Monochrome forces mono, ForcedDuplex forces duplex, Tabletop forces
			// simplex and Forced copies give a count. Anything else is null, meaning no override.
			return Cost(token, queue, ticket.ColorMode == TargetColorMode.ForceMono ? true : null, ticket.DuplexMode == DuplexMode.ForceDuplex ? true : ticket.DuplexMode == DuplexMode.ConvertToSimplex ? false: null, ticket.CopiesMode.Mode == NbCopiesMode.ForceNbCopies? ticket.CopiesMode.NbCopies : null);
		}

		/// <summary>Compute the cost of this job</summary>
		/// <param name="queue">The queue for which to get the cost</param>
		/// <returns>The total (color, duplex and multicopy) cost of this job for the specified user and queue</returns>
		public double Cost(Token token, IPrinterQueue queue, bool? forceMono, bool? forceDuplex, int? nbCopies)
		{
			var queueTemp = queue as PrinterQueue;

			// Tokens with instance "$admin" always cost 0.
			if (token.Instance == "$admin")
			{ // Token d'admin => cout null!
				return 0;
			}
			// Dummy jobs can be priced without analysis.
			if (!m_isAnalyzed && !this.IsDummy)
				throw new InvalidOperationException("The document has not been analyzed (Cost)");

			if (queueTemp == null) queueTemp = Queue;

			// The cache key is "<token key>_<queue id>". Prices with any override are never read
			// from or stored in the cache.
			string priceCacheKey = Token.IsValidKey(token.Key) ? token.Key.ToString() + "_" + queueTemp.Id : null;
			if (priceCacheKey != null && forceMono == null && forceDuplex == null && nbCopies == null)
			{
				double cachedPrice;
				lock (m_prices)
				{
					if (m_prices.TryGetValue(priceCacheKey, out cachedPrice))
					{ // save CPU ticks :)
						return cachedPrice;
					}
				}
			}

			var ps = queueTemp.SelectPricingScheme(token, this);
			// Without a pricing scheme the cost is 0.
			double p = ps == null ? 0 : ps.Evaluate(this, queue, forceMono, forceDuplex, nbCopies);

			if (priceCacheKey != null && forceMono == null && forceDuplex == null && nbCopies == null)
			{
				lock (m_prices)
				{
					m_prices[priceCacheKey] = p;
				}
			}
			return p;
		}


		public double TransformationSavings(PrinterQueue queue, int jobLogicalPages, int jobColorPages, int jobNumCopies, bool jobIsColor, bool jobIsDuplex, string jobMediaName, double jobSurfaceRatio)
		{
			if (queue == null) queue = Queue;

			PricingScheme pricing = queue.GetRealCostScheme(this);
			if (pricing == null)
			{
				return 0.0;
			}

			// Complex schemes receive the copies themselves. Simple costs are multiplied by copies
			// below.
			if (pricing.IsComplex)
			{
				return pricing.ComputeComplexCost(jobLogicalPages, jobColorPages, jobNumCopies, jobIsColor, jobIsDuplex, jobMediaName, jobSurfaceRatio);
			}

			double cost;
			if (this.IsLargeFormat)
			{
				// Duplex sheets are rounded up (5 pages duplex give 3 sheets). Large-format jobs
				// fill the large-format slots instead.
				cost = pricing.ComputeSimpleCost(0, 0, jobLogicalPages - jobColorPages, jobColorPages, 0, jobIsDuplex ? (int)Math.Ceiling(jobLogicalPages/2.0) : jobLogicalPages);
			}
			else
			{
				cost = pricing.ComputeSimpleCost(jobLogicalPages - jobColorPages, jobColorPages, 0, 0, jobIsDuplex ? (int)Math.Ceiling(jobLogicalPages / 2.0) : jobLogicalPages, 0);
			}
			// multiply by number of copies
			return cost * jobNumCopies;
		}

		/// <summary>Titre du document (défini soit par le spool soit par le driver)</summary>
		public string Title
		{
			get { return m_title; }
			set
			{
				m_title = value;
				EnsureLoggedTitleIsScrambled();
			}
		}

		public string LoggedTitle => m_loggedTitle ?? m_title;

		public string ComputeObfuscatedTitle()
		{
			var messages = WmlMessages.CurrentApplication.GetLanguagePack();

			var typeLabel = messages.GetMessage("stats/types/" + m_type, null);
			if (String.IsNullOrEmpty(typeLabel))
			{
				typeLabel = messages.GetMessage("stats/types/print", "Print");
			}
			var colorLabel = messages.GetMessage(this.IsColor ? "stats/colors/color" : "stats/colors/bw");
			// Example: "Print #42 3p", then the colour label and media name, with " (Duplex)"
			// appended for duplex jobs. An unknown type falls back to the generic print label.
			string obfuscated = string.Format("{0} #{1} {2}p {3} {4}", typeLabel, this.JobId, LogicalPages, colorLabel, MediaName);
			if (this.IsDuplex)
			{
				obfuscated += " (" + messages.GetMessage("stats/duplex/duplex", "Duplex") + ")";
			}
			return obfuscated;
		}

		public string OriginalTitle
		{
			get { return m_originalTitle ?? Title; }
			set { m_originalTitle = value; }
		}

		/// <summary>Domain of the user who sent the spool, depending on the "UseSpoolDomain" setting of the queue</summary>
		public string Domain
		{
			get
			{
				string domain = Token?.Domain;
				if (!string.IsNullOrEmpty(domain)) return Token.Domain;

				// Order: token domain, then the queue rule. "" and "IGNORE" give the default
				// directory, and "FORCE" gives the forced domain. Other rules take the spool
				// domain, then the spooler domain.
				string u = Queue.UseSpoolDomain;
				if (u == "" || u == "IGNORE")
				{
					return Context.Directories.DefaultDirectory;
				}
				if (u == "FORCE")
				{ // domaine toujours pour autoriser la libération du spool
					domain = Queue.ForceSpoolDomain;
				}
				else
				{
					domain = null;
					if (m_isAnalyzed)
					{
						if (Document != null)
						{
							domain = Document.UserDomain;
						}
						// "$MISSING" matches no directory.
						if (u == "STRICT")
						{ // vérif de validité du domaine
							if (string.IsNullOrEmpty(domain) || Context.Directories[domain] == null)
							{ // on va mettre un domaine bidon pour que le user ne puissent jamais le libérer :)
								domain = "$MISSING";
							}
						}
					}
					if (string.IsNullOrEmpty(domain))
					{
						domain = m_domain;
					}
				}
				// An empty domain or "." becomes the default directory.
				if (string.IsNullOrEmpty(domain) || domain == ".")
				{
					domain = Context.Directories.DefaultDirectory;
				}

				return domain;
			}
		}

		/// <summary>User name of the user who sent the spool (from the token, the analyzed spool or the spooler)</summary>
		public string User
		{
			get
			{
				// Order: token name, then the analyzed document's user, then the spooler user.
				if ((this.Token != null) && !string.IsNullOrEmpty(Token.Name))
				{
					return Token.Name;
				}
				if (m_isAnalyzed && Document != null)
				{
					var docUser = Document.UserName;
					if (!string.IsNullOrEmpty(docUser))
					{
						return docUser;
					}
				}
				return m_user;
			}
		}

		/// <summary>Nom complet de l'utilisateur ayant imprimé ce document</summary>
		public string FullName
		{
			get
			{
				if (this.Token != null)
				{
					var fullName = Token.FullName;
					if (!string.IsNullOrEmpty(fullName))
					{
						return fullName;
					}
				}
				return User;
			}
		}

		public Station Station { get; private set; }

		IStation IJob.Station => Station;

		/// <summary>Returns the IP of the station that sent the print job</summary>
		public string StationIP
		{
			get
			{
				// When the station has no IP, a DNS lookup runs on every call.
				var ip = Station?.IP;
				if (ip == null)
				{ // on va essayer de l'avoir...
					ip = Context.Dns.GetHostIp(HALJob?.Station ?? string.Empty, false);
				}
				return ip;
			}
		}

		public string StationName => Station?.Name ?? HALJob?.Station;

		public string StationDNS => Station?.DNS ?? HALJob?.Station;

		/// <summary>Returns the OS name detected by the language parser</summary>
		public string StationOS => Document == null ? null : Document.StationOS != OsClass.Unknown ? Document.StationOS.ToString() : null;

		/// <summary>
		/// Returns the date at which the job was spooled (MinValue if the job has been deleted)
		/// </summary>
		public DateTime Date => ((HALJob != null) ? m_dateSpooled : DateTime.MinValue);

		/// <summary>
		/// Returns the date at which the job was released on this queue
		/// </summary>
		public DateTime DateUnblocked { get; set; }

		/// <summary>
		/// Returns the date at which the job was submitted to the driver's filter (not necessarily equal to Job.Date)
		/// </summary>
		public DateTime? DateCreated { get; set; }

		/// <summary>
		/// Returns the current status of the Job object
		/// </summary>
		public JobState State { get; set; }

		/// <summary>Temps passé en spoolage</summary>
		public TimeSpan? TimeSpooling { get; set; }

		/// <summary>Temps passé en attente avant de pouvoir parser le fichier</summary>
		public TimeSpan? TimeWaitParsing { get; set; }

		/// <summary>Temps passé à parser le fichier</summary>
		public TimeSpan? TimeParsing { get; set; }

		/// <summary>Temp passé à authentifier le user</summary>
		public TimeSpan? TimeAuthUser { get; set; }

		/// <summary>Temp passé à attendre le user pour l' impression</summary>
		public TimeSpan? TimeWaitUser { get; set; }

		/// <summary>Temp passé à attendre dans la queue avec les jobs d' avant</summary>
		public TimeSpan? TimeWaitQueue { get; set; }

		/// <summary>Temps passé à imprimer</summary>
		public TimeSpan? TimePrinting { get; set; }

		/// <summary>OLD/DOC_HISTORY: DocumentStatusCode status</summary>
		internal DocumentStatusCode HistoryStatusCode { get; private set; }

		/// <summary>Returns the priority of the job</summary>
		public int Priority
		{
			get { return HALJob?.Priority ?? 0; }
			set
			{
				var job = HALJob;
				if (job != null)
				{
					job.Priority = value;
					job.Update();
				}
			}
		}

		/// <summary>Returns the position of the job in the queue (-1 if unknown)</summary>
		public int Position
		{
			get
			{
				var job = HALJob;
				return (job != null ? job.Position : -1);
			}
			set
			{
				var job = HALJob;
				if (job != null)
				{
					job.Position = value;
					job.Update();
				}
			}
		}

		/// <summary>Returns the expiration date of the job</summary>
		public DateTime Expiration { get; set; }

		/// <summary>Converts a configuration value into an expiration action</summary>
		/// <returns>Returns the converted value or the default one (passed as a parameter)</returns>
		public static JobExpirationAction ToExpirationAction(string value, JobExpirationAction defaultValue)
		{
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			switch (value)
			{
				case "DELETE":
					return JobExpirationAction.Delete;

				case "UNBLOCK":
					return JobExpirationAction.Unblock;

				case "UNBLOCKBATCH":
					return JobExpirationAction.UnblockBatch;

				case "ARCHIVE":
					return JobExpirationAction.Archive;

				case "RENEW":
					return JobExpirationAction.Renew;
			}

			return defaultValue;
		}


		/// <summary>Nombre de feuilles physiques de l'imprimé</summary>
		public int Sheets
		{
			get
			{
				int numPagesDeleted, nbPages;

				if (m_isAnalyzed == false)
				{
					var job = HALJob;
					int sheet = job.Sheets;
					if (sheet != 0)
						return sheet * job.NumCopies;
					if (job.Size != 0)
						return job.NumCopies;
					return 0;
				}

				// Deleted pages are subtracted first. Duplex rounds up per copy: 5 pages, 2 copies
				// gives 3 × 2 = 6 sheets. Before analysis, a non-empty job with no sheet count
				// counts as 1 sheet per copy.
				numPagesDeleted = SpoolTransformationTicket?.PagesToDelete != null ? SpoolTransformationTicket.PagesToDelete.Count : 0;
				nbPages = (Document?.NbLogicalPages ?? 1) - numPagesDeleted;
				if (IsDuplex == false)
				{ // simplex
					return nbPages * Copies;
				}
				else
				{
					return ((nbPages + 1) / 2) * Copies;
				}
			}
		}

		public int InSheets
		{
			get
			{
				if (!m_isAnalyzed)
				{ // mode brut
					IHALJob job = HALJob;
					int sheet = job.Sheets;
					if (sheet != 0)
						return sheet * job.NumCopies;
					if (job.Size != 0)
						return job.NumCopies;
					return 0;
				}

				if (Document != null)
				{ // mode simplex
					if (!InIsDuplex)
					{
						return InLogicalPages;
					}
					else
					{ // mode duplex
						// Example: 5 inbound pages in duplex give 3 sheets.
						return (InLogicalPages + 1) / 2;
					}
				}
				return 1;
			}
		}

		public int LogicalPages
		{
			get
			{
				if (!m_isAnalyzed)
				{ // mode brut
					IHALJob job = HALJob;
					int logicalPages = job.LogicalPages;
					if (logicalPages != 0)
						return logicalPages;
					if (job.Size != 0)
						return 1;
					return 0;
				}

				var numPagesDeleted = 0;
				if (SpoolTransformationTicket?.PagesToDelete != null)
				{
					numPagesDeleted = SpoolTransformationTicket.PagesToDelete.Count;
				}

				// Zero pages left after deletions count as 1; before analysis, a non-empty job
				// counts as 1 page.
				var numPages = (Document?.NbLogicalPages ?? 1) - numPagesDeleted;
				if (numPages == 0)
				{
					numPages = 1; //Normalize to unique page for transformations
				}
				return numPages;
			}
		}

		public int Copies
		{
			get
			{
				if (m_isAnalyzed)
				{ // mode analysé
					return Document.NbCopies;
				}
				// mode brut
				return HALJob.NumCopies;
			}
		}

		public int ColorPages
		{
			get { return GetColorPages(null); }
		}

		public int GetColorPages(IPrinterQueue queue = null)
		{
			if(queue == null) queue = Queue;
			// Queues without colour always report 0 colour pages. Cut colour pages are subtracted.
			if (!GetIsColor(queue))
			{
				return 0;
			}
			if (!m_isAnalyzed)
			{ // mode brut
				return HALJob.ColorPages;
			}

			if (Document == null)
			{
				return LogicalPages;
			}
			int colorPages = Document.ColorPages;
			if (colorPages <= 0)
				return 0;
			return colorPages - CutPagesColorCount;
		}

		public int Surface
		{
			get
			{
				if (m_isAnalyzed)
				{ // mode analysé
					return (int)Document.TotalSurface;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>Ratio de la surface réelle utilisée lors de l' impression d' une feuille par rapport à la surface du format de feuille</summary>
		public double SurfaceRatio
		{
			get
			{
				if (m_isAnalyzed)
				{ // analysé
					return Document.SurfaceRatio;
				}
				return HALJob.SurfaceRatio;
			}
		}

		/// <summary>Returns the true if this job uses a large format paper (ie: plotter)</summary>
		public bool IsLargeFormat => PageFormat.IsLargeFormat(SurfaceRatio);

		public double UnblockCost { get; set; }
		public double RealCost { get; set; }
		public double InitialCost
		{ // exactement identique à RealCost tant que le job n' a pas été modifié par unblock
			get
			{
				// A zero initial cost means unset and falls back to RealCost.
				return (Math.Abs(m_initialCost) > double.Epsilon) ? m_initialCost : this.RealCost;
			}
			set
			{
				m_initialCost = value;
			}
		}
		public long? TransactionId => m_tid;

		/// <summary> Attach a payment transaction to this job.</summary>
		public void SetPaymentTransaction(IPaymentTransaction transaction)
		{
			// An empty or null transaction clears the id.
			m_tid = (transaction != null && !transaction.IsEmpty) ? transaction.Id : null;
		}

		public bool HasPaymentTransaction => PaymentTransaction.IsNotEmptyId(m_tid);

		public JobQueue TargetQueue { get; set; }

		public long Size => HALJob?.Size ?? 0;

		public int ImageDensity
		{
			get
			{
				if (!m_isAnalyzed)
				{ // mode brut
					return 0;
				}
				// Images surface as a percentage of the total, capped at 100.
				double density = Document.ImagesSurface * 100 / Document.TotalSurface;
				if (density > 100) density = 100;
				return (int)density;
			}
		}
		public int ColorDensity => 0;

		public int XDPI
		{
			get
			{
				if (!m_isAnalyzed)
				{ // mode brut
					// 600 dpi is assumed before analysis.
					return 600;
				}
				return Document.DefaultXDPI;
			}
		}

		public int YDPI
		{
			get
			{
				if (!m_isAnalyzed)
				{ // mode brut
					return 600;
				}
				return Document.DefaultYDPI;
			}
		}

		/// <summary>Estimated delay before the end of printing</summary>
		/// <remarks>The Job systematically forwards the call to Queue.EstimateDelay()</remarks>
		public TimeSpan Delay
		{
			get { return GetDelay(null); }
		}

		public TimeSpan GetDelay(IPrinterQueue queue = null)
		{
			if (queue == null) queue = Queue;
			var d = queue == null ? TimeSpan.Zero : (queue as PrinterQueue)?.EstimateDelay(this) ?? TimeSpan.Zero;
			// Adds 1 ms per 8 KiB: an 8 MiB job adds 1024 ms.
			d = d.Add(TimeSpan.FromMilliseconds(this.Size / (1024.0*8)));
			return d;
		}

		/// <summary>Returns the name of the output media</summary>
		public string MediaName
		{
			get
			{
				if (m_isAnalyzed)
				{
					return Document.DefaultFormat.Name;
				}
				return HALJob.Media;
			}
		}

		public string Tray => m_isAnalyzed ? Document.Tray : null;

		public string Paper
		{
			get
			{
				if (!m_isAnalyzed)
				{
					return HALJob.Paper;
				}

				var docPaper = Document.Paper;
				return string.IsNullOrEmpty(docPaper) ? HALJob.Paper : docPaper;
			}
		}

		/// <summary>Unique identifier to output as a log tag for comparison with another application's log</summary>
		public string LogUID
		{
			get
			{
				if (m_logUID == null)
				{
					// Created on first use: 15 random bytes (120 bits) give 20 Base64 characters.
					m_logUID = GetRandomLogUid();
				}
				return m_logUID;
			}
			set { m_logUID = value; }
		}

		private static string GetRandomLogUid()
		{
			// One generator is shared by all jobs, so calls are serialised on it.
			var rng = LogUidRandomGenerator ?? (LogUidRandomGenerator = System.Security.Cryptography.RandomNumberGenerator.Create());
			lock (rng)
			{
				var rnd = Slice.Random(rng, 15, nonZero: false); // 120 bits
				return rnd.ToBase64();
			}
		}

		/// <summary>Returns the number of logical pages per nup'ped page</summary>
		public int NupMode
		{
			get
			{
				var mode = m_isAnalyzed ? (int) Document.MetaGetInt64("SHD_NUP_NUMBER", 0) : HALJob.NupMode ?? 0;
				// Values below 1 are reported as 1.
				return mode >= 1 ? mode : 1;
			}
		}

		/// <summary>Returns the current status of the job</summary>
		public HALJobStatus Status => HALJob?.Status ?? HALJobStatus.Error;

		/// <summary>Returns the error message in case the job.Status is HALJobStatus.Error</summary>
		public string StatusMessage => HALJob?.StatusMessage;

		/// <summary>Returns the description of the job analysis error, if any</summary>
		public JobParseError ParseError
		{
			get
			{
				if (Document != null) return Document.ParseError;
				if (m_fallbackParseError != null) return m_fallbackParseError;
				// The fallback error object is created once and kept until a document exists;
				// Dispose clears it.
				return (m_fallbackParseError = new JobParseError());
			}
		}

		public JobParseErrorCode ParseErrorCode
		{
			get
			{
				if (Document != null) return Document.ParseError.Code;
				if (!this.IsError) return JobParseErrorCode.None;
				return JobParseErrorCode.UnknownBug;
			}
		}

		public string ParseErrorReason
		{
			get
			{
				if (Document != null) return Document.ParseError.Reason;
				if (!this.IsError) return "no error";
				return "Spool file problem";
			}
		}

		/// <summary>Retourne le dernier type d'erreur de nature à casser la connexion aux imprimantes</summary>
		public FailureType LastFailureType { get; set; }

		public long StatId { get; set; }

		public string Type
		{
			get
			{
				return m_type;
			}
			set { m_type = value.ToLowerInvariant(); }
		}

		internal bool AbortTasks { get; set; }

		internal Scheduling.Alarm Alarm { get; set; }

		public int SpoolerPages { get; private set; }
		public int SpoolerCopies { get; private set; }
		public int SpoolerNup { get; private set; }

		/// <summary>
		/// Looks for some patterns to detect if the total number of page seems incorrect
		///		=> case of 10x10x1 = 100 pages printed when we expected 10x1 = 10 pages
		///		=> case of 1x1x10 = 10 page, but only one page found
		/// </summary>
		public bool HasSquaredCopiesBug
		{
			get
			{
				// Only analyzed jobs with a spooler page count and more than one copy are checked.
				if (!m_isAnalyzed || SpoolerPages == 0 || this.Document.NbCopies <= 1)
					return false;

				if (SpoolerCopies <= 1)
				{
					// Example: the spooler reports 1 copy of 10 pages, the parser finds 10 copies
					// of 100 pages; 10 × 10 = 100 is flagged.
					if (SpoolerPages == 1) return false; // ignore test if only one page per copie...
					return SpoolerPages * this.Document.NbCopies == this.Document.NbLogicalPages;
				}

				// Example: the spooler reports 10 copies of 1 page, the parser finds 10 copies of
				// 10 pages; 10 × 10 = 1 × 10 × 10 is flagged.
				return this.Document.NbCopies * this.Document.NbLogicalPages == SpoolerPages * SpoolerCopies*SpoolerCopies;
			}
		}

		/// <remarks>Largeur (en pixels) de la miniature du document (généré avant le passage en file de préview afin d'optimiser le temps de réponse)</remarks>
		[Obsolete("REMOVE ME")]
		public int PreviewThumbWidth { get; private set; }
		/// <remarks>Hauteur (en pixels) de la miniature du document (généré avant le passage en file de préview afin d'optimiser le temps de réponse)</remarks>
		[Obsolete("REMOVE ME")]
		public int PreviewThumbHeight { get; private set; }

		/// <remarks>Largeur (en pixels) de l' apperçu du document (généré avant le passage en file de préview afin d'optimiser le temps de réponse)</remarks>
		[Obsolete("REMOVE ME")]
		public int PreviewLargeWidth { get; private set; }
		/// <remarks>Hauteur (en pixels) de l' apperçu du document (généré avant le passage en file de préview afin d'optimiser le temps de réponse)</remarks>
		[Obsolete("REMOVE ME")]
		public int PreviewLargeHeight { get; private set; }

		public bool IsLandscape
		{
			get
			{
				if (!m_isAnalyzed)
				{
					return HALJob?.IsLandscape ?? false;
				}
				return Document != null && Document.DefaultFormat.IsLandscape;
			}
		}

		public bool IsColor => GetIsColor(null);

		public bool GetIsColor(IPrinterQueue queue = null)
		{
			if (queue == null) queue = Queue;
			// A queue without colour always wins. BlackForced overrides found colour, and "auto"
			// counts as colour unless the queue says auto means black.
			if (queue != null && queue.IsColorCapable == false)
			{
				return false;
			}
			if (!m_isAnalyzed)
			{ // mode brut
				return HALJob?.IsColor == true;
			}
			var document = Document;
			if (document.BlackForced)
				return false;
			if (document.ColorFound)
				return true;

			if (document.ColorAuto && queue is PrinterQueue pq)
				return !pq.IsColorAutoMeansBlack;
			return false;
		}

		/// <summary>Returns true if the document is crowded: it has page with lot of text or images</summary>
		public bool IsCrowded
		{
			get
			{
				if (!m_isAnalyzed) return false;
				// Crowded when images cover more than a third of the total surface.
				return (Document.ImagesSurface * 3.0 > Document.TotalSurface);
			}
		}

		public bool IsDuplex => GetIsDuplex(null);

		public bool GetIsDuplex(IPrinterQueue queue = null)
		{
			if (queue == null) queue = Queue;
			if (!m_isAnalyzed)
			{ // mode brut
				// Before analysis, duplex also requires more logical pages than copies.
				return HALJob.IsDuplex == true && HALJob.LogicalPages > HALJob.NumCopies;
			}

			if (Document?.PostTransfoDuplex != true)
				return false;
			// A single-page document is never counted as duplex.
			if (Document.NbLogicalPages == 1 && Document.NbCopies >= 1)
				return false;

			return true;
		}

		// Equals to IsDuplex, but can be true even if the document is in simplex (used in case a duplex impression is possible)
		public bool CouldBeInDuplex => GetCouldBeInDuplex(null);

		public bool GetCouldBeInDuplex(IPrinterQueue queue = null)
		{
			if (queue == null) queue = Queue;
			if (!m_isAnalyzed || Document == null)
			{
				return false;
			}
			if (Document.Duplex) // JobDocument.Duplex == true <=> document is asking for duplex impression
			{
				return false;
			}
			// A single page can never be printed in duplex.
			if (Document.NbLogicalPages <= 1)
			{
				return false;
			}

			return ((queue != null) && (queue.IsDuplexCapable));
		}

		/// <summary>Returns true if the job has a staple</summary>
		public bool IsStapled
		{
			get
			{
				if (!m_isAnalyzed)
				{ // mode brut
					return HALJob?.IsStapled == true;
				}
				if (Document.Stapled == false)
				{ // Staple non détecté
					return false;
				}
				if (Document.NbPhysicalPages == 1)
				{ // Job à une seule page physique => pas de valeur utilisable par les règles!
					return false;
				}
				return true;
			}
		}

		/// <summary>Return true if the printed job is folded</summary>
		public bool IsFolded
		{
			get
			{
				if (m_isAnalyzed && Document.Folded)
				{ // Detection OK via parser!
					return true;
				}
				return HALJob?.IsFolded == true;
			}
		}

		/// <summary>Return true if the printed job is Econo</summary>
		public bool IsEconoMode
		{
			get
			{
				if (m_isAnalyzed && Document.EconoMode)
				{ // Detection OK via parser!
					return true;
				}
				return HALJob?.IsEconoMode == true;
			}
		}

		/// <summary>Return true if the printed job is High Quality</summary>
		public bool IsHighQuality
		{
			get
			{
				if (m_isAnalyzed && Document.HighQuality)
				{ // Detection OK via parser!
					return true;
				}
				return HALJob?.IsHighQuality == true;
			}
		}

		/// <summary>Returns true if the job allows a preview</summary>
		public bool IsPreviewable
		{
			get
			{
				if(!m_isAnalyzed)
				{ // mode brut
					return false;
				}

				if (Context.License?.IsPreviewEnabled != true)
					return false;

				if (!Context.ConfigPreview.GetBoolean("preview-enabled", true))
				{
					return false;
				}

				return Document.CanPreview && (State != JobState.Printing);
			}
		}

		/// <summary>Return true if the printed job has a separator page</summary>
		public bool HasSeparatorPage
		{
			get
			{
				IHALJob job = HALJob;
				return job != null && job.HasSeparatorPage == true;
			}
		}

		/// <summary>Returns true if this job is a shadow job</summary>
		public bool IsUnblocked { get; }

		/// <summary>Returns true if the job has been completely analyzed</summary>
		public bool IsAnalyzed => (m_isAnalyzed || IsDummy);
		public bool IsDummy { get; }

		/// <summary>Returns true if the job describes a spool file that is in an intermediate format (ie not understood by any typical printer)</summary>
		public bool IsIntermediateSpoolFormat => HALJob?.IsIntermediateSpoolFormat ?? false;

		/// <summary>Returns true if the job is stable or at least closed to stable (everything needed to spot the job is validated: uniqueid, title, location...)</summary>
		public bool IsStable { get; private set; }

		/// <summary>Returns true if the job is still spooling</summary>
		public bool IsSpooling => HALJob?.IsSpooling == true;

		/// <summary>Returns true if the job is printing</summary>
		public bool IsPrinting => HALJob?.IsPrinting == true;

		/// <summary>Returns true if the job is ready to be printed or printing but not finished yet</summary>
		public bool IsReady => HALJob?.IsReady == true;

		/// <summary>Returns true if an error occured on this job</summary>
		public bool IsError { get; set; }

		/// <summary>Returns true if the spooler reports an error on this job</summary>
		public bool IsWarning => HALJob?.IsError == true;

		/// <summary>Retourne true si le status indique BLOCKED_VIRTUAL ou UNBLOCKED_VIRTUAL</summary>
		public bool IsVirtual => HistoryStatusCode == DocumentStatusCode.BlockedVirtual || HistoryStatusCode == DocumentStatusCode.UnblockedVirtual;

		public bool IsResidual { get; set; }

		#endregion

		public bool IsNotifiedPrinting { get; set; }
		public bool IsNotifiedPrinted { get; set; }
		public bool IsNotifiedDeleted { get; set; }
		public bool IsNotifiedSpooled { get; set; }
		public bool IsNotifiedError { get; set; }


		public JobDeletionReason DeletionReason { get; private set; }


		#region The really ugly bit: Debug methods...

		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("SPL", "Job");

		/// <summary>Key of this job (hash computed from the job properties, or provided by the log entry)</summary>
		public string Key { get; private set; }

		#endregion

		#region Transformation Ticket ugliness

		public bool InIsColor { get; private set; }
		public FinishingModificationType ColorTransformation { get; set; }
		public int InLogicalPages
		{
			get
			{
				if (!m_isAnalyzed)
				{ // mode brut
					IHALJob job = HALJob;
					int logicalPages = job.LogicalPages;
					if (logicalPages != 0)
						return logicalPages;
					if (job.Size != 0)
						return 1;
					return 0;
				}

				return Document?.NbLogicalPages ?? 1;
			}
		}

		public int InColorPages => Document?.OriginalColorPages ?? ColorPages;

		internal bool CanUpdateInColumns { get; set; }
		public bool InIsDuplex { get; private set; }
		public FinishingModificationType DuplexTransformation { get; set; }
		public int InCopies { get; private set; }

		public FinishingModificationType CopiesTransformation { get; set; }
		public int CutPagesColorCount { get; set; }
		public int CutPagesMonoCount { get; set; }

		#endregion

		/// <summary>
		/// Uses LoggedTitle so that logs show the scrambled title when log scrambling is on; any
		/// exception is turned into an error string.
		/// </summary>
		public override string ToString()
		{
			var job = HALJob;
			var doc = Document;
			try
			{
				var sb = Text.StringBuilderCache.Acquire(256)
					.Append("Job[").Append(m_id).Append("]\"").Append(this.LoggedTitle).Append("\"(s=")
					.Append((job != null) ? job.Status.ToString() : "???");

				if (this.IsUnblocked)
				{
					sb.Append(", SHADOW");
				}

				if (!string.IsNullOrEmpty(m_previousId) && m_previousId != m_id)
				{
					sb.Append(", was Job[").Append(m_previousId).Append(']');
				}

				sb.Append(", prn='").Append(Printer?.Name ?? "?")
					.Append("', q=").Append(Queue?.Id ?? "?")
					.Append(", key=").Append(Key)
					.Append(", id=").Append(this.SpoolerSource).Append(':').Append(this.SpoolerId)
					.Append(", sz=").Append((job != null) ? job.Size.ToString() : "?")
					.Append(", app=").Append(Type);
				if (this.StatId > 0) sb.Append(", statId=").Append(this.StatId);

				if (job != null)
				{
					if (m_isAnalyzed)
					{
						sb.Append(", ANLZD, acc=").Append(Domain).Append('\\').Append(User);
						sb.Append(", pg=").Append(doc?.NbLogicalPages ?? job.LogicalPages).Append('(').Append(doc?.NbPhysicalPages ?? job.Sheets).Append(')');
						sb.Append(", sta=").Append(m_stationName);
						if (doc != null)
						{
							sb.Append(", ").Append(doc.CanPreview ? "[P]" : "");
							if (doc.BlackForced) sb.Append("[B!]");
							if (doc.ColorFound) sb.Append("[C!]");
							if (doc.ColorAuto) sb.Append("[C?]");
						}
						sb.Append(IsError ? "[E]" : "[OK]");
					}
					else
					{
						sb.Append(", WAIT, acc=").Append(job.User);
						sb.Append(", pg=").Append(job.LogicalPages).Append('(').Append(job.Sheets).Append(')');
						sb.Append(", sta=").Append(m_stationName);
						sb.Append(IsError ? ", [E]" : ",[>]");
					}
				}
				else
				{ // trop tard le job a disparu
					sb.Append(", DEL!,reason=").Append(DeletionReason.ToString());

					if (this.DeletedBy != null) sb.Append(", by=").Append(this.DeletedBy);
					if (this.DeletedByName != null) sb.Append(", name=").Append(this.DeletedByName);
				}

				if (DateUnblocked != DateTime.MaxValue)
				{
					sb.Append(", unbl=").Append(DateUnblocked.ToString("O"));
				}
				sb.Append(')');

				return Text.StringBuilderCache.GetStringAndRelease(sb);

			}
			catch (Exception e) when (!e.IsFatalError())
			{ //EXCEPTION AUTORISEE: toString ne doit jamais planter
				if (Sioux.IsWarning) Sioux.Warning("Caught internal exception in Job.ToString() for Job[" + m_id + "]: [" + e.GetType().Name + "] " + e.Message);
				return "Job[" + m_id + "](Internal Error: [" + e.GetType().Name + "] " + e.Message + ")";
			}
		}

		#region (derived from Print/Job/Archive.cs)

		/// <summary>Archive ce job</summary>
		/// <param name="title"></param>
		/// <param name="owner"></param>
		/// <param name="manager"></param>
		/// <param name="sticky"></param>
		/// <param name="locked"></param>
		/// <param name="expire"></param>
		/// <returns>Id of the archived document, or null</returns>
		public string Archive(string title, Token owner, Token manager, bool sticky, bool locked, DateTime expire)
		{
			// Dummy jobs count as analyzed here.
			if (!this.IsAnalyzed)
			{
				throw new InvalidOperationException("Impossible d'archiver le job car il n'est pas encore analysé");
			}
			LocalArchiveAgent archiver = Context.Archives;
			if(archiver == null)
				throw new InvalidOperationException("Cannot archive print job, because this feature is not enabled, or has not been initialized properly.");

			if (Sioux.IsVerbose)
				Sioux.Verbose($"Archiving Job[{m_id}] owned by {(owner==null? "$GLOBAL" :owner.Account)} for {(manager==null ? "$GLOBAL" :manager.Account)} as '{title}' ({(sticky ? "STICKY" : "TEMP")},{(locked ? "LOCKED" : "UNLOCKED")},expires:{expire:s})");

			IHALArchive newDoc = archiver.Archive(this, title, owner, manager, sticky, locked, expire);

			if (newDoc == null)
			{
				return null;
			}
			if (Sioux.IsInfo)
				Sioux.Info("Job[" + this.JobId + "] has been archived as #" + newDoc.Id + " in " + newDoc.Path);
			return newDoc.Id;
		}

		#endregion

		#region WesAccounting (derived from Print/Queue/WesAccounting.cs)

		/// <summary>
		/// Queues that are not JobQueue default to WES accounting. A station or IP exception turns
		/// it off for this job.
		/// </summary>
		private bool UseWesAccounting(IPrinterQueue queue)
		{
			if (!(queue is JobQueue q))
				return true; // default

			if (q.UseWesAccounting)
			{
				if (WesAccountingHelper.IsStationException(Context, this.StationName)) return false;
				if (WesAccountingHelper.IsIpException(Context, this.StationIP)) return false;
				return true;
			}

			return false;
		}

		private bool IsSpoolTransformationEnabled(PrinterQueue queue)
		{
			return queue.IsSpoolTransformationEnabled;
		}

		private bool CanInsertAccountingToken(PrinterQueue queue)
		{
			// The comparison is case-insensitive through the lower-invariant brand name; only one
			// brand returns true.
			string brand = queue.Brand?.ToLowerInvariant();

			return brand switch
			{
				"xerox" => true,
				_ => false
			};
		}
		#endregion

		#region IPP...
		private string m_preauthKey;

		/// <summary>
		/// Built on first use as "&lt;queue id&gt;_&lt;job id&gt;" unless the log entry supplied
		/// one; it needs a queue.
		/// </summary>
		public string PreAuthorizationKey => m_preauthKey ?? (m_preauthKey = QueueId + "_" + JobId);
		#endregion
		public virtual void FillIppAttributes(IppJobAttributes attributes, IIppServerEndpoint endpoint, IppAttributeFilter filter)
		{
			if (filter.ShouldInclude("job-name"))
			{
				attributes.JobName = this.Title;
			}
			if (filter.ShouldInclude("job-originating-user-name"))
			{
				// "unknown" when the job has no token.
				attributes.JobOriginatingUserName = this.Token?.Account ?? "unknown";
			}
			if (filter.ShouldInclude("job-state-message"))
			{
				attributes.JobStateMessage = this.StatusMessage;
			}

			// Processed and Shadowed both map to pending-held; OldVersion, which deletion sets,
			// maps to cancelled.
			switch (State)
			{
				case JobState.Loaded:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.Pending;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "job-incoming" };
					}
					break;

				case JobState.Stable:
				case JobState.Analyzing:
				case JobState.Analyzed:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.Pending;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "job-interpreting" };
					}
					break;

				case JobState.Processed:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.PendingHeld;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "job-interpreting" };
					}
					break;

				case JobState.Shadowed:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.PendingHeld;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "job-queued" };
					}
					break;

				case JobState.Printing:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.Processing;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "job-outgoing" };
					}
					break;

				case JobState.Failed:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.ProcessingStopped;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "submission-interrupted" };
					}
					break;

				case JobState.Printed:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.Completed;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "queued-in-device" };
					}
					break;

				case JobState.OldVersion:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = IppJobState.Cancelled;
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "none" };
					}
					break;

				default:
					if (filter.ShouldInclude("job-state"))
					{
						attributes.JobState = default(IppJobState);
					}
					if (filter.ShouldInclude("job-state-reasons"))
					{
						attributes.JobStateReasons = new[] { "none" };
					}
					break;
			}

			if (filter.ShouldInclude("job-k-octets"))
			{
				// Rounded up to whole KiB: 1 byte gives 1, 1025 bytes give 2, and 0 stays 0.
				attributes.JobKOctets = this.Size != 0 ? (int)Math.Ceiling(this.Size / 1024.0) : 0;
			}
			if (filter.ShouldInclude("job-pages"))
			{
				attributes.JobPages = this.LogicalPages;
			}

			if (filter.ShouldInclude("job-uuid"))
			{
				attributes.JobUuid = new Uri("uuid:" + this.JobId);
			}
			if (filter.ShouldInclude("number-of-documents"))
			{
				attributes.NumberOfDocuments = 1;
			}
			if (filter.ShouldInclude("copies"))
			{
				attributes.Copies = this.Copies;
			}
			if (filter.ShouldInclude("sides"))
			{
				attributes.Sides = IsDuplex ? "two-sided-long-edge" : "one-sided";
			}
			// All "time-at-*" values are measured from Context.ServiceStartedAt.
			var v5Beta = Context.ServiceStartedAt;
			if (filter.ShouldInclude("date-time-at-creation"))
			{
				attributes.DateTimeAtCreation = this.Date;
			}
			if (filter.ShouldInclude("time-at-creation"))
			{
				// in seconds since srv start
				attributes.TimeAtCreation = IppInteger.ToTime(this.Date - v5Beta);
			}
			if (filter.ShouldInclude("date-time-at-processing"))
			{
				// Processing times exist only for released jobs; otherwise they are null.
				attributes.DateTimeAtProcessing = IsUnblocked ? this.DateUnblocked : null;
			}
			if (filter.ShouldInclude("time-at-processing"))
			{
				// in seconds since srv start
				attributes.TimeAtProcessing = IsUnblocked ? IppInteger.ToTime(this.DateUnblocked - v5Beta) : null;
			}
			if (filter.ShouldInclude("job-printer-up-time"))
			{
				attributes.JobPrinterUpTime = IppInteger.ToTime(DateTime.Now - v5Beta);
			}
		}
	}
}
