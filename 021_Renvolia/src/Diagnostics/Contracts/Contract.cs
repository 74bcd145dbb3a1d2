/*
 * Holds guard methods that check arguments and throw the standard argument exceptions, and
 * assertion methods that throw ContractException. Each public check tests its condition and, when
 * it fails, throws the exception built by one of the Fail factory methods. The NoInlining
 * factories keep exception construction out of the checking methods. Callers usually give no
 * parameter name: CallerArgumentExpression fills it with the source text of the argument, so a
 * failed check names, for example, "buffer" or "count + 1".
 */
namespace Renvolia.Diagnostics.Contracts
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;

	/// <summary>Checks of arguments and assertions.</summary>
	/// <remarks>
	/// A failed argument check throws an <see cref="ArgumentNullException"/>, <see cref="ArgumentOutOfRangeException"/> or <see cref="ArgumentException"/> with the caller's parameter name
	/// (the text of the argument when the caller gives no name). A failed assertion, precondition or postcondition throws a <see cref="ContractException"/>.
	/// </remarks>
	[DebuggerNonUserCode]
	public static class Contract
	{

		/// <summary>Whether the code runs under unit tests. Always false: the licence check that reads it stays in force under tests too, and nothing may turn it on.</summary>
		public static bool IsUnitTesting => false;

		#region Null and empty...

		/// <remarks>Also called as an extension method: <c>value.NotNull(nameof(value))</c>.</remarks>
		public static void NotNull<TValue>(this TValue value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
			where TValue : class
		{
			if (value == null) throw FailArgumentNull(parameterName, message);
		}

		/// <summary>Same as <see cref="NotNull{TValue}"/>, for a type that may be a struct (which is never null).</summary>
		public static void NotNullAllowStructs<TValue>(TValue value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
		{
			// With an unconstrained TValue, a non-nullable struct is never null, so the check
			// never throws for it. A Nullable<T> with no value does compare equal to null and
			// throws.
			if (value == null) throw FailArgumentNull(parameterName, message);
		}

		/// <summary>Checks the value given to a property setter, and returns it.</summary>
		public static TValue ValueNotNull<TValue>(TValue value)
			where TValue : class
		{
			// The name reported is always "value", the name of a setter's implicit parameter,
			// because there is no CallerArgumentExpression here.
			return value ?? throw FailArgumentNull(nameof(value));
		}

		public static unsafe void PointerNotNull(void* pointer, [CallerArgumentExpression("pointer")] string parameterName = null, string message = null)
		{
			if (pointer == null) throw FailArgumentNull(parameterName, message);
		}

		public static void NotNullOrEmpty(string value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
		{
			if (value == null) throw FailArgumentNull(parameterName, message);
			// The checks run in order: null gives ArgumentNullException, and only a non-null,
			// zero-length string gives ArgumentException.
			if (value.Length == 0) throw FailArgumentEmpty(parameterName, message);
		}

		public static void NotNullOrEmpty<TElement>(TElement[] value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
		{
			if (value == null) throw FailArgumentNull(parameterName, message);
			if (value.Length == 0) throw FailArgumentEmpty(parameterName, message);
		}

		public static void NotNullOrEmpty<TElement>(ICollection<TElement> value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
		{
			if (value == null) throw FailArgumentNull(parameterName, message);
			if (value.Count == 0) throw FailArgumentEmpty(parameterName, message);
		}

		public static void NotNullOrEmpty(Slice value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
		{
			// IsNull is tested before Count, so a null Slice reports ArgumentNullException rather
			// than emptiness.
			if (value.IsNull) throw FailArgumentNull(parameterName, message);
			if (value.Count == 0) throw FailArgumentEmpty(parameterName, message);
		}

		public static void NotNullOrWhiteSpace(string value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
		{
			if (value == null) throw FailArgumentNull(parameterName, message);
			// A non-null string such as "   " reaches this line and gets its own default text
			// instead of the one from FailArgumentEmpty.
			if (string.IsNullOrWhiteSpace(value)) throw FailArgumentEmpty(parameterName, message ?? "Value cannot be empty or only white spaces.");
		}

		#endregion

		#region Ranges...

		/// <summary>Checks that the value is not negative: zero (the type's default value) passes, as callers that accept an empty count or offset expect.</summary>
		public static void Positive<TValue>(TValue value, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
			where TValue : IComparable<TValue>
		{
			if (value.CompareTo(default(TValue)) < 0) throw FailArgumentOutOfRange(parameterName, value, message ?? "Value cannot be negative.");
		}

		public static void LessThan<TValue>(TValue value, TValue threshold, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
			where TValue : IComparable<TValue>
		{
			// The bound is strict. LessThan(5, 5) throws, while LessOrEqual(5, 5) on the next
			// check passes.
			if (value.CompareTo(threshold) >= 0) throw FailArgumentOutOfRange(parameterName, value, message ?? $"Value must be less than {threshold}.");
		}

		public static void LessOrEqual<TValue>(TValue value, TValue threshold, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
			where TValue : IComparable<TValue>
		{
			if (value.CompareTo(threshold) > 0) throw FailArgumentOutOfRange(parameterName, value, message ?? $"Value must be less than or equal to {threshold}.");
		}

		public static void GreaterThan<TValue>(TValue value, TValue threshold, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
			where TValue : IComparable<TValue>
		{
			// The bound is strict. GreaterThan(0, 0) throws, which makes this the check for values
			// that must be above zero, unlike Positive.
			if (value.CompareTo(threshold) <= 0) throw FailArgumentOutOfRange(parameterName, value, message ?? $"Value must be greater than {threshold}.");
		}

		public static void GreaterOrEqual<TValue>(TValue value, TValue threshold, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
			where TValue : IComparable<TValue>
		{
			if (value.CompareTo(threshold) < 0) throw FailArgumentOutOfRange(parameterName, value, message ?? $"Value must be greater than or equal to {threshold}.");
		}

		/// <summary>Checks that <paramref name="minimum"/> &lt;= <paramref name="value"/> &lt;= <paramref name="maximum"/>.</summary>
		public static void Between<TValue>(TValue value, TValue minimum, TValue maximum, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
			where TValue : IComparable<TValue>
		{
			// Both ends are inclusive. If minimum is greater than maximum, every value fails one
			// of the two comparisons and throws.
			if (value.CompareTo(minimum) < 0 || value.CompareTo(maximum) > 0) throw FailArgumentOutOfRange(parameterName, value, message ?? $"Value must be between {minimum} and {maximum}.");
		}

		public static void NotEqualTo<TValue>(TValue value, TValue forbidden, [CallerArgumentExpression("value")] string parameterName = null, string message = null)
		{
			// EqualityComparer<TValue>.Default uses IEquatable or Equals, so for a class that does
			// not override them, only the same reference is rejected.
			if (EqualityComparer<TValue>.Default.Equals(value, forbidden)) throw FailArgumentForbidden(parameterName, value, message);
		}

		/// <summary>Checks that <paramref name="count"/> items from <paramref name="offset"/> stand in <paramref name="buffer"/>.</summary>
		public static void DoesNotOverflow<TElement>(TElement[] buffer, int offset, int count, string message = null, [CallerArgumentExpression("buffer")] string bufferName = null, [CallerArgumentExpression("offset")] string offsetName = null, [CallerArgumentExpression("count")] string countName = null)
		{
			// A null buffer is reported under the buffer's own name before any offset or count
			// check runs.
			if (buffer == null) throw FailArgumentNull(bufferName);
			DoesNotOverflow(buffer.Length, offset, count, message, bufferName, offsetName, countName);
		}

		/// <summary>Checks that <paramref name="count"/> characters from <paramref name="offset"/> stand in <paramref name="text"/>.</summary>
		public static void DoesNotOverflow(string text, int offset, int count, string message = null, [CallerArgumentExpression("text")] string textName = null, [CallerArgumentExpression("offset")] string offsetName = null, [CallerArgumentExpression("count")] string countName = null)
		{
			if (text == null) throw FailArgumentNull(textName);
			DoesNotOverflow(text.Length, offset, count, message, textName, offsetName, countName);
		}

		private static void DoesNotOverflow(int length, int offset, int count, string message, string bufferName, string offsetName, string countName)
		{
			// Offset and count are checked for negatives first, so the subtraction below works
			// only on non-negative ints and cannot overflow.
			if (offset < 0) throw FailArgumentOutOfRange(offsetName, offset, "Offset cannot be less than zero.");
			if (count < 0) throw FailArgumentOutOfRange(countName, count, "Count cannot be less than zero.");
			// Comparing length - offset with count avoids computing offset + count, which could
			// overflow. Example: length 10, offset 4, count 7 gives 6 < 7 and throws, while count
			// 6 passes. An offset past the end, such as offset 12 with count 0, gives -2 < 0 and
			// throws too.
			if (length - offset < count) throw new ArgumentException(message ?? "Offset and count exceed the size of the buffer.", bufferName);
		}

		#endregion

		#region Assertions...

		/// <summary>Checks a precondition.</summary>
		public static void Requires(bool condition, string userMessage = null, [CallerArgumentExpression("condition")] string conditionText = null)
		{
			// Without a user message, the exception text becomes "Precondition failed: " followed
			// by the condition's source text, for example "Precondition failed: x > 0".
			if (!condition) throw FailContract("Precondition", userMessage, conditionText);
		}

		/// <summary>Checks a postcondition.</summary>
		public static void Ensures(bool condition, string userMessage = null, [CallerArgumentExpression("condition")] string conditionText = null)
		{
			if (!condition) throw FailContract("Postcondition", userMessage, conditionText);
		}

		public static void Assert(bool condition, string userMessage = null, [CallerArgumentExpression("condition")] string conditionText = null)
		{
			if (!condition) throw FailContract("Assertion", userMessage, conditionText);
		}

		/// <summary>Always throws a <see cref="ContractException"/> with the message.</summary>
		public static void Fail(string userMessage)
		{
			// The same string is used as both the exception message and UserMessage. A null
			// userMessage therefore leaves the Exception default text and a null UserMessage.
			throw new ContractException(userMessage, userMessage);
		}

		/// <summary>Checks that only run in DEBUG builds of the caller.</summary>
		public static class Debug
		{

			/// <summary>
			/// The Conditional attribute removes the whole call, including the evaluation of its
			/// arguments, from callers compiled without the DEBUG symbol. Side effects in the
			/// condition are lost in those builds.
			/// </summary>
			[Conditional("DEBUG")]
			public static void Requires(bool condition, string userMessage = null, [CallerArgumentExpression("condition")] string conditionText = null)
			{
				if (!condition) throw FailContract("Precondition", userMessage, conditionText);
			}

			[Conditional("DEBUG")]
			public static void Assert(bool condition, string userMessage = null, [CallerArgumentExpression("condition")] string conditionText = null)
			{
				if (!condition) throw FailContract("Assertion", userMessage, conditionText);
			}

			[Conditional("DEBUG")]
			public static void Fail(string userMessage = null)
			{
				// The fixed condition text makes a call with no message throw "Assertion failed:
				// unreachable code".
				throw FailContract("Assertion", userMessage, "unreachable code");
			}

		}

		#endregion

		#region Exceptions...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Exception FailArgumentNull(string parameterName, string message = null)
		{
			// When there is no message, the single-argument constructor keeps the framework's
			// default wording of ArgumentNullException.
			return message == null ? new ArgumentNullException(parameterName) : new ArgumentNullException(parameterName, message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Exception FailArgumentForbidden<TValue>(string parameterName, TValue value, string message = null)
		{
			// The rejected value is formatted into the default text through its ToString, for
			// example "The value '0' is not allowed."
			return new ArgumentException(message ?? $"The value '{value}' is not allowed.", parameterName);
		}

		/// <summary>Returns the exception to throw when <paramref name="disposed"/> is used after it was disposed.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Exception ObjectDisposedException(object disposed)
		{
			// A null argument gives a null object name to the exception rather than failing here.
			return new System.ObjectDisposedException(disposed?.GetType().Name);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailArgumentEmpty(string parameterName, string message)
		{
			// The caller's message, when given, replaces the generic "Value cannot be empty."
			// text.
			return new ArgumentException(message ?? "Value cannot be empty.", parameterName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailArgumentOutOfRange(string parameterName, object actualValue, string message)
		{
			// The actual value is passed to ArgumentOutOfRangeException, which includes it in the
			// exception's message.
			return new ArgumentOutOfRangeException(parameterName, actualValue, message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailContract(string kind, string userMessage, string conditionText)
		{
			// A user message replaces the generated "kind failed: condition" text. UserMessage
			// keeps only what the caller gave, so it stays null when the text was generated.
			return new ContractException(userMessage ?? $"{kind} failed: {conditionText}", userMessage);
		}

		#endregion

	}

}
