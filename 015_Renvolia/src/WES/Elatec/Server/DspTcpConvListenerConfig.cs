namespace Renvolia.WES.Elatec.Server
{
    using System.Net;
    using System.Web;
    using Renvolia.Diagnostics;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Tools;
    using Renvolia.Web;
    using Renvolia.Web.Hosting;
    using Renvolia.Watchdoc.SpoolMonitor;

    /// <summary>
    /// Configuration for the DspTcpConv
    /// </summary>
    public class DspTcpConvListenerConfig
    {
	    /// <summary>IP Address</summary>
		public DspSocketEndPoint Endpoint { get; private set; }

		/// <summary>
		/// Passed to the listener, which hands each card read to it.
		/// </summary>
		public IElatecResponder TcpConvResponder { get; private set; }

		/// <summary>Current socket connection timeout (in seconds)</summary>
		public int Timeout { get; private set; }

		/// <summary>Max number of incoming connections being handled simultaneously</summary>
		public int MaxConnections { get; private set; }

		/// <summary>Size of the socket receive buffer (in bytes).</summary>
		public int ReceiveBufferSize { get; private set; }
		
		/// <summary>Default listenting port (5752)</summary>
        public const int DefaultPort = 5752;

		/// <summary>Default max number of incoming connections being handled simultaneously (10)</summary>
		public const int DefaultMaxConnections = 10;

		/// <summary>Default size of the socket receive buffer (512)</summary>
		public const int DefaultReceiveBufferSize = 512;
		
		/// <summary>Default connection timeout (10 seconds)</summary>
		public const int DefaultTimeoutInSeconds = 10;
		

		/// <summary>Configure using the settings file</summary>
		public DspTcpConvListenerConfig(WatchdocContext context, IElatecResponder tcpConvResponder)
		{
			// Always listens on all IPv4 interfaces without SSL. Missing keys fall back to the
			// defaults.
			this.TcpConvResponder = tcpConvResponder; // Responder

			var ip = IPAddress.Any;
			var port =  context.ConfigDsp.GetInt("tcpconv/server-port", DspTcpConvListenerConfig.DefaultPort);

			this.Endpoint = new DspSocketEndPoint(ip, port, sslEnabled: false);

			// Seconds. Used both as the receive timeout and as the linger seconds.
			this.Timeout = context.ConfigDsp.GetInt("tcpconv/timeout",     DefaultTimeoutInSeconds);
			// Sizes the semaphore and both pools. A value below 1 makes the Semaphore constructor
			// throw.
			this.MaxConnections = context.ConfigDsp.GetInt("tcpconv/max-connections", DefaultMaxConnections);
			// Only the socket option; the per-connection buffer is fixed at 2048 bytes.
			this.ReceiveBufferSize = context.ConfigDsp.GetInt("tcpconv/receive-buffer-size", DefaultReceiveBufferSize);
		}

		/// <summary>Configure using a custom endpoint</summary>
		/// <param name="endpoint">The Endpoint (ip:port) of the server</param>
		/// <param name="timeout">Socket connection timeout</param>
		/// <param name="maxConnections">Max number of incoming connections being handled simultaneously</param>
		/// <param name="receiveBufferSize">Size of the socket receive buffer.</param>
		public DspTcpConvListenerConfig(IElatecResponder tcpConvResponder, DspSocketEndPoint endpoint, int timeout = DefaultTimeoutInSeconds, int maxConnections = DefaultMaxConnections, int receiveBufferSize = DefaultReceiveBufferSize)
        {
	        this.TcpConvResponder = tcpConvResponder; // Responder

            // The listener binds to this endpoint's address and PublicPort.
            this.Endpoint = endpoint;
			this.Timeout = timeout;
	        this.MaxConnections = maxConnections;
	        this.ReceiveBufferSize = receiveBufferSize;
        }
    }
}
