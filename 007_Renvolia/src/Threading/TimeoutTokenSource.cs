namespace Renvolia.Threading
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading.Tasks;

	/// <summary>
	/// Cancellation source that trips when its timeout fires, when the parent token is canceled, or
	/// when Cancel is called. m_state records which one happened first, and only the first change
	/// away from STILL_ALIVE notifies the token.
	/// </summary>
	public class TimeoutTokenSource : IDisposable
	{
		public TimeoutTokenSource(TimeoutQueue timeoutQueue)
		{
			Contract.NotNull(timeoutQueue, nameof(timeoutQueue));
			// The callback is a static delegate that receives this instance as its state, so no
			// delegate is allocated per source.
			timeoutQueue.InternalCreateTimeout(out m_timeout, s_timeoutFiredCallback, this);
		}

		public TimeoutTokenSource(TimeoutQueue timeoutQueue, CancellationToken parent)
			: this(timeoutQueue)
		{
			if (parent.CanBeCanceled)
			{
				// A parent that can never be canceled is not registered. m_parentCtr then stays
				// default, and disposing a default registration does nothing.
				m_parentCtr = parent.RegisterWithoutEC(s_parentTokenCancelCallback, this);
			}
		}

		internal TimeoutTokenSource(TimeoutTokenSource parentSource)
		{
			Contract.NotNull(parentSource, nameof(parentSource));
			// Shares the parent's timeout instead of creating one. m_borrowed stops OnComplete and
			// Dispose from canceling a timeout this source does not own.
			m_borrowed = true;
			m_timeout = parentSource.m_timeout;
			// Cancellation reaches this source through the parent's own token, not through the
			// token the parent was built with.
			m_parentCtr = parentSource.m_cts.Token.RegisterWithoutEC(s_parentTokenCancelCallback, this);
		}

		/// <summary>Helper constructor</summary>
		private TimeoutTokenSource(TimeoutToken timeout)
		{
			m_timeout = timeout;
		}

		public static TimeoutTokenSource CreateLinkedTimeoutSource(TimeoutQueue timeoutQueue, TimeoutTokenSource parentSource)
		{
			Contract.NotNull(parentSource, nameof(parentSource));
			Contract.NotNull(timeoutQueue, nameof(timeoutQueue));
			parentSource.ThrowIfDisposed(); // a linked source cannot be created on an already disposed source
			var timeout = parentSource.Timeout;

			// Reuse the parent when a new timeout from this queue could not fire first. Example:
			// with 200 ticks left on the parent and a queue duration of 500, the parent trips
			// first, so its timeout is shared.
			if (parentSource.IsCancellationRequested || !timeout.StillAlive || timeout.RemainingTicks <= timeoutQueue.DurationTicks)
			{ // no need to create a new timeout source, we can re-use the parent source
				return new TimeoutTokenSource(parentSource);
			}

			// Otherwise a fresh timeout from timeoutQueue, linked to the parent's token so parent
			// cancellation still propagates.
			return new TimeoutTokenSource(timeoutQueue, parentSource.Token);
		}

		/// <summary>Creates a new dummy instance with an infinite timeout</summary>
		public static TimeoutTokenSource None => new TimeoutTokenSource(TimeoutToken.Infinite);

		public TimeoutToken Timeout => m_timeout;

		public CancellationToken Token => m_cts.Token;

		public bool IsCancellationRequested => m_cts.IsCancellationRequested;

		/// <summary>Returns true if this source has been disposed</summary>
		internal bool IsDisposed => m_state == STATE_DISPOSED;

		/// <summary>The timeout has been expired</summary>
		public bool HasExpired => m_state == STATE_EXPIRED;

		/// <summary>Returns true if this source was aborted</summary>
		public bool WasAborted => m_state == STATE_CANCELED;

		public void Cancel() => this.Cancel(false);

		public void Cancel(bool throwOnFirstException)
		{
			// Only a live source moves to CANCELED. An expired or already canceled source ignores
			// the call, and a disposed one throws.
			int state = Interlocked.CompareExchange(ref m_state, STATE_CANCELED, STATE_STILL_ALIVE);
			if (state == STATE_STILL_ALIVE)
			{ // we have been cancelled!
				NotifyCancellation(throwOnFirstException);
			}
			else if (state == STATE_DISPOSED)
			{
				ThrowIfDisposed();
			}
		}

		public void ThrowIfCancellationRequested()
		{
			switch (m_state)
			{
				case STATE_STILL_ALIVE:
				{ // still alive, nothing to do
					return;
				}
				case STATE_EXPIRED:
				{
					m_timeout.ThrowIfExpired();
					return;
				}
				case STATE_CANCELED:
				{
					m_cts.Token.ThrowIfCancellationRequested();
					return;
				}
				case STATE_DISPOSED:
				{
					ThrowIfDisposed();
					return;
				}
			}
		}

		internal void ThrowIfDisposed()
		{
			if (m_state == STATE_DISPOSED)
			{
				ThrowHelper.ThrowObjectDisposedException<TimeoutTokenSource>(this, "TimeoutTokenSource was already disposed");
			}
		}

		private void NotifyCancellation(bool throwOnFirstException)
		{
			if (!m_borrowed)
			{
				m_timeout.Cancel();
			}
			m_cts.Cancel(throwOnFirstException);
		}

		/// <summary>Indicates that an async operation is starting</summary>
		internal void OnStart()
		{
			// Checked before counting, so a source that is no longer alive never gains a pending
			// operation.
			this.ThrowIfCancellationRequested();

			Interlocked.Increment(ref m_pendingOperations);
		}

		/// <summary>Indicates that an async operation is completing</summary>
		internal void OnComplete(bool cancel)
		{
			this.ThrowIfDisposed();

			int count = Interlocked.Decrement(ref m_pendingOperations);
			// Only the last pending operation to complete cancels the timeout, and only if this
			// source owns it.
			if (cancel && count == 0 && !m_borrowed)
			{
				// cancel the linked timeout
				m_timeout.Cancel();
				// the associated token should have been cancelled when the parent token was cancelled
			}
		}

		private static void OnTimeoutFired(object state)
		{
			var src = (state as TimeoutTokenSource)!;
			// The timer, the parent callback, Cancel and Dispose race on m_state. The
			// compare-exchange lets exactly one of them leave STILL_ALIVE.
			if (Interlocked.CompareExchange(ref src.m_state, STATE_EXPIRED, STATE_STILL_ALIVE) == STATE_STILL_ALIVE)
			{ // the source is still alive, we can hope that no other thread already cancelled it!
				src.NotifyCancellation(false);
			}
		}

		private static void OnParentTokenCanceled(object state)
		{
			var src = (state as TimeoutTokenSource)!;
			if (Interlocked.CompareExchange(ref src.m_state, STATE_CANCELED, STATE_STILL_ALIVE) == STATE_STILL_ALIVE)
			{ // the source is still alive, we can hope that no other thread already cancelled it!
				try
				{
					src.NotifyCancellation(false);
				}
				catch (ObjectDisposedException)
				{	// swallow the exception if the source was cancelled or timed out and we lost the race,
					// but throw it if the source was disposed.
					if (!src.IsDisposed) throw;
				}
			}
		}

		/// <summary>
		/// Once m_state leaves 0 it never returns. Dispose can move it to 3 from any state.
		/// </summary>
		private const int STATE_STILL_ALIVE = 0;
		private const int STATE_EXPIRED = 1;
		private const int STATE_CANCELED = 2;
		private const int STATE_DISPOSED = 3;

		private static readonly Action<object> s_parentTokenCancelCallback = OnParentTokenCanceled;
		private static readonly Action<object> s_timeoutFiredCallback = OnTimeoutFired;

		private readonly CancellationTokenSource m_cts = new();
		private readonly TimeoutToken m_timeout;
		/// <summary>If True, our Timeout instance is a copy of one borrowed from another source</summary>
		private readonly bool m_borrowed;
		/// <summary>Registration of the <see cref="m_cts"/> source to the parent token cancellation</summary>
		private CancellationTokenRegistration m_parentCtr;
		/// <summary>Number of async operations that are still in progress for this source</summary>
		private int m_pendingOperations;
		/// <summary>Current state the source (0=active, 1=expired, 2=canceled, 3=disposed)</summary>
		private int m_state;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose all our resources</summary>
		protected virtual void Dispose(bool disposing)
		{
			// The exchange makes Dispose idempotent: only the first call sees a state other than
			// DISPOSED and releases resources.
			int prevState = Interlocked.Exchange(ref m_state, STATE_DISPOSED);
			if (disposing && prevState != STATE_DISPOSED)
			{ // only dispose if we were not already disposed

				if (!m_borrowed)
				{ // cancel the timeout so that the timer is removed from the queue
					m_timeout.Cancel();
				}
				if (m_pendingOperations > 0 && !m_cts.IsCancellationRequested)
				{ // if it was pending, the pending operation must unregister from the parent
					// so we can directly cancel the cts
					m_cts.SafeCancel();
				}

				// The state is already DISPOSED here, so a parent callback racing with this fails
				// its compare-exchange and does not touch m_cts.
				m_parentCtr.Dispose();
				m_cts.Dispose();
			}
		}

		/// <summary>
		/// Passes cancelOnComplete false. The ExecuteAsync overloads pass true, so completion of
		/// the last operation also cancels an owned timeout.
		/// </summary>
		public Task<TResult> StartNewAsync<TContext, TInstance, TArguments, TResult>(TContext context, TInstance instance, TArguments arguments, Func<TContext, TInstance, TArguments, AsyncCallback, object, IAsyncResult> beginMethod, Func<TContext, TInstance, bool, IAsyncResult, TResult> endMethod, Action<TContext, TInstance> abortMethod, TaskCreationOptions taskOptions = TaskCreationOptions.None)
		{
			//note: EndExecuteReader will only accept an IAsyncResult if it comes from the BeginExecuteReader that started the command!
			return CreateAsyncTaskCore(false, taskOptions, context, instance, arguments, beginMethod, endMethod, null, abortMethod);
		}

		public Task StartNewAsync<TContext, TInstance, TArguments>(TContext context, TInstance instance, TArguments arguments, Func<TContext, TInstance, TArguments, AsyncCallback, object, IAsyncResult> beginMethod, Action<TContext, TInstance, bool, IAsyncResult> endMethod, Action<TContext, TInstance> abortMethod, TaskCreationOptions taskOptions = TaskCreationOptions.None)
		{
			return CreateAsyncTaskCore<TContext, TInstance, TArguments, object>(false, taskOptions, context, instance, arguments, beginMethod, null, endMethod, abortMethod);
		}

		public Task<TResult> ExecuteAsync<TContext, TInstance, TArguments, TResult>(TContext context, TInstance instance, TArguments arguments, Func<TContext, TInstance, TArguments, AsyncCallback, object, IAsyncResult> beginMethod, Func<TContext, TInstance, bool, IAsyncResult, TResult> endMethod, Action<TContext, TInstance> abortMethod, TaskCreationOptions taskOptions = TaskCreationOptions.None)
		{
			//note: EndExecuteReader will only accept an IAsyncResult if it comes from the BeginExecuteReader that started the command!
			return CreateAsyncTaskCore(true, taskOptions, context, instance, arguments, beginMethod, endMethod, null, abortMethod);
		}

		public Task ExecuteAsync<TContext, TInstance, TArguments>(TContext context, TInstance instance, TArguments arguments, Func<TContext, TInstance, TArguments, AsyncCallback, object, IAsyncResult> beginMethod, Action<TContext, TInstance, bool, IAsyncResult> endMethod, Action<TContext, TInstance> abortMethod, TaskCreationOptions taskOptions = TaskCreationOptions.None)
		{
			return CreateAsyncTaskCore<TContext, TInstance, TArguments, object>(true, taskOptions, context, instance, arguments, beginMethod, null, endMethod, abortMethod);
		}

		private Task<TResult> CreateAsyncTaskCore<TContext, TInstance, TArguments, TResult>(
			bool cancelOnComplete,
			TaskCreationOptions taskOptions,
			TContext context, TInstance instance, TArguments arguments,
			Func<TContext, TInstance, TArguments, AsyncCallback, object, IAsyncResult> beginMethod,
			Func<TContext, TInstance, bool, IAsyncResult, TResult>? endFunction,
			Action<TContext, TInstance, bool, IAsyncResult>? endAction,
			Action<TContext, TInstance> abortMethod
		)
		{
			//note: EndExecuteReader will only accept an IAsyncResult if it comes from the BeginExecuteReader that started the command!
			if (m_state != STATE_STILL_ALIVE)
			{
				ThrowIfCancellationRequested();
			}

			var op = new CancellableAsyncOperation<TContext, TInstance, TArguments, TResult>(this, cancelOnComplete, beginMethod, endFunction, endAction, abortMethod);
			return op.ExecuteAsync(context, instance, arguments, taskOptions);
		}
	}
}
