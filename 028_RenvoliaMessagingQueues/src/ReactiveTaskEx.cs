using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace Renvolia.Messaging.Queues
{
	/// <summary>
	/// Provides extensions for the Reactive Extensions that allow more flexibility on working with tasks.
	/// </summary>
	internal static class ReactiveTaskEx
	{

		/// <summary>
		/// Projects each element of the source to a task, running at most one task at a time.
		/// </summary>
		/// <param name="source">The source</param>
		/// <param name="selector">The selector.</param>
		public static IObservable<TResult> SelectAsync<TSource, TResult>(this IObservable<TSource> source, Func<TSource, Task<TResult>> selector)
		{
			return source.SelectAsync(selector, 1);
		}

		public static IObservable<TResult> SelectAsync<TSource, TResult>(this IObservable<TSource> source, Func<TSource, Task<TResult>> selector, int maxConcurrent)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (selector == null)
			{
				throw new ArgumentNullException(nameof(selector));
			}
			if (maxConcurrent < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(maxConcurrent), maxConcurrent, "Max concurrency must be 1 or greater");
			}

			// Defer gives each subscription its own tokens, so repeated subscriptions do not share
			// a concurrency limit.
			return Observable.Defer(() =>
			{
				var activeQueue = new ReplaySubject<Unit>(maxConcurrent);
				// Pre-fills maxConcurrent tokens. Zip pairs each source item with one token, so
				// with 2 the third item waits until one of the first two tasks finishes.
				for (int i = 0; i < maxConcurrent; i++) activeQueue.OnNext(Unit.Default);

				var outputQueue = new BehaviorSubject<Unit>(Unit.Default);

				return source
					.Zip(activeQueue, (ev, aq) => selector(ev)
						.ContinueWith(t =>
						{
							// The token is returned before the result is read, so a faulted task
							// still frees its slot. GetResult rethrows the original exception
							// rather than an AggregateException.
							activeQueue.OnNext(Unit.Default);
							return t.GetAwaiter().GetResult();
						})
						.ToObservable())
					.Zip(outputQueue, (resultObservable, oq) => resultObservable
						.Do(i => outputQueue.OnNext(Unit.Default)))
					.Merge();
			});
		}
	}
}
