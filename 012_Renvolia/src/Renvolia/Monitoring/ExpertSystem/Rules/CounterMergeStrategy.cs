namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>What a counter map does with a value for a counter it already holds</summary>
	public enum CounterMergeStrategy
	{
		/// <summary>Keep the value already there</summary>
		Default = 0,

		/// <summary>Replace it with the new value</summary>
		Overwrite,

		/// <summary>Keep the larger of the two</summary>
		KeepMax,

		/// <summary>Keep the smaller of the two</summary>
		KeepMin,

		/// <summary>Add the new value to it</summary>
		Add,
	}
}
