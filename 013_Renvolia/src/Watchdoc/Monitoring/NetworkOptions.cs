/*
 * Holds nullable timeouts for general, SOAP, TCP connect and REST traffic plus an SNMP retry
 * count, with a preset Default.
 */
namespace Renvolia.Watchdoc.Monitoring
{
	using System;

	/// <summary>Options used to control the behavior of the low-level network communication</summary>
	public class NetworkOptions
	{

		public TimeSpan? GeneralTimeout { get; set; }

		public TimeSpan? SoapTimeout { get; set; }

		public TimeSpan? TcpConnectTimeout { get; set; }

		public TimeSpan? RestTimeout { get; set; }

		public int? SnmpRetries { get; set; }

		public static NetworkOptions Default
		{
			get
			{
				// Each read of Default builds a new instance, so a caller can change the returned
				// options without affecting later reads.
				return new NetworkOptions
				{
					GeneralTimeout = TimeSpan.FromMilliseconds(250),
					SoapTimeout = TimeSpan.FromMilliseconds(500),
					TcpConnectTimeout = TimeSpan.FromMilliseconds(100),
					RestTimeout = TimeSpan.FromMilliseconds(500),
					SnmpRetries = 2
				};
			}
		}

	}

}
