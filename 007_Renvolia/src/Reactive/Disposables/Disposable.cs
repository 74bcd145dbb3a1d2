using System;
using System.Linq;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Reactive.Disposables
{
	public static class Disposable
	{
		/// <summary>Create an <see cref="IDisposable"/> object that invokes the specified action when disposed.</summary>
		/// <param name="action">Action to run during the first call to <see cref="IDisposable.Dispose"/>. The action is guaranteed to be run at most once.</param>
		/// <returns>The disposable object that runs the given action upon disposal.</returns>
		public static IDisposable Create(Action action)
		{
			return new AnonymousDisposable(action);
		}

		public static IDisposable<T> Create<T>(T value, Action<T> action)
		{
			return new Disposable<T>(value, action);
		}

		public static IDisposable<T> Create<T>(T value, Action<T, object> action, object state)
		{
			return new Disposable<T>(value, action, state);
		}

		///<summary>Returns an <see cref="IDisposable{T}"/> that does nothing when disposed, and on whose <see cref="IDisposable{T}.Value"/> property will return the wrapped value. This serves as a "box" class to return an resource that does not offer a public Dispose(), but that can be disposed from some other way.</summary>
		public static Disposable<T> Wrap<T>(T value)
		{
			return new Disposable<T>(value, false);
		}

		public static Disposable<T> PreventDisposition<T>(T disposable) where T : IDisposable
		{
			return new Disposable<T>(disposable, true);
		}

		/// <summary>
		/// A new instance per call; disposing it does nothing.
		/// </summary>
		public static IDisposable Empty()
		{
			return new NullDisposable();
		}

		public static IDisposable SelfOrNothing(this IDisposable self)
		{
			// Lets callers dispose a possibly-null handle unconditionally.
			if (self == null) return new NullDisposable();
			return self;
		}

		public static IDisposable Merge(params IDisposable[] disposables)
		{
			Contract.NotNull(disposables, nameof(disposables));
			// The array is kept as given, not copied, and null entries are skipped at disposal.
			if (disposables.Length == 0) return new NullDisposable();
			return new CompositeDisposable(disposables);
		}

		public static IDisposable Merge(params Action[] actions)
		{
			Contract.NotNull(actions, nameof(actions));
			if (actions.Length == 0) return new NullDisposable();
			// Each action is wrapped so it runs at most once.
			var disposables = new IDisposable[actions.Length];
			for (int i = 0; i < actions.Length; i++)
			{
				disposables[i] = new AnonymousDisposable(actions[i]);
			}
			return new CompositeDisposable(disposables);
		}

		/// <summary>
		/// Flattens composites instead of nesting them, keeping left before right in disposal
		/// order: [a,b] with c gives [a,b,c], and a with [b,c] gives [a,b,c]. Throws if the
		/// composite being extended is already disposed.
		/// </summary>
		public static IDisposable MergeWith(this IDisposable left, IDisposable right)
		{
			Contract.NotNull(left, nameof(left));
			Contract.NotNull(right, nameof(right));

			var composite = left as CompositeDisposable;
			var rightComposite = right as CompositeDisposable;

			if (composite != null)
			{
				return rightComposite != null
					? composite.MergeWith(rightComposite)
					: composite.MergeWith(right);
			}
			else if (rightComposite != null)
			{
				return rightComposite.MergeAfter(left);
			}

			return new CompositeDisposable(left, right);
		}

	}

}
