/*
 * Wraps a double together with a flag saying whether the counter holds a value, so that rule code
 * can add up, scale, compare and round readings where some may be missing. An empty counter always
 * keeps 0 as its stored number, because every constructor stores GetValueOrDefault() or the given
 * number and the default struct is zeroed; GetValueOrZero, the sums and Max rely on this. Adding
 * two counters treats an empty side as 0 and stays empty only when both sides are empty.
 * Multiplying, dividing, flooring, ceiling and rounding keep an empty counter empty, and reading
 * Value or converting to a non-nullable number throws when empty.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.ManagementMib;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>
	/// The debugger shows the ToString() text without quotes, so an empty counter appears as null
	/// and a filled one as its round-trip number.
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public readonly struct CounterValue : IEquatable<CounterValue>, IEquatable<double>, IEquatable<double?>
	{
		// A counter is either equal to a value, or is empty
		// - Sums : ignore empty counters

		public static readonly CounterValue None = default;
		/// <summary>
		/// False for None and for default(CounterValue); in that case m_value is 0.
		/// </summary>
		public readonly bool HasValue;

		/// <summary>
		/// Holds the value 0, so it is not equal to None and has a different hash code.
		/// </summary>
		public static readonly CounterValue Zero = new CounterValue(0d);

		/// <summary>
		/// Stays 0 whenever HasValue is false, since every constructor stores GetValueOrDefault()
		/// for a null input.
		/// </summary>
		private readonly double m_value;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterValue(double value)
		{
			this.HasValue = true;
			this.m_value = value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterValue(double? value)
		{
			// A null input gives an empty counter whose stored number is 0, the same state as
			// None.
			this.HasValue = value != null;
			this.m_value = value.GetValueOrDefault();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterValue(int value)
		{
			this.HasValue = true;
			this.m_value = value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterValue(int? value)
		{
			this.HasValue = value != null;
			this.m_value = value.GetValueOrDefault();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterValue(long value)
		{
			this.HasValue = true;
			this.m_value = value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterValue(long? value)
		{
			this.HasValue = value != null;
			this.m_value = value.GetValueOrDefault();
		}

		/// <summary>
		/// Unlike GetValueOrZero, this getter refuses to return the stored 0 of an empty counter.
		/// </summary>
		public double Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if (!this.HasValue) CannotAccessNullValue();
				return this.m_value;
			}
		}

		/// <summary>
		/// The throw sits in this separate non-inlined helper, so the inlined Value getter stays
		/// small.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining), DoesNotReturn]

		private static double CannotAccessNullValue()
		{
			throw new InvalidOperationException("Aggregate counter value is null.");
		}

		/// <summary>
		/// Needs no check because an empty counter always stores 0, so None returns 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public double GetValueOrZero()
		{
			return this.m_value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator double? (CounterValue value)
		{
			return !value.HasValue ? null : value.m_value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator int? (CounterValue value)
		{
			// Checked cast: the fraction is cut toward zero (2.7 becomes 2, -2.7 becomes -2), and
			// a number outside the int range or NaN throws OverflowException.
			return !value.HasValue ? null : checked((int) value.m_value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator long? (CounterValue value)
		{
			return !value.HasValue ? null : checked((long) value.m_value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator CounterValue(double? value)
		{
			return new CounterValue(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator CounterValue(int? value)
		{
			return new CounterValue(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator CounterValue(long? value)
		{
			return new CounterValue(value);
		}

		/// <summary>
		/// Goes through Value, so converting an empty counter throws InvalidOperationException
		/// rather than giving 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator double(CounterValue value)
		{
			return value.Value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator int(CounterValue value)
		{
			// Throws InvalidOperationException when empty and OverflowException when the number
			// does not fit in an int.
			return checked((int) value.Value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator long(CounterValue value)
		{
			return checked((long) value.Value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator CounterValue(double value)
		{
			return new CounterValue(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator CounterValue(int value)
		{
			return new CounterValue(value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator CounterValue(long value)
		{
			return new CounterValue(value);
		}

		#region Operators...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator +(CounterValue left, CounterValue right)
		{
			// An empty side counts as 0: None + 5 gives 5, while None + None stays None.
			return (left.HasValue || right.HasValue) ? new CounterValue(left.m_value + right.m_value) : CounterValue.None;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator +(CounterValue left, double right)
		{
			// A plain number always yields a filled counter, even when left is empty: None + 3
			// gives 3.
			return new CounterValue(left.m_value + right);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator +(CounterValue left, double? right)
		{
			// Empty only when both sides are empty: None + (double?)null is None, and None + 2.0
			// gives 2.
			return (left.HasValue || right != null) ? new CounterValue(left.m_value + right.GetValueOrDefault()) : None;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator +(CounterValue left, int right)
		{
			return new CounterValue(left.m_value + right);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator +(CounterValue left, int? right)
		{
			return (left.HasValue || right != null) ? new CounterValue(left.m_value + right.GetValueOrDefault()) : CounterValue.None;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator +(CounterValue left, long right)
		{
			return new CounterValue(left.m_value + right);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator +(CounterValue left, long? right)
		{
			return (left.HasValue || right != null) ? new CounterValue(left.m_value + right.GetValueOrDefault()) : CounterValue.None;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue operator ++(CounterValue value)
		{
			// Always yields a value, so incrementing None gives 1.
			return new CounterValue(value.m_value + 1d);
		}

		public static CounterValue operator *(CounterValue left, double right)
		{
			// An empty counter stays empty however large the factor.
			return !left.HasValue ? CounterValue.None : new CounterValue(left.m_value * right);
		}

		public static CounterValue operator /(CounterValue left, double right)
		{
			// Division follows double rules: 5 / 0 gives positive infinity, and 0 / 0 gives NaN
			// rather than an exception.
			return !left.HasValue ? CounterValue.None : new CounterValue(left.m_value / right);
		}

		public static CounterValue operator *(CounterValue left, int right)
		{
			return !left.HasValue ? CounterValue.None : new CounterValue(left.m_value * right);
		}

		public static CounterValue operator /(CounterValue left, int right)
		{
			// The stored double is divided, so 5 / 2 gives 2.5 and not integer division.
			return !left.HasValue ? CounterValue.None : new CounterValue(left.m_value / right);
		}

		public static CounterValue operator *(CounterValue left, long right)
		{
			return !left.HasValue ? CounterValue.None : new CounterValue(left.m_value * right);
		}

		public static CounterValue operator /(CounterValue left, long right)
		{
			return !left.HasValue ? CounterValue.None : new CounterValue(left.m_value / right);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(CounterValue left, CounterValue right)
		{
			// Both the number and the flag must match, so None == Zero is false; a counter holding
			// NaN is never equal, not even to itself.
			return left.m_value == right.m_value && left.HasValue == right.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(CounterValue left, CounterValue right)
		{
			return left.m_value != right.m_value || left.HasValue != right.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(CounterValue left, double right)
		{
			// An empty counter never equals a plain number, so None == 0 is false although it
			// stores 0.
			return left.m_value == right && left.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(CounterValue left, double right)
		{
			return left.m_value != right || !left.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(CounterValue left, int right)
		{
			return left.m_value == right && left.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(CounterValue left, int right)
		{
			return left.m_value != right || !left.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(CounterValue left, long right)
		{
			return left.m_value == right && left.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(CounterValue left, long right)
		{
			return left.m_value != right || !left.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(CounterValue left, double? right)
		{
			// Null equals an empty counter: None == (double?)null is true, and Zero ==
			// (double?)null is false.
			return left.HasValue == (right != null) && left.m_value == right.GetValueOrDefault();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(CounterValue left, double? right)
		{
			return left.HasValue != (right != null) || left.m_value != right.GetValueOrDefault();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(CounterValue left, int? right)
		{
			return left.HasValue == (right != null) && left.m_value == right.GetValueOrDefault();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(CounterValue left, int? right)
		{
			return left.HasValue != (right != null) || left.m_value != right.GetValueOrDefault();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(CounterValue left, long? right)
		{
			return left.HasValue == (right != null) && left.m_value == right.GetValueOrDefault();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(CounterValue left, long? right)
		{
			return left.HasValue != (right != null) || left.m_value != right.GetValueOrDefault();
		}

		#endregion

		/// <summary>
		/// Only boxed CounterValue, double, int and long can match. Any other type, and a null
		/// object, return false, even for None.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is CounterValue cv) return Equals(cv);
			if (obj is double d) return Equals(d);
			if (obj is int i) return Equals(i);
			if (obj is long l) return Equals(l);
			return false;
		}

		public override int GetHashCode()
		{
			// Empty counters all hash to -1. Filled ones use the double hash, so Zero and None
			// normally land in different buckets.
			return this.HasValue ? this.m_value.GetHashCode() : -1;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(CounterValue other)
		{
			return other.m_value == this.m_value && other.HasValue == HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(double other)
		{
			return other == this.m_value && this.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(double? other)
		{
			// A null nullable matches only an empty counter, because the flags must agree and both
			// sides then compare as 0.
			return other.GetValueOrDefault() == this.m_value && other.HasValue == this.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(int other)
		{
			return other == this.m_value && this.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(int? other)
		{
			return other.GetValueOrDefault() == this.m_value && other.HasValue == this.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(long other)
		{
			return other == this.m_value && this.HasValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(long? other)
		{
			return other.GetValueOrDefault() == this.m_value && other.HasValue == this.HasValue;
		}

		public override string ToString()
		{
			// The "R" format with the invariant culture gives text that parses back to the same
			// double; an empty counter prints the word null.
			return this.HasValue ? this.m_value.ToString("R", CultureInfo.InvariantCulture) : "null";
		}

		public static CounterValue Max(CounterValue a, CounterValue b)
		{
			// An empty argument counts as 0, so Max(None, -3) gives 0 rather than -3; the result
			// is None only when both are empty.
			if (a.HasValue || b.HasValue) return new CounterValue(Math.Max(a.GetValueOrZero(), b.GetValueOrZero()));
			return None;
		}


		public static CounterValue Max(CounterValue a, CounterValue b, CounterValue c)
		{
			// Same rule over three counters: Max(None, -1, -4) gives 0.
			if (a.HasValue || b.HasValue || c.HasValue) return new CounterValue(Math.Max(Math.Max(a.GetValueOrZero(), b.GetValueOrZero()), c.GetValueOrZero()));
			return None;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue Floor(CounterValue x)
		{
			return x.HasValue ? new CounterValue(Math.Floor(x.m_value)) : None;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue Ceiling(CounterValue x)
		{
			return x.HasValue ? new CounterValue(Math.Ceiling(x.m_value)) : None;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue Round(CounterValue x)
		{
			// Midpoints round away from zero: 2.5 gives 3 and -2.5 gives -3, where the default
			// Math.Round would give 2 and -2.
			return x.HasValue ? new CounterValue(Math.Round(x.m_value, MidpointRounding.AwayFromZero)) : None;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterValue Round(CounterValue x, int decimals)
		{
			// An empty counter stays empty; a filled one is rounded to the given number of
			// decimals, with midpoints away from zero.
			return x.HasValue ? new CounterValue(Math.Round(x.m_value, decimals, MidpointRounding.AwayFromZero)) : None;
		}
	}

}
