/*
 * Traces the network path to one IP address by pinging it with a TTL that rises from 1, recording
 * one hop per attempt until the target itself answers or maxHops attempts are made. Execute builds
 * a new Hops list on every call, so Hops is null before the first call; Target is fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using Renvolia.Diagnostics;
using Renvolia.Tools;

namespace Renvolia.Networking
{
	public class TraceRoute
	{
		private static readonly SiouxSink Sioux = new SiouxSink("NET", "TraceRoute");

		public TraceRoute(IPAddress target)
		{
			if (target == null) throw new ArgumentNullException(nameof(target));
			if (target.Equals(IPAddress.Any) || target.Equals(IPAddress.IPv6Any)) throw new ArgumentException("Cannot traceroute the Any IP address!", nameof(target));

			m_target = target;
		}

		public int Execute(TimeSpan timeout, int maxHops)
		{
			m_hops = new List<TraceRouteHop>(maxHops);

			int lastHop = 0;

			// The timeout is truncated to whole milliseconds for Ping.Send.
			int timeoutMs = (int) timeout.TotalMilliseconds;
			var pingData = new byte[32];
			var pingOptions = new PingOptions();
			using (var ping = new System.Net.NetworkInformation.Ping())
			{
				bool success = false;
				for (int i = 0; i < maxHops; i++)
				{
					// The TTL equals the hop number, so the router that many steps away answers
					// with TtlExpired.
					pingOptions.Ttl = i + 1;
					var hop = new TraceRouteHop
					{
						HopNumber = i + 1,
						Target = m_target,
						Success = false,
						Address = null
					};

					try
					{
						var sw = Stopwatch.StartNew();
						var reply = ping.Send(m_target, timeoutMs, pingData, pingOptions);
						sw.Stop();

						// TtlExpired counts as a live hop because a router replied; other statuses
						// such as a timeout still record the reply address but leave Success
						// false.
						if (reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired)
						{ // newHop still alive or died
							hop.Success = true;
							hop.RoundTrip = sw.Elapsed;
						}
						hop.Address = reply.Address;
						// Only a ping that returned sets lastHop, so a hop whose ping threw is
						// listed but not counted.
						lastHop = i + 1;

						if (reply.Status == IPStatus.Success)
						{ // found actual target!
							success = true;
						}

					}
					catch (Exception ex)
					when (!ex.IsFatalError())
					{
						Sioux.Error("- Hop " + (i + 1) + " failed: " + ex.Message);
					}

					m_hops.Add(hop);

					// The loop ends right after the target replies; with maxHops 0, Execute
					// returns 0 and Hops is empty.
					if (success) break;
				}
			}

			return lastHop;
		}

		public IPAddress Target
		{
			get { return m_target; }
		}

		public List<TraceRouteHop> Hops
		{
			get { return m_hops; }
		}

		private IPAddress m_target;
		private List<TraceRouteHop> m_hops;

		public struct TraceRouteHop
		{
			public bool Success;
			public int HopNumber;
			public IPAddress Address;
			public TimeSpan? RoundTrip;
			public IPAddress Target;

		}

	}
}
