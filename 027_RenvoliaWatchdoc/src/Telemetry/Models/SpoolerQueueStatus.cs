namespace Renvolia.Watchdoc.Telemetry.Models
{

	/// <summary>State of a queue of the spooler</summary>
	public enum SpoolerQueueStatus
	{
		/// <summary>The queue has not been initialized yet</summary>
		NotInitialized = 0,
		/// <summary>The queue is ready to send jobs</summary>
		OK,
		/// <summary>The queue is sending a job</summary>
		Busy,
		/// <summary>The queue has been paused, its jobs wait</summary>
		Paused,
		/// <summary>The last sending failed</summary>
		Error,
		/// <summary>The queue is ready to send jobs, with a low consumable</summary>
		OkLow,
	}

}
