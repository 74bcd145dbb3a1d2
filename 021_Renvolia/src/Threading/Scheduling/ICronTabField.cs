namespace Renvolia.Threading.Scheduling
{
	using System;

	/// <summary>Field of a cron rule (minute, hour, day of month, month, day of week)</summary>
	public interface ICronTabField
	{
		/// <summary>Text of the field ("*", "5", "*/15", "1-5", "L"...)</summary>
		string Value { get; }

		/// <summary>Test if the date validates the pattern of the field</summary>
		bool Test(DateTime date);

		/// <summary>Value of the date that the field looks at (its minute, hour, day...)</summary>
		int GetValue(DateTime date);

		/// <summary>Values that the field accepts</summary>
		int[] GetAllPossibleValues();
	}
}
