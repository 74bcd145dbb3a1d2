namespace Renvolia.Watchdoc.Telemetry.Models
{
	/// <summary>State of one licence counter: its size, how much of it is in use and what is left</summary>
	public class LicenseCounters
	{
		public string Name { get; set; }
		public int Total { get; set; }
		public int Used { get; set; }
		public int? Remaining { get; set; }
		public bool isEmpty { get; set; }
		public bool IsInfinite { get; set; }
		public bool IsNonZero { get; set; }
	}
}
