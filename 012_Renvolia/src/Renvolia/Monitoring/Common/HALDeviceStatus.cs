namespace Renvolia.Monitoring.Common
{
	/// <summary>
	/// Device state in HAL view
	/// </summary>
	public enum HALDeviceStatus
	{
		/// <summary>
		/// Unknown status
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// turned off
		/// </summary>
		Offline = 1,
		
		/// <summary>
		/// do not use
		/// </summary>
		Paused = 2,

		/// <summary> Printer is turned on and ready </summary>
		Ready = 3,

		/// <summary> Do some action, work on job,.. </summary>
		Processing = 4,

		/// <summary> Please see last error </summary>
		Error = 5,

		/// <summary>
		/// Printer state is ok but cannot connect </summary>
		Unreachable = 6,

		/// <summary>
		/// heating up </summary>
		WarmingUp = 7,

		/// <summary>
		/// Turned off automaticaly </summary>
		PowerSave = 8,

		/// <summary>
		/// Always set status in last position
		/// </summary>
		Max = 9,
	}
}
