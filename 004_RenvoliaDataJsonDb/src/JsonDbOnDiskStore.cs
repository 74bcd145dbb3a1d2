/*
 * Stores each JsonDb document as its own .json file under a "<name>.jsdb" folder, turning the
 * colon-separated segments of a key into nested subfolders. Every key operation goes through
 * ComputeDbKeyPath, which also rejects empty, "." and ".." segments. Reads load the whole file
 * into one array, updates of an existing file go through a temporary ".new" file swapped in with
 * File.Replace, and listing returns the file names found at one folder level. Open creates the
 * base folder when missing, and Dispose only sets a flag that the key operations check.
 */
namespace Renvolia.Data.JsonDb
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;

	/// <summary>Json data store that use multi-file folders. Each key is mapped to a single file, with column separators mapping to subfolders</summary>
	/// <example>
	/// User:123:Profile => C:\Data\mydb.jsdb\User\123\Profile.json
	/// </example>
	[DebuggerDisplay("Name={" + nameof(Name) + "}")]
	public sealed class JsonDbOnDiskStore : IJsonDataStorage, IDisposable, IAsyncDisposable
	{

		public JsonDbDiskConfiguration Configuration { get; }

		public string Type => "disk";

		public string Name { get; }

		/// <summary>
		/// Async calls here may do real file I/O or run on the thread pool, so callers cannot
		/// expect completed tasks.
		/// </summary>
		public bool AlwaysCompleteImmediately => false;

		private string BasePath { get; }

		/// <summary>Content of the default Database filename extension (".jsdb")</summary>
		public static readonly string DefaultDatabaseExtension = ".jsdb";

		/// <summary>Contents of the default File extension for Json Files (".json")</summary>
		public static readonly string DefaultFileExtension = ".json";

		public string Uri => "file://" + (BasePath ?? string.Empty).Replace('\\', '/');

		private bool m_disposed;

		public JsonDbOnDiskStore(string name, JsonDbDiskConfiguration configuration)
		{
			Contract.NotNull(name);
			Contract.NotNull(configuration);

			this.Name = name;
			this.Configuration = configuration;

			// DataDirectory is expected to be set, as FromPath does; directory "C:\Data" and name
			// "mydb" give "C:\Data\mydb.jsdb", resolved once to a full path that every key path
			// builds on.
			this.BasePath = Path.GetFullPath(Path.Combine(configuration.DataDirectory!, name + JsonDbOnDiskStore.DefaultDatabaseExtension));
		}

		internal string ComputeDbKeyPath(string key, bool excludeExtension = false)
		{
			// Each segment is trimmed and then checked: an empty, "." or ".." segment throws
			// ArgumentException, so keys such as "User::1" or "User:..:x" are refused.
			var parts = key.Split(':');
			for(int i=0;i<parts.Length;i++)
			{
				var part = parts[i].Trim();
				if (part.Length == 0 || part == "." || part == "..") throw new ArgumentException("Invalid segment in key", nameof(key));
				parts[i] = part;
			}

			// Joined with backslashes, "User:123:Profile" becomes "User\123\Profile.json", or
			// "User\123\Profile" when excludeExtension is set for the folder lookup in List.
			var path = string.Join("\\", parts);
			if (!excludeExtension) path += JsonDbOnDiskStore.DefaultFileExtension;

			return Path.GetFullPath(Path.Combine(this.BasePath, path));
		}

		public void Open(CancellationToken ct)
		{
			// Directory.CreateDirectory also creates any missing parent folders of the base path.
			if (!Directory.Exists(this.BasePath))
			{
				ct.ThrowIfCancellationRequested();
				Directory.CreateDirectory(this.BasePath);
			}
		}

		public Task OpenAsync(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled(ct);

			Open(ct);
			return Task.CompletedTask;
		}

		public (bool Success, string? Error) CheckConnection()
		{
			return (true, default);
		}

		public Task<(bool Success, string? Error)> CheckConnectionAsync(CancellationToken ct)
		{
			// Reports success without touching the file system, and ignores the token.
			return Task.FromResult<(bool, string?)>((true, null));
		}

		public void Flush(CancellationToken ct)
		{
			// Put and PutAsync already flush each file they write, so this only honours
			// cancellation.
			ct.ThrowIfCancellationRequested();
		}

		public Task FlushAsync(CancellationToken ct)
		{
			return ct.IsCancellationRequested
				? Task.FromCanceled(ct)
				: Task.CompletedTask;
		}

		public void DeleteEverything(CancellationToken ct)
		{
			// Refuses to wipe a folder whose path does not end with ".jsdb", limiting the
			// recursive delete to database folders.
			if (!this.BasePath.EndsWith(".jsdb", StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("Safety warning: can only erase a database folder that ends with '.jsdb' extension!");
			}

			try
			{
				if (Directory.Exists(this.BasePath))
				{
					ct.ThrowIfCancellationRequested();
					// Every .json file in the tree is deleted first, so the documents are gone
					// even if the folder itself cannot be removed afterwards.
					foreach (var file in Directory.EnumerateFiles(this.BasePath, "*" + JsonDbOnDiskStore.DefaultFileExtension, SearchOption.AllDirectories))
					{
						File.Delete(file);
					}
					try
					{
						// The recursive delete also removes leftover ".new" and ".old" files and
						// empty subfolders; an IOException here is ignored because the data files
						// are already deleted.
						Directory.Delete(this.BasePath, recursive: true);
					}
					catch (IOException)
					{ }
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Any other non-fatal failure is wrapped in a JsonDbException naming the store and
				// its path.
				throw new JsonDbException($"Failed to delete all data files from Json store '{this.Name}' under {this.BasePath}", e);
			}
		}

		public Task DeleteEverythingAsync(CancellationToken ct)
		{
			// Runs the blocking delete on the thread pool; a token cancelled before the task
			// starts cancels it.
			return Task.Run(() => DeleteEverything(ct), ct);
		}

		public bool Exists(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			var path = ComputeDbKeyPath(key);
			// A key exists only as its .json file; a folder of the same name, holding child keys,
			// does not count.
			return File.Exists(path);
		}

		public Task<bool> ExistsAsync(string key, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<bool>(ct);
			return TaskHelpers.FromResult(Exists(key, ct));
		}

		public Slice Get(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			var path = ComputeDbKeyPath(key);
			// A missing file is reported as Slice.Nil rather than as an error.
			if (!File.Exists(path))
			{
				return Slice.Nil;
			}

			byte[] data;
			using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// The whole file must fit into one byte array, so files over int.MaxValue bytes
				// are refused.
				if (fs.Length > int.MaxValue)
				{
					throw new InvalidOperationException("Data file too big for key " + key);
				}
				int size = (int)fs.Length;
				data = new byte[size];

				int p = 0;
				while(size > 0)
				{
					ct.ThrowIfCancellationRequested();
					// Read may return fewer bytes than asked, so the loop advances p and shrinks
					// size until everything has arrived; a 10-byte file read as 6 then 4 ends with
					// p = 10 and size = 0.
					int n = fs.Read(data, p, size);
					if (n == 0) break;
					p += n;
					size -= n;
				}

				// A zero-byte read before size reached 0 means the file ended early, for example
				// because it shrank while being read.
				if (size > 0)
				{
					throw new IOException("Unexpected End of File while reading key " + key + " from " + path);
				}
			}
			return data.AsSlice();
		}

		/// <summary>
		/// Same read loop as Get, but ReadAsync receives the token instead of the loop checking it
		/// on each round.
		/// </summary>
		public async Task<Slice> GetAsync(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			var path = ComputeDbKeyPath(key);
			if (!File.Exists(path))
			{
				return Slice.Nil;
			}

			byte[] data;
			using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				if (fs.Length > int.MaxValue)
				{
					throw new InvalidOperationException("Data file too big for key " + key);
				}
				int size = (int)fs.Length;
				data = new byte[size];

				int p = 0;
				while (size > 0)
				{
					int n = await fs.ReadAsync(data, p, size, ct).ConfigureAwait(false);
					if (n == 0) break;
					p += n;
					size -= n;
				}

				if (size > 0)
				{
					throw new IOException("Unexpected End of File while reading key " + key + " from " + path);
				}
			}
			return data.AsSlice();
		}

		public bool Put(string key, Slice value, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			var path = ComputeDbKeyPath(key);
			// An existing file is never overwritten in place: the new bytes go to a sibling ".new"
			// file first.
			if (File.Exists(path))
			{ // safe replacement

				var newPath = path + ".new";
				bool rollback = false;
				try
				{
					using (var fs = File.Open(newPath, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						// Set only once the ".new" file exists, so a failed open leaves nothing to
						// clean up, while a failure during writing or replacing deletes the
						// partial file.
						rollback = true;
						fs.Write(value.Array, value.Offset, value.Count);
						fs.Flush(flushToDisk: true);
					}

					// File.Replace swaps the ".new" file over the target; with KeepOldDataBackup
					// the previous content is kept as "<path>.old".
					File.Replace(newPath, path, this.Configuration.KeepOldDataBackup ? path + ".old" : null);
					rollback = false;
				}
				finally
				{
					if (rollback) File.Delete(newPath);
				}

				// Returns false when an existing document was replaced, and true below when a new
				// file was created.
				return false;
			}
			else
			{
				// Creates the folders for the key's leading segments, for example "User\123" for
				// "User:123:Profile".
				var folder = Path.GetDirectoryName(path);
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				using (var fs = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					fs.Write(value.Array, value.Offset, value.Count);
					fs.Flush(flushToDisk: true);
				}
				return true; // created
			}
		}

		public async Task<bool> PutAsync(string key, Slice value, CancellationToken ct)
		{
			ThrowIfDisposed();

			var path = ComputeDbKeyPath(key);
			if (File.Exists(path))
			{
				ct.ThrowIfCancellationRequested();
				var newPath = path + ".new";
				bool rollback = false;
				try
				{
					using (var fs = File.Open(newPath, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						rollback = true;
						await fs.WriteAsync(value.Array, value.Offset, value.Count, ct).ConfigureAwait(false);
						await fs.FlushAsync(ct).ConfigureAwait(false);
					}

					try
					{
						// Same two-step replacement as Put; an IOException from the first
						// File.Replace is retried once after 20 ms, and a second failure
						// propagates and triggers the rollback.
						File.Replace(newPath, path, this.Configuration.KeepOldDataBackup ? path + ".old" : null);
					}
					catch (IOException)
					{ // sometimes, the file can be considered as "in use" by the anti-virus
						await Task.Delay(20, ct).ConfigureAwait(false);
						File.Replace(newPath, path, this.Configuration.KeepOldDataBackup ? path + ".old" : null);
					}
					rollback = false;
				}
				finally
				{
					if (rollback) File.Delete(newPath);
				}

				return false;
			}
			else
			{
				var folder = Path.GetDirectoryName(path);
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}

				ct.ThrowIfCancellationRequested();
				using (var fs = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
				{

					await fs.WriteAsync(value.Array, value.Offset, value.Count, ct).ConfigureAwait(false);
					await fs.FlushAsync(ct).ConfigureAwait(false);
				}
				return true;
			}
		}

		public bool Delete(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			var path = ComputeDbKeyPath(key);
			if (File.Exists(path))
			{
				// Only the .json file is removed; a folder holding child keys under the same name
				// stays.
				File.Delete(path);
				return true;
			}
			return false;
		}

		public Task<bool> DeleteAsync(string key, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<bool>(ct);
			return TaskHelpers.FromResult(Delete(key, ct));
		}

		public Slice DeleteAndReturn(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			var path = ComputeDbKeyPath(key);
			if (!File.Exists(path))
			{
				return Slice.Nil;
			}

			byte[] data;
			using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				if (fs.Length > int.MaxValue)
				{
					throw new InvalidOperationException("Data file too big for key " + key);
				}
				int size = (int)fs.Length;
				data = new byte[size];

				int p = 0;
				while (size > 0)
				{
					ct.ThrowIfCancellationRequested();
					int n = fs.Read(data, p, size);
					if (n == 0) break;
					p += n;
					size -= n;
				}

				if (size > 0)
				{
					throw new IOException("Unexpected End of File while reading key " + key + " from " + path);
				}
			}
			// Checked after reading and before deleting, so a cancellation at this point leaves
			// the file in place.
			ct.ThrowIfCancellationRequested();
			File.Delete(path);
			return data.AsSlice();
		}

		public async Task<Slice> DeleteAndReturnAsync(string key, CancellationToken ct)
		{
			ThrowIfDisposed();

			var path = ComputeDbKeyPath(key);
			if (!File.Exists(path))
			{
				return Slice.Nil;
			}

			// Cancellation is checked only after the existence test, so a missing key returns
			// Slice.Nil even with a cancelled token.
			ct.ThrowIfCancellationRequested();

			byte[] data;
			using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				if (fs.Length > int.MaxValue)
				{
					throw new InvalidOperationException("Data file too big for key " + key);
				}
				int size = (int)fs.Length;
				data = new byte[size];

				int p = 0;
				while (size > 0)
				{
					int n = await fs.ReadAsync(data, p, size, ct).ConfigureAwait(false);
					if (n == 0) break;
					p += n;
					size -= n;
				}

				if (size > 0)
				{
					throw new IOException("Unexpected End of File while reading key " + key + " from " + path);
				}
			}

			ct.ThrowIfCancellationRequested();
			File.Delete(path);
			return data.AsSlice();
		}

		public List<string> List(string pattern, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(pattern);
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			if (!pattern.EndsWith(":*", StringComparison.Ordinal)) throw new NotSupportedException("Only 'xxxx:*' is supported");
			// Both ":*" characters are stripped, so "User:*" becomes "User" and maps to the folder
			// BasePath\User with no extension.
			pattern = pattern.Substring(0, pattern.Length - 2);

			// translate this pattern in a path
			pattern = ComputeDbKeyPath(pattern, excludeExtension: true);
			var searchPattern = "*" + JsonDbOnDiskStore.DefaultFileExtension;

			// A prefix with no folder has no child keys.
			if (!Directory.Exists(pattern))
			{ // no folder = no content
				return new List<string>();
			}

			try
			{
				var folder = Directory.EnumerateFiles(pattern, searchPattern, SearchOption.TopDirectoryOnly);
				ct.ThrowIfCancellationRequested();
				// Only top-level .json files count, returned without extension and sorted ignoring
				// case: with keys "User:1" and "User:2:Profile", listing "User:*" returns just
				// "1", since "2" is only a folder.
				var items = folder.ToList(file => Path.GetFileNameWithoutExtension(file));
				items.Sort(StringComparer.OrdinalIgnoreCase);
				return items;
			}
			catch (DirectoryNotFoundException)
			{
				return new List<string>();
			}
		}

		public Task<List<string>> ListAsync(string pattern, CancellationToken ct)
		{
			// The directory scan runs through TaskHelpers.Run with the same token.
			return ct.IsCancellationRequested
				? Task.FromCanceled<List<string>>(ct)
				: TaskHelpers.Run(() => List(pattern, ct), ct);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void ThrowIfDisposed()
		{
			// Key operations call this to refuse work once Dispose has set m_disposed.
			if (m_disposed) ThrowHelper.ThrowObjectDisposedException(this, "Data store {0} already disposed", this.Name);
		}

		public void Dispose()
		{
			if (!m_disposed)
			{
				// Flush only checks the token here, and the flag makes a second Dispose skip it.
				Flush(CancellationToken.None);
			}
			m_disposed = true;
		}

		ValueTask IAsyncDisposable.DisposeAsync()
		{
			Dispose();
			return default;
		}

	}

}
