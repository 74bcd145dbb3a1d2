using System;
using System.Diagnostics;

namespace Renvolia.Collections
{
	/// <summary>Represent a rented <typeparam name="char"></typeparam> buffer</summary>
	/// <remarks>This instance wraps a chars buffer that was rented from a pool. Disposing this instance will return the buffer back to the pool, so that it can be reused.</remarks>
	[DebuggerDisplay("Size={Size}, State={State}")]
	public sealed class CharBuffer : BufferBase<char>
	{

		/// <summary>Construct a new instance of a rented buffer</summary>
		/// <param name="data">Rented buffer</param>
		/// <param name="size">Number of valid bytes in the buffer</param>
		/// <param name="registration">If not null, method that will be called to release the buffer in the pool</param>
		internal CharBuffer(char[] data, int size, Action<char[]> registration) : base(data, size, registration)
		{ }

		/// <summary>Returns the underlying byte[] buffer</summary>
		/// <remarks>
		/// Might have a size GREATER than Count!
		/// Modifying the content of this array will affect the content of this instance, and vice-versa.
		/// After this instance has been disposed or defused, it will throw an InvalidOperationException.
		/// If you need to give the ownership of the underlying buffer to another instance, you must first defuse this instance (see <see cref="IPool{T}.Defuse"/> or <see cref="IPool.Defuse"/>).
		/// </remarks>
		public char[] Chars
		{
			get { return this.Buffer; }
		}

		/// <summary>Create a new byte[] buffer of the specified size</summary>
		/// <param name="size">Size of the buffer in characters</param>
		public static CharBuffer Create(int size)
		{
			// Unlike ByteBuffer.Create, a size of zero still allocates a new empty array. With a
			// null registration, Dispose never returns it to a pool.
			return new CharBuffer(new char[size], size, null);
		}

		/// <summary>Wrap an existing byte[] buffer in a <see cref="CharBuffer"/> instance</summary>
		/// <param name="data">Buffer to wrapped</param>
		public static CharBuffer Create(char[] data)
		{
			// The whole array counts as valid data, and no pool is attached.
			return new CharBuffer(data, data.Length, null);
		}
	}

}
