namespace Renvolia.Crypto
{
	using System;
	using System.Buffers;
	using System.Buffers.Binary;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.HAL.FileAccess;
	using Renvolia.Memory;
	using Renvolia.Security.Cryptography;
	using Renvolia.Serialization;
	using Renvolia.Spooling.FileAccess;
	using NodaTime;

	public sealed class SecuredDataManager : IDataManager
	{
		#region Private Members...
		/// <summary>Total size used in bytes</summary>
		private long m_totalSize;

		#endregion

		#region Public Properties...
		/// <summary>Length in bytes of each chunk of a file</summary>
		public int ChunkLength { get; set; }

		/// <summary>Configuration associated with the crypto key</summary>
		private SecuredKeysManager KeysManager { [NotNull] get; }

		/// <summary>Provider of data protection tools</summary>
		public ISecuredDataProtectionProvider DataProtectionProvider { [NotNull] get; }

		/// <summary>Provider of data compression tools</summary>
		public ISerializableDataCompressionProvider DataCompressionProvider { [NotNull] get; }

		/// <summary>Physical store for data</summary>
		public ISecuredDataStore Store { [NotNull] get; }

		/// <summary>Total size used in bytes by all elements</summary>
		public long TotalSize => m_totalSize;

		#endregion

		/// <summary>Default length in bytes for a chunk</summary>
		public int DefaultChunkLength = 65536;

		public SecuredDataManager(SecuredKeysManager keysManager, ISecuredDataProtectionProvider protectorProvider, ISerializableDataCompressionProvider compressorProvider, ISecuredDataStore store)
		{
			this.KeysManager = keysManager;
			// Only files created afterwards use a new ChunkLength. Existing files keep the chunk
			// length stored in their header.
			this.ChunkLength = this.DefaultChunkLength;
			this.DataProtectionProvider = protectorProvider;
			this.DataCompressionProvider = compressorProvider;
			this.Store = store;
		}

		/// <summary>
		/// Initialize the TotalSize of all elements in the store
		/// </summary>
		public void Init()
		{
			var ids = this.Store.GetIdentifiers();
			long length = 0;
			foreach (var id in ids)
			{
				length += this.Store.GetFileSize(id);
			}
			// Replaces the total with the sum of the stored file sizes; an empty store gives 0. An
			// Add made while the loop runs is overwritten by this exchange.
			Interlocked.Exchange(ref m_totalSize, length);
		}

		/// <summary>
		/// Retrieve a SecureFileTracker for this identifier. Will open the file for read only
		/// </summary>
		/// <param name="identifier">Identifier of the file</param>
		/// <param name="ct" ></param>
		/// <returns>SecureFileTracker</returns>
		public Task<SecureFileTracker> RetrieveTrackerAsync(string identifier, CancellationToken ct)
		{
			return this.RetrieveTrackerAsync(identifier, true, ct);
		}

		/// <summary>
		/// Retrieve a SecureFileTracker for this identifier. Will open the file for read only
		/// </summary>
		/// <param name="identifier">Identifier of the file</param>
		/// <returns>SecureFileTracker</returns>
		public SecureFileTracker RetrieveTracker(string identifier)
		{
			return this.RetrieveTracker(identifier, true);
		}

		/// <summary>
		/// Retrieve a SecureFileTracker for this identifier
		/// </summary>
		/// <param name="identifier">Identifier of the file</param>
		/// <param name="readOnly">if true will open a readonly stream, else will open a read/write stream</param>
		/// <param name="ct" ></param>
		/// <returns>SecureFileTracker</returns>
		[ItemNotNull]
		internal async Task<SecureFileTracker> RetrieveTrackerAsync(string identifier, bool readOnly, CancellationToken ct)
		{
			// The tracker owns the stream, and callers dispose the tracker to release it.
			var sft = new SecureFileTracker
			{
				Identifier = identifier,
				Stream = readOnly ? this.Store.GetReadStream(identifier) : this.Store.GetReadWriteStream(identifier),
			};
			// Reads both slots from the stream's current position, which must be the start of the
			// file. The offset table location and chunk count come from the chosen header, so this
			// must come first.
			sft.Header = await this.RetrieveHeaderAsync(sft.Stream, ct);
			sft.OffsetTable = await this.RetrieveOffsetTableAsync(sft.Stream, sft.Header, ct);
			// The protector and compressor are rebuilt from the packed slices stored in the
			// header.
			sft.Protector = this.RetrieveProtector(identifier, sft.Header.Protector);
			sft.Compressor = this.RetrieveCompressor(identifier, sft.Header.Compressor);
			return sft;
		}

		/// <summary>
		/// Retrieve a SecureFileTracker for this identifier
		/// </summary>
		/// <param name="identifier">Identifier of the file</param>
		/// <param name="readOnly">if true will open a readonly stream, else will open a read/write stream</param>
		/// <returns>SecureFileTracker</returns>
		private SecureFileTracker RetrieveTracker(string identifier, bool readOnly)
		{
			var sft = new SecureFileTracker
			{
				Identifier = identifier,
				Stream = readOnly ? this.Store.GetReadStream(identifier) : this.Store.GetReadWriteStream(identifier),
			};
			sft.Header = this.RetrieveHeader(sft.Stream);
			sft.OffsetTable = this.RetrieveOffsetTable(sft.Stream, sft.Header);
			sft.Protector = this.RetrieveProtector(identifier, sft.Header.Protector);
			sft.Compressor = this.RetrieveCompressor(identifier, sft.Header.Compressor);
			return sft;
		}

		/// <summary>
		/// Get editable file of existing data
		/// </summary>
		/// <param name="id">Id of file</param>
		/// <param name="previousEdits">Previous edits</param>
		/// <returns>EditableFile</returns>
		public Renvolia.HAL.FileAccess.NoWriteEditableFile GetEditableFile(string id, SerializableNWE previousEdits = null)
		{
			// The file is opened read-only. The delegate reads clear data through this manager
			// with the same tracker.
			var sft = this.RetrieveTracker(id, true);
			if (previousEdits == null)
			{
				return new SecuredEditableFile(sft, (tracker, offset, count) => this.Read(tracker, offset, count));
			}
			else
			{
				return new SecuredEditableFile(previousEdits, sft, (tracker, offset, count) => this.Read(tracker, offset, count));
			}
		}

		/// <summary>
		/// Create if not exists, return the SecureFileTracker
		/// </summary>
		/// <param name="id">identifier</param>
		/// <param name="ct"></param>
		/// <returns>SecureFileTracker of the element</returns>
		[ItemNotNull]
		public Task<SecureFileTracker> CreateOrRetrieveAsync(string id, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id);

			if (this.Store.Exists(id))
			{
				return this.RetrieveTrackerAsync(id, ct);
			}
			else
			{
				return this.CreateAndRetrieveAsync(id, ct);
			}
		}

		/// <summary>
		/// Create if not exists, return the SecureFileTracker
		/// </summary>
		/// <param name="id">identifier</param>
		/// <returns>SecureFileTracker of the element</returns>
		public SecureFileTracker CreateOrRetrieve(string id)
		{
			Contract.NotNullOrEmpty(id);

			if (this.Store.Exists(id))
			{
				return this.RetrieveTracker(id);
			}
			else
			{
				return this.CreateAndRetrieve(id);
			}
		}

		#region File Functions

		/// <summary>
		/// Create a new file and fill it with the given stream
		/// </summary>
		/// <param name="stream">Stream of data</param>
		/// <param name="ct"></param>
		/// <returns>id of the created file</returns>
		public async Task<string> CreateAsync(Stream stream, CancellationToken ct)
		{
			var id = Uuid128.NewUuid().ToString();
			// The tracker is needed only to write content. Disposing it releases the create stream
			// before the id is returned.
			using (var sft = await this.CreateAndRetrieveAsync(stream, id, ct))
			{
				return id;
			}
		}

		/// <summary>
		/// Create a new file and fill it with the given stream
		/// </summary>
		/// <param name="stream">Stream of data</param>
		/// <param name="ct"></param>
		/// <returns>id of the created file</returns>
		public string Create(Stream stream, CancellationToken ct)
		{
			var id = Uuid128.NewUuid().ToString();
			using (var sft = this.CreateAndRetrieve(stream, id, ct))
			{
				return id;
			}
		}

		/// <summary>
		/// Create a new file and fill it with the given stream
		/// </summary>
		/// <param name="stream">Stream of data</param>
		/// <param name="id">Id to use</param>
		/// <param name="ct"></param>
		/// <returns>FileDescriptor of the created file</returns>
		[ItemCanBeNull]
		public async Task<FileDescriptor?> CreateFromStreamAsync(Stream stream, string id, CancellationToken ct)
		{
			// CreateAndRetrieveAsync has already written everything. The tracker must be disposed
			// before the descriptor reopens the file for reading.
			using (var sft = await this.CreateAndRetrieveAsync(stream, id, ct))
			{
				// do not write anything
			}
			return await this.GetFileDescriptorAsync(id, ct);
		}

		/// <summary>
		/// Create a new file and fill it with the given stream
		/// </summary>
		/// <param name="stream">Stream of data</param>
		/// <param name="id">Id to use</param>
		/// <param name="ct"></param>
		/// <returns>FileDescriptor of the created file</returns>
		[CanBeNull]
		public FileDescriptor? CreateFromStream(Stream stream, string id, CancellationToken ct)
		{
			using (var sft = this.CreateAndRetrieve(stream, id, ct))
			{
				// do not write anything
			}
			return this.GetFileDescriptor(id);
		}

		/// <summary>
		/// Create a new file from the content of another file
		/// </summary>
		/// <param name="filePath">Path of the file to read</param>
		/// <param name="id">Id to use for the created file</param>
		/// <param name="ct"></param>
		/// <returns>FileDescriptor of the created file</returns>
		[ItemCanBeNull]
		public async Task<FileDescriptor?> CreateFromFileAsync(string filePath, string id, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(filePath);
			// The source file stays open until the awaited creation finishes.
			using (var s = File.OpenRead(filePath))
			{
				return await this.CreateFromStreamAsync(s, id, ct);
			}
		}

		/// <summary>
		/// Create a new file from the content of another file
		/// </summary>
		/// <param name="filePath">Path of the file to read</param>
		/// <param name="id">Id to use for the created file</param>
		/// <param name="ct"></param>
		/// <returns>FileDescriptor of the created file</returns>
		[CanBeNull]
		public FileDescriptor? CreateFromFile(string filePath, string id, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(filePath);
			ct.ThrowIfCancellationRequested();
			using (var s = File.OpenRead(filePath))
			{
				return this.CreateFromStream(s, id, ct);
			}
		}

		/// <summary>
		/// Create and retrieve a new SecureFileTracker and fill it with the given stream
		/// </summary>
		/// <param name="stream">Stream of data</param>
		/// <param name="ct"></param>
		/// <returns>SecureFileTracker of the created file</returns>
		[ItemNotNull]
		public Task<SecureFileTracker> CreateAndRetrieveAsync(Stream stream, CancellationToken ct)
		{
			var id = Uuid128.NewUuid();
			return this.CreateAndRetrieveAsync(stream, id.ToString(), ct);
		}

		/// <summary>
		/// Create and retrieve a new SecureFileTracker
		/// </summary>
		/// <param name="identifier">Id to use</param>
		/// <returns>SecureFileTracker of the created file</returns>
		public SecureFileTracker CreateAndRetrieve(string identifier)
		{
			Contract.NotNullOrEmpty(identifier);
			// New files start at Version 1. Each append raises it, and reading picks the slot with
			// the higher Version.
			var header = new SecuredFileHeader
			{
				Version = 1,
				ChunkLength = this.ChunkLength
			};
			// The protector is bound to this identifier. RetrieveProtector passes the same
			// identifier when the file is reopened.
			var key = this.KeysManager.GetKey("file");
			var dataProtector = this.DataProtectionProvider.CreateSecuredProtector(key.etag, key.key, identifier);
			var dataCompressor = this.DataCompressionProvider.CreateCompressor();
			var createStream = this.Store.GetCreateStream(identifier);
			// Reserves the two header slots with zeros, 8192 bytes in all. Read and CanStoreFile
			// assume chunk data starts at 2 * HEADER_FIXED_LENGTH, so this size must stay equal to
			// it.
			var tmp = new byte[4096];
			createStream.Write(tmp, 0, tmp.Length);
			createStream.Write(tmp, 0, tmp.Length);

			var sft = new SecureFileTracker
			{
				Identifier = identifier,
				Stream = createStream,
				Header = header,
				OffsetTable = new SecuredFileOffsetTable(),
				Protector = dataProtector,
				Compressor = dataCompressor,
			};
			return sft;
		}

		/// <summary>
		/// Create and retrieve a new SecureFileTracker and fill it with the given stream
		/// </summary>
		/// <param name="stream">Stream of data</param>
		/// <param name="identifier">Id to use</param>
		/// <param name="ct"></param>
		/// <returns>SecureFileTracker of the created file</returns>
		public SecureFileTracker CreateAndRetrieve(Stream stream, string identifier, CancellationToken ct)
		{
			var sft = this.CreateAndRetrieve(identifier);
			this.Process(sft, stream, ct);
			// The store grows by the full stream length: header slots, chunk headers, protected
			// payloads and any table written at the end.
			Interlocked.Add(ref m_totalSize, sft.Stream.Length);
			return sft;
		}

		/// <summary>
		/// Create and retrieve a new SecureFileTracker
		/// </summary>
		/// <param name="identifier">Id to use</param>
		/// <param name="ct"></param>
		/// <returns>SecureFileTracker of the created file</returns>
		[ItemNotNull]
		public async Task<SecureFileTracker> CreateAndRetrieveAsync(string identifier, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(identifier);
			var header = new SecuredFileHeader
			{
				Version = 1,
				ChunkLength = this.ChunkLength
			};
			var key = this.KeysManager.GetKey("file");
			var dataProtector = this.DataProtectionProvider.CreateSecuredProtector(key.etag, key.key, identifier);
			var dataCompressor = this.DataCompressionProvider.CreateCompressor();
			var createStream = this.Store.GetCreateStream(identifier);
			var tmp = new byte[4096];
			await createStream.WriteAsync(tmp, 0, tmp.Length, ct);
			await createStream.WriteAsync(tmp, 0, tmp.Length, ct);
			var sft = new SecureFileTracker
			{
				Identifier = identifier,
				Stream = createStream,
				Header = header,
				OffsetTable = new SecuredFileOffsetTable(),
				Protector = dataProtector,
				Compressor = dataCompressor,
			};
			return sft;
		}

		/// <summary>
		/// Create and retrieve a new SecureFileTracker and fill it with the given stream
		/// </summary>
		/// <param name="stream">Stream of data</param>
		/// <param name="identifier">Id to use</param>
		/// <param name="ct"></param>
		/// <returns>SecureFileTracker of the created file</returns>
		[ItemNotNull]
		public async Task<SecureFileTracker> CreateAndRetrieveAsync(Stream stream, string identifier, CancellationToken ct)
		{
			var sft = await this.CreateAndRetrieveAsync(identifier, ct);
			await this.ProcessAsync(sft, stream, ct);
			Interlocked.Add(ref m_totalSize, sft.Stream.Length);
			return sft;
		}

		#endregion

		#region Read Write streams

		/// <summary>
		/// Create a write stream to write into the element
		/// </summary>
		/// <param name="id">Id of the file to write in</param>
		/// <param name="ct"></param>
		/// <returns>A Stream to write into the element</returns>
		public async Task<Stream> GetWriteStreamAsync(string id, CancellationToken ct)
		{
			var dataStream = new SecuredDataWritableStream(this, id);
			await dataStream.InitAsync(ct);

			return dataStream;
		}

		#endregion

		#region Read

		/// <summary>
		/// Retrieve a part of the decrypted and decompressed data from start position with a length of count
		/// </summary>
		/// <param name="id">Id of the file</param>
		/// <param name="offset">Offset from where to read</param>
		/// <param name="count">Number of bytes to read</param>
		/// <param name="ct"></param>
		/// <returns>Asked content</returns>
		public async Task<Slice> ReadAsync(string id, long offset, int count, CancellationToken ct)
		{
			using (var sft = await this.RetrieveTrackerAsync(id, true, ct))
			{
				return await this.ReadAsync(sft, offset, count, ct);
			}
		}

		/// <summary>
		/// Retrieve a part of the decrypted and decompressed data from start position with a length of count
		/// </summary>
		/// <param name="tracker">Tracker the retrieved with RetrieveTracker</param>
		/// <param name="offset">Offset from where to read</param>
		/// <param name="count">Number of bytes to read</param>
		/// <param name="ct"></param>
		/// <returns>Asked content</returns>
		public async Task<Slice> ReadAsync(SecureFileTracker tracker, long offset, int count, CancellationToken ct)
		{
			SliceWriter sw = default;
			long firstChunkOffset = 0;
			// This is the default start when offset is 0: the first chunk sits right after the two
			// header slots.
			long streamOffset = 2 * SecuredFileHeader.HEADER_FIXED_LENGTH;
			int firstChunkToReadIndex = 0x0;
			// Finds the chunk whose clear range contains offset, using Item3 (clear length). For
			// example, with 65536-byte chunks and offset 100000, chunk 0 covers up to 65536 and
			// chunk 1 up to 131072, so reading starts at chunk 1 with firstChunkOffset 65536.
			if (offset > 0)
			{
				long currentOffset = 0;
				for (int i = 0; i < tracker.OffsetTable.Offsets.Count; i++)
				{
					var temp = currentOffset + tracker.OffsetTable.Offsets[i].Item3;
					if (offset < temp)
					{
						streamOffset = tracker.OffsetTable.Offsets[i].Item1;
						firstChunkOffset = currentOffset;
						firstChunkToReadIndex = i;
						break;
					}
					currentOffset = temp;
				}
			}

			var lastOffset = offset + count;
			int lastChunkToReadIndex = 0;
			// Finds the chunk holding the last requested byte. With offset 100000 and count 50000,
			// lastOffset 150000 falls in chunk 2 (131072 to 196608), so chunks 1 and 2 are
			// decoded.
			if (offset + count > 0)
			{
				long currentOffset = 0;
				for (int i = 0; i < tracker.OffsetTable.Offsets.Count; i++)
				{
					currentOffset += tracker.OffsetTable.Offsets[i].Item3;
					if (lastOffset <= currentOffset)
					{
						break;
					}
					++lastChunkToReadIndex;
				}
			}

			// A range running past the data stops at the last chunk. With an empty table this
			// gives -1, so no chunk is read.
			if (lastChunkToReadIndex >= tracker.OffsetTable.Offsets.Count)
			{
				lastChunkToReadIndex = tracker.OffsetTable.Offsets.Count - 1;
			}

			tracker.Stream.Seek(streamOffset, SeekOrigin.Begin);
			var encryptor = tracker.Protector.CreateEncryptor();
			try
			{
				for (var chunkIndex = firstChunkToReadIndex; chunkIndex <= lastChunkToReadIndex; ++chunkIndex)
				{
					var offsetRecord = tracker.OffsetTable.Offsets[chunkIndex];
					// Chunks are not always contiguous: after an append, an offset table may sit
					// between old and new chunks, so the position is checked for each chunk.
					if (offsetRecord.Item1 != tracker.Stream.Position)
					{
						tracker.Stream.Seek(offsetRecord.Item1, SeekOrigin.Begin);
					}

					// Item1 points at the chunk header. The protected payload of Item2 bytes
					// follows it directly.
					var chunkHeader = await this.RetrieveChunkHeaderAsync(tracker.Stream, ct);
					var bytesToRead = offsetRecord.Item2;
					var baChunk = new byte[bytesToRead];
					var bytesRead = await ReadExactlyAsync(tracker.Stream, baChunk, 0, (int) bytesToRead, ct);

					if (bytesRead != bytesToRead)
					{
						throw new InvalidOperationException($"Unable to read the chunk {chunkIndex} properly [{bytesRead}/{bytesToRead}]");
					}

					SliceWriter chunk = default;
					// A fresh writer is used for each chunk, so decrypted bytes never carry over
					// between chunks.
					encryptor.Unprotect(ref chunk, baChunk.AsSlice(), Slice.FromInt32(chunkIndex));
					// ClearLength from the chunk header is the expected decompressed size of this
					// chunk.
					tracker.Compressor.Decompress(ref sw, chunk.ToSlice(), (int) chunkHeader.ClearLength);
				}

				var res = sw.ToSlice();
				// Offsets are relative to the first decoded chunk. In the example, 100000 - 65536
				// = 34464 into 131072 decoded bytes, and min(50000, 96608) returns 50000. Near the
				// end of the data, Math.Min shortens the result instead of failing.
				int finalOffset = (int) (offset - firstChunkOffset);
				return res.Substring(finalOffset, Math.Min(count, res.Count - finalOffset));
			}
			finally
			{
				// The encryptor is disposed on every path, including a short read.
				encryptor?.Dispose();
			}
		}

		/// <summary>
		/// Retrieve a part of the decrypted and decompressed data from start position with a length of count
		/// </summary>
		/// <param name="id">Id of the file</param>
		/// <param name="offset">Offset from where to read</param>
		/// <param name="count">Number of bytes to read</param>
		/// <returns>Asked content</returns>
		public Slice Read(string id, long offset, int count)
		{
			using (var sft = this.RetrieveTracker(id, true))
			{
				return this.Read(sft, offset, count);
			}
		}

		/// <summary>
		/// Retrieve a part of the decrypted and decompressed data from start position with a length of count
		/// </summary>
		/// <param name="tracker">Tracker the retrieved with RetrieveTracker</param>
		/// <param name="offset">Offset from where to read</param>
		/// <param name="count">Number of bytes to read</param>
		/// <returns>Asked content</returns>
		public Slice Read(SecureFileTracker tracker, long offset, long count)
		{
			// This mirrors ReadAsync, and the two must stay in step. count is narrowed to int when
			// the result is cut.
			SliceWriter sw = default;
			long firstChunkOffset = 0;
			long streamOffset = 2 * SecuredFileHeader.HEADER_FIXED_LENGTH;
			int firstChunkToReadIndex = 0x0;
			if (offset > 0)
			{
				long currentOffset = 0;
				for (int i = 0; i < tracker.OffsetTable.Offsets.Count; i++)
				{
					var temp = currentOffset + tracker.OffsetTable.Offsets[i].Item3;
					if (offset < temp)
					{
						streamOffset = tracker.OffsetTable.Offsets[i].Item1;
						firstChunkOffset = currentOffset;
						firstChunkToReadIndex = i;
						break;
					}
					currentOffset = temp;
				}
			}

			var lastOffset = offset + count;
			int lastChunkToReadIndex = 0;
			if (offset + count > 0)
			{
				long currentOffset = 0;
				for (int i = 0; i < tracker.OffsetTable.Offsets.Count; i++)
				{
					currentOffset += tracker.OffsetTable.Offsets[i].Item3;
					if (lastOffset <= currentOffset)
					{
						break;
					}
					++lastChunkToReadIndex;
				}
			}

			if (lastChunkToReadIndex >= tracker.OffsetTable.Offsets.Count)
			{
				lastChunkToReadIndex = tracker.OffsetTable.Offsets.Count - 1;
			}

			tracker.Stream.Seek(streamOffset, SeekOrigin.Begin);
			var encryptor = tracker.Protector.CreateEncryptor();
			try
			{
				for (var chunkIndex = firstChunkToReadIndex; chunkIndex <= lastChunkToReadIndex; ++chunkIndex)
				{
					var offsetRecord = tracker.OffsetTable.Offsets[chunkIndex];
					if (offsetRecord.Item1 != tracker.Stream.Position)
					{
						tracker.Stream.Seek(offsetRecord.Item1, SeekOrigin.Begin);
					}

					var chunkHeader = this.RetrieveChunkHeader(tracker.Stream);
					var bytesToRead = offsetRecord.Item2;
					var baChunk = new byte[bytesToRead];
					var bytesRead = ReadExactly(tracker.Stream, baChunk, 0, (int) bytesToRead);

					if (bytesRead != bytesToRead)
					{
						throw new InvalidOperationException($"Unable to read the chunk {chunkIndex} properly [{bytesRead}/{bytesToRead}]");
					}

					SliceWriter chunk = default;
					encryptor.Unprotect(ref chunk, baChunk.AsSlice(), Slice.FromInt32(chunkIndex));
					tracker.Compressor.Decompress(ref sw, chunk.ToSlice(), (int) chunkHeader.ClearLength);
				}

				var res = sw.ToSlice();
				int finalOffset = (int) (offset - firstChunkOffset);
				return res.Substring(finalOffset, Math.Min((int) count, res.Count - finalOffset));
			}
			finally
			{
				encryptor?.Dispose();
			}
		}

		#endregion Read

		#region Update

		/// <summary>
		/// Append a file to an existing data object
		/// </summary>
		/// <param name="tracker">SecureFileTracker of the existing data object</param>
		/// <param name="stream">Stream of the file to append</param>
		/// <param name="ct"></param>
		/// <returns>True on success.</returns>
		public async Task<bool> AppendAsync(SecureFileTracker tracker, Stream stream, CancellationToken ct)
		{
			// A new version goes into the other header slot (Index 1 becomes 0, anything else
			// becomes 1), and its Version is higher. Readers take the slot with the higher
			// Version, so the previous header stays usable until ProcessAsync rewrites only the
			// new slot at its very end. Index must be flipped before ProcessAsync, because
			// PackHeader derives the slot offset from it.
			tracker.Header.Version++;
			tracker.Header.Index = (byte) (tracker.Header.Index == 1 ? 0 : 1);
			// Appended chunks go after everything already in the file, including an offset table
			// that an earlier write placed at the end.
			tracker.Stream.Seek(0, SeekOrigin.End);
			long originalSize = tracker.Stream.Length;
			await this.ProcessAsync(tracker, stream, ct);
			// Only the bytes added by this append are counted, including any offset table written
			// at the end.
			Interlocked.Add(ref m_totalSize, tracker.Stream.Length - originalSize);
			return true;
		}

		/// <summary>
		/// Append some data to the file with the given id
		/// </summary>
		/// <param name="id">Id of the file to update</param>
		/// <param name="stream">Stream containing the data to append</param>
		/// <param name="ct"></param>
		/// <returns>True if successful, false otherwise</returns>
		public async Task<(bool success, long fileSize)> AppendAsync(string id, Stream stream, CancellationToken ct)
		{
			using (var sft = await this.RetrieveTrackerAsync(id, false, ct))
			{
				bool success = await this.AppendAsync(sft, stream, ct);
				// TotalLength is the clear length of all data, not the stored size.
				return (success, sft.Header.TotalLength);
			}
		}

		#endregion Update

		/// <summary>
		/// Delete the given element
		/// </summary>
		/// <param name="id">Id of element to delete</param>
		/// <param name="ct"></param>
		/// <returns>True on success.</returns>
		public Task<bool> DeleteAsync(string id, CancellationToken ct)
		{
			// The size is read before the delete, while the file still exists.
			Interlocked.Add(ref m_totalSize, -1 * this.Store.GetFileSize(id));
			return this.Store.DeleteAsync(id, ct);
		}

		/// <summary>
		/// Delete the given element
		/// </summary>
		/// <param name="tracker">Tracker of the element to delete</param>
		/// <param name="ct"></param>
		/// <returns>True on success.</returns>
		public Task<bool> DeleteAsync(SecureFileTracker tracker, CancellationToken ct)
		{
			Interlocked.Add(ref m_totalSize, -1 * this.Store.GetFileSize(tracker.Identifier));
			var res = this.Store.DeleteAsync(tracker.Identifier, ct);
			tracker.Dispose();
			return res;
		}

		/// <summary>
		/// Delete the given element
		/// </summary>
		/// <param name="id">Id of element to delete</param>
		/// <returns>True on success.</returns>
		public bool Delete(string id)
		{
			Interlocked.Add(ref m_totalSize, -1 * this.Store.GetFileSize(id));
			return this.Store.Delete(id);
		}

		/// <summary>
		/// Delete the given element
		/// </summary>
		/// <param name="tracker">Tracker of the element to delete</param>
		/// <returns>True on success.</returns>
		public bool Delete(SecureFileTracker tracker)
		{
			Interlocked.Add(ref m_totalSize, -1 * this.Store.GetFileSize(tracker.Identifier));
			var res = this.Store.Delete(tracker.Identifier);
			tracker.Dispose();
			return res;
		}

		/// <summary>
		/// Delete elements older than the given date.
		/// </summary>
		/// <remarks>Be careful, this call may take a long time !</remarks>
		/// <param name="date">End date, elements created before that date will be deleted</param>
		/// <returns>List of the ids of deleted elements</returns>
		public List<string> DeleteFilesOlderThan(Instant date)
		{
			return this.Store.DeleteFilesOlderThan(date);
		}

		/// <summary>
		/// Get a read stream for the given element
		/// </summary>
		/// <param name="id">Id of element</param>
		/// <returns>Stream</returns>
		public Stream GetReadStream(string id)
		{
			var dataStream = new SecuredDataReadableStream(this, id);
			dataStream.Init();
			return dataStream;
		}

		/// <summary>
		/// Get a read stream for the given element
		/// </summary>
		/// <param name="id">Id of element</param>
		/// <param name="ct"></param>
		/// <returns>Stream</returns>
		public async Task<Stream> GetReadStreamAsync(string id, CancellationToken ct)
		{
			var dataStream = new SecuredDataReadableStream(this, id);
			await dataStream.Init(ct);
			return dataStream;
		}

		/// <summary>
		/// Estimate what will be the new size of the file once stored
		/// </summary>
		/// <remarks>Estimate the final size of the file if the ChunkLength is set to the default value</remarks>
		/// <param name="fileSize">Initial size of the file to import</param>
		/// <returns>True if the file will fit, false otherwise</returns>
		public bool CanStoreFile(long fileSize)
		{
			// For example, fileSize 1000000 with ChunkLength 65536 gives count 15, and the
			// estimate adds two header slots plus 15 chunk headers. The offset table is counted
			// only above 128 chunks, when it is taken to overflow the header slot.
			var count = Math.Floor((fileSize / (float) this.ChunkLength));

			var resSize = (long) (
				fileSize // original file
				+ 2 * SecuredFileHeader.HEADER_FIXED_LENGTH // New headers
				+ count * SecuredFileChunkHeader.CHUNK_HEADER_LENGTH // Overhead for each chunk
				+ (count > 128 ? count * SecuredFileOffsetTable.OFFSET_FIXED_LENGTH : 0)
			); // Size of the EOF File non null if overfolowing offset in header

			return this.Store.CanStoreFile(resSize);
		}

		/// <summary>
		/// Get info about an element by its id, returns null if the element does not exists
		/// </summary>
		/// <param name="id">Id of the element</param>
		/// <param name="ct"></param>
		/// <returns>The FileDescriptor of the element, null if not found</returns>
		public async Task<FileDescriptor?> GetFileDescriptorAsync(string id, CancellationToken ct)
		{
			if (!this.Store.Exists(id))
			{
				return null;
			}

			using (var stream = this.Store.GetReadStream(id))
			{
				var header = await this.RetrieveHeaderAsync(stream, ct);
				// FileSize is the clear length from the header, not the stored size. No
				// modification time is read.
				return new FileDescriptor
				{
					IsEncrypted = true,
					FileSize = header.TotalLength,
					LastModification = null
				};
			}
		}

		/// <summary>
		/// Get info about an element by its id, returns null if the element does not exists
		/// </summary>
		/// <param name="id">Id of the element</param>
		/// <returns>The FileDescriptor of the element, null if not found</returns>
		public FileDescriptor? GetFileDescriptor(string id)
		{
			if (!this.Store.Exists(id))
			{
				return null;
			}

			using (var stream = this.Store.GetReadStream(id))
			{
				var header = this.RetrieveHeader(stream);
				return new FileDescriptor
				{
					IsEncrypted = true,
					FileSize = header.TotalLength,
					LastModification = null
				};
			}
		}

		/// <summary>
		/// Process a chunk: compress, protect, pack for storage and write to stream
		/// </summary>
		/// <param name="tracker">SecureFileTracker for updating the offsetTable</param>
		/// <param name="encryptor">ISecuredDataEncryptor which do the protection</param>
		/// <param name="chunk">Chunk to process</param>
		/// <param name="chunkIndex">Index of the chunk</param>
		/// <param name="scratchTmpBuffer">Temporary Buffer to avoid re-alloc for each chunk</param>
		/// <param name="scratchCompressed">Temporary MemoryStream to avoid re-alloc for each chunk</param>
		/// <param name="scratchProtected">Temporary MemoryStream to avoid re-alloc for each chunk</param>
		/// <param name="scratchHeader">Temporary MemoryStream to avoid re-alloc for each chunk</param>
		internal void PrepareChunk(SecureFileTracker tracker, ISecuredDataEncryptor encryptor, Slice chunk, int chunkIndex, ref byte[] scratchTmpBuffer, ref SliceWriter scratchCompressed, ref SliceWriter scratchProtected, ref SliceWriter scratchHeader)
		{
			// This fills the scratch writers and records the offset entry but writes nothing. The
			// entry stores the current stream position (where the chunk header will go), the
			// protected length and the clear length. The caller must therefore write the chunk
			// header and then the payload right away, in that order, at this position.
			int headerLength = 0;
			var chunkHeader = new SecuredFileChunkHeader
			{
				ClearLength = chunk.Count,
				Index = chunkIndex,
				Version = 1
			};
			scratchCompressed.Reset(reuseBuffer: false);
			tracker.Compressor.Compress(ref scratchTmpBuffer, ref scratchCompressed, chunk);
			scratchProtected.Reset(reuseBuffer: false);
			// The chunk index is the protect context. Read passes the same index to Unprotect, so
			// a chunk's bytes belong to its index.
			encryptor.Protect(ref scratchProtected, scratchCompressed.ToSlice(), Slice.FromInt32(chunkIndex));
			scratchHeader.Reset(reuseBuffer: false);
			chunkHeader.Pack(ref scratchHeader, 0, 0);
			int headerHashCode = 0;
			if (headerLength != 0)
			{
				chunkHeader.CheckSum = chunkHeader.GetHashCode();
				headerHashCode = scratchProtected.Buffer.GetHashCode();
			}

			tracker.OffsetTable.Offsets.Add((tracker.Stream.Position, scratchProtected.Position, chunk.Count, headerHashCode));
		}

		/// <summary>
		/// Update header in given tracker
		/// </summary>
		/// <param name="tracker">SecureFileTracker stream on which to work on</param>
		/// <param name="nbBytes">Number of bytes written</param>
		/// <param name="nbChunks">Number of chunks written</param>
		/// <param name="eof">Position of the end of the file</param>
		/// <param name="scratchHeader">Temp MemoryStream to avoid re-alloc</param>
		/// <param name="scratchEOF">Temp MemoryStream to avoid re-alloc</param>
		/// <param name="scratchProtector">Temp MemoryStream to avoid re-alloc</param>
		/// <param name="scratchCompressor">Temp MemoryStream to avoid re-alloc</param>
		/// <returns>Offset of the header just like the index</returns>
		internal int PackHeader(SecureFileTracker tracker, long nbBytes, int nbChunks, long eof, ref SliceWriter scratchHeader, ref SliceWriter scratchEOF, ref SliceWriter scratchProtector, ref SliceWriter scratchCompressor)
		{
			// TotalLength accumulates clear bytes across appends. ChunkCount is the full count,
			// because ProcessAsync continues numbering from the previous ChunkCount.
			tracker.Header.TotalLength += nbBytes;
			tracker.Header.ChunkCount = nbChunks;

			scratchProtector.Reset(reuseBuffer: false);
			tracker.Protector.Pack(ref scratchProtector);
			tracker.Header.Protector = scratchProtector.ToSlice();

			scratchCompressor.Reset(reuseBuffer: false);
			tracker.Compressor.Pack(ref scratchCompressor);
			tracker.Header.Compressor = scratchCompressor.ToSlice();

			scratchHeader.Reset(reuseBuffer: true);
			tracker.Header.Pack(ref scratchHeader, 0, 0);

			int lengthUsedInHeader = scratchHeader.Position;
			int offsetTableLength = tracker.Header.ChunkCount * SecuredFileOffsetTable.OFFSET_FIXED_LENGTH;

			// The offset table stays inside the slot only if it fits strictly in the space left
			// after the packed header. Otherwise it goes after the data.
			bool isInHeader = SecuredFileHeader.HEADER_FIXED_LENGTH - lengthUsedInHeader > offsetTableLength;
			int headerOffset = SecuredFileHeader.HEADER_FIXED_LENGTH * tracker.Header.Index;
			if (isInHeader)
			{
				// Add some padding to fill the remaining file header
				int paddingLen = SecuredFileHeader.HEADER_FIXED_LENGTH - scratchHeader.Position - offsetTableLength;
				scratchHeader.Skip(paddingLen, 0);
				// The 64-bit value at byte 29 of the packed header is patched with the absolute
				// file position of the table: the slot start plus the local position after
				// padding.
				scratchHeader.PatchInt64(29, scratchHeader.Position + headerOffset);

				tracker.OffsetTable.Pack(ref scratchHeader);
			}
			else
			{
				// Add some padding to fill the remaining file header
				int paddingLen = SecuredFileHeader.HEADER_FIXED_LENGTH - scratchHeader.Position;
				scratchHeader.Skip(paddingLen, 0);
				scratchHeader.PatchInt64(29, eof);

				scratchEOF.Reset(reuseBuffer: true);
				tracker.OffsetTable.Pack(ref scratchEOF);
			}

			// This is 0 or HEADER_FIXED_LENGTH, the file position where the caller writes the
			// header.
			return headerOffset;
		}

		/// <summary>
		/// Process data and write to self
		/// </summary>
		/// <param name="tracker">SecureFileTracker stream on which to write</param>
		/// <param name="inputStream">Stream we want to write</param>
		/// <param name="ct"></param>
		private async Task ProcessAsync(SecureFileTracker tracker, Stream inputStream, CancellationToken ct)
		{
			// The header slot is rewritten after the data, once chunk count, length and table
			// position are known, so the target stream must seek.
			if (!tracker.Stream.CanSeek)
			{
				throw new NotSupportedException("The stream should be seekable in order to modify afterwards the header of the file with the data we don't know yet");
			}

			Debug.Assert(tracker.Header.ChunkLength >= 0);
			// Every chunk except the last holds exactly ChunkLength clear bytes, because
			// ReadExactlyAsync fills the buffer unless input ends. A ChunkLength of 0 gives an
			// empty buffer, and no chunk is written.
			var buffer = new byte[tracker.Header.ChunkLength];

			byte[] scratchTmpBuffer = null;
			var scratchCompressed = default(SliceWriter);
			var scratchProtected = default(SliceWriter);
			var scratchHeader = default(SliceWriter);

			long bytesRead = 0;
			// Numbering continues from the existing chunks, so appended chunks get the indexes
			// Read will use to unprotect them.
			int chunkIndex = tracker.Header.ChunkCount; //append if already some chunks

			using (var encryptor = tracker.Protector.CreateEncryptor())
			{
				// On cancellation the loop stops and the next check throws before any header is
				// written. The file keeps its previous header slots, while the chunks already
				// written remain in the stream.
				while (!ct.IsCancellationRequested)
				{
					int n = await ReadExactlyAsync(inputStream, buffer, 0, buffer.Length, ct);
					if (n == 0) break;

					bytesRead += n;
					this.PrepareChunk(tracker, encryptor, buffer.AsSlice(0, n), chunkIndex, ref scratchTmpBuffer, ref scratchCompressed, ref scratchProtected, ref scratchHeader);
					await tracker.Stream.WriteAsync(scratchHeader.Buffer, 0, scratchHeader.Position, ct);
					await tracker.Stream.WriteAsync(scratchProtected.Buffer, 0, scratchProtected.Position, ct);
					chunkIndex++;
				}
			}

			ct.ThrowIfCancellationRequested();
			// This is the end of the chunk data, which is where an offset table that does not fit
			// in the slot is written.
			long eof = tracker.Stream.Position; // keep the current position in order to return at the end of the file
			var scratchEOF = default(SliceWriter);
			// The chunk scratch writers are reused here as scratch for packing the protector and
			// compressor, since the chunk loop is over.
			var headerOffset = this.PackHeader(tracker, bytesRead, chunkIndex, eof, ref scratchHeader, ref scratchEOF, ref scratchProtected, ref scratchCompressed);
			// The table is written at eof only when it did not fit in the header slot. eof then
			// moves past it, so the stream ends after the table.
			if (scratchEOF.Position > 0)
			{
				await tracker.Stream.WriteAsync(scratchEOF.Buffer, 0, scratchEOF.Position, ct);
				eof = tracker.Stream.Position;
			}

			// Update header
			tracker.Stream.Seek(headerOffset, SeekOrigin.Begin);
			await tracker.Stream.WriteAsync(scratchHeader.Buffer, 0, scratchHeader.Position, ct);
			tracker.Stream.Seek(eof, SeekOrigin.Begin);

			// Update data source if applicable
			if (tracker.Stream is ExpandableMemoryStream ems)
			{
				if (this.Store is MemorySecuredDataStore mSds)
				{
					mSds.UpdateContent(tracker.Identifier, ems.Content);
				}
			}
		}


		/// <summary>
		/// This mirrors ProcessAsync, and the two must stay in step. It throws on cancellation
		/// before reading any input.
		/// </summary>
		private void Process(SecureFileTracker tracker, Stream inputStream, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			Debug.Assert(tracker.Header.ChunkLength >= 0);
			var buffer = new byte[tracker.Header.ChunkLength];

			if (!tracker.Stream.CanSeek)
			{
				throw new NotSupportedException("The stream should be seekable in order to modify afterwards the header of the file with the data we don't know yet");
			}

			byte[]? scratchTmpBuffer = null;
			var scratchCompressed = default(SliceWriter);
			var scratchProtected = default(SliceWriter);
			var scratchHeader = default(SliceWriter);

			long bytesRead = 0;
			int chunkIndex = tracker.Header.ChunkCount; //append if already some chunks

			using (var encryptor = tracker.Protector.CreateEncryptor())
			{
				while (!ct.IsCancellationRequested)
				{
					int n = ReadExactly(inputStream, buffer, 0, buffer.Length);
					if (n == 0) break;

					bytesRead += n;
					this.PrepareChunk(tracker, encryptor, buffer.AsSlice(0, n), chunkIndex, ref scratchTmpBuffer, ref scratchCompressed, ref scratchProtected, ref scratchHeader);
					tracker.Stream.Write(scratchHeader.Buffer, 0, scratchHeader.Position);
					tracker.Stream.Write(scratchProtected.Buffer, 0, scratchProtected.Position);
					chunkIndex++;
				}
			}

			ct.ThrowIfCancellationRequested();
			long eof = tracker.Stream.Position; // keep the current position in order to return at the end of the file
			var scratchEOF = default(SliceWriter);
			int headerOffset = this.PackHeader(tracker, bytesRead, chunkIndex, eof, ref scratchHeader, ref scratchEOF, ref scratchProtected, ref scratchCompressed);
			if (scratchEOF.Position > 0)
			{
				tracker.Stream.Write(scratchEOF.Buffer, 0, scratchEOF.Position);
				eof = tracker.Stream.Position;
			}

			// update header
			tracker.Stream.Seek(headerOffset, SeekOrigin.Begin);
			tracker.Stream.Write(scratchHeader.Buffer, 0, scratchHeader.Position);
			tracker.Stream.Seek(eof, SeekOrigin.Begin);

			// update data source if applicable
			if (tracker.Stream is ExpandableMemoryStream ems)
			{
				if (this.Store is MemorySecuredDataStore mSds)
				{
					mSds.UpdateContent(tracker.Identifier, ems.Content);
				}
			}
		}

		/// <summary>
		/// Retrieve header
		/// </summary>
		/// <param name="stream">Stream we want to read header from</param>
		/// <param name="ct"></param>
		/// <returns>SecuredFileHeader</returns>
		private async Task<SecuredFileHeader> RetrieveHeaderAsync(Stream stream, CancellationToken ct)
		{
			// Read first header
			byte[] bufferH1 = new byte[SecuredFileHeader.HEADER_FIXED_LENGTH];
			int nCount = await ReadExactlyAsync(stream, bufferH1, 0, SecuredFileHeader.HEADER_FIXED_LENGTH, ct);
			if (nCount != SecuredFileHeader.HEADER_FIXED_LENGTH)
			{
				throw new InvalidOperationException($"Unable to read the first header of the secure file [{nCount}/{SecuredFileHeader.HEADER_FIXED_LENGTH}]");
			}
			var header1 = SecuredFileHeader.Unpack(bufferH1.AsSlice(), out _, out _);

			// Read second header
			byte[] bufferH2 = new byte[SecuredFileHeader.HEADER_FIXED_LENGTH];
			nCount = await ReadExactlyAsync(stream, bufferH2, 0, SecuredFileHeader.HEADER_FIXED_LENGTH, ct);
			if (nCount != SecuredFileHeader.HEADER_FIXED_LENGTH)
			{
				throw new InvalidOperationException($"Unable to read the second header of the secure file [{nCount}/{SecuredFileHeader.HEADER_FIXED_LENGTH}]");
			}
			var header2 = SecuredFileHeader.Unpack(bufferH2.AsSlice(), out _, out _);

			// Some check and return the latest one
			if (header1.Version > header2.Version)
			{
				return header1;
			}
			else if (header2.Version > header1.Version)
			{
				return header2;
			}

			return null;
		}

		/// <summary>
		/// Retrieve header
		/// </summary>
		/// <param name="stream">Stream we want to read header from</param>
		/// <returns>SecuredFileHeader</returns>
		private SecuredFileHeader RetrieveHeader(Stream stream)
		{
			// Read first header
			byte[] bufferH1 = new byte[SecuredFileHeader.HEADER_FIXED_LENGTH];
			int nCount = ReadExactly(stream, bufferH1, 0, SecuredFileHeader.HEADER_FIXED_LENGTH);
			if (nCount != SecuredFileHeader.HEADER_FIXED_LENGTH)
			{
				throw new InvalidOperationException($"Unable to read the first header of the secure file [{nCount}/{SecuredFileHeader.HEADER_FIXED_LENGTH}]");
			}
			var header1 = SecuredFileHeader.Unpack(bufferH1.AsSlice(), out _, out _);

			// Read second header
			byte[] bufferH2 = new byte[SecuredFileHeader.HEADER_FIXED_LENGTH];
			nCount = ReadExactly(stream, bufferH2, 0, SecuredFileHeader.HEADER_FIXED_LENGTH);
			if (nCount != SecuredFileHeader.HEADER_FIXED_LENGTH)
			{
				throw new InvalidOperationException($"Unable to read the second header of the secure file [{nCount}/{SecuredFileHeader.HEADER_FIXED_LENGTH}]");
			}
			var header2 = SecuredFileHeader.Unpack(bufferH2.AsSlice(), out _, out _);

			// Some check and return the latest one
			if (header1.Version > header2.Version)
			{
				return header1;
			}
			else if (header2.Version > header1.Version)
			{
				return header2;
			}

			return null;
		}

		/// <summary>
		/// Retrieve the header of a chunk
		/// </summary>
		/// <param name="stream">Stream we want to read chunkHeader from</param>
		/// <param name="ct"></param>
		/// <returns>SecuredFileChunkHeader for the current chunk</returns>
		private async Task<SecuredFileChunkHeader> RetrieveChunkHeaderAsync(Stream stream, CancellationToken ct)
		{
			var baChunkHeader = new byte[SecuredFileChunkHeader.CHUNK_HEADER_LENGTH];
			long pos = stream.Position;
			var chunkHeaderLength = await ReadExactlyAsync(stream, baChunkHeader, 0, SecuredFileChunkHeader.CHUNK_HEADER_LENGTH, ct);
			if (chunkHeaderLength != SecuredFileChunkHeader.CHUNK_HEADER_LENGTH)
			{
				throw new InvalidOperationException($"Unable to read the chunk header properly ({pos}) [{chunkHeaderLength}/{SecuredFileChunkHeader.CHUNK_HEADER_LENGTH}]");
			}

			return SecuredFileChunkHeader.Unpack(baChunkHeader.AsSlice());
		}

		/// <summary>
		/// Retrieve the header of a chunk
		/// </summary>
		/// <param name="stream">Stream we want to read chunkHeader from</param>
		/// <returns>SecuredFileChunkHeader for the current chunk</returns>
		private SecuredFileChunkHeader RetrieveChunkHeader(Stream stream)
		{
			var baChunkHeader = new byte[SecuredFileChunkHeader.CHUNK_HEADER_LENGTH];
			long pos = stream.Position;
			var chunkHeaderLength = ReadExactly(stream, baChunkHeader, 0, SecuredFileChunkHeader.CHUNK_HEADER_LENGTH);
			if (chunkHeaderLength != SecuredFileChunkHeader.CHUNK_HEADER_LENGTH)
			{
				throw new InvalidOperationException($"Unable to read the chunk header properly ({pos}) [{chunkHeaderLength}/{SecuredFileChunkHeader.CHUNK_HEADER_LENGTH}]");
			}

			return SecuredFileChunkHeader.Unpack(baChunkHeader.AsSlice());
		}

		/// <summary>
		/// Retrieve offsetTable
		/// </summary>
		/// <param name="stream">Stream we want to read the offsetTable from</param>
		/// <param name="header">The secured header, for header length and offset</param>
		/// <param name="ct"></param>
		/// <returns>SecuredFileOffsetTable</returns>
		private async Task<SecuredFileOffsetTable> RetrieveOffsetTableAsync(Stream stream, SecuredFileHeader header, CancellationToken ct)
		{
			// OffsetTableOffset is absolute. It points either inside a header slot or past the
			// chunk data.
			stream.Seek(header.OffsetTableOffset, SeekOrigin.Begin);

			// The table length is ChunkCount * OFFSET_FIXED_LENGTH. With zero chunks nothing is
			// read and the table is empty.
			int offsetTableLength = header.ChunkCount * SecuredFileOffsetTable.OFFSET_FIXED_LENGTH;
			var offsetBuffer = new byte[offsetTableLength];
			int nCount = await ReadExactlyAsync(stream, offsetBuffer, 0, offsetTableLength, ct);
			if (nCount != offsetTableLength)
			{
				throw new InvalidOperationException($"Unable to read the offset table properly [{nCount}/{offsetTableLength}]");
			}

			return SecuredFileOffsetTable.Unpack(offsetBuffer.AsSlice(), header.ChunkCount);
		}

		/// <summary>
		/// Retrieve offsetTable
		/// </summary>
		/// <param name="stream">Stream we want to read the offsetTable from</param>
		/// <param name="header">The secured header, for header length and offset</param>
		/// <returns>SecuredFileOffsetTable</returns>
		private SecuredFileOffsetTable RetrieveOffsetTable(Stream stream, SecuredFileHeader header)
		{
			stream.Seek(header.OffsetTableOffset, SeekOrigin.Begin);

			int offsetTableLength = header.ChunkCount * SecuredFileOffsetTable.OFFSET_FIXED_LENGTH;
			var offsetBuffer = new byte[offsetTableLength];
			int nCount = ReadExactly(stream, offsetBuffer, 0, offsetTableLength);
			if (nCount != offsetTableLength)
			{
				throw new InvalidOperationException($"Unable to read the offset table properly [{nCount}/{offsetTableLength}]");
			}

			return SecuredFileOffsetTable.Unpack(offsetBuffer.AsSlice(), header.ChunkCount);
		}

		/// <summary>
		/// Read during the entire length for the buffer if stream bytes are remaining
		/// </summary>
		/// <param name="stream">Stream to read from</param>
		/// <param name="buffer">Buffer to fill</param>
		/// <param name="offset">From where to start reading in the stream</param>
		/// <param name="count">Total number of bytes to fill in the buffer</param>
		/// <param name="ct"></param>
		/// <returns>Number of bytes read</returns>
		private static async Task<int> ReadExactlyAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
		{
			if (stream == null) return 0;

			int bytesRead;
			int totalBytesRead = 0;
			// Stream.Read may return fewer bytes than asked, so the loop repeats until count bytes
			// are read or the stream ends. A shorter result means end of stream, and callers treat
			// that as a failure. A null stream yields 0.
			while (count > 0 && (bytesRead = await stream.ReadAsync(buffer, offset, count, ct)) > 0)
			{
				offset += bytesRead;
				count -= bytesRead;
				totalBytesRead += bytesRead;
			}

			return totalBytesRead;
		}

		/// <summary>
		/// Read during the entire length for the buffer if stream bytes are remaining
		/// </summary>
		/// <param name="stream">Stream to read from</param>
		/// <param name="buffer">Buffer to fill</param>
		/// <param name="offset">From where to start reading in the stream</param>
		/// <param name="count">Total number of bytes to fill in the buffer</param>
		/// <returns>Number of bytes read</returns>
		private static int ReadExactly(Stream stream, byte[] buffer, int offset, int count)
		{
			int bytesRead;
			int totalBytesRead = 0;
			// This is the same loop as ReadExactlyAsync. A count of 0 returns 0 without reading.
			while (count > 0 && (bytesRead = stream.Read(buffer, offset, count)) > 0)
			{
				offset += bytesRead;
				count -= bytesRead;
				totalBytesRead += bytesRead;
			}

			return totalBytesRead;
		}

		/// <summary>
		/// Retrieve the compressor assiociated with the given data
		/// </summary>
		/// <param name="identifier">Id of the file</param>
		/// <param name="data">Packed data</param>
		/// <returns>Decompressor</returns>
		[NotNull]
		private ISerializableDataCompressor RetrieveCompressor(string identifier, Slice data)
		{
			var reader = data.ToSliceReader();
			// The first 4 bytes of the packed compressor are a format tag. The whole slice, tag
			// included, is passed to Unpack, so each tag must match what that compressor's Pack
			// writes.
			reader.EnsureBytes(4);
			uint format = reader.ReadFixed32();
			switch (format)
			{
				case 1885697385: // FakeDataCompressor
				{
					return FakeDataCompressor.Unpack(data);
				}
				case 2424538216: // ZStandardCompressor
				{
					return ZStandardCompressor.Unpack(data);
				}
				default:
				{
					throw new InvalidOperationException($"Unable to unpack compressor because of unkown Compressor Format {format}");
				}
			}
		}

		/// <summary>
		/// Retrieve the protector associated with the given data
		/// </summary>
		/// <param name="identifier">Id of the file</param>
		/// <param name="data">Packed data</param>
		/// <returns>Protector</returns>
		private ISecuredDataProtector RetrieveProtector(string identifier, Slice data)
		{
			var reader = data.ToSliceReader();
			// The first 4 bytes select the protector type. The key-backed protector also needs the
			// keys manager and the file identifier to rebuild its state.
			reader.EnsureBytes(4);
			uint format = reader.ReadFixed32();
			switch (format)
			{
				case 1701413682: // SecuredFileAesDataProtector
				{
					return SecuredFileAesDataProtector.Unpack(this.KeysManager, identifier, data);
				}
				case 1885697385: // FakeDataProtector
				{
					return FakeDataProtector.Unpack(data);
				}
				default:
				{
					throw new InvalidOperationException($"Unable to unpack protector because of unkown Protector Format {format}");
				}
			}
		}
	}
}
