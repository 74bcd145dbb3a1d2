namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Threading;

	public static class CancellationTokenSourceExtensions
	{
		/// <summary>Creates a new <see cref="CancellationTokenSource"/> that is already <see cref="CancellationTokenSource.Cancel()">cancelled</see></summary>
		/// <returns>A source on which <see cref="CancellationTokenSource.Token"/> property is already <see cref="CancellationToken.IsCancellationRequested">signaled</see></returns>
		public static CancellationTokenSource CreateAlreadyCancelledSource()
		{
			var cts = new CancellationTokenSource();
			cts.Cancel();
			return cts;
		}

		/// <summary>Create a new CancellationTokenSource if the reference is currently null or was previously cancelled</summary>
		/// <param name="source">Nullable reference to check</param>
		/// <returns>Existing or new source</returns>
		public static CancellationTokenSource GetOrCreateCancellationSource(ref CancellationTokenSource? source)
		{
			var cts = source;
			if (cts is not null)
			{
				// A live source is returned as is.
				if (!cts.IsCancellationRequested)
				{ // we have a valid, non-cancelled source, all good
					return cts;
				}

				// try to dispose this one
				if (ReferenceEquals(Interlocked.CompareExchange(ref source, null, cts), cts))
				{ // it may have been disposed just after we saw it
					// Only the thread whose compare-exchange cleared the field disposes the old
					// source.
					try
					{
						cts.Dispose();
					}
					catch (ObjectDisposedException)
					{ }
				}
			}

			// either the field was null, or we just cleared it while it was cancelled
			cts = new CancellationTokenSource();

			// Publish only into an empty field; if another thread got there first, its source wins
			// and this one is disposed unused.
			var other = Interlocked.CompareExchange(ref source, cts, null);
			if (other is null)
			{ // we are the first, so we win
				return cts;
			}

			// someone raced us and won, so we should use their source instead of the one we just allocated

			cts.Dispose();
			return other;
		}

		/// <summary>Cancel and re-create the CancellationTokenSource in the field, and return the new one</summary>
		/// <param name="source">Nullable reference that will be modified to a new CancellationTokenSource</param>
		/// <returns>CancellationTokenSource currently stored in the field</returns>
		public static CancellationTokenSource CreateNewCancellationSource(ref CancellationTokenSource? source)
		{
			// we need to exchange this CT source with a new one, so that people using GetOrCreateCancellationSource will get a new CT

			var other = source;
			// The compare-exchange makes this caller the sole owner of the old source, so it is
			// cancelled and disposed once here.
			if (other is not null && ReferenceEquals(Interlocked.CompareExchange(ref source, null, other), other))
			{
				//note: after this, we should be the only one who have access to the previous token, so we will be able to cancel it
				SafeCancelAndDispose(other);
			}

			var cts = new CancellationTokenSource();
			// If another thread already installed a source, ours is disposed and the field's value
			// is returned.
			if (Interlocked.CompareExchange(ref source, cts, null) != null)
			{ // race!
				cts.Dispose(); // never expose it
			}
			// May be a source created by another thread.
			return source;
		}

		/// <summary>Cancel and dispose the CancellationTokenSource in the field, and clear the field</summary>
		/// <param name="source">Nullable reference that will be set to null</param>
		public static void CancelAndDeleteCancellationSource(ref CancellationTokenSource? source)
		{
			// The exchange gives this caller sole ownership of the removed source.
			CancellationTokenSource? cts = Interlocked.Exchange(ref source, null);
			if (cts is not null)
			{
				if (!cts.IsCancellationRequested)
				{
					try
					{
						cts.Cancel();
					} catch (ObjectDisposedException)
					{ }
				}
				cts.Dispose();
			}
		}

		/// <summary>Cancel the token source, if it exists and is not currently cancelled. This call will never fail, even if the source has already been disposed or the objects that it holds has been.</summary>
		/// <remarks><see cref="CancellationTokenSource.Cancel()"/></remarks>
		public static void SafeCancel(this CancellationTokenSource? source)
		{
			if (source is not null && !source.IsCancellationRequested)
			{
				try
				{
					source.Cancel();
				}
				catch (ObjectDisposedException)
				{ }
			}
		}

		/// <summary>Cancel the token source, if it exists and is not currently cancelled. This call will never fail, even if the source has already been disposed or the objects that it holds has been.</summary>
		public static bool TryCancel(this CancellationTokenSource? source)
		{
			if (source is not null && !source.IsCancellationRequested)
			{
				try
				{
					source.Cancel();
					return true;
				}
				catch (ObjectDisposedException)
				{ }
			}

			return false;
		}

		/// <summary>Cancel and dispose the token source, if it exists and is not currently cancelled. This call will never fail, even if the source has already been disposed or the objects that it holds has been.</summary>
		/// <remarks><see cref="CancellationTokenSource.Cancel()"/></remarks>
		public static void SafeCancelAndDispose(this CancellationTokenSource? source)
		{
			if (source is not null)
			{
				if (!source.IsCancellationRequested)
				{
					try
					{
						source.Cancel();
					}
					catch (ObjectDisposedException)
					{ }
				}
				source.Dispose();
			}
		}


		/// <summary>Cancel the token source, if it exists and is not currently cancelled. This call will never fail, even if the source has already been disposed or the objects that it holds has been.</summary>
		/// <remarks><see cref="CancellationTokenSource.Cancel()"/></remarks>
		public static void SafeCancelDefered(this CancellationTokenSource? source)
		{
			if (source is not null)
			{
				// Cancel runs on a thread pool worker, so callbacks registered on the token do not
				// run on the calling thread.
				ThreadPool.QueueUserWorkItem((state) => SafeCancel((CancellationTokenSource?) state), source);
			}
		}

		/// <summary>Cancel and dispose the token source, if it exists and is not currently cancelled. This call will never fail, even if the source has already been disposed or the objects that it holds has been.</summary>
		/// <remarks><see cref="CancellationTokenSource.Cancel()"/></remarks>
		public static void SafeCancelAndDisposeDefered(this CancellationTokenSource? source)
		{
			if (source is not null)
			{
				ThreadPool.QueueUserWorkItem((state) => SafeCancelAndDispose((CancellationTokenSource?) state), source);
			}
		}

		/// <summary>
		/// The token is passed by ref because an open-instance delegate over a struct method takes
		/// its this argument by reference.
		/// </summary>
		private delegate CancellationTokenRegistration RegisterWithoutECDelegate(ref CancellationToken ct, Action<object?> callback, object? state);

		private static RegisterWithoutECDelegate GetRegisterWithoutECDelegate()
		{
			try
			{ // BCL
				// Binds a non-public CancellationToken method by name; if it is missing or binding
				// fails, the public Register is used, which captures the execution context.
				var mi = typeof(CancellationToken).GetMethod("InternalRegisterWithoutEC", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Action<object>), typeof(object) }, null);
				if (mi != null) return (RegisterWithoutECDelegate) Delegate.CreateDelegate(typeof(RegisterWithoutECDelegate), null, mi);
			}
			catch { }
			// fallback
			return (ref CancellationToken token, Action<object?> callback, object? state) => token.Register(callback, state);
		}

		/// <summary>
		/// Resolved once per process.
		/// </summary>
		private static readonly RegisterWithoutECDelegate RegisterWithoutECHandler = GetRegisterWithoutECDelegate();

		/// <summary>Optimized version of the <see cref="CancellationToken.Register(Action{object}, object)"/> that will avoid capturing the execution context.</summary>
		/// <remarks>WARNING: You *MUST* be sure that the content of the callback will *NOT* leak anything like the security context or similar sensitive things.</remarks>

		public static CancellationTokenRegistration RegisterWithoutEC(this CancellationToken ct, Action<object?> callback, object? state)
		{
			return RegisterWithoutECHandler(ref ct, callback, state);
		}

	}
}
