using System.Diagnostics.Tracing;
namespace Renvolia.Diagnostics
{
	using System;
	using System.Buffers;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Diagnostics;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Memory;
	using Renvolia.Reactive.Disposables;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>TraceListener qui écrit la sortie de débug dans un fichier</summary>
	public sealed class SiouxTrace : TraceListener
	{

		private static readonly object s_lock = new object();
		private static SiouxTrace s_tracer;
		private static int s_counter;
		private string? m_path;
		private int m_lastDay = DateTime.Now.Day;
		private int m_logHistoryDepth = 1;
		/// <summary>
		/// 0 means no size-based rotation, because OpenStream only checks when the limit is above
		/// 0.
		/// </summary>
		private long m_logSizeLimit;
		private long m_logCurrentSize;
		private readonly Encoding m_encoding = new UTF8Encoding(true);
		private bool m_logErrorReported;
		public static bool AutoCreateFolder = false;
		private string? m_cachedPath;
		/// <summary>
		/// Also used as the archive retention count. A value of 0 or less turns off compression,
		/// and the oldest backup is deleted instead.
		/// </summary>
		private int m_logCompression = 100;
		private int BackgroundCompressionStatus = 0;
		internal bool m_currentFallbackToAnsi;
		private bool m_lastLogWasSlow;
		private bool m_slowLogReported;
		private TimeSpan m_lastLogDuration;

		/// <summary>Détermine si le Tracer est déjà démarré</summary>
		public static bool IsRunning { get { return s_counter > 0 && s_tracer != null; } }

		/// <summary>Chemin du fichier de log utilisé par l'instance implicitement créé par un appel à <see cref="Start"/> (en l'absence de configuration explicite)</summary>
		/// <remarks>Si null, le path par defaut sera calculé à partir de "%TEMP%\%EXENAME%.log".</remarks>
		public static string? DefaultLogPath { get; set; }

		/// <summary>Démarre le tracer, si nécessaire (est un no-op le cas échéant)</summary>
		/// <remarks>
		/// <para>Cette méthode s'assure qu'il existe une instance de SiouxTrace qui peut recevoir les messages de DiagTrace et incremente le compteur de référence.</para>
		/// <para>Une deuxième référence est ajouté a la statique <see cref="LogProviders.Default"/></para>
		/// </remarks>
		public static void Start()
		{
			// The count goes up even when the tracer already exists, so every Start needs a
			// matching Stop.
			lock (s_lock)
			{
				++s_counter;
				if (s_tracer != null) return;

				s_tracer = CreateAdhocInstance();
				LogProviders.Default = SiouxLog.Provider;
			}
		}

		/// <summary>Décrémente le compteur de référence sur le tracer</summary>
		/// <remarks>
		/// <para>Si le compteur de référence atteint 0, alors la référence sur l'instance du Tracer est libérée (et la référence sur <see cref="LogProviders.Default"/> set à nul).</para>
		/// <para>Les appels à Stop() doivent donc être appariés avec ceux à Start().</para>
		/// </remarks>
		public static void Stop()
		{
			lock (s_lock)
			{
				// Returns without changing the count when no tracer exists.
				if (s_tracer == null) return;
				--s_counter;
				if (s_counter <= 0 && s_tracer != null)
				{
					if (LogProviders.Default == SiouxLog.Provider)
					{
						LogProviders.Default = NullLogProvider.Instance;
					}
					s_tracer.Shutdown();
					s_tracer = null;
				}
				SiouxLog.SetEventLog(null);
			}
		}

		/// <summary>Instance lazy-loaded du Tracer par défaut</summary>
		public static SiouxTrace Instance { get { lock (s_lock) return s_tracer ?? (s_tracer = CreateAdhocInstance()); } }

		/// <summary>Crée une instance adhoc, qui utilise <see cref="DefaultLogPath"/> si configurée, sinon la configuration, et si échec exécutable courant.log dans %TEMP%.</summary>
		/// <returns>Instance par défaut du Sioux Tracer (adhoc)</returns>
		private static SiouxTrace CreateAdhocInstance()
		{ // no need to lock, because it will be called when the lock is taken
			var tracer = new SiouxTrace(DefaultLogPath);
			tracer.Initialize(true);
			return tracer;
		}

		/// <summary>Construit un nouvel objet Log</summary>
		/// <param name="path">Chemin cible du fichier de log</param>
		public SiouxTrace(string? path)
		{
			m_path = path;

			if (string.IsNullOrEmpty(m_path))
			{
				m_path = ReadConfigString("tracePath");
			}

			// si pas de path configuré, pointe sur le TEMP
			if (string.IsNullOrEmpty(m_path))
			{
				string rootLogDir = Environment.GetEnvironmentVariable("TEMP")!;
				if (!Directory.Exists(rootLogDir))
				{ // situation normale sur iis 5... (o_O)
					try
					{
						KTL.MkDir(rootLogDir, true);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						throw new FileNotFoundException("Directory (" + rootLogDir + ") not found", e);
					}
				}

				var assm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetCallingAssembly();
				string location = assm.Location.Replace('\\', '/');
				// The last path segment plus ".log". For example, C:/app/tool.exe becomes
				// tool.exe.log.
				string exeName = location.Substring(location.LastIndexOf('/') + 1, location.Length - (location.LastIndexOf('/') + 1)) + ".log";
				m_path = System.IO.Path.Combine(rootLogDir, exeName);
			}
			else
			{
				//le repertoire n'existe pas, on le crée dans le cas des IIS 6
				string folder = KTL.ExtractParentFolder(PathEnv.MapPath(m_path));
				if (!Directory.Exists(folder) && AutoCreateFolder)
				{
					try
					{
						KTL.MkDir(folder, true);
					}
					catch(Exception e) when (!e.IsFatalError())
					{
						// arg on ne peut pas ecrire le log ici !
						throw new FileNotFoundException("An error occurred while trying to create logging folder: '" + folder + "'", e);
					}
				}
			}

			// mappe le path si besoin
			m_path = PathEnv.MapPath(m_path!);
			m_cachedPath = PathEnv.ExpandPath(m_path);

			if (IsConfigPresent("traceLogSizeLimit"))
			{
				m_logSizeLimit = KTL.ToSize(ReadConfigString("traceLogSizeLimit"), 0L);
			}

			if (IsConfigPresent("traceLogHistoryDepth"))
			{
				// Convert.ToInt32 throws on a non-numeric value, which makes construction fail.
				m_logHistoryDepth = Convert.ToInt32(ReadConfigString("traceLogHistoryDepth"));
			}

			if (IsConfigPresent("traceLogCompression"))
			{
				m_logCompression = Convert.ToInt32(ReadConfigString("traceLogCompression"));
			}
		}

		/// <summary>Initialize the tracer by registering it into the current running instance of Sioux.</summary>
		/// <param name="register">If true, the tracer will listen to the TraceListener</param>
		public void Initialize(bool register)
		{ // called only inside a lock

			// on valide que l'on peut creer le .log pour le ".date" du jour
			// si le fichier existe mais est bloqué, la rotation va le copier en .log.N.bak et partir d'un fichier tout propre
			string path = GetCurrentLogPath(out bool _);

			//on vérifie d'abord si le fichier est dans le bon encodage (marqueurs BOM)
			m_currentFallbackToAnsi = false;
			// A missing, unreadable or under-3-byte file returns false and is treated as UTF-8.
			if (TryDetectUtf8Bom(path, out var size, out bool ansi))
			{
				if (ansi && size > 0)
				{ // fichier en texte ANSI (ex: copié depuis IIS en mode texte)
					// With a size limit, the BOM-less file is rotated away so the new file gets a
					// BOM. Without one, writing continues in ANSI so the file keeps a single
					// encoding.
					if (m_logSizeLimit > 0)
					{ // rotation forcée
						RotateLogs(path);
					}
					else
					{ // on surcharge le fichier existant, il est en ANSI est le BOM est invalide !
						m_currentFallbackToAnsi = true;
					}
				}
			}

			using (var fs = OpenStream(out var encoding))
			{
				if (fs != null)
				{
					if (!SiouxLog.NoHeaders)
					{
						WriteToFile(fs, encoding!, string.Format("# New session starting at {0:O} ({1}) on {2} ({3}{4}, CLR {5} v{6}, {7} cpu(s), uptime {8})",
							DateTimeOffset.Now,
							TimeZone.CurrentTimeZone.DaylightName,
							Environment.MachineName,
							HardwareInfo.GetOsPlatform(),
							HardwareInfo.OsSupports64Bits ? ", x64" : ", x86",
							HardwareInfo.GetRuntimeCliType(),
							Environment.Version,
							Environment.ProcessorCount,
							LogProviders.FormatDuration(HardwareInfo.GetSystemUptime())), true);
						WriteToFile(fs, encoding!, string.Format("# Running Sioux v{0} at level {1} ({2}audit) in {3}(PID {4}{5})",
							KTL.GetAssemblyFileVersion(typeof(SiouxTrace)),
							SiouxLog.TraceLevel,
							SiouxLog.AuditEnabled ? "+" : "-",
							PathEnv.ApplicationPath,
							HardwareInfo.CurrentProcessId,
							HardwareInfo.Is64 ? ", x64" : ", x86"), true);
						if (m_currentFallbackToAnsi) // file does not contain a valid BOM, we will use ANSI encoding
						{
							WriteToFile(fs, encoding!, "# Falling back to ANSI encoding because the file is missing a valid UTF-8 BOM!", true);
						}
						else
						{
							WriteToFile(fs, encoding!, "# Using encoding " + m_encoding.EncodingName, true);
						}
					}
					// In Append mode the position equals the whole file length, header included.
					m_logCurrentSize = fs.Position;
				}
			}

			if (register)
			{
				Trace.Listeners.Add(this);
			}

			if (!SiouxLog.NoHeaders)
			{
				SiouxLog.OutputFields();
			}
		}

		/// <summary>Chemin du fichier actuel de log</summary>
		public string? Path
		{
			get =>  m_path;
			set
			{
				// Path peut contenir 2 formats, un chemin sans date, et un avec date
				//	- "C:\logs\app.log" est un chemin fixe
				//	- "C:\logs\@app $date.log" est un chemin qui change quotidiennement (à minuit)
				m_path = Contract.ValueNotNull(value);
				// DayOfYear is never -1, so the next open re-expands the path and writes the
				// date-changed line.
				m_lastDay = -1;
				m_logErrorReported = false;

				// pour la taille, on se base sur le fichier daté..
				m_cachedPath = PathEnv.ExpandPath(value!);
				var fi = new FileInfo(m_cachedPath);
				if (!fi.Exists)
				{ // crée le répertoire pour être sur que l'on peut écrire ici...
					try { KTL.MkDir(System.IO.Path.GetDirectoryName(m_cachedPath), true); }
					catch { }
					m_logCurrentSize = 0;
				}
				else
				{
					m_logCurrentSize = fi.Length;
				}
			}
		}

		/// <summary>Taille maximale du log avant rotation</summary>
		public long LogSizeLimit
		{
			get => m_logSizeLimit;
			set => m_logSizeLimit = value;
		}

		/// <summary>Profondeur de l'historique apres rotation de log</summary>
		public int LogHistoryDepth
		{
			get => m_logHistoryDepth;
			set => m_logHistoryDepth = value;
		}

		internal byte[] m_buffer = System.Array.Empty<byte>();

		private ISiouxLogSubscriber[] m_subscribers = System.Array.Empty<ISiouxLogSubscriber>();

		/// <summary>Shutdown the instance after use</summary>
		internal void Shutdown()
		{
			// The array is swapped out atomically, so each subscriber gets OnCompleted once and
			// later Publish calls see an empty array.
			var subscribers = Interlocked.Exchange(ref m_subscribers, Array.Empty<ISiouxLogSubscriber>());
			foreach (var subscriber in subscribers)
			{
				try
				{
					subscriber.OnCompleted();
				}
				catch
				{
					// ignored
				}
			}

			// "Bye." is written after the subscribers are completed, using the normal open path.
			using (var fs = OpenStream(out var encoding))
			{
				if (fs != null)
				{
					if (HardwareInfo.ComputerShutdownStarted)
					{
						WriteToFile(fs, encoding!, "# Bye. (System shutdown after " + LogProviders.FormatDuration(HardwareInfo.GetSystemUptime()) + " of uptime)", true);
					}
					else
					{
						WriteToFile(fs, encoding!, "# Bye.", true);
					}
				}
			}
		}

		public IDisposable Subscribe(ISiouxLogSubscriber subscriber)
		{
			Contract.NotNull(subscriber, nameof(subscriber));

			lock (this)
			{
				var arr = m_subscribers;
				// prevent double subscription
				foreach (var observer in arr)
				{
					if (observer == subscriber)
					{
						throw new InvalidOperationException("Subscriber is already registered!");
					}
				}

				// Copy-on-write: a new array replaces the reference and is never changed
				// afterwards. This keeps the snapshot read in Publish stable without a lock.
				Array.Resize(ref arr, arr.Length + 1);
				arr[arr.Length - 1] = subscriber;

				m_subscribers = arr;
			}

			return Disposable.Create(() =>
			{	// remove from live list
				lock (this)
				{
					var arr = m_subscribers;
					int pos = -1;
					for (int i = 0; i < arr.Length; i++)
					{
						if (arr[i] == subscriber)
						{
							if (arr.Length == 1)
							{
								m_subscribers = Array.Empty<ISiouxLogSubscriber>();
								return;
							}
							pos = i;
							// Removal copies the entries around the match. For example, removing
							// index 1 from 3 entries copies [0] and then [2] into a 2-slot array.
							// A subscriber that is not found leaves the list unchanged, so
							// disposing twice does nothing.
							var tmp = new ISiouxLogSubscriber[arr.Length - 1];
							Array.Copy(arr, 0, tmp, 0, pos);
							Array.Copy(arr, pos + 1, tmp, pos, arr.Length - pos - 1);
							m_subscribers = tmp;

							return;
						}
					}
				}
			});
		}

		[DebuggerStepThrough]
		public override void WriteLine(string message)
		{
			if (message == null) return;
			try
			{
				var sw = Stopwatch.StartNew();

				using (var fs = OpenStream(out var encoding))
				{
					if (fs != null)
					{
						if (m_lastLogWasSlow)
						{
							// The slow flag carries over, so the warning lands in the file just
							// before the next message.
							message = $"# Log Freeze: previous log entry took {m_lastLogDuration.TotalSeconds:N3} seconds to flush!{Environment.NewLine}{message}";
							m_lastLogWasSlow = false;
						}
						// This counts UTF-16 characters plus 2 for CRLF, so it estimates bytes on
						// disk. The catch blocks re-read the real length.
						m_logCurrentSize += (message.Length + 2);
						WriteToFile(fs, encoding!, message, true);
					}
					sw.Stop();
				}
				var elapsed = sw.Elapsed;
				m_lastLogDuration = elapsed;
				if (elapsed.TotalSeconds >= 1.0)
				{
					m_lastLogWasSlow = true;
					if (!m_slowLogReported)
					{
						// Reported to the event log once until the next rotation clears
						// m_slowLogReported.
						SiouxLog.EventLog($"Slow access to log file '{m_cachedPath}': closing file took more than {m_lastLogDuration.TotalSeconds:N3} seconds! This is usually caused by Windows Defender (or other antivirus) interfering with file I/O. We suggest that you add the necessary folder exclusions to prevent your antivirus from scanning the application log files!", null, EventLogEntryType.Warning, 256);
						m_slowLogReported = true;
					}
				}
			}
			catch (System.IO.IOException e)
			{
				MaybeUpdateLogCurrentSize();
				if (!m_logErrorReported)
				{ // éviter de spammer...
					SiouxLog.EventLog("Failed to write to log file " + m_cachedPath + " : " + e.Message, e, EventLogEntryType.Error, 256);
					m_logErrorReported = true;
				}
				// m_logErrorReported limits the event log to one report. It is cleared by a
				// successful open, a rotation, a day change or setting Path.
				throw;
			}
			catch (Exception)
			{
				MaybeUpdateLogCurrentSize();
				throw;
			}
		}

		private void MaybeUpdateLogCurrentSize()
		{
			try
			{
				var fi = new FileInfo(m_cachedPath!);
				if (fi.Exists)
				{
					m_logCurrentSize = fi.Length;
				}
			}
			catch(Exception)
			{ // probably "unauthorized" file access
				// on n'arrive pas a savoir
			}
		}

		[DebuggerStepThrough]
		public override void Write(string message)
		{
			// Each Write call becomes its own line.
			WriteLine(message);
		}

		public override void Fail(string message, string detailMessage)
		{
			var line = new StringBuilder();
			line.Append("An assertion has failed: ").Append(message);

			if (detailMessage != null)
			{
				line.Append(' ').Append(detailMessage);
			}

			WriteLine(line.ToString());
		}

		private bool CheckLogSizeLimit(string path)
		{
			// si le log est trop gros, on fait une rotation ...
			if (m_logCurrentSize >= m_logSizeLimit != false)
			{
				RotateLogs(path);
				return true;
			}
			return false;
		}

		private void RotateLogs(string path)
		{ // called only inside a lock
			// The counters are reset before the moves. A failed move is swallowed, so writing
			// continues on the same file with its size counted from zero.
			m_logCurrentSize = 0;
			m_logErrorReported = false;
			m_slowLogReported = false;
			m_currentFallbackToAnsi = false;

			// path.N.bak => supprimer
			if (File.Exists(path + "." + m_logHistoryDepth.ToString() + ".bak"))
			{
				try
				{
					var finalPath = path + "." + m_logHistoryDepth.ToString() + ".bak";
					if (m_logCompression > 0)
					{
						ScheduleLogRotation(finalPath, path);
					}
					else
					{
						File.Delete(finalPath);
					}
				}
				catch (Exception)
				{ }
			}
			// path.i.bak => path.i+1.bak
			for (int i = m_logHistoryDepth; i > 1; i--)
			{
				if (File.Exists(path + "." + (i - 1).ToString() + ".bak"))
				{
					try
					{
						File.Move(path + "." + (i - 1).ToString() + ".bak", path + "." + i.ToString() + ".bak");
					}
					catch (Exception)
					{ }
				}
			}
			// path.log => path.1.bak
			try
			{
				File.Move(path!, path + ".1.bak");
			}
			catch (Exception)
			{ }
		}

		private void ScheduleLogRotation(string sourcePath, string path)
		{
			try
			{
				var now = DateTime.Now;
				// The timestamped .log name is what HandleCompression's filter looks for: the file
				// name, a dot, 17 or 18 digits or Z, then .log.
				var targetPath = path + "." + StringConverters.ToDateTimeString(now) + now.Millisecond.ToString().PadLeft(3, '0') + ".log";
				File.Move(sourcePath, targetPath);

				lock (this)
				{
					// Worker state: 0 means idle, 1 means a pass is running, 2 means running with
					// more work queued. At most one HandleCompression task runs at a time.
					switch (BackgroundCompressionStatus)
					{
						case 0:
							{ // nothing to do yet?
								BackgroundCompressionStatus = 1;
								Task.Run(() => HandleCompression(path, m_logCompression));
								break;
							}
						case 1:
							{ // compression is already started
								BackgroundCompressionStatus = 2; // means that there is more work to do
								break;
							}
						default:
							{ // nothing to do, already going to replay
								break;
							}
					}
				}
			}
			catch (Exception x)
			{
				// If the hand-off fails, the backup is deleted so it cannot pile up. An exception
				// here propagates to RotateLogs, which swallows it.
				File.Delete(sourcePath);

				if (SiouxLog.IsDebug)
				{
					WriteLine("# Failed to compress log file '" + sourcePath + "'. The file had to be deleted to reclaim the disk space! [" + x.GetType().Name + "] " + x.Message);
				}
			}
		}

		/// <summary>Moves the rotated logs into the archive folder and compresses them, keeping at most <paramref name="retention"/> archived files</summary>
		private void HandleCompression(string path, int retention)
		{
			var delay = TimeSpan.FromSeconds(1);
			var max = TimeSpan.FromSeconds(10);
			const bool loop = true;
			while (loop)
			{
				// Sleeping before the first pass lets rotations in quick succession be picked up
				// by a single pass.
				Thread.Sleep(delay);

				try
				{
					var fileName = System.IO.Path.GetFileName(path);
					var parentDirPath = System.IO.Path.GetDirectoryName(path);
					var archivePath = System.IO.Path.Combine(parentDirPath, "Archive");
					var archivePathMapped = PathEnv.MapPath(archivePath);
					var filter = new Regex(Regex.Escape(fileName) + "\\.[0-9Z]{17,18}\\.log");

					// look for all rotated logs (i.e. labeled "*.yyyyMMddHHmmssfff.log")
					var toBeArchived = System.IO.Directory.GetFiles(PathEnv.MapPath(parentDirPath!), fileName + ".*.log", SearchOption.TopDirectoryOnly).Where(file => filter.IsMatch(file)).ToArray();
					Array.Sort(toBeArchived, StringComparer.OrdinalIgnoreCase);

					// ensure the target folder exists
					if (!Directory.Exists(archivePathMapped))
					{
						Directory.CreateDirectory(archivePathMapped);
					}

					// count the number of already backups in the target folder
					// note: backups can be ".gz" (old!) or ".gzip" (modern)

					var files = System.IO.Directory.GetFiles(archivePathMapped, fileName + ".*.gz", SearchOption.TopDirectoryOnly);
					files = files.Concat(System.IO.Directory.GetFiles(archivePathMapped, fileName + ".*.gzip", SearchOption.TopDirectoryOnly)).ToArray();
					int count = 0;
					// Number of files over the retention limit. For example, 8 archives plus 3
					// pending with retention 10 gives 1 file to delete.
					int deletedCount = files.Length + toBeArchived.Length - retention;

					if (deletedCount > 0)
					{ // we need to remove some old files!

						// delete the oldest ones first!
						Array.Sort(files, StringComparer.OrdinalIgnoreCase);

						for (int i = 0; i < files.Length && deletedCount > 0; i++)
						{
							try
							{
								File.Delete(files[i]);
							}
							catch (Exception)
							{
							}
							--deletedCount;
							++count;
						}
					}

					// When the existing archives are not enough to reach the limit, the oldest
					// pending logs are deleted. They are set to null so the compression loop skips
					// them.
					if (deletedCount > 0)
					{ // we still need to remove more files, but now we also need to prevent them from being compressed!
						for (int i = 0; i < toBeArchived.Length && deletedCount > 0; i++)
						{
							try
							{
								File.Delete(toBeArchived[i]);
							}
							catch (Exception)
							{
							}
							toBeArchived[i] = null!;
							--deletedCount;
							++count;
						}
					}

					if (count > 0 && SiouxLog.IsDebug)
					{
						WriteLine($"# Cleared {count:N0} old log files to keep a maximum of {retention:N0}");
					}

					// Move the rotated files to the archive folder, and compress them!

					if (!Directory.Exists(archivePathMapped))
					{ // try again to be sure...
						// ReSharper disable once ThrowingSystemException
						KTL.MkDir(archivePathMapped, true);
					}

					foreach (var filePath in toBeArchived)
					{
						if (null == filePath) continue; // we may have marked the file to null if we deleted it instead!

						var file = new FileInfo(filePath);
						if (file.Exists)
						{
							var targetPath = System.IO.Path.Combine(archivePathMapped, file.Name + ".gz");
							try
							{
								// When the archive already exists it is not rewritten. The finally
								// block still deletes the source.
								if (File.Exists(targetPath))
								{ // already copied..?
									continue;
								}

								// The using blocks dispose innermost first, so the GZipStream
								// writes its footer before the file closes. The length read below
								// is therefore the final one.
								using (var fso = File.OpenRead(filePath))
								using(var fse = File.Create(targetPath))
								using (var fss = new GZipStream(fse, CompressionMode.Compress, leaveOpen: false))
								{
									fso.CopyTo(fss, 131072);
								}

								if (SiouxLog.IsDebug)
								{
									WriteLine($"# Compressed rotated log {targetPath} from {file.Length:N0} to {new FileInfo(targetPath).Length:N0} bytes.");
								}
							}
							catch (Exception x)
							{
								SiouxLog.EventLog("Failed to compress log file '" + filePath + "'. The file had to be deleted to reclaim the disk space!", x, EventLogEntryType.Error, 258);

								if (SiouxLog.IsDebug)
								{
									WriteLine("# Failed to compress log file '" + filePath + "'. The file had to be deleted to reclaim the disk space! [" + x.GetType().Name + "] " + x.Message);
								}


								// try to delete target file
								if (File.Exists(targetPath))
								{
									File.Delete(targetPath);
								}
							}
							finally
							{
								// This runs even after continue or a failed compression, so the
								// rotated source is always removed once this point is reached.
								File.Delete(filePath);
							}
						}
					}

				}
				catch (Exception x)
				{
					SiouxLog.EventLog("Failed to perform compression of old log files", x, EventLogEntryType.Error, 259);
					if (SiouxLog.IsDebug) WriteLine("# Failed to perform compression of old log files! [" + x.GetType().Name + "] " + x.Message);
				}

				// This check shares the lock with ScheduleLogRotation. A rotation that arrives
				// during a pass either sets status 2 before this point, so the loop runs again, or
				// finds status 0 afterwards and starts a new task. Either way no rotated file is
				// left unprocessed.
				lock (this)
				{
					var status = BackgroundCompressionStatus;
					if (status == 2)
					{
						BackgroundCompressionStatus = 1;
						// A replay waits one second longer each time, capped at max: 1 s, 2 s, 3
						// s, and so on up to 10 s.
						delay += TimeSpan.FromSeconds(1);
						if (delay > max) delay = max;
					}
					else
					{
						BackgroundCompressionStatus = 0;
						break;
					}
				}
			}
		}

		/// <summary>Retourne le chemin du journal actuel</summary>
		/// <param name="dayHasChanged">Reçoit true si un changement de jour viens juste de se produit</param>
		private string GetCurrentLogPath(out bool dayHasChanged)
		{
			dayHasChanged = false;
			int currentDay = DateTime.Now.DayOfYear;
			if (currentDay != m_lastDay)
			{ // change de jour

				m_cachedPath = PathEnv.ExpandPath(m_path!);
				m_lastDay = currentDay;
				m_logErrorReported = false;
				dayHasChanged = true;
			}
			return m_cachedPath;
		}

		private bool TryDetectUtf8Bom(string path, out long size, out bool fallbackAnsi)
		{
			fallbackAnsi = false;
			size = 0;
			if (!File.Exists(path)) return false;
			try
			{
				using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// si on a déjà écrit quelque chose, on surcharge
					size = fs.Length;
					if (size < 3L) return false;
					var bom = new byte[3];
					int read = fs.Read(bom, 0, 3);
					if (read < 3) return false;
					// si il n'y a pas les marqueurs BOM de UTF8, on surchage le fichier !
					if (bom[0] != 0xEF || bom[1] != 0xBB || bom[2] != 0xBF)
					{ // pas de marqueur BOM UTF-8 => ANSI
						fallbackAnsi = true;
					}
					return true;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (e is IOException ioe) MaybeReportIOError(ioe);
				return false;
			}
		}

		private void WriteToFile(FileStream fs, Encoding encoding, string text, bool newline = true)
		{
			// In Append mode, Position starts at the file length, so the preamble is written only
			// into an empty file.
			byte[] preambule = fs.Position == 0L ? encoding.GetPreamble() : null; // only outputs the preamble a the beginning of the file!
			if (preambule == null) preambule = Array.Empty<byte>();

			// bump capacity since last writes should have been the largest...
			var len = checked(preambule.Length + encoding.GetByteCount(text) + (newline ? 2 : 0));
			
			// The buffer is reused across writes and only ever grows.
			byte[] buffer = UnsafeHelpers.EnsureCapacity(ref m_buffer, len);

			if (preambule.Length > 0)
			{
				Array.Copy(preambule, 0, buffer, 0, preambule.Length);
			}

			encoding.GetBytes(text, 0, text.Length, buffer, preambule.Length);

			if (newline)
			{
				// Raw CR and LF bytes are the same in UTF-8 and in single-byte ANSI code pages.
				buffer[len - 2] = 0x0D;
				buffer[len - 1] = 0x0A;
			}
			fs.Write(buffer, 0, len);
		}

		private FileStream? OpenStream(out Encoding? encoding)
		{
			FileStream fs = null;
			try
			{
				string path = GetCurrentLogPath(out bool dayHasChanged);

				// A dated path means a new file on a new day, so the size count restarts. The
				// match on "$DATE" is ordinal and case-sensitive.
				if (dayHasChanged && m_path!.IndexOf("$DATE", StringComparison.Ordinal) >= 0)
				{ // il y a peut etre deja des infos sur le nouveau .log (date en sous jascente !)
					m_logCurrentSize = 0L;
				}

				bool logRotated = false;
				// The size is captured before CheckLogSizeLimit resets it, so the rotation banner
				// can report the old size.
				long initialSize = m_logCurrentSize;
				// on verifie la taille du log
				if (m_logSizeLimit > 0)
				{
					logRotated = CheckLogSizeLimit(path);
				}

				// The encoding is picked after the size check because RotateLogs clears the ANSI
				// fallback, so a fresh file starts in UTF-8.
				encoding = m_currentFallbackToAnsi ? Encoding.Default : m_encoding;
				// FileShare.ReadWrite lets other processes read and append at the same time. A
				// buffer size of 1 disables FileStream buffering, so each write goes straight to
				// the OS.
				fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 1);

				m_logErrorReported = false;

				if (logRotated)
				{ // fichier juste ete reset
					var sb = new StringBuilder(1024);
					sb.AppendLine($"# Starting new log {Guid.NewGuid().ToString("D")} at {DateTimeOffset.Now:O} ({TimeZone.CurrentTimeZone.DaylightName}) on {Environment.MachineName} ({HardwareInfo.GetOsPlatform()}{(HardwareInfo.OsSupports64Bits ? ", x64" : ", x86")}, CLR {HardwareInfo.GetRuntimeCliType()} v{Environment.Version}, {Environment.ProcessorCount} cpu(s), uptime {LogProviders.FormatDuration(HardwareInfo.GetSystemUptime())})");
					sb.AppendLine($"# Previous log was {initialSize:N0} bytes, which is over the {m_logSizeLimit:N0} bytes limite, and has been rotated.");
					sb.AppendLine($"# Continuing previous session on {Environment.MachineName} ({HardwareInfo.GetOsPlatform()}{(HardwareInfo.OsSupports64Bits ? ", x64" : ", x86")}, CLR {HardwareInfo.GetRuntimeCliType()} v{Environment.Version}, {Environment.ProcessorCount} cpu(s), uptime {LogProviderExtensions.FormatDuration(HardwareInfo.GetSystemUptime())})");
					sb.AppendLine($"# Running Sioux v{KTL.GetAssemblyFileVersion(typeof(SiouxTrace))} at level {SiouxLog.TraceLevel} ({(SiouxLog.AuditEnabled ? "+" : "-")}audit) in {PathEnv.ApplicationPath} (PID {HardwareInfo.CurrentProcessId}{(HardwareInfo.Is64 ? ", x64" : ", x86")})");
					// On a day change the line below records the date instead.
					if (!dayHasChanged)
					{
						sb.AppendLine($"# >>> Current date is {DateTime.Now:d} ({TimeZone.CurrentTimeZone.DaylightName})");
					}
					// No extra newline is added because AppendLine already ended each line.
					WriteToFile(fs, encoding, sb.ToString(), false);
				}

				if (dayHasChanged)
				{
					WriteToFile(fs, encoding, $"# >>> Date changed to {DateTime.Now:d}{new string('-', 64)}");
				}

				return fs;
			}
			catch (IOException e)
			{
				// An I/O failure gives a null stream and callers skip the write. Any other
				// exception propagates after the stream is closed.
				MaybeReportIOError(e);
				fs?.Dispose();
				encoding = null;
				return null;
			}
			catch (Exception)
			{
				fs?.Dispose();
				throw;
			}
		}

		private void MaybeReportIOError(IOException e)
		{
			if (!m_logErrorReported)
			{ // éviter de spammer...
				SiouxLog.EventLog("Warning: Could not open log file " + m_path + " for writing!", e, EventLogEntryType.Error, 257, 0);
				m_logErrorReported = true;
			}
		}

		internal static bool IsConfigPresent(string key)
		{
			// An empty setting counts as missing, so the defaults stay in place.
			return !string.IsNullOrEmpty(ConfigurationManager.AppSettings[key]);
		}

		internal static string ReadConfigString(string key)
		{
			var value = ConfigurationManager.AppSettings[key];
			return !string.IsNullOrEmpty(value) ? value : string.Empty;
		}

		internal static bool ReadConfigBool(string key)
		{
			return StringConverters.ToBoolean(ConfigurationManager.AppSettings[key], false);
		}

		public static bool ShouldTraceExceptIfProcessIsTerminating = true;

		public void Publish(in SiouxLogEvent evt)
		{
			// read-only capture of the current array of observers (safe)
			// we MUST NOT modify the contents of the array!
			var subscribers = Volatile.Read<ISiouxLogSubscriber[]>(ref this.m_subscribers);

			if (subscribers.Length == 0) return;

			foreach (var subscriber in subscribers)
			{
				try
				{
					// A failing subscriber does not stop the others. Fatal exceptions still
					// propagate.
					subscriber.OnMessage(evt);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
				}
			}
		}
	}

}
