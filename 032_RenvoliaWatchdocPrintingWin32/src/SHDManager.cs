namespace Renvolia.Watchdoc.Printing.Win32
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System.Security;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Printing.Win32.API;
	using Renvolia.Win32;

	/// <summary>SHD Files Manager</summary>
	/// <remarks>
	/// Classic : [D]ddddd.SHD [D]ddddd.SPL ... up to Windows 2000
	/// Fuzzy : FPddddd.SHD FPddddd.SPL ... from XP and above (includes a proper header in SHD)
	/// </remarks>
	internal sealed class SHDManager : IDisposable
	{
		/// <summary>
		/// Both caches and the queue are guarded by lock(this), because watcher events arrive on
		/// thread-pool threads while callers query job paths.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WINSPL", "SHDManager");

		/// <summary>Queue of SHD files waiting to be processed</summary>
		private Queue<FileInfo> m_newFiles = new Queue<FileInfo>();
		/// <summary>Cache for opened SHD files (indexed by filename)</summary>
		private Dictionary<string, SHDInfos> m_SHDFiles = new Dictionary<string, SHDInfos>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Cache for opened SHD files (indexed by jobid)</summary>
		private Dictionary<Int32, SHDInfos> m_SHDIds = new Dictionary<Int32, SHDInfos>();
		/// <summary>Liste des répertoires à surveiller</summary>
		private Dictionary<string, FileSystemWatcher> m_watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Indiquer si on doit signal des évènements
		/// </summary>
		private bool m_running;

		/// <summary>Constructeur</summary>
		public SHDManager()
		{
		}

		/// <summary>Destructeur</summary>
		~SHDManager()
		{
			// The finalizer path only drops references; watchers are disposed only from Dispose().
			Dispose(false);
		}

		/// <summary>Add a spooler directory to monitor</summary>
		/// <param name="path">Path to monitor</param>
		/// <remarks>Path must ends with a \</remarks>
		public void AddPath(string path)
		{
			// Paths are matched case-insensitively. The trailing backslash matters because
			// GetJobSpoolPath appends file names to watcher.Path directly.
			if (m_watchers.ContainsKey(path))
				return;

			var watcher = new FileSystemWatcher(path, "*.SHD");
			watcher.IncludeSubdirectories = false;
			watcher.Created += m_watcher_Created;
			watcher.Changed += m_watcher_Changed;
			watcher.Deleted += m_watcher_Deleted;
			m_watchers[path] = watcher;
			// When not running, the watcher stays disabled until Start() enables it.
			if (m_running)
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Adding SHD monitoring on " + watcher.Path);

				watcher.EnableRaisingEvents = true;

				// Scan quickly for new SHD
				RescanFPFiles();
			}
		}

		/// <summary>Start the monitoring, and indexing of SHD files</summary>
		public void Start()
		{
			// Reset runs before events are enabled, so the initial enumeration does not race with
			// Created/Changed handlers.
			Reset();

			m_running = true;

			// Demarrer le monitoring des repertoires
			foreach (var watcher in m_watchers.Values)
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Starting SHD monitoring on " + watcher.Path);
				watcher.EnableRaisingEvents = true;
			}
		}

		/// <summary>Stop the monitoring, and indexing of SHD files</summary>
		public void Stop()
		{
			// Stopper le monitoring des repertoires
			foreach (var watcher in m_watchers.Values)
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Stopped SHD montoring on " + watcher.Path);
				watcher.EnableRaisingEvents = false;
			}

			// Cleared after disabling the watchers, so handlers already in flight return at their
			// m_running check.
			m_running = false;
		}

		/// <summary>Returns 'true' if we can access SHDs files without locking the whole spooler service</summary>
		public bool IsBruteForced
		{
			// This always returns true, so ProcessFuzzySHD always reads through the raw volume and
			// never takes the FileStream branch.
			get { return true; }
		}

		/// <summary>Reset the SHD indexer (list of all SHD present in all spooler directories)</summary>
		public void Reset()
		{
			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath) Sioux.Debug("SHD Manager Reset");

			// Interdire l'enregistrement des SHD tant que tout n'a pas ete enumere
			lock (this)
			{
				// vider le cache des SHD
				m_SHDFiles.Clear();
				m_SHDIds.Clear();

				// Enumerer tous les fichiers *.SHD dans les répertoires surveilles
				foreach (var watcher in m_watchers.Values)
				{
					// This lists every SHD in the folder; new files that appear later reach the
					// queue through watcher events.
					var files = System.IO.Directory.GetFiles(watcher.Path, "*.SHD");
					foreach (string file in files)
					{
						var shd = new FileInfo(file);
						try
						{
							// FP files are only queued, because their job id needs a disk read.
							// Classic files are registered at once because the id is in the name.
							if (shd.Name.StartsWith("FP", StringComparison.OrdinalIgnoreCase))
							{ // Fuzzy SHD (XP+)
								m_newFiles.Enqueue(shd);
							}
							else if (shd.Name.Length >= 9)
							{
								// Names of fewer than 9 characters (5 digits plus ".SHD") that do
								// not start with FP are ignored.
								char firstDigit = shd.Name[0];
								if (firstDigit >= '0' && firstDigit <= '9')
								{ // Classic SHD (<= W2K)
									ProcessClassicSHD(shd);
								}
								else
								{ // prefix incconu
									// Queued files that do not start with FP are later handled as
									// classic by ProcessNewFiles.
									m_newFiles.Enqueue(shd);
								}
							}
						}
						catch (Exception e)
						{
							Sioux.Fatal("SHD file '" + shd.Name + "' parsing failed: " + e.Message);
						}
					}
				}
			}
		}

		/// <summary>Retieves SHD informations from a file</summary>
		/// <param name="info">Informations on the file</param>
		/// <returns>SHD informations object</returns>
		private SHDInfos GetInfos(FileInfo info)
		{
			var shd = new SHDInfos();
			shd.Name = info.Name;
			// The last 4 characters are replaced, so "FP00012.SHD" maps to "FP00012.SPL" in the
			// same folder.
			shd.Path = info.FullName.Substring(0, info.FullName.Length - 4) + ".SPL";
			return shd;
		}

		/// <summary>Add a SHD to the list (if not already known), and index it by jobid</summary>
		/// <param name="shd"></param>
		private void RegisterSHD(SHDInfos shd)
		{
			// lock(this) is re-entrant, so Reset and GetJobSpoolPath can call this while already
			// holding it.
			lock (this)
			{ // pour etre sur que l'enumeration n'est pas en cours, ce qui creerait des fantomes...

				if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
					Sioux.Debug("ADD " + shd.Name + " as job #" + shd.JobId.ToString());

				// Each name and each job id points to a single entry; a newer registration
				// replaces the older one.
				string key = shd.Name;
				if (m_SHDFiles.ContainsKey(key)) m_SHDFiles.Remove(key);
				if (m_SHDIds.ContainsKey(shd.JobId)) m_SHDIds.Remove(shd.JobId);

				m_SHDFiles[key] = shd;
				m_SHDIds[shd.JobId] = shd;
			}
		}

		/// <summary>Process a classic SHD file</summary>
		/// <param name="info">Informations on the file</param>
		private void ProcessClassicSHD(FileInfo info)
		{
			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
				Sioux.Debug("Processing Classic " + info.Name);

			// Identifiee le job #
			int id = StringConverters.ToInt32(info.Name.Substring(0, info.Name.Length - 4), 0);
			// "00012.SHD" gives "00012", which parses to 12. Ids of zero or below are not
			// registered.
			if (id <= 0)
				return;

			// Obtient les informations sur le fichier SHD
			SHDInfos shd = GetInfos(info);
			shd.JobId = id;

			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
				Sioux.Debug("Found ID #" + shd.JobId.ToString() + " for SHD file " + shd.Name);

			RegisterSHD(shd);
		}

		/// <summary>Process A fuzzy SHD File</summary>
		/// <param name="info">Informations on the file</param>
		private void ProcessFuzzySHD(FileInfo info)
		{
			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
				Sioux.Debug("Processing Fuzzy " + info.Name);

			// Obtient les informations sur le fichier SHD
			var shd = GetInfos(info);

			// Starts from IsBruteForced; an IOException on the plain read also switches to the
			// raw-volume read.
			bool bruteForce = IsBruteForced;
			int jobid = -1;
			if (!bruteForce)
			{
				try
				{
					var fs = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					byte[] data = new byte[16];
					fs.Read(data, 0, 16);
					fs.Close();
					// The job id is the little-endian Int32 at byte 12 of the SHD header.
					jobid = BitConverter.ToInt32(data, 12);
					shd.JobId = jobid;

					if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
						Sioux.Debug("Found ID #" + jobid.ToString() + " for unlocked SHD file " + shd.Name);
				}
				catch (IOException)
				{
					bruteForce = true;
				}
			}

			if (bruteForce)
			{
				// Reads the first 512 bytes of the file straight from the volume, bypassing the
				// spooler's lock on the file.
				var violator = new FileViolator(info.FullName);
				try
				{
					violator.Read();
					// Data is non-null here because Read throws on every failure before it sets
					// the checked flag.
					var data = violator.Data;

					// On a les donnees, il faut retrouver l'id du job associe
					jobid = BitConverter.ToInt32(data, 12);
					if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
						Sioux.Debug("Found ID #" + jobid.ToString() + " for locked SHD file " + shd.Name);
				}
				catch (Exception e)
				{
					// le fichier est probablement en train d'etre utilise... On le retraitera plus tard...
					Sioux.Warning("Failed to read locked SHD file " + info.FullName + "! It will be processed again later (" + e.Message + ")");

					// retirer tous les procesus pris en compte par recuperation brutale ?
					string key = shd.Name;
					// Dropping the name lets RescanFPFiles queue the file again on a later lookup.
					// jobid stays -1, so nothing is registered.
					lock (m_SHDFiles)
					{
						if (m_SHDFiles.ContainsKey(key)) m_SHDFiles.Remove(key);
						else if (Sioux.IsDebug) Sioux.Debug("Uh oh! " + key + " not found in SHD map!!");
					}
				}
			}

			// -1 is the "no id" marker, the same as SHDInfos' default.
			if (jobid != -1)
			{
				// Ajouter le fichier SHD a la liste des fichiers trouves
				shd.JobId = jobid;
				RegisterSHD(shd);
			}
		}

		/// <summary>Process all new spool files</summary>
		private void ProcessNewFiles()
		{
			lock (this)
			{
				int count;
				if ((count = m_newFiles.Count) == 0) return;

				// Names handled in this pass, so a file queued several times is processed once.
				var done = new List<string>(count);
				while (m_newFiles.Count > 0)
				{
					var shd = m_newFiles.Dequeue();
					if (shd != null && !done.Contains(shd.Name))
					{
						try
						{
							if (!shd.Name.StartsWith("FP", StringComparison.OrdinalIgnoreCase))
							{
								ProcessClassicSHD(shd);
							}
							else
							{
								ProcessFuzzySHD(shd);
							}
						}
						catch (Exception e)
						{
							// Fatal errors propagate; any other failure only skips this file.
							if (e.IsFatalError()) throw;
							Sioux.Warning("Failed to process " + shd.Name + ": " + e.Message);
						}
						// Added even after a failure, so a failing file is not retried within the
						// same pass.
						done.Add(shd.Name);
					}
				}
			}
		}

		/// <summary>Add a new spool that was found elsewhere</summary>
		/// <param name="id">ID of the spool</param>
		/// <param name="path">Path to it's SPL</param>
		public void AddExternalSpool(Int32 id, string path)
		{
			lock (this)
			{
				// The maps are null after Dispose.
				if (m_SHDIds == null) return;

				if (m_SHDIds.ContainsKey(id))
				{
					var info = GetShdInfoFromId(id);
					// The same id with the same SPL path is already known. A different path means
					// the id was reused, so the old entry is dropped under both keys.
					if (String.Equals(info.Path, path, StringComparison.OrdinalIgnoreCase))
						return; // Spool deja identifie...

					// C'est un spool bizarre
					m_SHDIds.Remove(id);
					m_SHDFiles.Remove(info.Name);
				}

				// chercher le SHD correspondant...
				string shdPath = path.Substring(0, path.Length - 3) + "SHD";
				// The last 3 characters are swapped: "...\00012.SPL" becomes "...\00012.SHD".
				var shd = new FileInfo(shdPath);

				if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
					Sioux.Debug("Found ID #" + id.ToString() + " for unblocked job " + shd.Name);

				if (shd.Exists)
				{
					if (!shd.Name.StartsWith("FP", StringComparison.OrdinalIgnoreCase))
					{ // Classic SHD (<= W2K)
						ProcessClassicSHD(shd);
					}
					else
					{
						ProcessFuzzySHD(shd);
					}
				}
			}
		}

		private SHDInfos GetShdInfoFromId(int id)
		{
			if (m_SHDIds == null)
				return null;

			SHDInfos info;
			if (!m_SHDIds.TryGetValue(id, out info))
				return null;
			return info;
		}

		/// <summary>Gets the path for the SPL that matches a job</summary>
		/// <param name="id">JobId for the job</param>
		/// <returns>Path for the SPL</returns>
		/// <remarks>
		/// This method uses brute-forcing a little, because jobs are not always serialized before a call to EnumJobs
		/// So we try our best to find the Job... (which is not the WinSpool case btw ;) )
		/// </remarks>
		public string GetJobSpoolPath(Int32 id)
		{
			lock (this)
			{
				// try from cache ?
				var cached = GetShdInfoFromId(id);
				// A cached entry is trusted only while its SPL still exists; otherwise the queue
				// is drained and the lookup retried.
				if (cached != null
					&& File.Exists(cached.Path))
				{
					return cached.Path;
				}

				ProcessNewFiles();

				cached = GetShdInfoFromId(id);
				if (cached != null)
					return cached.Path;

				// Covers FP files that appeared without a watcher event reaching the queue.
				if (RescanFPFiles())
				{ // scanned new SHD
					ProcessNewFiles();
					cached = GetShdInfoFromId(id);
					if (cached != null)
					{
						if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
							Sioux.Debug("Oops, the spooler did it again for " + cached.Path);
						return cached.Path;
					}
				}

				// All wuz in vein... maybe a classic spooler (W2K)
				// dumb check for any SHD waiting to be processed...
				foreach (var watcher in m_watchers.Values)
				{
					// Last resort: builds a classic file name from the id in each watched folder
					// and requires both the SHD and the SPL to exist.
					var shd = new FileInfo(watcher.Path + KTL.Pad(id, 5) + ".SHD");
					if (shd.Exists)
					{
						var spool = new FileInfo(watcher.Path + KTL.Pad(id, 5) + ".SPL");
						if (spool.Exists)
						{
							ProcessClassicSHD(shd);
							return spool.FullName;
						}
					}
				}

				return null;
			}
		}

		/// <summary>Scanne les répertoires surveillés pour trouver des nouveaux fichiers SHD Fuzzy</summary>
		private bool RescanFPFiles()
		{
			bool found = false;

			// Enumerer TOUS les FPdddd.SHD dans les repertoires surveilles
			var files = new List<string>();
			foreach (var watcher in m_watchers.Values)
			{
				// enumerer tous les FP dans le repertoire...
				var folder = Directory.GetFiles(watcher.Path, "FP*.SHD");
				if (folder.Length == 0)
					continue;

				foreach (string file in folder) files.Add(file);
			}

			// Returns false when no watched folder holds any FP*.SHD file.
			if (files.Count == 0) return false;
			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
				Sioux.Debug("Rescanning for spawned SHD files");

			foreach (string file in files)
			{
				var fp = new FileInfo(file);
				// Queue.Contains compares FileInfo by reference, so a file already queued can be
				// queued again; ProcessNewFiles skips the repeat by name.
				string key = fp.Name;
				// detecter les nouveaux fichiers
				if (!m_SHDFiles.ContainsKey(key)
					&& !m_newFiles.Contains(fp))
				{
					if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerEvents)
						Sioux.Debug("SHD Spawned " + fp.Name);

					m_newFiles.Enqueue(fp);
					found = true;
				}
			}

			return found;
		}

		private SHDInfos GetShdFromName(string name)
		{
			if (m_SHDFiles == null)
				return null;

			SHDInfos info;
			if (!m_SHDFiles.TryGetValue(name, out info))
				return null;
			return info;
		}

		/// <summary>Event handler</summary>
		private void m_watcher_Created(object sender, FileSystemEventArgs e)
		{
			if (!m_running)
				return;

			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
				Sioux.Debug("SHD Created " + e.Name);

			string key = e.Name;
			lock (this)
			{
				// déjà existant ?
				if (m_SHDFiles.ContainsKey(key))
				{
					// A file recreated under a known name may carry a different job id, so the old
					// entry is removed under both keys.
					var ex = GetShdFromName(key);
					m_SHDIds.Remove(ex.JobId);
					m_SHDFiles.Remove(key);
				}

				// le fichier existe ?
				var fChanged = new FileInfo(e.FullPath);
				// A zero-length file has no header to read the id from yet; a later Changed event
				// queues it once it has content.
				if (!fChanged.Exists)
					return;

				// on ne traite que les SHD non vides
				if (fChanged.Length > 0)
					m_newFiles.Enqueue(fChanged);
			}
		}

		/// <summary>Event handler</summary>
		private void m_watcher_Changed(object sender, FileSystemEventArgs e)
		{
			if (!m_running)
				return;

			string key = e.Name;
			// Known names are ignored here; replacement of a recreated file is handled by the
			// Created handler.
			lock (this)
			{
				// Deja existant ?
				if (m_SHDFiles.ContainsKey(key))
					return;

				// le fichier existe ?
				var fChanged = new FileInfo(e.FullPath);
				if (!fChanged.Exists)
					return;

				// On ne traite que les SHD non vides
				if (fChanged.Length > 0)
					m_newFiles.Enqueue(fChanged);
			}
		}

		/// <summary>Event handler</summary>
		private void m_watcher_Deleted(object sender, FileSystemEventArgs e)
		{
			if (!m_running)
				return;

			if (Sioux.IsDebug && Win32Spool.IsDebugSpoolerPath)
				Sioux.Debug("SHD Deleted " + e.Name);

			string key = e.Name;
			lock (this)
			{
				var ex = GetShdFromName(key);
				if (ex != null)
				{
					// The entry is removed under both keys, so neither lookup returns a deleted
					// spool.
					m_SHDIds.Remove(ex.JobId);
					m_SHDFiles.Remove(ex.Name);
                }
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Cleared first, so watcher handlers that fire during teardown return early.
			m_running = false;
			if (disposing)
			{
				// free other managed objects that implement
				// IDisposable only

				if (m_SHDIds != null)
				{
					m_SHDIds.Clear();
				}

				if (m_SHDFiles != null)
				{
					m_SHDFiles.Clear();
				}

				if (m_newFiles != null)
				{
					m_newFiles.Clear();
				}

				if (m_watchers != null)
				{
					foreach(var watcher in m_watchers.Values)
					{
						if (watcher != null) watcher.Dispose();
					}
					m_watchers.Clear();
				}
			}

			// set the object references to null

			m_SHDIds = null;
			// The fields are nulled so that AddExternalSpool and the lookup helpers see the
			// disposed state.
			m_SHDFiles = null;
			m_newFiles = null;
			m_watchers = null;
		}

		/// <summary>Cache informations sur un SHD</summary>
		private sealed class SHDInfos
		{
			public string Name;
			public string Path;
			/// <summary>
			/// -1 means the job id is not known yet.
			/// </summary>
			public Int32 JobId = -1;
		}

		/// <summary>Class permettant le processing brutal d'un fichier</summary>
		/// <remarks>Principalement utilisable sous OS &lt; WinXP</remarks>
		private sealed class FileViolator
		{
			[SuppressUnmanagedCodeSecurity]
			private static class SafeNativeMethods
			{
				[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
				internal extern static IntPtr CreateFile(
					[MarshalAs(UnmanagedType.LPWStr)]	string	lpFileName,
					[MarshalAs(UnmanagedType.U4)]		uint	dwDesiredAccess,
					[MarshalAs(UnmanagedType.I4)]		int		dwShareMode,
														IntPtr	lpSecurityAttributes,
					[MarshalAs(UnmanagedType.I4)]		int		dwCreationDisposition,
					[MarshalAs(UnmanagedType.I4)]		int		dwFlagsAndAttributes,
														IntPtr	hTemplateFile
				);

				[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)]
				internal extern static uint SetFilePointer(
					[MarshalAs(UnmanagedType.SysInt)]	IntPtr	handle,
														uint	lo,
					[MarshalAs(UnmanagedType.U4)]	ref	uint	hi,
					[MarshalAs(UnmanagedType.I4)]		int		origin
				);

				[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)]
				internal extern static uint CloseHandle(
					[MarshalAs(UnmanagedType.SysInt)]	IntPtr handle
				);

				[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
				internal extern static unsafe uint DeviceIoControl(
					[MarshalAs(UnmanagedType.SysInt)]	IntPtr	hDevice,
					[MarshalAs(UnmanagedType.U4)]		uint	dwIoControlCode,
					[MarshalAs(UnmanagedType.SysInt)]	IntPtr	lpInBuffer,
					[MarshalAs(UnmanagedType.U4)]		uint	nInBufferSize,
					[MarshalAs(UnmanagedType.SysInt)]	IntPtr	lpOutBuffer,
					[MarshalAs(UnmanagedType.U4)]		uint	nOutBufferSize,
					[MarshalAs(UnmanagedType.U4)]		uint*	lpBytesReturned,
					[MarshalAs(UnmanagedType.SysInt)]	IntPtr	lpOverlapped
				);

				[DllImport("kernel32.dll", SetLastError = true)]
				internal extern unsafe static uint ReadFile(
					[In] IntPtr hFile,
					void* lpBuffer,
					int nBytesToRead,
					int* nBytesRead,
					[In] IntPtr lpOverlapped);
			}


			private enum CREATIONDISPOSITION
			{
				NONE				= 0,
				CREATE_NEW			= 1,
				CREATE_ALWAYS		= 2,
				OPEN_EXISTING		= 3,
				OPEN_ALWAYS			= 4,
				TRUNCATE_EXISTING	= 5
			}

			[Flags]
			private enum DESIREDACCESS : uint
			{
				FILE_READ_DATA			= 0x00000001,
				FILE_WRITE_DATA			= 0x00000002,
				FILE_APPEND_DATA		= 0x00000004,
				FILE_READ_EA			= 0x00000008,
				FILE_WRITE_EA			= 0x00000010,
				FILE_TRAVERSE			= 0x00000020,
				FILE_DELETE_CHILD		= 0x00000040,
				FILE_READ_ATTRIBUTES	= 0x00000080,
				FILE_WRITE_ATTRIBUTES	= 0x00000100,

				GENERIC_READ			= 0x80000000,
				GENERIC_WRITE			= 0x40000000,
				GENERIC_EXECUTE			= 0x20000000,
				GENERIC_ALL				= 0x10000000
			}

			[Flags]
			private enum FILEATTRIBUTES : uint
			{
				FILE_ATTRIBUTE_READONLY				= 0x00000001,
				FILE_ATTRIBUTE_HIDDEN				= 0x00000002,
				FILE_ATTRIBUTE_SYSTEM				= 0x00000004,
				FILE_ATTRIBUTE_DIRECTORY			= 0x00000010,
				FILE_ATTRIBUTE_ARCHIVE				= 0x00000020,
				FILE_ATTRIBUTE_ENCRYPTED			= 0x00000040,
				FILE_ATTRIBUTE_NORMAL				= 0x00000080,
				FILE_ATTRIBUTE_TEMPORARY			= 0x00000100,
				FILE_ATTRIBUTE_SPARSE_FILE			= 0x00000200,
				FILE_ATTRIBUTE_REPARSE_POINT		= 0x00000400,
				FILE_ATTRIBUTE_COMPRESSED			= 0x00000800,
				FILE_ATTRIBUTE_OFFLINE				= 0x00001000,
				FILE_ATTRIBUTE_NOT_CONTENT_INDEXED	= 0x00002000,

				FILE_FLAG_WRITE_THROUGH				= 0x80000000,
				FILE_FLAG_OVERLAPPED				= 0x40000000,
				FILE_FLAG_NO_BUFFERING				= 0x20000000,
				FILE_FLAG_RANDOM_ACCESS				= 0x10000000,
				FILE_FLAG_SEQUENTIAL_SCAN			= 0x08000000,
				FILE_FLAG_POSIX_SEMANTICS			= 0x01000000,
				FILE_FLAG_DELETE_ON_CLOSE			= 0x04000000,
				FILE_FLAG_BACKUP_SEMANTICS			= 0x02000000,
				FILE_FLAG_OPEN_REPARSE_POINT		= 0x00200000,
				FILE_FLAG_OPEN_NO_RECALL			= 0x00100000
			}

			private enum IOCTLCODES : uint
			{
				NONE						= 0x00000000,
				FSCTL_GET_RETRIEVAL_POINTERS= 0x00090073	// Obtiens la localisation du fichier sur le disque
			}

			private enum SEEKORIGIN
			{
				FILE_BEGIN		= 0,
				FILE_CURRENT	= 1,
				FILE_END		= 2
			}

			[Flags]
			private enum SHAREMODE
			{
				FILE_SHARE_READ		= 0x00000001,
				FILE_SHARE_WRITE	= 0x00000002,
				FILE_SHARE_DELETE	= 0x00000004
			}

			private readonly static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

			private readonly string m_filename;
			private readonly byte[] m_data;

			private ulong m_vcn0;
			private ulong m_diskoffset;
			private bool m_checked;

			private unsafe static IntPtr CreateFile(string path, DESIREDACCESS access, SHAREMODE sharemode, CREATIONDISPOSITION disposition, FILEATTRIBUTES attributes)
			{
				return SafeNativeMethods.CreateFile(path, (uint)access, (int)sharemode, IntPtr.Zero, (int)disposition, (int)attributes, IntPtr.Zero);
			}

			private static bool IsHandleValid(IntPtr handle)
			{
				return handle != IntPtr.Zero && handle != INVALID_HANDLE_VALUE;
			}

			/// <summary>Construit un nouveau violateur de fichier partagé</summary>
			/// <param name="filename">Chemin du fichier à lire</param>
			public FileViolator(string filename)
				: this(filename, 512)
			{
			}

			/// <summary>Construit un nouveau violateur de fichier partagé</summary>
			/// <param name="filename">Chemin du fichier à lire</param>
			/// <param name="size">Nombre d'octets à lire depuis le début du fichier</param>
			public FileViolator(string filename, int size)
			{
				Contract.NotNull(filename, "filename");
				if (filename.Length == 0) throw new ArgumentException("filename cannot be empty", "filename");

				m_filename = filename;
				m_data = new byte[size];
				m_checked = false;
			}

			/// <summary>Adress du secteur de debut du fichier dans le disque (sector addressing)</summary>
			public ulong VCN0
			{
				// VCN0, Offset and Data report 0 or null until a Read completes.
				get { return m_checked ? m_vcn0 : 0; }
			}

			/// <summary>Offset (octets) du debut du fichier dans le disque</summary>
			public ulong Offset
			{
				get { return m_checked ? m_diskoffset : 0; }
			}

			/// <summary>Buffer contenant le contenu du fichier à partir du début (si la ressource est accessible)</summary>
			/// <returns>Buffer contenant les données du fichier jusqu'a la limite demandée au constructeur, ou 'null' si la ressource n'est pas (encore ?) accesible</returns>
			public byte[] Data
			{
				get { return m_checked ? m_data : null; }
			}

			/// <summary>Tente de lire les données du fichier malgré le verrou exclusif de propriété dessus</summary>
			public unsafe void Read()
			{

				// Reset first, so a failed re-read leaves Data null rather than returning stale
				// bytes.
				m_checked = false;
				uint ret;
				IntPtr volume = IntPtr.Zero;

				// The file is opened with FILE_READ_ATTRIBUTES only, which is enough for
				// FSCTL_GET_RETRIEVAL_POINTERS without read access to the locked data.
				try
				{
					// Obtiens un handle sur le fichier
					volume = CreateFile(m_filename, DESIREDACCESS.FILE_READ_ATTRIBUTES, SHAREMODE.FILE_SHARE_READ | SHAREMODE.FILE_SHARE_WRITE, CREATIONDISPOSITION.OPEN_EXISTING, FILEATTRIBUTES.FILE_FLAG_NO_BUFFERING);
					if (!IsHandleValid(volume))
					{
						int code = Marshal.GetLastWin32Error();
						throw new Win32Exception(code, "Failed to open " + m_filename + " : " + KTL32.GetErrorMessage(code));
					}

					uint dummy = 0;
					// Input is a starting VCN of 0 (8 zero bytes). 32 output bytes hold the header
					// and the first extent, which is all that is needed for the file's start.
					byte[] inbuffer = new byte[8];
					byte[] outbuffer = new byte[32];
					fixed (byte* pIn = inbuffer)
					fixed (byte* pOut = outbuffer)
					{
						IntPtr inbuf = new IntPtr(pIn);
						IntPtr outbuf = new IntPtr(pOut);
						ret = SafeNativeMethods.DeviceIoControl(volume, (uint)IOCTLCODES.FSCTL_GET_RETRIEVAL_POINTERS, inbuf, (uint)inbuffer.Length, outbuf, (uint)outbuffer.Length, &dummy, IntPtr.Zero);
						if (ret == 0)
						{
							throw new Exception("Failed to get position informations for " + m_filename + " : " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
						}
					}

					// Offset 24 is the first extent's Lcn: ExtentCount (4) plus padding (4),
					// StartingVcn (8), NextVcn (8).
					m_vcn0 = BitConverter.ToUInt64(outbuffer, 24);
				}
				finally
				{
					if (IsHandleValid(volume))
					{
						SafeNativeMethods.CloseHandle(volume);
					}
				}

				// m_filename must start with a drive letter: "C:\...\FP00012.SHD" gives "\\.\C:".
				string vol = @"\\.\" + m_filename.Substring(0, 2);

				int SectorsPerCluster = 0;
				int BytesPerSector = 0;
				int NumberOfFreeClusters = 0;
				int TotalNumberOfClusters = 0;
				// Cluster size comes from the volume, to turn the cluster number into a byte
				// offset.
				ret = Watchdoc.Printing.Win32.API.Spool32API.SafeNativeMethods.GetDiskFreeSpace(Path.GetPathRoot(m_filename), ref SectorsPerCluster, ref BytesPerSector, ref NumberOfFreeClusters, ref TotalNumberOfClusters);
				if (ret == 0)
				{
					throw new Exception("Failed to get volume informations for " + vol + " : " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				IntPtr dev = IntPtr.Zero;

				try
				{
					//Obtiens un handle exclusif sur le volume du fichier
					dev = CreateFile(vol, DESIREDACCESS.GENERIC_READ, SHAREMODE.FILE_SHARE_READ | SHAREMODE.FILE_SHARE_WRITE, CREATIONDISPOSITION.OPEN_EXISTING, FILEATTRIBUTES.FILE_FLAG_NO_BUFFERING);
					if (!IsHandleValid(dev))
					{
						throw new Exception("Failed to open volume " + vol + " : " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
					}

					// se placer au bon endroit dans le volume...
					m_diskoffset = m_vcn0 * (ulong)(SectorsPerCluster * BytesPerSector);
					// Example: cluster 1000 with 8 sectors of 512 bytes gives 1000 × 4096 =
					// 0x3E8000, so lo = 0x3E8000 and hi = 0.
					uint lo = (uint)(m_diskoffset & 0xFFFFFFFF);
					uint hi = (uint)(m_diskoffset >> 32);
					ret = SafeNativeMethods.SetFilePointer(dev, lo, ref hi, (int)SEEKORIGIN.FILE_BEGIN);

					// 0xFFFFFFFF can be a valid low part when hi is used, so it is an error only
					// when the last error is non-zero.
					if (ret == 0xFFFFFFFF && Marshal.GetLastWin32Error() != 0)
					{
						throw new Exception(String.Format("Failed to seek on volume {0} to 0x{1:X} (VCN {2}) : {3}", vol, m_diskoffset, m_vcn0, new Win32Exception(Marshal.GetLastWin32Error()).Message));
					}

					{   // lire les donnees
						int read = 0;
						fixed (byte* pData = m_data)
						{
							// With FILE_FLAG_NO_BUFFERING, the read size must be a multiple of the
							// sector size; the default size is 512.
							ret = SafeNativeMethods.ReadFile(dev, pData, m_data.Length, &read, IntPtr.Zero);
						}

						if (ret == 0)
						{
							throw new Exception(String.Format("Failed to read the file {0} at 0x{1:X} (VCN {2}) : {3}", m_filename, m_diskoffset, m_vcn0, new Win32Exception(Marshal.GetLastWin32Error()).Message));
						}
					}

					// Set only after the seek and the read have both succeeded.
					m_checked = true;
				}
				finally
				{
					if (IsHandleValid(dev))
					{
						SafeNativeMethods.CloseHandle(dev);
					}
				}
			}
		}

	}

}
