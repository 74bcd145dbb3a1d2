namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System;
	using Renvolia.WES;

	public class NetPodModel
	{
		/// <summary>Id du device (virtuel ou non).</summary>
		public string Id { get; set; }

		/// <summary>Id du profil déduit de l'UserType, Model et Driver.</summary>
		public string ProfileId { get; set; }

		/// <summary>Adresse IP de l'appareil.</summary>
		public string IPAddress { get; set; }

		public WesDeviceSessionState State { get; set; }

		/// <summary>
		/// QueueModel treats DateTime.MinValue here as never seen.
		/// </summary>
		public DateTime LastSeen { get; set; }

		/// <summary>
		/// Only Crashed, Unregistered and Rejected count as errors. Every other session state does
		/// not.
		/// </summary>
		public bool IsInError => this.State == WesDeviceSessionState.Crashed
								 || this.State == WesDeviceSessionState.Unregistered
								 || this.State == WesDeviceSessionState.Rejected;
	}
}
