using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Reactive.Disposables
{
	/// <summary>Object that runs an Action when disposed, based on the choice made by a caller.</summary>
	public sealed class TransactedDisposable<T> : IDisposable<T>
	{
		/// <summary>
		/// PENDING must be zero because m_state starts at 0 and every transition compares against
		/// it. Once the state leaves PENDING it never changes again.
		/// </summary>
		private const int
			STATE_PENDING = default(int),
			STATE_SUCCEEDED = 1,
			STATE_FAILED = 2;

		/// <summary>Inner disposable responsible to call Fail() on ourselves if the outer scope fails</summary>
		private readonly Disposable<TransactedDisposable<T>> m_box;

		/// <summary>Instance of T stored inside this object</summary>
		private readonly T m_value;

		/// <summary>Action that gets invoked if our disposable ends up flagged as committed.</summary>
		private readonly Action<T> m_onSuccess;

		/// <summary>Action that gets invoked if our disposed is flagged as Fail(), or not Commit()'ed if "assumeSuccess" is false.</summary>
		private readonly Action<T> m_onFailure;

		/// <summary>If true, this disposable will invoke the Commit() action if it is not Failed() explicitly.</summary>
		private readonly bool m_defaultToSuccess;

		/// <summary>State of the disposable</summary>
		private int m_state = 0;

		/// <summary>Create a new instance of a transacted disposable.</summary>
		/// <param name="value">Value wrapped by this disposable.</param>
		/// <param name="onSuccess">Action that will be run if this disposable is NOT Fail()'ed.</param>
		/// <param name="onFailure">Action that will be run it this disposable IS Fail()'ed.</param>
		/// <param name="assumeSuccessOnDispose">If true, the Commit() action will be run by default when the body of the using statement exits without calling Fail(). If false, then Fail() must be explicitly called otherwise the Failed() action will be run at the end of the using block.</param>
		public TransactedDisposable(T value, Action<T> onSuccess, Action<T> onFailure, bool assumeSuccessOnDispose = false)
		{
			Contract.NotNull(onSuccess, nameof(onSuccess));
			Contract.NotNull(onFailure, nameof(onFailure));

			m_value = value;
			m_onSuccess = onSuccess;
			m_onFailure = onFailure;
			m_defaultToSuccess = assumeSuccessOnDispose;
			// Disposal is routed through m_box, which holds this instance and calls
			// InnerDisposeCallback with it. Value and Disposed are read from the box too.
			m_box = new Disposable<TransactedDisposable<T>>(this, InnerDisposeCallback);
		}

		public T Value
		{
			get => m_box.Value.m_value;
		}

		public bool Disposed
		{
			get => m_box.Disposed;
		}

		public bool? State
		{
			get
			{
				int state = m_state;
				// null while pending, true after success and false after failure. A default chosen
				// at disposal shows up here as well.
				return state != STATE_PENDING ? state == STATE_SUCCEEDED : null;

			}
		}

		/// <summary>
		/// Only PENDING can move. Returns true if this call made the move or the state already
		/// equals the target, so repeating Commit or Fail is harmless, while asking for the
		/// opposite state returns false.
		/// </summary>
		private bool TryChangeState(int state)
		{
			int prevState = Interlocked.CompareExchange(ref m_state, state, STATE_PENDING);
			return prevState == STATE_PENDING || prevState == state;
		}

		/// <summary>Flag this transaction as a success. The Failed() action will not be invoked when this object gets disposed.</summary>
		/// <exception cref="InvalidOperationException">This method throws an <see cref="InvalidOperationException"/> if the object had previously been flagged as failed by a previous call to Fail().</exception>
		public void Commit()
		{
			// Throws only when the state is already FAILED; a second Commit passes silently.
			if (!TryChangeState(STATE_SUCCEEDED)) throw FailCannotCommitAlreadyCommitted();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailCannotCommitAlreadyCommitted()
		{
			return new InvalidOperationException("Cannot commit this object because it has already been failed by someone else");
		}

		/// <summary>Flag this transaction as a success. The Failed() action will not be invoked when this object gets disposed.</summary>
		/// <returns><c>false</c> if another thread had already failed; otherwise, <c>true</c> (if the transaction was already committed, or if we have successfully changed the state to "Commited" </returns>
		public bool TryCommit()
		{
			return TryChangeState(STATE_SUCCEEDED);
		}

		/// <summary>Flag this transaction as a failure. The Failed() action will be invoked when this object gets disposed.</summary>
		/// <exception cref="InvalidOperationException">This method throws an <see cref="InvalidOperationException"/> if the object had previously been flagged as committed by a previous call to Commit().</exception>
		public void Fail()
		{
			// Throws only when the state is already SUCCEEDED; a second Fail passes silently.
			if (!TryChangeState(STATE_FAILED)) throw FailCannotFailAlreadyCommitted();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailCannotFailAlreadyCommitted()
		{
			return new InvalidOperationException("Cannot fail this object because it has already been committed by someone else");
		}

		/// <summary>Flag this transaction as a failure. The Failed() action will be invoked when this object gets disposed.</summary>
		/// <returns><c>false</c> if another thread had already commited; otherwise, <c>true</c> (if the transaction was already failed, or if we have successfully changed the state to "Failed" </returns>
		public bool TryFail()
		{
			return TryChangeState(STATE_FAILED);
		}

		private static void InnerDisposeCallback(TransactedDisposable<T> self)
		{
			self.InternalDispose();
		}

		private void InternalDispose()
		{
			// We can dispose this object in either of 3 states
			// - Success: The outer scope has invoked Commit() or TryCommit(), and we run m_onSuccess()
			// - Failure: The outer scope has invoked Fail() or TryFail(), and we run m_onFailure();
			// - Default: The outer scope has not done anything yet, and we can flag ourselves as a default state of Success or Failed, depending on the value of m_defaultToSuccess. Then we call the appropriate callback.

			Interlocked.CompareExchange(ref m_state, m_defaultToSuccess ? STATE_SUCCEEDED : STATE_FAILED, STATE_PENDING);
			// The exchange above fills in the default only when nothing was chosen, so an explicit
			// Commit or Fail wins over m_defaultToSuccess. Re-reading m_state picks up whichever
			// value won a race with that exchange.
			switch (m_state)
			{
				case STATE_SUCCEEDED:
					// We where successful, let's go
					m_onSuccess(m_value);
					break;
				case STATE_FAILED:
					// Something happened and we need to rollback
					m_onFailure(m_value);
					break;
			}
		}

		public void Dispose()
		{
			// Disposing the box is what leads to InternalDispose and the success or failure
			// action.
			m_box.Dispose();
		}
	}

}
