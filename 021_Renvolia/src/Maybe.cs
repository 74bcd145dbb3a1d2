namespace Renvolia
{
	using System;
	using System.Runtime.ExceptionServices;

	/// <summary>The outcome of a computation that may give a value, nothing, or an error</summary>
	public readonly struct Maybe<T>
	{
		/// <summary>No value, and no error</summary>
		public static readonly Maybe<T> Nothing = default(Maybe<T>);

		private readonly T m_value;
		private readonly bool m_hasValue;
		private readonly ExceptionDispatchInfo m_error;

		internal Maybe(T value, bool hasValue, ExceptionDispatchInfo error)
		{
			m_value = value;
			m_hasValue = hasValue;
			m_error = error;
		}

		/// <summary>A value</summary>
		public Maybe(T value)
			: this(value, true, null)
		{ }

		/// <summary>An error</summary>
		public static Maybe<T> Failure(Exception error) => new Maybe<T>(default(T), false, ExceptionDispatchInfo.Capture(error));

		public bool HasValue => m_hasValue;

		/// <summary>Neither a value nor an error</summary>
		public bool IsEmpty => !m_hasValue && m_error == null;

		public bool Failed => m_error != null;

		/// <summary>The value; the error is thrown again if there is one</summary>
		public T Value
		{
			get
			{
				m_error?.Throw();
				if (!m_hasValue) throw new InvalidOperationException("This computation gave no value");
				return m_value;
			}
		}
	}

	/// <summary>Factories of <see cref="Maybe{T}"/></summary>
	public static class Maybe
	{
		public static Maybe<T> Return<T>(T value) => new Maybe<T>(value, true, null);

		public static Maybe<T> Nothing<T>() => Maybe<T>.Nothing;

		/// <summary>The error, kept with its stack trace to be thrown again where it is read</summary>
		public static Maybe<T> Error<T>(ExceptionDispatchInfo error) => new Maybe<T>(default(T), false, error);
	}

}
