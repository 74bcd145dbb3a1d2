/*
 * Holds one metric reading flattened for storage: host ID, metric ID string, value, fiability and
 * timestamp. FromCounter builds one from a Counter plus a caller-supplied instant. Comparer treats
 * two readings as equal when host and metric ID match, so a set or lookup using it keeps one
 * reading per host and metric.
 */
using Renvolia.Monitoring.Common;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	using System;
	using System.Diagnostics;
	using NodaTime;

	[DebuggerDisplay("Host={HostId}, Metric={MetricId}, Date={Date}, Value={Value} [{Fiability}]")]
	public sealed class SerializedMetric
	{
		public Guid HostId { get; set; }

		public string MetricId { get; set; }

		public double Value { get; set; }

		public ValueFiability Fiability { get; set; }

		/// <summary>
		/// Comes from the caller in FromCounter, not from the counter.
		/// </summary>
		public Instant Date { get; set; }

		/// <summary>
		/// The metric ID is the counter key's alias string. A null counter throws
		/// NullReferenceException on counter.Key.
		/// </summary>
		public static SerializedMetric FromCounter(Guid hostId, Counter counter, Instant date)
		{
			return new SerializedMetric()
			{
				HostId = hostId,
				MetricId = counter.Key.ToAliasString(),
				Value = counter.Value,
				Fiability = counter.Fiability,
				Date = date,
			};
		}

		/// <summary>
		/// Fiability is omitted, e.g. "&lt;host&gt;:&lt;metric&gt; = 42 @ &lt;date&gt;".
		/// </summary>
		public override string ToString()
		{
			return String.Format("{0}:{1} = {2} @ {3}", HostId, MetricId, Value, Date);
		}

		public sealed class Comparer : System.Collections.Generic.IEqualityComparer<SerializedMetric>
		{
			/// <summary>
			/// The comparer has no state, so one shared instance serves every caller.
			/// </summary>
			public static readonly SerializedMetric.Comparer Default = new SerializedMetric.Comparer();

			/// <summary>
			/// Value, Fiability and Date are ignored, so two readings taken at different times
			/// compare equal.
			/// </summary>
			public bool Equals(SerializedMetric x, SerializedMetric y)
			{
				return
					x.MetricId == y.MetricId
					&& x.HostId == y.HostId;
			}

			/// <summary>
			/// Hashes the same two fields Equals compares, keeping equal readings in the same
			/// bucket: (391 + host hash) * 23 + metric hash, with overflow wrapping in an unchecked
			/// context.
			/// </summary>
			public int GetHashCode(SerializedMetric obj)
			{
				return
					(17 * 23 +
					obj.HostId.GetHashCode()) * 23 +
					obj.MetricId.GetHashCode();
			}
		}

	}
}
