/*
 * Generic numeric helpers for a struct type T that is accepted at run time only when it is int,
 * double, uint, long, ulong, float or decimal. Most members test typeof(T) against these types one
 * by one, cast the argument through object to the matching concrete type, apply the native
 * operator or Math method, and cast the result back. For a struct T the JIT compiles each
 * instantiation separately and can drop the branches whose typeof test is false. When no branch
 * matches, the private TypeNotSupported helpers throw NotSupportedException, while the Maybe
 * overloads return a failed Maybe instead. Vector operations come in pairs: an allocating form
 * that sizes the result and delegates to an in-place form that checks lengths and writes into a
 * caller-supplied array.
 */
#pragma warning disable JETCONSTANTS0005 // member is literal
namespace Renvolia.Mathematics
{
	using System;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Class that provide extra arithmetic support</summary>
	/// <typeparam name="T">Type that must support basic arithmetic ops, plus Min/Max values, Conversion, ...</typeparam>
	/// <remarks>
	/// Currently Arithmetic&lt;T&gt; works with int, double, uint, long, ulong, float and decimal.
	/// </remarks>
	[DebuggerNonUserCode]
	public static class Arithmetic<T> where T : struct
	{
		
		/// <summary>
		/// Lists the seven types that the other members handle. Unlike most of them it never
		/// throws, which is why the Maybe overloads call it first: an unsupported T then becomes a
		/// failed result rather than an exception.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsSupported()
		{
			return typeof(T) == typeof(int)
				|| typeof(T) == typeof(double)
				|| typeof(T) == typeof(uint)
				|| typeof(T) == typeof(long)
				|| typeof(T) == typeof(ulong)
				|| typeof(T) == typeof(float)
				|| typeof(T) == typeof(decimal);
		}

		/// <summary>
		/// Throws for an unsupported T. It is declared to return T so it can sit as the last arm of
		/// a conditional expression whose other arms are T. NoInlining keeps the throw and the
		/// message formatting out of the aggressively inlined callers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static T TypeNotSupported()
		{
			throw new NotSupportedException($"Type {typeof(T).Name} is not recognized as a Number type");
		}

		/// <summary>
		/// Same exception, typed void for the statement-style methods that fall through every if
		/// when T matches none of them.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void TypeNotSupportedVoid()
		{
			throw new NotSupportedException($"Type {typeof(T).Name} is not recognized as a Number type");
		}

		/// <summary>
		/// Typed bool so it can close the conditional chains of the predicates and comparisons.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool TypeNotSupportedBool()
		{
			throw new NotSupportedException($"Type {typeof(T).Name} is not recognized as a Number type");
		}

		/// <summary>
		/// Typed T[] so the vector overloads that return a new array can end with it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static T[] TypeNotSupportedArray()
		{
			throw new NotSupportedException($"Type {typeof(T).Name} is not recognized as a Number type");
		}

		/// <summary>
		/// Unlike its siblings this one does not throw. It wraps the NotSupportedException in a
		/// failed Maybe, so callers of the Maybe overloads receive the error as a value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Maybe<T> TypeNotSupportedMaybe()
		{
			return Maybe<T>.Failure(new NotSupportedException($"Type {typeof(T).Name} is not recognized as a Number type"));
		}

		/// <summary>
		/// True only for uint and ulong. An unsupported T throws rather than answering false.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsUnsigned()
		{
			return typeof(T) == typeof(int) ? false
				: typeof(T) == typeof(double) ? false
				: typeof(T) == typeof(uint) ? true
				: typeof(T) == typeof(long) ? false
				: typeof(T) == typeof(ulong) ? true
				: typeof(T) == typeof(float) ? false
				: typeof(T) == typeof(decimal) ? false
				: TypeNotSupportedBool();
		}

		/// <summary>
		/// True for double, float and decimal and false for the four integer types. An unsupported
		/// T throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsDecimal()
		{
			return typeof(T) == typeof(int) ? false
				: typeof(T) == typeof(double) ? true
				: typeof(T) == typeof(uint) ? false
				: typeof(T) == typeof(long) ? false
				: typeof(T) == typeof(ulong) ? false
				: typeof(T) == typeof(float) ? true
				: typeof(T) == typeof(decimal) ? true
				: TypeNotSupportedBool();
		}

		#region Comparisons...

		/// <summary>
		/// Compares against zero of the concrete type. For double and float, -0.0 equals 0 and
		/// counts as default, while NaN compares unequal and gives false.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsDefault(T x)
		{
			return typeof(T) == typeof(int) ? (int) (object) x == 0
				: typeof(T) == typeof(double) ? (double) (object) x == 0
				: typeof(T) == typeof(uint) ? (uint) (object) x == 0
				: typeof(T) == typeof(long) ? (long) (object) x == 0L
				: typeof(T) == typeof(ulong) ? (ulong) (object) x == 0UL
				: typeof(T) == typeof(float) ? (float) (object) x == 0F
				: typeof(T) == typeof(decimal) ? (decimal) (object) x == 0M
				: TypeNotSupportedBool();
		}

		/// <summary>
		/// Only double and float can hold NaN, so every other T, including an unsupported one, gets
		/// false here instead of an exception. The &amp;&amp; stops before the float cast whenever
		/// T is not float.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsNaN(T x)
		{
			return typeof(T) == typeof(double) ? double.IsNaN((double) (object) x)
				: typeof(T) == typeof(float) && float.IsNaN((float) (object) x);
		}

		/// <summary>
		/// uint and ulong are answered without reading x. For double and float, -0.0 is not less
		/// than zero and NaN fails every comparison, so both give false.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsNegative(T x)
		{
			return typeof(T) == typeof(int) ? (int) (object) x < 0
				: typeof(T) == typeof(double) ? (double) (object) x < 0d
				: typeof(T) == typeof(uint) ? false
				: typeof(T) == typeof(long) ? (long) (object) x < 0L
				: typeof(T) == typeof(ulong) ? false
				: typeof(T) == typeof(float) ? (float) (object) x < 0
				: typeof(T) == typeof(decimal) ? (decimal) (object) x < 0
				: TypeNotSupportedBool();
		}

		/// <summary>
		/// Lower bound of T. Integer types give their true minimum (0 for the unsigned ones) and
		/// decimal gives decimal.MinValue, but double and float give negative infinity rather than
		/// their lowest finite value, so every finite value compares greater.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T MinValue()
		{
			return typeof(T) == typeof(int) ? (T) (object) int.MinValue
				: typeof(T) == typeof(double) ? (T) (object) double.NegativeInfinity
				: typeof(T) == typeof(uint) ? (T) (object) 0U
				: typeof(T) == typeof(long) ? (T) (object) long.MinValue
				: typeof(T) == typeof(ulong) ? (T) (object) 0UL
				: typeof(T) == typeof(float) ? (T) (object) float.NegativeInfinity
				: typeof(T) == typeof(decimal) ? (T) (object) decimal.MinValue
				: TypeNotSupported();
		}

		/// <summary>
		/// Upper bound of T, built like MinValue: exact maxima for the integer types and decimal,
		/// positive infinity for double and float, so every finite value compares less.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T MaxValue()
		{
			return typeof(T) == typeof(int) ? (T) (object) int.MaxValue
				: typeof(T) == typeof(double) ? (T) (object) double.PositiveInfinity
				: typeof(T) == typeof(uint) ? (T) (object) uint.MaxValue
				: typeof(T) == typeof(long) ? (T) (object) long.MaxValue
				: typeof(T) == typeof(ulong) ? (T) (object) ulong.MaxValue
				: typeof(T) == typeof(float) ? (T) (object) float.PositiveInfinity
				: typeof(T) == typeof(decimal) ? (T) (object) decimal.MaxValue
				: TypeNotSupported();
		}

		/// <summary>
		/// The value DivideScalar(T, double) returns for a zero divisor: NaN for double and float,
		/// and default, which is zero, for the integer types and decimal, which have no NaN.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T NaNOrZero()
		{
			return typeof(T) == typeof(int) ? default
				: typeof(T) == typeof(double) ? (T) (object) double.NaN
				: typeof(T) == typeof(uint) ? default
				: typeof(T) == typeof(long) ? default
				: typeof(T) == typeof(ulong) ? default
				: typeof(T) == typeof(float) ? (T) (object) float.NaN
				: typeof(T) == typeof(decimal) ? default
				: TypeNotSupported();
		}

		/// <summary>
		/// Uses the == operator of the concrete type, so for double and float NaN never equals
		/// itself and 0.0 equals -0.0. This differs from the instance Equals of those types, which
		/// treats NaN as equal to NaN. Because both parameters are T, a call with two T arguments
		/// binds here rather than to object.Equals(object, object).
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool Equals(T x, T y)
		{
			return typeof(T) == typeof(int) ? (int) (object) x == (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x == (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x == (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x == (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x == (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x == (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x == (decimal) (object) y
				: TypeNotSupportedBool();
		}

		/// <summary>
		/// Closed-interval test built from GreaterOrEqual and LessOrEqual. With bounds 1 and 5,
		/// both 1 and 5 pass and 6 fails. A NaN x fails both comparisons, and when the minimum is
		/// above the maximum no x can pass.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool BoundCheck(T x, T minInclusive, T maxInclusive)
		{
			return Arithmetic<T>.GreaterOrEqual(x, minInclusive) && Arithmetic<T>.LessOrEqual(x, maxInclusive);
		}

		/// <summary>
		/// Each end picks an inclusive or a strict comparison on its own. For x = 5 in (1, 5]:
		/// GreaterThan(5, 1) is true and LessOrEqual(5, 5) is true, so it passes; with maxIncluded
		/// false, LessThan(5, 5) fails. The &amp;&amp; skips the upper test once the lower one
		/// fails.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool BoundCheck(T x, T minValue, bool minIncluded, T maxValue, bool maxIncluded)
		{
			return (minIncluded ? Arithmetic<T>.GreaterOrEqual(x, minValue) : Arithmetic<T>.GreaterThan(x, minValue))
				&& (maxIncluded ? Arithmetic<T>.LessOrEqual(x, maxValue) : Arithmetic<T>.LessThan(x, maxValue));
		}

		/// <summary>Returns <b>true</b> if <paramref name="x"/> is greater than <paramref name="y"/></summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool GreaterThan(T x, T y)
		{
			// Strict comparison in the concrete type. Any NaN operand makes it false, so for
			// floating T a false GreaterThan(x, y) does not imply LessOrEqual(x, y).
			return typeof(T) == typeof(int) ? (int) (object) x > (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x > (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x > (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x > (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x > (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x > (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x > (decimal) (object) y
				: TypeNotSupportedBool();
		}
		
		/// <summary>Test if one integer is greater than the other</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool GreaterThan(ref T x, ref T y)
		{
			// Gives the same result as the by-value overload. Both values are only read through
			// the references, never assigned.
			return typeof(T) == typeof(int) ? (int) (object) x > (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x > (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x > (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x > (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x > (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x > (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x > (decimal) (object) y
				: TypeNotSupportedBool();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool GreaterOrEqual(T x, T y)
		{
			// Inclusive lower-bound test that BoundCheck uses. A NaN on either side gives false.
			return typeof(T) == typeof(int) ? (int) (object) x >= (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x >= (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x >= (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x >= (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x >= (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x >= (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x >= (decimal) (object) y
				: TypeNotSupportedBool();
		}

		/// <summary>Test if one integer is greater or equal than the other</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool GreaterOrEqual(ref T x, ref T y)
		{
			// Reads both values through the references without writing them; results match the
			// by-value overload.
			return typeof(T) == typeof(int) ? (int) (object) x >= (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x >= (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x >= (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x >= (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x >= (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x >= (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x >= (decimal) (object) y
				: TypeNotSupportedBool();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool LessThan(T x, T y)
		{
			// Strict upper-bound test that BoundCheck uses when maxIncluded is false. NaN on
			// either side gives false.
			return typeof(T) == typeof(int) ? (int) (object) x < (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x < (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x < (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x < (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x < (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x < (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x < (decimal) (object) y
				: TypeNotSupportedBool();
		}
		
		/// <summary>Test if one integer is less than the other</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool LessThan(ref T x, ref T y)
		{
			// By-reference twin of LessThan(T, T); neither argument is modified.
			return typeof(T) == typeof(int) ? (int) (object) x < (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x < (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x < (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x < (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x < (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x < (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x < (decimal) (object) y
				: TypeNotSupportedBool();
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool LessOrEqual(T x, T y)
		{
			// Inclusive upper-bound test used by both BoundCheck overloads. A NaN operand gives
			// false.
			return typeof(T) == typeof(int) ? (int) (object) x <= (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x <= (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x <= (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x <= (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x <= (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x <= (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x <= (decimal) (object) y
				: TypeNotSupportedBool();
		}
		
		/// <summary>Test if one integer is less or equal than the other</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool LessOrEqual(ref T x, ref T y)
		{
			// By-reference twin of LessOrEqual(T, T) with identical results.
			return typeof(T) == typeof(int) ? (int) (object) x <= (int) (object) y
				: typeof(T) == typeof(double) ? (double) (object) x <= (double) (object) y
				: typeof(T) == typeof(uint) ? (uint) (object) x <= (uint) (object) y
				: typeof(T) == typeof(long) ? (long) (object) x <= (long) (object) y
				: typeof(T) == typeof(ulong) ? (ulong) (object) x <= (ulong) (object) y
				: typeof(T) == typeof(float) ? (float) (object) x <= (float) (object) y
				: typeof(T) == typeof(decimal) ? (decimal) (object) x <= (decimal) (object) y
				: TypeNotSupportedBool();
		}

		#endregion

		#region ToXXX ...

		/// <summary>
		/// int passes through. uint, long, ulong and decimal go through checked conversions and
		/// throw OverflowException outside int's range, for example 3000000000u. The double and
		/// float casts have no checked wrapper and truncate toward zero: 2.9 becomes 2 and -2.9
		/// becomes -2. The last arm uses Arithmetic&lt;int&gt;'s helper because this conditional
		/// expression has type int, not T.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int ToInt32(T x)
		{
			return typeof(T) == typeof(int) ? (int) (object) x
				: typeof(T) == typeof(double) ? (int) (double) (object) x
				: typeof(T) == typeof(uint) ? checked((int) (uint) (object) x)
				: typeof(T) == typeof(long) ? checked((int) (long) (object) x)
				: typeof(T) == typeof(ulong) ? checked((int) (ulong) (object) x)
				: typeof(T) == typeof(float) ? (int) (float) (object) x
				: typeof(T) == typeof(decimal) ? checked((int)(decimal)(object) x)
				: Arithmetic<int>.TypeNotSupported();
		}

		/// <summary>
		/// Every source except uint is converted inside checked, so a negative integer throws
		/// OverflowException. Floating and decimal values are truncated toward zero before the
		/// range test: -0.5 becomes 0 and passes, while -1.5 truncates to -1 and throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static uint ToUInt32(T x)
		{
			return typeof(T) == typeof(int) ? checked((uint) (int) (object) x)
				: typeof(T) == typeof(double) ? checked((uint) (double) (object) x)
				: typeof(T) == typeof(uint) ? (uint) (object) x
				: typeof(T) == typeof(long) ? checked((uint) (long) (object) x)
				: typeof(T) == typeof(ulong) ? checked((uint) (ulong) (object) x)
				: typeof(T) == typeof(float) ? checked((uint) (float) (object) x)
				: typeof(T) == typeof(decimal) ? checked((uint) (decimal) (object) x)
				: Arithmetic<uint>.TypeNotSupported();
		}

		/// <summary>
		/// int and uint widen without loss. A ulong above long.MaxValue throws OverflowException,
		/// as does a decimal outside long's range. double and float truncate toward zero without a
		/// checked wrapper.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static long ToInt64(T x)
		{
			return typeof(T) == typeof(int) ? (int) (object) x
				: typeof(T) == typeof(double) ? (long)(double)(object) x
				: typeof(T) == typeof(uint) ? (uint) (object) x
				: typeof(T) == typeof(long) ? (long) (object) x
				: typeof(T) == typeof(ulong) ? checked((long) (ulong) (object) x)
				: typeof(T) == typeof(float) ? (long) (float) (object) x
				: typeof(T) == typeof(decimal) ? checked((long) (decimal) (object) x)
				: Arithmetic<long>.TypeNotSupported();
		}

		/// <summary>
		/// The int, long, float and decimal branches throw OverflowException for values below zero after
		/// truncation: -1 throws, while -0.5f truncates to 0 and passes.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static ulong ToUInt64(T x)
		{
			// uint widens without loss and a ulong is returned as it is.
			return typeof(T) == typeof(int) ? checked((ulong) (int) (object) x)
				: typeof(T) == typeof(double) ? (ulong) (double) (object) x
				: typeof(T) == typeof(uint) ? (uint) (object) x
				: typeof(T) == typeof(long) ? checked((ulong) (long) (object) x)
				: typeof(T) == typeof(ulong) ? (ulong) (object) x
				: typeof(T) == typeof(float) ? checked((ulong) (float) (object) x)
				: typeof(T) == typeof(decimal) ? checked((ulong) (decimal) (object) x)
				: Arithmetic<ulong>.TypeNotSupported();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float ToSingle(T x)
		{
			// Integer sources convert implicitly and are rounded to the nearest float once they
			// need more than 24 bits: 16777217 becomes 16777216f. A double narrows to the nearest
			// float, and a decimal goes through an explicit conversion.
			return typeof(T) == typeof(int) ? (int) (object) x
				: typeof(T) == typeof(double) ? checked((float) (double) (object) x)
				: typeof(T) == typeof(uint) ? (uint) (object) x
				: typeof(T) == typeof(long) ? (long) (object) x
				: typeof(T) == typeof(ulong) ? (ulong) (object) x
				: typeof(T) == typeof(float) ? (float) (object) x
				: typeof(T) == typeof(decimal) ? checked((float)(decimal) (object) x)
				: Arithmetic<float>.TypeNotSupported();
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double ToDouble(T x)
		{
			// Every integer type converts implicitly; long and ulong values beyond 2^53 can round,
			// for example 9007199254740993 becomes 9007199254740992. float widens exactly, and
			// decimal is converted explicitly and may lose low digits.
			return typeof(T) == typeof(int) ? (int) (object) x
				: typeof(T) == typeof(double) ? (double) (object) x
				: typeof(T) == typeof(uint) ? (uint) (object) x
				: typeof(T) == typeof(long) ? (long) (object) x
				: typeof(T) == typeof(ulong) ? (ulong) (object) x
				: typeof(T) == typeof(float) ? (float) (object) x
				: typeof(T) == typeof(decimal) ? (double)(decimal) (object) x
				: Arithmetic<double>.TypeNotSupported();
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static decimal ToDecimal(T x)
		{
			// Integer types convert exactly. double and float go through explicit conversions that
			// throw OverflowException for NaN, infinities or magnitudes beyond decimal's range;
			// values in range keep a limited number of significant digits.
			return typeof(T) == typeof(int) ? (int) (object) x
				: typeof(T) == typeof(double) ? checked((decimal) (double) (object) x)
				: typeof(T) == typeof(uint) ? (uint) (object) x
				: typeof(T) == typeof(long) ? (long) (object) x
				: typeof(T) == typeof(ulong) ? (ulong) (object) x
				: typeof(T) == typeof(float) ? checked((decimal) (float) (object) x)
				: typeof(T) == typeof(decimal) ? (decimal) (object) x
				: Arithmetic<decimal>.TypeNotSupported();
		}

		
		#endregion

		#region Addition...

		/// <summary>
		/// Plain + in the concrete type, so integer overflow wraps or throws according to the
		/// project's checked setting, double and float run to infinity, and decimal throws
		/// OverflowException. The order of the typeof tests has no effect on the result, since
		/// exactly one can match.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Add(T x, T y)
		{
			return typeof(T) == typeof(int) ? (T) (object) ((int) (object) x + (int) (object) y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x + (double) (object) y)
				: typeof(T) == typeof(long) ? (T) (object) ((long) (object) x + (long) (object) y)
				: typeof(T) == typeof(uint) ? (T) (object) ((uint) (object) x + (uint) (object) y)
				: typeof(T) == typeof(ulong) ? (T) (object) ((ulong) (object) x + (ulong) (object) y)
				: typeof(T) == typeof(float) ? (T) (object) ((float) (object) x + (float) (object) y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x + (decimal) (object) y)
				: TypeNotSupported();
		}

		/// <summary>Add one value to another value, and stores the result in x</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Add(ref T x, T y)
		{
			// Overwrites x with x + y. Each supported type returns right after its assignment, so
			// TypeNotSupportedVoid is reached only for an unsupported T, and x is then left
			// unchanged.
			if (typeof(T) == typeof(int))
			{
				x = (T)(object)((int)(object)x + (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				x = (T)(object)((double)(object)x + (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				x = (T)(object)((long)(object)x + (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				x = (T)(object)((uint)(object)x + (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				x = (T)(object)((ulong)(object)x + (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				x = (T)(object)((float)(object)x + (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				x = (T)(object)((decimal)(object)x + (decimal)(object)y);
				return;
			}
			TypeNotSupportedVoid();
		}
		
		/// <summary>
		/// Stores x + y in r; x and y are only read. The sum is computed before the assignment, so
		/// r may refer to the same variable as either input.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Add(ref T x, ref T y, out T r)
		{
			if (typeof(T) == typeof(int))
			{
				r = (T)(object)((int)(object)x + (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				r = (T)(object)((double)(object)x + (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				r = (T)(object)((uint)(object)x + (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				r = (T)(object)((long)(object)x + (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				r = (T)(object)((ulong)(object)x + (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				r = (T)(object)((float)(object)x + (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				r = (T)(object)((decimal)(object)x + (decimal)(object)y);
				return;
			}
			// An out parameter must be assigned on every path that can return, and the compiler
			// cannot see that TypeNotSupportedVoid always throws, so default(T) is stored first.
			r = default(T);
			TypeNotSupportedVoid();
		}

		/// <summary>
		/// Adds left to right, (x + y) + z, in the concrete type. For floating T the grouping
		/// changes the rounded result: with float, 1e8f + 1f + -1e8f gives 0 because the 1 is lost
		/// in the first sum.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Add(T x, T y, T z)
		{
			return typeof(T) == typeof(int) ? (T) (object) ((int) (object) x + (int) (object) y + (int) (object) z)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x + (double) (object) y + (double) (object) z)
				: typeof(T) == typeof(long) ? (T) (object) ((long) (object) x + (long) (object) y + (long) (object) z)
				: typeof(T) == typeof(uint) ? (T) (object) ((uint) (object) x + (uint) (object) y + (uint) (object) z)
				: typeof(T) == typeof(ulong) ? (T) (object) ((ulong) (object) x + (ulong) (object) y + (ulong) (object) z)
				: typeof(T) == typeof(float) ? (T) (object) ((float) (object) x + (float) (object) y + (float) (object) z)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x + (decimal) (object) y + (decimal) (object) z)
				: TypeNotSupported();
		}

		/// <summary>
		/// Returns a new array with y added to each element of xs; xs is read and never written.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T[] Add(T[] xs, T y)
		{
			Contract.NotNull(xs);
			// An empty xs returns before any type test, so even an unsupported T gets an empty
			// array instead of an exception.
			if (xs.Length == 0) return [ ];

			if (typeof(T) == typeof(int))
			{
				var tmp = new int[xs.Length];
				// When T is int, xs already is an int[], so the cast through object hands back the
				// same array without copying; every branch below gets its typed view this way.
				var a = (int[])(object)xs;
				var b = (int) (object) y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b;
				}
				// tmp was created for this call and is returned as T[], which is the same array
				// type when T is int.
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = new double[xs.Length];
				var a = (double[])(object)xs;
				var b = (double)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = new uint[xs.Length];
				var a = (uint[])(object)xs;
				var b = (uint)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = new long[xs.Length];
				var a = (long[])(object)xs;
				var b = (long)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = new ulong[xs.Length];
				var a = (ulong[])(object)xs;
				var b = (ulong)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = new float[xs.Length];
				var a = (float[])(object)xs;
				var b = (float)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = new decimal[xs.Length];
				var a = (decimal[])(object)xs;
				var b = (decimal)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b;
				}
				return (T[])(object)tmp;
			}
			// Reached only for an unsupported T with a non-empty xs.
			return TypeNotSupportedArray();
		}

		/// <summary>Add each element of a vector with the corresponding element of the other vector</summary>
		/// <returns>Result vector</returns>
		public static T[] Add(T[] xs, T[] ys)
		{
			// Allocating front end for the in-place overload below: it sizes the result from xs
			// and leaves the length checks and the per-element work to that overload.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			// An empty xs returns here before any length comparison, so an empty xs with a
			// non-empty ys yields an empty array rather than an ArgumentException.
			if (xs.Length == 0) return [ ];

			T[] result = new T[xs.Length];
			Add(xs, ys, result);
			return result;
		}

		/// <summary>Add each element of a vector with the corresponding element of the other vector</summary>
		/// <param name="xs">First vector</param>
		/// <param name="ys">Second vector. Must have the same size as <paramref name="xs"/></param>
		/// <param name="result">Resultant vector. Will contain the result of the addition of <paramref name="xs"/> and <paramref name="ys"/>. Must have the same size a <paramref name="xs"/>. Can be the same vector as <paramref name="xs"/> or <paramref name="ys"/></param>
		public static void Add(T[] xs, T[] ys, T[] result)
		{
			// Writes xs[i] + ys[i] into result[i] for each index. result may be xs or ys: each
			// index reads both inputs before writing and touches no other index, so overwriting an
			// input element never alters a later sum.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			Contract.NotNull(result);

			// Both length checks run before any element is written, so a mismatch leaves result
			// untouched. For an unsupported T the checks still come first, and the
			// NotSupportedException is raised only after they pass.
			if (xs.Length != ys.Length) throw new ArgumentException("Both vectors must have the same length", nameof(ys));
			if (xs.Length != result.Length) throw new ArgumentException("Both vectors must have the same length", nameof(result));

			if (typeof(T) == typeof(int))
			{
				// tmp, a and b are typed views of the caller's arrays, not copies, so the writes
				// through tmp land directly in result.
				var tmp = (int[])(object)result;
				var a = (int[])(object)xs;
				var b = (int[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b[i];
				}
				return;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double[])(object)result;
				var a = (double[])(object)xs;
				var b = (double[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b[i];
				}
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint[])(object)result;
				var a = (uint[])(object)xs;
				var b = (uint[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b[i];
				}
				return;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long[])(object)result;
				var a = (long[])(object)xs;
				var b = (long[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b[i];
				}
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong[])(object)result;
				var a = (ulong[])(object)xs;
				var b = (ulong[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b[i];
				}
				return;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float[])(object)result;
				var a = (float[])(object)xs;
				var b = (float[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b[i];
				}
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal[])(object)result;
				var a = (decimal[])(object)xs;
				var b = (decimal[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] + b[i];
				}
				return;
			}
			// Reached only for an unsupported T, after all three arrays have been checked.
			TypeNotSupportedVoid();
		}

		/// <summary>Add a value to another value, if they are both non empty</summary>
		/// <remarks>If one of the values is empty, returns an empty value; otherwise returns the failed value</remarks>
		public static Maybe<T> Add(Maybe<T> x, Maybe<T> y)
		{
			// The type test runs first, so an unsupported T gives a failed Maybe even when both
			// inputs hold values.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			if (x.HasValue && y.HasValue) return new Maybe<T>(Add(x.Value, y.Value));
			// Empty takes precedence over failure: a failed x combined with an empty y gives
			// Nothing, not the failure.
			if (x.IsEmpty || y.IsEmpty) return Maybe<T>.Nothing;
			// x is returned whenever x.Failed is true, otherwise y; so when x holds a value and y
			// has failed, the failure of y is what comes back, and when both failed, x's failure
			// wins.
			return x.Failed ? x : y;
		}

		/// <summary>Compute the scalar sum of the vector</summary>
		/// <param name="xs">Vector to sum</param>
		public static T Sum(T[] xs)
		{
			// Accumulates in T itself starting from zero, so an empty array gives zero and an
			// integer sum can overflow T, wrapping or throwing according to the checked setting;
			// SumScalarInt64 and SumScalarDouble accumulate in wider types instead. xs must not be
			// null, since foreach over a null array throws NullReferenceException.
			if (typeof(T) == typeof(int))
			{
				int tmp = 0;
				foreach (var x in (int[])(object)xs) tmp += x;
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(double))
			{
				double tmp = 0d;
				foreach (var x in (double[])(object)xs) tmp += x;
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				uint tmp = 0;
				foreach (var x in (uint[])(object)xs) tmp += x;
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(long))
			{
				long tmp = 0;
				foreach (var x in (long[])(object)xs) tmp += x;
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				ulong tmp = 0;
				foreach (var x in (ulong[])(object)xs) tmp += x;
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(float))
			{
				float tmp = 0f;
				foreach (var x in (float[])(object)xs) tmp += x;
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				decimal tmp = 0m;
				foreach (var x in (decimal[])(object)xs) tmp += x;
				return (T)(object)tmp;
			}
			return TypeNotSupported();
		}

		/// <summary>Compute the Int64 sum of the vector</summary>
		/// <param name="xs">Vector to sum</param>
		/// <returns>Long integer containing the sum of the given array</returns>
		/// <remarks>For non integer types, the sum will be truncated</remarks>
		/// <exception cref="System.NotSupportedException">Generic type T is not supported by the current implementation.</exception>
		public static long SumScalarInt64(T[] xs)
		{
			// int values accumulate in a long, so two elements of int.MaxValue give 4294967294
			// without overflow.
			if (typeof(T) == typeof(int))
			{
				long tmp = 0;
				foreach (var x in (int[])(object)xs) tmp += x;
				return tmp;
			}
			if (typeof(T) == typeof(double))
			{
				double tmp = 0d;
				foreach (var x in (double[])(object)xs) tmp += x;
				// The double total is computed in full and truncated once at the end: {1.6, 1.6}
				// sums to 3.2 and returns 3, where truncating each element first would have given
				// 2.
				return (long)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				// uint values are summed in a ulong; the checked conversion throws
				// OverflowException only when the total exceeds long.MaxValue.
				ulong tmp = 0;
				foreach (var x in (uint[])(object)xs) tmp += x;
				return checked((long)tmp);
			}
			if (typeof(T) == typeof(long))
			{
				// long values accumulate in long itself, so an overflowing total follows the
				// project's checked setting.
				long tmp = 0;
				foreach (var x in (long[])(object)xs) tmp += x;
				return tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				ulong tmp = 0;
				// Each ulong addition is checked, so a running total past ulong.MaxValue throws
				// OverflowException instead of wrapping, and the checked cast then rejects any
				// total above long.MaxValue.
				foreach (var x in (ulong[])(object)xs) tmp = checked(tmp + x);
				return checked((long)tmp);
			}
			if (typeof(T) == typeof(float))
			{
				// float values are summed in float precision and truncated toward zero only at the
				// return.
				float tmp = 0f;
				foreach (var x in (float[])(object)xs) tmp += x;
				return (long)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				decimal tmp = 0m;
				foreach (var x in (decimal[])(object)xs) tmp += x;
				// The explicit decimal-to-long conversion truncates toward zero and throws
				// OverflowException when the total is outside long's range.
				return (long)tmp;
			}
			// Arithmetic<long>'s helper provides a throw typed long to match this method's return
			// type.
			return Arithmetic<long>.TypeNotSupported();
		}

		/// <summary>Compute the double sum of the vector</summary>
		/// <param name="xs">Vector to sum</param>
		/// <returns>Double containing the sum of the given array</returns>
		/// <exception cref="System.NotSupportedException">Generic type T is not supported by the current implementation.</exception>
		public static double SumScalarDouble(T[] xs)
		{
			// int values are summed exactly in a long and converted to double once at the end, so
			// rounding happens at most once.
			if (typeof(T) == typeof(int))
			{
				long tmp = 0;
				foreach (var x in (int[])(object)xs) tmp += x;
				return tmp;
			}
			if (typeof(T) == typeof(double))
			{
				double tmp = 0d;
				foreach (var x in (double[])(object)xs) tmp += x;
				return tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				// uint values likewise sum exactly in a ulong before the single conversion.
				ulong tmp = 0;
				foreach (var x in (uint[])(object)xs) tmp += x;
				return tmp;
			}
			if (typeof(T) == typeof(long))
			{
				// long values accumulate directly in double, so each addition can round once the
				// running total passes 2^53.
				double tmp = 0d;
				foreach (var x in (long[])(object)xs) tmp += x;
				return tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				// ulong values also accumulate in double, with the same rounding past 2^53.
				double tmp = 0d;
				foreach (var x in (ulong[])(object)xs) tmp = tmp + x;
				return tmp;
			}
			if (typeof(T) == typeof(float))
			{
				// float values are summed in float precision and widened only at the return, so
				// the result carries float rounding: adding 1f to 16777216f leaves the total
				// unchanged.
				float tmp = 0f;
				foreach (var x in (float[])(object)xs) tmp += x;
				return tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				// decimal accumulates exactly and converts once; an overflow of decimal during
				// accumulation throws OverflowException.
				decimal tmp = 0m;
				foreach (var x in (decimal[])(object)xs) tmp += x;
				return (double)tmp;
			}
			// Arithmetic<double>'s helper gives a throw typed double for an unsupported T.
			return Arithmetic<double>.TypeNotSupported();
		}

		#endregion

		#region Subtraction...

		/// <summary>
		/// x - y in the concrete type. For uint and ulong a negative difference such as 2u - 3u
		/// wraps to 4294967295 unless the project enables checked arithmetic, in which case it
		/// throws OverflowException.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Subtract(T x, T y)
		{
			return typeof(T) == typeof(int) ? (T) (object) ((int) (object) x - (int) (object) y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x - (double) (object) y)
				: typeof(T) == typeof(uint) ? (T) (object) ((uint) (object) x - (uint) (object) y)
				: typeof(T) == typeof(long) ? (T) (object) ((long) (object) x - (long) (object) y)
				: typeof(T) == typeof(ulong) ? (T) (object) ((ulong) (object) x - (ulong) (object) y)
				: typeof(T) == typeof(float) ? (T) (object) ((float) (object) x - (float) (object) y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x - (decimal) (object) y)
				: TypeNotSupported();
		}

		/// <summary>Subtract one value from another value, and stores the result in x</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Subtract(ref T x, T y)
		{
			// Overwrites x with x - y. Only an unsupported T reaches the final throw, and x is
			// then left unchanged.
			if (typeof(T) == typeof(int))
			{
				x = (T)(object)((int)(object)x - (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				x = (T)(object)((double)(object)x - (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				x = (T)(object)((long)(object)x - (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				x = (T)(object)((uint)(object)x - (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				x = (T)(object)((ulong)(object)x - (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				x = (T)(object)((float)(object)x - (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				x = (T)(object)((decimal)(object)x - (decimal)(object)y);
				return;
			}
			TypeNotSupportedVoid();
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Subtract(ref T x, ref T y, out T r)
		{
			// Stores x - y in r; x and y are only read, and the difference is computed before r is
			// assigned.
			if (typeof(T) == typeof(int))
			{
				r = (T)(object)((int)(object)x - (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				r = (T)(object)((double)(object)x - (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				r = (T)(object)((uint)(object)x - (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				r = (T)(object)((long)(object)x - (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				r = (T)(object)((ulong)(object)x - (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				r = (T)(object)((float)(object)x - (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				r = (T)(object)((decimal)(object)x - (decimal)(object)y);
				return;
			}
			// Assigned so that r is definitely assigned on every path, as the compiler requires
			// for an out parameter, before the throw.
			r = default(T);
			TypeNotSupportedVoid();
		}

		/// <summary>
		/// Returns a new array holding xs[i] - y for each element; the input array is left as it
		/// was.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T[] Subtract(T[] xs, T y)
		{
			Contract.NotNull(xs);
			// An empty xs returns before the type tests, so no exception arises for an unsupported
			// T.
			if (xs.Length == 0) return [ ];

			if (typeof(T) == typeof(int))
			{
				var tmp = new int[xs.Length];
				// Same reinterpretation as in the addition overload: when T is int, xs is read as
				// the int[] it already is, without copying.
				var a = (int[])(object)xs;
				var b = (int)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = new double[xs.Length];
				var a = (double[])(object)xs;
				var b = (double)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = new uint[xs.Length];
				var a = (uint[])(object)xs;
				var b = (uint)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = new long[xs.Length];
				var a = (long[])(object)xs;
				var b = (long)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = new ulong[xs.Length];
				var a = (ulong[])(object)xs;
				var b = (ulong)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = new float[xs.Length];
				var a = (float[])(object)xs;
				var b = (float)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = new decimal[xs.Length];
				var a = (decimal[])(object)xs;
				var b = (decimal)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b;
				}
				return (T[])(object)tmp;
			}
			// Reached only for an unsupported T with a non-empty xs.
			return TypeNotSupportedArray();
		}

		/// <summary>Substract each element of a vector with the corresponding element of the other vector</summary>
		/// <returns>Result vector</returns>
		public static T[] Subtract(T[] xs, T[] ys)
		{
			// Sizes the result from xs and delegates to the in-place overload, which rejects a ys
			// of a different length; an empty xs returns before that check.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			if (xs.Length == 0) return [ ];

			T[] result = new T[xs.Length];
			Subtract(xs, ys, result);
			return result;
		}

		/// <summary>Subtract each element of a vector with the corresponding element of the other vector</summary>
		/// <param name="xs">First vector</param>
		/// <param name="ys">Second vector. Must have the same size as <paramref name="xs"/></param>
		/// <param name="result">Resultant vector. Will contain the result of the subtraction of <paramref name="ys"/> from <paramref name="xs"/>. Must have the same size a <paramref name="xs"/>. Can be the same vector as <paramref name="xs"/> or <paramref name="ys"/></param>
		public static void Subtract(T[] xs, T[] ys, T[] result)
		{
			// result[i] = xs[i] - ys[i]. Since each index is read before it is written and never
			// revisited, result may be the same array as either operand; for an integer array a,
			// Subtract(a, a, a) sets every element of a to zero.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			Contract.NotNull(result);

			// Lengths are validated before any write, so a failed check leaves result unchanged.
			if (xs.Length != ys.Length) throw new ArgumentException("Both vectors must have the same length", nameof(ys));
			if (xs.Length != result.Length) throw new ArgumentException("Both vectors must have the same length", nameof(result));

			if (typeof(T) == typeof(int))
			{
				var tmp = (int[])(object)result;
				var a = (int[])(object)xs;
				var b = (int[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b[i];
				}
				return;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double[])(object)result;
				var a = (double[])(object)xs;
				var b = (double[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b[i];
				}
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint[])(object)result;
				var a = (uint[])(object)xs;
				var b = (uint[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b[i];
				}
				return;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long[])(object)result;
				var a = (long[])(object)xs;
				var b = (long[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b[i];
				}
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong[])(object)result;
				var a = (ulong[])(object)xs;
				var b = (ulong[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b[i];
				}
				return;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float[])(object)result;
				var a = (float[])(object)xs;
				var b = (float[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b[i];
				}
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal[])(object)result;
				var a = (decimal[])(object)xs;
				var b = (decimal[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] - b[i];
				}
				return;
			}
			// Reached only for an unsupported T, after validation.
			TypeNotSupportedVoid();
		}

		/// <summary>Subtract a value to another value, if they are both non empty</summary>
		/// <remarks>If one of the values is empty, returns an empty value; otherwise returns the failed value</remarks>
		public static Maybe<T> Subtract(Maybe<T> x, Maybe<T> y)
		{
			// An unsupported T is reported as a failed Maybe before either input is inspected.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			if (x.HasValue && y.HasValue) return new Maybe<T>(Subtract(x.Value, y.Value));
			// A missing operand yields Nothing even when the other side has failed.
			if (x.IsEmpty || y.IsEmpty) return Maybe<T>.Nothing;
			// The first failure wins: x is returned if it failed, otherwise y, which here is
			// either failed or paired with an x that holds a value.
			return x.Failed ? x : y;
		}

		#endregion

		#region Multiplication...

		/// <summary>
		/// Integer products overflow easily: with int, 65536 * 65536 is 2^32, which does not fit,
		/// and the outcome follows the checked setting. float and double run to infinity and
		/// decimal throws OverflowException.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Multiply(T x, T y)
		{
			return typeof(T) == typeof(int) ? (T) (object) ((int) (object) x * (int) (object) y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x * (double) (object) y)
				: typeof(T) == typeof(uint) ? (T) (object) ((uint) (object) x * (uint) (object) y)
				: typeof(T) == typeof(long) ? (T) (object) ((long) (object) x * (long) (object) y)
				: typeof(T) == typeof(ulong) ? (T) (object) ((ulong) (object) x * (ulong) (object) y)
				: typeof(T) == typeof(float) ? (T) (object) ((float) (object) x * (float) (object) y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x * (decimal) (object) y)
				: TypeNotSupported();
		}

		/// <summary>Multiply one value to another value, and stores the result in x</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Multiply(ref T x, T y)
		{
			// Overwrites x with x * y; the final throw is reached only for an unsupported T, with
			// x unchanged.
			if (typeof(T) == typeof(int))
			{
				x = (T)(object)((int)(object)x * (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				x = (T)(object)((double)(object)x * (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				x = (T)(object)((long)(object)x * (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				x = (T)(object)((uint)(object)x * (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				x = (T)(object)((ulong)(object)x * (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				x = (T)(object)((float)(object)x * (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				x = (T)(object)((decimal)(object)x * (decimal)(object)y);
				return;
			}
			TypeNotSupportedVoid();
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Multiply(ref T x, ref T y, out T r)
		{
			// Stores x * y in r without writing x or y; the product is formed before r is
			// assigned.
			if (typeof(T) == typeof(int))
			{
				r = (T)(object)((int)(object)x * (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				r = (T)(object)((double)(object)x * (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				r = (T)(object)((uint)(object)x * (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				r = (T)(object)((long)(object)x * (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				r = (T)(object)((ulong)(object)x * (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				r = (T)(object)((float)(object)x * (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				r = (T)(object)((decimal)(object)x * (decimal)(object)y);
				return;
			}
			// Gives r a value on the unsupported path, as an out parameter requires, before the
			// throw.
			r = default(T);
			TypeNotSupportedVoid();
		}

		/// <summary>
		/// Returns a new array holding xs[i] * y; xs is not modified.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T[] Multiply(T[] xs, T y)
		{
			Contract.NotNull(xs);
			// An empty xs returns an empty array before any type test.
			if (xs.Length == 0) return [ ];

			if (typeof(T) == typeof(int))
			{
				var tmp = new int[xs.Length];
				var a = (int[])(object)xs;
				var b = (int)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = new double[xs.Length];
				var a = (double[])(object)xs;
				var b = (double)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = new uint[xs.Length];
				var a = (uint[])(object)xs;
				var b = (uint)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = new long[xs.Length];
				var a = (long[])(object)xs;
				var b = (long)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = new ulong[xs.Length];
				var a = (ulong[])(object)xs;
				var b = (ulong)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = new float[xs.Length];
				var a = (float[])(object)xs;
				var b = (float)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = new decimal[xs.Length];
				var a = (decimal[])(object)xs;
				var b = (decimal)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b;
				}
				return (T[])(object)tmp;
			}
			// Reached only for an unsupported T with a non-empty xs.
			return TypeNotSupportedArray();
		}

		/// <summary>Multiply each element of a vector with the corresponding element of the other vector</summary>
		/// <returns>Result vector</returns>
		public static T[] Multiply(T[] xs, T[] ys)
		{
			// Allocates the result from xs's length and delegates to the in-place overload, which
			// validates ys; an empty xs returns before that validation.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			if (xs.Length == 0) return [ ];

			T[] result = new T[xs.Length];
			Multiply(xs, ys, result);
			return result;
		}

		/// <summary>Multiply each element of a vector with the corresponding element of the other vector</summary>
		/// <param name="xs">First vector</param>
		/// <param name="ys">Second vector. Must have the same size as <paramref name="xs"/></param>
		/// <param name="result">Resultant vector. Will contain the result of the multiplication of <paramref name="xs"/> and <paramref name="ys"/>. Must have the same size a <paramref name="xs"/>. Can be the same vector as <paramref name="xs"/> or <paramref name="ys"/></param>
		public static void Multiply(T[] xs, T[] ys, T[] result)
		{
			// result[i] = xs[i] * ys[i]. result may alias xs or ys, because every index reads both
			// operands before writing and no index is visited twice.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			Contract.NotNull(result);

			// Both length checks complete before the first write, so a mismatch leaves result
			// untouched.
			if (xs.Length != ys.Length) throw new ArgumentException("Both vectors must have the same length", nameof(ys));
			if (xs.Length != result.Length) throw new ArgumentException("Both vectors must have the same length", nameof(result));

			if (typeof(T) == typeof(int))
			{
				var tmp = (int[])(object)result;
				var a = (int[])(object)xs;
				var b = (int[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b[i];
				}
				return;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double[])(object)result;
				var a = (double[])(object)xs;
				var b = (double[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b[i];
				}
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint[])(object)result;
				var a = (uint[])(object)xs;
				var b = (uint[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b[i];
				}
				return;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long[])(object)result;
				var a = (long[])(object)xs;
				var b = (long[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b[i];
				}
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong[])(object)result;
				var a = (ulong[])(object)xs;
				var b = (ulong[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b[i];
				}
				return;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float[])(object)result;
				var a = (float[])(object)xs;
				var b = (float[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b[i];
				}
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal[])(object)result;
				var a = (decimal[])(object)xs;
				var b = (decimal[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] * b[i];
				}
				return;
			}
			// Reached only for an unsupported T, after the arrays have been validated.
			TypeNotSupportedVoid();
		}

		/// <summary>Multiply a value to another value, if they are both non empty</summary>
		/// <remarks>If one of the values is empty, returns an empty value; otherwise returns the failed value</remarks>
		public static Maybe<T> Multiply(Maybe<T> x, Maybe<T> y)
		{
			// An unsupported T gives a failed Maybe whatever the inputs hold.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			if (x.HasValue && y.HasValue) return new Maybe<T>(Multiply(x.Value, y.Value));
			// Nothing wins over failure when either side is empty.
			if (x.IsEmpty || y.IsEmpty) return Maybe<T>.Nothing;
			// x's failure is returned in preference to y's; with a valued x and a failed y, y is
			// returned.
			return x.Failed ? x : y;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T MultiplyScalar(T x, long y)
		{
			// Scales x by a long. For int the product is formed in long, so 2000000000 * 3 =
			// 6000000000 is exact before the (int) cast narrows it. For uint and ulong the checked
			// cast throws OverflowException for a negative y, or a y too large for the type,
			// before multiplying; double, float and decimal convert y implicitly.
			return typeof(T) == typeof(int) ? (T) (object) (int) ((int) (object) x * y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x * y)
				: typeof(T) == typeof(uint) ? (T) (object) ((uint) (object) x * checked((uint) y))
				: typeof(T) == typeof(long) ? (T) (object) ((long) (object) x * y)
				: typeof(T) == typeof(ulong) ? (T) (object) ((ulong) (object) x * checked((ulong) y))
				: typeof(T) == typeof(float) ? (T) (object) ((float) (object) x * y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x * y)
				: TypeNotSupported();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T MultiplyScalar(T x, double y)
		{
			// Each integer branch multiplies in double and casts back, truncating toward zero: int
			// 5 times 0.5 gives 2.5 and returns 2. The float branch computes in double and narrows
			// once. For decimal, y is converted explicitly, which throws OverflowException for
			// NaN, infinities or values beyond decimal's range.
			return typeof(T) == typeof(int) ? (T) (object) (int) ((int) (object) x * y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x * y)
				: typeof(T) == typeof(uint) ? (T) (object) (uint) ((uint) (object) x * y)
				: typeof(T) == typeof(long) ? (T) (object) (long) ((long) (object) x * y)
				: typeof(T) == typeof(ulong) ? (T) (object) (ulong) ((ulong) (object) x * y)
				: typeof(T) == typeof(float) ? (T) (object) (float) ((float) (object) x * y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x * (decimal) y)
				: TypeNotSupported();
		}

		#endregion

		#region Division...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Divide(T x, T y)
		{
			// Integer division truncates toward zero, 7 / 2 = 3 and -7 / 2 = -3, and throws
			// DivideByZeroException for a zero divisor, as decimal does; double and float return
			// an infinity or NaN instead.
			return typeof(T) == typeof(int) ? (T) (object) ((int) (object) x / (int) (object) y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x / (double) (object) y)
				: typeof(T) == typeof(uint) ? (T) (object) ((uint) (object) x / (uint) (object) y)
				: typeof(T) == typeof(long) ? (T) (object) ((long) (object) x / (long) (object) y)
				: typeof(T) == typeof(ulong) ? (T) (object) ((ulong) (object) x / (ulong) (object) y)
				: typeof(T) == typeof(float) ? (T) (object) ((float) (object) x / (float) (object) y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x / (decimal) (object) y)
				: TypeNotSupported();
		}

		/// <summary>Divide one value to another value, and stores the result in x</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Divide(ref T x, T y)
		{
			// Overwrites x with x / y; an integer or decimal zero y throws before x is assigned,
			// so x keeps its old value.
			if (typeof(T) == typeof(int))
			{
				x = (T)(object)((int)(object)x / (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				x = (T)(object)((double)(object)x / (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				x = (T)(object)((long)(object)x / (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				x = (T)(object)((uint)(object)x / (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				x = (T)(object)((ulong)(object)x / (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				x = (T)(object)((float)(object)x / (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				x = (T)(object)((decimal)(object)x / (decimal)(object)y);
				return;
			}
			TypeNotSupportedVoid();
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Divide(ref T x, ref T y, out T r)
		{
			// Stores x / y in r; x and y are only read.
			if (typeof(T) == typeof(int))
			{
				r = (T)(object)((int)(object)x / (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				r = (T)(object)((double)(object)x / (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				r = (T)(object)((uint)(object)x / (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				r = (T)(object)((long)(object)x / (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				r = (T)(object)((ulong)(object)x / (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				r = (T)(object)((float)(object)x / (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				r = (T)(object)((decimal)(object)x / (decimal)(object)y);
				return;
			}
			// Gives r a value on the unsupported path, as an out parameter requires, before the
			// throw.
			r = default(T);
			TypeNotSupportedVoid();
		}

		/// <summary>
		/// Returns a new array holding xs[i] / y. For an integer or decimal T a zero y throws
		/// DivideByZeroException on the first element, but an empty xs returns before any division
		/// and so never throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T[] Divide(T[] xs, T y)
		{
			Contract.NotNull(xs);
			if (xs.Length == 0) return [ ];

			if (typeof(T) == typeof(int))
			{
				var tmp = new int[xs.Length];
				var a = (int[])(object)xs;
				var b = (int)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = new double[xs.Length];
				var a = (double[])(object)xs;
				var b = (double)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = new uint[xs.Length];
				var a = (uint[])(object)xs;
				var b = (uint)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = new long[xs.Length];
				var a = (long[])(object)xs;
				var b = (long)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = new ulong[xs.Length];
				var a = (ulong[])(object)xs;
				var b = (ulong)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = new float[xs.Length];
				var a = (float[])(object)xs;
				var b = (float)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b;
				}
				return (T[])(object)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = new decimal[xs.Length];
				var a = (decimal[])(object)xs;
				var b = (decimal)(object)y;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b;
				}
				return (T[])(object)tmp;
			}
			// Reached only for an unsupported T with a non-empty xs.
			return TypeNotSupportedArray();
		}

		/// <summary>Divide each element of a vector with the corresponding element of the other vector</summary>
		/// <returns>Result vector</returns>
		public static T[] Divide(T[] xs, T[] ys)
		{
			// Allocates from xs's length and lets the in-place overload check ys and divide; an
			// empty xs returns an empty array at once.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			if (xs.Length == 0) return [ ];

			T[] result = new T[xs.Length];
			Divide(xs, ys, result);
			return result;
		}

		/// <summary>Divide each element of a vector with the corresponding element of the other vector</summary>
		/// <param name="xs">First vector</param>
		/// <param name="ys">Second vector. Must have the same capacity as <paramref name="xs"/></param>
		/// <param name="result">Resultant vector. Will contain the result of the division of <paramref name="xs"/> by <paramref name="ys"/>. Must have the same size a <paramref name="xs"/>. Can be the same vector as <paramref name="xs"/> or <paramref name="ys"/></param>
		public static void Divide(T[] xs, T[] ys, T[] result)
		{
			// result[i] = xs[i] / ys[i]. For integer and decimal T, a zero in ys throws
			// DivideByZeroException at that index, after the earlier indices of result have
			// already been written.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			Contract.NotNull(result);

			// The length checks precede every division, so a mismatch is reported before any
			// element changes.
			if (xs.Length != ys.Length) throw new ArgumentException("Both vectors must have the same length", nameof(ys));
			if (xs.Length != result.Length) throw new ArgumentException("Both vectors must have the same length", nameof(result));

			if (typeof(T) == typeof(int))
			{
				var tmp = (int[])(object)result;
				var a = (int[])(object)xs;
				var b = (int[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b[i];
				}
				return;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double[])(object)result;
				var a = (double[])(object)xs;
				var b = (double[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b[i];
				}
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint[])(object)result;
				var a = (uint[])(object)xs;
				var b = (uint[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b[i];
				}
				return;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long[])(object)result;
				var a = (long[])(object)xs;
				var b = (long[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b[i];
				}
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong[])(object)result;
				var a = (ulong[])(object)xs;
				var b = (ulong[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b[i];
				}
				return;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float[])(object)result;
				var a = (float[])(object)xs;
				var b = (float[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b[i];
				}
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal[])(object)result;
				var a = (decimal[])(object)xs;
				var b = (decimal[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = a[i] / b[i];
				}
				return;
			}
			// Reached only for an unsupported T, after validation.
			TypeNotSupportedVoid();
		}

		/// <summary>Divide a value to another value, if they are both non empty</summary>
		/// <remarks>If one of the values is empty, returns an empty value; otherwise returns the failed value</remarks>
		public static Maybe<T> Divide(Maybe<T> x, Maybe<T> y)
		{
			// An unsupported T gives a failed Maybe. When both inputs hold values, an integer zero
			// divisor still throws DivideByZeroException from Divide(T, T); it is not turned into
			// a failed Maybe.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			if (x.HasValue && y.HasValue) return new Maybe<T>(Divide(x.Value, y.Value));
			// Either side empty gives Nothing, whatever the other side holds.
			if (x.IsEmpty || y.IsEmpty) return Maybe<T>.Nothing;
			// With no empty side and no pair of values left, x is returned if it failed, otherwise
			// y.
			return x.Failed ? x : y;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T DivideScalar(T x, long y)
		{
			// Divides x by a long. For int, x is widened and divided in long and narrowed back, so
			// 7 / 2 gives 3. uint and ulong reject a negative y through the checked cast. A zero y
			// throws DivideByZeroException in the integer and decimal branches but yields an
			// infinity or NaN for double and float.
			return typeof(T) == typeof(int) ? (T) (object) (int) ((int) (object) x / y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x / y)
				: typeof(T) == typeof(uint) ? (T) (object) ((uint) (object) x / checked((uint) y))
				: typeof(T) == typeof(long) ? (T) (object) ((long) (object) x / y)
				: typeof(T) == typeof(ulong) ? (T) (object) ((ulong) (object) x / checked((ulong) y))
				: typeof(T) == typeof(float) ? (T) (object) ((float) (object) x / y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x / y)
				: TypeNotSupported();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T DivideScalar(T x, double y)
		{
			// The zero test runs before any type test, so for double and float even a nonzero x
			// gets NaN rather than an infinity, and for an unsupported T NaNOrZero throws. -0.0
			// compares equal to 0 and takes this path too.
			if (y == 0)
			{
				// we can't store infinity in int, or a NaN in an uint
				// => we return 0 for int types
				return NaNOrZero();
			}

			// Otherwise each integer branch divides in double and truncates toward zero: int 7 /
			// 2.0 = 3.5 returns 3. The decimal branch converts y explicitly, so a NaN or infinite
			// y throws OverflowException.
			return typeof(T) == typeof(int) ? (T) (object) (int) ((int) (object) x / y)
				: typeof(T) == typeof(double) ? (T) (object) ((double) (object) x / y)
				: typeof(T) == typeof(uint) ? (T) (object) (uint) ((uint) (object) x / y)
				: typeof(T) == typeof(long) ? (T) (object) (long) ((long) (object) x / y)
				: typeof(T) == typeof(ulong) ? (T) (object) (ulong) ((ulong) (object) x / y)
				: typeof(T) == typeof(float) ? (T) (object) (float) ((float) (object) x / y)
				: typeof(T) == typeof(decimal) ? (T) (object) ((decimal) (object) x / (decimal) y)
				: TypeNotSupported();
		}

		#endregion

		#region Round...

		/// <summary>Rounds the specified value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Round(T x, int precision)
		{
			// double and decimal round to precision fractional digits with midpoints moving away
			// from zero, so at precision 0, 2.5 becomes 3 and -2.5 becomes -3. float is widened to
			// double, rounded and narrowed back. Integer types come back unchanged whatever
			// precision is. Math.Round throws ArgumentOutOfRangeException when precision is
			// outside 0 to 15 for double or 0 to 28 for decimal.
			return typeof(T) == typeof(double) ? (T) (object) Math.Round((double) (object) x, precision, MidpointRounding.AwayFromZero)
				: typeof(T) == typeof(float) ? (T)(object)(float)Math.Round((double)(float)(object) x, precision, MidpointRounding.AwayFromZero)
				: typeof(T) == typeof(decimal) ? (T) (object) Math.Round((decimal) (object) x, precision, MidpointRounding.AwayFromZero)
				: typeof(T) == typeof(int) || typeof(T) == typeof(uint) || typeof(T) == typeof(long) || typeof(T) == typeof(ulong) ? x
				: TypeNotSupported();
		}

		/// <summary>Rounds the specified value, and stores the result in the target variable</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Round(ref T x, int precision, out T r)
		{
			// Same rules as Round(T, int), with the result written to r; x is only read.
			if (typeof(T) == typeof(double))
			{
				r = (T)(object)Math.Round((double)(object)x, precision, MidpointRounding.AwayFromZero);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				r = (T)(object)(float)Math.Round((double)(float)(object)x, precision, MidpointRounding.AwayFromZero);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				r = (T)(object)Math.Round((decimal)(object)x, precision, MidpointRounding.AwayFromZero);
				return;
			}
			if (typeof(T) == typeof(int) || typeof(T) == typeof(uint) || typeof(T) == typeof(long) || typeof(T) == typeof(ulong))
			{
				// Integer values have no fractional digits, so they are copied whatever precision
				// is.
				r = x;
				return;
			}
			// Gives r a value on the unsupported path, as an out parameter requires, before the
			// throw.
			r = default(T);
			TypeNotSupportedVoid();
		}

		/// <summary>Rounds the specified value</summary>
		public static Maybe<T> Round(Maybe<T> x, int precision)
		{
			// Only a Maybe holding a value is rounded; an empty or failed x is returned as it came
			// in.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			return x.HasValue ? new Maybe<T>(Round(x.Value, precision)) : x;
		}

		#endregion

		#region Abs..

		/// <summary>Absolute value of the specified <paramref name="x"/></summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Abs(T x)
		{
			// Math.Abs throws OverflowException for int.MinValue and long.MinValue, whose
			// magnitude has no positive counterpart in their type. uint and ulong are already
			// non-negative and come back as they are. For double and float, -0.0 becomes 0.0 and
			// NaN stays NaN.
			return typeof(T) == typeof(int) ? (T) (object) Math.Abs((int) (object) x)
				: typeof(T) == typeof(double) ? (T) (object) Math.Abs((double) (object) x)
				: typeof(T) == typeof(uint) ? x
				: typeof(T) == typeof(long) ? (T) (object) Math.Abs((long) (object) x)
				: typeof(T) == typeof(ulong) ? x
				: typeof(T) == typeof(float) ? (T) (object) Math.Abs((float) (object) x)
				: typeof(T) == typeof(decimal) ? (T) (object) Math.Abs((decimal) (object) x)
				: TypeNotSupported();
		}

		/// <summary>Absolute value of the specified <paramref name="x"/></summary>
		public static Maybe<T> Abs(Maybe<T> x)
		{
			// An empty or failed x passes through untouched; only a held value is replaced by its
			// absolute value.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			return x.HasValue ? new Maybe<T>(Abs(x.Value)) : x;
		}

		#endregion

		#region Max...

		/// <summary>Returns the maximum value of a two integers</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Max(T x, T y)
		{
			// Math.Max per concrete type; for double and float a NaN on either side makes the
			// result NaN.
			return typeof(T) == typeof(int) ? (T) (object) Math.Max((int) (object) x, (int) (object) y)
				: typeof(T) == typeof(double) ? (T) (object) Math.Max((double) (object) x, (double) (object) y)
				: typeof(T) == typeof(uint) ? (T) (object) Math.Max((uint) (object) x, (uint) (object) y)
				: typeof(T) == typeof(long) ? (T) (object) Math.Max((long) (object) x, (long) (object) y)
				: typeof(T) == typeof(ulong) ? (T) (object) Math.Max((ulong) (object) x, (ulong) (object) y)
				: typeof(T) == typeof(float) ? (T) (object) Math.Max((float) (object) x, (float) (object) y)
				: typeof(T) == typeof(decimal) ? (T) (object) Math.Max((decimal) (object) x, (decimal) (object) y)
				: TypeNotSupported();
		}

		/// <summary>Returns the maximum value of three integers</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Max(T x, T y, T z)
		{
			// Evaluated as Max(Max(x, y), z), so for floating T a NaN among any of the three
			// arguments yields NaN.
			return typeof(T) == typeof(int) ? (T) (object) Math.Max(Math.Max((int) (object) x, (int) (object) y), (int) (object) z)
				: typeof(T) == typeof(double) ? (T) (object) Math.Max(Math.Max((double) (object) x, (double) (object) y), (double) (object) z)
				: typeof(T) == typeof(uint) ? (T) (object) Math.Max(Math.Max((uint) (object) x, (uint) (object) y), (uint) (object) z)
				: typeof(T) == typeof(long) ? (T) (object) Math.Max(Math.Max((long) (object) x, (long) (object) y), (long) (object) z)
				: typeof(T) == typeof(ulong) ? (T) (object) Math.Max(Math.Max((ulong) (object) x, (ulong) (object) y), (ulong) (object) z)
				: typeof(T) == typeof(float) ? (T) (object) Math.Max(Math.Max((float) (object) x, (float) (object) y), (float) (object) z)
				: typeof(T) == typeof(decimal) ? (T) (object) Math.Max(Math.Max((decimal) (object) x, (decimal) (object) y), (decimal) (object) z)
				: TypeNotSupported();
		}

		/// <summary>Returns the maximum value of two integers</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Max(ref T x, ref T y, out T r)
		{
			// Stores the larger of x and y in r; both inputs are only read.
			if (typeof(T) == typeof(int))
			{
				r = (T)(object)Math.Max((int)(object)x, (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				r = (T)(object)Math.Max((double)(object)x, (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				r = (T)(object)Math.Max((uint)(object)x, (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				r = (T)(object)Math.Max((long)(object)x, (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				r = (T)(object)Math.Max((ulong)(object)x, (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				r = (T)(object)Math.Max((float)(object)x, (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				r = (T)(object)Math.Max((decimal)(object)x, (decimal)(object)y);
				return;
			}
			// Gives r a value on the unsupported path, as an out parameter requires, before the
			// throw.
			r = default(T);
			TypeNotSupportedVoid();
		}

		/// <summary>Returns the maximum value of all integers in the vector</summary>
		public static T Max(T[] xs)
		{
			// Seeds with xs[0] and folds the remaining elements with Math.Max, so a one-element
			// array returns that element. xs must be non-null and non-empty: reading xs[0] throws
			// IndexOutOfRangeException on an empty array and NullReferenceException on null. For
			// floating T one NaN makes the result NaN.
			if (typeof(T) == typeof(int))
			{
				var tmp = (int)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Max(tmp, (int)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Max(tmp, (double)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Max(tmp, (uint)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Max(tmp, (long)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Max(tmp, (ulong)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Max(tmp, (float)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Max(tmp, (decimal)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			// An unsupported T reaches this without reading xs.
			return TypeNotSupported();
		}

		/// <summary>Performs element-wise max operation on two vectors</summary>
		public static T[] Max(T[] xs, T[] ys)
		{
			// Allocates the result from xs's length and delegates; an empty xs returns before ys's
			// length is compared.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			if (xs.Length == 0) return [ ];

			T[] result = new T[xs.Length];
			Max(xs, ys, result);
			return result;
		}

		/// <summary>
		/// Element-wise Math.Max into result. As with the arithmetic forms, result may be xs or ys,
		/// because each index is read before it is written and no index is revisited.
		/// </summary>
		public static void Max(T[] xs, T[] ys, T[] result)
		{
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			Contract.NotNull(result);

			// Both length checks come before any write, so a mismatch leaves result untouched.
			if (xs.Length != ys.Length) throw new ArgumentException("Both vectors must have the same length", nameof(ys));
			if (xs.Length != result.Length) throw new ArgumentException("Both vectors must have the same length", nameof(result));

			if (typeof(T) == typeof(int))
			{
				var tmp = (int[])(object)result;
				var a = (int[])(object)xs;
				var b = (int[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Max(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double[])(object)result;
				var a = (double[])(object)xs;
				var b = (double[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Max(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint[])(object)result;
				var a = (uint[])(object)xs;
				var b = (uint[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Max(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long[])(object)result;
				var a = (long[])(object)xs;
				var b = (long[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Max(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong[])(object)result;
				var a = (ulong[])(object)xs;
				var b = (ulong[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Max(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float[])(object)result;
				var a = (float[])(object)xs;
				var b = (float[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Max(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal[])(object)result;
				var a = (decimal[])(object)xs;
				var b = (decimal[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Max(a[i], b[i]);
				}
				return;
			}
			// Reached only for an unsupported T, after validation.
			TypeNotSupportedVoid();
		}

		/// <summary>Returns the maximum value of two integers, or an empty Maybe if either value is empty</summary>
		public static Maybe<T> Max(Maybe<T> x, Maybe<T> y)
		{
			// Besides the empty rule, failures propagate: an unsupported T gives a failed Maybe,
			// and when neither side is empty and they do not both hold values, x is returned if it
			// failed, otherwise y.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			if (x.HasValue && y.HasValue) return new Maybe<T>(Max(x.Value, y.Value));
			if (x.IsEmpty || y.IsEmpty) return Maybe<T>.Nothing;
			return x.Failed ? x : y;
		}
		#endregion

		#region Min...

		/// <summary>Returns the minimum value of two integers</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Min(T x, T y)
		{
			// Math.Min per concrete type; for double and float a NaN on either side makes the
			// result NaN.
			return typeof(T) == typeof(int) ? (T) (object) Math.Min((int) (object) x, (int) (object) y)
				: typeof(T) == typeof(double) ? (T) (object) Math.Min((double) (object) x, (double) (object) y)
				: typeof(T) == typeof(uint) ? (T) (object) Math.Min((uint) (object) x, (uint) (object) y)
				: typeof(T) == typeof(long) ? (T) (object) Math.Min((long) (object) x, (long) (object) y)
				: typeof(T) == typeof(ulong) ? (T) (object) Math.Min((ulong) (object) x, (ulong) (object) y)
				: typeof(T) == typeof(float) ? (T) (object) Math.Min((float) (object) x, (float) (object) y)
				: typeof(T) == typeof(decimal) ? (T) (object) Math.Min((decimal) (object) x, (decimal) (object) y)
				: TypeNotSupported();
		}

		/// <summary>Returns the minimum value of three integers</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T Min(T x, T y, T z)
		{
			// Evaluated as Min(Min(x, y), z), so for floating T a NaN among any of the three
			// arguments yields NaN.
			return typeof(T) == typeof(int) ? (T) (object) Math.Min(Math.Min((int) (object) x, (int) (object) y), (int) (object) z)
				: typeof(T) == typeof(double) ? (T) (object) Math.Min(Math.Min((double) (object) x, (double) (object) y), (double) (object) z)
				: typeof(T) == typeof(uint) ? (T) (object) Math.Min(Math.Min((uint) (object) x, (uint) (object) y), (uint) (object) z)
				: typeof(T) == typeof(long) ? (T) (object) Math.Min(Math.Min((long) (object) x, (long) (object) y), (long) (object) z)
				: typeof(T) == typeof(ulong) ? (T) (object) Math.Min(Math.Min((ulong) (object) x, (ulong) (object) y), (ulong) (object) z)
				: typeof(T) == typeof(float) ? (T) (object) Math.Min(Math.Min((float) (object) x, (float) (object) y), (float) (object) z)
				: typeof(T) == typeof(decimal) ? (T) (object) Math.Min(Math.Min((decimal) (object) x, (decimal) (object) y), (decimal) (object) z)
				: TypeNotSupported();
		}

		/// <summary>
		/// Stores the smaller of x and y in r; neither input is written.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Min(ref T x, ref T y, out T r)
		{
			if (typeof(T) == typeof(int))
			{
				r = (T)(object)Math.Min((int)(object)x, (int)(object)y);
				return;
			}
			if (typeof(T) == typeof(double))
			{
				r = (T)(object)Math.Min((double)(object)x, (double)(object)y);
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				r = (T)(object)Math.Min((uint)(object)x, (uint)(object)y);
				return;
			}
			if (typeof(T) == typeof(long))
			{
				r = (T)(object)Math.Min((long)(object)x, (long)(object)y);
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				r = (T)(object)Math.Min((ulong)(object)x, (ulong)(object)y);
				return;
			}
			if (typeof(T) == typeof(float))
			{
				r = (T)(object)Math.Min((float)(object)x, (float)(object)y);
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				r = (T)(object)Math.Min((decimal)(object)x, (decimal)(object)y);
				return;
			}
			// Gives r a value on the unsupported path, as an out parameter requires, before the
			// throw.
			r = default(T);
			TypeNotSupportedVoid();
		}

		/// <summary>Returns the minimum value of all integers in the vector</summary>
		public static T Min(T[] xs)
		{
			// Seeds with xs[0] and folds the rest with Math.Min; for a single element that element
			// is returned. An empty or null xs throws when xs[0] is read, and for floating T a
			// single NaN makes the result NaN.
			if (typeof(T) == typeof(int))
			{
				var tmp = (int)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Min(tmp, (int)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Min(tmp, (double)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Min(tmp, (uint)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Min(tmp, (long)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Min(tmp, (ulong)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Min(tmp, (float)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal)(object)xs[0];
				for (int i = 1; i < xs.Length; i++)
				{
					tmp = Math.Min(tmp, (decimal)(object)xs[i]);
				}
				return (T)(object)tmp;
			}
			// An unsupported T reaches this without reading xs.
			return TypeNotSupported();
		}

		/// <summary>Performs element-wise min operation on two vectors</summary>
		public static T[] Min(T[] xs, T[] ys)
		{
			// Sizes the result from xs and delegates to the in-place overload; an empty xs returns
			// at once without comparing lengths.
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			if (xs.Length == 0) return [ ];

			T[] result = new T[xs.Length];
			Min(xs, ys, result);
			return result;
		}

		/// <summary>
		/// Element-wise Math.Min into result; result may be the same array as xs or ys, since each
		/// index reads both operands before it is overwritten.
		/// </summary>
		public static void Min(T[] xs, T[] ys, T[] result)
		{
			Contract.NotNull(xs);
			Contract.NotNull(ys);
			Contract.NotNull(result);

			// Lengths are validated before any element is written, so a failed check leaves result
			// as it was.
			if (xs.Length != ys.Length) throw new ArgumentException("Both vectors must have the same length", nameof(ys));
			if (xs.Length != result.Length) throw new ArgumentException("Both vectors must have the same length", nameof(result));

			if (typeof(T) == typeof(int))
			{
				var tmp = (int[])(object)result;
				var a = (int[])(object)xs;
				var b = (int[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Min(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(double))
			{
				var tmp = (double[])(object)result;
				var a = (double[])(object)xs;
				var b = (double[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Min(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(uint))
			{
				var tmp = (uint[])(object)result;
				var a = (uint[])(object)xs;
				var b = (uint[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Min(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(long))
			{
				var tmp = (long[])(object)result;
				var a = (long[])(object)xs;
				var b = (long[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Min(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(ulong))
			{
				var tmp = (ulong[])(object)result;
				var a = (ulong[])(object)xs;
				var b = (ulong[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Min(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(float))
			{
				var tmp = (float[])(object)result;
				var a = (float[])(object)xs;
				var b = (float[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Min(a[i], b[i]);
				}
				return;
			}
			if (typeof(T) == typeof(decimal))
			{
				var tmp = (decimal[])(object)result;
				var a = (decimal[])(object)xs;
				var b = (decimal[])(object)ys;
				for (int i = 0; i < xs.Length; i++)
				{
					tmp[i] = Math.Min(a[i], b[i]);
				}
				return;
			}
			// Reached only for an unsupported T, after validation.
			TypeNotSupportedVoid();
		}

		/// <summary>Returns the minimum value of two integers, or an empty Maybe if either value is empty</summary>
		public static Maybe<T> Min(Maybe<T> x, Maybe<T> y)
		{
			// An unsupported T gives a failed Maybe; two values give their minimum; an empty side
			// gives Nothing; otherwise x is returned if it failed, else y.
			if (!IsSupported()) return TypeNotSupportedMaybe();
			if (x.HasValue && y.HasValue) return new Maybe<T>(Min(x.Value, y.Value));
			if (x.IsEmpty || y.IsEmpty) return Maybe<T>.Nothing;
			return x.Failed ? x : y;
		}

		#endregion

	}

}
