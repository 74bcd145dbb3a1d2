/*
 * Watches a folder for incoming files and claims those meant for this watcher's server id by
 * moving them into a working folder, then hands each claimed file to a caller-supplied action
 * without waiting for it. Start first replays the *.bin files already in the working folder. It
 * then runs a thread-pool loop that calls Tick, waits DelayMs and repeats until Stop clears the
 * started flag or the linked token is cancelled. In Tick, each file name goes through
 * ExtractServerAndId, then Filter, then MoveFile and then PerformAction. Tick and
 * ScanWorkingFolder read m_cts.Token, so they rely on Start having created the token source.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;

namespace Renvolia.WES.Scan.HotFolderWatcher
{
	public class HotFolderWatcher: IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCN", nameof(HotFolderWatcher));

		#region Constructor / Properties / Variables

		/// <summary>
		/// The two values of m_started, switched with Interlocked so that only one Start call at a
		/// time can win.
		/// </summary>
		private const int NOT_STARTED = 0;
		private const int STARTED = 1;

		public string PathToWatch { get; }
		public string WorkingFolder { get; }
		public bool IncludeSubfolders { get; }
		public int DelayMs { get; }

		/// <summary>
		/// PerformAction calls this with the file path, then the id, then the server id, which is
		/// not the order of PerformAction's own parameters.
		/// </summary>
		public Func<string, string, string, CancellationToken, Task> Action { get; }
		/// <summary>
		/// Receives only the file name, without its directory, and returns the server id followed
		/// by the id.
		/// </summary>
		public Func<string, (string, string)> ExtractServerAndId { get; }
		public string ServerId { get; }

		public HotFolderWatcher(string serverId, string pathToWatch, bool includeSubfolder, string workingFolder, int delayMs, Func<string, string, string, CancellationToken, Task> action, Func<string, (string, string)> extractIds)
		{
			ServerId = serverId;
			WorkingFolder = workingFolder;
			DelayMs = delayMs;
			Action = action;
			ExtractServerAndId = extractIds;

			PathToWatch = pathToWatch;
			IncludeSubfolders = includeSubfolder;
		}

		/// <summary>
		/// Linked to the caller's token, replaced on each successful Start and set to null by Stop.
		/// </summary>
		private CancellationTokenSource m_cts;

		private int m_started = NOT_STARTED;

		#endregion

		#region Public Methods

		/// <summary>Begins looping.</summary>
		public bool Start(CancellationToken? cancellation)
		{
			// Moves the flag to STARTED only if it was NOT_STARTED, so a second Start returns
			// false and leaves the running loop and m_cts untouched.
			if (Interlocked.CompareExchange(ref m_started, STARTED, NOT_STARTED) != NOT_STARTED)
			{
				if (Sioux.IsWarning) Sioux.Warning("Start called when loop seems to be already running, doing nothing.");
				return false;
			}

			if (m_cts != null) { m_cts.SafeCancelAndDispose(); }
			m_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation ?? CancellationToken.None);

			// Runs synchronously on the caller's thread, so leftover working files are dispatched
			// before the first poll.
			ScanWorkingFolder();

			#region Main Loop

			// The task is discarded. Cancellation ends it through ThrowIfCancellationRequested or
			// Task.Delay throwing, so the stopping log line is reached only when the loop sees the
			// flag cleared.
			_ = Task.Run(async () =>
			{
				string lastExceptionType = null;
				// Counts consecutive errors of one type so that only the 1st, 1001st, 2001st and
				// so on are logged; a change of exception type resets the count to 0, so a new
				// kind of error is logged at once.
				int logger = 0;

				CancellationToken ct = m_cts.Token;

				while (m_started == STARTED)
				{
					if (ct.IsCancellationRequested)
					{
						ct.ThrowIfCancellationRequested();
					}

					try
					{
						Tick();
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						//Don't flood log
						if (lastExceptionType != ex.GetType().Name)
						{
							lastExceptionType = ex.GetType().Name;
							logger = 0;
						}

						if ((logger % 1000 == 0) && Sioux.IsWarning) Sioux.Warning("Caught error wile operating loop: " + ex.Message);

						logger++;
					}

					// Passing ct makes the wait throw as soon as cancellation is requested,
					// instead of sleeping the full delay.
					await Task.Delay(DelayMs, ct);
				}

                if (Sioux.IsInfo) Sioux.Info("HotFolderWatcher[" + PathToWatch + "] is stopping..");
			}, m_cts.Token);

			#endregion

			return true;
		}

		/// <summary>Stop. After that you can call start again.</summary>
		public void Stop()
		{
			// Cancels before clearing the flag, and then drops the disposed source so that the
			// next Start creates a fresh one.
			m_cts.SafeCancelAndDispose();
			Interlocked.Exchange(ref m_started, NOT_STARTED);
			m_cts = null;
		}

		#endregion

		public void Tick()
		{
			var files = Directory.EnumerateFiles(PathToWatch, "*", IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

			foreach (string filePath in files)
			{
				(string serverId, string id) = FileNameToId(filePath);

				// Files for other server ids are left where they are, so they are seen again on
				// every tick.
				if (!Filter(serverId, id))
				{
					if (Sioux.IsInfo) Sioux.Info("File[" + filePath + "] filter did not hit... skipping file...");
					//Not for us, let other handlers recieve this file
					continue;
				}

				// The move acts as the claim: once the file is out of the watched folder, no other
				// poll sees it.
				string movedFilePath = MoveFile(filePath, serverId, id);

				//Couldn't move file, will sync next time
				if (String.IsNullOrEmpty(movedFilePath))
				{
					continue;
				}

				//Perform action in background
				TaskHelpers.Observed(PerformAction(movedFilePath, serverId, id, m_cts.Token));
			}
		}

		/// <summary>
		/// Creates the working folder if needed, then dispatches only top-level *.bin files. Moved
		/// files keep their original extension, so files with other extensions are never replayed
		/// here.
		/// </summary>
		public void ScanWorkingFolder()
		{
			if (!Directory.Exists(WorkingFolder))
			{
				Directory.CreateDirectory(WorkingFolder);
			}
			var files = Directory.EnumerateFiles(WorkingFolder, "*.bin", SearchOption.TopDirectoryOnly);
			foreach (string fileToTreat in files)
			{
				string fileName = Path.GetFileName(fileToTreat);
				// The name must split into exactly two parts. "srv1_42.bin" gives "srv1" and
				// "42", without the extension. "a_b_c.bin" is deleted.
				string[] split = Path.GetFileNameWithoutExtension(fileName).Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
				// RemoveEmptyEntries means "srv1__42.bin" still yields the two parts "srv1" and
				// "42".
				if (split.Length != 2)
				{
					if (Sioux.IsWarning) Sioux.Warning("Found " + fileName + " in working folder, cannot process it, cannot determin serverId and id. will delete");
					File.Delete(fileToTreat);
					continue;
				}

				// The returned task is not awaited, so the loop dispatches every leftover file
				// without waiting for any of them.
				PerformAction(fileToTreat, split[0], split[1], m_cts.Token);
			}
		}

		/// <summary>Extracts the server id and the id from the name of the file</summary>
		public (string, string) FileNameToId(string filePath)
		{
			Contract.NotNullOrEmpty(filePath);

			string configId = Path.GetFileName(filePath);
			return ExtractServerAndId((configId));
		}

		/// <summary>Returns true if should perform action</summary> 
		public bool Filter(string serverId, string id)
		{
			// Ordinal, case-sensitive comparison: "SRV1" does not match "srv1".
			return serverId == ServerId;
		}

		public Task PerformAction(string filePath, string serverId, string id, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info("Performing action for file with id " + id);
			return Action(filePath, id, serverId, ct);
		}

		/// <summary>Moves files so you have an opportunity to read pending files later if necessary. Returns null if file could not be moved</summary>
		public string MoveFile(string filePath, string serverId, string id)
		{
			// For example, server "srv1", id "42" and "scan.bin" become "srv1_42.bin", which is
			// the form ScanWorkingFolder splits back apart.
			string fileName = serverId + "_" + id + Path.GetExtension(filePath);
			string newFilePath = Path.Combine(WorkingFolder, fileName);
			try
			{
				// File.Move also throws IOException when the target already exists, so a
				// same-named file still in the working folder delays the claim until a later tick.
				// Other exception types reach Tick's caller.
				File.Move(filePath, newFilePath);
			}
			catch (IOException ioEx)
			{
				if (Sioux.IsInfo) Sioux.Info("found file[" + id + "] but cannot process it, caught IOException " + ioEx.Message + ", will try again next time...");
				//File moved by another worker? skip this file by now... try again next time.
				return null;
			}

			return newFilePath;
		}

		/// <summary>
		/// Only cancels. m_started stays STARTED, so the loop ends through cancellation rather than
		/// through the flag, and Start keeps refusing.
		/// </summary>
		public void Dispose()
		{
            CancellationTokenSource cts = m_cts;
            if (cts != null)
            {
                cts.SafeCancelAndDispose();
            }
		}
	}
}
