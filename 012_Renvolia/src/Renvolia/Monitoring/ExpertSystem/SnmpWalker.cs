/*
 * Queries one SNMP agent on UDP port 161 with a single community string. WalkAsync steps through
 * the agent's OIDs with successive GetNext requests from Oid.Base and hands each reply to a
 * caller-supplied callback that decides whether to continue. It retries the same OID on socket or
 * timeout errors up to Retries times, and Walk is a blocking wrapper over it.
 * LookupDeviceProperties instead sends a fixed sequence of probes against system, interface, Host
 * and Printer MIB OIDs and returns what it found as string hints. Each call opens and disposes its
 * own connection, so an instance holds only immutable settings.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Tools;
using NodaTime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Monitoring.ExpertSystem
{
	[System.Diagnostics.DebuggerDisplay("Address={Address}, Community={Community}")]
	public sealed class SnmpWalker
	{

		/// <summary>
		/// Rejects wildcard and none addresses as well as non-IP families. A zero timeout and zero
		/// retries both pass, and zero retries means the first socket or timeout error is rethrown.
		/// A null community becomes public.
		/// </summary>
		public SnmpWalker(IPAddress address, string community, TimeSpan timeout, int retries)
		{
			Contract.NotNull(address, nameof(address));
			if (timeout < TimeSpan.Zero) throw new ArgumentException("Must be a positive value", nameof(timeout));
			if (retries < 0) throw new ArgumentException("Must be a positive value", nameof(retries));
			if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.None) || address.Equals(IPAddress.IPv6None) || (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6))
			{
				throw new ArgumentException($"Invalid IP Address '{address}'", nameof(address));
			}

			this.Address = address;
			this.Community = community ?? "public";
			this.Timeout = timeout;
			this.Retries = retries;
		}

		public IPAddress Address { get; }

		public string Community { get; }

		public TimeSpan Timeout { get; }

		public int Retries { get; }

		public void Walk(Func<ISnmpPacket, TimeSpan, int, bool> packetizer)
		{
			Contract.NotNull(packetizer, nameof(packetizer));
			// Blocks the calling thread until the walk ends and cannot be cancelled; the
			// synchronous callback result is wrapped in a completed task.
			this.WalkAsync((pdu, dur, cnt) =>
			{
				return Task.FromResult(packetizer(pdu, dur, cnt));
			}, default(CancellationToken)).GetAwaiter().GetResult();
		}

		public async Task WalkAsync(Func<ISnmpPacket, TimeSpan, int, Task<bool>> packetizer, CancellationToken cancellationToken = default(CancellationToken))
		{
			Contract.NotNull(packetizer, nameof(packetizer));
			cancellationToken.ThrowIfCancellationRequested();

			using (var cnx = SnmpConnection.Create(this.Address, 161, this.Community, this.Timeout))
			{
				var curOid = Oid.Base;
				int attempts = 0;
				// Cancellation seen here ends the walk quietly, without throwing.
				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						var packet = await cnx.GetNextAsync(curOid, cancellationToken).ConfigureAwait(false);
						// An invalid reply ends the walk normally rather than raising an error.
						if (!packet.IsValid) break;

						// The third argument is the count of failed attempts just before this
						// reply, e.g. 2 after two timeouts on the same OID.
						bool next = await packetizer(packet, packet.Roundtrip, attempts);
						if (!next) break;

						// The OID advances only on success, so a retry resends the same OID.
						curOid = packet.GetOid();
						attempts = 0;
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						if (ex is SocketException || ex is TimeoutException)
						{
							// With Retries = 2, the first two consecutive failures loop again and
							// the third rethrows; a success in between resets the count.
							if (++attempts > this.Retries)
							{
								throw;
							}
						}
						else
						{
							// Other exception types are rethrown at once, without any retry.
							throw;
						}
					}
				}
			}
		}

		public Dictionary<string, string> LookupDeviceProperties()
		{
			// A key is added only when its probe yields a usable value, so callers must test for
			// presence rather than expect every key.
			var hints = new Dictionary<string, string>(StringComparer.Ordinal);

			using (var cnx = SnmpConnection.Create(this.Address, 161, this.Community, this.Timeout))
			{
				// Only SocketException is caught: it stops the remaining probes, and the hints
				// gathered so far are still returned; other exceptions propagate.
				try
				{
					ISnmpPacket result;

					// SYS_DESCR, SYS_OID, SYS_UPTIME, SYS_NAME

					result = cnx.GetNext(Oid.ToArray("1.3.6.1.2.1.1.1", "1.3.6.1.2.1.1.2", "1.3.6.1.2.1.1.3", "1.3.6.1.2.1.1.5"));
					if (result.IsValid)
					{
						hints["SYS_DESCR"] = result[0].GetValueAsString();
						var sysOid = result[1].GetValueAsOid() ?? Oid.Invalid;
						if (sysOid.IsValid)
						{
							hints["SYS_OID"] = sysOid.Value;
							hints["SYS_OID_VENDOR"] = SnmpOids.GetEnterpriseName(sysOid);
						}
						var uptime = result[2].GetValueAsInt32();
						// GetValueAsInt32 returns a nullable, so a null or zero uptime compares
						// false and is left out.
						if (uptime > 0) hints["SYS_UPTIME"] = uptime.ToString();

						string name = result[3].GetValueAsString();
						if (!string.IsNullOrEmpty(name)) hints["SYS_NAME"] = name;
					}

					// MAC Address of first NIC
					result = cnx.Get(Oid.FromOid("1.3.6.1.2.1.2.2.1.6.1"));
					if (result.IsValid)
					{
						var value = result[0].RawData;
						// Only a 6-byte value is stored as the MAC address of interface index 1.
						if (value.Count == 6)
						{
							hints["MAC_ADDRESS"] = IPAddressHelpers.MACAddressToString(value);
						}
					}

					// Probe Host MIB

					result = cnx.Get(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1")); // HOST_DEVICE_DESCR, HOST_DEVICE_STATUS
					if (result.IsValid)
					{
						hints["HOST_DEVICE_DESCR"] = result[0].GetValueAsString();
						// Status comes from a separate Get; a missing integer becomes 0 through
						// GetValueOrDefault before the cast to HrDeviceStatus.
						hints["HOST_DEVICE_STATUS"] = ((HrDeviceStatus) cnx.Get(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.5.1"))[0].GetValueAsInt32().GetValueOrDefault()).ToString();
					}

					result = cnx.Get(new[] { Oid.FromOid("1.3.6.1.2.1.25.3.5.1.1.1"), Oid.FromOid("1.3.6.1.2.1.25.3.5.1.2.1") }); // HOST_PRINTER_STATUS, HOST_PRINTER_ERROR
					if (result.IsValid)
					{
						hints["PRINTER"] = "true";
						hints["HOST_PRINTER_STATUS"] = ((HrPrinterStatus) result[0].GetValueAsInt32().GetValueOrDefault()).ToString();
						hints["HOST_PRINTER_ERROR"] = ((HrPrinterDetectedErrorState) result[1].GetValueAsInt32().GetValueOrDefault()).ToString();
					}

					// PRINTMIB
					var oid = Oid.FromOid("1.3.6.1.2.1.43");
					result = cnx.GetNext(oid);
					if (result.IsValid)
					{
						// GetNext returns the next OID anywhere in the agent, so the reply proves
						// Printer MIB support only if it lies inside the 1.3.6.1.2.1.43 subtree.
						if (result[0].Oid.IsChildOf(oid))
						{ // supports Printer MIB!
							if (!hints.ContainsKey("PRINTER"))
							{
								hints["PRINTER"] = "true";
							}
							hints["PRINTMIB"] = "true";
							string printMibName = cnx.Get(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.16.1"))[0].GetValueAsString();
							if (!string.IsNullOrEmpty(printMibName))
								hints["PRINTMIB_NAME"] = printMibName;
							string printMibSerial = cnx.Get(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1"))[0].GetValueAsString();
							if (!string.IsNullOrEmpty(printMibSerial)) hints["PRINTMIB_SERIAL"] = printMibSerial;
							// The entry is stored even when the counter is absent, in which case
							// it holds null.
							hints["PRINTMIB_MARKER_LIFECOUNT"] = cnx.Get(Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1"))[0].GetValueAsInt32()?.ToString();
						}
					}

				}
				catch (SocketException)
				{
				}
			}
			return hints;
		}
	}
}
