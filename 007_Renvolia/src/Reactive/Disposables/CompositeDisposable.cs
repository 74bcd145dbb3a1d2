/*
 * Disposes a fixed group of disposables as one, at most once. The constructor keeps the passed
 * array itself rather than a copy. MergeWith and MergeAfter leave that array untouched and return
 * a new composite over a longer copy, with this instance's members first or the added disposable
 * first. Dispose keeps going when a member throws and rethrows afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Reactive.Disposables
{

	internal sealed class CompositeDisposable : IDisposable, IEnumerable<IDisposable>
	{
		private readonly IDisposable[] m_disposables;

		/// <summary>
		/// 0 until Dispose first runs, then 1; the compare-exchange lets only one caller dispose
		/// the members.
		/// </summary>
		private int m_disposed;

		public CompositeDisposable(params IDisposable[] disposables)
		{
			Contract.NotNull(disposables, nameof(disposables));
			m_disposables = disposables;
		}

		public IDisposable MergeWith(IDisposable disposable)
		{
			ThrowIfDisposed();
			var disposables = new IDisposable[m_disposables.Length + 1];
			m_disposables.CopyTo(disposables, 0);
			disposables[disposables.Length - 1] = disposable;
			return new CompositeDisposable(disposables);
		}

		public IDisposable MergeWith(CompositeDisposable tail)
		{
			ThrowIfDisposed();
			var disposables = new IDisposable[this.m_disposables.Length + tail.m_disposables.Length];
			this.m_disposables.CopyTo(disposables, 0);
			tail.m_disposables.CopyTo(disposables, this.m_disposables.Length);
			return new CompositeDisposable(disposables);
		}

		public IDisposable MergeAfter(IDisposable disposable)
		{
			ThrowIfDisposed();
			var disposables = new IDisposable[this.m_disposables.Length + 1];
			disposables[0] = disposable;
			this.m_disposables.CopyTo(disposables, 1);
			return new CompositeDisposable(disposables);
		}

		public void Dispose()
		{
			if (Interlocked.CompareExchange(ref m_disposed, 1, 0) == 0)
			{
				List<Exception> errors = null;
				// The copy keeps the members to dispose while the stored array is cleared to drop
				// its references; null slots are skipped.
				var disposables = m_disposables.ToArray();
				Array.Clear(m_disposables, 0, m_disposables.Length);
				foreach(var disposable in disposables)
				{
					if (disposable != null)
					{
						try
						{
							disposable.Dispose();
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (errors == null) errors = new List<Exception>();
							errors.Add(e);
						}
					}
				}

				// A single failure is rethrown as itself, several are wrapped in one
				// AggregateException; exceptions for which IsFatalError is true are not caught.
				if (errors != null)
				{
					if (errors.Count == 1) throw errors[0].PrepForRemoting();
					throw new AggregateException(errors);
				}
			}
		}

		private void ThrowIfDisposed()
		{
			if (m_disposed != 0) throw ThrowHelper.ObjectDisposedException(this);
		}

		public IEnumerator<IDisposable> GetEnumerator()
		{
			ThrowIfDisposed();
			return ((IEnumerable<IDisposable>)m_disposables).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

}
