using System;

namespace Renvolia.Watchdoc.HAL
{
	/// <summary>Hello Request</summary>
	[System.Diagnostics.DebuggerDisplay("From={From}, Version={Version}")]
	public sealed class SlaveHelloRequest
	{
		/// <summary>Sender of the hello</summary>
		public string From { get; set; }

		/// <summary>Version of the sender</summary>
		public string Version { get; set; }

		/// <summary>Sender's domain</summary>
		public string Domain { get; set; }

		/// <summary>Descriptor of this Watchdoc instance</summary>
		public ServerDescriptor Descriptor { get; set; }

		/// <summary>Time of the current server (can be used for drift analysis)</summary>
		public System.DateTimeOffset Time { get; set; }

		/// <summary>Uptime of the current server</summary>
		public System.TimeSpan Uptime { get; set; }

		/// <summary>IP Address seen by the outside world (as seen in the TCP Wire connection)</summary>
		/// <remarks>Only used internally, with value injected by the message handler</remarks>
		public string PublicAddress { get; set; }
	}
}
