using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Renvolia.Printing.Ipp;
using Renvolia.Tests.WES;
using Xunit;

namespace Renvolia.Tests.Watchdoc.NetPod
{
	/// <summary>NetPod boxes of gateway queues ('pod1' and 'pod2', on the badge profile), speaking the line protocol of the server's POD server as a box does; the server's statistics are off and it has no e-purse database</summary>
	[Collection(WesServer.Collection)]
	public class PodServerTests
	{
		private readonly WesServer m_server;

		public PodServerTests(WesServer server) => m_server = server;

		[Fact]
		public async Task A_Box_Registers_Its_Badge_User_Gets_His_Name_And_Two_Held_Jobs_Releases_One_To_The_Printer_And_The_Other_Stays()
		{
			string title = "Pod " + Guid.NewGuid().ToString("N"), other = title + " bis";
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("pod1", "asmith", title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("pod1", "asmith", other));

			using (var box = new Box(m_server.PodPort, "127.0.0.1"))
			{
				// each answer ends in OK, with no error line before it
				Assert.Equal(("QUEUE \"pod1\"", "OK"), (box.Send("REGISTER NP01;00:11:22:33:44:01;TestPod 1.0;1.1")[0], box.Last));
				Assert.Equal(("FULLNAME \"asmith\"", "OK"), (box.Send("CARD 04A1B2C3")[0], box.Last));
				// his two jobs, once the server has analysed them
				var jobs = box.Jobs();
				for (int i = 0; i < 100 && !(jobs.ContainsKey(title) && jobs.ContainsKey(other)); i++, await Task.Delay(100)) jobs = box.Jobs();
				Assert.Equal(new[] { title, other }, jobs.Keys.OrderBy(t => t));

				Assert.Contains("UNBLOCKED 1;1", box.Send("UNBLOCK " + jobs[title]));
				Assert.Equal("OK", box.Last);
				Assert.Contains("showpage", await m_server.Sent());
				// the released job leaves the list, the other stays
				var left = box.Jobs();
				for (int i = 0; i < 50 && left.ContainsKey(title); i++, await Task.Delay(200)) left = box.Jobs();
				Assert.Equal(new[] { other }, left.Keys);

				// a badge during the session is refused, and the session goes on: the other job is released in turn
				Assert.Equal("ERROR 12", box.Send("CARD 04A1B2C3").Last());
				Assert.Contains("UNBLOCKED 1;1", box.Send("UNBLOCK " + jobs[other]));
				Assert.Contains("showpage", await m_server.Sent());

				// once the session ends, an unknown badge is refused
				Assert.Equal("OK", box.Send("STOP").Last());
				Assert.Equal(new[] { "ERROR 31" }, box.Send("CARD 99999999"));
			}
		}

		[Fact]
		public async Task A_Second_Box_Of_Another_Queue_Works_Beside_The_First()
		{
			string title = "Pod " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("pod2", "jdoe", title));

			// two boxes, each at an address of its own
			using (var first = new Box(m_server.PodPort, "127.0.0.1"))
			using (var second = new Box(m_server.PodPort, "127.0.0.2"))
			{
				Assert.Equal(("QUEUE \"pod1\"", "OK"), (first.Send("REGISTER NP01;00:11:22:33:44:01;TestPod 1.0;1.1")[0], first.Last));
				Assert.Equal(("QUEUE \"pod2\"", "OK"), (second.Send("REGISTER NP02;00:11:22:33:44:02;TestPod 1.0;1.1")[0], second.Last));
				Assert.Equal(("FULLNAME \"asmith\"", "OK"), (first.Send("CARD 04A1B2C3")[0], first.Last));
				Assert.Equal(("FULLNAME \"jdoe\"", "OK"), (second.Send("CARD 05B2C3D4")[0], second.Last));

				var jobs = second.Jobs();
				for (int i = 0; i < 100 && !jobs.ContainsKey(title); i++, await Task.Delay(100)) jobs = second.Jobs();
				Assert.Contains("UNBLOCKED 1;1", second.Send("UNBLOCK " + jobs[title]));
				Assert.Contains("showpage", await m_server.Sent());
				Assert.Equal("OK", first.Send("STOP").Last());
				Assert.Equal("OK", second.Send("STOP").Last());
			}
		}

		/// <summary>A box: a connection to the POD server from a loopback address, which sends a command line and reads its answer up to its OK or its error</summary>
		private sealed class Box : IDisposable
		{
			private readonly TcpClient m_client;
			private readonly StreamReader m_reader;
			private readonly StreamWriter m_writer;

			public Box(int port, string address)
			{
				m_client = new TcpClient(new IPEndPoint(IPAddress.Parse(address), 0)) { ReceiveTimeout = 30000 };
				m_client.Connect(IPAddress.Loopback, port);
				m_reader = new StreamReader(m_client.GetStream());
				m_writer = new StreamWriter(m_client.GetStream()) { AutoFlush = true };
				// the server's greeting
				Assert.Equal("OK", Read().Last());
			}

			/// <summary>The last line of the last answer</summary>
			public string Last { get; private set; }

			public List<string> Send(string command)
			{
				m_writer.WriteLine(command);
				return Read();
			}

			private List<string> Read()
			{
				var lines = new List<string>();
				do lines.Add(this.Last = m_reader.ReadLine()); while (this.Last != null && this.Last != "OK" && !this.Last.StartsWith("ERROR"));
				return lines;
			}

			/// <summary>The held jobs that JOBS lists, their ids by title</summary>
			public Dictionary<string, string> Jobs()
			{
				var answer = Send("JOBS");
				Assert.Equal("OK", this.Last);
				return answer.Where(l => l.StartsWith("JOB ")).Select(l => l.Substring(4).Split(';')).ToDictionary(f => f[4].Trim('"'), f => f[0].Trim('"'));
			}

			public void Dispose() => m_client.Dispose();
		}
	}
}
