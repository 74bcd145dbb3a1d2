using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Renvolia.Networking.Snmp;

namespace Renvolia.Tests.Monitoring
{
	/// <summary>A printer on loopback: answers SNMP on UDP 161 of its own address (the port that the scan asks) from a walk</summary>
	internal sealed class SnmpAgent : IDisposable
	{
		private readonly UdpClient m_socket;
		private readonly SnmpGhostImage m_walk;

		public SnmpAgent(IPAddress address, string walkFile)
		{
			m_walk = new SnmpGhostImage(walkFile);
			m_socket = new UdpClient(new IPEndPoint(address, 161));
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			var buffer = new byte[65536];
			while (true)
			{
				UdpReceiveResult request;
				try
				{
					request = await m_socket.ReceiveAsync();
				}
				catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
				{
					return;
				}
				var answer = m_walk.Process(request.Buffer.AsSlice(), buffer).GetBytesOrEmpty();
				if (answer.Length > 0) await m_socket.SendAsync(answer, answer.Length, request.RemoteEndPoint);
			}
		}

		public void Dispose()
		{
			m_socket.Close();
		}
	}
}
