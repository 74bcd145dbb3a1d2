/*
 * Reads stored content back one chunk at a time through Manager, keeping three pieces of state in
 * step: the logical position, the current chunk slice, and a cursor inside that chunk. Init
 * retrieves the tracker, whose Header supplies ChunkLength and TotalLength, and preloads the chunk
 * at the current position. Seek turns a target position into a chunk index and an offset inside
 * it, then loads that whole chunk. The tracker is fetched lazily wherever it is needed and is
 * disposed together with the stream.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;

	/// <summary>
	/// Represents a stream that decrypt and decompresses the content of a file read a chunk at a time.
	/// </summary>
	public sealed partial class SecuredDataReadableStream : Stream
	{
		/// <summary>
		/// Supplies the Header used for chunk size, length and seekability; owned by this stream
		/// and disposed in Dispose.
		/// </summary>
		private SecureFileTracker m_tracker;
		/// <summary>
		/// Logical position in the clear content; ReadNextChunk uses it as the read offset and Seek
		/// sets it.
		/// </summary>
		private long m_position;
		private Slice? m_currentChunk;
		/// <summary>
		/// Cursor inside m_currentChunk; Seek sets it to the target's offset within its chunk.
		/// </summary>
		private int m_currentChunkPos;
		public SecuredDataManager Manager { get; }
		public string Id { get; }

		public SecuredDataReadableStream(SecuredDataManager mngr, string id)
		{
			Manager = mngr;
			Id = id;
		}

		/// <summary>
		/// Either Init overload loads the chunk starting at m_position, which is 0 unless Seek ran
		/// first.
		/// </summary>
		public async Task Init(CancellationToken ct)
		{
			m_tracker = await Manager.RetrieveTrackerAsync(Id, ct);
			await ReadNextChunkAsync(ct);
		}

		public void Init()
		{
			m_tracker = Manager.RetrieveTracker(Id);
			ReadNextChunk();
		}

		public override bool CanRead => true;

		/// <summary>
		/// Seeking is reported only once a tracker with a header has been loaded.
		/// </summary>
		public override bool CanSeek => m_tracker?.Header != null;

		public override bool CanWrite => false;

		/// <summary>
		/// Throws InvalidOperationException while no tracker or header is loaded, for example
		/// before Init.
		/// </summary>
		public override long Length => m_tracker?.Header?.TotalLength ?? throw new InvalidOperationException("Unable to retrieve length");
		
		public override long Position
		{
			get { return m_position; }
			set { Seek(value, SeekOrigin.Begin); }
		}

		public override void Flush()
		{
			// Drops the cached chunk slice only; m_position and m_currentChunkPos keep their
			// values.
			m_currentChunk = null;
		}

		private async Task<Slice> ReadNextChunkAsync(CancellationToken ct)
		{
			// Fetches the tracker lazily, so chunks can be read even when Init was not called.
			var tracker = m_tracker ?? (m_tracker = await Manager.RetrieveTrackerAsync(Id, ct));

			// Retrieve the new chunk
			var chunk = await Manager.ReadAsync(tracker, m_position, tracker.Header.ChunkLength, ct);
			m_currentChunk = chunk;
			m_currentChunkPos = 0;

			return chunk;
		}

		private Slice ReadNextChunk()
		{
			var tracker = m_tracker ?? (m_tracker = Manager.RetrieveTracker(Id));

			// Retrieve the new chunk
			var chunk = Manager.Read(tracker, m_position, tracker.Header.ChunkLength);
			m_currentChunk = chunk;
			m_currentChunkPos = 0;

			return chunk;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			var tracker = m_tracker ?? (m_tracker = Manager.RetrieveTracker(Id));
			long targetPos = 0;
			switch (origin)
			{
				case SeekOrigin.Begin:
					targetPos = offset;
					break;
				case SeekOrigin.Current:
					// Only Current is clamped to Length; Begin and End targets are used as
					// computed.
					targetPos = Math.Min(m_position + offset, Length);
					break;
				case SeekOrigin.End:
					// A negative offset counts back from the end. With Length 1000 and offset -10
					// the target is 990.
					targetPos = Length + offset;
					break;
			}

			// With ChunkLength 4096 and target 10000, chunkIndex is 2 and offsetInChunk is 1808,
			// so the chunk starting at 8192 is read.
			var chunkIndex = targetPos / tracker.Header.ChunkLength;
			var offsetInChunk = targetPos % tracker.Header.ChunkLength;

			// Reads the whole chunk that contains the target and sets the cursor to the target's
			// place inside it.
			var chunk = Manager.Read(tracker, chunkIndex * tracker.Header.ChunkLength, tracker.Header.ChunkLength);
			m_currentChunk = chunk;
			m_currentChunkPos = (int)offsetInChunk;

			m_position = targetPos;
			return targetPos;
		}
		public async Task<long> SeekAsync(long offset, SeekOrigin origin, CancellationToken ct)
		{
			// Async twin of Seek with the same clamping and chunk arithmetic.
			var tracker = m_tracker ?? (m_tracker = await Manager.RetrieveTrackerAsync(Id, ct));
			long targetPos = 0;
			switch (origin)
			{
				case SeekOrigin.Begin:
					targetPos = offset;
					break;
				case SeekOrigin.Current:
					targetPos = Math.Min(m_position + offset, Length);
					break;
				case SeekOrigin.End:
					targetPos = Length + offset;
					break;
			}

			var chunkIndex = targetPos / tracker.Header.ChunkLength;
			var offsetInChunk = targetPos % tracker.Header.ChunkLength;

			// Retrieve the new chunk
			var chunk = await Manager.ReadAsync(tracker, chunkIndex * tracker.Header.ChunkLength, tracker.Header.ChunkLength, ct);
			m_currentChunk = chunk;
			m_currentChunkPos = (int)offsetInChunk;

			m_position = targetPos;
			return targetPos;
		}

		public override void SetLength(long value)
		{
			throw new InvalidOperationException("This stream is not writable!");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new InvalidOperationException("This stream is not writable!");
		}

		protected override void Dispose(bool disposing)
		{
			m_tracker?.Dispose();
			base.Dispose(disposing);
		}
	}
}
