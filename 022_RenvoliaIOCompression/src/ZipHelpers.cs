namespace Renvolia.IO.Compression
{
	using Renvolia.Diagnostics.Contracts;
	using System.IO;
	using System.IO.Compression;

	/// <summary>Set of helper methods to work with .zip files and archives</summary>
	public static class ZipHelpers
	{

		private static readonly string DirectorySeparatorChar = Path.DirectorySeparatorChar.ToString();

		public static void ZipFolderContent(DirectoryInfo srcDir, Stream outStr, CompressionLevel lvl)
		{
			Contract.NotNull(srcDir);
			Contract.NotNull(outStr);

			// Disposing the archive writes the central directory and also closes outStr.
			using (var zip = new ZipArchive(outStr, ZipArchiveMode.Create))
			{
				foreach (var file in srcDir.GetFiles())
				{
					// An empty basePath puts entries at the archive root.
					AddFileToZipStream(zip, file, string.Empty, lvl);
				}
				foreach (var subdir in srcDir.GetDirectories())
				{
					AddDirectoryToZipStream(zip, subdir, string.Empty, lvl);
				}
			}
		}

		/// <summary>Extract all content of a Zip archive into a directory on disk.</summary>
		/// <param name="file">An open stream containing the .zip archive to extract</param>
		/// <param name="path">Destination directory on disk where the archive will be extracted</param>
		/// <example>Unzip(File.OpenRead(@"c:\temp\file.zip"), @"c:\extract")</example>
		public static void Unzip(Stream file, string path)
		{
			Contract.NotNull(file);
			Contract.NotNullOrWhiteSpace(path);

			string basePath = Path.GetFullPath(path);
			// The trailing separator keeps the prefix check below from accepting a sibling folder:
			// without it, "c:\extract2\a.txt" would pass for base "c:\extract".
			if (!basePath.EndsWith(DirectorySeparatorChar, System.StringComparison.Ordinal))
			{
				basePath += DirectorySeparatorChar;
			}

			// leaveOpen keeps the caller's stream open after extraction, so the caller disposes
			// it.
			using (var zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: true))
			{
				string prevDirectory = null;

				foreach (var entry in zip.Entries)
				{
					// peut contenir des "../../" qu'il faut résoudre ou bloquer!
					var entryPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));

					// on vérifie que l'entrée est bien dans le répertoire de base
					if (!entryPath.StartsWith(basePath, System.StringComparison.Ordinal))
					{
						// Entries extracted before this one stay on disk.
						throw new IOException("Cannot extract entry in zip archive because it would escape from the destination path");
					}

					// créé le répertoire si besoin
					var directory = Path.GetDirectoryName(entryPath);
					// prevDirectory skips the Exists check when consecutive entries share a
					// folder. A directory entry ("sub/") resolves to a path ending in a separator,
					// so its own folder is what gets created here.
					if (!string.IsNullOrEmpty(directory) && directory != prevDirectory)
					{
						if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
						prevDirectory = directory;
					}

					// Directory entries have an empty Name and zero length, so no file is written
					// for them. Zero-byte files still have a Name and are created.
					if (entry.Length != 0 || entry.Name.Length != 0)
					{ // fichier

						using (var zipStream = entry.Open())
						using (var fileStream = File.Create(entryPath))
						{
							zipStream.CopyTo(fileStream);
						}
					}
				}
			}
		}

		/// <summary>Ajoute un répertoire dans un ZipArchive</summary>
		/// <param name="zip">ZipArchive destination</param>
		/// <param name="dir">Répertoire source à archiver</param>
		/// <param name="basePath">Path à ajouter au nom du répertoire (ne doit pas commencer par un '/')</param>
		/// <param name="level">Niveaux de compression du catalogue</param>
		/// <remarks>Si le répertoire doit figurer tel quel a la racine du .zip, utilisez <see cref="ZipFolderContent"/></remarks>
		public static void AddDirectoryToZipStream(ZipArchive zip, DirectoryInfo dir, string basePath, CompressionLevel level)
		{
			// les entrées de répertoire se terminent par un slash
			var entry = zip.CreateEntry(basePath + dir.Name + "/");
			entry.LastWriteTime = dir.LastWriteTime;
			foreach (var file in dir.GetFiles())
			{
				// Entry names always use "/" whatever the platform separator is.
				AddFileToZipStream(zip, file, basePath + dir.Name + "/", level);
			}
			foreach (var subdir in dir.GetDirectories())
			{
				AddDirectoryToZipStream(zip, subdir, basePath + dir.Name + "/", level);
			}
		}

		/// <summary>Compresse un fichier dans un ZipArchive</summary>
		/// <param name="zip">ZipArchive destination</param>
		/// <param name="file">Fichier à compresse et ajouter à l'archive</param>
		/// <param name="basePath">Path à ajouter au nom du répertoire (ne doit pas commencer par un '/')</param>
		/// <param name="level">Niveaux de compression du catalogue</param>
		/// <remarks>Si le fichier doit figurer tel quel a la racine du .zip, concaténez le basePath avec <see cref="FileInfo.Name"/></remarks>
		public static void AddFileToZipStream(ZipArchive zip, FileInfo file, string basePath, CompressionLevel level)
		{
			var entry = zip.CreateEntry(basePath + file.Name, level);
			entry.LastWriteTime = file.LastWriteTime;
			using (var src = file.OpenRead())
			using (var dst = entry.Open())
			{
				src.CopyTo(dst);
			}
		}
	}

}
