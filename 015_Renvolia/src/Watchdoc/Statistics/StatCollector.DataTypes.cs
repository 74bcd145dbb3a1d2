/*
 * Declares data shapes used by StatCollector: a per-table schema-check result, per-queue page and
 * document volume counts serialized to JSON, two user report models (duplex savings and area
 * graph), and two enums that classify failures and the action taken on them.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System.Diagnostics;
	using static Renvolia.Data.SqlProxy;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.Logging;

	public partial class StatCollector
	{

		#region Database Checks..

		public sealed partial class StatsCheckDbStatus
		{

			/// <summary>
			/// The debugger view prints "&lt;null&gt;" for a field array that was never set and its
			/// length otherwise, so an absent list is visibly different from an empty one;
			/// FirstMissing is shown beside the missing count.
			/// </summary>
			[DebuggerDisplay("Name={Name}, Status={Status}, Missing={MissingFields==null?\"<null>\":MissingFields.Length.ToString()} ({FirstMissing}), Extra={ExtraFields==null?\"<null>\":ExtraFields.Length.ToString()}")]
			public struct CheckTableStatus
			{
				public string Name;
				public CheckTableResult Status;
				public string FirstMissing;
				public string[] MissingFields;
				public string[] ExtraFields;
				public string[] InvalidFields;
			}

		}

		#endregion

		/// <summary>
		/// Properties are init-only, so values are set once in an object initializer. The JSON keys
		/// use an "in-" prefix for inbound counts and "out-" for outbound ones; sizes are long,
		/// while page and document counts are int.
		/// </summary>
		public sealed record QueueVolumetry
		{

			[JsonProperty("queue")]
			public string Queue { get; init; }

			[JsonProperty("in-pages")]
			public int InboundPages { get; init; }

			[JsonProperty("in-cpages")]
			public int InboundColorPages { get; init; }

			[JsonProperty("in-largepages")]
			public int InboundLargePages { get; init; }

			[JsonProperty("in-dpages")]
			public int InboundDuplexPages { get; init; }

			[JsonProperty("in-opages")]
			public int InboundOddSimplexPages { get; init; }

			[JsonProperty("in-docs")]
			public int InboundDocs { get; init; }

			[JsonProperty("in-size")]
			public long InboundSize { get; init; }

			[JsonProperty("out-pages")]
			public int OutboundPages { get; init; }

			[JsonProperty("out-cpages")]
			public int OutboundColorPages { get; init; }

			[JsonProperty("out-largepages")]
			public int OutboundLargePages { get; init; }

			[JsonProperty("out-dpages")]
			public int OutboundDuplexPages { get; init; }

			[JsonProperty("out-opages")]
			public int OutboundOddSimplexPages { get; init; }

			[JsonProperty("out-docs")]
			public int OutboundDocs { get; init; }

			[JsonProperty("out-size")]
			public long OutboundSize { get; init; }

		}

		#region User Report Data..

		/// <summary>
		/// Plain settable counters with no logic of their own; whatever relates pages, sheets and
		/// potential gain is computed by the code that fills them.
		/// </summary>
		public sealed class DataDuplexPotential
		{

		    public long TotalPages { get; set; }

			public long TotalSheets { get; set; }

			public long DuplexedSheets { get; set; }

			public long SimplexedSheets { get; set; }

			public long OddPages { get; set; }

            public long PotentialDuplex { get; set; }

			public long PotentialGain { get; set; }

			public long OptimumSheets { get; set; }
		}

		public sealed class DataGraphAreaModel
		{
			/// <summary>
			/// The model only carries data: a two-dimensional count table plus a starting timeslot,
			/// a precision level and labels; nothing here checks that their sizes agree.
			/// </summary>
			public long[,] Result { get; set; }
			public Timeslot FromSlot { get; set; }
			public PrecisionLevel Scale { get; set; }
			public string[] Labels { get; set; }
		}

		#endregion

		/// <summary>
		/// Values are grouped by tens: the 10s ignore or fail, 20 notifies, the 30s print, delete,
		/// archive or redirect, and the 40s allow or deny. Because the numbers are explicit, they
		/// don't shift if members are reordered.
		/// </summary>
		public enum FailureActionTaken
		{
			Nothing = 0,
			Ignored = 10,
			Failed = 11,
			Notified = 20,
			Printed = 30,
			Deleted = 31,
			Archived = 32,
			Redirected = 33,
			Allowed = 40,
			Denied = 41
		}

		/// <summary>
		/// Numbered 0 to 4 explicitly; System is the zero value, so a default FailureClass is
		/// System.
		/// </summary>
		public enum FailureClass
		{
			System = 0,
			Queue = 1,
			Job = 2,
			User = 3,
			Security = 4
		}

	}

}
