namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections.Concurrent;
	using System.Diagnostics.CodeAnalysis;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Runtime;
	using Renvolia.Tools;

	public static class BailoutExtensions
	{

		/// <summary>
		/// Run an operation in a background thread and set a timer. If the timer expires before the operation completes, return a Task left to run in the queue's thread
		/// </summary>
		/// <param name="backgroundTask">Task to execute in fire-and-forget mode</param>
		/// <param name="timeoutQueue">Dedicated timeout queue</param>
		public static BailoutOperation<TResult> BailoutAfter<TResult>(this Task<TResult> backgroundTask, TimeoutQueue timeoutQueue, Func<TResult?>? onBailout = null, CancellationToken ct = default)
		{
			Contract.NotNull(backgroundTask);
			// The operation gets its own TimeoutTokenSource built from the queue and ct.
			return new BailoutOperation<TResult>(backgroundTask, new TimeoutTokenSource(timeoutQueue, ct), onBailout, joined: false);
		}

		/// <summary>Exécute un task avec un bailout custom</summary>
		/// <param name="backgroundTask">Task to execute in fire-and-forget mode</param>
		public static BailoutOperation<TResult> ExecuteBailoutOperation<TResult>(this TimeoutQueue self, Task<TResult> backgroundTask, Func<TResult?>? onBailout = null, CancellationToken ct = default)
		{
			Contract.NotNull(backgroundTask);

			var bailoutToken = new TimeoutTokenSource(self, ct);
			var op = new BailoutOperation<TResult>(backgroundTask, bailoutToken, onBailout, joined: false);

			return op;
		}

		/// <summary>Exécute un task avec un bailout custom</summary>
		/// <param name="taskMethod">Méthode qui démarre l'opération en background. Sera appelée immédiatement</param>
		public static BailoutOperation<TResult> ExecuteBailoutOperation<TResult>(this TimeoutQueue timeoutQueue, Func<Task<TResult>> taskMethod, Func<TResult?>? onBailout = null, CancellationToken ct = default)
		{
			Contract.NotNull(taskMethod);

			// taskMethod runs synchronously on the calling thread, before the bailout source is
			// created.
			var backgroundTask = taskMethod.Invoke();
			var bailoutToken = new TimeoutTokenSource(timeoutQueue, ct);
			var op = new BailoutOperation<TResult>(backgroundTask, bailoutToken, onBailout, joined: false);

			return op;
		}

		/// <summary>
		/// Run an operation in a background thread and set a timer. If the timer expires before the operation completes, return a Task left to run in the queue's thread
		/// </summary>
		/// <param name="self">Expiration timeout</param>
		/// <param name="backgroundTask">Task to execute in fire-and-forget mode</param>
		public static BailoutOperation<TResult> ExecuteBailoutOperation<TResult>(this TimeoutTokenSource self, Task<TResult> backgroundTask, Func<TResult?>? onBailout = null)
		{
			Contract.NotNull(backgroundTask);

			// self is handed over as is, so the operation acts on the caller's source directly: it
			// disposes it when backgroundTask has already completed.
			return new BailoutOperation<TResult>(backgroundTask, self, onBailout, joined: false);
		}

		/// <summary>
		/// Run an operation in a background thread and set a timer. If the timer expires before the operation completes, return a Task left to run in the queue's thread
		/// </summary>
		/// <param name="self">Expiration timeout</param>
		/// <param name="backgroundTask">Task to execute in fire-and-forget mode</param>
		/// <remarks>This methods wraps the usual `timeout.AddRef().ExecuteBailoutOperation()` basic pattern</remarks>
		public static BailoutOperation<TResult> StartNewBailoutOperation<TResult>(this TimeoutTokenSource self, Task<TResult> backgroundTask, Func<TResult?>? onBailout = null)
		{
			Contract.NotNull(backgroundTask);

			// The operation receives a new TimeoutTokenSource built from self, so whatever the
			// operation does to its source is applied to that new object, not to self.
			return new BailoutOperation<TResult>(backgroundTask, new TimeoutTokenSource(self), onBailout, joined: false);
		}

	}

	
}
