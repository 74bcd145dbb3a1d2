/*
 * Specializes the generic buffer pool for char arrays. The base class handles storage, limits and
 * cleanup, and NewBuffer wraps each taken array in a CharBuffer that carries the callback
 * returning it to the pool.
 */
namespace Renvolia.Collections.Caching
{
	using System;
	using System.Diagnostics;
	using JetBrains.Annotations;

	/// <summary>Pooling de buffers texte [char[]]</summary>
	[DebuggerDisplay("Size={this.BufferSize}, Count={this.Count}, Cold={this.ColdMemoryUsage}, Hot={this.HotMemoryUsage}")]
	public sealed class CharBufferPool : BufferPoolBase<char, CharBuffer>
	{
		public CharBufferPool(int bufferSize, int minBuffers, int maxBuffers, BufferPoolCleanup clearBuffers = BufferPoolCleanup.Never)
			: base(bufferSize, minBuffers, maxBuffers, clearBuffers)
		{ }

		protected override CharBuffer NewBuffer(char[] data, int size, Action<char[]> registration)
		{
			return new CharBuffer(data, size, registration);
		}

	}

}
