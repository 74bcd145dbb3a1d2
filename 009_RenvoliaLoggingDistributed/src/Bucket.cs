/*
 * Holds log counts for one minute: a total plus one counter per level, profile through fatal,
 * keyed by a minute timestamp. A bucket is built from a minute alone, with every count zero, or
 * through Create with explicit counts. Add merges another bucket's counts into this one. Equality
 * compares the minute and every counter, so two buckets for the same minute with different counts
 * are not equal.
 */
namespace Renvolia.Logging.Distributed
{
	using NodaTime;
	using System;

	public sealed class Bucket : IEquatable<Bucket>
	{
		private Bucket()
		{
		}

		public Bucket(OffsetDateTime minute)
		{
			BucketMinute = minute;
		}

		public OffsetDateTime BucketMinute
		{
			get;
			set;
		}

		public int TotalCount
		{
			get;
			set;
		}

		public int ProfileCount
		{
			get;
			set;
		}

		public int DebugCount
		{
			get;
			set;
		}

		public int VerboseCount
		{
			get;
			set;
		}

		public int InfoCount
		{
			get;
			set;
		}

		public int WarningCount
		{
			get;
			set;
		}

		public int ErrorCount
		{
			get;
			set;
		}

		public int FatalCount
		{
			get;
			set;
		}

		public static Bucket Create(OffsetDateTime minute, int total, int profile = 0, int debug = 0, int verbose = 0, int info = 0, int warning = 0, int error = 0, int fatal = 0)
		{
			return new Bucket()
			{
				BucketMinute = minute,
				TotalCount = total,
				ProfileCount = profile,
				DebugCount = debug,
				VerboseCount = verbose,
				InfoCount = info,
				WarningCount = warning,
				ErrorCount = error,
				FatalCount = fatal
			};
		}

		/// <summary>
		/// Sums each counter of other into this one but leaves BucketMinute unchanged, so merging
		/// buckets of different minutes keeps this bucket's minute. TotalCount is summed like the
		/// others rather than recomputed from the level counts.
		/// </summary>
		public void Add(Bucket other)
		{
			ProfileCount += other.ProfileCount;
			DebugCount += other.DebugCount;
			VerboseCount += other.VerboseCount;
			InfoCount += other.InfoCount;
			WarningCount += other.WarningCount;
			ErrorCount += other.ErrorCount;
			FatalCount += other.FatalCount;
			TotalCount += other.TotalCount;
		}

		public bool Equals(Bucket other)
		{
			if (other is null)
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return BucketMinute.Equals(other.BucketMinute)
				&& (TotalCount == other.TotalCount)
				&& (ProfileCount == other.ProfileCount)
				&& (DebugCount == other.DebugCount)
				&& (VerboseCount == other.VerboseCount)
				&& (InfoCount == other.InfoCount)
				&& (WarningCount == other.WarningCount)
				&& (ErrorCount == other.ErrorCount)
				&& (FatalCount == other.FatalCount)
			;
		}

		public override bool Equals(object obj)
		{
			if (obj is null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj.GetType() != this.GetType())
			{
				return false;
			}

			return Equals((Bucket)obj);
		}

		public override int GetHashCode()
		{
			// Mixes the minute's hash and all eight counters by multiplying by 397 and XOR-ing,
			// over the same fields Equals compares. The counters are settable, so changing one
			// changes the hash.
			return (((((((BucketMinute.GetHashCode() * 397 ^ TotalCount) * 397 ^ ProfileCount) * 397 ^ DebugCount) * 397 ^ VerboseCount) * 397 ^ InfoCount) * 397 ^ WarningCount) * 397 ^ ErrorCount) * 397 ^ FatalCount;
		}

		public override string ToString()
		{
			return
				$"{{Total:{TotalCount}, P:{ProfileCount}, D:{DebugCount}, V:{VerboseCount}, I:{InfoCount}, W:{WarningCount}, E:{ErrorCount}, F:{FatalCount}, M:{BucketMinute}}}";
		}
	}
}
