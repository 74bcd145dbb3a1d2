namespace Renvolia.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Serialization.Json;
	using System.Globalization;

	/// <summary>Represents a counter stored in a license</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public struct LicenseCounter : IEquatable<LicenseCounter>
	{
		/// <summary>Shared empty value</summary>
		public static readonly LicenseCounter Disabled = default(LicenseCounter);

		/// <summary>Shared full value</summary>
		public static readonly LicenseCounter Infinite = new LicenseCounter(int.MaxValue);

		/// <summary>True if this is not a Disabled counter (0)</summary>
		public readonly bool HasValue;

		/// <summary>If <see cref="HasValue"/>, maximum amount allowed. Can be <see cref="Int32.MaxValue"/> to denote Infinite.</summary>
		public readonly int Value;

		public LicenseCounter(int value)
		{
			// Only zero clears HasValue. Negative values keep HasValue true but are not IsNonZero.
			this.HasValue = value != 0;
			this.Value = value;
		}

		/// <summary>True if this counter is disabled (0)</summary>
		public bool IsEmpty { get { return !this.HasValue; } }

		/// <summary>True us this counter is non zero (infinite or a positive value)</summary>
		public bool IsNonZero { get { return this.HasValue && this.Value > 0; } }

		/// <summary>True if this counter is infinite</summary>
		public bool IsInfinite { get { return this.HasValue && this.Value == int.MaxValue; } }

		public int ToLegacyValue()
		{
			// Legacy encoding: 0 means disabled and -1 means infinite. For example, Infinite gives
			// -1 and 25 gives 25.
			if (!this.HasValue) return 0;
			if (this.Value == Int32.MaxValue) return -1;
			return this.Value;
		}

		/// <summary>Check if this instance can satisfy the provided value</summary>
		/// <param name="value">Requested value</param>
		/// <returns>
		/// <c>true</c> if the counter can satisfy the value; Otherwise, <c>false</c>
		/// </returns>
		public bool CanSatisfy(int value)
		{
			// A Disabled counter (0) satisfies no request but one of nothing. For Value 25, 25 passes and 26 fails.
			return this.HasValue ? value <= this.Value : value <= 0;
		}

		/// <summary>Return how many units remain in this counter after subtracting a certain amount</summary>
		/// <param name="alreadyUsed">Amount to subtract</param>
		/// <returns>Number of units left, or null if the counter is infinite</returns>
		public int? Remaining(int alreadyUsed)
		{
			// Disabled gives 0 and Infinite gives null. For Value 25, using 10 leaves 15, and
			// using 30 leaves 0 rather than a negative number.
			if (!this.HasValue) return 0;
			if (this.Value == int.MaxValue) return null;
			if (alreadyUsed >= this.Value) return 0;
			return this.Value - alreadyUsed;
		}

		public bool Equals(LicenseCounter other)
		{
			return this.HasValue == other.HasValue && this.Value == other.Value;
		}

		public override bool Equals(object obj)
		{
			return obj is LicenseCounter && Equals((LicenseCounter)obj);
		}

		public static implicit operator LicenseCounter(int value)
		{
			return new LicenseCounter(value);
		}

		public static bool operator ==(LicenseCounter left, LicenseCounter right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(LicenseCounter left, LicenseCounter right)
		{
			return !left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Empty counters hash to -1, which keeps them apart from a counter of 0 in hash
			// buckets.
			return this.HasValue ? this.Value : -1;
		}

		public override string ToString()
		{
			if (!this.HasValue) return "<empty>";
			var value = this.Value;
			return value != int.MaxValue ? value.ToString(CultureInfo.InvariantCulture) : "*";
		}

		/// <summary>Convert a dynamic value stored in the License data, into a <see cref="LicenseCounter"/></summary>
		/// <param name="value">Any value stored in the license</param>
		/// <param name="infiniteIfMissing">If <c>true</c> and the <paramref name="value"/> is <c>null</c>, returns <see cref="Infinite"/>, otherwise returns <see cref="Disabled"/></param>
		/// <returns>LicenseCounter instance</returns>
		public static LicenseCounter UnwrapCounter(dynamic value, bool infiniteIfMissing = false)
		{
			if (value == null)
			{
				return infiniteIfMissing ? Infinite : Disabled;
			}
			// The value must convert implicitly to int through dynamic binding at run time. 0
			// gives Disabled and any negative gives Infinite.
			int x = value;
			return x >= 0
				? new LicenseCounter(x)
				: Infinite;
		}

		/// <summary>Convert a dynamic value stored in the License data, into a boolean flag</summary>
		/// <param name="value">Any value stored in the license (can be null)</param>
		/// <param name="grantedIfMissing">If <c>true</c> and the <paramref name="value"/> is <c>null</c>, returns <c>true</c>, otherwise returns false </param>
		/// <returns></returns>
		public static bool UnwrapFlag(dynamic value, bool grantedIfMissing = false)
		{
			// A non-null value is converted to bool through dynamic binding at run time.
			return value == null
				? grantedIfMissing
				: value;
		}


		public static LicenseCounter ToCounter(JsonValue value)
		{
			if (value.IsNullOrMissing()) return Disabled;
			switch (value.Type)
			{
				case JsonType.Number:
				{
					int x = ((JsonNumber)value).ToInt32();
					// 0 means Disabled. Negatives and int.MaxValue mean Infinite; for example, -1
					// reads as Infinite.
					if (x == 0) return Disabled;
					if (x <= 0 || x == int.MaxValue) return Infinite;
					return new LicenseCounter(x);
				}
				case JsonType.String:
				{
					string x = ((JsonString)value).Value;
					// "*" or "INFINITE" in any case means Infinite. A negative string such as "-1"
					// is not mapped here and stays a negative counter.
					if (x == "*" || string.Equals(x, "INFINITE", StringComparison.OrdinalIgnoreCase))
					{
						return Infinite;
					}
					if (x == "0")
					{
						return Disabled;
					}
					// Non-numeric text throws FormatException, and out-of-range text throws
					// OverflowException.
					return new LicenseCounter(Convert.ToInt32(x, CultureInfo.InvariantCulture));
				}
				default:
				{
					return Disabled;
				}
			}
		}

		public static Dictionary<string, LicenseCounter> ToCounters(JsonObject root)
		{
			var results = new Dictionary<string, LicenseCounter>(StringComparer.Ordinal);
			if (root != null && root.Count > 0)
			{
				foreach (var kv in root)
				{
					// Ordinal keys; a null or empty root gives an empty dictionary.
					results[kv.Key] = ToCounter(kv.Value);
				}
			}
			return results;
		}
	}
}
