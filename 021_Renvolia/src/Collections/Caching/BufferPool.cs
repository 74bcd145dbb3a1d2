namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Simple pool of byte arrays [byte[]]</summary>
	[DebuggerDisplay("Size={this.BufferSize}, Count={this.Count}, ClearBuffers={this.ClearBuffers}")]
	[PublicAPI]
	public class BufferPool : IObjectPool<ByteBuffer>, IDisposable
	{
		/// <summary>Stockage interne</summary>
		private readonly Queue<byte[]> m_store;

		/// <summary>Callback appelé à chaque fois qu'un buffer prêté est libérée</summary>
		private Action<byte[]> m_callback;

		/// <summary>Initialise une nouvelle pool de buffers</summary>
		/// <param name="bufferSize">Taille de chaque buffer</param>
		/// <param name="minBuffers">Nombre minimum de buffers à conserver dans la pool</param>
		/// <param name="maxBuffers">Nombre maximum de buffers à conserver dans la pool</param>
		/// <param name="clearBuffers">Permet de choisir quand faire les cleanups</param>
		/// <param name="preload">Si <see langword="true"/> les buffers sont allouées immédiatement, si <see langword="false"/> ils sont alloués à la demande</param>
		public BufferPool(int bufferSize, int minBuffers, int maxBuffers, [NotNull] BufferPoolCleanup clearBuffers = BufferPoolCleanup.Never, bool preload = false)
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
			m_store = new Queue<byte[]>(maxBuffers);
			// optionnaly preload with N buffers
			if (preload)
			{
				// Preloading fills the store only up to minBuffers. maxBuffers remains the cap
				// applied on return.
				for (int i = 0; i < minBuffers; i++)
				{
					m_store.Enqueue(CreateNewBuffer());
				}
			}
		}

		/// <summary>Taille de chaque buffer allouée à partir de cette pool</summary>
		public int BufferSize { get; }

		/// <summary>Nombre minimum de buffers initialement alloués dans la pool</summary>
		public int MinBuffers { get; }

		/// <summary>Nombre maximum de buffers alloués simultanément</summary>
		public int MaxBuffers { get; }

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
		private void OnDispose(byte[] buffer)
		{
			if (buffer != null)
			{
				ReturnBuffer(buffer);
			}
		}

		/// <summary>Emprunte un nouveau buffer à la pool</summary>
		/// <returns>Buffer réutilisé dans la pool, ou nouveau buffer si la pool est actuellement vide</returns>
		private byte[] TakeBuffer()
		{
			var store = m_store;
			byte[] buffer = null;

			// This unlocked count is only a fast path. It is rechecked under the lock before
			// Dequeue, and an empty store falls back to a fresh allocation.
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
				// A freshly allocated array is already zeroed, so the OnTake cleanup is skipped
				// for it.
				return CreateNewBuffer();
			}

			if (this.ClearBuffers == BufferPoolCleanup.OnTake)
			{
				CleanBuffer(buffer);
			}
			return buffer;
		}

		/// <summary>Alloue un nouveau buffer</summary>
		private byte[] CreateNewBuffer()
		{
			return new byte[this.BufferSize];
		}

		/// <summary>Retourne un buffer à la pool</summary>
		/// <param name="buffer">Buffer retourné</param>
		/// <returns>True si le buffer a été retourné, sinon False si la pool est déjà trop plein</returns>
		private bool ReturnBuffer(byte[] buffer)
		{
			// With OnReturn the buffer is cleared even when the pool then refuses to keep it.
			if (this.ClearBuffers == BufferPoolCleanup.OnReturn)
			{
				CleanBuffer(buffer);
			}
			var store = m_store;
			// The capacity is tested again under the lock, since another return may fill the last
			// slot in between. A refused buffer is left to the garbage collector.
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

		/// <summary>Nettoie un buffer</summary>
		/// <param name="buffer">Buffer à nettoyer</param>
		/// <remarks>Peut être overridée pour effectuer un nettoyage plus ciblé</remarks>
		public virtual void CleanBuffer(byte[] buffer)
		{
			// A null buffer is ignored. An override may clear only part of the array.
			if(buffer != null)
				Array.Clear(buffer, 0, buffer.Length);
		}

		/// <summary>Prend un buffer dans la pool</summary>
		/// <returns>Instance du buffer, qui doit être retourné à la pool avec <see cref="Return"/></returns>
		public ByteBuffer Take()
		{
			// A null callback means Dispose has run. Every ByteBuffer handed out gets this same
			// delegate instance.
			var callback = m_callback;
			if (callback == null) ThrowHelper.ThrowObjectDisposedException(this);

			var bytes = TakeBuffer();
			return new ByteBuffer(bytes, bytes.Length, callback);
		}

		/// <summary>Retourne un buffer à la pool</summary>
		/// <param name="buffer">Buffer à rendre à la pool (ne pas oublier de le "défuser" après)</param>
		/// <returns>True si le buffer a été retourné à la pool; false si la pool a été disposée, si le buffer n'appartient pas à cette pool, si le buffer a déjà été retournée, ou s'il y a trop d'objets dans la pool.</returns>
		public bool Return(ByteBuffer buffer)
		{
			Contract.NotNull(buffer, nameof(buffer));
			// The array goes back to the store only when Defuse succeeds, so a second Return of
			// the same buffer does not enqueue it twice.
			return buffer.Defuse(m_callback) && ReturnBuffer(buffer.Bytes);
		}

		/// <summary>Tente de nettoyer les surplus de buffers dans la pool</summary>
		public void Scrape()
		{
			var store = m_store;
			if (store.Count > this.MinBuffers)
			{
				lock (m_lock)
				{ // protect the EnQueue() action

					// At most MaxBuffers - MinBuffers are removed per call, and never below
					// MinBuffers. For example, with min 2, max 10 and 7 stored, 5 are removed.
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

		#region IDisposable Support...

		/// <summary>Dispose la pool</summary>
		public void Dispose()
		{
			// note: contrairement à Dispose(), il est impossible de disposer une autre fois la BufferPool !
			// => ceci est du au fait que le callback est invalidé

			lock (m_lock)
			{
				// A null callback is the disposed state that Take tests.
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
