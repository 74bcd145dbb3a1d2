using System;
using System.Diagnostics;
using System.Threading;

namespace Renvolia.Collections
{

	/// <summary>Base class for implementing a pool of <typeparamref name="T"/>[] (bytes or chars) for performances or usage tracking</summary>
	/// <typeparam name="T">Type of the buffer items</typeparam>
	[DebuggerDisplay("Size={Size}, State={State}")]
	public abstract class BufferBase<T> : IDisposable
	{

		/// <summary>Value of <see cref="BufferBase{T}.State"/> when the buffer is alive and valid</summary>
		private const int STATE_ALIVE = 0;
		/// <summary>Value of <see cref="BufferBase{T}.State"/> when the buffer has been defused by the pool, and should not be returned</summary>
		private const int STATE_DEFUSED = 1;
		/// <summary>Value of <see cref="BufferBase{T}.State"/> after the buffer was disposed or pushed back in the originating pool</summary>
		private const int STATE_DEAD = 2;

		/// <summary>Underlying data buffer</summary>
		/// <remarks>May be bigger than the number of valid items !</remarks>
		protected internal readonly T[] Buffer;

		/// <summary>Number of valid items in the <see cref="Buffer"/></summary>
		/// <remarks>May be equal to or less than the length of <see cref="Buffer"/></remarks>
		public readonly int Size;

		/// <summary>Current state of this instance (alive, defused or disposed)</summary>
		/// <remarks>State shuold only be set with Interlocked.Exchange() or Interlocked.CompareExchange()</remarks>
		private int State;

		/// <summary>Delegate invoked when the inner <see cref="Buffer"/> should be returned back to the pool.</summary>
		/// <remarks>Must accept a <typeparamref name="T"/>[] as argument</remarks>
		private Action<T[]> Registration;

		/// <summary>Init a new instance that is attached to a pool</summary>
		/// <param name="buffer">Buffer that is used (must not be null)</param>
		/// <param name="size">Number of valid item in the buffer. Must be less or equal to the size of the buffer</param>
		/// <param name="registration">Callback used to release this buffer back into it's originating pool</param>
		protected BufferBase(T[] buffer, int size, Action<T[]> registration)
		{
			Buffer = buffer;
			Size = size;
			// A null buffer starts dead: IsValid is false and no registration is kept, so Dispose
			// has nothing to release.
			if (buffer == null)
			{ // born dead
				this.State = STATE_DEAD;
			}
			else
			{
				this.State = STATE_ALIVE;
				this.Registration = registration;
			}
		}

		/// <summary>Returns true if this buffer is still attached to its original pool, or false if it was defused or disposed</summary>
		public bool IsValid { get { return this.State == STATE_ALIVE; } }

		/// <summary>Defuse this buffer from the pool that allocated it (when thread that allocated it exits)</summary>
		/// <param name="callback">The callback sent during a call to <see cref="IPool.Attach"/>. If not null, it will only succeed if that callback was the one passed to <see cref="IPool.Defuse"/></param>
		/// <returns>True if the buffer was successfully defused from the pool; False if it was already defused, or passed an invalid <paramref name="callback"/></returns>
		internal bool Defuse(Action<T[]> callback)
		{
			if (callback != null)
			{ // Secure the callback if specified (avioding a pool to defuse a buffer they don't own)
				var registration = this.Registration;
				// This check only applies while a registration is still attached. Once it has been
				// cleared, any callback gets past it.
				if (registration != null && !object.ReferenceEquals(registration, callback)) throw new InvalidOperationException("This buffer is from another pool");
			}
			// Only the first caller to move the state from ALIVE to DEFUSED wins. Clearing the
			// registration afterwards means a later Dispose never hands the array back to the
			// pool.
			if (Interlocked.CompareExchange(ref this.State, STATE_DEFUSED, STATE_ALIVE) == STATE_ALIVE)
			{
				Interlocked.Exchange(ref this.Registration, null);
				return true;
			}
			return false;
		}

		/// <summary>Release the buffer back to the pool that originally allocated it</summary>
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Override this method to invoke custom code before setting the internal state to "Dead"</summary>
		/// <param name="disposing">If true, the call st from <see cref="Dispose()"/>. If false, the instance is being finalized by the GC.</param>
		protected virtual void Dispose(bool disposing)
		{
			// The compare-exchange makes disposal happen once: repeated or concurrent calls see a
			// state other than ALIVE and do not release the buffer again.
			var state = Interlocked.CompareExchange(ref this.State, STATE_DEAD, STATE_ALIVE);
			switch (state)
			{
				case STATE_ALIVE:
				{
					var registration = Interlocked.Exchange(ref this.Registration, null);
					// While finalizing, the registration is dropped without being invoked, so the
					// array is not pushed back to the pool from the finalizer thread.
					if (disposing && registration != null)
					{ // release the buffer

						registration(this.Buffer);
					}
					break;
				}
				case STATE_DEFUSED:
				{ // do not release the buffer to it's original pool
					// A defused buffer ends up dead without its array going back to any pool.
					Interlocked.Exchange(ref this.State, STATE_DEAD);
					break;
				}
			}
		}
	}

}
