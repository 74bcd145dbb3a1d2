/*
 * A static tracing facade that turns each log entry into one padded text line and sends it to
 * System.Diagnostics.Trace, optionally to stdout and stderr (optionally colored), and to the
 * SiouxTrace instance through Publish. Warnings, errors and fatals can also go to a Windows event
 * log. Settings are read once in the static constructor from config keys, and the global level is
 * cached in boolean flags that callers test before building messages. SiouxLogProvider adapts
 * ILogProvider and ILogSink to the same InternalTrace path and shares one LogLevelContainer with
 * SiouxLog, so a level change reaches the Loggers it creates. An extension method registers that
 * provider in a service collection.
 */
namespace Renvolia.Diagnostics
{
	using System;
	using System.Configuration;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Runtime.Versioning;
	using System.Text;
	using System.Text.RegularExpressions;
	using Renvolia.IO.Hashing;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using SD = System.Diagnostics;

	/// <summary>SiouxLog, the minimalistic tracing library that follows you everywhere</summary>
	[PublicAPI]
	public static class SiouxLog
	{
		#region Prefixes...

		/// <summary>
		/// Every prefix is exactly 7 characters wide, so the level column lines up in every
		/// formatted line. A leading '!' or '*' marks warnings and worse.
		/// </summary>
		internal const string PREFIX_AUDIT = "? AUDIT";
		internal const string PREFIX_PROF = "  ~~~~~";
		internal const string PREFIX_DEBUG = "  =====";
		internal const string PREFIX_TRACE = "  TRACE";
		internal const string PREFIX_INFO = "  INFO ";
		internal const string PREFIX_WARN = "! WARN ";
		internal const string PREFIX_ERROR = "* ERROR";
		internal const string PREFIX_FATAL = "**FATAL";
		internal const string PREFIX_ASSRT = "*!ASSRT";

		#endregion

		#region Private fields...

		/// <summary>
		/// Joins the kept stack trace lines, so each continuation line starts with "&gt; " under
		/// the entry it belongs to.
		/// </summary>
		internal static readonly string EXCEPTION_NEWLINE = Environment.NewLine + "> ";
		/// <summary>
		/// Defaults to Info. RefreshLevelCache sets a flag when this value is at or below that
		/// flag's level, so lower values trace more.
		/// </summary>
		internal static LogLevel s_traceLevel = LogLevel.Info;

		/// <summary>
		/// Static field initializers run in textual order before the static constructor, so
		/// LevelBox is built from the value s_traceLevel holds here, and the static constructor
		/// hands it the level read from settings; s_traceLevel must stay declared above this line.
		/// </summary>
		private static LogLevelContainer LevelBox { get; } = new LogLevelContainer(s_traceLevel);

		/// <summary>
		/// Built on the same LevelBox, so the LevelBox.SetValue call in SetGlobalLevel is seen by
		/// every Logger this provider creates.
		/// </summary>
		public static SiouxLogProvider Provider { get; } = new SiouxLogProvider(LevelBox);

		/// <summary>
		/// Stays null until SetEventLog is called. While it is null, EventLog returns without
		/// writing anything.
		/// </summary>
		internal static SD.EventLog s_eventLog;
		private static bool s_traceTime = true;
		private static bool s_traceShortTime;
		private static bool s_traceThread = true;
		private static bool s_traceTaskId = true;
		private static bool s_traceConsole;
		private static bool s_traceConsoleErr;
		private static bool s_traceConsoleInColor;

		/// <summary>
		/// These flags mirror s_traceLevel and are recomputed by RefreshLevelCache. Their initial
		/// values match the Info default. s_isAudit is separate from the level and is changed only
		/// by the traceAudit setting or AuditEnabled.
		/// </summary>
		internal static bool s_isProfile;
		internal static bool s_isDebug;
		internal static bool s_isVerbose;
		internal static bool s_isInfo = true;
		internal static bool s_isWarning = true;
		internal static bool s_isError = true;
		internal static bool s_isFatal = true;
		internal static bool s_isAudit = true;

		static SiouxLog()
		{
			// traceLevel holds the integer value of a SiouxLevel, which is mapped to a LogLevel.
			// It must be one of the members that MapLogLevel accepts.
			if (SiouxTrace.IsConfigPresent("traceLevel"))
			{
				s_traceLevel = MapLogLevel((SiouxLevel) StringConverters.ToInt32(SiouxTrace.ReadConfigString("traceLevel"), 0));
				LevelBox.SetValue(s_traceLevel);
			}
			// Runs whether or not traceLevel was configured, so the cached flags always match
			// s_traceLevel after initialization.
			RefreshLevelCache();

			// Each setting overrides its field default only when its key is present.
			if (SiouxTrace.IsConfigPresent("traceTime")) s_traceTime = SiouxTrace.ReadConfigBool("traceTime");
			if (SiouxTrace.IsConfigPresent("traceShortTime")) s_traceShortTime = SiouxTrace.ReadConfigBool("traceShortTime");

			if (SiouxTrace.IsConfigPresent("traceConsole")) s_traceConsole = SiouxTrace.ReadConfigBool("traceConsole");
			if (SiouxTrace.IsConfigPresent("traceConsoleError")) s_traceConsoleErr = SiouxTrace.ReadConfigBool("traceConsoleError");
			if (SiouxTrace.IsConfigPresent("traceConsoleInColor")) s_traceConsoleInColor = SiouxTrace.ReadConfigBool("traceConsoleInColor");

			if (SiouxTrace.IsConfigPresent("traceAudit")) s_isAudit = SiouxTrace.ReadConfigBool("traceAudit");
		}

		public static bool TraceConsole
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_traceConsole;
			set => s_traceConsole = value;
		}

		public static bool TraceConsoleError
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_traceConsoleErr;
			set => s_traceConsoleErr = value;
		}

		public static bool TraceConsoleInColor
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_traceConsoleInColor;
			set => s_traceConsoleInColor = value;
		}

		public static bool TraceTime
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_traceTime;
			set => s_traceTime = value;
		}

		public static bool TraceShortTime
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_traceShortTime;
			set => s_traceShortTime = value;
		}

		public static bool TraceThread
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_traceThread;
			set => s_traceThread = value;
		}

		public static bool TraceTaskId
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_traceTaskId;
			set => s_traceTaskId = value;
		}

		private static bool s_noHeaders;

		public static bool NoHeaders
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_noHeaders;
			set => s_noHeaders = value;
		}

		public static bool IsDebug => s_isDebug;

		public static bool IsVerbose => s_isVerbose;

		public static bool IsInfo => s_isInfo;

		public static bool IsWarning => s_isWarning;

		public static bool IsError => s_isError;

		public static bool IsFatal => s_isFatal;

		public static bool AuditEnabled
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_isAudit;
			set => s_isAudit = value;
		}

		/// <summary>
		/// There is no setter. This flag changes only through the global level.
		/// </summary>
		public static bool IsProfile
		{
			[TargetedPatchingOptOut("Performance Critical")]
			get => s_isProfile;
		}

		#endregion

		#region Event Log...

		public static void SetEventLog(SD.EventLog log)
		{
			s_eventLog = log;
		}

		#endregion

		#region TraceLevel...

		public static SiouxLevel TraceLevel
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance Critical")]
			get => MapLogLevel(s_traceLevel);
			// The setter always announces the change, because it passes silent: false.
			set { SetGlobalLevel(MapLogLevel(value), silent: false); }
		}

		public static void SetGlobalLevel(LogLevel level, bool silent = false)
		{ //NOTE: pas de lock, donc pas 100% safe, mais ce n'est pas grave...

			// Setting the same level again returns early, so the config is not rewritten and no
			// announcement line is written.
			if (level == s_traceLevel) return;

			s_traceLevel = level;
			LevelBox.SetValue(level);
			RefreshLevelCache();

			try
			{
				// Writes the new level back to AppSettings as its SiouxLevel integer, the form the
				// static constructor reads. A NotSupportedException from this write is ignored,
				// and the in-memory level change still stands.
				ConfigurationManager.AppSettings["traceLevel"] = ((int)MapLogLevel(level)).ToString();
			}
			catch (NotSupportedException)
			{
			}

			// Switching to None writes no announcement. Other levels write one line to Trace and
			// to each enabled console, colored as a None message.
			if (!silent && level < LogLevel.None)
			{
				string line = "# Switching to trace level " + level.ToString();
				SD.Trace.WriteLine(line);
				if (s_traceConsole) WriteToStdOut(LogLevel.None, line);
				if (s_traceConsoleErr) WriteToStdErr(LogLevel.None, line);
			}
		}

		/// <summary>
		/// Any SiouxLevel value outside the eight listed members throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static LogLevel MapLogLevel(SiouxLevel level)
		{
			switch (level)
			{
				case SiouxLevel.Profile: return LogLevelContainer.LEVEL_PROFILE;
				case SiouxLevel.Debug: return LogLevel.Debug;
				case SiouxLevel.Verbose: return LogLevel.Trace;
				case SiouxLevel.Info: return LogLevel.Info;
				case SiouxLevel.Warning: return LogLevel.Warning;
				case SiouxLevel.Error: return LogLevel.Error;
				case SiouxLevel.Fatal: return LogLevel.Fatal;
				case SiouxLevel.None: return LogLevel.None;
				default: throw new ArgumentOutOfRangeException(nameof(level), level, "Unsupported trace log level");
			}
		}

		/// <summary>
		/// The inverse of the overload above, so mapping a supported value there and back returns
		/// the same value.
		/// </summary>
		public static SiouxLevel MapLogLevel(LogLevel level)
		{
			switch (level)
			{
				case LogLevelContainer.LEVEL_PROFILE: return SiouxLevel.Profile;
				case LogLevel.Debug: return SiouxLevel.Debug;
				case LogLevel.Trace: return SiouxLevel.Verbose;
				case LogLevel.Info: return SiouxLevel.Info;
				case LogLevel.Warning: return SiouxLevel.Warning;
				case LogLevel.Error: return SiouxLevel.Error;
				case LogLevel.Fatal: return SiouxLevel.Fatal;
				case LogLevel.None: return SiouxLevel.None;
				default: throw new ArgumentOutOfRangeException(nameof(level), level, "Unsupported trace log level");
			}
		}

		internal static void Audit(string module, string message)
		{
			// Traced at Info level with the AUDIT prefix. No level flag or s_isAudit is tested
			// here.
			InternalTrace(LogLevel.Info, PREFIX_AUDIT, module, message, null);
		}

		/// <summary>
		/// A null exception gives a null suffix, so only the message line is traced. The event id
		/// comes from the module name, and any failure is swallowed.
		/// </summary>
		internal static void Warning(string module, string message, Exception e, bool writeToEventLog)
		{
			try
			{
				InternalTrace(LogLevel.Warning, PREFIX_WARN, module, message, FormatExceptionStackTrace(e));
				if (writeToEventLog)
				{
					EventLog(message, e, SD.EventLogEntryType.Warning, MakeEventIdFromPrefix(module), 0);
				}
			}
			catch { }
		}

		internal static void Error(string module, string message, Exception e, bool writeToEventLog)
		{
			try
			{
				InternalTrace(LogLevel.Error, PREFIX_ERROR, module, message, FormatExceptionStackTrace(e));
				if (writeToEventLog)
				{
					EventLog(message, e, SD.EventLogEntryType.Error, MakeEventIdFromPrefix(module), 0);
				}
			}
			catch { }
		}

		internal static void Fatal(string module, string message, Exception e)
		{
			try
			{
				// Unlike Warning and Error, this always tries the event log. That call still does
				// nothing while no event log is set.
				InternalTrace(LogLevel.Fatal, PREFIX_FATAL, module, message, FormatExceptionStackTrace(e));
				// make sure this is logged to the eventlog
				EventLog(message, e, SD.EventLogEntryType.Error, MakeEventIdFromPrefix(module), 0);
			}
			catch { }
		}

		/// <summary>Créer un hashcode 32 bits à partir du prefix de module (utilisé pour marquer les events)</summary>
		public static int MakeEventIdFromPrefix(string prefix)
		{
			// A null or empty prefix gives event id 0.
			if (string.IsNullOrEmpty(prefix)) return 0;

			// The hash ignores case, so "Db" and "DB" get the same id. For example, a hash whose
			// remainder modulo 9000 is 1234 gives id 2234.
			int eventId = 1000 + (int)(Fnv1Hash32.FromString(prefix, caseSensitive: false) % 9000);

			return eventId;
		}

		public static void EventLog(string message, SD.EventLogEntryType type)
		{
			// Writes with no exception text and with event id 0 and category 0.
			EventLog(message, null, type, 0, 0);
		}

		public static void EventLog(string message, Exception e, SD.EventLogEntryType type, int eventId, short category = 0)
		{
			if (s_eventLog == null) return;

			try
			{
				if (e != null)
				{ // message d'erreur + stacktrace
					var thread = System.Threading.Thread.CurrentThread;
					// Appends the thread name, or "#" plus the managed thread id when the thread
					// has no name, then a blank line and the full exception text.
					message = message + " [Thread: " + (thread.Name ?? "#" + thread.ManagedThreadId) + "]\r\n\r\n" + e.ToString();
				}

				s_eventLog.WriteEntry(message, type, eventId, category);
			}
			catch
			{
			}
		}

		#endregion

		#region Private Helpers...

		private static void RefreshLevelCache()
		{
			// For example, with the level at Warning, only s_isWarning, s_isError and s_isFatal
			// end up true, given the order that these comparisons rely on.
			s_isProfile = s_traceLevel <= LogLevelContainer.LEVEL_PROFILE;
			s_isDebug = s_traceLevel <= LogLevel.Debug;
			s_isVerbose = s_traceLevel <= LogLevel.Trace;
			s_isInfo = s_traceLevel <= LogLevel.Info;
			s_isWarning = s_traceLevel <= LogLevel.Warning;
			s_isError = s_traceLevel <= LogLevel.Error;
			s_isFatal = s_traceLevel <= LogLevel.Fatal;
		}

		/// <summary>
		/// Index n holds n spaces, for n from 0 to 32. Padding can then pick a prebuilt string
		/// without allocating, which is why FormatTraceMessage caps padding at 32.
		/// </summary>
		private static readonly string[] s_whiteSpaces =
		{
			"",
			" ",
			"  ",
			"   ",
			"    ",
			"     ",
			"      ",
			"       ",
			"        ",
			"         ",
			"          ",
			"           ",
			"            ",
			"             ",
			"              ",
			"               ",
			"                ",
			"                 ",
			"                  ",
			"                   ",
			"                    ",
			"                     ",
			"                      ",
			"                       ",
			"                        ",
			"                         ",
			"                          ",
			"                           ",
			"                            ",
			"                             ",
			"                              ",
			"                               ",
			"                                "
		};

		/// <summary>
		/// Split uses each newline character on its own. With RemoveEmptyEntries, a "\r\n" pair
		/// therefore gives no empty lines.
		/// </summary>
		private static readonly char[] s_eol = Environment.NewLine.ToCharArray();

		#endregion

		#region InternalTrace...

		/// <summary>
		/// Builds the thread label and the event, formats the line, then writes it to every output.
		/// It never tests the level, so callers must check the cached flags first. Any exception is
		/// swallowed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InternalTrace(LogLevel level, [NotNull] string code, string module, string message, string suffix = null)
		{
			try
			{
				// Thread

				var thread = s_traceThread ? System.Threading.Thread.CurrentThread : null;
				string threadName = null;
				if (thread != null)
				{
					if (s_traceTaskId)
					{ //note: cannot use CurrentTask.Id directly, as it could ask to create a new Task !
					  // see https://connect.microsoft.com/VisualStudio/feedback/details/729426/task-currenttask-should-be-renamed-currenttaskifexists
						var taskId = System.Threading.Tasks.Task.CurrentId;
						if (taskId != null)
						{ // on inclus l'id de la Task.CurrentTask uniquement s'il a deja été créé. Le PFX va assigner de manière "paresseuse" des ids au fur et à mesure...
							// For example, task 5 running on an unnamed thread with id 12 gives
							// "T5|#12". Outside a task, the label is only the thread part.
							threadName = "T" + StringConverters.ToString(taskId.Value) + "|";
						}
					}
					// When no task id was added, threadName is still null here, and concatenating
					// with null leaves just the thread part.
					threadName += thread.Name ?? ("#" + StringConverters.ToString(thread.ManagedThreadId));
				}

				// The timestamp is taken here, when the entry is traced.
				var evt = new SiouxLogEvent(DateTimeOffset.Now, level, code, threadName, module, message, suffix);
				string txt = FormatTraceMessage(in evt);

				// "trace" output (the first line creates the file tracer, which must listen before it is traced)

				var tracer = SiouxTrace.Instance;
				SD.Trace.WriteLine(txt);

				// console

				if (s_traceConsole) WriteToStdOut(level, txt);
				if (s_traceConsoleErr) WriteToStdErr(level, txt);

				// log

				tracer.Publish(in evt);
			}
			catch
			{ // failed ? do not crash anyway
			}
		}

		#endregion

		#region Exceptions...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string FormatExceptionStackTrace(Exception e)
		{
			// A null exception gives a null suffix, so FormatTraceMessage appends nothing after
			// the message.
			if (e == null) return null;

			return FormatExceptionStackTraceInternal(e);
		}

		private static string FormatExceptionStackTraceInternal(Exception e)
		{
			e = e.UnwrapIfAggregate();

			// RemoveEmptyEntries makes every kept line non-empty, so the line[0] check below
			// always has a character to read.
			string[] lines = e.ToString().Split(s_eol, StringSplitOptions.RemoveEmptyEntries);
			// The leading newline starts the stack trace on its own line, after the closing quote
			// of the message.
			lines[0] = "\r\n# Error: " + lines[0];

			// When the rethrow separator appears, in its English or French wording, that line is
			// dropped. The awaiter frames that follow it are skipped until the first other line,
			// which resets skipLine. afterRethrow stays set, so async frames after the first
			// rethrow are shortened. Kept lines are compacted to the front of the array, and count
			// tracks how many there are.
			bool afterRethrow = false;
			bool skipLine = false;
			int count = 0;
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				if (line[0] == '-')
				{
					if (line == "--- End of stack trace from previous location where exception was thrown ---"
						|| line == "--- Fin de la trace de la pile à partir de l'emplacement précédent au niveau duquel l'exception a été levée ---")
					{
						skipLine = true;
						afterRethrow = true;
						continue;
					}
				}
				if (!skipLine || (
					!line.StartsWith("   at System.Runtime.CompilerServices.TaskAwaiter.", StringComparison.Ordinal)
					&& !line.StartsWith("   à System.Runtime.CompilerServices.TaskAwaiter.", StringComparison.Ordinal)
					&& !line.StartsWith("   at System.Runtime.CompilerServices.ConfiguredTaskAwaitable", StringComparison.Ordinal)
					&& !line.StartsWith("   à System.Runtime.CompilerServices.ConfiguredTaskAwaitable", StringComparison.Ordinal)
					))
				{

					if (afterRethrow && line.IndexOf("Async>d__", StringComparison.Ordinal) > 0)
					{
						line = CleanupAsyncMethod(line);
					}

					skipLine = false;
					lines[count++] = line;
				}

			}

			// Only the first count entries are joined, so lines that were dropped are left out.
			return string.Join(EXCEPTION_NEWLINE, lines, 0, count);

		}

		private static Regex s_asyncStateMachineRegex;

		private static string CleanupAsyncMethod(string line)
		{
			// Built on first use. The pattern needs exactly one character after "d__", so
			// "<RunAsync>d__3.MoveNext()" matches but "d__12" does not, and such a line is
			// returned unchanged.
			var reg = s_asyncStateMachineRegex ?? (s_asyncStateMachineRegex = new Regex("\\.(\\<)(\\w+)(\\>d__.\\.MoveNext\\(\\))", RegexOptions.Compiled | RegexOptions.IgnoreCase));
			var m = reg.Match(line);
			if (!m.Success) return line;

			var g = m.Groups[0];
			// For example, "   at App.Worker.<RunAsync>d__3.MoveNext()" becomes "   at
			// App.Worker.RunAsync() [async]". Any text after the match is kept.
			return line.Substring(0, g.Index) +
				 '.' + m.Groups[2].Value + "() [async]" +
				line.Substring(g.Index + g.Length);
		}

		#endregion

		#region Format...

		/// <summary>
		/// Each thread reuses its own builder and clears it on every call. ToString copies the
		/// result, so reusing the builder cannot change returned strings.
		/// </summary>
		[ThreadStatic]
		private static StringBuilder s_cachedBuilder;

		internal static string FormatTraceMessage(in SiouxLogEvent evt)
		{
			// délimiter le message par des double quotes pour indiquer des espaces de debut / fin qui pourraient être significatif
			string message = evt.Message ?? TOKEN_NULLMESSAGE;

			var buffer = s_cachedBuilder;
			if (buffer == null)
			{
				buffer = new StringBuilder(1000);
				s_cachedBuilder = buffer;
			}
			else
			{
				buffer.Clear();
			}

			buffer.Append(evt.LevelPrefix);

			// The date is omitted when short time is on, and the time is omitted when TraceTime is
			// off. The two settings are independent.
			if (!s_traceShortTime)
			{
				buffer.Append(' ').Append(LogProviders.FastFormatShortDate(evt.TimeStamp.DateTime));
			}

			if (s_traceTime)
			{
				buffer.Append(' ').Append(LogProviders.FastFormatTime(evt.TimeStamp.DateTime));
			}
			if (evt.Thread != null)
			{
				buffer.Append(TOKEN_SPACEOPENBRACKET);
				buffer.Append(evt.Thread);
				buffer.Append(']');
			}
			if (evt.Module != null)
			{
				buffer.Append(' ').Append(evt.Module);
			}

			// padding up to 64 chars
			int padding = 0;
			// The message column snaps to 64, 72 or 80 characters. For example, a 50-character
			// header gets 14 spaces and a 66-character header gets 6. Past 80 characters, no
			// padding is added.
			if (buffer.Length < 64)
			{
				padding = 64 - buffer.Length;
			}
			else if (buffer.Length < 72)
			{
				padding = 72 - buffer.Length;
			}
			else if (buffer.Length < 80)
			{
				padding = 80 - buffer.Length;
			}

			if (padding > 0)
			{
				// The cap matters only for short headers. For example, a 20-character header needs
				// 44 spaces but gets 32, so its message starts at column 52.
				if (padding > 32) padding = 32;
				buffer.Append(s_whiteSpaces[padding]);
			}

			buffer.Append(TOKEN_SPACEDOUBLEQUOTE).Append(message).Append('"');

			if (evt.Suffix != null)
			{
				// The suffix, which holds the formatted stack trace, goes after the closing quote.
				buffer.Append(evt.Suffix);
			}

			return buffer.ToString();
		}

		//note: on utilise des constantes préconstruites pour eviter les allocs
		private const string TOKEN_SPACEOPENBRACKET = " [";
		private const string TOKEN_SPACEDOUBLEQUOTE = " \"";
		private const string TOKEN_NULLMESSAGE = "<null>";

		/// <summary>
		/// Writes a "# Fields:" header whose columns follow the same date and time conditions as
		/// FormatTraceMessage. The line goes to Trace and to each enabled console but is not
		/// published to the tracer.
		/// </summary>
		internal static void OutputFields()
		{
			var buffer = new StringBuilder("# Fields: ");
			buffer.Append("Code,");
			if (!s_traceShortTime)
			{
				buffer.Append("Date,");
			}
			if (s_traceTime)
			{
				buffer.Append("Time,");
			}
			if (s_traceThread)
			{
				buffer.Append("Thread,");
			}
			buffer.Append("Module,Message");
			string s = buffer.ToString();

			SD.Trace.WriteLine(s);

			// console

			if (s_traceConsole) WriteToStdOut(LogLevel.None, s);
			if (s_traceConsoleErr) WriteToStdErr(LogLevel.None, s);
		}

		#endregion

		#region Console stuff...

		/// <summary>
		/// Error and Fatal share red. None, used for announcements and the fields header, is dark
		/// green, and any other value is white.
		/// </summary>
		private static System.ConsoleColor GetColorForMessage(LogLevel level)
		{
			switch (level)
			{
				case LogLevelContainer.LEVEL_PROFILE: return System.ConsoleColor.DarkGreen;
				case LogLevel.Debug: return System.ConsoleColor.DarkCyan;
				case LogLevel.Trace: return System.ConsoleColor.Gray;
				case LogLevel.Info: return System.ConsoleColor.Green;
				case LogLevel.Warning: return System.ConsoleColor.Yellow;
				case LogLevel.Error: return System.ConsoleColor.Red;
				case LogLevel.Fatal: return System.ConsoleColor.Red;
				case LogLevel.None: return System.ConsoleColor.DarkGreen;
				default: return System.ConsoleColor.White;
			}
		}

		internal static void WriteToStdOut(LogLevel level, string s)
		{
			// Color is applied only to strings longer than 2 characters. The previous color is put
			// back after the write, and the color is changed only when it differs.
			if (s_traceConsoleInColor && s != null && s.Length > 2)
			{
				var color = GetColorForMessage(level);
				var savedColor = System.Console.ForegroundColor;
				if (color != savedColor)
				{
					System.Console.ForegroundColor = color;
				}
				System.Console.WriteLine(s);
				if (color != savedColor)
				{
					System.Console.ForegroundColor = savedColor;
				}
			}
			else
			{
				System.Console.WriteLine(s);
			}
		}

		internal static void WriteToStdErr(LogLevel level, string s)
		{
			// Unlike the stdout path, there is no length check. Console.ForegroundColor is global
			// to the console, so it is set and put back around the stderr write as well.
			if (s_traceConsoleInColor)
			{
				var color = GetColorForMessage(level);
				var savedColor = System.Console.ForegroundColor;
				if (color != savedColor)
				{
					System.Console.ForegroundColor = color;
				}
				System.Console.Error.WriteLine(s);
				if (color != savedColor)
				{
					System.Console.ForegroundColor = savedColor;
				}
			}
			else
			{
				System.Console.Error.WriteLine(s);
			}
		}

		#endregion
	}

	/// <summary>
	/// An immutable record of one entry. FormatTraceMessage and Publish receive it by reference
	/// with in, so its seven fields are not copied.
	/// </summary>
	[PublicAPI]
	[SD.DebuggerDisplay("{Level}\t{}\t{Module}\t{Message}")]
	public readonly struct SiouxLogEvent
	{
		public readonly DateTimeOffset TimeStamp;
		public readonly LogLevel Level;
		public readonly string LevelPrefix;
		public readonly string Thread;
		public readonly string Module;
		public readonly string Message;
		public readonly string Suffix;

		public SiouxLogEvent(DateTimeOffset timestamp, LogLevel level, string levelPrefix, string thread, string module, string message, string suffix)
		{
			this.TimeStamp = timestamp;
			this.Level = level;
			this.LevelPrefix = levelPrefix;
			this.Thread = thread;
			this.Module = module;
			this.Message = message;
			this.Suffix = suffix;
		}
	}

	/// <summary>
	/// Routes ILogProvider and ILogSink traffic into SiouxLog.InternalTrace, using the level
	/// container shared with SiouxLog.
	/// </summary>
	public sealed class SiouxLogProvider : ILogProvider, ILogSink
	{

		private LogLevelContainer Box { get; }

		internal SiouxLogProvider(LogLevelContainer box)
		{
			this.Box = box;
		}

		public Logging.Logger CreateLogger(string name)
		{
			// Splits at the first colon only when it is not the first character. For example,
			// "Db:Pool" gives module "Db" and component "Pool", which becomes the logger name
			// "Pool|Db".
			int p = name.IndexOf(':');
			if (p > 0)
			{ // assume it is "Module:Component"
				return CreateLogger(name.Substring(0, p), name.Substring(p + 1));
			}

			return CreateLogger(name, null);
		}

		public Logging.Logger CreateLogger(string module, string component)
		{
			// An empty or null component leaves the module name alone.
			var name = String.IsNullOrEmpty(component) ? module : component + "|" + module;
			return new Logging.Logger(this, this.Box, name);
		}

		ILogProvider ILogSink.Provider => this; 

		public void WriteMessage(LogLevel level, string source, string msg, Exception error)
		{
			string prefix;
			// Only the seven listed levels have a prefix. Any other level, including None, throws
			// NotSupportedException. No path here produces the AUDIT prefix.
			switch (level)
			{
				case LogLevelContainer.LEVEL_PROFILE: prefix = SiouxLog.PREFIX_PROF; break;
				case LogLevel.Debug: prefix = SiouxLog.PREFIX_DEBUG; break;
				case LogLevel.Trace: prefix = SiouxLog.PREFIX_TRACE; break;
				case LogLevel.Info: prefix = SiouxLog.PREFIX_INFO; break;
				case LogLevel.Warning: prefix = SiouxLog.PREFIX_WARN; break;
				case LogLevel.Error: prefix = SiouxLog.PREFIX_ERROR; break;
				case LogLevel.Fatal: prefix = SiouxLog.PREFIX_FATAL; break;
				default: throw new NotSupportedException("Specified log level is not supported");
			}

			// The source becomes the module column of the traced line.
			SiouxLog.InternalTrace(level, prefix, source, msg, SiouxLog.FormatExceptionStackTrace(error));
		}
	}

}

namespace Renvolia.Diagnostics
{
	using System.Diagnostics;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Injection;

	/// <summary>
	/// Registers the one static SiouxLog.Provider as a singleton, so every resolved ILogProvider
	/// follows the SiouxLog global level.
	/// </summary>
	[PublicAPI]
	public static class SiouxServiceProviderExtensions
	{

		/// <summary>Adds support for the Sioux minimalistic logging library</summary>
		public static IServiceCollection AddSioux(this IServiceCollection services)
		{
			//note: by default, there is a "null" logger, to that no logs will be output
			// => this will install a provider that will delegate to Sioux, if it is then configured to trace the message!
			return services.AddSingleton<ILogProvider>(SiouxLog.Provider);
		}
	}
}
