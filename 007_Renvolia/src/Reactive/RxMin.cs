/*
 * Provides a minimal observer layer: Subscribe wraps an onNext callback in an AnonymousObserver,
 * whose base class ObserverBase lets at most one terminal notification through and drops OnNext
 * once stopped. Unhandled errors default to being rethrown with their original stack trace, and
 * completion defaults to doing nothing.
 */
using System;
using System.Threading;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Reactive
{
	using System.Runtime.ExceptionServices;

	/// <summary>Very-very-very limited subset of Rx.NET + System.Reactive (current as of RC1)</summary>
	public static class RxMin
	{
		internal static class Stubs
		{
			public static readonly Action Nop = () => { };

			/// <summary>
			/// Capturing and rethrowing keeps the error's original stack trace, unlike a plain
			/// throw of the exception.
			/// </summary>
			public static readonly Action<Exception> Throw = ex => ExceptionDispatchInfo.Capture(ex).Throw();
		}

		internal abstract class ObserverBase<T> : IObserver<T>, IDisposable
		{
			/// <summary>
			/// 0 while active, 1 after completion, error or disposal; Interlocked.Exchange makes
			/// the first terminal call the only one to reach the core handlers.
			/// </summary>
			private int m_isStopped;

			protected ObserverBase()
			{
				m_isStopped = 0;
			}

			protected abstract void OnCompletedCore();

			protected abstract void OnErrorCore(Exception error);

			protected abstract void OnNextCore(T value);

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
				if (disposing)
				{
					m_isStopped = 1;
				}
			}

			/// <summary>
			/// Like OnError but without the null check, and reports whether this call was the one
			/// that stopped the observer.
			/// </summary>
			internal bool Fail(Exception error)
			{
				if (Interlocked.Exchange(ref m_isStopped, 1) == 0)
				{
					OnErrorCore(error);
					return true;
				}
				return false;
			}

			public void OnCompleted()
			{
				if (Interlocked.Exchange(ref m_isStopped, 1) == 0)
				{
					OnCompletedCore();
				}
			}

			public void OnError(Exception error)
			{
				Contract.NotNull(error, nameof(error));
				if (Interlocked.Exchange(ref m_isStopped, 1) == 0)
				{
					OnErrorCore(error);
				}
			}

			/// <summary>
			/// Values are dropped once a terminal call or Dispose has set the flag; OnNext itself
			/// never stops the observer.
			/// </summary>
			public void OnNext(T value)
			{
				if (m_isStopped == 0)
				{
					OnNextCore(value);
				}
			}
		}

		internal sealed class AnonymousObserver<T> : ObserverBase<T>
		{
			private readonly Action m_onCompleted;
			private readonly Action<Exception> m_onError;
			private readonly Action<T> m_onNext;

			public AnonymousObserver(Action<T> onNext)
				: this(onNext, RxMin.Stubs.Throw, RxMin.Stubs.Nop) { }

			public AnonymousObserver(Action<T> onNext, Action onCompleted)
				: this(onNext, RxMin.Stubs.Throw, onCompleted) { }

			public AnonymousObserver(Action<T> onNext, Action<Exception> onError)
				: this(onNext, onError, RxMin.Stubs.Nop) { }

			/// <summary>
			/// All three callbacks must be non-null; the shorter constructors supply Throw for
			/// errors and Nop for completion.
			/// </summary>
			public AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
			{
				Contract.NotNull(onNext, nameof(onNext));
				Contract.NotNull(onError, nameof(onError));
				Contract.NotNull(onCompleted,nameof(onCompleted));

				m_onNext = onNext;
				m_onError = onError;
				m_onCompleted = onCompleted;
			}

			protected override void OnCompletedCore()
			{
				m_onCompleted();
			}

			protected override void OnErrorCore(Exception error)
			{
				m_onError(error);
			}

			protected override void OnNextCore(T value)
			{
				m_onNext(value);
			}
		}

		public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(onNext, nameof(onNext));

			return source.Subscribe(new AnonymousObserver<T>(onNext, Stubs.Throw, Stubs.Nop));
		}

	}

}
