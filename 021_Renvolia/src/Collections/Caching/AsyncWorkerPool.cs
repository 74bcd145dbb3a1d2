namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Reactive.Disposables;
	using JetBrains.Annotations;

	/// <summary>Pool qui recycle des instances d'un type donné, en limitant le nombre maximum d'instances alloué en même temps</summary>
	/// <typeparam name="T">Type d'objets accepté par cette pool</typeparam>
	[DebuggerDisplay("Available={m_store.Count}, MaxCapacity={m_storeCapacity}")]
	[PublicAPI]
	public class AsyncWorkerPool<T> : IAsyncObjectPool<T>
	{

		// code inspiré de http://codereview.stackexchange.com/questions/183553/high-performance-fixed-size-object-pool

		private volatile bool m_disposed;

		/// <summary>Verrou utilisée uniquement quand nous devons allouer un nouvel objet, mais que nous avons déjà atteint la limite</summary>
		[NotNull]
		private readonly object m_lock = new object();

		/// <summary>File de tous les appels en cours qui attendent un objet du pool</summary>
		[NotNull]
		private readonly Queue<TaskCompletionSource<IDisposable<T>>> m_waiters = new Queue<TaskCompletionSource<IDisposable<T>>>();

		/// <summary>Pile des objets déjà allouées, mais actellement au repos</summary>
		[NotNull]
		private readonly Stack<T> m_store = new Stack<T>();

		/// <summary>Function utilisée pour allouer un nouvel objet dans la pool (si le max n'a pas été atteint).</summary>
		[NotNull]
		private readonly Func<T> m_generator;

		/// <summary>Optional recyclor function</summary>
		/// <remarks>This function is called each time an object is given back to the pool, and gives a chance to reset the instance's state to a "NEW" state.</remarks>
		[CanBeNull]
		private readonly Func<T, T> m_recyclor;

		/// <summary>Optional cleanup function that gets called when the pool is disposed, and that gives an opportunity to release per-instance resources</summary>
		/// <remarks>This function is called each time an instance is removed from the cache (pool already full, or pool being scrapped or cleared)</remarks>
		[CanBeNull]
		private readonly Action<T> m_destructor;

		/// <summary>Capacité de stockage des objets "au repos" dans la cache (doit être inférieure à MaxOut)</summary>
		private int m_storeCapacity;

		/// <summary>Maximum d'instances "en usage" à un instant T</summary>
		private int m_maxLoaned;

		/// <summary>Nombre d'instances actuellement en "en usage"</summary>
		/// <remarks>Ce nombre inclut aussi les instances en cours d'instanciation !</remarks>
		private int m_nbLoaned;

		/// <summary>Nombre d'objets actuellement dans la pool</summary>
		public int StoreCount
		{
			[Pure]
			get { return m_store.Count; }
		}

		/// <summary>Nombre d'objets actuellement en "usage"</summary>
		public int Loaned
		{
			[Pure]
			get { return m_nbLoaned; }
		}

		/// <summary>Capacité maximale du de la pool (nombre maximum d'objets pouvant être conservés en réserve)</summary>
		public int StoreCapacity
		{
			[Pure]
			get { return m_storeCapacity; }
			[Pure]
			set
			{
				if (value <= 0) throw new ArgumentException("Maximum capacity must be greater than zero", nameof(value));
				// A new limit applies from the next take or return. Items already loaned or stored
				// beyond it are not reclaimed.
				Interlocked.Exchange(ref m_storeCapacity, value);
			}
		}

		/// <summary>Nombre maximum d'objets "en usage</summary>
		public int MaxLoaned
		{
			[Pure]
			get { return m_maxLoaned; }
			[Pure]
			set
			{
				if (value <= 0) throw new ArgumentException("Maximum capacity must be greater than zero", nameof(value));
				Interlocked.Exchange(ref m_maxLoaned, value);
			}
		}

		/// <summary>Initialise une nouvelle pool des objets</summary>
		/// <param name="storeCapacity">Taille maximale de la pool qui stocke les instances prêtes à être utilisées</param>
		/// <param name="maxLoaned">Maximum d'objets simultanés (seuil d'alerte)</param>
		/// <param name="generator">Fonction utilisée pour construire de nouveaux objets</param>
		/// <param name="destructor">Optional cleanup function that gets called when the pool is disposed</param>
		/// <param name="recyclor">Optional recyclor function that allows to recycles used instances</param>
		/// <exception cref="System.ArgumentOutOfRangeException"/>
		public AsyncWorkerPool(int storeCapacity, int maxLoaned, [NotNull] Func<T> generator, [CanBeNull] Action<T> destructor = null, [CanBeNull] Func<T, T> recyclor = null)
		{
			// Rule: maxLoaned > 0 and storeCapacity <= maxLoaned.
			Contract.GreaterThan(maxLoaned, 0, nameof(maxLoaned), "max loaned must be greater than 0");
			Contract.LessOrEqual(storeCapacity, maxLoaned, nameof(storeCapacity), "store capacity must be inferior to maxLoaned");
			Contract.NotNull(generator, nameof(generator));

			m_storeCapacity = storeCapacity;
			m_maxLoaned = maxLoaned;
			m_generator = generator;
			m_destructor = destructor;
			m_recyclor = recyclor;
		}

		/// <summary>Takes an object from the pool</summary>
		/// <param name="ct">Token de cancellation utilisé au cas où la pool soit occupée et que nous ayons du attendre</param>
		/// <exception cref="System.OperationCanceledException">Si le traitement a été annulé pendant l'attente du résultat</exception>
		/// <exception cref="System.InvalidOperationException">Si la pool a déjà été disposée, ou si le générateur d'objet a retourné NULL</exception>
		[CanBeNull]
		public Task<IDisposable<T>> TakeAsync(CancellationToken ct)
		{
			// These checks run before the lock so a cancelled or disposed call fails fast. They
			// are repeated inside the lock because either state can change while waiting for it.
			ct.ThrowIfCancellationRequested();
			ThrowIfDisposed();

			T item = default(T);

			bool mustCreate = false;

			lock(m_lock)
			{
				ct.ThrowIfCancellationRequested();
				ThrowIfDisposed();

				var store = m_store;
				if (store.Count > 0)
				{ // Got one !
					item = store.Pop();
					// m_nbLoaned counts every item out, reused or about to be created. A reused
					// item is counted without a limit test because it already existed.
					Interlocked.Increment(ref m_nbLoaned);
				}
				else if (Interlocked.Increment(ref m_nbLoaned) <= m_maxLoaned)
				{ // new item
					// The increment has already reserved the slot, and the generator runs after
					// the lock so a slow creation does not block other callers. For example, with
					// max 2 and 2 out, a third increment reaches 3 and is reverted below.
					mustCreate = true;
				}
				else
				{ // Nothing available
					// => revert the increment
					Interlocked.Decrement(ref m_nbLoaned);

					// plus de place, on doit attendre ...
					var tcs = new TaskCompletionSource<IDisposable<T>>();
					// From here the task completes when Returns hands it an item, when Clear or
					// Dispose cancels it, or when the caller's token is cancelled.
					m_waiters.Enqueue(tcs);
					var registration = ct.Register(() => tcs.TrySetCanceled());
					tcs.Task.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
					// return the (delayed) object
					return tcs.Task;
				}
			}

			if (mustCreate)
			{ // new item
				try
				{
					item = m_generator();
				}
				catch
				{
					Interlocked.Decrement(ref m_nbLoaned);
					throw;
				}
				// The wrapper and Returns both require a non-null item.
				if (item == null)
				{
					Interlocked.Decrement(ref m_nbLoaned);
					throw new InvalidOperationException("Item generator cannot return null");
				}

			}

			// return the object
			return Task.FromResult(Disposable.Create(item, (obj) => Returns(obj)));
		}

		/// <summary>Return an object to the pool, for reuse</summary>
		/// <param name="item">Value to return to the pool</param>
		/// <returns>True if the pool was recylced, otherwise false (pool is disposed, or full)</returns>
		public bool Returns(T item)
		{
			Contract.NotNullAllowStructs(item, nameof(item));

			var recyclor = m_recyclor;
			if (recyclor != null)
			{
				// The recyclor runs before the disposed test, so every returned item is reset even
				// if it is then destroyed. The instance it returns is the one kept.
				item = recyclor(item);
				if (item == null) throw new InvalidOperationException("Recycled item cannot become null");
			}

			// This is a cheap test outside the lock. It is repeated inside because Dispose may set
			// the flag in between.
			if (m_disposed)
			{
				m_destructor?.Invoke(item);
				return false;
			}

			lock (m_lock)
			{
				if (m_disposed)
				{
					m_destructor?.Invoke(item);
					return false;
				}

				// Handing the item to a waiter leaves m_nbLoaned unchanged, since it moves
				// directly from one borrower to the next. TrySetResult is queued to the thread
				// pool so the waiter's continuation never runs under m_lock.
				if (m_waiters.Count > 0)
				{ // ne piller l'objet que nous venons de recevoir
					// => on le donne à quelqu'un d'autre immédiatement
					// => le compteur nbLoaned ne change pas (l'objet est transféré vers une autre attenteur)

					// l'attenteur est notifié depuis le thread pool, pour ne pas exécuter son code sous le verrou
					ThreadPool.UnsafeQueueUserWorkItem((state) => { if (!((TaskCompletionSource<IDisposable<T>>) state).TrySetResult(Disposable.Create(item, (obj) => Returns(obj)))) Returns(item); }, m_waiters.Dequeue());
					// on sort d'ici le plus vite pour relacher le verrou
					return true;
				}
				else
				{ // aucun attenteur
					// Il n'y a personne qui attends !
					// => l'objet est envoyé dans le store (s'il n'est pas trop grand !)
					Interlocked.Decrement(ref m_nbLoaned);
					var store = m_store;
					// The count was already decremented, so an item that does not fit is no longer
					// counted as loaned. It is then destroyed after the lock is released.
					if (store.Count < this.StoreCapacity)
					{ // il y a de la place dans le store pour garder l'objet au chaud
						store.Push(item);
						return true;
					}
				}
			}

			// si on arrive encore ici:
			// + le store est déjà plein.
			// => on doit jeter l'objet
			m_destructor?.Invoke(item);
			// Reached only when there was no waiter and the store was full.
			return false;
		}

		/// <summary>Scrape all idles items from the pool (mostly for ensuring a clean shutdown)</summary>
		public void Clear()
		{
			// Pending waiters are cancelled and idle items destroyed. Items currently loaned are
			// not touched, and they go back to the store when returned.
			ThrowIfDisposed();

			List<T> items = null;
			lock (m_lock)
			{
				ThrowIfDisposed();

				// libérer tous les objets actuellement dans le store !

				// cela peut prendre un peu de temps, mais ça permet d'absorber les gros pics actuel

				// première étape: faire quitter tous les attenteurs !
				var waiters = m_waiters;
				while (waiters.Count > 0)
				{
					// notifier les attenteurs qu'ils peuvent se barrer ...
					ThreadPool.UnsafeQueueUserWorkItem((state) => ((TaskCompletionSource<IDisposable<T>>) state).TrySetCanceled(), waiters.Dequeue());
				}

				// capture la liste des items à détruire, a l'intérieur du verrou
				if (m_destructor != null)
				{
					// Items are copied under the lock and destroyed after it is released, so the
					// destructor does not run while m_lock is held.
					items = new List<T>(m_store);
				}
				// cleanup the queue
				m_store.Clear();
			}

			// can safely be called outside the lock
			if (items != null)
			{
				var destructor = m_destructor;
				foreach (var item in items)
				{
					destructor(item);
				}
			}
		}

		/// <summary>Libère des objets de la pool si nécessaire pour atteindre la cible</summary>
		/// <param name="targetCapacity">Nombre d'objets "à garder" dans la pool</param>
		public void Scrape(int targetCapacity)
		{
			ThrowIfDisposed();

			var store = m_store;
			// nb comes from a count read before the lock. The loop also rechecks the live count,
			// so it never pops below targetCapacity. For example, 5 stored with target 2 pops at
			// most 3.
			var nb = store.Count - targetCapacity;
			var destructor = m_destructor;

			List<T> scraped = null;
			lock (m_lock)
			{
				ThrowIfDisposed();
				while (nb-- > 0 && store.Count > targetCapacity)
				{
					var item = store.Pop();
					if (destructor != null)
					{
						(scraped ?? (scraped = new List<T>())).Add(item);
					}
				}
			}

			// can safely be called outside the lock
			if (scraped != null)
			{
				foreach (var item in scraped)
				{
					destructor(item);
				}
			}
		}

		#region Disposable...

		/// <summary>Ensure that all remaining cached instances are properly disposed</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose all remaining cached instances in the pool</summary>
		/// <param name="disposing">If <see langword="true"/>, <see cref="Dispose()"/> was called. If <see langword="false"/> again, the instance was cleaned up by the GC</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (m_lock)
				{
					// Only the first call does any work. Here, unlike in Clear, the destructor
					// runs while the lock is held.
					if (!m_disposed)
					{
						// The flag is set under the lock, so a Returns that arrives later sees it
						// and destroys its item instead of storing it.
						m_disposed = true;
						foreach (var waiter in m_waiters)
						{
							ThreadPool.UnsafeQueueUserWorkItem((state) => ((TaskCompletionSource<IDisposable<T>>) state).TrySetCanceled(), waiter);
						}
						m_waiters.Clear();

						// cleanup remaining items in the pool
						if (m_destructor != null)
						{
							foreach (var item in m_store)
							{
								m_destructor(item);
							}
						}
						m_store.Clear();
					}
				}
			}
		}

		/// <summary>
		/// The throw lives in a separate non-inlined method so that this inlined check stays small.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void ThrowIfDisposed()
		{
			if (m_disposed) FailPoolAlreadyDisposed();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void FailPoolAlreadyDisposed()
		{
			throw ThrowHelper.ObjectDisposedException(this);
		}

		#endregion

	}

}
