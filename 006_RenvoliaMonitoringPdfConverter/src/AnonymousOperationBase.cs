using System.Diagnostics;
using System.Runtime.CompilerServices;
using Renvolia.Runtime;

namespace Renvolia.Monitoring.PdfConverter;

using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

/// <summary>Background operation, enqueued in a <see cref="OperationScheduler"/></summary>
[DebuggerDisplay("Id={" + nameof(Id) + "}, Status={" + nameof(Status) + "}")]
internal class AnonymousOperationBase<TResult> : IOperation
{

	/// <summary>
	/// The state only moves forward from READY (0) to RUNNING to DONE; the negative values are the
	/// other two end states. A new instance starts READY without any assignment, because READY is
	/// 0.
	/// </summary>
	private const int READY = 0;
	private const int RUNNING = 1;
	private const int DONE = 2;

	private const int CANCELED = -1;
	private const int FAILED = -2;

	/// <summary>Handler that will be used to process this operation</summary>
	private readonly Func<IOperation, CancellationToken, Task<TResult>> Handler;

	private readonly Action<IOperation, Exception> FailureHandler;
	private readonly Action<IOperation> CancellationHandler;

	/// <summary>State: (0=ready, 1=running, 2=done, -1=canceled, -2=failed)</summary>
	private int State;

	/// <summary>Cancellation token</summary>
	private CancellationTokenSource Cancellation;

	/// <summary>
	/// Continuations of the result task run asynchronously, so code awaiting an operation never
	/// runs inline on the thread that completes it.
	/// </summary>
	protected readonly TaskCompletionSource<TResult> Completion = new (TaskCreationOptions.RunContinuationsAsynchronously);

	/// <summary>Unique ID of this operation (in the process)</summary>
	public long Id { get; } = Interlocked.Increment(ref OperationScheduler.IdCounter);

	/// <summary>Cost of this operation</summary>
	public double Cost { get; }

	/// <summary>Instant this operation was scheduled</summary>
	public NodaTime.Instant ScheduledAt { get; }

	/// <summary>Instant this operation started</summary>
	public NodaTime.Instant StartedAt { get; private set; }

	/// <summary>Instant this operation completed</summary>
	public NodaTime.Instant CompletedAt { get; private set; }

	/// <summary>Duration the operation since it was scheduled</summary>
	public NodaTime.Duration Elapsed => this.CompletedAt == default ? Clock.GetCurrentInstant() - this.ScheduledAt : this.CompletedAt - this.ScheduledAt;

	/// <summary>Worker executing this operation (or null if not scheduled)</summary>
	public OperationWorker OperationWorker { get; set; }

	/// <summary>Clock that is used to determine how long operations take</summary>
	private NodaTime.IClock Clock { get; }

	protected AnonymousOperationBase(Func<IOperation, CancellationToken, Task<TResult>> execute, Action<IOperation, Exception> onFailed, Action<IOperation> onCanceled, double cost, NodaTime.IClock clock)
	{
		// A null clock falls back to the system clock, so the timestamps and Elapsed always have a
		// source.
		clock ??= NodaTime.SystemClock.Instance;

		this.ScheduledAt = clock.GetCurrentInstant();
		this.Handler = execute;
		this.FailureHandler = onFailed;
		this.CancellationHandler = onCanceled;
		this.Cost = cost;
		this.Clock = clock;
	}

	public OperationStatus Status
	{
		get
		{
			return (Volatile.Read(ref this.State)) switch
			{
				READY => OperationStatus.Pending,
				RUNNING => OperationStatus.Processing,
				DONE => OperationStatus.Completed,
				CANCELED => OperationStatus.Canceled,
				FAILED => OperationStatus.Faulted,
				_ => OperationStatus.Faulted,
			};
		}
	}

	/// <summary>RUn the operation</summary>
	public Task ExecuteAsync(CancellationToken ct)
	{
		// The compare-exchange lets READY -> RUNNING happen at most once. The switch acts on the
		// prior state, so a Cancel that got in first is honoured here.
		int state = Interlocked.CompareExchange(ref this.State, RUNNING, READY);
		switch (state)
		{
			case READY:
			{ // READY -> RUNNING: only we can start the operation
				// A linked source lets both the worker's token and Cancel() stop the handler. It
				// is stored so that Cleanup can cancel and dispose it.
				var cts = this.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
				this.StartedAt = this.Clock.GetCurrentInstant();
				return this.Handler(this, cts.Token)
					.ContinueWith(static (task, ctx) => InnerTaskCompletionHandler(task, (AnonymousOperationBase<TResult>) ctx!), this, TaskContinuationOptions.ExecuteSynchronously);
			}
			case RUNNING:
			{ // RUNNING -> BAD: someone else is also running this operation ??
				return Task.FromException(new InvalidOperationException("Operation is already running"));
			}
			case DONE: // DONE -> BAD: Someone tried to restart an operation ? => Zombie !
			{
				return Task.FromException(new InvalidOperationException("Operation has already ran."));
			}
			case FAILED:
			// An operation cancelled while it was still queued completes as a no-op, and the
			// worker moves on without an error.
			case CANCELED:
			{ // CANCELLE'/FAILED -> IGNORED: no need to start anything
				return Task.CompletedTask;
			}
			default:
			{
				return Task.FromException(new InvalidOperationException("Operation is in an invalid state."));
			}
		}
	}

	private static void InnerTaskCompletionHandler(Task<TResult> task, object? ctx)
	{
		try
		{
			// Should not run on the same execution path to the thread can go back to the queue
		}
		finally
		{
			var self = (AnonymousOperationBase<TResult>) ctx!;
			// CompletedAt is stamped before the work is handed to the thread pool, so the recorded
			// time does not include the wait for that hop.
			self.CompletedAt = self.Clock.GetCurrentInstant();
			// note: the system will rethrow that task's exception at some point, which will kill the worker, so make sure OnFailure is called beforehand.
			ThreadPoolHelper.ExecuteAsynchronously(static (s, t) => s.FinishOperation(t), self, task);
		}
	}

	/// <summary>
	/// Maps the final status of the handler task onto the operation state. Call it only with a
	/// finished task, or it throws.
	/// </summary>
	private void FinishOperation(Task<TResult> t)
	{
		var status = t.Status;
		switch (status)
		{
			case TaskStatus.RanToCompletion:
			{ // RUNNING -> DONE : set result and release any waiters
				// If the state has already left RUNNING, it is left unchanged, but waiters still
				// receive the result.
				_ = Interlocked.CompareExchange(ref this.State, DONE, RUNNING);
				this.Completion.TrySetResult(t.Result);
				Cleanup();
				break;
			}
			case TaskStatus.Canceled:
			{
				OnCanceled();
				break;
			}
			case TaskStatus.Faulted:
			{
				AggregateException aggregateException = t.Exception!;
				// Only the first inner exception is reported to the failure path.
				OnFailed(aggregateException.InnerException!);
				break;
			}
			default:
			{
				throw new InvalidOperationException("Task is not finished yet");
			}
		}
	}

	/// <summary>Move the job to the FAILED state (and cancel it if it is still running)</summary>
	/// <remarks>Cannot Fail a job that is already COMPLETED, CANCELED or FAILED</remarks>
	public void OnFailed(Exception e)
	{
		var state = Volatile.Read(ref this.State);
		// CANCELED is accepted here, so a cancelled run can still end up FAILED. READY, DONE and
		// FAILED are ignored.
		if (state == RUNNING || state == CANCELED)
		{ // cancel/fail
			// Only one of several concurrent OnFailed/OnCanceled calls wins this exchange and runs
			// the callbacks.
			if (Interlocked.CompareExchange(ref this.State, FAILED, state) == state)
			{
				this.CompletedAt = this.Clock.GetCurrentInstant();
				try
				{
					this.FailureHandler?.Invoke(this, e);
				}
				finally
				{
					// This is in finally so that waiters are released and the token source is torn
					// down even if the failure handler throws.
					this.Completion.TrySetException(e);
					Cleanup();
				}
			}
		}
	}

	public void OnCanceled()
	{
		var state = Volatile.Read(ref this.State);
		if (state == RUNNING)
		{ // cancel
			if (Interlocked.CompareExchange(ref this.State, CANCELED, state) == state)
			{
				this.CompletedAt = this.Clock.GetCurrentInstant();
				try
				{
					if (this.CancellationHandler is not null)
					{ // we have a dedicated cancellation code-path
						this.CancellationHandler(this);
					}
					else
					{ // gets routed to the failure handler
						// Without a cancellation handler, the failure handler receives an
						// OperationCanceledException instead.
						this.FailureHandler?.Invoke(this, new OperationCanceledException());
					}
				}
				finally
				{
					this.Completion.TrySetCanceled();
					Cleanup();
				}
			}
		}
	}

	private void Cleanup()
	{
		// The exchange hands the source to at most one caller, so it is cancelled and disposed
		// only once.
		var cts = Interlocked.Exchange(ref this.Cancellation, null);
		if (cts != null)
		{
			// The source is cancelled before it is disposed, so a handler still observing the
			// token sees the request.
			if (!cts.IsCancellationRequested)
			{
				cts.Cancel();
			}
			cts.Dispose();
		}
	}

	/// <summary>Attempts to cleanly cancel this operation</summary>
	/// <returns>True if the operation was in the READY state and is now CANCELLED, false if it was already in another state</returns>
	public bool Cancel()
	{
		int state = Interlocked.CompareExchange(ref this.State, CANCELED, READY);
		switch (state)
		{
			case READY:
			{ // READY -> CANCELED
				try
				{
					if (this.CancellationHandler is not null)
					{ // we have a dedicated cancellation code-path
						this.CancellationHandler(this);
					}
					else
					{ // gets routed to the failure handler
						this.FailureHandler?.Invoke(this, new OperationCanceledException());
					}
				}
				finally
				{
					// No Cleanup is needed here: winning the exchange from READY means
					// ExecuteAsync never created a token source.
					this.Completion.TrySetCanceled();
				}

				return true;
			}
			case RUNNING:
			{ // RUNNING => (Token cancelled only)
				// we cancel the token, and let the running task handle the transition
				Cleanup();
				// Returns false even though the token is cancelled. The handler's task settles the
				// final state through FinishOperation.
				return false;
			}

			default:
			{ // STATE == DONE or STATE == FAILED => NOP
				// note that if we loose the race, the State will have changed, and we will lose track of that information!
				return false;
			}
		}
	}

}
