using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.WES.Elatec.Server;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>The card converter listener, to which an Elatec reader sends the number of each badge, ended by a carriage return</summary>
	public class ElatecTcpConvTests
	{
		private sealed class Responder : IElatecResponder
		{
			public readonly BlockingCollection<string> Cards = new BlockingCollection<string>();
			public Task TryLoginCard(string deviceIp, string card, CancellationToken ct) { this.Cards.Add(deviceIp + " " + card); return Task.CompletedTask; }
		}

		[Fact]
		public void A_Reader_Sends_Its_Badges_One_Connection_Each_Also_After_The_Listener_Restarted()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();

			var responder = new Responder();
			// one connection at a time
			var server = new DspTcpConvListener(new DspTcpConvListenerConfig(responder, new DspSocketEndPoint(IPAddress.Loopback, port, false), maxConnections: 1));
			void Swipe(string card)
			{
				using (var client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, port);
					var bytes = Encoding.UTF8.GetBytes(card + "\r");
					client.GetStream().Write(bytes, 0, bytes.Length);
					Assert.True(responder.Cards.TryTake(out var got, 5000), "no card " + card);
					Assert.Equal("127.0.0.1 " + card, got);
				}
			}

			server.Start();
			Swipe("04A1B2");
			Swipe("04C3D4");

			// A restart (the configuration changed) serves the reader again
			server.Stop();
			Assert.True(Task.Run(() => server.Start()).Wait(5000), "the restart hangs");
			Swipe("04E5F6");
			server.Stop();
		}

		[Fact]
		public void A_Reader_That_Ends_Its_Badges_With_Line_Feeds_Is_Disconnected()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();

			var server = new DspTcpConvListener(new DspTcpConvListenerConfig(new Responder(), new DspSocketEndPoint(IPAddress.Loopback, port, false)));
			server.Start();
			try
			{
				using (var client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, port);
					var stream = client.GetStream();
					stream.ReadTimeout = 5000;
					// 300 badges, and no carriage return ever comes: the message is not kept growing, the connection is closed
					var bytes = Encoding.UTF8.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("04A1B2\n", 300)));
					stream.Write(bytes, 0, bytes.Length);
					Assert.Equal(0, stream.Read(new byte[1], 0, 1));
				}
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
