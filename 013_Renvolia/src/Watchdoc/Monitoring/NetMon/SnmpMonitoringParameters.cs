/*
 * Wraps an SnmpSession as monitoring parameters. Host, port and security are read from the
 * session's SnmpConfig on every access rather than copied. The Create overloads either take an
 * existing session or build one from a config.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Networking.Snmp;

namespace Renvolia.Watchdoc.Monitoring.NetMon
{

	[System.Diagnostics.DebuggerDisplay("HostName={Snmp.HostName}, Snmp.ReadCommunity={Snmp.ReadCommunity}")]
	public class SnmpMonitoringParameters : ISnmpMonitoringParameters
	{
		public SnmpMonitoringParameters(SnmpSession session)
		{
			Contract.NotNull(session, nameof(session));

			this.Snmp = session;
		}

		public string HostName => this.Snmp.SnmpConfig.Address;

		public int Port => this.Snmp.SnmpConfig.Port;

		/// <summary>
		/// Only SNMP version 3 reports as secure.
		/// </summary>
		public bool IsSecure => this.Snmp.SnmpConfig.Version == SnmpVersion.Version3;

		public SnmpSession Snmp { get; }

		public override string ToString()
		{
			return this.Snmp.ToString();
		}

		public static SnmpMonitoringParameters Create(SnmpSession session)
		{
			return new SnmpMonitoringParameters(session);
		}

		public static SnmpMonitoringParameters Create(ISnmpConfig config)
		{
			// Passes DnsHelper.Instance and null for every other session argument.
			return new SnmpMonitoringParameters(new SnmpSession(config, null, DnsHelper.Instance, null, null));
		}

		public static SnmpMonitoringParameters Create(ISnmpConfig config, Func<PduType, Oid, string, ValueTask<string>> getGhostPath, Func<PduType, Oid, string, ValueTask<SnmpDataBlock>> getOverride)
		{
			// Same as the overload above, but forwards the two callbacks to the session by
			// parameter name.
			return new SnmpMonitoringParameters(new SnmpSession(config, null, DnsHelper.Instance, getGhostPath: getGhostPath, getOverride: getOverride));
		}

	}

}
