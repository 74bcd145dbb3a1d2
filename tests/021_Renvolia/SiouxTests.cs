/*
 * Checks the Sioux logging path. SiouxSink and the loggers of SiouxLog.Provider filter on the
 * global SiouxLog.TraceLevel and pass each kept line to the console, the file tracer and the
 * subscribers. Each test instance subscribes to SiouxTrace and captures Console.Out, and Dispose
 * undoes both and resets the level. Other tests drive SiouxTrace rotation, LogWriter archiving,
 * LegacyLogger files, service registration, and start-up in a separate AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Logging;
using Renvolia.Injection;
using Renvolia.Logging;
using Xunit;

namespace Renvolia.Tests.Diagnostics
{
	/// <summary>Level filtering and outputs of the Sioux sinks, as the classes that declare one rely on.</summary>
	public sealed class SiouxTests : IDisposable
	{
		/// <summary>
		/// A fresh temporary path for each run keeps runs from reading each other's lines.
		/// </summary>
		private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "sioux-tests-" + Guid.NewGuid().ToString("N") + ".log");

		static SiouxTests()
		{
			// the first traced line creates the file tracer: it must already point here
			SiouxLog.NoHeaders = true;
			SiouxTrace.DefaultLogPath = LogPath;
		}

		private readonly List<SiouxLogEvent> m_events = new List<SiouxLogEvent>();
		private readonly IDisposable m_subscription;
		/// <summary>
		/// Kept so that Dispose can restore the console.
		/// </summary>
		private readonly TextWriter m_stdout = Console.Out;
		private readonly StringWriter m_console = new StringWriter();

		/// <summary>
		/// xUnit creates an instance for each test, so this constructor and Dispose bracket every
		/// test.
		/// </summary>
		public SiouxTests()
		{
			// only the lines of these tests' sinks and logger are kept
			m_subscription = SiouxTrace.Instance.Subscribe(new AnonymousSiouxSubscriber(evt =>
			{
				if (evt.Module != null && (evt.Module.StartsWith("TEST|") || evt.Module == "Pool|Db")) m_events.Add(evt);
			}));
			Console.SetOut(m_console);
			SiouxLog.TraceConsole = true;
		}

		public void Dispose()
		{
			SiouxLog.TraceConsole = false;
			Console.SetOut(m_stdout);
			m_subscription.Dispose();
			// The next test starts at Info again.
			SiouxLog.TraceLevel = SiouxLevel.Info;
		}

		[Fact]
		public void A_Sink_Writes_The_Lines_At_Or_Above_The_Level_To_Console_File_And_Subscribers()
		{
			SiouxLog.TraceLevel = SiouxLevel.Info;
			var sioux = new SiouxSink("TEST", "SiouxTests");

			Assert.False(sioux.IsDebug);
			Assert.True(sioux.IsInfo);
			// At Info, the Debug and Verbose lines are dropped, so four events arrive.
			sioux.Debug("hidden debug");
			sioux.Verbose($"hidden {"verbose"}");
			sioux.Info($"shown {42}");
			sioux.Warning("careful", new InvalidOperationException("boom"));
			// The lambda gives the format that the two arguments fill in.
			sioux.InfoC(() => "{0} by {1}", "export", "admin");
			// stackTrace: true puts the calling method's name into the suffix, as asserted below.
			sioux.Error($"corrupted {"dump"}", stackTrace: true);

			Assert.Equal(4, m_events.Count);
			Assert.Equal(LogLevel.Info, m_events[0].Level);
			// The module is written with a trailing space.
			Assert.Equal("TEST|SiouxTests ", m_events[0].Module);
			Assert.Equal("shown 42", m_events[0].Message);
			Assert.Equal(LogLevel.Warning, m_events[1].Level);
			Assert.Contains("boom", m_events[1].Suffix);
			Assert.Equal("export by admin", m_events[2].Message);
			Assert.Equal("corrupted dump", m_events[3].Message);
			Assert.Contains(nameof(A_Sink_Writes_The_Lines_At_Or_Above_The_Level_To_Console_File_And_Subscribers), m_events[3].Suffix);

			string console = m_console.ToString();
			Assert.Contains("  INFO ", console);
			Assert.Contains("TEST|SiouxTests  ", console);
			Assert.Contains("\"shown 42\"", console);
			Assert.Contains("! WARN ", console);
			Assert.DoesNotContain("hidden", console);

			// FileShare.ReadWrite lets the file be read while the tracer may still hold it open.
			using (var file = new FileStream(SiouxTrace.Instance.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				string text = new StreamReader(file).ReadToEnd();
				Assert.Contains("\"shown 42\"", text);
				Assert.DoesNotContain("hidden", text);
			}
		}

		[Fact]
		public void The_Trace_Level_Sets_Every_Flag_And_Audit_Goes_Out_Whatever_The_Level()
		{
			var sioux = new SiouxSink("TEST", "Levels");
			// the "traceLevel" setting and the admin service hand the level as an integer from -1 to 6
			for (int i = -1; i <= 6; i++)
			{
				// Each flag is true exactly when the level is at or below it, so a lower number
				// turns on more output.
				var level = (SiouxLevel) i;
				SiouxLog.TraceLevel = level;
				Assert.Equal(level, SiouxLog.TraceLevel);
				Assert.Equal(level <= SiouxLevel.Profile, sioux.IsProfile);
				Assert.Equal(level <= SiouxLevel.Debug, sioux.IsDebug);
				Assert.Equal(level <= SiouxLevel.Verbose, sioux.IsVerbose);
				Assert.Equal(level <= SiouxLevel.Info, sioux.IsInfo);
				Assert.Equal(level <= SiouxLevel.Warning, sioux.IsWarning);
				Assert.Equal(level <= SiouxLevel.Error, sioux.IsError);
				Assert.Equal(level <= SiouxLevel.Fatal, sioux.IsFatal);
			}
			// 7 is out of range for MapLogLevel.
			Assert.Throws<ArgumentOutOfRangeException>(() => SiouxLog.MapLogLevel((SiouxLevel) 7));

			// At Error, the warning is dropped, while both audits still go out, prefixed SUCCESS
			// or FAILURE.
			SiouxLog.TraceLevel = SiouxLevel.Error;
			sioux.Warning("dropped");
			sioux.Audit("login of bob");
			sioux.Audit("login of eve", failure: true);
			SiouxLog.TraceLevel = SiouxLevel.Profile;
			sioux.Profile($"took {5}ms");

			Assert.Equal(3, m_events.Count);
			Assert.Equal("? AUDIT", m_events[0].LevelPrefix);
			Assert.Equal("SUCCESS: login of bob", m_events[0].Message);
			Assert.Equal("FAILURE: login of eve", m_events[1].Message);
			Assert.Equal(LogLevel.Profile, m_events[2].Level);
			Assert.Equal("took 5ms", m_events[2].Message);
		}

		[Fact]
		public void Loggers_Of_The_Sioux_Provider_Follow_The_Global_Level()
		{
			SiouxLog.TraceLevel = SiouxLevel.Warning;
			// The two parts of the name are swapped in the module, giving Pool|Db.
			var logger = SiouxLog.Provider.CreateLogger("Db:Pool");

			Assert.False(logger.IsInfo);
			logger.Info("dropped");
			logger.Error("failed", new TimeoutException("late"));
			// The flag follows the global level at once, even for a logger created earlier.
			SiouxLog.TraceLevel = SiouxLevel.Debug;
			Assert.True(logger.IsDebug);

			var evt = Assert.Single(m_events);
			Assert.Equal("Pool|Db", evt.Module);
			Assert.Equal("* ERROR", evt.LevelPrefix);
			Assert.Contains("late", evt.Suffix);
		}

		[Fact]
		public void A_Log_Over_Its_Size_Limit_Rotates_Into_Backups_Up_To_The_History_Depth()
		{
			string path = Path.ChangeExtension(LogPath, ".rotated.log");
			var tracer = new SiouxTrace(path) { LogSizeLimit = 100, LogHistoryDepth = 2 };
			tracer.Initialize(false);
			// each line counts 62 bytes: the limit is passed every second line
			for (int i = 1; i <= 7; i++) tracer.WriteLine("line " + i + new string('.', 54));

			Assert.Contains("line 7", File.ReadAllText(path));
			Assert.Contains("line 5", File.ReadAllText(path + ".1.bak"));
			Assert.Contains("line 3", File.ReadAllText(path + ".2.bak"));
			Assert.False(File.Exists(path + ".3.bak"));
		}

		[Fact]
		public void Timestamped_Logs_Of_An_Upper_Case_Log_Name_Are_Archived_At_Start()
		{
			string folder = Path.ChangeExtension(LogPath, ".writer");
			Directory.CreateDirectory(folder);
			string old = Path.Combine(folder, "SPOOL.LOG.20240229134507123.log");
			File.WriteAllText(old, "yesterday");
			// The timestamped file is archived as .gz when Initialize runs; with
			// IsCompressionAsync false, this is done before Initialize returns.
			new LogWriter(new LogWriterOptions("SPOOL.LOG", folder, archiveFolderPath: Path.Combine(folder, "Archive"))) { IsCompressionAsync = false }.Initialize();

			Assert.False(File.Exists(old));
			Assert.True(File.Exists(Path.Combine(folder, "Archive", "SPOOL.LOG.20240229134507123.log.gz")));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void Raw_Traces_Of_A_Log_Type_Go_To_The_File_Of_That_Type()
		{
			string folder = Path.ChangeExtension(LogPath, ".wes");
			// The raw trace is written as it is, plus a newline, into a file named after the log
			// type and the device.
			var logger = LegacyLogger.GetLogger("MFP-1", SiouxLevel.Debug, folder);
			logger.RawTrace(SiouxLevel.Info, "GET /status", "OpenApiReqs");

			string file = Assert.Single(Directory.GetFiles(folder));
			Assert.EndsWith("-OpenApiReqs-MFP-1-0.log", file);
			Assert.Equal("GET /status" + Environment.NewLine, File.ReadAllText(file));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void AddSioux_Hands_The_Sioux_Provider_To_The_Services()
		{
			// AddSioux registers the same provider instance that SiouxLog.Provider holds.
			var services = new ServiceCollection().AddSioux().BuildServiceProvider();

			Assert.Same(SiouxLog.Provider, services.GetService(typeof(ILogProvider)));
			Assert.Same(SiouxLog.Provider, services.Requires<ILogProvider>());
		}

		[Fact]
		public void At_Start_The_TraceLevel_Setting_Reaches_The_Loggers_And_The_First_Line_The_File()
		{
			// a domain of its own starts Sioux afresh, with this configuration file
			string config = Path.ChangeExtension(LogPath, ".config");
			string log = Path.ChangeExtension(LogPath, ".first.log");
			File.WriteAllText(config, "<configuration><appSettings><add key=\"traceLevel\" value=\"0\" /></appSettings></configuration>");
			// The new domain reads this configuration file, so Sioux starts there with traceLevel
			// 0 and none of this domain's state.
			var domain = AppDomain.CreateDomain("traceLevel", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
			try
			{
				domain.SetData("LogPath", log);
				// DoCallBack runs StartSioux inside the domain; SetData and GetData carry the path
				// in and the flag out.
				domain.DoCallBack(StartSioux);
				Assert.Equal(true, domain.GetData("IsDebug"));
			}
			finally
			{
				// Unloading in finally releases the domain even if the assert fails; the log is
				// read only after the unload.
				AppDomain.Unload(domain);
				File.Delete(config);
			}
			Assert.Contains("\"first line\"", File.ReadAllText(log));
		}

		/// <summary>
		/// Runs in the new domain, where the path must be set before the first line creates the
		/// file tracer.
		/// </summary>
		private static void StartSioux()
		{
			SiouxTrace.DefaultLogPath = (string) AppDomain.CurrentDomain.GetData("LogPath");
			new SiouxSink("TEST", "Start").Info("first line");
			AppDomain.CurrentDomain.SetData("IsDebug", SiouxLog.Provider.CreateLogger("Db:Pool").IsDebug);
		}
	}
}
