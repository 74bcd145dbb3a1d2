using System;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Text;
using Renvolia.Tools;

namespace Renvolia.Networking
{
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;

	/// <summary>Provides ping capabilities</summary>
	public class Ping
	{
		/// <summary>
		/// Fallback used only by the constructors. The Timeout setter does not apply it, so a zero
		/// set there is kept.
		/// </summary>
		public static readonly System.TimeSpan DefaultTimeout = System.TimeSpan.FromMilliseconds(500);

		/// <summary>Type of Ping error</summary>
		public enum PingErrorCode
		{
			/// <summary>Success</summary>
			Success,

			/// <summary>DNS request failed</summary>
			DnsNotFound,

			/// <summary>Ping request timed-out</summary>
			TimeOut,

			/// <summary>Operating system error</summary>
			SocketError,

			/// <summary>Other type of error</summary>
			Failed,
		};

		private const int BUFFER_SIZE= 1024;

		/// <summary>Last error code</summary>
		private Ping.PingErrorCode m_error = PingErrorCode.Success;

		/// <summary>Timeout value</summary>
		private System.TimeSpan m_timeout;

		/// <summary>Time elapsed by last roundtrip</summary>
		private System.TimeSpan m_roundtrip = TimeSpan.Zero;

		/// <summary>Result of TTL field</summary>
		private int m_TTL;

		/// <summary>Address of the machine we pinged</summary>
		private IPAddress m_address;

		/// <summary>Construct a new Ping object with the default timeout</summary>
		public Ping()
			: this(DefaultTimeout)
		{}

		/// <summary>Construct a new Ping object with a specified timeout</summary>
		public Ping(TimeSpan timeout)
		{
			// A zero timeout means "use the default", so new Ping(TimeSpan.Zero) waits 500 ms.
			if (timeout == TimeSpan.Zero) timeout = DefaultTimeout;

			m_timeout = timeout;
		}

		/// <summary>Gets or sets the ping timeout</summary>
		public System.TimeSpan Timeout
		{
			get { return m_timeout; }
			set { m_timeout = value; }
		}

		/// <summary>Gets the roundtrip duration of the last packet sent successfully</summary>
		public System.TimeSpan Roundtrip
		{
			get { return m_roundtrip; }
		}

		/// <summary>Gets the Time To Live of the last packet received</summary>
		public int TTL
		{
			get { return m_TTL; }
		}

		/// <summary>Gets the last error code that occurred</summary>
		public PingErrorCode LastError
		{
			get { return m_error; }
		}

		/// <summary>Gets the address of the machine that was pinged</summary>
		public IPAddress RemoteHost
		{
			get { return m_address; }
		}

		/// <summary>Ping an IP address or a DNS name</summary>
		/// <returns>True is the ping was successfull, or False is the request failed or timed out</returns>
		public bool Send(string hostName)
		{
			Contract.NotNull(hostName, nameof(hostName));

			// Cleared first so that RemoteHost reads null when name resolution finds no address.
			m_address = null;

			if (hostName.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{ // special case: local filesystem...
				m_address = IPAddress.Loopback;
				m_roundtrip = TimeSpan.FromMilliseconds(1);
				m_error = PingErrorCode.Success;
				return true;
			}

			try
			{
				// Literal addresses skip DNS entirely.
				if (IPAddressHelpers.IsValidIP(hostName))
				{	//its an IP address
					var ip = IPAddress.Parse(hostName);
					return Send(ip);
				}

				// resolve the hostname
				IPAddress ipAddress = null;
				try
				{
					IPHostEntry host = Dns.GetHostEntry(hostName);
					// GetPreferredAddress picks among several resolved addresses. A
					// SocketException here and a null result both end as DnsNotFound.
					ipAddress = IPAddressHelpers.GetPreferredAddress(host.AddressList);
				}
				catch (SocketException) { }

				if (ipAddress == null)
				{ // no address found
					m_error = PingErrorCode.DnsNotFound;
					return false;
				}

				return Send(ipAddress);
			}
			catch (SocketException)
			{ //error sending the ping
				m_error = PingErrorCode.SocketError;
				return false;
			}
			catch (Exception e) when (!e.IsFatalError())
			{ //error sending the ping
				m_error = PingErrorCode.Failed;
				return false;
			}
		}

		/// <summary>Ping an IP address</summary>
		/// <returns>True is the ping was successfull, or False is the request failed or timed out</returns>
		public bool Send(IPAddress address)
		{
			Contract.NotNull(address, nameof(address));

			m_address = address;
			// MaxValue marks "not measured". DoPing overwrites it on every path that returns.
			m_roundtrip = TimeSpan.MaxValue;
			m_error = PingErrorCode.Success;

			try
			{ //send the ping!
				return DoPing(address);
			}
			catch (SocketException)
			{ //error sending the ping
				m_error = PingErrorCode.SocketError;
				return false;
			}
			catch (Exception e) when (!e.IsFatalError())
			{ //error sending the ping
				m_error = PingErrorCode.Failed;
				return false;
			}
		}

		/// <summary>Ping an IP address</summary>
		private bool DoPing(IPAddress address)
		{
			// use the .NET Framework
			long start = HiPerfTimer.Ticks;
			bool ok;

			try
			{
				PingReply pingReply;
				using (var ping = new System.Net.NetworkInformation.Ping())
				{
					// Adding 1 keeps the truncated int above zero, e.g. 0.4 ms becomes 1 ms and
					// 500 ms becomes 501 ms.
					pingReply = ping.Send(address, (int)(1 + m_timeout.TotalMilliseconds));
				}
				// Options can be null on a failed reply, and TTL then reads 0.
				m_TTL = pingReply.Options?.Ttl ?? 0;

				ok = pingReply.Status == IPStatus.Success;
				if (!ok)
				{
					// Every non-success status other than TimedOut is reported as SocketError.
					m_error = pingReply.Status == IPStatus.TimedOut ? PingErrorCode.TimeOut : PingErrorCode.SocketError;
				}
				else
				{
					m_error = PingErrorCode.Success;
				}
			}
			catch (SocketException)
			{ //error sending the ping
				m_error = PingErrorCode.SocketError;
				ok = false;
			}
			catch (Exception e) when (!e.IsFatalError())
			{ //error sending the ping
				m_error = PingErrorCode.Failed;
				ok = false;
			}

			// Timing covers the whole attempt, failures included, so Roundtrip is set even when ok
			// is false. It is raised to at least 1 ms below.
			long stop = HiPerfTimer.Ticks;

			// get the roundrip time
			m_roundtrip = HiPerfTimer.GetDuration(stop-start);

			// round up to at least 1 ms
			if (m_roundtrip.TotalMilliseconds < 1) m_roundtrip = TimeSpan.FromMilliseconds(1);

			return ok;
		}
	}
}
