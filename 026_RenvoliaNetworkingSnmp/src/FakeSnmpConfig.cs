/*
 * Points an SNMP connection at a recorded walk folder rather than a live agent. Address mirrors
 * WalkPath, Port is 0, and GetSnmpConnection ignores the timeout and retry arguments.
 */
using System;
using Renvolia.Networking.Snmp.Networking.SNMP;

namespace Renvolia.Networking.Snmp
{
	public sealed class FakeSnmpConfig : ISnmpConfig
	{

		public SnmpVersion Version => SnmpVersion.Version2;

		public string? WalkPath { get; set; }

		public string? Address => this.WalkPath;

		public int Port => 0;

		public string? ReadCommunity { get; set; }

		/// <summary>Create a Fake Agent that will replay the specified walk folder</summary>
		public static FakeSnmpConfig FromPath(string walkPath, string community = "public")
		{
			return new() { WalkPath = walkPath, ReadCommunity = community };
		}

		public ISnmpConnection GetSnmpConnection(TimeSpan? recvTimeout = null, int? retries = null)
		{
			return SnmpConnection.Create((this.WalkPath!.StartsWith("file://", StringComparison.Ordinal) ? this.WalkPath : ("file://" + this.WalkPath)), this.ReadCommunity!);
		}

	}
}
