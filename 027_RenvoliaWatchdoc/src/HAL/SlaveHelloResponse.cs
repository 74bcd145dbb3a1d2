namespace Renvolia.Watchdoc.HAL
{

	/// <summary>Hello Response</summary>
	[System.Diagnostics.DebuggerDisplay("From={From}, Version={Version}, State={State}")]
	public sealed class SlaveHelloResponse
	{
		/// <summary>Sender of the response</summary>
		public string From { get; set; }

		/// <summary>Watchdoc Version</summary>
		public string Version { get; set; }

		/// <summary>Sender's Domain</summary>
		public string Domain { get; set; }

		/// <summary>State of the slave</summary>
		public string State { get; set; }

		/// <summary>Descriptor of this Watchdoc instance (as configured)</summary>
		public ServerDescriptor Descriptor { get; set; }
	}
}
