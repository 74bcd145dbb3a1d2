using System;
using System.Threading;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Reactive.Disposables
{

	/// <summary>Box around a value, that runs an action on this value the first time it is disposed (see <see cref="Disposable"/>)</summary>
	public sealed class Disposable<T> : IDisposable<T>
	{
		private readonly T m_value;
		private readonly Action<T> m_action;
		private readonly Action<T, object> m_actionWithState;
		private readonly object m_state;
		/// <summary>True if the value itself is disposed, when it is <see cref="IDisposable"/> and no action is given</summary>
		private readonly bool m_disposeValue;
		private int m_disposed;

		public Disposable(T value, Action<T> action)
		{
			Contract.NotNull(action, nameof(action));
			m_value = value;
			m_action = action;
		}

		public Disposable(T value, Action<T, object> action, object state)
		{
			Contract.NotNull(action, nameof(action));
			m_value = value;
			m_actionWithState = action;
			m_state = state;
		}

		/// <param name="preventDisposition">If false, disposing this box also disposes the value when it is <see cref="IDisposable"/>.</param>
		public Disposable(T value, bool preventDisposition)
		{
			m_value = value;
			m_disposeValue = !preventDisposition;
		}

		public T Value => m_value;

		public bool Disposed => Volatile.Read(ref m_disposed) != 0;

		public void Dispose()
		{
			// only the first call runs the action
			if (Interlocked.Exchange(ref m_disposed, 1) != 0) return;
			if (m_action != null) m_action(m_value);
			else if (m_actionWithState != null) m_actionWithState(m_value, m_state);
			else if (m_disposeValue) (m_value as IDisposable)?.Dispose();
		}
	}

}
