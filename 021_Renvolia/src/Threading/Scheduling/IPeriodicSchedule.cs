namespace Renvolia.Threading.Scheduling
{
	using System;

	/// <summary>Schedule that fires at times of the local clock</summary>
	public interface IPeriodicSchedule
	{
		/// <summary>True if the schedule fires at this date</summary>
		bool Test(DateTime date);

		/// <summary>First date, at or after <paramref name="date"/>, at which the schedule fires</summary>
		DateTime NextOccurrence(DateTime date);
	}
}
