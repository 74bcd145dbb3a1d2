/*
 * Writes per-device text trace files and keeps one shared LegacyLogger per device id in a static
 * registry. GetLogger returns or creates the instance, then applies level, clock and root path.
 * The level methods filter against Level; the private Trace formats a SiouxLogEvent through
 * SiouxLog and appends it, while RawTrace appends the message as is. Each write picks its file
 * from RootPath and the clock's UTC date, rotating across numbered files per day, and appends
 * under the instance's file lock so writes on one instance do not interleave.
 */
namespace Renvolia.Diagnostics
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Diagnostics.Contracts;
	using System.IO;
	using System.Threading;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Tools;
	using NodaTime;

	[Obsolete("This class is not thread-safe and should not be used anymore. Please consider using Renvolia.Diagnostics.Logging.ILogger or Serilog.ILogger instead.")]
	public sealed class LegacyLogger
	{

		#region Static

		private const string ROOT_DIR = "Wes_Traces";
		/// <summary>
		/// Rotation limits used by GetCurrentFileName: a day's file is reused while its length is
		/// at most 20971520 bytes, across suffixes 0 to 3.
		/// </summary>
		private const int DEFAULT_MAX_FILE_SIZE_BYTE = 20971520;
		private const int DEFAULT_MAX_NB_FILES_PER_DAY = 4;

		/// <summary>
		/// Keyed case-insensitively, so "Dev1" and "DEV1" share one logger; guarded by
		/// s_loggersLock.
		/// </summary>
		private static Dictionary<string, LegacyLogger> s_loggers;
		private static object s_loggersLock;

		static LegacyLogger()
		{
			s_loggersLock = new object();
			s_loggers = new Dictionary<string, LegacyLogger>(StringComparer.OrdinalIgnoreCase);

			// Prefers a mapped "logs" path variable and otherwise maps "logs" directly.
			if (!PathEnv.TryGetMappedPathVariable("logs", out string logPath))
			{
				logPath = PathEnv.MapPath("logs");
			}

			LogRootPath = Path.Combine(logPath, ROOT_DIR);
		}

		/// <summary>
		/// Only loggers whose RootPath has not been read yet see a change here, because RootPath
		/// caches its combined value.
		/// </summary>
		public static string LogRootPath { [Pure] get; set; }

		/// <summary>
		/// Only lookup and insertion run under the lock; level, clock and path are applied on every
		/// call. Level is always overwritten, so GetLogger("dev1") after GetLogger("dev1",
		/// SiouxLevel.Debug) resets the shared logger to Info, while a null clock or empty path
		/// keeps the current one.
		/// </summary>
		public static LegacyLogger GetLogger(string deviceId, SiouxLevel level = SiouxLevel.Info, string path = null, IClock clock = null)
		{
			LegacyLogger log;
			lock (s_loggersLock)
			{
				if (!s_loggers.TryGetValue(deviceId, out log))
				{
					log = new LegacyLogger(deviceId);
					s_loggers[deviceId] = log;
				}
			}
			log.Level = level;
			if (clock != null) log.Clock = clock;
			if (!string.IsNullOrEmpty(path)) log.RootPath = path;
			return log;
		}

		/// <summary>
		/// Recurses up to the first existing ancestor, then creates the missing directories on the
		/// way back down.
		/// </summary>
		public static bool MakeSureDirExists(string path)
		{
			if (Directory.Exists(path))
				return true;

			// Create the parent Dir first
			if (!MakeSureDirExists(Path.GetDirectoryName(path)))
				return false;

			Directory.CreateDirectory(path);
			return true;
		}

		#endregion


		#region Private Properties...

		public string DeviceId { get; }
		private object m_fileLock = new object();
		private IClock m_clock;
		private string m_rootPath;
		/// <summary>
		/// Stored as an int so the Level setter can swap it with Interlocked.Exchange.
		/// </summary>
		public int m_level;

		#endregion

		public IClock Clock
		{
			get => m_clock;
			private set
			{
				// A null clock is ignored and the previous clock stays.
				if (value is null) return;
				Interlocked.Exchange(ref m_clock, value);
			}
		}

		public string RootPath
		{
			// Combined from LogRootPath and DeviceId on first read and cached; a path given to
			// GetLogger replaces it.
			[Pure] get => string.IsNullOrEmpty(m_rootPath) ? (m_rootPath = Path.Combine(LogRootPath, DeviceId)) : m_rootPath;
			private set => Interlocked.Exchange(ref m_rootPath, value);
		}

		public SiouxLevel Level
		{
			get => (SiouxLevel) m_level;
			private set => Interlocked.Exchange(ref m_level, (int) value);
		}

		#region Public Properties...

		/// <summary>
		/// Lower SiouxLevel values are more verbose: each flag is true when Level is at or below
		/// that level, so Level Info enables Info through Fatal but not Verbose.
		/// </summary>
		public bool IsProfile => Level <= SiouxLevel.Profile;

		public bool IsDebug => Level <= SiouxLevel.Debug;

		public bool IsVerbose => Level <= SiouxLevel.Verbose;

		public bool IsInfo => Level <= SiouxLevel.Info;

		public bool IsWarning => Level <= SiouxLevel.Warning;

		public bool IsError => Level <= SiouxLevel.Error;

		public bool IsFatal => Level <= SiouxLevel.Fatal;

		#endregion

		#region Constructors...

		private LegacyLogger(string deviceId, IClock clock = null)
		{
			this.DeviceId = deviceId;
			this.Clock = clock ?? SystemClock.Instance;
		}

		#endregion

		#region Methods...

		public bool CanTrace(SiouxLevel level)
		{
			return Level <= level;
		}

		public void Profile(string message)
		{
			if (!IsProfile) return;
			Trace(LogLevel.Profile, "  ~~~~~", message, null, null);
		}

		public void Debug(string message)
		{
			if (!IsDebug) return;
			Trace(LogLevel.Trace, "  =====", message, null, null);
		}

		public void Verbose(string message)
		{
			if (!IsVerbose) return;
			Trace(LogLevel.Debug, "  TRACE", message, null, null);
		}

		public void Info(string message)
		{
			if (!IsInfo) return;
			Trace(LogLevel.Information, "  INFO ", message, null, null);
		}

		/// <summary>
		/// The bytes are appended raw after the formatted intro line.
		/// </summary>
		public void Info(string introMessage, byte[] content)
		{
			if (!IsInfo) return;
			Trace(LogLevel.Information, "  INFO ", introMessage, null, content);
		}

		public void Warning(string message)
		{
			Warning(message, null);
		}

		public void Error(string message)
		{
			Error(message, null);
		}

		public void Fatal(string message)
		{
			Fatal(message, null);
		}

		public void Profile(string format, object[] args)
		{
			if (!IsProfile) return;
			Trace(LogLevel.Profile, "  ~~~~~", string.Format(format, args), null, null);
		}

		public void Debug(string format, object[] args)
		{
			if (!IsDebug) return;
			Trace(LogLevel.Trace, "  =====", string.Format(format, args), null, null);
		}

		public void Verbose(string format, object[] args)
		{
			if (!IsVerbose) return;
			Trace(LogLevel.Debug, "  TRACE", string.Format(format, args), null, null);
		}

		public void Info(string format, object[] args)
		{
			if (!IsInfo) return;
			Trace(LogLevel.Information, "  INFO ", string.Format(format, args), null, null);
		}

		public void Warning(string message, Exception error)
		{
			if (!IsWarning) return;
			string suffix = error != null ? SiouxLog.FormatExceptionStackTrace(error) : null;
			Trace(LogLevel.Warning, "! WARN ", message, suffix, null);
		}

		public void Error(string message, Exception error)
		{
			if (!IsError) return;
			string suffix = error != null ? SiouxLog.FormatExceptionStackTrace(error) : null;
			Trace(LogLevel.Error, "* ERROR", message, suffix, null);
		}

		public void Fatal(string message, Exception error)
		{
			if (!IsFatal) return;
			string suffix = error != null ? SiouxLog.FormatExceptionStackTrace(error) : null;
			Trace(LogLevel.Critical, "**FATAL", message, suffix, null);
		}

		/// <summary>
		/// Uses the same marker and LogLevel as the dedicated methods, so Debug maps to
		/// LogLevel.Trace and Verbose to LogLevel.Debug; None and any unlisted value write nothing.
		/// </summary>
		public void Trace(SiouxLevel level, string message)
		{
			if (level == SiouxLevel.None || Level > level) return;

			string code;
			LogLevel build;
			switch (level)
			{
				case SiouxLevel.Profile:
					code = "  ~~~~~";
					build = LogLevel.Profile;
					break;
				case SiouxLevel.Debug:
					code = "  =====";
					build = LogLevel.Trace;
					break;
				case SiouxLevel.Verbose:
					code = "  TRACE";
					build = LogLevel.Debug;
					break;
				case SiouxLevel.Info:
					code = "  INFO ";
					build = LogLevel.Information;
					break;
				case SiouxLevel.Warning:
					code = "! WARN ";
					build = LogLevel.Warning;
					break;
				case SiouxLevel.Fatal:
					code = "**FATAL";
					build = LogLevel.Critical;
					break;
				case SiouxLevel.Error:
					code = "* ERROR";
					build = LogLevel.Error;
					break;
				default:
					return;
			}
			Trace(build, code, message, null, null);
		}

		/// <summary>
		/// No timestamp or level marker is added; a non-empty logType selects a separate file named
		/// with that type.
		/// </summary>
		public void RawTrace(SiouxLevel level, string message, string logType = null)
		{
			if (level == SiouxLevel.None || Level > level) return;

			string filePath = GetCurrentFileName(this.DeviceId, logType);
			if (string.IsNullOrEmpty(filePath)) return;

			lock (m_fileLock)
			{
				using (var fs = File.Open(filePath, FileMode.Append))
				using (var w = new StreamWriter(fs))
				{
					w.WriteLine(message);
					w.Flush();
				}
			}
		}

		/// <summary>
		/// The entry time comes from DateTimeOffset.Now while the file name comes from Clock, so a
		/// custom clock changes only which file is written.
		/// </summary>
		private void Trace(LogLevel level, string code, string message, string suffix, byte[] content = null)
		{
			string filePath = GetCurrentFileName(this.DeviceId);
			if (string.IsNullOrEmpty(filePath)) return;

			// The thread name, or "#" plus the managed id when unnamed, is included only when
			// SiouxLog.TraceThread is set.
			var thread = SiouxLog.TraceThread ? Thread.CurrentThread : null;
			string threadName = thread != null ? (thread.Name ?? "#" + thread.ManagedThreadId) : null;
			var e = new SiouxLogEvent(
				DateTimeOffset.Now,
				level,
				code,
				threadName,
				null,
				message,
				suffix);

			string msg = SiouxLog.FormatTraceMessage(in e);

			lock (m_fileLock)
			{
				using (var fs = File.Open(filePath, FileMode.Append))
				using (var w = new StreamWriter(fs))
				{
					w.WriteLine(msg);
					w.Flush();
					// The writer is flushed first so the text line reaches the stream before the
					// raw bytes.
					if (content != null)
					{
						fs.Write(content, 0, content.Length);
					}
				}
			}
		}

		/// <summary>
		/// Builds "&lt;utc yyyy-MM-dd&gt;-[logType-]elmtId-N.log" under RootPath, or returns null
		/// when the directory cannot be ensured.
		/// </summary>
		private string GetCurrentFileName(string elmtId, string logType = null)
		{
			string dirPath = RootPath;

			Instant utcNow = Clock.GetCurrentInstant();
			string fileName;
			if (string.IsNullOrEmpty(logType))
			{
				fileName = utcNow.ToString("yyyy-MM-dd", null) + "-" + elmtId + "-";
			}
			else
			{
				fileName = utcNow.ToString("yyyy-MM-dd", null) + "-" + logType + "-" + elmtId + "-";
			}
			string tmp = Path.Combine(dirPath, fileName);

			if (!MakeSureDirExists(dirPath))
			{
				return null;
			}

			string fullFileName;

			for (int i = 0; i < DEFAULT_MAX_NB_FILES_PER_DAY; ++i)
			{
				fullFileName = tmp + i + ".log";
				FileInfo file = new FileInfo(fullFileName);
				// The size is checked before writing, so a file at or just under the limit is
				// still chosen and can end slightly larger.
				if (!file.Exists || file.Length <= DEFAULT_MAX_FILE_SIZE_BYTE) // DEVNOTE: file.Length VERY SLOW !!!!
				{
					return fullFileName;
				}
			}

			// All four files are over the limit, so file 0 is deleted and reused: with -0 to -3
			// full, the next write goes to a fresh -0.log.
			fullFileName = tmp + 0 + ".log";
			File.Delete(fullFileName);
			return fullFileName;
		}

		#endregion

	}

}
