/*
 * Wraps an action as an IDisposable; Interlocked.Exchange clears the field atomically, so repeated
 * or concurrent Dispose calls run it once.
 */
using System;
using System.Threading;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Reactive.Disposables
{

	internal sealed class AnonymousDisposable : IDisposable
	{
		private Action m_onDispose;

		public AnonymousDisposable(Action onDispose)
		{
			Contract.NotNull(onDispose, nameof(onDispose));
			m_onDispose = onDispose;
		}

		public void Dispose()
		{
			Interlocked.Exchange(ref m_onDispose, null)?.Invoke();
		}
	}

}
