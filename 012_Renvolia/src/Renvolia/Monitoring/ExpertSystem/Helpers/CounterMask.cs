/*
 * Sums the values of counters whose key passes every configured mask. A null mask accepts any
 * value of its key field, and each non-null mask must contain that field. ReturnCounter wraps the
 * running total as a calculated counter under Key, and RestetVal zeroes it so the mask can be
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Monitoring.Common;

namespace Renvolia.Monitoring.ExpertSystem.Helpers
{
	/// <summary>Counter Key Mask</summary>
	[Obsolete("Please Kill Me!")]
	[DebuggerDisplay("Key={" + nameof(Key) + "}, Value={" + nameof(Value) + "}")]
	public sealed class CounterMask
	{

		public CounterKey Key { get; set; }
		public double Value { get; set; }

		public HashSet<ColorType> ColorMask { get; set; }
		public HashSet<Coverage> CoverageMask { get; set; }
		public HashSet<DuplexMode> DuplexMask { get; set; }
		public HashSet<PaperSizeCategory> SizeMask { get; set; }
		public HashSet<FunctionType> FunctionMask { get; set; }
		public HashSet<CounterUnit> UnitMask { get; set; }

		public void RestetVal()
		{
			Value = 0;
		}

		public Counter ReturnCounter()
		{
			// The total is reported with ValueFiability.calculated because it is built from other
			// counters.
			return Counter.Make(this.Key, this.Value, ValueFiability.calculated);
		}

		public void AddValueIfMatches(Counter counter)
		{
			var keyParent = counter.Key;

			// Example: with only UnitMask set to one unit, each counter in that unit adds its
			// value whatever its color, coverage, duplex, size or function; a counter in any other
			// unit is ignored.
			if (ColorMask?.Contains(keyParent.Color) ?? true)
			{
				if (CoverageMask?.Contains(keyParent.Coverage) ?? true)
				{
					if (DuplexMask?.Contains(keyParent.Duplex) ?? true)
					{
						if (SizeMask?.Contains(keyParent.Size) ?? true)
						{
							if (FunctionMask?.Contains(keyParent.Type) ?? true)
							{
								if (UnitMask?.Contains(keyParent.Unit) ?? true)
									Value += counter.Value;
							}
						}
					}
				}
			}
		}

	}

}
