namespace Renvolia.Watchdoc.Scheduling
{
	/// <summary>
	/// This delegate is fired when the scheduler need to perform a retry on storage (this generally
	/// happen when the local network is offline).
	/// </summary>
	public delegate void SchedulerEvent(Task task, ResultCode code);

	/// <summary>
	/// Follows the sender-plus-arguments event handler pattern, with AlarmEventArgs as the
	/// arguments.
	/// </summary>
	public delegate void AlarmEventHandler(object sender, AlarmEventArgs e);
}
