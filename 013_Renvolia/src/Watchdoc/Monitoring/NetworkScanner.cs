using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Watchdoc.NetMon.Models.PrintMib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Ping = System.Net.NetworkInformation.Ping;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.Monitoring
{

	/// <summary>Estimates the likeliness of a network host being a printer and example online devices</summary>
	[DebuggerDisplay("MaxWorkers={this.MaxWorkers}, Options={this.Options}, Timeout={this.Timeout}")]
	public sealed class NetworkScanner
	{
		// logging

		private static readonly SiouxSink Sioux = new SiouxSink("NET", nameof(NetworkScanner));

		#region Progress Reporting...

		/// <summary>Delegate type for state change events</summary>
		public delegate void HostDetectionEventHandler(object sender, NetworkDetectedHost host, WorkerState state);

		/// <summary>
		/// Each host reports these states in call order, not numeric order: DNS resolution (12, 13)
		/// runs before port scanning (10, 11). Steps turned off by the options never report.
		/// </summary>
		public enum WorkerState
		{
			Idle=0,
			Start=1,
			InitialPingInProgress=2,
			InitialPingCompleted=3,
			SnmpCheckInProgress=4,
			SnmpCheckCompleted=5,
			MacAddressResolutionInProgress=6,
			MacAddressResolutionCompleted=7,
			TraceRouteInProgress=8,
			TraceRouteCompleted=9,
			PortScanningInProgress=10,
			PortScanningCompleted=11,
			DnsResolutionInProgress=12,
			DnsResolutionCompleted=13,
			Done=14
		}

		#endregion

		#region Per Host Worker...

		/// <summary>
		/// Runs the probe steps for one host at a time. A single instance is reused for every host
		/// its task processes, so per-host results live only on the host object.
		/// </summary>
		[DebuggerDisplay("Id={m_id}, PingTimeout={this.PingTimeout}, TcpConnectTimeout={TcpConnectTimeout}, Options={Options}")]
		private sealed class Worker
		{

			internal Worker(NetworkScannerOptions options, NetworkHostRequiredAttributes requiredAttributes)
			{
				this.Options = options;
				this.RequiredAttributes = requiredAttributes;
				this.PingTimeout = TimeSpan.FromMilliseconds(500);
				this.SnmpDiscoveryTimeout = TimeSpan.FromMilliseconds(500);
				this.SnmpReadTimeout = TimeSpan.FromSeconds(1);
				this.TcpConnectTimeout = TimeSpan.FromMilliseconds(500);
			}

			#region Private Members...

			private static readonly Oid s_oidBase = Oid.Base;
			private static readonly Oid s_oidIfPhysAddressBase = Oid.FromOid("1.3.6.1.2.1.2.2.1.6");

			private static long s_counter;

			/// <summary>
			/// Interlocked, because workers are built in parallel tasks and each needs a distinct
			/// id.
			/// </summary>
			private readonly long m_id = Interlocked.Increment(ref s_counter);

			#region SNMP OIDs...

			/// <summary>
			/// Responses are read by position, so these arrays must keep the order the parsing code
			/// indexes.
			/// </summary>
			private static readonly Oid[] s_snmpCheckOids =
			{
				Oid.FromOid("1.3.6.1.2.1.1.1.0"), // OID_sysDescr
				Oid.FromOid("1.3.6.1.2.1.1.2.0"), // OID_sysObjectID
				Oid.FromOid("1.3.6.1.2.1.1.5.0"), // OID_sysName
				Oid.FromOid("1.3.6.1.2.1.1.6.0"), // OID_sysLocation
			};

			private static readonly Oid[] s_snmpHostOids =
			{
				Oid.FromOid("1.3.6.1.2.1.25.3.2.1.2.1"), // hrDeviceType.1
				Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1"), // hrDeviceDescr.1
				Oid.FromOid("1.3.6.1.2.1.25.3.2.1.4.1"), // hrDeviceID.1 
			};

			private static readonly Oid[] s_snmpPrintOids =
			{
				Oid.FromOid("1.3.6.1.2.1.43.5.1.1.16.1"), // prtGeneralPrinterName.1
				Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1"), // prtGeneralSerialNumber.1
				Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1"), // prtMarkerLifeCount
				Oid.FromOid("1.3.6.1.2.1.43.5.1.1.2"), // prtGeneralCurrentLocalization
				Oid.FromOid("1.3.6.1.2.1.43.5.1.1.10"), // prtConsoleLocalization
			};

			private static readonly Oid[] s_snmpRicohOids =
			{
				Oid.FromOid("1.3.6.1.4.1.367.3.2.1.1.1.5.0"), // Serial Number
				Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.1.4.0"), // Machine Name
				Oid.FromOid("1.3.6.1.4.1.367.3.2.1.7.3.5.1.1.2.1.1"), // Total page count
				Oid.FromOid("1.3.6.1.4.1.367.3.2.1.7.2.1.7.0"), // Incremental Color Count
			};

			#endregion

			public TimeSpan PingTimeout { get; set; }
			public TimeSpan SnmpDiscoveryTimeout { get; set; }
			public TimeSpan SnmpReadTimeout { get; set; }
			public TimeSpan TcpConnectTimeout { get; set; }
			public NetworkScannerOptions Options { get; set; }
			public NetworkHostRequiredAttributes RequiredAttributes { get; set; }

			public Action<NetworkDetectedHost, object, NetworkScanner.WorkerState, TimeSpan> ProgressHandler { get; set; }

			public Func<NetworkDetectedHost, IList<string>> CustomSnmpCommunities { get; set; }

			private void ReportProgress(NetworkDetectedHost host, object context, NetworkScanner.WorkerState state)
			{
				var h = this.ProgressHandler;
				if (h != null)
				{
					// Done reuses ProcessingTime, which the finally block sets just before
					// reporting. Start reports zero because the clock was just started.
					var duration =
						state == NetworkScanner.WorkerState.Done ? host.ProcessingTime
						: state == NetworkScanner.WorkerState.Start ? TimeSpan.Zero
						: HiPerfTimer.GetElapsedTimeSince(host.StartTimeTicks);

					h(host, context, state, duration);
				}
			}

			/// <summary>
			/// If cancellation is already requested, this throws before StartTime is set, and
			/// neither Start nor Done is reported for that host.
			/// </summary>
			public async Task RunAsync(NetworkDetectedHost host, object context, CancellationToken cancellationToken = default)
			{
				Contract.NotNull(host, nameof(host));
				Contract.NotNull(host.Address, nameof(host), "Host must have a non-null Address property");

				// check for cancel...
				if (cancellationToken.IsCancellationRequested)
				{
					cancellationToken.ThrowIfCancellationRequested();
				}

				var options = this.Options;
				var requiredAttributes = this.RequiredAttributes;

				// init...
				host.StartTimeTicks = HiPerfTimer.Ticks;
				host.StartTime = DateTime.UtcNow;

				// The finally block reports Done on every path: early return, cancellation or
				// failure.
				try
				{
					// 10% - start
					ReportProgress(host, context, NetworkScanner.WorkerState.Start);

					#region Initial State: Ping

					// 15% - pinging host...
					ReportProgress(host, context, NetworkScanner.WorkerState.InitialPingInProgress);

					await ProceedWithInitialPingAsync(host).ConfigureAwait(false);
					// 20% - host replied to initial Ping...
					ReportProgress(host, context, NetworkScanner.WorkerState.InitialPingCompleted);

					// exit now if no reponse (not even snmp because UDP packets can be lost...)
					if (!host.Has(NetworkHostFeature.Ping)) return;

					#endregion

					#region SNMP checks if any...

					// SNMP runs before the MAC lookup, which falls back to the SNMP physical
					// address, and the system query must run before the vendor check because it
					// sets Vendor.
					if (options.HasFlag(NetworkScannerOptions.CheckForSnmp))
					{
						// 25% - checking support for SNMP
						ReportProgress(host, context, NetworkScanner.WorkerState.SnmpCheckInProgress);

						await ProceedWithSnmpCheckAsync(host, cancellationToken).ConfigureAwait(false);

						// 30% - host replied to SNMP...
						if (host.Has(NetworkHostFeature.Snmp))
						{
							await ProceedWithSnmpSysCheckAsync(host, cancellationToken).ConfigureAwait(false);

							if (options.HasFlag(NetworkScannerOptions.ResolveMacAddress))
							{
								//35% - testing SNMP for Mac Address...
								await ProceedWithSnmpMacAddressCheckASync(host, cancellationToken).ConfigureAwait(false);
							}
							if (options.HasFlag(NetworkScannerOptions.ScanHostMIB))
							{
								// 50% - hardware scan
								await ProceedWithSnmpHostMIBCheckAsync(host, cancellationToken).ConfigureAwait(false);
							}
							if (options.HasFlag(NetworkScannerOptions.ScanPrintMIB))
							{
								// 55% - more hardware checks
								await ProceedWithSnmpPrintMIBCheckAsync(host, cancellationToken).ConfigureAwait(false);
							}

							if (options.HasFlag(NetworkScannerOptions.PerformVendorSnmpCheck))
							{
								await ProceedWithSnmpVendorCheckAsync(host, cancellationToken).ConfigureAwait(false);
							}
						}

						// 59% - host has been totally interrogated
						ReportProgress(host, context, NetworkScanner.WorkerState.SnmpCheckCompleted);

						// stop there if no SNMP
						if (!host.Has(NetworkHostFeature.Snmp) && requiredAttributes.HasFlag(NetworkHostRequiredAttributes.MustHaveSnmp))
						{	// we lookup for SNMP devices only
							return;
						}
					}
					#endregion

					#region MAC Address (ARP) lookup if any...

					if (options.HasFlag(NetworkScannerOptions.ResolveMacAddress))
					{
						// 60% - hardware information
						ReportProgress(host, context, NetworkScanner.WorkerState.MacAddressResolutionInProgress);

						// MAC address should already have been found for ICMP request (only for Windows hosts)
						await ProceedWithMacAddressLookupAsync(host).ConfigureAwait(false);

						// 65% - MAC address resolution completed
						ReportProgress(host, context, NetworkScanner.WorkerState.MacAddressResolutionCompleted);
					}


					#endregion

					#region Trace Route (Tracert)

					if (options.HasFlag(NetworkScannerOptions.ComputeTraceRoute))
					{
						// 70% - start trace route
						ReportProgress(host, context, NetworkScanner.WorkerState.TraceRouteInProgress);

						await ProceedWithTraceRouteAsync(host, cancellationToken).ConfigureAwait(false);

						// 75% - trace route finished
						ReportProgress(host, context, NetworkScanner.WorkerState.TraceRouteCompleted);
					}

					#endregion

					#region DNS resolution

					// This resets DnsName to the address first, so any name set by the vendor SNMP
					// check is replaced.
					if (options.HasFlag(NetworkScannerOptions.ResolveDnsName))
					{
						// 80% - dns name resolution...
						ReportProgress(host, context, NetworkScanner.WorkerState.DnsResolutionInProgress);

						await ProceedWithDnsResolutionAsync(host, cancellationToken).ConfigureAwait(false);

						// 85% - dns name resolution...
						ReportProgress(host, context, NetworkScanner.WorkerState.DnsResolutionCompleted);
					}

					#endregion

					#region Port Scanning

					if (options.HasFlag(NetworkScannerOptions.ScanPortHttp)
						|| options.HasFlag(NetworkScannerOptions.ScanPortJetDirect)
						|| options.HasFlag(NetworkScannerOptions.ScanPortNetbios)
						|| options.HasFlag(NetworkScannerOptions.ScanPortIPP))
					{
						var ports = new List<int>();
						// The list order only sets the probe sequence. Results are keyed by port
						// number.
						if (options.HasFlag(NetworkScannerOptions.ScanPortHttp)) ports.Add(80);
						if (options.HasFlag(NetworkScannerOptions.ScanPortNetbios)) ports.Add(139);
						if (options.HasFlag(NetworkScannerOptions.ScanPortJetDirect)) ports.Add(9100);
						if (options.HasFlag(NetworkScannerOptions.ScanPortIPP)) ports.Add(631);

						// 90% - port scanning...
						ReportProgress(host, context, NetworkScanner.WorkerState.PortScanningInProgress);

						await ProceedWithPortScanAsync(host, ports, cancellationToken).ConfigureAwait(false);

						// 95% - port scanning completed
						ReportProgress(host, context, NetworkScanner.WorkerState.PortScanningCompleted);
					}

					#endregion

				}
				finally
				{

					// report processing time...
					host.ProcessingTime = HiPerfTimer.GetElapsedTimeSince(host.StartTimeTicks);

					// 100% - finished !! 
					ReportProgress(host, context, NetworkScanner.WorkerState.Done);
				}
			}

			private async Task ProceedWithInitialPingAsync(NetworkDetectedHost host)
			{
				// Default host status has not been found
				host.Ping = new NetworkDetectedHost.PingDetails();

				// perform an initial Ping echo request to lookup if host exists
				var ping = new Ping();

				// 32 bytes of data
				var data = new byte[32];

				// ttl to be used for the sending packets
				var pingOptions = new PingOptions { Ttl = 128 };

				// performs the ping...
				var sw = HiPerfTimer.Ticks;
				// SendPingAsync takes whole milliseconds, so the timeout is rounded up, e.g. 0.4
				// ms becomes 1 ms.
				PingReply reply = await ping.SendPingAsync(host.Address, (int)Math.Ceiling(this.PingTimeout.TotalMilliseconds), data, pingOptions).ConfigureAwait(false);
				sw = HiPerfTimer.Ticks - sw;
				var delay = TimeSpan.FromMilliseconds(reply.RoundtripTime);
				// RoundtripTime is only precise to the millisecond: use the high precision timer for short delays
				if (delay.TotalMilliseconds <= 15.0)
				{
					delay = HiPerfTimer.GetDuration(sw);
				}

				if (reply.Status == IPStatus.Success)
				{
					host.Ping.Delay = delay;
					// Options can be null, in which case Ttl stays null.
					host.Ping.Ttl = reply.Options?.Ttl;
				}
				else
				{
					// On failure Delay is left unset and Error holds the status name.
					host.Ping.Error = reply.Status.ToString();
				}
			}

			/// <summary>Establish the Route to an Host</summary>
			private async Task ProceedWithTraceRouteAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// check for cancel...
				if (cancellationToken.IsCancellationRequested)
				{
					cancellationToken.ThrowIfCancellationRequested();
				}

				using (var ping = new Ping())
				using (cancellationToken.Register((state) => ((Ping)state).SendAsyncCancel(), ping))
				{
					PingOptions opts = new PingOptions();

					var buffer = new byte[32];

					var routeToHost = new List<IPAddress>();

					// TTL grows from 1. A host three hops away gives TtlExpired from two routers,
					// then Success at TTL 3, so the route holds two addresses. At most 32 pings
					// are sent, each bounded by PingTimeout.
					int counter = 1;
					do
					{
						opts.Ttl = counter;

						// check for cancel...
						if (cancellationToken.IsCancellationRequested)
						{
							cancellationToken.ThrowIfCancellationRequested();
						}

						PingReply reply = await ping.SendPingAsync(host.Address, (int)Math.Ceiling(this.PingTimeout.TotalMilliseconds), buffer, opts).ConfigureAwait(false);

						// The target itself is never stored, only intermediate hops.
						if (!host.Address.Equals(reply.Address))
						{
							routeToHost.Add(reply.Address);
						}

						// check for cancel...
						if (cancellationToken.IsCancellationRequested)
						{
							cancellationToken.ThrowIfCancellationRequested();
						}

						// Any status other than TtlExpired ends the walk, whether the host was
						// reached, timed out or is unreachable.
						if (reply.Status != IPStatus.TtlExpired)
						{
							break;
						}

					} while (++counter <= 32); // don't want to loop if traceroute times out

					// add routeToHost to host object if any routers have been traced
					if (routeToHost.Count > 0)
					{
						host.RouteToHost = routeToHost;
					}
				}
			}

			// Lookup for MAC address in Sys.Network.Arp table
			private Task ProceedWithMacAddressLookupAsync(NetworkDetectedHost host)
			{
				string macAddr = host.MacAddress;

				try
				{
					if (string.IsNullOrEmpty(macAddr))
					{
						// The ARP table is tried first. The address read over SNMP is only a
						// fallback, which is why the SNMP step runs earlier.
						macAddr = NetworkAPI.GetMacAddressFromIp(host.Address.ToString());

						if (string.IsNullOrEmpty(macAddr) && host.Snmp != null)
						{
							macAddr = host.Snmp.PhysAddress;
						}
						if (!string.IsNullOrEmpty(macAddr))
						{
							host.MacAddress = macAddr;
						}
					}

					// if we have a mac address, resolves the vendor name
					if (string.IsNullOrEmpty(host.MacVendorName) && !string.IsNullOrEmpty(macAddr) && macAddr.Length == 17)
					{
						host.UpdateMacAddress(macAddr);
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
				}
				// Lookup errors are swallowed. The method completes synchronously.
				return Task.CompletedTask;
			}

			/// <summary>Prepares an SNMP Connection using the host's community string, if applicable</summary>
			/// <example>`using(var cnx = GetSnmpConnection(host)) { ... }`</example>
			private SnmpConnection GetSnmpConnection(NetworkDetectedHost host)
			{
				// no access if no SNMP detected, or no credentials have been found
				if (host.Snmp == null || !host.Snmp.Supported) return null;

				// use a custom version, in order to use longer timeouts !
				var cnx = SnmpConnection.Create(host.Address, port: 0, community: host.Snmp.Community);
				// Uses the read timeout, which defaults to longer than the discovery timeout.
				cnx.RecvTimeout = this.SnmpReadTimeout;
				return cnx;
			}

			private async Task ProceedWithSnmpCheckAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// A null or empty list falls back to the single "public" community.
				IEnumerable<string> comms = this.CustomSnmpCommunities?.Invoke(host);
				if (comms == null || !comms.Any())
				{
					comms = new[] { "public" };
				}

				// Always replaced, so Supported stays false when no community answers.
				host.Snmp = new NetworkDetectedHost.SnmpDetails();

				foreach (var community in comms)
				{
					using (var snmpCnx = SnmpConnection.Create(host.Address, port: 0, community: community))
					{
						// use a custom version, in order to use longer timeouts !
						snmpCnx.RecvTimeout = this.SnmpDiscoveryTimeout;

						try
						{

							// A GetNext from the base OID gets a reply from any agent that accepts
							// this community. The first community that answers wins.
							ISnmpPacket snmpRes = await snmpCnx.GetNextAsync(s_oidBase, cancellationToken).ConfigureAwait(false);
							if (snmpRes.IsValid)
							{ // if we could find ifPhysAddress, we have a valid SNMP

								host.Snmp.Delay = snmpRes.Roundtrip;
								host.Snmp.Supported = true;
								host.Snmp.Community = community;
								return;
							}
						}
						catch (TimeoutException)
						{
							//the device does not support SNMP
						}
						catch (SocketException)
						{
							//the device does not support SNMP - OR - It's being blocked by a Firewall
							return;
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							//exception during processing
							return;
						}
					}
				}
			}

			// SNMP Sys Information
			private async Task ProceedWithSnmpSysCheckAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// no access if no SNMP detected, or no credentials have been found
				if (host.Snmp == null || !host.Snmp.Supported) return;

				using (SnmpConnection snmpCnx = GetSnmpConnection(host))
				{
					try
					{
						// ReSharper disable once ConvertToUsingDeclaration
						ISnmpPacket snmpRes = await snmpCnx.GetAsync(s_snmpCheckOids, cancellationToken).ConfigureAwait(false);
						// Requires exactly one block per requested OID before indexing 0..3.
						if (snmpRes.IsValid && snmpRes.DataBlocks.Length == s_snmpCheckOids.Length)
						{
							Oid oid = snmpRes[1].OidData;

							host.Snmp.SysDesc = (snmpRes[0].StringData ?? string.Empty).Trim();
							host.Snmp.SysOid = oid.IsValid ? oid.ToString() : null;
							host.Snmp.SysName = (snmpRes[2].StringData ?? string.Empty).Trim();
							host.Snmp.SysLocation = (snmpRes[3].StringData ?? string.Empty).Trim();

							// if we have a OID, extract the vendor
							if (oid.IsValid)
							{
								// The vendor comes from the enterprise part of sysObjectID and
								// drives the vendor check.
								host.Snmp.Vendor = SnmpOids.GetEnterpriseName(oid);
							}
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
					}
				}
			}

			// Specific SNMP checks

			private Task ProceedWithSnmpVendorCheckAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				if (host.Snmp == null || !host.Snmp.Supported)
				{
					// no SNMP detected, or no credentials have been found
					return Task.CompletedTask;
				}

				// check if we have a known vendor
				var vendor = host.Snmp.Vendor;

				// Matched exactly as stored by the system check. Only one vendor name has a
				// dedicated query; any other vendor does nothing.
				switch (vendor)
				{
					case "ricoh":
						{
							return ProceedWithSnmpVendorRicohCheckAsync(host, cancellationToken);
						}
				}

				return Task.CompletedTask;
			}

			// SNMP checks for specific vendor(s)

			private async Task ProceedWithSnmpVendorRicohCheckAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// host.Snmp cannot be null at this point (we hope !)

				using (SnmpConnection snmpCnx = GetSnmpConnection(host))
				{
					try
					{
						ISnmpPacket snmpRes = await snmpCnx.GetAsync(s_snmpRicohOids, cancellationToken).ConfigureAwait(false);
						if (snmpRes.IsValid)
						{

							// Print Device Name
							host.DnsName = (snmpRes[1].StringData ?? string.Empty).Trim();
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
					}
				}
			}

			// SNMP Host Resources MIB

			private async Task ProceedWithSnmpHostMIBCheckAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// no access if no SNMP detected, or no credentials have been found
				if (host.Snmp == null || !host.Snmp.Supported) return;

				// Assigned before the query, so Supported false here means the query failed or
				// returned too few values.
				host.Snmp.Host = new NetworkDetectedHost.HostMIBDetails();

				using (SnmpConnection snmpCnx = GetSnmpConnection(host))
				{
					try
					{
						// ReSharper disable once ConvertToUsingDeclaration
						ISnmpPacket snmpRes = await snmpCnx.GetAsync(s_snmpHostOids, cancellationToken).ConfigureAwait(false);
						if (snmpRes.IsValid && snmpRes.DataBlocks.Length >= s_snmpHostOids.Length)
						{
							host.Snmp.Host.Supported = true;

							var oid = snmpRes[0].OidData;
							// Falls back to the raw OID text when the type cannot be mapped.
							if (SnmpOids.TryGuessHostDeviceType(oid, out var type))
							{
								host.Snmp.Host.Type = type.ToString();
							}
							else if (oid.IsValid)
							{
								host.Snmp.Host.Type = oid.ToString();
							}
							host.Snmp.Host.Description = snmpRes[1].StringData;
							oid = snmpRes[2].OidData;
							if (oid.IsValid)
							{
								host.Snmp.Host.ProductId = oid.ToString();
								host.Snmp.Host.SystemOid = oid;
								// "other" marks a product OID whose enterprise is not known.
								host.Snmp.Host.ProductVendor = SnmpOids.GetEnterpriseName(oid) ?? "other";
							}
						}
					}
					catch (TimeoutException)
					{
						// nothing
					}
					catch (Exception e) when (!e.IsFatalError())
					{
					}
				}
			}

			// PrintMIB
			private async Task ProceedWithSnmpPrintMIBCheckAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// no access if no SNMP detected, or no credentials have been found
				if (host.Snmp == null || !host.Snmp.Supported) return;

				host.Snmp.Print = new NetworkDetectedHost.PrintMIBDetails();

				using (SnmpConnection snmpCnx = GetSnmpConnection(host))
				{
					// ReSharper disable once ConvertToUsingDeclaration
					try
					{
						ISnmpPacket snmpRes = await snmpCnx.GetAsync(s_snmpPrintOids, cancellationToken).ConfigureAwait(false);
						if (snmpRes.IsValid && snmpRes.DataBlocks.Length >= s_snmpPrintOids.Length)
						{
							host.Snmp.Print.Supported = true;

							host.Snmp.Print.PrinterName = snmpRes[0].StringData;
							host.Snmp.Print.SerialNumber = snmpRes[1].StringData;

							var count = snmpRes[2].IntData;
							// int.MinValue marks a missing counter and becomes null.
							host.Snmp.Print.LifeCount = count == int.MinValue ? null : count;

							host.Snmp.Print.CurrentLocalization = (int?)MiniPrtGeneral.GetPropertyFromPdu(snmpRes[3], nameof(host.Snmp.Print.CurrentLocalization));
							host.Snmp.Print.ConsoleLocalization = (int?)MiniPrtGeneral.GetPropertyFromPdu(snmpRes[4], nameof(host.Snmp.Print.ConsoleLocalization));
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
					}
				}
			}

			// Mac Address lookup (SNMP)
			private async Task ProceedWithSnmpMacAddressCheckASync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// no access if no SNMP detected, or no credentials have been found
				if (host.Snmp == null || !host.Snmp.Supported) return;

				using (SnmpConnection snmpCnx = GetSnmpConnection(host))
				{
					try
					{
						// MAC
						bool found = false;
						ISnmpDataBlock? mac = await snmpCnx.WalkFirstOrDefault
						(
							s_oidIfPhysAddressBase,
							(p) =>
							{
								var blob = p.RawData;
								// Skips interfaces whose address is absent or not 6 bytes long.
								if (blob.IsNull || blob.Count != 6)
								{
									return false;
								}

								// The OR is zero only when all six bytes are zero, so
								// 00:00:00:00:00:00 is rejected.
								int acc = blob[0] | blob[1] | blob[2] | blob[3] | blob[4] | blob[5];
								return acc != 0;
							},
							cancellationToken
						).ConfigureAwait(false);

						if (mac is not null)
						{
							var macBytes = mac.RawData;
							if (SnmpHelpers.IsValidMacAddress(macBytes))
							{
								host.Snmp.PhysAddress = IPAddressHelpers.MACAddressToString(macBytes);
								found = true;
							}
							//note: the IfPhysAddress can be bogus or missing...
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
					}
				}
			}

			private async Task ProceedWithDnsResolutionAsync(NetworkDetectedHost host, CancellationToken cancellationToken)
			{
				// The address text is kept as the name when resolution fails.
				host.DnsName = host.Address.ToString();

				try
				{
					var hostEntry = await Dns.GetHostEntryAsync(host.Address).ConfigureAwait(false);

					string name = hostEntry.HostName;
					if (!string.IsNullOrEmpty(name))
					{
						int p = name.IndexOf(';');
						// Cuts at ';' when it is past the second character and the first '.' comes
						// before it, or there is no '.'. For example, "prn1.corp.local;x" becomes
						// "prn1.corp.local".
						if (p > 2 && name.IndexOf('.') < p)
						{
							name = name.Substring(0, p).Trim();
						}
						host.DnsName = name;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
				}
			}

			private async Task ProceedWithPortScanAsync(NetworkDetectedHost host, IEnumerable<int> portsToScan, CancellationToken cancellationToken)
			{
				host.Ports = new Dictionary<int, bool>();

				foreach (var port in portsToScan)
				{
					try
					{
						// Marked closed first, so every probed port has an entry even when the
						// connect throws.
						host.Ports[port] = false;

						using (var socket = new Socket(host.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
						{
							// check if port is opened
							var ep = new IPEndPoint(host.Address, port);

							using (var timeout = new TimeoutTokenSource(TimeoutManager.GetGlobalQueue(this.PingTimeout), cancellationToken))
							{
								await timeout.StartNewAsync(
									this,
									socket,
									ep,
									(ctx, _socket, _ep, cbk, sta) => _socket.BeginConnect(_ep, cbk, sta),
									(ctx, _socket, aborted, iar) => _socket.EndConnect(iar),
									(ctx, _socket) => _socket.Close(0),
									TaskCreationOptions.None
								).ConfigureAwait(false);
								// Reached only when the connect completed without throwing. A
								// failed disconnect below is logged and leaves the port marked
								// open.
								host.Ports[port] = true;

								if (!socket.Connected)
								{
									// not connected, nothing to shut down
									continue;
								}

								// shutdown the connection
								try
								{
									await timeout.ExecuteAsync(
										this,
										socket,
										ep,
										(ctx, _socket, _ep, cbk, sta) => _socket.BeginDisconnect(false, cbk, sta),
										(ctx, _socket, aborted, iar) => _socket.EndDisconnect(iar),
										(ctx, _socket) => _socket.Close(0),
										TaskCreationOptions.None
									).ConfigureAwait(false);
								}
								catch (Exception e) when (!e.IsFatalError())
								{
									if (Sioux.IsWarning) Sioux.Warning(e.Message);
								}
							}
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
					}
				}
			}

			#endregion
		}

		#endregion

		public NetworkScanner()
			: this(NetworkScannerOptions.Default)
		{
		}

		public NetworkScanner(NetworkScannerOptions options)
		{
			// Hosts spend most of their time waiting on the network, so the default runs far more
			// workers than cores, e.g. 8 cores give 128 hosts in flight.
			this.MaxWorkers = Environment.ProcessorCount * 16;

			this.Options = options;
			this.Timeout = TimeSpan.FromMilliseconds(500);
			this.SnmpDiscoveryTimeout = TimeSpan.FromMilliseconds(500);
			this.SnmpReadTimeout = TimeSpan.FromSeconds(1);
			this.TcpConnectTimeout = TimeSpan.FromMilliseconds(500);
		}

		// PROGRESS !!

		public Action<IPAddress, string, object, int, int> OnHostStarted { get; set; }

		public Action<NetworkDetectedHost, object, WorkerState, TimeSpan> OnHostProgressChanged { get; set; }

		public Action<NetworkDetectedHost, object> OnHostDetected { get; set; }

		public Action<IPAddress, string, object, NetworkDetectedHost> OnHostScanned { get; set; }

		public Func<NetworkDetectedHost, IList<string>> CustomSnmpCommunities { get; set; }

		#region Public Members...

		public NetworkScannerOptions Options { get; set; }

		public NetworkHostRequiredAttributes RequiredAttributes { get; set; }

		public TimeSpan Timeout { get; set; }

		public TimeSpan SnmpDiscoveryTimeout { get; set; }

		public TimeSpan SnmpReadTimeout { get; set; }

		public TimeSpan TcpConnectTimeout { get; set; }

		public int MaxWorkers { get; set; }

		public Task<IDictionary<string, NetworkDetectedHost>> ScanAsync(INetworkRangeWithContext<string> list, TimeSpan globalTimeout, CancellationToken ct = default)
		{
			return ScanAsync(list, s => s, globalTimeout, ct);
		}

		public async Task<IDictionary<string, NetworkDetectedHost>> ScanAsync<TContext>(INetworkRangeWithContext<TContext> list, Func<TContext, string> readSubnet, TimeSpan globalTimeout, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(list, nameof(list));
			Contract.NotNull(readSubnet, nameof(readSubnet));

			// create the linked TokenSource
			using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				// stop the scan once the global deadline has passed
				if (globalTimeout > TimeSpan.Zero)
				{
					cts.CancelAfter(globalTimeout);
				}

				// enumerate all hosts in the whole subnet IP range
				var iterator = list.GetEnumerator();
				try
				{
					int counter = 0;
					int total = list.Count;

					//note: "each worker task do a lot of parallelism too, because we fork N async calls per host (DnsResolve,Ping,TraceRoute,PortEnum,...)

					var iteratorLock = new object();

					Func<KeyValuePair<IPAddress, TContext>> getNext = () =>
					{
						lock (iteratorLock)
						{
							// move to next host to process
							if (!iterator.MoveNext())
							{ // end of list
								// The default pair has a null Key. Workers treat a null Key as the
								// end of the list, so the range must never yield a null address,
								// or a worker would stop early.
								return default;
							}
							return iterator.Current;
						}
					};

					// create N worker processes before we start
					int n = Math.Min(this.MaxWorkers, total);
					var workers = new Task<IList<NetworkDetectedHost>>[n];

					for (int i = 0; i < workers.Length; i++)
					{
						// create a new task that will proceed with those specific hosts
						workers[i] = Task.Run<IList<NetworkDetectedHost>>(async () =>
						{
							var token = cts.Token;

							var chunk = new List<NetworkDetectedHost>();

							// each task uses it's own worker, that will be reused for each host it processes
							var worker = new Worker(this.Options, this.RequiredAttributes)
							{
								PingTimeout = this.Timeout,
								SnmpDiscoveryTimeout = (this.SnmpDiscoveryTimeout > TimeSpan.Zero ? this.SnmpDiscoveryTimeout : this.Timeout),
								SnmpReadTimeout = (this.SnmpReadTimeout > TimeSpan.Zero ? this.SnmpReadTimeout : this.Timeout),
								TcpConnectTimeout = (this.TcpConnectTimeout > TimeSpan.Zero ? this.TcpConnectTimeout : this.Timeout),
								ProgressHandler = this.OnHostProgressChanged,
								CustomSnmpCommunities = this.CustomSnmpCommunities,
							};

							while (!token.IsCancellationRequested)
							{ // loop until we timeout or explicitly asked to stop

								// get next host to process
								var kvp = getNext();
								// This is the only normal exit besides cancellation. Each worker
								// keeps pulling hosts until the shared iterator is drained.
								if (kvp.Key is null)
								{ // no more host!
									break;
								}

								var address = kvp.Key;
								var subnet = readSubnet(kvp.Value);

								// This is a 1-based running count shared by all workers, e.g.
								// 1..254 for a /24. It follows start order, not address order.
								int index = Interlocked.Increment(ref counter);

								// The callbacks are invoked concurrently from every worker task,
								// so handlers must be thread-safe.
								this.OnHostStarted?.Invoke(address, subnet, kvp.Value, index, total);

								// perpare a new host object
								var host = new NetworkDetectedHost(address, subnet);
								await worker.RunAsync(host, kvp.Value, token).ConfigureAwait(false);

								// Set before the filter below runs, so every scanned host carries
								// a likeliness, whether kept or not.
								host.PrinterLikeliness = NetworkDetectedHost.ComputePrinterLikeliness(host, false);

								// is this host matching the required attributes ?
								if (this.MatchRequiredAttributes(host))
								{
									chunk.Add(host);
									this.OnHostDetected?.Invoke(host, kvp.Value);
								}

								// Raised for every host. OnHostDetected above is raised only for
								// hosts that pass MatchRequiredAttributes.
								this.OnHostScanned?.Invoke(address, subnet, kvp.Value, host);
							}
							return chunk;
						});
					}

					// wait for all workers to end
					var chunks = await Task.WhenAll(workers).ConfigureAwait(false);

					// throw now if we have been cancelled!
					if (cts.IsCancellationRequested)
					{
						// Workers that see the token between hosts leave their loop normally and
						// return partial chunks. Without this check, a cancelled scan would return
						// a partial result as if it were complete.
						cts.Token.ThrowIfCancellationRequested();
					}

					// rebuild the same dictionary as before
					var result = chunks.SelectMany((chunk) => chunk).ToDictionary((h) => h.Address.ToString());

					return result;
				}
				finally
				{ // Dispose the list iterator if needed
					// Disposed only after all workers have been awaited, so no worker is still
					// calling MoveNext.
					iterator?.Dispose();
				}
			}
		}

		internal bool MatchRequiredAttributes(NetworkDetectedHost host)
		{
			var requiredAttributes = this.RequiredAttributes;
			// Any accepts every host. Otherwise each set flag must hold on its own.
			if (requiredAttributes == NetworkHostRequiredAttributes.Any)
			{ // good as is!
				return true;
			}

			if (requiredAttributes.HasFlag(NetworkHostRequiredAttributes.MustHavePing) && !host.Has(NetworkHostFeature.Ping))
			{ // host does not reply to ping!
				return false;
			}

			if (requiredAttributes.HasFlag(NetworkHostRequiredAttributes.MustHaveSnmp) && !host.Has(NetworkHostFeature.Snmp))
			{ // host does not reply to SNMP
				return false;
			}

			if (requiredAttributes.HasFlag(NetworkHostRequiredAttributes.MustBePrinter) && !host.CouldBeAPrinter)
			{ // host can't be a printer
				return false;
			}

			return true;
		}

		#endregion
	}

}
