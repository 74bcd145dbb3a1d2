namespace Renvolia.Time
{
	using System;

	/// <summary>Source of the current time, that can be a real clock or one driven by code (see <see cref="GlobalTime"/>)</summary>
	public interface ITimeProvider
	{
		/// <summary>Current time of the clock</summary>
		DateTime Now { get; }

		/// <summary>Compute a future (absolute time) date, given a duration relative to the current time</summary>
		DateTime Delay(TimeSpan offset);

		/// <summary>Compute the amount of time that has ellapsed since the specified date</summary>
		TimeSpan ElapsedSince(DateTime date);

		/// <summary>Current value of timestamp counter</summary>
		Timestamp Ticks { get; }

		/// <summary>Compute the amount of time that has ellapsed since the specified timestamp</summary>
		TimeSpan ElapsedSince(Timestamp timestamp);

		/// <summary>Compute the amount of time held by a number of timestamp counter ticks</summary>
		TimeSpan ElapsedTime(Timestamp timestampDelta);

		/// <summary>Converts a timestamp of this clock into a date</summary>
		DateTime ToTime(Timestamp timestamp);
	}

}
