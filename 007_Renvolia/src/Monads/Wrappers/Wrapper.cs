namespace Renvolia.Monads.Wrappers
{
	using System;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Creates and combines <see cref="IWrapper{TInner,TOuter}"/></summary>
	public static class Wrapper
	{

		/// <summary>Wrapper that calls a function</summary>
		private sealed class FuncWrapper<TInner, TOuter> : IWrapper<TInner, TOuter>
		{
			private readonly Func<TInner, TOuter> m_wrap;

			public FuncWrapper(Func<TInner, TOuter> wrap)
			{
				m_wrap = wrap;
			}

			public TOuter Wrap(TInner inner) => m_wrap(inner);
		}

		/// <summary>Returns a wrapper that calls <paramref name="wrap"/> on each inner object</summary>
		public static IWrapper<TInner, TOuter> Return<TInner, TOuter>(Func<TInner, TOuter> wrap)
		{
			Contract.NotNull(wrap);
			return new FuncWrapper<TInner, TOuter>(wrap);
		}

		/// <summary>Wraps an inner object</summary>
		public static TOuter Use<TInner, TOuter>(IWrapper<TInner, TOuter> wrapper, TInner inner)
		{
			Contract.NotNull(wrapper);
			return wrapper.Wrap(inner);
		}

		/// <summary>Returns a wrapper that applies <paramref name="first"/>, then <paramref name="second"/> on its result</summary>
		public static IWrapper<TInner, TOuter> ChainedWith<TInner, TMiddle, TOuter>(IWrapper<TMiddle, TOuter> second, IWrapper<TInner, TMiddle> first)
		{
			Contract.NotNull(second);
			Contract.NotNull(first);
			return new FuncWrapper<TInner, TOuter>(inner => second.Wrap(first.Wrap(inner)));
		}

		/// <summary>Returns a wrapper that applies <paramref name="outer"/> inside of <paramref name="inner"/>: the object is wrapped by <paramref name="inner"/> first</summary>
		public static IWrapper<TInner, TOuter> Inside<TInner, TMiddle, TOuter>(IWrapper<TMiddle, TOuter> outer, IWrapper<TInner, TMiddle> inner)
		{
			return ChainedWith(outer, inner);
		}

	}

}
