using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Novell.Directory.Ldap;
using Renvolia.Ldap.Server;
using Renvolia.Web.Hosting;
using Xunit;

namespace Renvolia.Tests.Ldap
{
	public class LdapServerTests
	{

		/// <summary>Directory of one user, in place of the device sessions that answer the server</summary>
		private sealed class OneUserResponder : ILdapResponder
		{
			public Task<LdapUserInfos> LdapBind(LdapResponderLoginMode mode, IPAddress deviceIp, LdapUserInfos userInfos, CancellationToken ct)
			{
				userInfos.IsAuthenticated = mode == LdapResponderLoginMode.UserPasswordLogin
					? userInfos.Login == "cn=jdoe,dc=corp" && userInfos.Password == "s3cret"
					: userInfos.Login == "0042";
				return Task.FromResult(userInfos);
			}

			public Task<LdapUserInfos> LdapSearch(IPAddress deviceIp, LdapUserInfos userInfos, CancellationToken ct)
			{
				userInfos.IsAuthenticated = userInfos.Login == "jdoe";
				if (userInfos.IsAuthenticated && userInfos.Attributes.ContainsKey("mail")) userInfos.Attributes["mail"] = "jdoe@corp.example";
				return Task.FromResult(userInfos);
			}
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static DspLdapServer StartServer()
		{
			var config = new DspLdapServerConfig(new OneUserResponder(), new DspSocketEndPoint(IPAddress.Loopback, FreePort(), false), new DspSocketEndPoint(IPAddress.Loopback, FreePort(), true), maxConnections: 4);
			var server = new DspLdapServer(config);
			server.Start();
			Assert.True(server.IsRunning);
			return server;
		}

		[Fact]
		public void Server_Answers_A_Bind_And_A_Search_And_Refuses_A_Bad_Bind()
		{
			var server = StartServer();
			try
			{
				var client = new LdapConnection();
				client.Connect("127.0.0.1", server.Endpoint.Port);
				client.Bind(LdapConnection.Ldap_V3, "cn=jdoe,dc=corp", "s3cret");
				Assert.True(client.Bound);

				var results = client.Search("dc=corp", LdapConnection.SCOPE_SUB, "(uid=jdoe)", new[] { "mail" }, false);
				Assert.True(results.hasMore());
				var entry = results.next();
				Assert.Equal("jdoe@corp.example", entry.getAttribute("mail").StringValue);
				Assert.False(results.hasMore());

				// a delete, whose [APPLICATION 10] tag is primitive (RFC 4511, 4.8), is read and refused as an operation the server does not perform
				var refused = Assert.Throws<LdapException>(() => client.Delete("cn=jdoe,dc=corp"));
				Assert.Equal(LdapException.UNWILLING_TO_PERFORM, refused.ResultCode);

				var intruder = new LdapConnection();
				intruder.Connect("127.0.0.1", server.Endpoint.Port);
				var error = Assert.Throws<LdapException>(() => intruder.Bind(LdapConnection.Ldap_V3, "cn=jdoe,dc=corp", "guess"));
				Assert.Equal(LdapException.INVALID_CREDENTIALS, error.ResultCode);

				// a device's 200th request, sent as bytes, is answered under its id: an INTEGER is signed (X.690, 8.3), so 200 is 00 C8
				using (var device = new TcpClient())
				{
					device.Connect(IPAddress.Loopback, server.Endpoint.Port);
					var stream = device.GetStream();
					stream.ReadTimeout = 30_000;
					var bind = new byte[] { 0x30, 0x22, 0x02, 0x02, 0x00, 0xc8, 0x60, 0x1c, 0x02, 0x01, 0x03, 0x04, 0x0f }.Concat(Encoding.ASCII.GetBytes("cn=jdoe,dc=corp")).Concat(new byte[] { 0x80, 0x06 }).Concat(Encoding.ASCII.GetBytes("s3cret")).ToArray();
					stream.Write(bind, 0, bind.Length);
					var answer = new byte[15];
					for (int read = 0; read < answer.Length; read += stream.Read(answer, read, answer.Length - read)) { }
					Assert.Equal(new byte[] { 0x30, 0x0d, 0x02, 0x02, 0x00, 0xc8, 0x61, 0x07, 0x0a, 0x01, 0x00, 0x04, 0x00, 0x04, 0x00 }, answer);
				}
			}
			finally
			{
				// the server's stop ends the clients' connections: Novell's Disconnect races its own reader thread, which ends as the
				// server closes the connection on the unbind (RFC 4511, 4.3), and throws in Connection.shutdown or in that thread
				server.Stop();
			}
		}

		[Fact]
		public void Accepts_That_Fail_With_A_Socket_Error_Leave_The_Server_Taking_Clients()
		{
			var server = StartServer();
			try
			{
				// three accepts end with a reset (of four slots), as the listener completes them
				var completed = typeof(DspLdapServer).GetMethod("OnAcceptEventArgsCompleted", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				for (int i = 0; i < 3; i++) completed.Invoke(server, new object[] { null, new SocketAsyncEventArgs { SocketError = SocketError.ConnectionReset } });

				// the next client's unbind, sent as bytes (RFC 4511, 4.3), is read and its connection closed
				using (var device = new TcpClient())
				{
					device.Connect(IPAddress.Loopback, server.Endpoint.Port);
					var stream = device.GetStream();
					stream.ReadTimeout = 30_000;
					stream.Write(new byte[] { 0x30, 0x05, 0x02, 0x01, 0x01, 0x42, 0x00 }, 0, 7);
					Assert.Equal(0, stream.Read(new byte[1], 0, 1));
				}
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void The_Client_That_Takes_The_Last_Connection_Slot_Is_Served()
		{
			var server = StartServer();
			var idle = new TcpClient[3];
			try
			{
				// three clients stay connected, the fourth of four slots sends an unbind (RFC 4511, 4.3) and sees its connection closed
				for (int i = 0; i < idle.Length; i++) (idle[i] = new TcpClient()).Connect(IPAddress.Loopback, server.Endpoint.Port);
				using (var device = new TcpClient())
				{
					device.Connect(IPAddress.Loopback, server.Endpoint.Port);
					var stream = device.GetStream();
					stream.ReadTimeout = 10_000;
					stream.Write(new byte[] { 0x30, 0x05, 0x02, 0x01, 0x01, 0x42, 0x00 }, 0, 7);
					Assert.Equal(0, stream.Read(new byte[1], 0, 1));
				}
			}
			finally
			{
				foreach (var client in idle) client?.Close();
				server.Stop();
			}
		}
	}
}
