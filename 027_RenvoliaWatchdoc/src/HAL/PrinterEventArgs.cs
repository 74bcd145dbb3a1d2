using System;
using System.Diagnostics;

namespace Renvolia.Watchdoc.HAL
{

	/// <summary>Holds informations about a change insnmp status</summary>
	[DebuggerDisplay("Device={this.DeviceId}, Status={this.Status}, Since={this.Since}, Retry={this.RetryCount}, IsAux?={this.IsAuxiliary}")]
	public sealed class PrinterEventArgs : EventArgs
	{
		/// <summary>
		/// Arguments are stored as given, without checks. Duration is not captured here. It is
		/// recomputed from Since against the current time on every read, so it grows while the
		/// event is held.
		/// </summary>
		public PrinterEventArgs(string deviceId, HALDeviceStatus status, bool isAuxiliary, DateTimeOffset since, int retryCount)
		{
			this.DeviceId = deviceId;
			this.Status = status;
			this.IsAuxiliary = isAuxiliary;
			this.Since = since;
			this.RetryCount = retryCount;
		}

		/// <summary>Id of the device that changed</summary>
		public string DeviceId { get; }

		/// <summary>New Globale status</summary>
		public HALDeviceStatus Status { get; }

		/// <summary>True if it's an auxiliary device tht changed state</summary>
		public bool IsAuxiliary { get; }

		/// <summary>Date when the printer entered the current state</summary>
		public DateTimeOffset Since { get; }

		/// <summary>Duration for which the printer has been in this state</summary>
		public TimeSpan Duration => DateTimeOffset.Now.Subtract(this.Since);

		/// <summary>Number of retries to reach this state</summary>
		public int RetryCount { get; }

	}

}
