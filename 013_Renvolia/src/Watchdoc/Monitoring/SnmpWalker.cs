/*
 * Queries an SNMP agent on port 161 in two ways. WalkAsync steps through the agent's OID tree with
 * repeated GetNext requests from Oid.Base, handing each valid response to a caller callback that
 * decides whether to continue; socket and timeout errors are retried on the same OID.
 * LookupDeviceProperties reads a fixed set of standard objects (system group, first interface
 * address, host resources device and printer entries, Printer MIB) into named properties. Each
 * call opens its own connection from the current address, community and timeout.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Networking;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;
using MIB = Renvolia.Networking.Snmp.MIB;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Watchdoc.Monitoring
{

	/// <summary>
	/// Provides SNMP walking functions for device discovering
	/// </summary>
	public sealed class SnmpWalker
	{
		private IPAddress m_address;
		private string m_community;
		private int m_timeout;
		private int m_retries;

		public delegate void PacketReceivedEventHandler(object sender, SnmpPacket packet);

		private long m_maxPackets;

		public SnmpWalker(IPAddress address, string community, int timeout, int retries)
		{
			Contract.NotNull(address, nameof(address));
			m_address = address;
			// A null community falls back to "public", whereas the Community setter rejects null.
			m_community = community ?? "public";
			m_timeout = timeout;
			m_retries = retries;
		}

		public IPAddress Address { get => m_address; set { Contract.NotNull(value, nameof(value)); m_address = value; } }

		public string Community { get => m_community; set { Contract.NotNull(value, nameof(value)); m_community = value; } }

		/// <summary>
		/// Milliseconds, converted with TimeSpan.FromMilliseconds each time a connection is
		/// created.
		/// </summary>
		public int Timeout { get => m_timeout; set { Contract.Positive(value, nameof(value)); m_timeout = value; } }

		public int Retries { get => m_retries; set { Contract.Positive(value, nameof(value)); m_retries = value; } }

		public long MaxPackets { get => m_maxPackets; set { Contract.Positive(value, nameof(value)); m_maxPackets = value; } }

		[Obsolete("Use WalkAsync instead")]
		public void Walk(Func<ISnmpPacket, TimeSpan, int, bool> packetizer)
		{
			// Blocks the calling thread until the asynchronous walk ends.
			WalkAsync(packetizer).AwaitCompletion();
		}

		/// <summary>
		/// The packetizer receives each response, its round trip and the count of failed attempts
		/// before it, and returns false to stop. The walk also ends quietly on cancellation seen
		/// between requests or on the first invalid response.
		/// </summary>
		public async Task WalkAsync(Func<ISnmpPacket, TimeSpan, int, bool> packetizer, CancellationToken cancellationToken = default(CancellationToken))
		{
			Contract.NotNull(packetizer, nameof(packetizer));

			if (m_address == null)
			{
				throw ThrowHelper.ObjectDisposedException(this);
			}

			if (m_address == null)
			{
				throw new InvalidOperationException("No Address specified");
			}
			if (m_community == null)
			{
				throw new InvalidOperationException("No SNMP Community specified");
			}
			// Wildcard and none addresses, and any family other than IPv4 or IPv6, are refused
			// before a connection is opened.
			if (m_address.Equals(IPAddress.Any) || m_address.Equals(IPAddress.IPv6Any) || m_address.Equals(IPAddress.None) || m_address.Equals(IPAddress.IPv6None) || (m_address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork && m_address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6))
			{
				throw new InvalidOperationException(string.Format("Invalid Address '{0}'", m_address));
			}

			using (var cnx = SnmpConnection.Create(m_address, 161, m_community, TimeSpan.FromMilliseconds(m_timeout)))
			{
				// curOid advances only on a valid response, so a retry asks again for the same
				// next object.
				var curOid = Oid.Base;
				int attempts = 0;

				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						var response = await cnx.GetNextAsync(curOid, cancellationToken).ConfigureAwait(false);
						if (response.IsValid)
						{
							if (!packetizer(response, response.Roundtrip, attempts))
							{
								return;
							}
							curOid = response.GetOid();
							// A success resets the counter, so Retries limits consecutive
							// failures, not the total.
							attempts = 0;
							continue;
						}
						return;
					}
					catch (Exception e) when(!e.IsFatalError())
					{
						// With Retries = 2, the first two failures retry and the third rethrows;
						// other non-fatal exceptions propagate at once.
						if (e is System.Net.Sockets.SocketException || e is System.TimeoutException)
						{
							//retry...
							if (++attempts > m_retries)
							{
								throw;
							}
							continue;
						}
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Returns whatever could be read: a key appears only when its object answered, and a
		/// SocketException at any step keeps the properties collected so far.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, string> LookupDeviceProperties()
		{
			var props = new System.Collections.Generic.Dictionary<string, string>();

			using (var snmp = SnmpConnection.Create(m_address, 161, m_community, TimeSpan.FromMilliseconds(m_timeout)))
			{
				try
				{
					//
					// For 'Host Resources MIB-II' device: query SYSTEM group (and PRINTER (MIB-II?) group for printers)
					//

					// system group (sysDescr, sysOId, sysUpTime, sysName)
					var presp = snmp.GetNext(Oid.ToArray(
							"1.3.6.1.2.1.1.1",
							"1.3.6.1.2.1.1.2",
							"1.3.6.1.2.1.1.3",
							"1.3.6.1.2.1.1.5"
						));

					// GetNext on each group prefix returns its first instance, read back by index
					// in request order: 0 description, 1 object id, 2 uptime, 3 name.
					if (presp.IsValid)
					{
						props["SYS_DESCR"] = presp[0].StringData;

						var devOid = presp[1].OidData;
						if (devOid.IsValid)
						{
							props["SYS_OID"] = devOid.Value;
							props["SYS_OID_VENDOR"] = SnmpOids.GetEnterpriseName(devOid);
						}

						var uptime = presp[2].IntData;
						// A zero uptime is left out rather than stored.
						if (uptime > 0)
						{
							props["SYS_UPTIME"] = uptime.ToString();
						}

						var sysName = presp[3].StringData;
						if (!string.IsNullOrEmpty(sysName))
						{
							props["SYS_NAME"] = sysName;
						}
					}

					// mac address from the first interface
					presp = snmp.Get(Oid.FromOid("1.3.6.1.2.1.2.2.1.6.1"));
					// Only interface index 1 is read, and its bytes are kept only if SnmpHelpers
					// accepts them as a MAC address.
					if (presp.IsValid)
					{
						var data = presp[0].RawData;
						if (SnmpHelpers.IsValidMacAddress(data))
						{
							props["MAC_ADDRESS"] = IPAddressHelpers.MACAddressToString(data);
						}
					}

					// query hrDevice group
					presp = snmp.Get(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1"));
					// The status of device entry 1 is fetched with a second request and stored as
					// its HrDeviceStatus enum name.
					if (presp.IsValid)
					{
						props["HOST_DEVICE_DESCR"] = presp[0].StringData;
						// get status
						var status = ((MIB.HrDeviceStatus)snmp.GetInt(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.5.1")));
						props["HOST_DEVICE_STATUS"] = status.ToString();
					}

					// query hrPrinter group
					presp = snmp.Get(new[] {
						Oid.FromOid("1.3.6.1.2.1.25.3.5.1.1.1"),
						Oid.FromOid("1.3.6.1.2.1.25.3.5.1.2.1")
					});
					// A valid reply here marks the device as a printer; the status and the error
					// state are stored as enum names.
					if (presp.IsValid)
					{
						props["PRINTER"] = "true";
						props["HOST_PRINTER_STATUS"] = ((MIB.HrPrinterStatus)presp[0].IntData).ToString();
						props["HOST_PRINTER_ERROR"] = ((MIB.HrPrinterDetectedErrorState)presp[1].IntData).ToString();
					}



					// printmib
					var prefix = Oid.FromOid("1.3.6.1.2.1.43");

					// On a device without the Printer MIB, GetNext on its root returns an object
					// outside the subtree, and the IsChildOf check tells the two cases apart.
					presp = snmp.GetNext(prefix);
					if (presp.IsValid)
					{
						if (presp[0].Oid.IsChildOf(prefix))
						{
							// PRINTER may already have been set by the hrPrinter step.
							if (!props.ContainsKey("PRINTER"))
							{
								props["PRINTER"] = "true";
							}

							props["PRINTMIB"] = "true";

							string printerName = snmp.GetString(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.16.1"));
							if (!string.IsNullOrEmpty(printerName))
							{
								props["PRINTMIB_NAME"] = printerName;
							}

							string serialNumber = snmp.GetString(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1"));
							if (!string.IsNullOrEmpty(serialNumber))
							{
								props["PRINTMIB_SERIAL"] = serialNumber;
							}


							// Marker 1 of device 1; the count is stored without a zero check,
							// unlike uptime.
							var lifeCount = snmp.GetInt(Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1"));
							props["PRINTMIB_MARKER_LIFECOUNT"] = lifeCount.ToString();

						}
					}
				}
				catch (System.Net.Sockets.SocketException)
				{
					//ignore...
				}
			}

			// Also reached with a partial dictionary after a caught SocketException; other
			// exception types propagate.
			return props;
		}

	}

}
