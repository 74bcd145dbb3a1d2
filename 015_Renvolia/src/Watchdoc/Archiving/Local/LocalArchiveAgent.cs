/*
 * Keeps a disk archive of jobs, each stored as a metadata XML file plus spool data under a base
 * folder, and mirrors the metadata into a SQLite index used for searching, counting and expiry.
 * Init opens or recreates the index, fills an in-memory id-to-folder cache and the scan queue from
 * the base folder, then starts a background worker thread and a file watcher; Shutdown undoes
 * this. The worker drains a deletion queue before a scan queue, rebuilds the index when flagged,
 * and roughly every 30 seconds deletes expired archives. Archive, SetInfo, GetInfo and the watcher
 * events feed those queues, while a set of ids being created keeps scans and deletion events away
 * from archives still being written; Monitor.Pulse on the agent instance wakes the worker.
 */
namespace Renvolia.Watchdoc.Archiving.Local
{
	using Renvolia.Diagnostics;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Xml;
	using System.Threading;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Data.Sqlite;
	using Renvolia.Data;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Configuration;
	using Renvolia.Authentication;
	using JetBrains.Annotations;

	public sealed class LocalArchiveAgent
	{

		private static readonly SiouxSink Sioux = new SiouxSink("ARC", "LocalArchiveAgent");

		#region Public Properties

		/// <summary>
		/// Only stores the context; the configuration node, database, queues and worker are all set
		/// up by Init, so ConfigBackup is null until Init has run and every configuration-backed
		/// property below needs Init first.
		/// </summary>
		public LocalArchiveAgent([NotNull] WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			this.Context = context;

			m_init = false;
			m_monitor = null;
			m_scanQueue = null;
			m_grrrQueue = null;
			m_uids = null;
			m_newIndex = true;
		}

		public string BasePath
		{
			// Evaluated on every access. PerformScan stores archive folders relative to this exact
			// string, and SearchIDs and PerformExpiration prepend it again, so index paths stay
			// consistent only while this value is unchanged.
			get { return PathEnv.MapPath(this.ConfigBackup.GetString("agents/disk/base-path", @".\archives\")); }
		}

		public string GlobalPath
		{
			// Folder name, under BasePath, that holds archives created without an owner.
			get { return this.ConfigBackup.GetString("agents/disk/global-path", "_GLOBAL_"); }
		}

		public bool IsZipped
		{
			get { return this.ConfigBackup.GetBoolean("backup-compression-enabled", false); }
		}

		public bool IsCrypted
		{
			get { return this.ConfigBackup.GetBoolean("backup-encryption-enabled", false); }
		}

		public string ExtMetas
		{
			// Extension of an archive's metadata file; it is the watcher filter, the ScanFolder
			// filter, and is stripped from file names to recover the archive id.
			get { return ".xml"; }
		}

		public bool IsDebugEnabled
		{
			get { return this.ConfigBackup.GetBoolean("backup-debug", false); }
		}

		public bool IsDebugSqlEnabled
		{
			get { return this.ConfigBackup.GetBoolean("backup-index-debug", false); }
		}

		/// <summary>
		/// Id is the current local tick count, an underscore and the job id; ticks
		/// 638000000000000000 and job 42 give "638000000000000000_42".
		/// </summary>
		public string MakeArchiveId([NotNull] IJob job)
		{
			return DateTime.Now.Ticks + "_" + job.JobId;
		}

		/// <summary>
		/// Returns the archive's file stem without extension, to which the spool and metadata
		/// extensions are appended. With BasePath D:\arc\, id 123_4 and owner domain CORP, name
		/// Bob, the result is D:\arc\corp\bob\123_4; with no owner it is D:\arc\_GLOBAL_\123_4.
		/// Lower-casing maps accounts that differ only in case to one folder.
		/// </summary>
		public string MakeArchivePath(string id, [CanBeNull] Token owner)
		{
			string path = this.BasePath;
			if (!path.EndsWith(@"\", StringComparison.Ordinal))
				path += @"\";

			if (owner == null)
				path = Path.Combine(path, Path.Combine(this.GlobalPath, id));
			else
				path = Path.Combine(path, Path.Combine(owner.Domain.ToLowerInvariant(), Path.Combine(owner.Name.ToLowerInvariant(), id)));

			return path;
		}

		public WatchdocContext Context { [NotNull] get; }

		#endregion

		#region Initialisation

		/// <summary>
		/// A second call after success returns at the guard; if backup is disabled in configuration
		/// it returns with nothing started, leaving IsActive false. The configuration node is
		/// reloaded on each call, so Reboot picks up changes.
		/// </summary>
		public void Init()
		{
			Sioux.Verbose("Starting local archive agent...");

			if (m_init) return;

			this.ConfigBackup = this.Context.GetConfigNode("backup", true);
			if (!this.ConfigBackup.GetBoolean("backup-enabled", false)) return;

			try
			{

				//tests existance de la base d'archives
				string path = PathEnv.MapPath(this.BasePath);

				// On Windows forward slashes are normalised, and on every platform a trailing
				// separator is ensured before the index file name is appended.
				if (Renvolia.Diagnostics.HardwareInfo.IsWin32)
				{
					path = path.Replace('/', '\\');
					if (!path.EndsWith("\\", StringComparison.Ordinal)) path += "\\";
				}
				else
				{
					if (!path.EndsWith("/", StringComparison.Ordinal)) path += "/";
				}

				if (!Directory.Exists(path))
				{
					Sioux.Warning("Creating missing archive folder: " + path);
					try
					{
						Directory.CreateDirectory(path);
					}
					catch (Exception e)
					{
						Sioux.Fatal("Failed to create archive folder " + path, e);
					}
				}

				path += "index.db";

				// The index file lives in the archive base folder and is opened in WAL journal
				// mode with full synchronous writes.
				m_cnx = new SqliteProvider(path, null, SqliteProvider.JournalMode.WAL, SqliteProvider.SynchronousMode.Full, 0, null);
				m_cnx.Open();
				if (Sioux.IsInfo) Sioux.Info(String.Format("Connected to archives v{0} index database {1}", m_cnx.ServerVersion, path));
				bool valid = false;
				try
				{
					valid = DBCheckTables();
				}
				catch (DbException e)
				{
					// When SQLite reports the file is not a database, the file is renamed to
					// index.db.old, replacing any earlier one, and the check is repeated on a
					// reopened connection. Any other DbException is swallowed here, leaving valid
					// false, so table creation runs below.
					if (e.Message.IndexOf("file is encrypted or is not a database", StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(path))
					{

						m_cnx.Close();

						if (File.Exists(path + ".old")) File.Delete(path + ".old");
						File.Move(path, path + ".old");

						m_cnx.Open();
						valid = DBCheckTables();

						Sioux.Error("Old database was invalid (" + e.Message + ") and was renamed to " + path + ".old");
					}
				}
				// A new or recreated index sets m_newIndex, which makes the worker's first pass
				// rescan the whole base folder recursively.
				if (!valid)
				{
					DBCreateTables();
					m_newIndex = true;
				}
				else
				{
					m_newIndex = false;
				}

				string sql = "UPDATE archives SET arSERIAL=0";
				DBExecuteNonQuery(sql);

			}
			catch (Exception e) when (!e.IsFatalError())
			{
				m_cnx = null;
				if (e.IsLikelyBug()) Sioux.Error("Unable to open SQLite index database", e);
				else Sioux.Error("Unable to open SQLite index database: [" + e.GetType().Name + "] " + e.Message);
				throw;
			}

			// These stay null until the database opens, so the archive API and the watcher
			// handlers can't be used before a successful Init.
			m_scanQueue = new Queue<string>();
			m_delQueue = new Queue<string>();
			m_grrrQueue = new HashSet<string>(StringComparer.Ordinal);
			m_uids = new Dictionary<string, string>(StringComparer.Ordinal);

			// The base folder is read only at its top level and the global folder recursively;
			// owner folders are reached by the worker's full rescan when m_newIndex is set, or on
			// demand through FindArchivePath.
			ScanFolder(this.BasePath, false);
			ScanFolder(this.BasePath + @"\" + this.GlobalPath, true);
			//indexer thread
			Start();

			// Set only after the worker and watcher are running, so a failed Init never reports
			// itself active.
			m_init = true;
			if (Sioux.IsInfo) Sioux.Info("LocalArchiveAgent started.");
		}

		/// <summary>
		/// The worker and watcher are stopped before the connection is closed, so no worker query
		/// runs on a closed connection. The cache is released here; Init recreates it and the
		/// queues.
		/// </summary>
		public void Shutdown()
		{
			if (Sioux.IsInfo) Sioux.Info("Stopping Local Archive Agent...");

			if (!m_init) return;
			if (this.IsRunning) Stop();

			if (m_cnx != null)
			{
				Sioux.Verbose("Closing SQLite connection...");
				m_cnx.Close();
				m_cnx = null;
			}

			if (m_uids != null)
			{
				m_uids.Clear();
				m_uids = null;
			}

			m_init = false;

			if (Sioux.IsDebug) Sioux.Debug("Local Archive Agent stopped");
		}

		public void Reboot()
		{
			Shutdown();
			Init();
		}

		#endregion

		#region Public Properties

		public bool IsActive
		{
			get { return m_init; }
		}

		#endregion

		#region Thread Control

		/// <summary>
		/// Does nothing while a worker thread exists. The worker is launched first, then BasePath
		/// and all its subfolders are watched for metadata files being created or deleted.
		/// </summary>
		public void Start()
		{
			if (m_monitor != null) return;
			if (Sioux.IsDebug) Sioux.Debug("LocalArchiveAgent monitor is starting...");
			ThreadMaster.Launch(out m_monitor, Work, "ArchiveMonitor", ThreadPriority.Normal, true);

			var watcher = new FileSystemWatcher(this.BasePath, "*" + this.ExtMetas);
			watcher.IncludeSubdirectories = true;
			watcher.Created += OnWatcherCreated;
			watcher.Deleted += OnWatcherDeleted;
			m_watcher = watcher;
			// Events are enabled only after both handlers are attached and the field is set.
			watcher.EnableRaisingEvents = true;

			if (Sioux.IsInfo) Sioux.Info("LocalArchiveAgent monitor started on " + this.BasePath + "\\*." + this.ExtMetas);
		}

		/// <summary>
		/// The watcher is disabled first so no new work is queued. The worker is then aborted; Work
		/// catches the abort, resets it and leaves its loop, which lets Join return.
		/// </summary>
		public void Stop()
		{
			if (m_monitor == null) return;

			if (m_watcher != null)
			{
				m_watcher.EnableRaisingEvents = false;
				m_watcher.Dispose();
				m_watcher = null;
			}

			m_monitor.Abort();
			m_monitor.Join();
			m_monitor = null;

			if (Sioux.IsInfo) Sioux.Info("LocalArchiveAgent monitor stopped");
		}

		public bool IsRunning
		{
			get { return m_monitor != null; }
		}

		#endregion

		#region Public Methods (Archive API)

		/// <summary>
		/// Order matters: the id is reserved in m_grrrQueue so watcher Created events and
		/// EnqueueScan skip it while files are written; the folder is created, metadata filled and
		/// saved, the spool copied, the folder cached, and then the archive is indexed
		/// synchronously. PerformScan already removes the reservation, so the removal at the end
		/// only covers an id it left behind.
		/// </summary>
		public IHALArchive Archive([NotNull] IJob document, string title, Token owner, Token manager, bool sticky, bool locked, DateTime expire)
		{
			string uid = MakeArchiveId(document);
			string path = MakeArchivePath(uid, owner);

			//on va éviter que le scan tombe dessus le temps normal de création de l'archive
			lock (m_grrrQueue)
			{
				if (!m_grrrQueue.Contains(uid))
				{
					m_grrrQueue.Add(uid);
				}
			}
			//création du path pour l'indexe local

			Renvolia.Tools.KTL.MkDir(Renvolia.Tools.KTL.ExtractPath(path), true);

			if (Sioux.IsDebug && IsDebugEnabled) Sioux.Debug($"Creating archive #{uid} of {document} in {path}");

			var archive = new Archive(this, document, uid, path);

			//on complete quelques metas si besoin
			if (sticky) archive.IsSticky = true;
			if (locked) archive.IsLocked = true;
			// Both DateTime.MinValue and DateTime.MaxValue mean no expiry was given, keeping
			// whatever the new Archive holds.
			if (expire != DateTime.MaxValue && expire != DateTime.MinValue) archive.Expires = expire;
			if (!String.IsNullOrEmpty(title)) archive.Metas.Title = title;

			if (owner != null)
			{
				// Owner fields are overwritten only when the account differs from the one the new
				// Archive already holds; a null owner makes the archive belong to
				// $GLOBAL\everyone, and a null manager to $GLOBAL\admins.
				if (archive.Owner != owner.Account)
				{
					archive.Owner = owner.Account;
					archive.OwnerFullName = owner.FullName;
				}
			}
			else
			{
				archive.Owner = @"$GLOBAL\everyone";
				archive.OwnerFullName = string.Empty;
			}

			if (manager != null)
			{
				archive.Manager = manager.Account;
				archive.ManagerFullName = manager.FullName;
			}
			else
			{
				archive.Manager = @"$GLOBAL\admins";
				archive.ManagerFullName = string.Empty;
			}


			//on enregistre les drapeaux de maestro
			archive.Metas.IsZipped = IsZipped;
			archive.Metas.IsCrypted = IsCrypted;


			//on sérialize le job en plusieurs étapes
			string s = document.HALJob.SerializeMetas();

			XmlDocument xmlJob = new XmlDocument();
			xmlJob.LoadXml(s);

			ArchiveDescriptor desc = new ArchiveDescriptor(archive.SerializeMetas(), xmlJob);
			archive.SaveMetas(desc);

			using (var reader = document.GetReadStream())
			using (var writer = archive.GetOutputStream())
			{
				reader.CopyTo(writer);
			}


			if (Sioux.IsDebug) Sioux.Debug(String.Format("Archived Job[{0}] for {1} as #{2}", document.JobId, owner == null ? "$GLOBAL" : owner.Account, uid));

			// the cache keeps the archive's folder, as GetInfo reads it
			lock (m_uids)
			{
				// An existing cache entry is kept; the value is the archive's folder, not its file
				// stem.
				if (!m_uids.ContainsKey(uid))
					m_uids[uid] = Renvolia.Tools.KTL.ExtractPath(path);
			}

			//on va indexer immédiatement ce job
			PerformScan(archive);

			lock (m_grrrQueue)
			{
				if (m_grrrQueue.Contains(uid))
				{
					m_grrrQueue.Remove(uid);
				}
			}

			return archive;
		}

		/// <summary>
		/// The folder comes from the cache or a disk search and the Archive is built from folder
		/// plus id. Null is returned only when no metadata file is found; an invalid archive is
		/// still returned, after its id is queued for removal from the index and the worker is
		/// woken.
		/// </summary>
		public IHALArchive GetInfo([NotNull] string uid)
		{
			var path = FindArchivePath(uid);
			if (path == null)
			{
				return null;
			}

			if (!path.EndsWith(@"\", StringComparison.Ordinal)) path += @"\";

			var archive = new Archive(this, uid, path + uid);

			//on scanne plus ici
			if (!archive.IsValid)
			{
				Sioux.Warning("Old archive #" + uid + " not found! Cleaning index...");

				// Taking this before m_delQueue matches the worker's lock order (this, then the
				// queues), so the two can't deadlock.
				lock (this)
				{
					lock (m_delQueue)
					{
						m_delQueue.Enqueue(uid);
					}
					Monitor.Pulse(this);
				}
			}

			return archive;
		}

		/// <summary>
		/// Metadata is written at once but re-indexing is only queued; there is no pulse, so a
		/// waiting worker picks it up at its next pass, at most a minute later.
		/// </summary>
		public void SetInfo([NotNull] IHALArchive archive)
		{
			Contract.NotNull(archive, nameof(archive));

			if (!archive.IsValid)
			{
				throw new ArgumentException("Archive #" + archive.Id + " is invalid!", nameof(archive));
			}
			archive.Update();

			EnqueueScan(archive.Id);
		}

		/// <summary>
		/// The sort key may start with '-' to reverse it; null or empty means "-DATE", newest
		/// first, and unknown keys sort by creation date. For "-user" the reversed column list is
		/// "arOWNER,arOWNERFULLNAME". The same filters first produce total through a count query,
		/// then the query is reused to fetch ids and paths for the requested page.
		/// </summary>
		public List<string> SearchIDs(string filterDomain, string filterUser, string filterFullname, string filterTitle, string filterType, string filterCode, string filterStation, string filterQueue, DateTime dateFrom, DateTime dateTo, string sort, int start, int count, out long total)
		{
			total = 0;

			if (String.IsNullOrEmpty(sort)) sort = "-DATE";
			bool reverse = false;
			if (sort.StartsWith("-", StringComparison.Ordinal))
			{
				reverse = true;
				sort = sort.Substring(1);
			}

			string sortBy;
			string s = sort.ToUpperInvariant();
			switch (s)
			{

				case "DATE":
					sortBy = "arCREATED";
					break;
				case "USER":
					sortBy = "arOWNER,arOWNERFULLNAME";
					break;
				case "FULLNAME":
					sortBy = "arOWNERFULLNAME,arOWNER";
					break;
				case "PAGES":
					sortBy = "arPAGES, arSIZE, arCREATED";
					break;
				case "TITLE":
					sortBy = "arTITLE, arOWNER, arCREATED";
					break;
				case "TYPE":
					sortBy = "arTYPE, arTITLE, arCREATED";
					break;
				case "EXPIRES":
					sortBy = "arEXPIRES, arCREATED, arSIZE";
					break;
				case "STATION":
					sortBy = "arSTATION,arSTATIONIP,arCREATED";
					break;
				case "CODE":
					sortBy = "arCODE, arTITLE,arOWNER,arCREATED";
					break;
				case "QUEUE":
					sortBy = "arQUEUE,arSTATION,arTITLE,arOWNER,arCREATED";
					break;

				default:
					sortBy = "arCREATED";
					break;
			}

			if (reverse) sortBy = SqlHelper.ReverseSortBy(sortBy);

			SqlSelectQuery sql = new SqlSelectQuery(SqlServerType.SQLite, "count(arID)", "archives");

			if (!String.IsNullOrEmpty(filterUser))
			{
				if (String.IsNullOrEmpty(filterDomain)) filterDomain = this.Context.Directories.DefaultDirectory;
				sql.AddWhereEQ("arOWNER", filterDomain + "\\" + filterUser);
			}
			else if (!String.IsNullOrEmpty(filterDomain))
			{
				sql.AddWhereLK("arOWNER", filterDomain + "\\%");
			}

			// DateTime.MinValue and DateTime.MaxValue leave that end of the date range open.
			if (dateFrom != DateTime.MinValue)
			{
				sql.AddWhereGE("arCREATED", dateFrom);
			}

			if (dateTo != DateTime.MaxValue)
			{
				sql.AddWhereLE("arCREATED", dateTo);
			}

			if (!String.IsNullOrEmpty(filterQueue))
			{
				sql.AddWhereEQ("arQUEUE", filterQueue);
			}

			if (!String.IsNullOrEmpty(filterType))
			{
				sql.AddWhereEQ("arTYPE", filterType);
			}
			if (!String.IsNullOrEmpty(filterTitle))
			{
				sql.AddWhereLK("arTITLE", SqlHelper.LikeMatch(filterTitle));
			}

			if (!String.IsNullOrEmpty(filterFullname))
			{
				sql.AddWhereLK("arOWNERFULLNAME", SqlHelper.LikeMatch(filterFullname));
			}

			if (!String.IsNullOrEmpty(filterCode))
			{
				sql.AddWhereLK("arCODE", SqlHelper.LikeMatch(filterCode));
			}

			if (!String.IsNullOrEmpty(filterStation))
			{
				sql.AddWhereLK("arSTATION", SqlHelper.LikeMatch(filterStation));
			}

			total = DBExecuteScalarLong(sql.ToString());

			if (total == 0) return new List<string>(0);

			sql.Select = "arID, arPATH";
			// A start or count of zero or less leaves that part of the paging unset.
			if (start > 0) sql.Start = start;
			if (count > 0) sql.Count = count;
			sql.TableCount = total;
			sql.OrderBy = sortBy;

			var results = new List<string>();

			// The m_cnx lock is held for the whole read because DBExecuteReader releases it on
			// return; hits not yet cached are stored as BasePath plus the indexed relative path,
			// so GetInfo later avoids a disk search.
			lock (m_cnx)
			{
				using (var rdr = DBExecuteReader(sql.ToString()))
				{
					lock (m_uids)
					{
						while (rdr.Read())
						{
							string uid = rdr.GetString(0);
							string path = rdr.GetString(1);
							results.Add(uid);
							if (!m_uids.ContainsKey(uid))
							{
								m_uids.Add(uid, BasePath + path);
							}
						}
					}
				}
			}

			return results;
		}

		/// <summary>
		/// Same filter rules as SearchIDs, with no sorting or paging; returns only the count.
		/// </summary>
		public long CountIDs(string filterDomain, string filterUser, string filterFullName, string filterTitle, string filterType, string filterCode, string filterStation, string filterQueue, DateTime dateFrom, DateTime dateTo)
		{

			SqlSelectQuery sql = new SqlSelectQuery(SqlServerType.SQLite, "count(arID)", "archives");

			if (!String.IsNullOrEmpty(filterUser))
			{
				if (String.IsNullOrEmpty(filterDomain)) filterDomain = this.Context.Directories.DefaultDirectory;
				sql.AddWhereEQ("arOWNER", filterDomain + "\\" + filterUser);
			}
			else if (!String.IsNullOrEmpty(filterDomain))
			{
				sql.AddWhereLK("arOWNER", filterDomain + "\\%");
			}

			if (dateFrom != DateTime.MinValue)
			{
				sql.AddWhereGE("arCREATED", dateFrom);
			}

			if (dateTo != DateTime.MaxValue)
			{
				sql.AddWhereLE("arCREATED", dateTo);
			}

			if (!String.IsNullOrEmpty(filterQueue))
			{
				sql.AddWhereEQ("arQUEUE", filterQueue);
			}

			if (!String.IsNullOrEmpty(filterType))
			{
				sql.AddWhereEQ("arTYPE", filterType);
			}

			if (!String.IsNullOrEmpty(filterUser))
			{
				sql.AddWhereEQ("arOWNER", (String.IsNullOrEmpty(filterDomain) ? this.Context.Directories.DefaultDirectory : filterDomain) + "\\" + filterUser);
			}
			else if (!String.IsNullOrEmpty(filterDomain))
			{
				sql.AddWhereLK("arOWNER", filterDomain + "\\%");
			}

			if (!String.IsNullOrEmpty(filterTitle))
			{
				sql.AddWhereLK("arTITLE", SqlHelper.LikeMatch(filterTitle));
			}

			if (!String.IsNullOrEmpty(filterFullName))
			{
				sql.AddWhereLK("arOWNERFULLNAME", SqlHelper.LikeMatch(filterFullName));
			}

			if (!String.IsNullOrEmpty(filterCode))
			{
				sql.AddWhereLK("arCODE", SqlHelper.LikeMatch(filterCode));
			}

			if (!String.IsNullOrEmpty(filterStation))
			{
				sql.AddWhereLK("arSTATION", SqlHelper.LikeMatch(filterStation));
			}

			long stat = DBExecuteScalarLong(sql.ToString());

			return stat;
		}

		/// <summary>
		/// The cache entry goes first so lookups stop resolving to files being removed. Spool
		/// (.spl.gz when zipped, else .spl), metadata file and index row are removed in that order;
		/// each failure is logged and the next step still runs, except a thread abort, which is
		/// rethrown so Stop can end the worker when expiration calls this. A metadata file left
		/// behind is found again by the next full scan.
		/// </summary>
		public void Delete(IHALArchive archive)
		{
			if (!archive.IsValid)
			{
				throw new ArgumentException("Invalid archive #" + archive.Id, nameof(archive));
			}

			if (Sioux.IsDebug && IsDebugEnabled) Sioux.Debug("Deleting archive #" + archive.Id + " in " + archive.Path);

			lock (m_uids)
			{
				m_uids.Remove(archive.Id);
			}

			bool zip = archive.IsValid ? archive.IsZipped : File.Exists(archive.Path + ".spl.gz");

			var fileSpl = archive.Path + (zip ? ".spl.gz" : ".spl");
			var fileMeta = archive.Path + this.ExtMetas;

			try
			{
				if (File.Exists(fileSpl))
				{
					File.Delete(fileSpl);
				}
				else
				{
					Sioux.Warning("Archive spool " + fileSpl + " not found! Skipping...");
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				if (e.IsLikelyBug()) Sioux.Warning("Failed to delete spool file " + fileSpl, e);
				else Sioux.Warning("Failed to delete spool file " + fileSpl + ": [" + e.GetType().Name + "] " + e.Message);
			}

			try
			{
				if (File.Exists(fileMeta))
				{
					File.Delete(fileMeta);
				}
				else
				{
					Sioux.Warning("Archive metas " + fileMeta + " not found!? Skipping...");
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				Sioux.Warning("Failed to delete metas file " + fileMeta + ": [" + e.GetType().Name + "] " + e.Message + ". Archive will respawn at the next reboot!");
			}

			try
			{
				PerformDeletion(archive.Id);
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				if (e.IsLikelyBug()) Sioux.Error("Failed to unregister archive #" + archive.Id + " from the index", e);
				else Sioux.Warning("Failed to unregister archive #" + archive.Id + " from the index: [" + e.GetType().Name + "] " + e.Message);
			}

			if (Sioux.IsInfo) Sioux.Info("Archive #" + archive.Id + " has been deleted");
		}

		/// <summary>
		/// Each id is resolved through GetInfo; ids not found or invalid are skipped, and one
		/// failure is logged without stopping the rest.
		/// </summary>
		public void DeleteIDs([NotNull] string[] ids)
		{
			foreach (string s in ids)
			{
				try
				{
					var a = this.GetInfo(s) as Archive;
					if (a != null && a.IsValid)
					{
						this.Delete(a);
					}
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (Exception e)
				{
					if (e.IsLikelyBug()) Sioux.Error("Failed to delete archive #" + s, e);
					else Sioux.Warning("Failed to delete archive #" + s + ": [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		#endregion

		#region Statistics

		public long UsedSize
		{
			get { return 0; }
		}

		#endregion

		#region Public Methods (Backup API)

		/// <summary>
		/// Holding m_cnx keeps other index queries out while the cache, both queues and the table
		/// are emptied; m_newIndex then makes the worker rebuild everything with a recursive scan,
		/// and the pulse wakes it.
		/// </summary>
		public void RefreshIndex()
		{
			lock (m_cnx)
			{
				lock (m_uids)
				{
					m_uids.Clear();
				}
				lock (m_scanQueue)
				{
					m_scanQueue.Clear();
				}
				lock (m_delQueue)
				{
					m_delQueue.Clear();
				}
				DBExecuteNonQuery("DELETE FROM archives;");
				m_newIndex = true;
				lock (this)
				{
					Monitor.Pulse(this);
				}
			}
		}

		#endregion

		#region Disk Scanner / Index

		/// <summary>
		/// The cache is checked first. Otherwise BasePath and all its subfolders are searched, and a
		/// hit is cached and queued for scanning.
		/// </summary>
		private string FindArchivePath(string uid)
		{
			string path;

			lock (m_uids)
			{
				m_uids.TryGetValue(uid, out path);
			}
			if (path != null) return path;

			//toujours pas? bon alors faut encore ratisser :°(
			path = FindArchiveInSubPathEx(this.BasePath, uid);
			if (path != null)
			{
				lock (m_uids)
				{
					// Queued without a pulse, so the index is refreshed when the worker next
					// passes.
					m_uids[uid] = path;
					EnqueueScan(uid);
				}
			}

			return path;
		}

		/// <summary>
		/// Searches every subfolder for the id's .xml file and returns the folder of the first hit;
		/// with several hits the first in enumeration order wins and a warning is logged.
		/// </summary>
		private static string FindArchiveInSubPathEx(string path, string uid)
		{
			var root = new DirectoryInfo(path);
			if (!root.Exists) return null;

			var dirs = root.GetFileSystemInfos(uid + ".xml", SearchOption.AllDirectories);
			if (dirs.Length == 0) return null;
			if (dirs.Length == 1)
			{
				return Renvolia.Tools.KTL.ExtractPath(dirs[0].FullName);
			}

			if (Sioux.IsWarning) Sioux.Warning("Found multiple hits for archive #" + uid + " ! Using '" + dirs[0].FullName);
			return Renvolia.Tools.KTL.ExtractPath(dirs[0].FullName);
		}

		/// <summary>
		/// Each metadata file gives an id by dropping the extension (637_12.xml gives 637_12); its
		/// folder is cached and a scan queued unless the id is reserved by Archive.
		/// </summary>
		private void ScanFolder(string path, bool recursive)
		{
			var root = new DirectoryInfo(path);
			if (!root.Exists) return;

			int len = this.ExtMetas.Length;
			foreach (var file in root.GetFiles("*" + this.ExtMetas))
			{
				string name = file.Name;
				name = name.Substring(0, name.Length - len);
				lock (m_uids)
				{
					m_uids[name] = path;
					EnqueueScan(name);
				}
			}
			if (recursive)
			{
				foreach (var dir in root.GetDirectories())
				{
					ScanFolder(dir.FullName, true);
				}
			}
		}

		#endregion

		#region Worker

		/// <summary>
		/// Both null selects the global folder; a null domain alone falls back to the default
		/// directory. A null user with a non-null domain fails at ToLowerInvariant.
		/// </summary>
		public string GetUserPath(string domain, string user)
		{
			if (domain == null && user == null)
			{
				return BasePath + this.GlobalPath;
			}
			else
			{
				if (domain == null) domain = this.Context.Directories.DefaultDirectory;
				return BasePath + domain.ToLowerInvariant() + "\\" + user.ToLowerInvariant() + "\\";
			}
		}

		/// <summary>
		/// Each pass: full rescan if flagged, wait when both queues are empty, process one deletion
		/// or else one scan, expire archives when over 30 seconds have passed, then sleep 100 ms.
		/// One item per pass bounds throughput to about ten ids a second.
		/// </summary>
		private void Work()
		{
			// DateTime.MinValue makes the first pass run expiration immediately.
			DateTime timeRefresh = DateTime.MinValue;
			while (true)
			{
				try
				{

					//si on doit se réindexer, c'est ici : on force le scan complet, bloquant!
					if (m_newIndex)
					{
						if (Sioux.IsVerbose) Sioux.Verbose("Reindexing archives base at " + this.BasePath + " ...");
						ScanFolder(this.BasePath, true);
						if (Sioux.IsVerbose) Sioux.Verbose("Archives index regenerated");
						// Cleared after the rescan has queued every archive; those scans are then
						// worked off one per pass.
						m_newIndex = false;
					}

					//on attend qu'un nouveau truc arrive
					lock (this)
					{
						int count;
						lock (m_scanQueue)
						{
							lock (m_delQueue)
							{
								count = m_scanQueue.Count + m_delQueue.Count;
							}
						}

						if (count == 0)
						{
							// The queue count is taken under the lock on this and Wait releases
							// that lock atomically; since every pulse also needs this lock, a
							// pulse can't slip in between the check and the wait and be lost. The
							// one-minute timeout keeps expiration running when nothing arrives.
							Monitor.Wait(this, TimeSpan.FromMinutes(1));
						}
					}

					//la suppression est prioritaire
					string uid = null;
					bool delete = false;

					lock (m_delQueue)
					{
						if (m_delQueue.Count > 0)
						{
							uid = m_delQueue.Dequeue();
							delete = true;
						}
					}

					if (uid == null)
					{
						lock (m_scanQueue)
						{
							if (m_scanQueue.Count > 0)
							{
								uid = m_scanQueue.Dequeue();
								delete = false;
							}
						}
					}

					try
					{
						if (uid != null)
						{
							if (delete)
								PerformDeletion(uid);
							else
								PerformScan(uid);
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// A failing item is logged and dropped; the loop carries on with the next
						// one.
						Sioux.Warning("Exception while processing " + (delete ? "deletion " : "scan ") + " on archive #" + uid + ": [" + e.GetType().Name + "] " + e.Message);
					}

					if (DateTime.Now.Subtract(timeRefresh).TotalSeconds > 30)
					{
						try
						{
							this.PerformExpiration();
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (e.IsLikelyBug()) Sioux.Warning("Archive expiration test failed", e);
							else Sioux.Warning("Archive expiration test failed: [" + e.GetType().Name + "] " + e.Message);
						}
						timeRefresh = DateTime.Now;
					}

					Thread.Sleep(TimeSpan.FromMilliseconds(100));
				}
				catch (ThreadAbortException)
				{
					// Raised by Stop; ResetAbort cancels the abort and break ends the thread
					// cleanly.
					Sioux.Debug("LocalArchiveAgent monitor thread aborted");
					Thread.ResetAbort();
					break;
				}
				catch (Exception e)
				{
					// Any other error is logged and the loop keeps running.
					Sioux.Fatal("Archive worker thread failed!", e);
				}
			}
		}

		/// <summary>
		/// Rows whose arEXPIRES is at or before now are collected and their folders cached while
		/// the reader is open under m_cnx; deletion runs only after the reader is closed, since
		/// Delete issues its own queries.
		/// </summary>
		private void PerformExpiration()
		{
			var list = new List<string>();
			lock (m_cnx)
			{
				using (var rdr = DBExecuteReader("SELECT arID, arPATH FROM archives WHERE arEXPIRES<=" + SqlHelper.DateToString(DateTime.Now, SqlServerType.SQLite)))
				{
					while (rdr.Read())
					{
						string uid = rdr.GetString(0);
						list.Add(uid);
						lock (m_uids)
						{
							if (!m_uids.ContainsKey(uid))
							{
								m_uids[uid] = BasePath + rdr.GetString(1);
							}
						}
					}
				}
			}
			if (list.Count == 0)
			{
				return; //nothing to do
			}

			if (Sioux.IsDebug && IsDebugEnabled) Sioux.Debug($"Expiring {list.Count:N0} local archives...");

			string[] uids = list.ToArray();
			this.DeleteIDs(uids);
		}

		/// <summary>
		/// Also drops the id from the cache, so a later lookup has to search the disk again.
		/// </summary>
		private void PerformDeletion(string uid)
		{
			//on va supprimer que de l'index (pas le fichier!)
			var sql = new SqlDeleteQuery(SqlServerType.SQLite, "archives");
			sql.AddWhereEQ("arID", uid);

			DBExecuteNonQuery(sql.ToString());

			lock (m_uids)
			{
				m_uids.Remove(uid);
			}
		}

		/// <summary>
		/// Goes through GetInfo, which may search the disk and, for an invalid archive, queue its
		/// id for index removal.
		/// </summary>
		private void PerformScan(string uid)
		{
			var archive = (Archive)GetInfo(uid);

			if (archive == null)
			{
				Sioux.Debug("Aborting scan for archive #" + uid + ": not found");
				return;
			}

			this.PerformScan(archive);
		}

		/// <summary>
		/// The location stored in the index is the archive folder minus the BasePath prefix, so the
		/// folder must lie under BasePath. An existing row is updated, otherwise one is inserted;
		/// the reservation is cleared before executing, and a failed statement is logged with its
		/// SQL and rethrown.
		/// </summary>
		private void PerformScan(Archive archive)
		{
			//mise à jour de l'index
			string sql;

			string path = Renvolia.Tools.KTL.ExtractPath(archive.Path);

			string loc = path.Substring(BasePath.Length);

			if (DBIsInIndex(archive.Id))
			{
				sql = archive.Metas.GetUpdateString(archive.Id, loc);
			}
			else
			{
				sql = archive.Metas.GetInsertString(archive.Id, loc);
			}

			lock (m_grrrQueue)
			{
				if (m_grrrQueue.Contains(archive.Id))
				{
					m_grrrQueue.Remove(archive.Id);
				}
			}

			try
			{
				DBExecuteNonQuery(sql);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("PerformScan failure: " + sql, e);
				throw;
			}

			lock (m_uids)
			{
				if (!m_uids.ContainsKey(archive.Id))
				{
					m_uids.Add(archive.Id, path);
				}
			}
		}

		/// <summary>
		/// Ids reserved by Archive and ids already queued are skipped; the duplicate check scans
		/// the whole queue. No pulse is sent.
		/// </summary>
		private void EnqueueScan(string uid)
		{
			lock (m_scanQueue)
			{
				lock (m_grrrQueue)
				{
					if (m_grrrQueue.Contains(uid)) return;
				}

				if (!m_scanQueue.Contains(uid)) m_scanQueue.Enqueue(uid);
			}
		}

		/// <summary>
		/// Runs on a watcher thread. The cache is pointed at the folder the event reports; ids
		/// reserved by Archive are skipped so its own file write doesn't queue a scan, otherwise
		/// the id is queued and the worker woken.
		/// </summary>
		private void OnWatcherCreated(object sender, FileSystemEventArgs e)
		{
			if (!this.IsRunning) return;

			string uid = Renvolia.Tools.KTL.RemoveExtension(Path.GetFileName(e.FullPath));
			string path = Renvolia.Tools.KTL.ExtractPath(e.FullPath);

			if (Sioux.IsDebug && IsDebugEnabled) Sioux.Debug("OnArchiveCreated: #" + uid + " in " + path);

			lock (m_uids)
			{
				if (m_uids.ContainsKey(uid)) m_uids.Remove(uid);
				m_uids[uid] = path;
			}

			lock (m_grrrQueue)
			{
				if (m_grrrQueue.Contains(uid)) return;
			}

			lock (m_scanQueue)
			{
				if (!m_scanQueue.Contains(uid)) m_scanQueue.Enqueue(uid);
			}

			lock (this)
			{
				Monitor.Pulse(this);
			}
		}

		/// <summary>
		/// Mirrors OnWatcherCreated: the id is uncached and, unless reserved, queued for removal
		/// from the index. A Delete call also raises this event, which just repeats its index
		/// removal.
		/// </summary>
		private void OnWatcherDeleted(object sender, FileSystemEventArgs e)
		{
			if (!this.IsRunning) return;

			string uid = Renvolia.Tools.KTL.RemoveExtension(Path.GetFileName(e.FullPath));
			string path = Renvolia.Tools.KTL.ExtractPath(e.FullPath); // juste pour le fun :)

			if (Sioux.IsDebug && IsDebugEnabled) Sioux.Debug("OnArchiveDeleted: #" + uid + " in " + path);

			lock (m_uids)
			{
				if (m_uids.ContainsKey(uid)) m_uids.Remove(uid);
			}

			lock (m_grrrQueue)
			{
				if (m_grrrQueue.Contains(uid)) return;
			}

			lock (m_delQueue)
			{
				if (!m_delQueue.Contains(uid)) m_delQueue.Enqueue(uid);
			}

			lock (this)
			{
				Monitor.Pulse(this);
			}
		}

		#endregion

		#region Database

		private bool m_init;
		private Thread m_monitor;
		/// <summary>
		/// Archive id to its folder; filled by scans, searches, expiration and watcher events, and
		/// locked on every access.
		/// </summary>
		private Dictionary<string, string> m_uids;
		private Queue<string> m_scanQueue;
		private Queue<string> m_delQueue;
		/// <summary>
		/// Ids whose files Archive is still writing; scans and watcher events skip them until
		/// PerformScan indexes the archive.
		/// </summary>
		private HashSet<string> m_grrrQueue;

		private FileSystemWatcher m_watcher;

		/// <summary>
		/// Mapped through PathEnv in DBCreateTables; a new value set through SqlScriptPath only
		/// matters when tables are next created.
		/// </summary>
		private string m_pathSqlScript = @".\sql\sqlite_archives.sql";

		private SqliteProvider m_cnx;
		/// <summary>
		/// When true, the worker's next pass runs a full recursive rescan and then clears it.
		/// </summary>
		private bool m_newIndex;

		/// <summary>
		/// Assigned by Init; internal so other types in the assembly can read backup settings.
		/// </summary>
		internal Renvolia.Configuration.ConfigNode ConfigBackup;
		internal const string ArchivesTableName = "archives";

		public string SqlScriptPath
		{
			get { return m_pathSqlScript; }
			set { m_pathSqlScript = value; }
		}

		/// <summary>
		/// Checks only that a table named archives exists in sqlite_master, not its columns; with
		/// no connection it reports false.
		/// </summary>
		private bool DBCheckTables()
		{
			if (m_cnx == null) return false;

			string query = "SELECT count(*) FROM sqlite_master WHERE name='archives'";
			if (DBExecuteScalarLong(query) == 0)
			{
				if (Sioux.IsDebug && IsDebugEnabled) Sioux.Debug("Check failed: table 'archives' not found!");
				return false;
			}
			return true;
		}

		/// <summary>
		/// The whole script runs as one non-query; load and run failures are wrapped in exceptions
		/// naming the file or the step.
		/// </summary>
		private void DBCreateTables()
		{
			string file = PathEnv.MapPath(m_pathSqlScript);
			string script;
			try
			{
				script = File.ReadAllText(file);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				throw new Exception("Unable to load archive sql script from " + file + ": " + e.Message, e);
			}
			try
			{
				DBExecuteNonQuery(script);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				throw new Exception("Unable to upload the archive sql script: " + e.Message, e);
			}
		}

		/// <summary>
		/// The id is encoded by SqlHelper before being placed in the SQL text.
		/// </summary>
		private bool DBIsInIndex(string uid)
		{
			string sql = "SELECT count(arID) FROM archives WHERE arID=" +
			SqlHelper.SQLEncode(uid, SqlServerType.SQLite, false);

			long count = DBExecuteScalarLong(sql);
			return (count >= 1);
		}

		/// <summary>
		/// Returns 0 when there is no connection, so counts read as empty rather than failing.
		/// </summary>
		private long DBExecuteScalarLong(string sql)
		{
			if (m_cnx == null) return 0;
			if (Sioux.IsDebug && IsDebugSqlEnabled) Sioux.Debug("ExecSL: " + sql);

			lock (m_cnx)
			{
				object r = m_cnx.ExecuteScalar(sql);
				return SqlHelper.ObjectToLong(r, 0);
			}
		}

		private int DBExecuteNonQuery(string sql)
		{
			if (m_cnx == null) return 0;
			if (Sioux.IsDebug && IsDebugSqlEnabled) Sioux.Debug("ExeNQ: " + sql);

			lock (m_cnx)
			{
				return m_cnx.ExecuteNonQuery(sql);
			}
		}

		/// <summary>
		/// The lock only covers starting the query and is released on return, so callers lock m_cnx
		/// themselves for as long as they read, as SearchIDs and PerformExpiration do. Returns null
		/// without a connection.
		/// </summary>
		private DbDataReader DBExecuteReader(string sql)
		{
			if (m_cnx == null) return null;
			if (Sioux.IsDebug && IsDebugSqlEnabled) Sioux.Debug("ExecRDR: " + sql);

			lock (m_cnx)
			{
				return m_cnx.ExecuteReader(sql);
			}
		}

		#endregion
	}

}
