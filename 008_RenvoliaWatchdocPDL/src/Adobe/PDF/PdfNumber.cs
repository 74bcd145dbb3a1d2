/*
 * A PDF numeric value that keeps integers exact and stores any other number as a double. Each
 * instance holds a flag and a 64-bit Raw payload whose meaning depends on the flag. Unsigned means
 * a non-negative integer, signed means a negative integer in two's complement, and decimal means a
 * non-integral double packed by DiyDouble. The constructors choose the flag, and every reader,
 * serializer and comparison switches on it to decode Raw; an unknown flag throws
 * InvalidOperationException. Both fields are readonly, so instances never change and shared
 * instances for common small values are built once.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Renvolia.Mathematics;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF value Number</summary>
	public sealed class PdfNumber : PdfValue
	{
		/// <summary>Common numbers</summary>
		public static readonly PdfNumber Zero = new PdfNumber(0);
		/// <summary>
		/// Static initializers run in textual order, and CreateSmallNumbers reads Zero, One and
		/// MinusOne; these must stay above the two tables, or the tables would get null in their
		/// first slots.
		/// </summary>
		public static readonly PdfNumber One = new PdfNumber(1);
		public static readonly PdfNumber MinusOne = new PdfNumber(-1);
		public static readonly PdfNumber NaN = new PdfNumber(double.NaN);

		/// <summary>
		/// Index i holds the value i for 0 to 99 in the positive table, and -1 - i in the negative
		/// table, so index 9 there holds -10.
		/// </summary>
		internal static readonly PdfValue[] SmallPositiveNumbers = CreateSmallNumbers(100, false);
		internal static readonly PdfValue[] SmallNegativeNumbers = CreateSmallNumbers(10, true);

		/// <summary>
		/// Builds a table of shared instances, reusing the common instances for the first slots so
		/// that 0, 1 and -1 exist only once.
		/// </summary>
		private static PdfValue[] CreateSmallNumbers(int range, bool negative)
		{
			var numbers = new PdfValue[range];
			if (negative)
			{
				numbers[0] = PdfNumber.MinusOne;
				for(int i = 1; i < numbers.Length; i++)
				{
					numbers[i] = new PdfNumber(-1 - i);
				}
			}
			else
			{
				numbers[0] = PdfNumber.Zero;
				numbers[1] = PdfNumber.One;
				for (int i = 2; i < numbers.Length; i++)
				{
					// The ulong constructor always sets the unsigned flag, which is correct here
					// because i is never negative.
					numbers[i] = new PdfNumber((ulong)i);
				}

			}
			return numbers;
		}

		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.Number;

		/// <summary>
		/// The signed flag is set only for negative integers, so an unsigned number is always zero
		/// or more and a signed one is always below zero.
		/// </summary>
		private const int FLAG_UNSIGNED = 0;
		private const int FLAG_SIGNED = 1;
		private const int FLAG_DECIMAL = 2;

		private readonly int Flags;
		/// <summary>
		/// Holds the integer bits for both integer flags, or the packed double for the decimal
		/// flag; it cannot be read without knowing Flags.
		/// </summary>
		private readonly ulong Raw;

		/// <summary>Create a new Number from a signed Int32</summary>
		public PdfNumber(int value)
		{
			// Raw keeps the two's complement bits, so -5 is stored as 0xFFFFFFFFFFFFFFFB and reads
			// back as -5 once cast to long.
			this.Flags = (value < 0 ? FLAG_SIGNED : FLAG_UNSIGNED);
			this.Raw = unchecked((ulong) value);
		}

		/// <summary>Create a new Number from a signed Int64</summary>
		public PdfNumber(long value)
		{
			this.Flags = (value < 0 ? FLAG_SIGNED : FLAG_UNSIGNED);
			this.Raw = unchecked((ulong) value);
		}

		/// <summary>Create a new Number from a unsigned Int32</summary>
		public PdfNumber(uint value)
		{
			this.Flags = FLAG_UNSIGNED;
			this.Raw = value;
		}

		/// <summary>Create a new Number from a unsigned Int64</summary>
		public PdfNumber(ulong value)
		{
			this.Flags = FLAG_UNSIGNED;
			this.Raw = value;
		}

		/// <summary>Create a new Number from a Decimal Float</summary>
		public PdfNumber(float value)
		{
			// A float that holds a whole number becomes an integer: 3.0f is stored as unsigned 3
			// and -4.0f as signed -4, while 2.5f takes the decimal branch.
			var intValue = (long) value;
			if (intValue == value)
			{ // Is it an integer?
				this.Flags = (intValue < 0 ? FLAG_SIGNED : FLAG_UNSIGNED);
				this.Raw = unchecked((ulong) intValue);
			}
			else
			{ // This is a decimal, we want to keep as much precision as possible!
				this.Flags = FLAG_DECIMAL;
				this.Raw = DiyDouble.ToRaw(value);
			}
		}

		/// <summary>Create a new Number from a Decimal Double</summary>
		public PdfNumber(double value)
		{
			// NaN never compares equal to the cast result, so it always takes the decimal branch.
			// Negative zero casts to 0 and compares equal, so it is stored as unsigned 0.
			var intValue = (long) value;
			if (intValue == value)
			{ // Is it an integer?
				this.Flags = (intValue < 0 ? FLAG_SIGNED : FLAG_UNSIGNED);
				this.Raw = unchecked((ulong) intValue);
			}
			else
			{ // This is a decimal, we want to keep as much precision as possible!
				this.Flags = FLAG_DECIMAL;
				this.Raw = DiyDouble.ToRaw(value);
			}
		}

		/// <summary>Literal representation of this number</summary>
		public string Literal
		{
			get
			{
				switch (this.Flags)
				{
					case FLAG_UNSIGNED:
					{
						// Unsigned values print directly, which keeps values above long.MaxValue
						// intact.
						return this.Raw.ToString(CultureInfo.InvariantCulture);
					}
					case FLAG_SIGNED:
					{
						// Casting the two's complement bits back to long restores the negative
						// value before printing.
						return ((long) this.Raw).ToString(CultureInfo.InvariantCulture);
					}
					case FLAG_DECIMAL:
					{
						// The invariant culture makes the decimal separator a dot whatever the
						// current locale is.
						return DiyDouble.FromRaw(this.Raw).ToString(CultureInfo.InvariantCulture);
					}
					default:
					{
						throw new InvalidOperationException();
					}
				}
			}
		}

		/// <summary>True if this number was raed as a decimal</summary>
		public bool IsDecimal => this.Flags == FLAG_DECIMAL;

		/// <summary>True if this number was read as an signed integer</summary>
		public bool IsSigned => this.Flags == FLAG_SIGNED;

		#region Integer Converters

		/// <summary>Read the number as an Int32 number</summary>
		public int ReadAsInt32()
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					// The checked cast throws OverflowException for any unsigned value above
					// int.MaxValue.
					return checked((int) this.Raw);
				}
				case FLAG_SIGNED:
				{
					return unchecked((int) this.Raw);
				}
				case FLAG_DECIMAL:
				{
					// The checked cast truncates toward zero, so 2.7 reads as 2, and it throws for
					// values outside the int range.
					return checked((int) DiyDouble.FromRaw(this.Raw));
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Read the number as an Int64 number</summary>
		public long ReadAsInt64()
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return checked((long) this.Raw);
				}
				case FLAG_SIGNED:
				{
					return unchecked((long) this.Raw);
				}
				case FLAG_DECIMAL:
				{
					return checked((long) DiyDouble.FromRaw(this.Raw));
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Try to read this number as an integer</summary>
		public bool TryReadAsInt32(out int result)
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					result = unchecked((int) this.Raw);
					// The result always gets the low 32 bits, but the method reports success only
					// when the value fits; for example, 3000000000 yields false.
					return this.Raw <= Int32.MaxValue;
				}
				case FLAG_SIGNED:
				{
					result = unchecked((int) this.Raw);
					// A signed value is always negative, so the lower bound is the only limit left
					// to check.
					return unchecked((long) this.Raw) >= Int32.MinValue;
				}
				case FLAG_DECIMAL:
				{
					var value = DiyDouble.FromRaw(this.Raw);
					result = unchecked((int) value);
					// The check succeeds only for whole numbers in range: 2.5 gives result 2 and
					// returns false.
					return result == value;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Try to read this number as an integer</summary>
		public bool TryReadAsInt64(out long result)
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					result = unchecked((long) this.Raw);
					// Raw above long.MaxValue reinterprets as negative, so a negative result marks
					// overflow.
					return result >= 0;
				}
				case FLAG_SIGNED:
				{
					result = unchecked((long) this.Raw);
					return true;
				}
				case FLAG_DECIMAL:
				{
					var value = DiyDouble.FromRaw(this.Raw);
					result = unchecked((long) value);
					return result == value;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Read the number as an Unsigned Int32 number</summary>
		public uint ReadAsUInt32()
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return checked((uint) this.Raw);
				}
				case FLAG_SIGNED:
				{
					// The signed flag only ever holds negative values, so no unsigned reading is
					// possible.
					throw new OverflowException("Cannot read negative number as unsigned");
				}
				case FLAG_DECIMAL:
				{
					return checked((uint) DiyDouble.FromRaw(this.Raw));
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Read the number as an Unsigned Int64 number</summary>
		public ulong ReadAsUInt64()
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return this.Raw;
				}
				case FLAG_SIGNED:
				{
					throw new OverflowException("Cannot read negative number as unsigned");
				}
				case FLAG_DECIMAL:
				{
					return checked((ulong) DiyDouble.FromRaw(this.Raw));
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Try to read this number as an unsigned integer</summary>
		public bool TryReadAsUInt32(out uint result)
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					result = unchecked((uint) this.Raw);
					// Values above uint.MaxValue still set result to their low 32 bits but return
					// false.
					return this.Raw <= UInt32.MaxValue;
				}
				case FLAG_SIGNED:
				{
					result = 0;
					return false;
				}
				case FLAG_DECIMAL:
				{
					var value = DiyDouble.FromRaw(this.Raw);
					result = unchecked((uint) value);
					// Succeeds only when the truncated value equals the double, so fractional
					// values give false.
					return result == value;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Try to read this number as an unsigned integer</summary>
		public bool TryReadAsUInt64(out ulong result)
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					result = this.Raw;
					return true;
				}
				case FLAG_SIGNED:
				{
					result = 0;
					return false;
				}
				case FLAG_DECIMAL:
				{
					var value = DiyDouble.FromRaw(this.Raw);
					result = unchecked((ulong) value);
					return result == value;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		#endregion

		#region Floating Point Converters

		/// <summary>Read the number as an Doble number</summary>
		public double ReadAsDouble()
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					// Integers above 2^53 may be rounded to the nearest double, so large values
					// can come back inexact.
					return this.Raw;
				}
				case FLAG_SIGNED:
				{
					return unchecked((long) this.Raw);
				}
				case FLAG_DECIMAL:
				{
					return DiyDouble.FromRaw(this.Raw);
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>Try to read this number as a double</summary>
		public bool TryReadAsUInt64(out double result)
		{
			// Selected over the ulong overload only by the double out parameter; the decimal case
			// always succeeds.
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					result = unchecked(this.Raw);
					return result == this.Raw;
				}
				case FLAG_SIGNED:
				{
					var value = unchecked((long) this.Raw);
					result = value;
					return result == value;
				}
				case FLAG_DECIMAL:
				{
					result = DiyDouble.FromRaw(this.Raw);
					return true;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		#endregion

		#region Equals / GetHashCode

		/// <summary>Reads the raw signed value of this number</summary>
		private long UnsafeAsSigned
		{
			// This reinterprets Raw without a flag check; callers must first confirm the signed
			// flag.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return unchecked((long) this.Raw); }
		}

		/// <summary>Reads the raw double value of this number</summary>
		private double UnsafeAsDecimal
		{
			// This is only meaningful when Flags is decimal; callers switch on Flags first.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return DiyDouble.FromRaw(this.Raw); }
		}

		/// <summary>Return the string literal (the same as .ToString())</summary>
		public override string ToString(string format)
		{
			// The format argument is ignored; the output is always the invariant literal.
			return this.Literal;
		}

		/// <summary>
		/// Writes the number with the width that matches its flag, so unsigned values above
		/// long.MaxValue and negative values both keep their exact value.
		/// </summary>
		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					writer.WriteValue(this.Raw);
					break;
				}
				case FLAG_SIGNED:
				{
					writer.WriteValue(this.UnsafeAsSigned);
					break;
				}
				case FLAG_DECIMAL:
				{
					writer.WriteValue(this.UnsafeAsDecimal);
					break;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>
		/// Builds the JSON number from the same per-flag decoding that JsonSerialize uses.
		/// </summary>
		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			switch (this.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return JsonNumber.Return(this.Raw);
				}
				case FLAG_SIGNED:
				{
					return JsonNumber.Return(unchecked((long) this.Raw));
				}
				case FLAG_DECIMAL:
				{
					return JsonNumber.Return(UnsafeAsDecimal);
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		public override int GetHashCode()
		{
			// Hashes the same two fields that Equals compares, so equal numbers always share a
			// hash.
			return HashCodes.Combine(this.Flags, this.Raw.GetHashCode());
		}

		public override bool Equals(object obj)
		{
			var other = obj as PdfNumber;
			return (object) other != null && Equals(other);
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfNumber;
			if ((object) o == null) return false;

			// Whole-number doubles are stored as integers, so new PdfNumber(5.0) and new
			// PdfNumber(5) match here.
			return o.Flags == this.Flags && o.Raw == this.Raw;
		}

		public static bool operator ==(PdfNumber left, PdfNumber right)
		{
			// Two null references count as equal; a single null on either side does not.
			if ((object) left == null) return (object) right == null;
			if ((object) right == null) return false;

			return left.Flags == right.Flags && left.Raw == right.Raw;
		}

		public static bool operator !=(PdfNumber left, PdfNumber right)
		{
			if ((object) left == null) return (object) right != null;
			if ((object) right == null) return true;

			return left.Flags != right.Flags || left.Raw != right.Raw;
		}

		public static bool operator ==(PdfNumber left, long right)
		{
			if ((object) left == null) return false;

			switch (left.Flags)
			{
				case FLAG_UNSIGNED:
				{
					// Without the sign check, Raw 2^64-1 would reinterpret as -1 and wrongly equal
					// right = -1.
					return right == unchecked((long) left.Raw) && right >= 0;
				}
				case FLAG_SIGNED:
				{
					return unchecked((long) left.Raw) == right;
				}
				case FLAG_DECIMAL:
				{
					return left.UnsafeAsDecimal == right;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		public static bool operator !=(PdfNumber left, long right)
		{
			if ((object) left == null) return true;

			switch (left.Flags)
			{
				case FLAG_UNSIGNED:
				{
					// This mirrors the == test: an unsigned number whose bits read as negative
					// never equals a negative right.
					return right != unchecked((long) left.Raw) || right < 0;
				}
				case FLAG_SIGNED:
				{
					return left.UnsafeAsSigned != right;
				}
				case FLAG_DECIMAL:
				{
					return left.UnsafeAsDecimal != right;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		public static bool operator ==(PdfNumber left, ulong right)
		{
			if ((object) left == null) return false;

			switch (left.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return right == left.Raw;
				}
				case FLAG_SIGNED:
				{
					// A signed number is always negative, so it can never equal an unsigned value.
					return false;
				}
				case FLAG_DECIMAL:
				{
					return left.UnsafeAsDecimal == right;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		public static bool operator !=(PdfNumber left, ulong right)
		{
			if ((object) left == null) return true;

			switch (left.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return right != left.Raw;
				}
				case FLAG_SIGNED:
				{
					return true;
				}
				case FLAG_DECIMAL:
				{
					return left.UnsafeAsDecimal != right;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		public static bool operator ==(PdfNumber left, double right)
		{
			if ((object) left == null) return false;

			if (Double.IsNaN(right))
			{
				// NaN never equals itself under IEEE comparison, so a NaN right matches only a
				// number that itself holds a decimal NaN.
				return left.Flags == FLAG_DECIMAL && Double.IsNaN(left.UnsafeAsDecimal);
			}

			switch (left.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return left.Raw == right;
				}
				case FLAG_SIGNED:
				{
					return left.UnsafeAsSigned == right;
				}
				case FLAG_DECIMAL:
				{
					return left.UnsafeAsDecimal == right;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		public static bool operator !=(PdfNumber left, double right)
		{
			if ((object) left == null) return true;

			if (Double.IsNaN(right))
			{
				// This mirrors the NaN rule of ==: any integer, or any non-NaN decimal, differs
				// from NaN.
				return left.Flags != FLAG_DECIMAL || !Double.IsNaN(left.UnsafeAsDecimal);
			}

			switch (left.Flags)
			{
				case FLAG_UNSIGNED:
				{
					return left.Raw != right;
				}
				case FLAG_SIGNED:
				{
					return left.UnsafeAsSigned != right;
				}
				case FLAG_DECIMAL:
				{
					return left.UnsafeAsDecimal != right;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		#endregion
	}

}
