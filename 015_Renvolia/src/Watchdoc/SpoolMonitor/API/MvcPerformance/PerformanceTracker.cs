/*
 * Describes one HTTP request and its response for performance tracking. The base type holds the
 * timing, status and sizes for any MVC call, and the PrintApi subclass adds the device type and
 * version, API version, user and device. ToString and the debugger display share the same layout.
 */
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance
{
	using System;

	[System.Diagnostics.DebuggerDisplay("({RequestIpAddress})[{RequestMethod}]{Controller}.{Action} ({RequestContentLength}) @{RequestStart} > [{StatusCode}]({ResponseContentLength}) @{ResponseEnd}")]
	public class PerformanceTrackerBase : IDisposable
	{
		#region Public Properties ...

		public Instant RequestStart { get; set; }
		public string RequestIpAddress { get; set; }
		public string RequestMethod { get; set; }
		public long? RequestContentLength { get; set; }

		public string Controller { get; set; }
		public string Action { get; set; }

		/// <summary>
		/// Null until a response is recorded.
		/// </summary>
		public int? StatusCode { get; set; }

		public long? ResponseContentLength { get; set; }
		/// <summary>
		/// Null until the response ends; the dumper skips trackers without it.
		/// </summary>
		public Instant? ResponseEnd { get; set; }
		#endregion

		public void Dispose()
		{
		}

		public override string ToString()
		{
			return $"({RequestIpAddress})[{RequestMethod}]{Controller}.{Action} ({RequestContentLength}) @{RequestStart} > [{StatusCode}]({ResponseContentLength}) @{ResponseEnd}";
		}
	}

	[System.Diagnostics.DebuggerDisplay("({RequestIpAddress})[{RequestMethod}]{Controller}.{Action} ({RequestContentLength}) @{RequestStart} > [{StatusCode}]({ResponseContentLength}) @{ResponseEnd} - {DeviceType} [{DeviceVersion}] ({PrintApiVersion}) for '{User}' on '{Device}'")]
	public sealed class PrintApiPerformanceTracker : PerformanceTrackerBase
	{
		#region Public Properties ...

		public string DeviceType { get; set; }
		public string DeviceVersion { get; set; }
		public string PrintApiVersion { get; set; }
		public string User { get; set; }
		public string Device { get; set; }
		#endregion

		/// <summary>
		/// Hides the base Dispose rather than overriding it, so a call through a base reference
		/// runs only the base version; both do nothing.
		/// </summary>
		public new void Dispose()
		{
			base.Dispose();
		}

		public override string ToString()
		{
			return $"({RequestIpAddress})[{RequestMethod}]{Controller}.{Action} ({RequestContentLength}) @{RequestStart} > [{StatusCode}]({ResponseContentLength}) @{ResponseEnd} - {DeviceType} [{DeviceVersion}] ({PrintApiVersion}) for '{User}' on '{Device}'";
		}
	}
}
