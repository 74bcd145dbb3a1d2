namespace Renvolia.Collections
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Threading;

	/// <summary>Helper methods for updating immutable reference types</summary>
	public static class ImmutableHelpers
	{

		/// <summary>Replaces a variable with an immutable copy, using interlocked operations</summary>
		/// <typeparam name="TImmutable">Type of the immutable value</typeparam>
		/// <param name="root">Reference to the variable containing the current value</param>
		/// <param name="update">Method used to compute the next value begin published</param>
		public static void Publish<TImmutable>(ref TImmutable root, Func<TImmutable, TImmutable> update)
			where TImmutable : class
		{
			var sw = new SpinWait();
			while (true)
			{
				// Root is read afresh on every attempt. Update may run several times when other
				// threads publish first, so it must not have side effects.
				var prev = root;
				var next = update(prev);
				// Returning the same instance means there is nothing to change, and the loop exits
				// without writing.
				if (ReferenceEquals(prev, next)) break;
				// The swap only succeeds if root still holds prev. Otherwise another thread has
				// published first, and the update is recomputed on the newer value.
				if (ReferenceEquals(prev, Interlocked.CompareExchange(ref root, next, prev))) break;
				// SpinWait backs off more and more as the contention lasts.
				sw.SpinOnce();
			}
		}

		/// <summary>Replaces a variable with an immutable copy, using interlocked operations</summary>
		/// <typeparam name="TImmutable">Type of the immutable value</typeparam>
		/// <param name="root">Reference to the variable containing the current value</param>
		/// <param name="ct">Token used to cancel the transaction</param>
		/// <param name="update">Method used to compute the next value begin published</param>
		public static void Publish<TImmutable>(ref TImmutable root, CancellationToken ct, Func<TImmutable, TImmutable> update)
			where TImmutable : class
		{
			var sw = new SpinWait();
			// Cancellation is only checked between attempts, so an update that is already running
			// is allowed to finish.
			while(!ct.IsCancellationRequested)
			{
				var prev = root;
				var next = update(prev);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(prev, Interlocked.CompareExchange(ref root, next, prev))) break;
				sw.SpinOnce();
			}
			// This throws whenever the token is cancelled by now, even if the swap above has
			// already published the new value.
			ct.ThrowIfCancellationRequested();
		}

		/// <summary>Replaces a variable with an immutable copy, using interlocked operations</summary>
		/// <typeparam name="TImmutable">Type of the immutable value</typeparam>
		/// <typeparam name="T0">Type of the custom argument passed to <paramref name="update"/></typeparam>
		/// <param name="root">Reference to the variable containing the current value</param>
		/// <param name="update">Method used to compute the next value begin published</param>
		/// <param name="arg0">Custom argument passed to <paramref name="update"/></param>
		public static void Publish<TImmutable, T0>(ref TImmutable root, Func<TImmutable, T0, TImmutable> update, T0 arg0)
			where TImmutable : class
		{
			var sw = new SpinWait();
			while(true)
			{
				var prev = root;
				// Passing arg0 through lets the caller give a lambda that does not need to capture
				// it.
				var next = update(prev, arg0);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(prev, Interlocked.CompareExchange(ref root, next, prev))) break;
				sw.SpinOnce();
			}
		}

		/// <summary>Replaces a variable with an immutable copy, using interlocked operations</summary>
		/// <typeparam name="TImmutable">Type of the immutable value</typeparam>
		/// <typeparam name="T0">Type of the custom argument passed to <paramref name="update"/></typeparam>
		/// <param name="root">Reference to the variable containing the current value</param>
		/// <param name="ct">Token used to cancel the transaction</param>
		/// <param name="update">Method used to compute the next value begin published</param>
		/// <param name="arg0">Custom argument passed to <paramref name="update"/></param>
		public static void Publish<TImmutable, T0>(ref TImmutable root, CancellationToken ct, Func<TImmutable, T0, TImmutable> update, T0 arg0)
			where TImmutable : class
		{
			var sw = new SpinWait();
			while (!ct.IsCancellationRequested)
			{
				var prev = root;
				var next = update(prev, arg0);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(prev, Interlocked.CompareExchange(ref root, next, prev))) break;
				sw.SpinOnce();
			}
			ct.ThrowIfCancellationRequested();
		}

		/// <summary>Replaces a variable with an immutable copy, using interlocked operations</summary>
		/// <typeparam name="TImmutable">Type of the immutable value</typeparam>
		/// <typeparam name="T0">Type of the custom argument passed to <paramref name="update"/></typeparam>
		/// <typeparam name="T1">Type of the second custom argument passed to <paramref name="update"/></typeparam>
		/// <param name="root">Reference to the variable containing the current value</param>
		/// <param name="update">Method used to compute the next value begin published</param>
		/// <param name="arg0">First custom argument passed to <paramref name="update"/></param>
		/// <param name="arg1">Second custom argument passed to <paramref name="update"/></param>
		public static void Publish<TImmutable, T0, T1>(ref TImmutable root, Func<TImmutable, T0, T1, TImmutable> update, T0 arg0, T1 arg1)
			where TImmutable : class
		{
			var sw = new SpinWait();
			while (true)
			{
				var prev = root;
				// Same loop as the other overloads, with two arguments passed through to update.
				var next = update(prev, arg0, arg1);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(prev, Interlocked.CompareExchange(ref root, next, prev))) break;
				sw.SpinOnce();
			}
		}

		/// <summary>Replaces a variable with an immutable copy, using interlocked operations</summary>
		/// <typeparam name="TImmutable">Type of the immutable value</typeparam>
		/// <typeparam name="T0">Type of the custom argument passed to <paramref name="update"/></typeparam>
		/// <typeparam name="T1">Type of the second custom argument passed to <paramref name="update"/></typeparam>
		/// <param name="root">Reference to the variable containing the current value</param>
		/// <param name="ct">Token used to cancel the transaction</param>
		/// <param name="update">Method used to compute the next value begin published</param>
		/// <param name="arg0">First custom argument passed to <paramref name="update"/></param>
		/// <param name="arg1">Second custom argument passed to <paramref name="update"/></param>
		public static void Publish<TImmutable, T0, T1>(ref TImmutable root, CancellationToken ct, Func<TImmutable, T0, T1, TImmutable> update, T0 arg0, T1 arg1)
			where TImmutable : class
		{
			var sw = new SpinWait();
			while (!ct.IsCancellationRequested)
			{
				var prev = root;
				var next = update(prev, arg0, arg1);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(prev, Interlocked.CompareExchange(ref root, next, prev))) break;
				sw.SpinOnce();
			}
			ct.ThrowIfCancellationRequested();
		}

		/// <summary>Updates an immutable dictionary with a single value</summary>
		/// <typeparam name="TKey">Type of the keys</typeparam>
		/// <typeparam name="TValue">Type of the values</typeparam>
		/// <param name="root">Reference to the variable containing the dictionary to update</param>
		/// <param name="key">Key of the entry to update</param>
		/// <param name="value">New value of the entry</param>
		/// <param name="ct">Optional token to allow the transaction to be cancelled</param>
		/// <remarks>For example, <c>MyFunc(ref m_cache, x, v)</c> can safely be called concurrently</remarks>
		public static void SetItem<TKey, TValue>(ref ImmutableDictionary<TKey, TValue> root, TKey key, TValue value, CancellationToken ct = default)
		{
			var sw = new SpinWait();
			while (!ct.IsCancellationRequested)
			{
				var original = root;
				var prev = original ?? ImmutableDictionary<TKey, TValue>.Empty;
				// SetItem returns the same dictionary when the key already holds an equal value,
				// so no write happens.
				var next = prev.SetItem(key, value);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(original, Interlocked.CompareExchange(ref root, next, original))) break;
				sw.SpinOnce();
			}
			ct.ThrowIfCancellationRequested();
		}

		/// <summary>Updates an immutable dictionary with a single value</summary>
		/// <typeparam name="TKey">Type of the keys</typeparam>
		/// <typeparam name="TValue">Type of the values</typeparam>
		/// <param name="root">Reference to the variable containing the dictionary to update</param>
		/// <param name="values">Sequence of entries to update</param>
		/// <param name="ct">Optional token to allow the transaction to be cancelled</param>
		/// <remarks>For example, <c>MyFunc(ref m_cache, x, v)</c> can safely be called concurrently</remarks>
		public static void SetItems<TKey, TValue>(ref ImmutableDictionary<TKey, TValue> root, ICollection<KeyValuePair<TKey, TValue> > values, CancellationToken ct = default)
		{
			var sw = new SpinWait();
			while (!ct.IsCancellationRequested)
			{
				var original = root;
				var prev = original ?? ImmutableDictionary<TKey, TValue>.Empty;
				// SetItems likewise returns the same instance when no entry changes.
				var next = prev.SetItems(values);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(original, Interlocked.CompareExchange(ref root, next, original))) break;
				sw.SpinOnce();
			}
			ct.ThrowIfCancellationRequested();
		}

		/// <summary>Removes an entry from an immutable dictionary that is stored in a variable</summary>
		/// <typeparam name="TKey">Type of the keys</typeparam>
		/// <typeparam name="TValue">Type of the values</typeparam>
		/// <param name="root">Reference to the variable containing the dictionary to update</param>
		/// <param name="key">Key of the entry to remove</param>
		/// <param name="ct">Optional token to allow the transaction to be cancelled</param>
		/// <remarks>For example, <c>MyFunc(ref m_cache, x, v)</c> can safely be called concurrently</remarks>
		public static void Remove<TKey, TValue>(ref ImmutableDictionary<TKey, TValue> root, TKey key, CancellationToken ct = default)
		{
			var sw = new SpinWait();
			while (!ct.IsCancellationRequested)
			{
				var prev = root ?? ImmutableDictionary<TKey, TValue>.Empty;
				// Removing a key that is not there returns the same dictionary, and the call ends
				// without writing.
				var next = prev.Remove(key);
				if (ReferenceEquals(prev, next)) break;
				if (ReferenceEquals(prev, Interlocked.CompareExchange(ref root, next, prev))) break;
				sw.SpinOnce();
			}
			ct.ThrowIfCancellationRequested();
		}

	}
}
