/*
 * Tracks the latest status per key and pushes updates to subscribers, keeping one BehaviorSubject
 * per key in a dictionary guarded by a ReaderWriterLockSlim. Producers call Notify to publish.
 * They call Error, NotifyLast, NotifyEnd or Complete to finish a key, which signals the subject
 * and then drops it from the dictionary. Notify and every finishing method except NotifyEnd create
 * the subject on demand, seeded with default(TStatus). Readers and subscribers only find keys
 * currently present, so subscribing before the first notification or after a key has finished
 * yields Disposable.Empty and no callbacks.
 */
namespace Renvolia.Spooling.CoreTypes
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reactive.Concurrency;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using System.Reactive.Subjects;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Reactive.Threading.Tasks;
	using Renvolia.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading;

	/// <summary>Delegates status notifications to observers based on Rx.NET's BehaviourSubject</summary>
	public class RxNotificationManager<TKey, TStatus> : IDisposable
	{
		public RxNotificationManager(IScheduler defaultScheduler = null)
		{
			m_scheduler = defaultScheduler ?? TaskPoolScheduler.Default;
		}

		private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

		private readonly Dictionary<TKey, BehaviorSubject<TStatus>> m_subjects = new Dictionary<TKey, BehaviorSubject<TStatus>>();

		private readonly IScheduler m_scheduler;

		/// <summary>
		/// Stays 0 until Dispose runs. Interlocked.Exchange flips it to 1, so the cleanup body runs
		/// once even when Dispose is called concurrently.
		/// </summary>
		private int m_disposed;

		/// <summary>Raise a new event with a new status</summary>
		public void Notify(TKey id, TStatus status)
		{
			var subject = GetOrCreateSubject(id);
			// OnNext runs outside the lock. A subject just created holds default(TStatus) until
			// this call, so a reader arriving in between sees that default.
			subject.OnNext(status);
		}

		/// <summary>Raise an error</summary>
		public void Error(TKey id, Exception error)
		{
			Contract.NotNull(error, nameof(error));

			var subject = GetOrCreateSubject(id);

			// The error is pushed before removal, so current subscribers receive it. A later
			// Notify for the same id starts a fresh subject with the default seed and no
			// subscribers.
			subject.OnError(error);

			using (var _ = ThreadMaster.GetWriteLock(m_lock))
			{
				m_subjects.Remove(id);
			}
		}

		/// <summary>Send back the information and release the subscription</summary>
		public void NotifyLast(TKey id, TStatus status)
		{
			// Same sequence as Complete: an unknown id is created first, so the status goes to
			// nobody and the key is removed again at once.
			var subject = GetOrCreateSubject(id);

			subject.OnNext(status);
			subject.OnCompleted();

			using (var _ = ThreadMaster.GetWriteLock(m_lock))
			{
				m_subjects.Remove(id);
			}
		}

		/// <summary>Send a status update over a subscribed observasble</summary>
		/// <returns>True if the subscription was found, false otherwise</returns>
		public bool NotifyEnd(TKey id, TStatus status)
		{
			// Unlike NotifyLast and Complete, an unknown id is not created, and the false return
			// tells the caller nothing was tracked.
			var subject = GetSubjectOrNull(id);
			if (subject == null) return false;

			subject.OnNext(status);
			subject.OnCompleted();

			using (var _ = ThreadMaster.GetWriteLock(m_lock))
			{
				this.m_subjects.Remove(id);
			}

			return true;
		}

		/// <summary>Notify that the status is final (job is complete, and the spool be forgotten)</summary>
		public void Complete(TKey id, TStatus status)
		{
			var subject = GetOrCreateSubject(id);

			subject.OnNext(status);
			subject.OnCompleted();

			using (var _ = ThreadMaster.GetWriteLock(m_lock))
			{
				m_subjects.Remove(id);
			}
		}

		/// <summary>Return the current state of a spooled job state (or null if inactive)</summary>
		public TStatus GetCurrentStatus(TKey id)
		{
			var obs = this.GetObservable(id);
			if (obs == null) return default(TStatus);
			// A BehaviorSubject always holds a value, so First returns the latest status, or the
			// default seed, without waiting.
			return obs.First();
		}

		/// <summary>Return all the current states of all spooled job states (or empty if inactive)</summary>
		public List<TStatus> GetFullCurrentStatus()
		{
			using (var _ = ThreadMaster.GetReadLock(m_lock))
			{
				var res = new List<TStatus>();
				foreach (var kv in m_subjects)
				{
					// This runs under the read lock, so the list is one snapshot of the keys still
					// present; finished keys are already gone.
					res.Add(kv.Value.First());
				}

				return res;
			}
		}

		/// <summary>Subscribe to notifications about a given Spool</summary>
		public IDisposable Subscribe(TKey id, Func<TStatus, Task> onNext, Action<Exception> onError, Action onCompleted, CancellationToken ct, Func<TStatus, bool> filter = null)
		{
			Contract.NotNull(onNext, nameof(onNext));
			Contract.NotNull(onError, nameof(onError));
			Contract.NotNull(onCompleted, nameof(onCompleted));

			var observable = GetObservable(id);
			// For an absent key no callback ever runs, including onError and onCompleted.
			if (observable == null) return Disposable.Empty;

			if (filter != null)
			{
				// The filter runs before ObserveOn. Because the subject replays its current value,
				// the first delivery is the latest status if it passes the filter. For example,
				// after Notify(id, x), a subscription whose filter accepts x receives x straight
				// away.
				observable = observable.Where(filter);
			}

			return observable.ObserveOn(this.m_scheduler)
				.Subscribe(
					s =>
					{
						// Each status is handed to Task.Run so a slow async handler does not hold
						// the scheduler. As a result, successive statuses can run concurrently and
						// finish out of order, and ct only stops tasks that have not started.
						Task.Run(() => onNext(s),ct).Observed();
					},
					onError,
					onCompleted
					);
		}

		public IDisposable Subscribe(TKey id, Func<TStatus, Task> onNext, Action<Exception> onError, CancellationToken ct, Func<TStatus, bool> filter = null)
		{
			Contract.NotNull(onNext, nameof(onNext));
			Contract.NotNull(onError, nameof(onError));

			var observable = GetObservable(id);
			if (observable == null) return Disposable.Empty;

			if (filter != null)
			{
				observable = observable.Where(filter);
			}

			return observable.ObserveOn(m_scheduler)
				.Subscribe(
					s =>
					{
						Task.Run(() => onNext(s),ct).Observed();
					},
					onError
					);
		}

		public IDisposable Subscribe(TKey id, Func<TStatus, Task> onNext, CancellationToken ct, Func<TStatus, bool> filter = null)
		{
			Contract.NotNull(onNext, nameof(onNext));

			var observable = GetObservable(id);
			if (observable == null) return Disposable.Empty;

			if (filter != null)
			{
				observable = observable.Where(filter);
			}

			return observable.ObserveOn(m_scheduler)
				.Subscribe(
					s =>
					{
						Task.Run(() => onNext(s),ct).Observed();
					},
					_ => { }
					);
		}

		public IDisposable Subscribe(TKey id, Func<TStatus, Task> onNext, Action onCompleted, CancellationToken ct, Func<TStatus, bool> filter = null)
		{
			Contract.NotNull(onNext, nameof(onNext));
			Contract.NotNull(onCompleted, nameof(onCompleted));

			var observable = GetObservable(id);
			if (observable == null) return Disposable.Empty;

			if (filter != null)
			{
				observable = observable.Where(filter);
			}

			return observable.ObserveOn(m_scheduler)
				.Subscribe(
					s =>
					{
						// This overload calls onNext directly on the scheduler thread instead of
						// through Task.Run. The returned Task is not awaited, so only exceptions
						// thrown before it returns are caught. Statuses arriving after ct is
						// cancelled are skipped.
						if (!ct.IsCancellationRequested)
						{
							try
							{
								onNext(s);
							}
							catch (Exception) { }
						}

					},
					_ => { },
					onCompleted
					);
		}

		public Task<TStatus> GetLastStatus(TKey id, CancellationToken ct)
		{
			var observable = GetObservable(id);
			if (observable == null) return Task.FromResult<TStatus>(default(TStatus));

			// ToTask completes with the last value only when the subject completes, that is after
			// NotifyLast, NotifyEnd or Complete. Error faults the task, and an absent key yields
			// default at once.
			return observable.ObserveOn(m_scheduler)
						.ToTask(ct);
		}

		protected virtual BehaviorSubject<TStatus> GetSubjectOrNull(TKey id)
		{
			using (var _ = ThreadMaster.GetReadLock(m_lock))
			{
				return m_subjects.TryGetValue(id, out var subject) ? subject : null;
			}
		}

		/// <summary>Find or create a subject for a given id</summary>
		protected virtual BehaviorSubject<TStatus> GetOrCreateSubject(TKey id)
		{
			BehaviorSubject<TStatus> subject;
			// Only one thread at a time can hold the upgradable read lock, so the lookup and the
			// Add act as one step. Two callers therefore cannot both add the same key, which
			// Dictionary.Add would reject as a duplicate.
			using (var _ = ThreadMaster.GetUpgradableReadLock(m_lock))
			{
				if (!m_subjects.TryGetValue(id, out subject))
				{
					subject = new BehaviorSubject<TStatus>(default(TStatus));
					using (var __ = ThreadMaster.GetWriteLock(m_lock))
					{
						this.m_subjects.Add(id, subject);
					}
				}
			}

			return subject;
		}

		/// <summary>Returns an observable instance for a given key (or null)</summary>
		protected virtual IObservable<TStatus> GetObservable(TKey id)
		{
			using (var _ = ThreadMaster.GetReadLock(m_lock))
			{
				return m_subjects.TryGetValue(id, out var subject) ? subject.AsObservable() : null;
			}
		}

		public void Dispose()
		{
			if (Interlocked.Exchange(ref m_disposed, 1) == 0)
			{
				using (var _ = ThreadMaster.GetWriteLock(m_lock))
				{
					// Each subject is disposed under the write lock, and the lock itself is
					// disposed only after it has been released.
					foreach (var kv in m_subjects)
					{
						kv.Value.Dispose();
					}

					m_subjects.Clear();
				}
				m_lock.Dispose();
			}
		}
	}
}
