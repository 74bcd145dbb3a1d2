using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using Renvolia.IO.Compression;

namespace Renvolia.Logging
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Memory;

	#region Log Writer

	/// <summary>
	/// Defaults: 20 * 1024 * 1024 = 20,971,520 bytes per file, 5 .bak files, 100 archives kept.
	/// </summary>
	public struct LogWriterOptions
	{
		public readonly string FolderPath;
		public readonly int FileSizeLimit;
		public readonly int HistoryDepth;
		public readonly string FileName;
		public readonly bool ArchiveOldLogs;
		public readonly string ArchiveFolderPath;
		public readonly int ArchiveRetentionCount;

		/// <summary>
		/// A size limit of 0 or less turns rotation off; a history depth of 0 archives or deletes
		/// the live file directly on rotation.
		/// </summary>
		public LogWriterOptions(string fileName, string folderPath = "./Logs/", int sizeLimit = 20 * 1024 * 1024 /* ~20mo */, int historyDepth = 5, bool archiveOldLogs = true, string archiveFolderPath = "./Logs/Archive/", int archiveRetentionCount = 100)
		{
			this.FolderPath = folderPath;
			this.FileName = fileName;
			this.FileSizeLimit = sizeLimit;
			this.HistoryDepth = historyDepth;
			this.ArchiveOldLogs = archiveOldLogs;
			this.ArchiveFolderPath = archiveFolderPath;
			this.ArchiveRetentionCount = archiveRetentionCount;
		}
	}

	/// <summary>Utilitaire d'écriture dans les logs</summary>
	public class LogWriter
	{
		/// <summary>Taille limite autorisée pour chaque fichier de log</summary>
		private long m_logSizeLimit;
		/// <summary>Taille courante de chaque fichier de log</summary>
		private long m_logCurrentSize;

		/// <summary>Récupère la configuration pour cet object</summary>
		private readonly LogWriterOptions Settings;

		/// <summary>Extension utilisée lors de la création d'une archive .bak</summary>
		private const string BAKEXTENSION = ".bak";
		/// <summary>Extension utilisée lors de la création d'un fichier .log</summary>
		private const string LOGEXTENSION = ".log";
		/// <summary>Extension utilisée lors de la création d'un fichier compressé en GZip</summary>
		private const string GZIPEXTENSION = ".gz";

		/// <summary>Action à effectuer au démarrage</summary>
		public Action<StringBuilder>? OnStart;
		/// <summary>Action à effectuer à la reprise d'un fichier s'il est déjà existant</summary>
		public Action<StringBuilder>? OnResume;
		/// <summary>Action à effectuer à l'écriture des headers d'un fichier</summary>
		public Action<StringBuilder>? OnWriteHeaders;
		/// <summary>Action à effectuer à l'écriture des footers d'un fichier</summary>
		public Action<StringBuilder>? OnWriteFooters;
		/// <summary>Regex qui permet de déterminer si un log doit être archivé ou pas</summary>
		public Regex? FileToArchiveRegex;

		/// <summary>Chemin du fichier courant</summary>
		public string LogFilePath
		{
			get => m_logFilePath;
			set
			{
				Contract.NotNull(value, nameof(value));
				// Setting the full path also splits it, so the path, name and folder properties
				// stay consistent.
				m_logFilePath = value;
				m_logFileName = Path.GetFileName(value);
				m_logPath = Path.GetDirectoryName(value);
			}
		}

		/// <summary>Nom du fichier courant</summary>
		public string LogFileName
		{
			get => m_logFileName;
			set
			{
				Contract.NotNull(value, nameof(value));
				m_logFileName = value;
				m_logFilePath = Path.Combine(m_logPath, m_logFileName);
			}
		}

		/// <summary>Chemin du dossier où sont stockés les logs</summary>
		public string LogPath
		{
			get => m_logPath;
			set
			{
				Contract.NotNull(value, nameof(value));
				m_logPath = value;
				m_logFilePath = Path.Combine(m_logPath, m_logFileName);
			}
		}

		/// <summary>Chemin du dossier où les logs s'archive</summary>
		public string ArchiveLogPath { get; set; }

		/// <summary>Nombre de déplacements des logs en .bak pendant l'existence du log</summary>
		private int m_logHistoryDepth = 5;
		/// <summary>
		/// The true flag gives a UTF-8 BOM preamble, written only at the start of an empty file.
		/// </summary>
		private readonly Encoding m_encoding = new UTF8Encoding(true);
		private string m_logFilePath = string.Empty;
		private string m_logFileName = string.Empty;
		private string m_logPath = string.Empty;

		/// <summary>Par défaut la mise en archive des logs se fera avec un Task en asynchrone</summary>
		public bool IsCompressionAsync = true;

		private byte[] m_buffer = Array.Empty<byte>();

		/// <summary>Crée une nouvelle instance d'un LogWriter</summary>
		public LogWriter(LogWriterOptions options, Action<StringBuilder>? onStart = null, Action<StringBuilder>? onResume = null, Action<StringBuilder>? onWriteHeaders = null, Action<StringBuilder>? onWriteFooters = null)
		{
			this.Settings = options;
			var mappedFolderPath = PathEnv.MapPath(options.FolderPath);
			// ".log" is appended unless already present in any case: "app" becomes "app.log",
			// "app.LOG" is kept.
			this.LogFilePath = Path.Combine(mappedFolderPath, options.FileName + (options.FileName.EndsWith(LOGEXTENSION, StringComparison.InvariantCultureIgnoreCase) ? "" : LOGEXTENSION));
			this.ArchiveLogPath = PathEnv.MapPath(options.ArchiveFolderPath);
			// The 17 digits are expected from the timestamp plus the three millisecond digits that
			// GetArchivePath adds.
			this.FileToArchiveRegex = new Regex(this.LogFileName + ".[0-9]{17}.log");
			this.m_logSizeLimit = options.FileSizeLimit;
			this.m_logHistoryDepth = options.HistoryDepth;
			this.OnStart = onStart;
			this.OnResume = onResume;
			this.OnWriteHeaders = onWriteHeaders;
			this.OnWriteFooters = onWriteFooters;
		}

		public void Initialize()
		{
			if (!Directory.Exists(this.LogPath))
			{
				try
				{
					KTL.MkDir(this.LogPath, true);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					throw new FileNotFoundException("An error occurred while trying to create logging folder: '" + this.LogPath + "'", ex);
				}
			}
			if (!Directory.Exists(this.ArchiveLogPath))
			{
				try
				{
					KTL.MkDir(this.ArchiveLogPath, true);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					throw new FileNotFoundException("An error occurred while trying to create archive logging folder: '" + this.ArchiveLogPath + "'", ex);
				}
			}
			var file = new FileInfo(this.LogFilePath);
			// si le fichier existe, on peut préremplir l'actuelle fin de fichier pour commencer à partir de la bonne ligne
			if (file.Exists)
			{
				// Restoring the existing length makes the size limit count earlier content and
				// stops headers being written again.
				m_logCurrentSize = file.Length;
			}

			var msg = new StringBuilder();
			this.OnStart?.Invoke(msg);
			if (this.m_logCurrentSize <= 0)
			{
				this.OnWriteHeaders?.Invoke(msg);
			}
			if (msg.Length > 0)
			{
				// Goes through the size check, so a file already over the limit is rotated before
				// the start message.
				Write(msg.ToString());
			}

			if (Settings.ArchiveOldLogs)
			{
				// At startup, compression is spawned only when timestamped logs are left over in
				// the log folder.
				var filesOfDay = Directory.GetFiles(PathEnv.MapPath(Settings.FolderPath), Settings.FileName + ".*" + LOGEXTENSION, SearchOption.TopDirectoryOnly).Where(path => this.FileToArchiveRegex.IsMatch(path)).ToArray();
				// Nous controlons la premiere fois que nous commençons notre log
				if (filesOfDay.Length > 0)
				{
					SpawnGZipTask();
				}
			}
		}


		/// <summary>Ecrit une ligne dans le log</summary>
		public void WriteLine(string text)
		{
			Write(text + Environment.NewLine);
		}

		/// <summary>Ecrit du texte dans le log</summary>
		public void Write(string text)
		{
			Write(text, true);
		}

		/// <summary>Obtient le nom d'un fichier d'archive (.BAK) pour le fichier courant</summary>
		/// <param name="depth">Profondeur du fichier (0 = le plus récent, 1 = le précédent, etc)</param>
		/// <returns>Chemin complet du fichier archive correspondant</returns>
		private string GetBakPath(int depth)
		{
			return Path.Combine(LogPath, string.Format("{0}.{1}{2}", LogFileName, depth, BAKEXTENSION));
		}

		/// <summary>Obtient le nom d'un fichier d'archive (.GZ) pour le fichier courant</summary>
		/// <returns>Chemin complet du fichier archive correspondant</returns>
		private string GetArchivePath()
		{
			var d = DateTime.Now;
			// Milliseconds are padded to three digits (7 becomes "007") so the name keeps a fixed
			// digit count.
			return Path.Combine(LogPath, LogFileName + "." + StringConverters.ToDateTimeString(d) + d.Millisecond.ToString().PadLeft(3, '0') + LOGEXTENSION);
		}

		private void Write(string text, bool checkSize = true)
		{
			Encoding? encoding;
			using (var stream = OpenStream(out encoding, checkSize))
			{
				if (stream != null) WriteToFile(stream, encoding!, text);
			}
		}

		/// <summary>Check the log file size limit</summary>
		/// <returns>true si le fichier doit être pivoté, false sinon.</returns>
		private bool CheckLogSizeLimit(string path)
		{
			// The check runs before writing, so one write can carry a file past the limit: limit
			// 100, size 90, a 50-byte write gives 140 and the next write rotates.
			if (m_logCurrentSize < m_logSizeLimit)
			{
				return false;
			}
			RotateLogs();
			return true;
		}

		private void RotateLogs()
		{
			// The footer goes into the file being rotated, with checkSize false so it cannot start
			// another rotation.
			m_logCurrentSize = 0;

			if (this.OnWriteFooters != null)
			{
				var sb = new StringBuilder();
				this.OnWriteFooters(sb);
				Write(sb.ToString(), false);
			}

			Action<string, bool> ArchiveOrDeleteFile = (path, archive) =>
			{
				try
				{
					if (File.Exists(path))
					{
						if (archive)
						{
							File.Move(path, GetArchivePath());
							SpawnGZipTask();
						}
						else
						{
							File.Delete(path);
						}
					}
				}
				catch
				{ }
			};

			Action<string, string> MoveFileIfExist = (path1 /* Source */, path2 /*Target*/) =>
			{
				try
				{
					if (File.Exists(path1)) File.Move(path1, path2);
				}
				catch
				{ }
			};

			// determine la première archive (0)
			var firstArchive = "";
			if (m_logHistoryDepth > 0)
			{
				// depth = N
				firstArchive = GetBakPath(m_logHistoryDepth);
			}
			else
			{
				// pas d'historique
				firstArchive = LogFilePath;
			}
			// The oldest slot (or the live file when there is no history) is cleared first so its
			// name is free for the shift.
			ArchiveOrDeleteFile(firstArchive, this.Settings.ArchiveOldLogs);

			// move all bak files
			if (m_logHistoryDepth > 0)
			{
				// Shifted from oldest to newest so no move targets an existing file: with depth 3,
				// .2.bak goes to .3.bak, .1.bak to .2.bak, then the live file to .1.bak.
				for (var i = m_logHistoryDepth; i > 1; i--)
				{
					MoveFileIfExist(GetBakPath(i - 1), GetBakPath(i));
				}
				MoveFileIfExist(LogFilePath, GetBakPath(1));
			}
		}

		private FileStream? OpenStream(out Encoding? encoding, bool checkSize = true)
		{
			FileStream? fileStream = null;

			try
			{
				// Vérification si fichier de log est plus grand que la limite autorisée (si il faut forcer un pivot du fichier actuel pour déclarer un nouveau)
				bool bTriggerNewLogFile = false;
				if (checkSize && m_logSizeLimit > 0)
				{
					bTriggerNewLogFile = CheckLogSizeLimit(this.LogFilePath);
				}

				encoding = m_encoding;
				// Opened for each write in append mode; FileShare.ReadWrite lets other processes
				// read the log while it is open.
				fileStream = new FileStream(this.LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 1);

				// A freshly rotated file gets the resume and header text before the caller's text.
				if (bTriggerNewLogFile)
				{
					var sb = new StringBuilder();
					this.OnResume?.Invoke(sb);
					this.OnWriteHeaders?.Invoke(sb);
					if (sb.Length > 0)
					{
						WriteToFile(fileStream, encoding, sb.ToString());
					}
				}
				return fileStream;
			}
			catch (IOException)
			{
				// might happen if the process does not have enough permissions or the file or directory are locked.
				fileStream?.Dispose();
				// On I/O failure the text is dropped; Write sees a null stream and writes nothing.
				encoding = null;
				return null;
			}
			catch (Exception)
			{
				// generic failure
				fileStream?.Dispose();
				throw;
			}
		}

		private void WriteToFile(FileStream fs, Encoding encoding, string text)
		{
			// Append mode starts at the end, so position 0 means the file is empty.
			byte[]? bom = fs.Position == 0 ? encoding.GetPreamble() : null;
			if (bom == null) bom = Array.Empty<byte>();

			// checked makes an overflowing size throw instead of giving a negative length.
			int size = checked(bom.Length + encoding.GetByteCount(text));

			//HACKHACK: this is not thread-safe !
			var buffer = UnsafeHelpers.EnsureCapacity(ref m_buffer, size);

			// copie du BOM en tête du buffer (s'il y en a)
			if (bom.Length > 0) Array.Copy(bom, 0, buffer, 0, bom!.Length);

			// copie du texte dans le buffer
			encoding.GetBytes(text, 0, text.Length, buffer, bom.Length);

			// push all the buffer to disk
			fs.Write(buffer, 0, size);

			// The tracked size follows the actual stream position after each write.
			m_logCurrentSize = fs.Position;
		}

		private void SpawnGZipTask()
		{
			// using Task part of Parallel module should be more raisonnable in term of resources used
			if (IsCompressionAsync)
			{
				System.Threading.Tasks.Task.Run(() => HandleCompressionAsync(this.Settings));
			}
			else
			{
				// This should be used only for debugging/unit-testing!
				HandleCompressionAsync(this.Settings);
			}
		}

		/// <summary>
		/// Static and given a copy of the options, so it does not depend on the writer's state; any
		/// failure is swallowed.
		/// </summary>
		private static async void HandleCompressionAsync(LogWriterOptions options)
		{
			try
			{
				var reg = new Regex(options.FileName + (options.FileName.EndsWith(LOGEXTENSION, StringComparison.InvariantCultureIgnoreCase) ? "" : LOGEXTENSION) + ".[0-9]{17}.log");

				// We are parsing log folder
				var files =
					Directory.GetFiles(PathEnv.MapPath(options.FolderPath), options.FileName + ".*" + LOGEXTENSION, SearchOption.TopDirectoryOnly)
					   .Where(path => reg.IsMatch(path)).ToArray();
				// controls archives
				if (options.ArchiveRetentionCount > 0)
				{
					// We are parsing a archive folder
					var filesArchives = Directory.GetFiles(PathEnv.MapPath(options.ArchiveFolderPath), options.FileName + ".*" + GZIPEXTENSION, SearchOption.TopDirectoryOnly);
					//We won't keep the more nbOfLogFiles files 
					for (int i = 0; i < filesArchives.Length + files.Length - options.ArchiveRetentionCount; i++)
					{
						// Never deletes more than the archives that exist.
						if (i >= filesArchives.Length)
						{
							break;
						}
						File.Delete(filesArchives[i]);
					}
				}
				// for each file found (supposely already archived, and since yesterday, we compress the file 
				foreach (var file in files)
				{
					var d = PathEnv.MapPath(options.ArchiveFolderPath);
					if (!Directory.Exists(d)) KTL.MkDir(d, true);
					var name = new FileInfo(file).Name;

					// compresse le fichier
					string archivePath = Path.Combine(d, name + GZIPEXTENSION);
					// An archive with the same name is replaced.
					if (File.Exists(archivePath))
					{
						File.Delete(archivePath);
					}
					using (var outFile = File.Create(archivePath))
					{
						var inFile = File.OpenRead(file);
						GZipHelper.CompressTo(inFile, outFile);
						inFile.Dispose();
						// The source log is deleted only after compression has finished.
						File.Delete(file);
					}
				}
				// done!
			}
			catch
			{ }
		}

		#endregion Log Writer
	}
}
