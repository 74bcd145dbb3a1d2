/*
 * Immutable record of one profiled directory operation: when it started, how long it took, its
 * action label, whether it failed and its cacheability. The constructor substitutes an empty
 * string for a null action, so Action is never null.
 */
using System;
using System.Diagnostics;

namespace Renvolia.Authentication
{
	/// <summary>Represents a profiling sequence captured by a <see cref="UserDirectory"/>, along with a timestamp and a duration</summary>
	[DebuggerDisplay("Date={Date.ToString(\"yyyy-MM-dd HH:mm:ss.fff\")}, Action={Action}, IsFailure={IsFailure}, Ticks={HiPerfTimer.FormatDurationMs(Ticks)}")]
	public struct ProfilingAction
	{
		public readonly DateTime Start;
		public readonly TimeSpan Duration;
		public readonly string Action;
		public readonly bool IsFaillure;
		public readonly ProfilingCacheability Cacheability;

		public ProfilingAction(DateTime start, TimeSpan duration, string action, bool failure, ProfilingCacheability cacheability)
		{
			this.Start = start;
			this.Duration = duration;
			this.Action = action ?? String.Empty;
			this.IsFaillure = failure;
			this.Cacheability = cacheability;
		}

	}
}
