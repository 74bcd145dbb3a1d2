/*
 * Stores content without encryption through an ISecuredDataStore and keeps a running byte total of
 * everything stored. Each create, append or delete adjusts m_totalSize by the size change it
 * observes, and Init recomputes the total from scratch by summing every identifier in the store.
 * Write streams are wrapped in ActOnDisposeStream, so their growth is counted only when the caller
 * disposes them. File descriptors are built by opening a read stream and taking its Length, and
 * they always report IsEncrypted false.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.HAL.FileAccess;
	using NodaTime;

	/// <summary>
	/// Handles the <see cref="ISecuredDataStore"/>
	/// </summary>
	public sealed class UnsecureDataManager : IDataManager
	{
		private static readonly SiouxSink Sioux = new SiouxSink("DataManager", "UnsecureDataManager");
		/// <summary>
		/// Shared across threads and updated only through Interlocked.
		/// </summary>
		private long m_totalSize;

		public ISecuredDataStore Store { get; }

		public long TotalSize => m_totalSize;

		public UnsecureDataManager(ISecuredDataStore store)
		{
			Store = store;
		}

		public void Init()
		{
			var ids = Store.GetIdentifiers();
			long totalSize = 0;
			foreach (var id in ids)
			{
				totalSize += Store.GetFileSize(id);
			}

			// Exchange replaces the total instead of adding, so Init discards the increments
			// accumulated earlier.
			Interlocked.Exchange(ref m_totalSize, totalSize);
		}

		public async Task<string> CreateAsync(Stream stream, CancellationToken ct)
		{
			var id = Uuid128.NewUuid().ToString();
			await CreateFromStreamAsync(stream, id, ct);
			return id;
		}

		public async Task<FileDescriptor?> CreateFromStreamAsync(Stream stream, string id, CancellationToken ct)
		{
			long fileSize = 0;
			using (var writeStream = Store.GetCreateStream(id))
			{
				// A null source creates an empty file whose size is 0.
				if (stream != null)
				{
					await stream.CopyToAsync(writeStream, 65536, ct);
				}

				fileSize = writeStream.Length;
			}

			// The size is read inside the using block and added after the write stream is closed.
			Interlocked.Add(ref m_totalSize, fileSize);

			return await GetFileDescriptorAsync(id, ct);
		}

		public Task<Stream> GetWriteStreamAsync(string id, CancellationToken ct)
		{
			if (Store.Exists(id))
			{
				// For an existing file only the growth is counted: original 1000 and 1500 at
				// dispose adds 500.
				var stream = Store.GetAppendStream(id);
				var originalSize = stream.Length;
				return Task.FromResult(
					(Stream) new ActOnDisposeStream(stream, (s) => Interlocked.Add(ref m_totalSize, s.Length - originalSize))
				);
			}

			return Task.FromResult(
				(Stream) new ActOnDisposeStream(Store.GetCreateStream(id), (s) => Interlocked.Add(ref m_totalSize, s.Length))
			);
		}

		public FileDescriptor? CreateFromStream(Stream stream, string id, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			
			using (var writeStream = Store.GetCreateStream(id))
			{
				// A null source leaves an empty file, which adds 0.
				stream?.CopyTo(writeStream, 65536);
				Interlocked.Add(ref m_totalSize, writeStream.Length);
			}

			return GetFileDescriptor(id);
		}

		public Task<FileDescriptor?> CreateFromFileAsync(string filePath, string id, CancellationToken ct)
		{
			// The warning is only logged; the file is still moved into the store.
			if (!Store.IsOnSameVolume(filePath) && Sioux.IsWarning)
			{
				Sioux.Warning($"Attempting to move {filePath} to fileStore but is not on same volume! can cause performance issues!");
			}

			Store.Create(filePath, id);

			// The size is read back from the store after Create.
			Interlocked.Add(ref m_totalSize, Store.GetFileSize(id));

			return GetFileDescriptorAsync(id, ct);
		}

		public FileDescriptor? CreateFromFile(string filePath, string id, CancellationToken ct)
		{
			if (!Store.IsOnSameVolume(filePath) && Sioux.IsWarning)
			{
				Sioux.Warning($"Attempting to move {filePath} to fileStore but is not on same volume! can cause performance issues!");
			}

			ct.ThrowIfCancellationRequested();

			Store.Create(filePath, id);

			Interlocked.Add(ref m_totalSize, Store.GetFileSize(id));

			return GetFileDescriptor(id);
		}

		public NoWriteEditableFile GetEditableFile(string id, SerializableNWE edits = null)
		{
			var path = Store.GetFilePath(id);
			// Checks the store path on disk before opening the mapped file.
			if (!File.Exists(path))
			{
				throw new System.InvalidOperationException("Cannot create NoWriteEditable file on non existing file " + id);
			}

			return edits != null 
				? new MappedWritableFile(edits, path) 
				: new MappedWritableFile(path);
		}

		public async Task<(bool success, long fileSize)> AppendAsync(string id, Stream stream, CancellationToken ct)
		{
			try
			{
				using (var outputStream = Store.GetAppendStream(id))
				{
					var originalSize = outputStream.Length;
					// Seeks to the end first, so the copied bytes always land after the existing
					// content.
					outputStream.Seek(0, SeekOrigin.End);
					await stream.CopyToAsync(outputStream, 4096, ct);
					Interlocked.Add(ref m_totalSize, outputStream.Length - originalSize);
					// Position after the copy is the end offset, which is the whole file length
					// rather than the number of bytes appended.
					return (results: true, appendLength: outputStream.Position);
				}
			}
			catch (IOException ioe)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Error while appending to {id}", ioe);
				}

				// Only an IOException is caught; it is logged when warnings are enabled and
				// returns false with size 0.
				return (results: false, appendLength: 0L);
			}			
		}

		public Task<bool> DeleteAsync(string id, CancellationToken ct)
		{
			// The size is read and subtracted before the store deletes the file.
			Interlocked.Add(ref m_totalSize, -1L * Store.GetFileSize(id));
			return Store.DeleteAsync(id, ct);
		}

		public bool Delete(string id)
		{
			Interlocked.Add(ref m_totalSize, -1L * Store.GetFileSize(id));
			return Store.Delete(id);
		}

		public System.Collections.Generic.List<string> DeleteFilesOlderThan(Instant date)
		{
			return Store.DeleteFilesOlderThan(date);
		}
		
		/// <summary>
		/// Verifies that the hosting volume has the capacity to receive a file of the given size
		/// </summary>
		/// <param name="fileSize">The file size verified</param>
		public bool CanStoreFile(long fileSize)
		{
			return Store.CanStoreFile(fileSize);
		}

		public Task<FileDescriptor?> GetFileDescriptorAsync(string id, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// A missing id yields a null descriptor rather than an exception.
			if (!Store.Exists(id)) return Task.FromResult((FileDescriptor?)null);

			using (var stream = GetReadStream(id))
			{
				return Task.FromResult((FileDescriptor?)new FileDescriptor
				{
					IsEncrypted = false,
					FileSize = stream.Length
				});
			}
		}

		public FileDescriptor? GetFileDescriptor(string id)
		{
			if (!Store.Exists(id)) return null;
			using (var stream = GetReadStream(id))
			{
				return new FileDescriptor
				{
					IsEncrypted = false,
					FileSize = stream.Length
				};
			}
		}

		public Stream GetReadStream(string id)
		{
			return Store.GetReadStream(id);
		}

		public Task<Stream> GetReadStreamAsync(string id, CancellationToken ct)
		{
			return Task.FromResult(Store.GetReadStream(id));
		}

		public async Task<Slice> ReadAsync(string id, long offset, int count, CancellationToken ct)
		{
			using (var stream = Store.GetReadStream(id))
			{
				byte[] res = new byte[count];

				// A single read may return fewer than count bytes: with count 4096 and 100 bytes
				// left, the slice has length 100.
				stream.Seek(offset, SeekOrigin.Begin);
				int read = await stream.ReadAsync(res, 0, count, ct);

				return res.AsSlice(0, read);
			}
		}

		public Slice Read(string id, long offset, int count)
		{
			using (var stream = Store.GetReadStream(id))
			{
				byte[] res = new byte[count];

				stream.Seek(offset, SeekOrigin.Begin);
				int read = stream.Read(res, 0, count);

				return res.AsSlice(0, read);
			}
		}
	}
}
