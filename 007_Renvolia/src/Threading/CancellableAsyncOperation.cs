/*
 * Turns a Begin/End asynchronous pair into a Task<TResult> whose lifetime is tied to a
 * TimeoutTokenSource. ExecuteAsync stores the context, instance and arguments, then passes cached
 * static delegates to Task.Factory.FromAsync with the operation itself as state, so the static
 * callbacks route back to BeginOperation and EndOperation. Begin calls OnStart on the source and,
 * if the call does not complete synchronously, registers an abort on the source's token. End
 * removes that registration, calls OnComplete and invokes the end delegate. Fields are cleared as
 * soon as each step has used them, so an instance serves one execution.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Threading
{
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading.Tasks;

	internal class CancellableAsyncOperation<TContext, TInstance, TArguments, TResult>
	{

		/// <summary>
		/// Cached once per closed generic type so that starting an operation allocates no
		/// delegates; the instance travels as the state object instead.
		/// </summary>
		private static readonly Func<AsyncCallback, object, IAsyncResult> s_beginCallback = BeginOperationCallback;
		private static readonly Func<IAsyncResult, TResult> s_endCallback = EndOperationCallback;
		private static readonly Action<object> s_abortCallback = AbortCallback;

		#region Private Fields...

		private readonly TimeoutTokenSource m_cancellationSource;
		private readonly bool m_cancelOnComplete;
		private TContext m_context;
		private TInstance m_instance;
		private TArguments m_arguments;
		private Task<TResult> m_task;
		private Func<TContext, TInstance, TArguments, AsyncCallback, object, IAsyncResult> m_beginMethod;
		private Func<TContext, TInstance, bool, IAsyncResult, TResult> m_endFunction;
		private Action<TContext, TInstance, bool, IAsyncResult> m_endAction;
		private Action<TContext, TInstance> m_abortMethod;
		private CancellationTokenRegistration m_registration;
		/// <summary>
		/// Volatile because it is set on the thread that begins the call and read on other threads
		/// by the cancellation callback and by EndOperation.
		/// </summary>
		private volatile bool m_abortable;

		#endregion
		#region Constructor...

		public CancellableAsyncOperation(TimeoutTokenSource cancellationSource, bool cancelOnComplete, Func<TContext, TInstance, TArguments, AsyncCallback, object, IAsyncResult> beginMethod, Func<TContext, TInstance, bool, IAsyncResult, TResult> endFunction, Action<TContext, TInstance, bool, IAsyncResult> endAction, Action<TContext, TInstance> abortMethod)
		{
			Contract.NotNull(beginMethod);
			// At least one end delegate is required; when both are given, EndOperation uses
			// endFunction and ignores endAction.
			if (endFunction == null && endAction == null) ThrowHelper.ThrowArgumentNullException(nameof(endFunction));

			m_cancellationSource = cancellationSource;
			m_cancelOnComplete = cancelOnComplete;
			m_beginMethod = beginMethod;
			m_endFunction = endFunction;
			m_endAction = endAction;
			m_abortMethod = abortMethod;
		}

		#endregion

		public Task<TResult> ExecuteAsync(TContext context, TInstance instance, TArguments arguments, TaskCreationOptions taskOptions)
		{
			m_context = context;
			m_instance = instance;
			m_arguments = arguments;

			// Passing this as state is what lets the static callbacks find the instance again.
			m_task = Task.Factory.FromAsync(s_beginCallback, s_endCallback, this, taskOptions);
			return m_task;
		}

		private static IAsyncResult BeginOperationCallback(AsyncCallback cb, object state)
		{
			var self = state as CancellableAsyncOperation<TContext, TInstance, TArguments, TResult>;
			if (self == null) ThrowHelper.ThrowInvalidOperationException("Either the IAsyncResult object did not come from the corresponding async method on this type, or the Begin method was called multiple times with the same IAsyncResult.");
			return self.BeginOperation(cb, state);

		}

		private static TResult EndOperationCallback(IAsyncResult ar)
		{
			var self = ar.AsyncState as CancellableAsyncOperation<TContext, TInstance, TArguments, TResult>;
			if (self == null) ThrowHelper.ThrowInvalidOperationException("Either the IAsyncResult object did not come from the corresponding async method on this type, or the End method was called multiple times with the same IAsyncResult.");
			return self.EndOperation(ar);
		}

		private static void AbortCallback(object state)
		{
			var self = state as CancellableAsyncOperation<TContext, TInstance, TArguments, TResult>;
			if (self == null) ThrowHelper.ThrowInvalidOperationException("Either the IAsyncResult object did not come from the corresponding async method on this type, or the Abort method was called multiple times with the same IAsyncResult.");
			self.AbortOperation();
		}

		private IAsyncResult BeginOperation(AsyncCallback cb, object s)
		{
			// Paired with OnComplete, either in EndOperation or in the catch below when the begin
			// call throws, so every start is matched by one completion.
			m_cancellationSource.OnStart();
			try
			{
				var beginMethod = m_beginMethod;
				var instance = m_arguments;

				// Cleared before invoking so the arguments are not held for the whole duration of
				// the operation.
				m_beginMethod = null;
				m_arguments = default(TArguments);

				var ar = beginMethod(m_context, m_instance, instance, cb, s);
				if (!ar.CompletedSynchronously)
				{
					// Set before registering so that an abort triggered during or right after
					// registration passes the check in AbortOperation.
					m_abortable = true;
					try
					{
						m_registration = m_cancellationSource.Token.RegisterWithoutEC(s_abortCallback, this);
					}
					catch (ObjectDisposedException)
					{ // the cts was recycled before we can register?
						// If the token can no longer be registered, the abort runs at once.
						s_abortCallback(this);
					}
				}
				return ar;
			}
			catch
			{
				m_cancellationSource.OnComplete(m_cancelOnComplete);

				throw;
			}
		}

		private TResult EndOperation(IAsyncResult ar)
		{
			if (m_abortable)
			{
				m_abortable = false;
				// Disposing the registration first keeps the abort callback from running once the
				// end delegate has started.
				m_registration.Dispose();
			}
			m_cancellationSource.OnComplete(m_cancelOnComplete);

			var context = m_context;
			var instance = m_instance;
			var func = m_endFunction;
			var act = m_endAction;

			m_context = default(TContext);
			m_instance = default(TInstance);
			m_endFunction = null;
			m_endAction = null;
			m_abortMethod = null;

			try
			{
				if (func != null)
				{
					// The flag tells the end delegate whether the result comes from a cancelled
					// operation.
					return func(context, instance, m_cancellationSource.IsCancellationRequested, ar);
				}
				else
				{
					act(context, instance, m_cancellationSource.IsCancellationRequested, ar);
					return default(TResult);
				}
			}
			catch (ObjectDisposedException)
			{
				// An ObjectDisposedException raised while cancellation was requested surfaces as a
				// cancellation exception; otherwise it is rethrown unchanged.
				m_cancellationSource.ThrowIfCancellationRequested();
				throw;
			}
		}

		private void AbortOperation()
		{
			if (m_abortable)
			{
				// The exchange lets the abort delegate run at most once even when several threads
				// reach here, and yields nothing after EndOperation has nulled it.
				var abort = Interlocked.Exchange(ref m_abortMethod, null);
				if (abort != null)
				{
					abort(m_context, m_instance);
				}
			}
		}

		/// <summary>
		/// Lets the operation itself be awaited after ExecuteAsync; called before that, it throws.
		/// </summary>
		public TaskAwaiter<TResult> GetAwaiter()
		{
			var task = m_task;
			if (task == null) throw ThrowHelper.InvalidOperationException("The async operation was not started.");
			return task.GetAwaiter();
		}

	}
}
