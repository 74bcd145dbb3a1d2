/*
 * Plain holder for a server's IP address, host name, URL path and port.
 */
namespace Renvolia.WES.Xerox.EIP
{
	public class EipServerConfig
	{
		public string IpAddress { get; set; }

		public string HostName { get; set; }

		public string Path { get; set; }

		public int Port { get; set; }
	}
}
