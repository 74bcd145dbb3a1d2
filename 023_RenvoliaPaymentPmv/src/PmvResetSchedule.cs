namespace Renvolia.Payment.Pmv
{
	/// <summary>Reset schedule policy</summary>
	public enum PmvResetSchedule
	{
		/// <summary>External schedule</summary>
		Manual = 0,
		/// <summary>Custom reset</summary>
		Periodic = 1,
		/// <summary>Reset every year</summary>
		Yearly = 2,
		/// <summary>Reset every month</summary>
		Monthly = 3,
		/// <summary>Reset every week</summary>
		Weekly = 4,
		/// <summary>Reset every day</summary>
		Daily = 5
	}
}
