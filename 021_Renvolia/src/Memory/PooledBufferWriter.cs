using System;
using System.Buffers;
using System.Runtime.InteropServices;

namespace Renvolia.Memory
{

	/// <summary>Buffer writer whose memory is rented from a <see cref="MemoryPool{T}"/>, and given back when it is disposed</summary>
	public sealed class PooledBufferWriter : IBufferWriter<byte>, IDisposable
	{

		private readonly MemoryPool<byte> m_pool;

		private IMemoryOwner<byte> m_owner;

		/// <summary>Number of bytes written</summary>
		public int Written { get; private set; }

		/// <summary>Creates a writer that rents from <paramref name="pool"/> (the shared pool by default)</summary>
		public PooledBufferWriter(MemoryPool<byte> pool = null)
		{
			m_pool = pool ?? MemoryPool<byte>.Shared;
		}

		/// <summary>Returns the written bytes (a view on the rented memory, valid until the writer is disposed)</summary>
		public Slice WrittenSlice
		{
			get
			{
				if (this.Written == 0) return Slice.Empty;
				var written = m_owner.Memory.Slice(0, this.Written);
				return MemoryMarshal.TryGetArray<byte>(written, out var segment) ? segment : written.ToArray().AsSlice();
			}
		}

		public Memory<byte> GetMemory(int sizeHint = 0)
		{
			int needed = this.Written + Math.Max(sizeHint, 1);
			if (m_owner == null || m_owner.Memory.Length < needed)
			{
				var owner = m_pool.Rent(Math.Max(needed, m_owner == null ? 256 : m_owner.Memory.Length * 2));
				if (m_owner != null)
				{
					m_owner.Memory.Slice(0, this.Written).CopyTo(owner.Memory);
					m_owner.Dispose();
				}
				m_owner = owner;
			}
			return m_owner.Memory.Slice(this.Written);
		}

		public Span<byte> GetSpan(int sizeHint = 0) => GetMemory(sizeHint).Span;

		public void Advance(int count)
		{
			if (count < 0 || m_owner == null || this.Written + count > m_owner.Memory.Length) throw new ArgumentOutOfRangeException(nameof(count), "Cannot advance past the end of the buffer.");
			this.Written += count;
		}

		/// <summary>Hands over the rented memory, which the caller must dispose; the writer is left empty</summary>
		/// <param name="count">Number of bytes written in the memory</param>
		public IMemoryOwner<byte> AcquireMemory(out int count)
		{
			var owner = m_owner ?? m_pool.Rent(1);
			count = this.Written;
			m_owner = null;
			this.Written = 0;
			return owner;
		}

		public void Dispose()
		{
			m_owner?.Dispose();
			m_owner = null;
			this.Written = 0;
		}

	}

}
