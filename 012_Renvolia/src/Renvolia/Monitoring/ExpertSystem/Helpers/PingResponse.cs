/*
 * Holds the outcome of one ping: target host, payload, status, options and round-trip time.
 */
using System.Net.NetworkInformation;

namespace Renvolia.Monitoring.ExpertSystem.Helpers
{

	public sealed class PingResponse
	{
		public string Host { get; set; }

		public byte[] Buffer { get; set; }

		public IPStatus Status { get; set; }

		public PingOptions Options { get; set; }

		public long RoundTripTime { get; set; }
	}
}
