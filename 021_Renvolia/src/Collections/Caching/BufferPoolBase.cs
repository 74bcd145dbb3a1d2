namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Base class for all buffer pool</summary>
	[DebuggerDisplay("Size={this.BufferSize}, Count={this.Count}, Cold={this.ColdMemoryUsage}, Hot={this.HotMemoryUsage}")]
	public abstract class BufferPoolBase<T, TBuffer> : IObjectPool<TBuffer>
		where TBuffer : BufferBase<T>
	{
		/// <summary>Stockage interne</summary>
		private readonly Queue<T[]> m_store;

		/// <summary>Callback appelé à chaque fois qu'un buffer prêté est libérée</summary>
		private Action<T[]> m_callback;

		/// <summary>
		/// registration is the pool's return callback. Return later checks the buffer against it
		/// through Defuse.
		/// </summary>
		protected abstract TBuffer NewBuffer(T[] data, int size, Action<T[]> registration);

		/// <summary>Initialise une nouvelle pool de buffers</summary>
		/// <param name="bufferSize">Taille de chaque buffer</param>
		/// <param name="minBuffers">Nombre minimum de buffers à conserver dans la pool</param>
		/// <param name="maxBuffers">Nombre maximum de buffers à conserver dans la pool</param>
		/// <param name="clearBuffers">Permet de choisir quand faire les cleanups</param>
		protected BufferPoolBase(int bufferSize, int minBuffers, int maxBuffers, [NotNull] BufferPoolCleanup clearBuffers = BufferPoolCleanup.Never)
		{
			// Rule: bufferSize > 0 and 0 <= minBuffers <= maxBuffers.
			if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize), bufferSize, "Buffer size must be greater than zero");
			if (minBuffers < 0) throw new ArgumentOutOfRangeException(nameof(minBuffers), minBuffers, "Value must be zero or greater");
			if (maxBuffers < minBuffers) throw new ArgumentOutOfRangeException(nameof(maxBuffers), maxBuffers, "Value must be greater than or equal to MinBuffers");

			this.BufferSize = bufferSize;
			this.MinBuffers = minBuffers;
			this.MaxBuffers = maxBuffers;
			this.ClearBuffers = clearBuffers;

			// pregénération du callback
			m_callback = OnDispose;

			// store des buffers
			m_store = new Queue<T[]>(maxBuffers);
		}

		/// <summary>Taille de chaque buffer allouée à partir de cette pool</summary>
		public int BufferSize { get; private set; }

		/// <summary>Nombre minimum de buffers initialement alloués dans la pool</summary>
		public int MinBuffers { get; private set; }

		/// <summary>Nombre maximum de buffers alloués simultanément</summary>
		public int MaxBuffers { get; private set; }

		/// <summary>Active le nettoyage des buffers à chaque prêt ou chaque retour</summary>
		public BufferPoolCleanup ClearBuffers { get; private set; }

		/// <summary>Nombre de buffers actuellement alloués dans cette pool</summary>
		public int Count
		{
			[Pure]
			get { return m_store.Count; }
		}

		/// <summary>Callback appelé au moment où un buffer "prété" va être libérée</summary>
		/// <param name="buffer">Buffer concerné</param>
		private void OnDispose(T[] buffer)
		{
			if (buffer != null)
			{
				ReturnBuffer(buffer);
			}
		}

		/// <summary>Emprunte un nouveau buffer à la pool</summary>
		/// <returns>Buffer réutilisé dans la pool, ou nouveau buffer si la pool est actuellement vide</returns>
		private T[] TakeBuffer()
		{
			var store = m_store;
			T[] buffer = null;

			// This unlocked count is only a fast path. The lock rechecks it before Dequeue.
			if (store != null && store.Count > 0)
			{ // Aquire the lock and try DeQueue

				lock (m_lock)
				{ // Dequeue has to be a single thread action

					if (store.Count > 0)
						buffer = store.Dequeue();

				}

			}

			if (buffer == null)
			{ // we got nothing, so the pool is empty
				// A new array is already zeroed, so no OnTake cleanup is needed.
				return new T[this.BufferSize];
			}

			if (this.ClearBuffers == BufferPoolCleanup.OnTake)
			{
				CleanBuffer(buffer);
			}
			return buffer;
		}

		/// <summary>Retourne un buffer à la pool</summary>
		/// <param name="buffer">Buffer retourné</param>
		/// <returns>True si le buffer a été retourné, sinon False si la pool est déjà trop plein</returns>
		private bool ReturnBuffer(T[] buffer)
		{
			// Under OnReturn the buffer is cleared before the capacity test, so it is cleared even
			// if then dropped.
			if (this.ClearBuffers == BufferPoolCleanup.OnReturn)
			{
				CleanBuffer(buffer);
			}
			var store = m_store;
			// The capacity is rechecked under the lock because a concurrent return may take the
			// last slot.
			if (store != null && store.Count < this.MaxBuffers)
			{
				lock (m_lock)
				{ // protect the EnQueue() action

					// still enough space for a new item ?
					if (store.Count < this.MaxBuffers)
					{
						// Take back control of our object
						store.Enqueue(buffer);

						return true;
					}

				}

			}

			// No more room, so the object is not kept by the pool.
			return false;
		}

		/// <summary>Prend un buffer dans la pool</summary>
		/// <returns>Instance du buffer, qui devra être retourné à la pool le plus rapidement possible</returns>
		public TBuffer Take()
		{
			var callback = m_callback;
			// After Dispose the callback is null and no buffer can be taken.
			if (callback == null) throw ThrowHelper.ObjectDisposedException(GetType());

			var bytes = TakeBuffer();
			return NewBuffer(bytes, bytes.Length, callback);
		}

		/// <summary>Retourne un buffer à la pool</summary>
		/// <param name="buffer">Buffer à rendre à la pool (ne pas oublier de le "défuser" après)</param>
		/// <returns>True si le buffer a été retourné à la pool; false si la pool a été disposée, si le buffer n'appartient pas à cette pool, si le buffer a déjà été retournée, ou s'il y a trop d'objets dans la pool.</returns>
		public bool Return(TBuffer buffer)
		{
			if (buffer == null) throw new ArgumentNullException(nameof(buffer));
			// The short-circuit keeps a buffer that fails Defuse, for example one already
			// returned, out of the store.
			return buffer.Defuse(m_callback) && ReturnBuffer(buffer.Buffer);
		}

		/// <summary>Tente de nettoyer les surplus de buffers dans la pool</summary>
		public void Scrape()
		{
			var store = m_store;
			if (store.Count > this.MinBuffers)
			{
				lock (m_lock)
				{ // protect the EnQueue() action

					// Removes at most MaxBuffers - MinBuffers per call and never goes below
					// MinBuffers. For example, with min 1, max 4 and 3 stored, 2 are removed.
					int n = this.MaxBuffers - this.MinBuffers;
					// only play with the count, as we are protected against concurent access by the lock !
					while (n-- > 0 && store.Count > this.MinBuffers) store.Dequeue();
				}
			}
		}

		/// <summary>Clears this instance.</summary>
		public void Clear()
		{
			var store = m_store;
			if (store.Count > 0)
			{
				lock (m_lock)
				{ // protect the EnQueue() action
					if (store.Count > 0)
					{
						store.Clear();
					}
				}
			}
		}

		/// <summary>Nettoie un buffer</summary>
		/// <param name="buffer">Buffer à nettoyer</param>
		/// <remarks>Peut être overridée pour effectuer un nettoyage plus ciblé</remarks>
		public virtual void CleanBuffer(T[] buffer)
		{
			// A null buffer is ignored. Overrides may clear only the used part.
			if (buffer != null)
				Array.Clear(buffer, 0, buffer.Length);
		}

		#region IDisposable Support...

		/// <summary>Dispose la pool</summary>
		public void Dispose()
		{
			// note: contrairement à Dispose(), il est impossible de disposer une autre fois la BufferPool !
			// => ceci est du au fait que le callback est invalidé

			lock (m_lock)
			{
				// Setting the callback to null is the disposed flag Take checks.
				m_callback = null; // flag that the pool is disposed
				m_store.Clear();
			}
		}
		#endregion

		/// <summary>Verrou utilisée uniquement quand nous devons allouer un nouvel objet, mais que nous avons déjà atteint la limite</summary>
		[NotNull]
		private readonly object m_lock = new object();
	}

}
