using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.PdfConverter;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Schedules and processes background operations</summary>
[DebuggerDisplay("Name={" + nameof(Name) + "}, Workers={" + nameof(Workers) + ".Length}")]
public class OperationScheduler : IDisposable
{

	/// <summary>Global counter used to generate unique ids</summary>
	internal static long IdCounter;

	/// <summary>Global round-robin in case of a tie</summary>
	private int RoundRobin;

	/// <summary>Name of this thread pool</summary>
	public string Name { get; }

	/// <summary>Pool of worker tasks</summary>
	public OperationWorker[] Workers { get; }

	/// <summary>Create a new instance of a thread pool</summary>
	/// <param name="name">Name of this thread pool</param>
	/// <param name="workers">Number of workers (cannot be zero)</param>
	public OperationScheduler(string name, int workers)
	{
		// At least one worker is required. With none, SelectWorker would always return null and
		// every Schedule would throw.
		Contract.GreaterOrEqual(workers, 1, nameof(workers), "There must be at least one worker.");
		this.Name = name;
		this.Workers = new OperationWorker[workers];
		for (int i = 0; i < workers; i++)
		{
			// Worker names combine the pool name and an index, e.g. name "pdf" with 2 workers
			// gives "pdf#0" and "pdf#1".
			this.Workers[i] = new OperationWorker(this, string.Format("{0}#{1}", name, i));
		}
	}

	public void Stop()
	{
		// Workers are stopped one after another in array order, on the calling thread.
		foreach(var w in this.Workers)
		{
			w.Stop();
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The disposing flag is not consulted, so both Dispose paths only stop the workers.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		// stop the pool, which will stop every worker thread
		this.Stop();
	}

	#region Schedule(op) ...

	/// <summary>Schedule a generic operation</summary>
	/// <typeparam name="TOperation">Type of the operation</typeparam>
	/// <param name="op">Custom implementation of the operation</param>
	/// <returns>Operation that was scheduled</returns>
	public TOperation Schedule<TOperation>(TOperation op)
		where TOperation : IOperation
	{
		// A null operation is rejected. Struct operations are allowed by the generic constraint.
		Contract.NotNullAllowStructs(op, nameof(op));
		var worker = this.SelectWorker(op);
		// This happens only when every worker refuses the operation.
		if (worker == null) throw new InvalidOperationException("Job cannot be scheduled here");
		// The worker is assigned before Enqueue, so the operation already carries its worker by
		// the time a worker thread can pick it up.
		op.OperationWorker = worker;
		worker.Enqueue(op);
		// The same instance is returned, so the caller can await it, cancel it or read its
		// timings.
		return op;
	}

	#endregion

	#region Create(void)

	/// <summary>Create a new schedulable background operation that does not return a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IVoidOperation Create(Func<CancellationToken, Task> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		// Only the handler is required. Null onFailed/onCanceled stay null, and a cancellation
		// with no handler for it is reported to onFailed instead.
		Contract.NotNull(handler, nameof(handler));
		// Create does not queue anything. The operation stays READY until it is passed to
		// Schedule, and until then it can be cancelled with no worker involved.
		return new AnonymousOperation(handler, onFailed, onCanceled, cost, clock);
	}

	/// <summary>Schedule the execution of a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IVoidOperation Schedule(Func<CancellationToken, Task> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		// Returns the operation so that the caller can await it or cancel it.
		return this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Queue the execution of a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	public void Post(Func<CancellationToken, Task> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		// The operation is dropped after queuing, so failure and cancellation are observable only
		// through onFailed and onCanceled.
		this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Create a new schedulable background operation that does not return a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Operation that has been scheduled, or will be canceled, or will fail</returns>
	public IVoidOperation Create(Func<Task> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler, nameof(handler));
		return new AnonymousOperation(handler, onFailed, onCanceled, cost, clock);
	}

	/// <summary>Schedule a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IVoidOperation Schedule(Func<Task> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		return this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Queue the execution of a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	public void Post(Func<Task> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}


	/// <summary>Create a new schedulable background operation that does not return a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IVoidOperation Create(Action<CancellationToken> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		return new AnonymousOperation(handler, onFailed, onCanceled, cost, clock);
	}

	/// <summary>Schedule a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IVoidOperation Schedule(Action<CancellationToken> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		// The null check is repeated in Create, so it fails the same way whichever entry point is
		// used.
		Contract.NotNull(handler);
		return this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Queue the execution of a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	public void Post(Action<CancellationToken> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Create a new schedulable background operation that does not return a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IVoidOperation Create(Action handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		return new AnonymousOperation(handler, onFailed, onCanceled, cost, clock);
	}

	/// <summary>Schedule a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IVoidOperation Schedule(Action handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		return this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Queue the execution of a new operation that does not return any value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	public void Post(Action handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		this.Schedule(this.Create(handler, onFailed, onCanceled, cost, clock));
	}
	#endregion

	#region Begin(T)

	/// <summary>Schedule the execution of a new operation that returns a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IOperation<TResult> Schedule<TResult>(Func<CancellationToken, Task<TResult>> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		// The callbacks are adapted to ignore the operation argument. Use the overload below to
		// receive it.
		return this.Schedule(new AnonymousOperation<TResult>(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>
	/// Here the handler and callbacks receive the operation itself, so they can read Id, Cost or
	/// timings while running.
	/// </summary>
	public IOperation<TResult> Schedule<TResult>(Func<IOperation, CancellationToken, Task<TResult>> handler, Action<IOperation, Exception>? onFailed = null, Action<IOperation>? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		return this.Schedule(new AnonymousOperation<TResult>(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Schedule the execution of a new operation that returns a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IOperation<TResult> Schedule<TResult>(Func<Task<TResult>> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		return this.Schedule(new AnonymousOperation<TResult>(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Schedule the execution of a new operation that returns a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IOperation<TResult> Schedule<TResult>(Func<CancellationToken, TResult> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		return this.Schedule(new AnonymousOperation<TResult>(handler, onFailed, onCanceled, cost, clock));
	}

	/// <summary>Schedule the execution of a new operation that returns a value</summary>
	/// <param name="handler">Function that will handle the operation processing (called on a background thread)</param>
	/// <param name="onFailed">Optional function that will be called if the operation has failed</param>
	/// <param name="onCanceled">Optional function that will be called if the operation has been canceled</param>
	/// <param name="cost">Cost of this operation (must be &gt; 0)</param>
	/// <param name="clock">If not null, clock that will be used to measure operation time.</param>
	/// <returns>Task that will be completed once this operation that has been scheduled, or canceled, or failed.</returns>
	public IOperation<TResult> Schedule<TResult>(Func<TResult> handler, Action<Exception>? onFailed = null, Action? onCanceled = null, double cost = 1.0, NodaTime.IClock? clock = null)
	{
		Contract.NotNull(handler);
		return this.Schedule(new AnonymousOperation<TResult>(handler, onFailed, onCanceled, cost, clock));
	}

	#endregion

	/// <summary>Select a worker to queue the operation to</summary>
	/// <param name="op">Operation to schedule</param>
	/// <returns>The best worker for this operation, determined by the affinity of the operation, and the workload of each worker. Returns null there are no workers available.</returns>
	private OperationWorker? SelectWorker(IOperation op)
	{
		// round-robin + smallest cost
		int selected = -1;
		// best is never read while it is NaN. The selected == -1 test takes the first accepting
		// worker before any comparison.
		double best = double.NaN;
		// Selections are serialized on the workers array. Enqueue happens after the lock is
		// released.
		lock (this.Workers)
		{
			// if there is a tie, we will try to pick a different worker to spread the load
			for (int i = 0; i < this.Workers.Length; i++)
			{
				// The scan starts at the rotating offset, e.g. with 3 workers and RoundRobin 4 the
				// order is 1, 2, 0.
				var idx = (int)(unchecked((uint)(i + this.RoundRobin)) % (uint)this.Workers.Length);
				// Workers that refuse the operation are skipped. If all refuse, selected stays -1.
				if (this.Workers[idx].Accept(op))
				{
					var cost = this.Workers[idx].WorkloadCost;
					// The strict less-than keeps the first worker in scan order on a tie. With
					// loads 2, 2, 5 scanned from index 1, index 1 wins.
					if (selected == -1 || cost < best)
					{
						selected = idx;
						best = cost;
						// A zero workload ends the scan early, since it is taken as the lowest
						// possible load.
						if (best == 0) break;
					}
				}
			}
		}
		// The offset advances after every selection, so the next tie starts from a different
		// worker.
		Interlocked.Increment(ref this.RoundRobin);
		// A null result makes Schedule throw InvalidOperationException.
		return selected == -1 ? null : this.Workers[selected];
	}

}
