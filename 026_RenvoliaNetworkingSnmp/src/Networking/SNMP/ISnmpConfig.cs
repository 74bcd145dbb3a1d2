/*
 * Describes an SNMP agent and opens connections to it, optionally overriding timeout and retries.
 */
namespace Renvolia.Networking.Snmp.Networking.SNMP
{
	using System;

	public interface ISnmpConfig
	{

		string Address { get; }

		int Port { get; }

		string ReadCommunity { get; }

		SnmpVersion Version { get; }

		ISnmpConnection GetSnmpConnection(TimeSpan? recvTimeout = null, int? retries = null);

	}
}
