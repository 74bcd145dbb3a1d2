using System;
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Networking.Snmp
{

	public static class SnmpUtility
	{

		/// <summary>Try to find all available printers</summary>
		/// <param name="broadcastAddress">Ip broadcasting address empty for local network</param>
		public static List<SnmpDetectedHostInfo> FindSnmpPrinters(string? broadcastAddress)
		{
			return FindSnmpHosts(broadcastAddress, true);
		}

		public static List<SnmpDetectedHostInfo> FindSnmpPrinters(string? broadcastAddress, TimeSpan timeout)
		{
			return FindSnmpHosts(broadcastAddress, true, timeout);
		}

		public static List<SnmpDetectedHostInfo> FindSnmpHosts(string? broadcastAddress, bool onlyPrinters)
		{
			// The default wait for broadcast replies is three seconds.
			return FindSnmpHosts(broadcastAddress, onlyPrinters, TimeSpan.FromSeconds(3));
		}

		public static List<SnmpDetectedHostInfo> FindSnmpHosts(string? broadcastAddress, bool onlyPrinters, TimeSpan timeout)
		{
			using (var connection = SnmpConnection.Create(broadcastAddress))
			{
				connection.BcastTimeout = timeout;
				// GetNext on each base OID returns the first value under it, so one request
				// fetches all five fields. Answers are keyed by host.
				Dictionary<string, ISnmpPacket> results = connection.BroadcastGetNext(Oid.ToArray(
					"1.3.6.1.2.1.1.1",          // sysDescr : description of the device
                    "1.3.6.1.2.1.1.5",          // sysName : network name
                    "1.3.6.1.2.1.1.2",          // sysObjectID : type of device
                    "1.3.6.1.2.1.25.3.2.1.3",   // hrDeviceDescr : detail of the device
					"1.3.6.1.2.1.43"			// Iso.Org.Dod.Internet.Mgmt.Mib2.Printmib : printer
				));
				if (results.Count == 0)
				{
					return new List<SnmpDetectedHostInfo>(0);
				}
				var infos = new List<SnmpDetectedHostInfo>();
				foreach (string host in results.Keys)
				{
					ISnmpPacket response = results[host];
					// Invalid replies are skipped silently here, whereas GetSnmpHostInfo throws
					// for one.
					if (response.IsValid)
					{
						var info = new SnmpDetectedHostInfo(host, response);
						// The printer filter applies only when onlyPrinters is set.
						if (!onlyPrinters || info.IsPrinter) infos.Add(info);
					}
				}
				return infos;
			}
		}

		public static SnmpDetectedHostInfo GetSnmpHostInfo(SnmpConnection connection)
		{
			Contract.NotNull(connection, nameof(connection));

			// Same OID list as FindSnmpHosts, so both build SnmpDetectedHostInfo from the same
			// fields.
			var response = connection.GetNext(Oid.ToArray(
				"1.3.6.1.2.1.1.1",          // sysDescr : description of the device
                "1.3.6.1.2.1.1.5",          // sysName : network name
                "1.3.6.1.2.1.1.2",          // sysObjectID : type of device
                "1.3.6.1.2.1.25.3.2.1.3",   // hrDeviceDescr : detail of the device
                "1.3.6.1.2.1.43"            // Iso.Org.Dod.Internet.Mgmt.Mib2.Printmib : printer
				));

			if (!response.IsValid)
				throw new ArgumentException($"Failed to get host {connection.Address} infos", nameof(connection));

			return new SnmpDetectedHostInfo(connection.Address.ToString(), response);
		}

	}

}
