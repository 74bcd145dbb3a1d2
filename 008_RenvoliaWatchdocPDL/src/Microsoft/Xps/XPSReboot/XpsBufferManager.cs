/*
 * Hands out byte and char buffers for the smallest of four fixed-size pools that fits the
 * requested size: 4 KiB, 256 KiB, 1 MiB and 5 MiB. A request larger than 5 MiB bypasses the pools
 * and allocates a new buffer of its own, which is counted with Interlocked. The byte path and the
 * char path have separate pools and separate counters but use the same thresholds.
 */
using System;
using System.IO;
using System.Threading;
using Renvolia.Serialization.Json;
using Renvolia.Collections;
using Renvolia.Collections.Caching;
using Renvolia.Memory;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{

	public static class XpsBufferManager
	{
		private static readonly BufferPool m_verySmall = new BufferPool(4 * 1024, 20, 100);
		private static readonly BufferPool m_small = new BufferPool(256 * 1024, 15, 50);
		private static readonly BufferPool m_medium = new BufferPool(1024 * 1024, 4, 15);
		private static readonly BufferPool m_large = new BufferPool(5 * 1024 * 1024, 1, 5);
		/// <summary>
		/// Counts byte buffers allocated outside the pools and is updated only through
		/// Interlocked.Increment.
		/// </summary>
		private static long m_bigCreated = 0;

		private static readonly CharBufferPool m_charVerySmall = new CharBufferPool(4 * 1024, 20, 100);
		private static readonly CharBufferPool m_charSmall = new CharBufferPool(256 * 1024, 15, 50);
		private static readonly CharBufferPool m_charMedium = new CharBufferPool(1024 * 1024, 4, 15);
		private static readonly CharBufferPool m_charLarge = new CharBufferPool(5 * 1024 * 1024, 1, 5);
		private static long m_charBigCreated = 0;

		public static ByteBuffer Take(uint atLeastSize)
		{
			return Take(Convert.ToInt64(atLeastSize));
		}

		public static ByteBuffer Take(long atLeastSize)
		{
			// The checks run from smallest to largest, so a request of zero, a negative size, or
			// for example 3000 bytes is served from the 4 KiB pool.
			if (atLeastSize <= m_verySmall.BufferSize) return m_verySmall.Take();
			if (atLeastSize <= m_small.BufferSize) return m_small.Take();
			if (atLeastSize <= m_medium.BufferSize) return m_medium.Take();
			if (atLeastSize <= m_large.BufferSize) return m_large.Take();
			// Requests over 5 MiB are rounded with BitHelpers.Align to a multiple of 256.
			// Convert.ToInt32 throws OverflowException when the size is above int.MaxValue.
			int sizeMustBe = BitHelpers.Align(Convert.ToInt32(atLeastSize), 256);
			Interlocked.Increment(ref m_bigCreated);
			return ByteBuffer.Create(sizeMustBe);
		}

		public static CharBuffer TakeCharBuffer()
		{
			// Uses the byte medium pool's size, 1 MiB, as the default request, which selects the 1
			// MiB char pool.
			return TakeCharBuffer(Convert.ToInt64(m_medium.BufferSize));
		}

		public static CharBuffer TakeCharBuffer(uint atLeastSize)
		{
			return TakeCharBuffer(Convert.ToInt64(atLeastSize));
		}

		public static CharBuffer TakeCharBuffer(long atLeastSize)
		{
			if (atLeastSize <= m_charVerySmall.BufferSize) return m_charVerySmall.Take();
			if (atLeastSize <= m_charSmall.BufferSize) return m_charSmall.Take();
			if (atLeastSize <= m_charMedium.BufferSize) return m_charMedium.Take();
			if (atLeastSize <= m_charLarge.BufferSize) return m_charLarge.Take();
			// Uses the same alignment as the byte path and has the same int.MaxValue limit,
			// counted separately in m_charBigCreated.
			int sizeMustBe = BitHelpers.Align(Convert.ToInt32(atLeastSize), 256);
			Interlocked.Increment(ref m_charBigCreated);
			return CharBuffer.Create(sizeMustBe);
		}

	}

}
