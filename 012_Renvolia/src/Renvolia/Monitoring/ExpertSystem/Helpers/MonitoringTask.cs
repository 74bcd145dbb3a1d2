namespace Renvolia.Monitoring.ExpertSystem.Helpers
{
	/// <summary>
	/// Kind of work done on a monitored host; each has its own rules ("monitoring." + the lower-case name) and its own validity.
	/// </summary>
	public enum MonitoringTask
	{
		Alerts,
		CheckHost,
		Counters,
		Description,
		Lifecycle,
		Status,
		Supplies
	}
}
