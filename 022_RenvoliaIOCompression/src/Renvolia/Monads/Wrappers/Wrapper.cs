using System;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monads.Wrappers
{

	/// <summary>Builds and applies <see cref="IWrapper{TInner,TOuter}"/>s</summary>
	public static class Wrapper
	{

		/// <summary>Wrapper that calls <paramref name="wrap"/> on each value it wraps</summary>
		public static IWrapper<TInner, TOuter> Return<TInner, TOuter>(Func<TInner, TOuter> wrap)
		{
			Contract.NotNull(wrap, nameof(wrap));
			return new FuncWrapper<TInner, TOuter>(wrap);
		}

		/// <summary>Wraps <paramref name="inner"/> with <paramref name="wrapper"/></summary>
		public static TOuter Use<TInner, TOuter>(IWrapper<TInner, TOuter> wrapper, TInner inner)
		{
			Contract.NotNull(wrapper, nameof(wrapper));
			return wrapper.Use(inner);
		}

		/// <summary>Wrapper that applies <paramref name="inner"/> first, then <paramref name="outer"/> around its result</summary>
		public static IWrapper<T1, T3> ChainedWith<T1, T2, T3>(IWrapper<T2, T3> outer, IWrapper<T1, T2> inner)
		{
			Contract.NotNull(outer, nameof(outer));
			Contract.NotNull(inner, nameof(inner));
			return new FuncWrapper<T1, T3>((x) => outer.Use(inner.Use(x)));
		}

		/// <summary>Wrapper that runs <paramref name="filter"/> inside <paramref name="container"/>: the container wraps the value first, and the filter wraps the container</summary>
		public static IWrapper<T1, T3> Inside<T1, T2, T3>(IWrapper<T2, T3> filter, IWrapper<T1, T2> container)
		{
			return ChainedWith(filter, container);
		}

		private sealed class FuncWrapper<TInner, TOuter> : IWrapper<TInner, TOuter>
		{
			private readonly Func<TInner, TOuter> m_wrap;

			public FuncWrapper(Func<TInner, TOuter> wrap)
			{
				m_wrap = wrap;
			}

			public TOuter Use(TInner inner) => m_wrap(inner);
		}

	}

}
