namespace Renvolia.Time
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using Renvolia.Tools;

	/// <summary>Represents a point in time that can be precisely measured</summary>
	/// <remarks>Is typically calculated as the number of ticks of the Win32 High Performance Timer, that monitors an high-frequency counter on the motherboard. Precision is in the order of nanoseconds.</remarks>
	[DebuggerDisplay("Ticks={m_ticks}, {DebugView_Value}")]
	public struct Timestamp : IEquatable<Timestamp>, IComparable<Timestamp>
	{

		/// <summary>Null timestamp</summary>
		public static readonly Timestamp Zero = new Timestamp(0);

		/// <summary>Timestamp in raw ticks</summary>
		internal readonly long m_ticks;

		/// <summary>Gets a timestamp (in raw ticks) accessible from external code</summary>
		public long Ticks { get { return m_ticks; } }

		/// <summary>Construct a new timestamp instance.</summary>
		/// <param name="ticks">The number of ticks (raw counter value) that the time stamp represents.</param>
		public Timestamp(long ticks)
		{
			// Any long is accepted. The unit depends on the source: HiPerfTimer counts for real
			// providers, DateTime ticks for ManualTimeProvider. default(Timestamp) equals Zero.
			m_ticks = ticks;
		}

		/// <summary>
		/// RootHidden shows the members of the duration directly. The duration is computed with
		/// HiPerfTimer.GetDuration.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
		private TimeSpan DebugView_Value => HiPerfTimer.GetDuration(m_ticks);

		/// <summary>Returns true if this time stamp is equal to the other value.</summary>
		/// <param name="value">The time stamp to check for equality.</param>
		[SuppressMessage("ReSharper", "BaseObjectEqualsIsObjectEquals")]
		[SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
		public override bool Equals(object? value)
		{
			// Only a boxed Timestamp can match; a long with the same value returns false.
			if (value is Timestamp time)
				return m_ticks == time.m_ticks;

			return false;
		}

		/// <summary>Returns true if this time stamp is equal to the other time stamp.</summary>
		/// <param name="ts">The time stamp to check for equality.</param>
		[SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
		public bool Equals(Timestamp ts)
		{
			return m_ticks == ts.m_ticks;
		}

		/// <summary>Returns true if both time stamps are equal.</summary>
		public static bool Equals(Timestamp ts1, Timestamp ts2)
		{
			return ts1.m_ticks == ts2.m_ticks;
		}

		/// <summary>Returns an HashCode for this value</summary>
		[SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
		public override int GetHashCode()
		{
			// XOR folds the upper 32 bits in, since the int cast alone would drop them.
			return unchecked((int) m_ticks) ^ unchecked((int) (m_ticks >> 32));
		}

		/// <summary>Compare this time stamp to another value</summary>
		/// <param name="other">Value to compare to</param>
		/// <returns>Negative value if less than <paramref name="other"/>, positive value if greater than <paramref name="other"/>, and zero if equal</returns>
		public int CompareTo(Timestamp other)
		{
			// Orders by raw ticks, which only makes sense between timestamps from the same source.
			return m_ticks.CompareTo(other.m_ticks);
		}

		/// <summary>
		/// This attribute is only an inlining hint for native images; it does not change results.
		/// </summary>
		[TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
		public static bool operator ==(Timestamp ts1, Timestamp ts2) { return ts1.m_ticks == ts2.m_ticks; }
		[TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
		public static bool operator !=(Timestamp ts1, Timestamp ts2) { return ts1.m_ticks != ts2.m_ticks; }
		[TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
		public static bool operator >(Timestamp ts1, Timestamp ts2) { return ts1.m_ticks > ts2.m_ticks; }
		[TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
		public static bool operator >=(Timestamp ts1, Timestamp ts2) { return ts1.m_ticks >= ts2.m_ticks; }
		[TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
		public static bool operator <(Timestamp ts1, Timestamp ts2) { return ts1.m_ticks < ts2.m_ticks; }
		[TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
		public static bool operator <=(Timestamp ts1, Timestamp ts2) { return ts1.m_ticks <= ts2.m_ticks; }

		/// <summary>
		/// Unchecked: overflow wraps instead of throwing, even in a checked build. long.MaxValue
		/// plus 1 gives long.MinValue.
		/// </summary>
		public Timestamp Add(Timestamp ts) { return new Timestamp(unchecked(m_ticks + ts.m_ticks)); }
		public static Timestamp operator +(Timestamp ts1, Timestamp ts2) { return new Timestamp(unchecked(ts1.m_ticks + ts2.m_ticks)); }
		public Timestamp Subtract(Timestamp ts) { return new Timestamp(unchecked(m_ticks - ts.m_ticks)); }
		public static Timestamp operator -(Timestamp ts1, Timestamp ts2) { return new Timestamp(unchecked(ts1.m_ticks - ts2.m_ticks)); }
		/// <summary>
		/// Integer multiplication wraps on overflow as well.
		/// </summary>
		public static Timestamp operator*(Timestamp ts1, int coef) { return new Timestamp(unchecked(ts1.m_ticks * coef)); }
		/// <summary>
		/// The product is computed as a double, so ticks above 2^53 lose precision. An out-of-range
		/// result cast to long gives an unspecified value. For example, 1000 * 0.5 gives 500.
		/// </summary>
		public static Timestamp operator*(Timestamp ts1, double coef) { return new Timestamp(unchecked((long)(ts1.m_ticks * coef))); }
		/// <summary>
		/// Integer division truncates toward zero, so 7/2 gives 3 and -7/2 gives -3. A zero divisor
		/// still throws DivideByZeroException.
		/// </summary>
		public static Timestamp operator/(Timestamp ts1, int coef) { return new Timestamp(unchecked(ts1.m_ticks / coef)); }
		/// <summary>
		/// A zero divisor yields infinity, and the unchecked cast to long is then unspecified.
		/// </summary>
		public static Timestamp operator/(Timestamp ts1, double coef) { return new Timestamp(unchecked((long)(ts1.m_ticks / coef))); }

	}

	/// <summary>Compare timestamps</summary>
	public class TimestampComparer : IEqualityComparer<Timestamp>, IComparer<Timestamp>
	{
		/// <summary>Default singleton comparer</summary>
		public static readonly TimestampComparer Default = new TimestampComparer();

		/// <summary>
		/// Instances are only reachable through Default.
		/// </summary>
		private TimestampComparer() { }

		/// <summary>Tests if two timestamps are equal</summary>
		public bool Equals(Timestamp x, Timestamp y)
		{
			return x.m_ticks == y.m_ticks;
		}

		/// <summary>Compute the hashcode of a timestamp</summary>
		public int GetHashCode(Timestamp obj)
		{
			// Delegates to the struct's hash so the comparer agrees with Timestamp.Equals.
			return obj.GetHashCode();
		}

		/// <summary>Compare two timestamps</summary>
		public int Compare(Timestamp x, Timestamp y)
		{
			return x.m_ticks.CompareTo(y.m_ticks);
		}

	}

}
