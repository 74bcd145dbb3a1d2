using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Novell.Directory.Ldap;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.WES.OpenPlatform
{
	/// <summary>The server started by its own program (ServerProcess) with its device LDAP server on, an XML directory holding 'jdoe' and 'asmith', a badge directory that maps the badge 04A1B2C3 to 'asmith', and a Toshiba OpenPlatform device's queue 'tosh1' whose profile takes login and password, and badges</summary>
	public sealed class OpenPlatformLdapServer : IDisposable
	{
		public ServerProcess Server { get; }

		public int LdapPort { get; } = ServerProcess.FreePort();

		public OpenPlatformLdapServer()
		{
			string users = Path.Combine(ServerProcess.NewFolder(), "users.xml");
			string badges = Path.Combine(Path.GetDirectoryName(users), "badges.txt");
			File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password></user><user id=\"asmith\"><password>pa55</password></user></users></directory>");
			File.WriteAllText(badges, "04A1B2C3=asmith\n");
			this.Server = new ServerProcess(config =>
			{
				config.SelectSingleNode("config/dsp/ldap/server-enabled").InnerText = "true";
				config.SelectSingleNode("config/dsp/ldap").AppendChild(config.CreateElement("server-port")).InnerText = this.LdapPort.ToString();
				var extra = config.CreateDocumentFragment();
				extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory>"
					+ "<directory id='badges'><authority>ALIASAUTH</authority><repository-path>" + badges + "</repository-path></directory></directories>"
					+ "<instances><instance id='toshiba' type='WesToshibaOP' wesversion='4'><device><ldap><bindcn>devldap</bindcn><bindpassword>d3v</bindpassword></ldap></device>"
					+ "<auth><keyb enabled='true'><puk_enabled>false</puk_enabled><loginpin_enabled>false</loginpin_enabled><loginpwd_enabled>true</loginpwd_enabled></keyb><card enabled='true'><domain>badges</domain></card></auth></instance></instances>"
					+ "<queues><queue id='tosh1' remote-server='REMOTE1'><queue-type>WATCHDOCGATEWAY</queue-type><queue-name>tosh1</queue-name>"
					+ "<netpod><box-enabled>true</box-enabled><box-id>TOSH01</box-id><netpod-profile>toshiba</netpod-profile></netpod></queue></queues>";
				config.DocumentElement.AppendChild(extra);
			});
		}

		/// <summary>Connects as the device does, and binds with the given DN (its service account, or a user's that names its queue)</summary>
		public LdapConnection Bind(string dn, string password)
		{
			var device = new LdapConnection();
			// a request left unanswered fails the test instead of holding it
			var constraints = device.SearchConstraints;
			constraints.TimeLimit = 30_000;
			device.Constraints = constraints;
			device.Connect("127.0.0.1", this.LdapPort);
			device.Bind(LdapConnection.Ldap_V3, dn, password);
			return device;
		}

		// the server's stop ends the devices' connections: Novell's Disconnect races its own reader thread, which ends as the server
		// closes the connection on the unbind (RFC 4511, 4.3), and throws in Connection.shutdown or in that thread
		public void Dispose() => this.Server.Dispose();
	}

	/// <summary>The device LDAP server, as a Toshiba device's login and badge reader call it</summary>
	public class OpenPlatformLdapTests : IClassFixture<OpenPlatformLdapServer>
	{
		private const string ServiceAccount = "CN=devldap,OU=tosh1,CN=Authentication,DC=LDAP";

		private readonly OpenPlatformLdapServer m_server;

		public OpenPlatformLdapTests(OpenPlatformLdapServer server)
		{
			m_server = server;
		}

		private static LdapEntry SearchOne(LdapConnection device, string filter, params string[] attributes)
		{
			var results = device.Search(",OU=tosh1", LdapConnection.SCOPE_SUB, filter, attributes, false);
			var entry = results.next();
			Assert.False(results.hasMore());
			return entry;
		}

		[Fact]
		public void A_User_Binds_With_His_Password_And_A_Badge_And_A_User_Are_Searched_With_Or_Without_The_Attributes_Asked_And_A_Wrong_Password_Is_Refused()
		{
			var device = m_server.Bind("CN=jdoe,OU=tosh1,CN=Authentication,DC=LDAP", "s3cret");
			Assert.True(device.Bound);

			var badge = SearchOne(device, "(&(objectclass=*)(eBMUserCard=04A1B2C3))", "uid", "homeDirectory");
			Assert.Equal("asmith", badge.getAttribute("uid").StringValue);
			Assert.Null(badge.getAttribute("homeDirectory"));
			// the users have no home folder: their entries come without attributes
			Assert.Empty(SearchOne(device, "(&(objectclass=*)(eBMUserCard=04A1B2C3))", "homeDirectory").getAttributeSet());
			var user = SearchOne(device, "(uid=jdoe)", "homeDirectory");
			Assert.Equal("jdoe,OU=tosh1", user.DN);
			Assert.Empty(user.getAttributeSet());

			var error = Assert.Throws<LdapException>(() => m_server.Bind("CN=asmith,OU=tosh1,CN=Authentication,DC=LDAP", "guess"));
			Assert.Equal(LdapException.INVALID_CREDENTIALS, error.ResultCode);
		}

		[Fact]
		public void Requests_That_Fail_Get_Their_Result_With_The_Code_That_Says_Why_And_The_Device_Goes_On()
		{
			var device = m_server.Bind(ServiceAccount, "d3v");

			Assert.Equal(LdapException.OPERATIONS_ERROR, Assert.Throws<LdapException>(() => SearchOne(device, "(uid=nobody)", "cn")).ResultCode);
			// a filter that names no user, and one that the server does not read
			Assert.Equal(LdapException.UNWILLING_TO_PERFORM, Assert.Throws<LdapException>(() => SearchOne(device, "(objectClass=*)", "cn")).ResultCode);
			Assert.Equal(LdapException.PROTOCOL_ERROR, Assert.Throws<LdapException>(() => SearchOne(device, "(uid=jd*)", "cn")).ResultCode);
			// WhoAmI (RFC 4532), an extended operation that the server does not take, sent as bytes: Novell's client fails on the
			// ExtendedResponse without name that answers it (RFC 4511, 4.12), whose result code is protocolError
			using (var client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, m_server.LdapPort);
				var stream = client.GetStream();
				stream.ReadTimeout = 30_000;
				var oid = Encoding.ASCII.GetBytes("1.3.6.1.4.1.4203.1.11.3");
				var request = new byte[] { 0x30, (byte) (oid.Length + 7), 0x02, 0x01, 0x07, 0x77, (byte) (oid.Length + 2), 0x80, (byte) oid.Length }.Concat(oid).ToArray();
				stream.Write(request, 0, request.Length);
				var answer = new byte[14];
				for (int read = 0; read < answer.Length; read += stream.Read(answer, read, answer.Length - read)) { }
				Assert.Equal(new byte[] { 0x30, 0x0c, 0x02, 0x01, 0x07, 0x78, 0x07, 0x0a, 0x01, 0x02, 0x04, 0x00, 0x04, 0x00 }, answer);
			}

			Assert.Equal("jdoe", SearchOne(device, "(uid=jdoe)", "uid").getAttribute("uid").StringValue);
		}
	}
}
