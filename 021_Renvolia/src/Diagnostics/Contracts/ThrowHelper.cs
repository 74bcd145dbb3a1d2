/*
 * Creates the standard .NET argument, operation, format, disposal and cancellation exceptions in
 * one place. One group returns the exception for the caller's own throw statement, and the other
 * group throws it. ThrowArgumentException and ThrowObjectDisposedException call the returning
 * factories, so they get the same message fallbacks. Messages with arguments go through the
 * private Format helper.
 */
namespace Renvolia.Diagnostics.Contracts
{
	using System;
	using System.Globalization;
	using System.Runtime.CompilerServices;

	/// <summary>Builds the exceptions that callers throw, out of line so that the calling methods stay small.</summary>
	/// <remarks>
	/// The methods named after an exception return it, for the caller to throw (<c>throw ThrowHelper.InvalidOperationException("...")</c>);
	/// the methods named Throw... throw it themselves. A message with arguments is a composite format string.
	/// </remarks>
	public static class ThrowHelper
	{

		#region Exceptions...

		/// <summary>
		/// NoInlining stops the JIT from copying these bodies, with their constructor calls and
		/// message strings, back into each caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ArgumentException ArgumentException(string paramName, string message)
		{
			// The parameter name comes first, the reverse of the ArgumentException constructor; a
			// null message is replaced by a generic text so the exception always carries one.
			return new ArgumentException(message ?? "Value does not fall within the expected range.", paramName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ArgumentException ArgumentInvalidOffLen()
		{
			// It carries no parameter name; the message covers offset, length and count together.
			return new ArgumentException("Offset and length were out of bounds for the array or count is greater than the number of elements from index to the end of the source collection.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ArgumentNullException ArgumentNullException(string paramName)
		{
			return new ArgumentNullException(paramName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ArgumentOutOfRangeException ArgumentOutOfRangeException(string paramName)
		{
			return new ArgumentOutOfRangeException(paramName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ArgumentOutOfRangeException ArgumentOutOfRangeException(string paramName, object actualValue, string message)
		{
			return new ArgumentOutOfRangeException(paramName, actualValue, message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ArgumentOutOfRangeException ArgumentOutOfRangeNeedNonNegNum(string paramName)
		{
			return new ArgumentOutOfRangeException(paramName, "Non-negative number required.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static InvalidOperationException InvalidOperationException(string message, params object[] args)
		{
			// With no arguments the message is kept as written, so braces in it are not parsed.
			return new InvalidOperationException(Format(message, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static InvalidOperationException InvalidOperationNoElements()
		{
			return new InvalidOperationException("Sequence contains no elements.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NotSupportedException NotSupportedException(string message)
		{
			return new NotSupportedException(message);
		}

		/// <summary>Returns the exception for an object used after it was disposed.</summary>
		/// <param name="disposed">The disposed object, or its type.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ObjectDisposedException ObjectDisposedException(object disposed, string message = null)
		{
			// A Type gives its own name, any other object gives its runtime type's name, and null
			// gives a null name; for example, typeof(Stream) gives "Stream" and a FileStream
			// instance gives "FileStream".
			var name = (disposed as Type ?? disposed?.GetType())?.Name;
			// Without a message the one-argument constructor is used, which keeps the framework's
			// default text.
			return message == null ? new ObjectDisposedException(name) : new ObjectDisposedException(name, message);
		}

		#endregion

		#region Throw...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowArgumentException(string paramName, string message = null)
		{
			// Going through the factory gives a null message the same generic fallback.
			throw ArgumentException(paramName, message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowArgumentNullException(string paramName)
		{
			throw new ArgumentNullException(paramName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowArgumentOutOfRangeException(string paramName, string message = null)
		{
			// A null message selects the constructor without one, so the exception has the
			// framework's default text and not a null message.
			throw message == null ? new ArgumentOutOfRangeException(paramName) : new ArgumentOutOfRangeException(paramName, message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowArgumentOutOfRangeException(string paramName, object actualValue, string message)
		{
			throw new ArgumentOutOfRangeException(paramName, actualValue, message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowArgumentOutOfRangeIndex(int index)
		{
			// The parameter name is always "index", and the rejected value is attached to the
			// exception.
			throw new ArgumentOutOfRangeException(nameof(index), index, "Index was out of range. Must be non-negative and less than the size of the collection.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowFormatException(string message, params object[] args)
		{
			throw new FormatException(Format(message, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowInvalidOperationException(string message, params object[] args)
		{
			throw new InvalidOperationException(Format(message, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowNotSupportedReadOnlyCollection()
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		/// <param name="disposed">The disposed object, or its type.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowObjectDisposedException<TDisposed>(TDisposed disposed, string message = null, params object[] args)
		{
			// When disposed is null this falls back to typeof(TDisposed), so a null reference
			// still names its static type; the resulting Type then takes the Type branch of
			// ObjectDisposedException. The message is formatted only when it is not null.
			throw ObjectDisposedException(disposed as Type ?? disposed?.GetType() ?? typeof(TDisposed), message == null ? null : Format(message, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ThrowOperationCanceledException(string message, params object[] args)
		{
			throw new OperationCanceledException(Format(message, args));
		}

		#endregion

		private static string Format(string message, object[] args)
		{
			// With arguments the message must be a valid composite format string, or string.Format
			// throws a FormatException; for example, "Key {0} missing" with 42 gives "Key 42
			// missing".
			return args == null || args.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, args);
		}

	}

}
