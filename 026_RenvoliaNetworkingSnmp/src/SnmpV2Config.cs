/*
 * Holds address, port, communities and optional timeout and retry settings, and turns them into an
 * SnmpConnection when GetSnmpConnection is called.
 */
using System;
using Renvolia.Networking.Snmp.Networking.SNMP;

namespace Renvolia.Networking.Snmp
{
	public sealed class SnmpV2Config : ISnmpConfig
	{
		public string Address { get; set; }

		public int Port { get; set; }

		public string ReadCommunity { get; set; }

		public string WriteCommunity { get; set; }

		public SnmpVersion Version { get; } = SnmpVersion.Version2;

		public int? Retries { get; set; }

		public TimeSpan? Timeout { get; set; }

		public ISnmpConnection GetSnmpConnection(TimeSpan? recvTimeout = null, int? retries = null)
		{
			// Each of timeout and retries is resolved in three steps: call argument, then this
			// config's property, then the CommonSnmpConnection default. With Retries = 3 and no
			// argument, 3 is used.
			return new SnmpConnection(
				this.Address,
				this.Port,
				this.ReadCommunity,
				this.WriteCommunity,
				recvTimeout ?? this.Timeout ?? CommonSnmpConnection.DefaultRecvTimeout,
				retries ?? this.Retries ?? CommonSnmpConnection.DefaultRetries
			);
		}
	}
}
