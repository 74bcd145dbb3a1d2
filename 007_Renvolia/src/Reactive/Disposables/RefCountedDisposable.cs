using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Reactive.Disposables
{

	/// <summary>Optimize usage of a disposable object with reference counting (like AddRef/Release). Once the last reference count has been disposed, the underling disposed is itself disposed.</summary>
	/// <typeparam name="T">Type of the wrapped disposable.</typeparam>
	public sealed class RefCountedDisposable<T> : IDisposable<T> where T : IDisposable
	{

		/// <summary>
		/// Serializes TryAddRef against Dispose, so no reference is handed out once the count has
		/// reached zero.
		/// </summary>
		private readonly object m_gate = new object();

		/// <summary>Starts at one for the reference held by the owner of this instance.</summary>
		private int m_refCount = 1;

		private T m_disposable;

		/// <summary>
		/// Volatile so Disposed and the fast path in Dispose can read it without taking the lock.
		/// </summary>
		private volatile bool m_disposed;

		/// <summary>Initializes a new instance of the RefCountDisposable with the specified disposable.</summary>
		/// <param name="disposable">Underlying disposable object; disposed to indicate that a resource is no longer needed, and upon the last call to Release.</param>
		public RefCountedDisposable(T disposable)
		{
			Contract.NotNullAllowStructs(disposable, nameof(disposable));
			m_disposable = disposable;
		}

		/// <summary>Test if the original disposable object has been already disposed.</summary>
		/// <see cref="AddRef"/>
		public bool Disposed
		{
			get => m_disposed;
		}

		/// <summary>Returns a dependent disposable that when disposed decreases the refcount on the underlying disposable.</summary>
		/// <returns>A dependent disposable contributing to the reference count that manages the underlying disposable's lifetime.</returns>
		/// <exception cref="ObjectDisposedException">This method throws an <see cref="ObjectDisposedException"/> if the instance has been disposed.</exception>
		/// <see cref="TryAddRef"/>
		public IDisposable AddRef()
		{
			return TryAddRef(out var res) ? res : ThrowAlreadyDisposedDisposable();
		}

		/// <summary>Try to create a new disposable that when disposed decreases the ref count on the underlying disposable.</summary>
		/// <param name="result">The result is a dependent disposable contributing to the reference count that manages the underlying disposable's lifetime.</param>
		/// <returns>Returns true when a reference can be retrieved; otherwise, <c>false</c> when this object has already been disposed.</returns>
		/// <see cref="AddRef"/>
		public bool TryAddRef([NotNullWhen(true)] out IDisposable result)
		{
			lock (m_gate)
			{
				if (m_disposed)
				{
					result = null;
					return false;
				}
				Interlocked.Increment(ref m_refCount);
				// The handle returned is this same instance, so each successful TryAddRef must be
				// matched by one Dispose call on it.
				result = this;
				return true;
			}
		}

		T IDisposable<T>.Value
		{
			// Throws once disposed rather than returning the cleared default value.
			get => m_disposed ? ThrowAlreadyDisposedOfT() : m_disposable;
		}

		private static IDisposable ThrowAlreadyDisposedDisposable()
		{
			throw FailAlreadyDisposed();
		}

		private static T ThrowAlreadyDisposedOfT()
		{
			throw FailAlreadyDisposed();
		}

		/// <summary>
		/// Kept out of line so the exception-building code does not bloat the callers; the typed
		/// throw helpers above let it be used inside expressions.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailAlreadyDisposed()
		{
			return ThrowHelper.ObjectDisposedException(typeof(RefCountedDisposable<T>), "The underlying resource has already been disposed");
		}

		/// <summary>Release a reference to the stored disposable. If all references have been released, the the underlying disposable is also released.</summary>
		public void Dispose()
		{
			// note: m_disposed is volatile, si we can read it before taking a lock
			if (!m_disposed)
			{
				lock (m_gate)
				{
					if (m_disposed) return;
					// Only the call that brings the count to zero disposes the wrapped object.
					// Calls after that return early on m_disposed.
					if (Interlocked.Decrement(ref m_refCount) == 0)
					{
						m_disposed = true;
						T value = m_disposable;
						// The field is cleared before disposing so the wrapped object is no longer
						// reachable through this instance.
						m_disposable = default(T);
						value?.Dispose();
					}
				}
			}
		}

	}

}
