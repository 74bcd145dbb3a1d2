/*
 * Persists each identifier's content as a file in a folder tree, with a subfolder per
 * two-character identifier prefix and the identifier URI-escaped into a ".bin" file name. All
 * per-identifier operations build their path through ComputeFilePath, which maps the configured
 * folder through PathEnv.MapPath and creates the bucket folder when asked. Creation refuses to
 * overwrite existing files, whether it opens a new write stream or moves an existing file into
 * place. Listing and age-based cleanup scan every file beneath the mapped root and unescape file
 * names back into identifiers.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.IO.Compression;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using NodaTime.Extensions;

	/// <summary>Store secured file</summary>
	/// <remarks>Implementation that stores the content in the disk file system</remarks>
	[DebuggerDisplay("Path={FolderPath}")]
	public class DiskSecuredDataStore : ISecuredDataStore
	{
		private static readonly SiouxSink Sioux = new("SCRTY", "DiskSecuredDataStore");

		/// <summary>Default (relative) folder path used by DiskSecuredFileStore</summary>
		public const string DefaultFolderPath = "%data%/SecuredFiles";

		/// <summary>Folder path</summary>
		public string FolderPath { get; }

		public DiskSecuredDataStore(string? path = null)
		{
			// A null path falls back to DefaultFolderPath; the value is stored unmapped and mapped
			// on each use.
			this.FolderPath = path ?? DefaultFolderPath;
		}

		/// <inheritdoc />
		public Stream GetCreateStream(string identifier)
		{
			string path = ComputeFilePath(identifier, createFolderIsMissing: true);

			// The existence check must come before opening, because File.OpenWrite would otherwise
			// open the existing file and overwrite it from the start.
			if (File.Exists(path))
			{ //each files should be unique, with a etag envolved in its name
				if (Sioux.IsWarning) Sioux.Warning($"Cannot create file '{path}' for '{identifier}' because it already exists on disk!");
				throw new InvalidOperationException($"The secured file '{path}' already exists");
			}
			return File.OpenWrite(path);
		}

		/// <inheritdoc />
		public void Create(string filePath, string identifier)
		{
			string path = ComputeFilePath(identifier, createFolderIsMissing: true);

			if (File.Exists(path))
			{ //each files should be unique, with a etag envolved in its name
				if (Sioux.IsWarning) Sioux.Warning($"Cannot move '{filePath}' to '{path}' for '{identifier}' because the target file already exists on disk!");
				throw new InvalidOperationException($"The target secured file already exists.");
			}
			// Both checks run before File.Move so the caller gets these messages instead of the
			// framework's exception.
			if (!File.Exists(filePath))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot move '{filePath}' to '{path}' for '{identifier}' because the source file is missing.");
				throw new InvalidOperationException($"The source secured file does not exist.");
			}
			File.Move(filePath, path);
		}

		/// <inheritdoc />
		public Stream GetAppendStream(string identifier)
		{
			// File.OpenWrite creates the file when it is missing, and the seek to the end makes
			// writes append instead of overwriting from the start.
			var stream = File.OpenWrite(ComputeFilePath(identifier, createFolderIsMissing: true));
			stream.Seek(0, SeekOrigin.End);
			return stream;
		}

		/// <inheritdoc />
		public Stream GetReadStream(string identifier)
		{
			// The bucket folder is created even for a read, but a missing file still raises
			// FileNotFoundException.
			var filePath = ComputeFilePath(identifier, createFolderIsMissing: true);
			if (!File.Exists(filePath))
				throw new FileNotFoundException("File not found : " + filePath);

			return File.OpenRead(filePath);
		}

		/// <inheritdoc />
		public Stream GetReadWriteStream(string identifier)
		{
			var path = ComputeFilePath(identifier, true);
			if (!File.Exists(path))
				throw new FileNotFoundException("File not found : " + path);

			return File.Open(path, FileMode.Open, FileAccess.ReadWrite);
		}

		/// <inheritdoc />
		public Task<bool> DeleteAsync(string identifier, CancellationToken ct)
		{
			{
				// A missing file counts as success, so the result is always true; cancellation is
				// checked only when there is a file to delete, and the work runs synchronously.
				var path = ComputeFilePath(identifier, false);
				if (File.Exists(path))
				{
					ct.ThrowIfCancellationRequested();
					File.Delete(path);
				}
			}
			return Task.FromResult(true);
		}

		/// <inheritdoc />
		public bool Delete(string identifier)
		{
			{
				// Like DeleteAsync, returns true whether or not a file existed.
				var path = ComputeFilePath(identifier, false);
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			return true;
		}

		/// <inheritdoc />
		public List<string> GetIdentifiers()
		{
			var res = new List<string>();
			string dbPath = PathEnv.MapPath(this.FolderPath);
			if (!Directory.Exists(dbPath))
				return res;
			// The search covers all subfolders, so files in every prefix folder and in "default"
			// are listed; unescaping reverses the escaping done in ComputeFilePath.
			foreach (string file in Directory.EnumerateFiles(dbPath, "*", SearchOption.AllDirectories))
				res.Add(Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file)));
			return res;
		}

		/// <inheritdoc />
		public List<string> DeleteFilesOlderThan(NodaTime.Instant date)
		{
			var res = new List<string>();
			string dbPath = PathEnv.MapPath(this.FolderPath);
			if (!Directory.Exists(dbPath))
				return res;
			foreach (string file in Directory.EnumerateFiles(dbPath, "*", SearchOption.AllDirectories))
			{
				var fileInfo = new FileInfo(file);
				// Age comes from the file system creation time in UTC, converted to an Instant to
				// compare with the cutoff.
				if (fileInfo.CreationTimeUtc.ToInstant() < date)
				{
					fileInfo.Delete();
					res.Add(Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file)));
				}
			}
			return res;
		}

		private string ComputeFilePath(string identifier, bool createFolderIsMissing)
		{
			// Identifiers longer than two characters go into a folder named by their first two
			// characters in lower case, so "AbCdef" maps to "ab/AbCdef.bin"; identifiers of two
			// characters or fewer share the "default" folder.
			var folderId = identifier.Length > 2 ? Path.Combine(this.FolderPath, identifier.Substring(0, 2).ToLowerInvariant()) : Path.Combine(this.FolderPath, "default");
			folderId = PathEnv.MapPath(folderId);
			if (createFolderIsMissing && !Directory.Exists(folderId))
				Directory.CreateDirectory(folderId);

			//we escape the string representation of etags here
			return Path.Combine(folderId, Uri.EscapeUriString(identifier) + ".bin");
		}

		/// <inheritdoc />
		public bool Exists(string identifier)
		{
			var path = ComputeFilePath(identifier, false);
			return File.Exists(path);
		}

		/// <inheritdoc />
		public bool CanStoreFile(long fileSize)
		{
			try
			{
				var drive = new DriveInfo(new DirectoryInfo(this.FolderPath).Root.FullName);
				var availableFreeSpace = drive.AvailableFreeSpace;
				// Free space must exceed the file size plus a 10 MiB margin; with 100 MiB free, a
				// 95 MiB file is refused because 105 MiB is more than 100 MiB. Any failure while
				// querying the drive is logged and counts as no room.
				return availableFreeSpace > fileSize && availableFreeSpace > (fileSize + 10 * 1024 * 1024);
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Could not check disk availability, error caught : " + e.Message);
				return false;
			}
		}

		/// <inheritdoc />
		public bool IsOnSameVolume(string filePath)
		{
			// Only the path roots returned by Path.GetPathRoot are compared, such as drive letters
			// on Windows.
			return Path.GetPathRoot(filePath) == Path.GetPathRoot(this.FolderPath);
		}

		/// <inheritdoc />
		public string GetFilePath(string id)
		{
			// Returns the computed path without creating the folder, whether or not the file
			// exists.
			return ComputeFilePath(id, false);
		}

		/// <inheritdoc />
		public long GetFileSize(string id)
		{
			var path = ComputeFilePath(id, false);
			// A missing file reports size 0, the same as an empty one.
			if(!File.Exists(path))
				return 0;
			return new FileInfo(path).Length;
		}
	}
}
