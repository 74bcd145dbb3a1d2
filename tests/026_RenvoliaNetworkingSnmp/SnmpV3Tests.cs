/*
 * Tests the SNMPv3 client against a fake agent built from SharpSnmpLib on a loopback UDP socket,
 * and checks key localisation and a DES message round trip. GetFromAgent answers exactly two
 * datagrams. A request with an empty engine ID gets an unauthenticated report that carries the
 * agent's engine ID, boots and time. The second request gets either a response with "Hall" for
 * each variable or a report with the OID passed in. The client's Get must therefore discover the
 * engine before sending its authenticated, encrypted request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking.SNMP.SnmpV3;
using Xunit;

namespace Renvolia.Tests.Networking.Snmp
{
	using Integer32 = Lextm.SharpSnmpLib.Integer32;
	using Oid = Renvolia.Networking.Snmp.Oid;

	public class SnmpV3Tests
	{
		/// <summary>
		/// Exposes the base SnmpV3Message constructor, so the agent can forge messages with any
		/// header, security parameters and PDU.
		/// </summary>
		private sealed class AgentMessage : SnmpV3Message
		{
			public AgentMessage(Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy) : base(VersionCode.V3, header, parameters, scope, privacy) { }
		}

		/// <summary>
		/// Reads two hex characters per byte; a trailing odd character is ignored.
		/// </summary>
		private static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select((i) => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

		/// <summary>Gets sysName from a v3 agent on loopback: a report names its engine, then it answers the request, or reports the OID given</summary>
		private static ISnmpPacket GetFromAgent(Oid? reportToRequest)
		{
			var engine = new OctetString(Hex("80001f8880e9630000d61ff449"));
			var users = new UserRegistry();
			users.Add(new OctetString("walker"), new BouncyCastleAESPrivacyProvider(new OctetString("privpassword"), new SHA1AuthenticationProvider(new OctetString("authpassword"))));
			using (var agent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				var agentTask = Task.Run(() =>
				{
					// Exactly two exchanges, discovery and then the real request. A client that
					// sends fewer leaves the task unfinished, and the Wait below fails.
					for (int i = 0; i < 2; i++)
					{
						var from = new IPEndPoint(IPAddress.Any, 0);
						var request = MessageFactory.ParseMessages(agent.Receive(ref from).AsSlice(), users)[0];
						// An empty engine ID marks the discovery request; only later requests see
						// reportToRequest.
						var report = request.Parameters.EngineId.GetRaw().Length == 0 ? Oid.FromOid("1.3.6.1.6.3.15.1.1.4.0") : reportToRequest;
						// The reply's boots of 3 and time of 1200 are what the client must echo to
						// pass the agent's time check.
						var parameters = new SecurityParameters { EngineId = engine, EngineBoots = new Integer32(3), EngineTime = new Integer32(1200), UserName = request.Parameters.UserName };
						// 0xA8 is the Report PDU tag and 0xA2 the Response tag; each reply reuses
						// the request id so the client can match it.
						var pdu = report != null
							? new SnmpPdu(0xA8, request.RequestId(), 0, 0, new List<Variable> { new Variable(report.Value) })
							: new SnmpPdu(0xA2, request.RequestId(), 0, 0, request.Variables().Select((v) => new Variable(v.Id.Oid, new OctetString("Hall"))).ToList());
						// Reports go out without authentication or privacy, while responses use
						// the user's SHA/AES providers from the registry.
						var privacy = report != null ? new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance) : users.Find(request.Parameters.UserName);
						// Flags of 0 mean no authentication and no privacy; 3 means both, matching
						// the provider chosen above.
						var answer = new AgentMessage(new Header(request.Header.MessageId, 65507, (byte) (report != null ? 0 : 3)), parameters, new Scope(engine, request.Scope.ContextName, pdu), privacy).Forge(new byte[4096]);
						agent.Send(answer.GetBytesOrEmpty(), answer.Count, from);
					}
				});

				var config = new SnmpV3Config { Address = "127.0.0.1", Port = ((IPEndPoint) agent.Client.LocalEndPoint).Port, UserName = "walker", AuthenticationMode = "SHA", AuthenticationPassword = "authpassword", PrivacyMode = "AES", PrivacyPassword = "privpassword", Timeout = TimeSpan.FromSeconds(5) };
				using (var cnx = config.GetSnmpConnection())
				{
					var packet = cnx.Get(Oid.FromOid("1.3.6.1.2.1.1.5.0"));
					// The agent must have handled both datagrams within 5 seconds, otherwise the
					// exchange was not the expected two-step one.
					Assert.True(agentTask.Wait(TimeSpan.FromSeconds(5)));
					return packet;
				}
			}
		}

		[Fact]
		public void A_V3_Connection_Discovers_The_Engine_Then_Gets_An_Authenticated_Encrypted_Value()
		{
			var packet = GetFromAgent(null);
			Assert.Equal(SnmpVersion.Version3, packet.Version);
			Assert.True(packet.IsValid);
			Assert.Equal("Hall", packet.First.GetValueAsString());
		}

		[Fact]
		public void A_Report_To_The_Request_Gives_An_Authorization_Error_Or_Ends_It()
		{
			// An authentication-failure report must come back as a packet with authorizationError.
			// An unknown-user report must end the request with an exception.
			Assert.Equal(SnmpError.authorizationError, GetFromAgent(SnmpV3Connection.AuthenticationFailure).ErrorStatus);
			var error = Assert.Throws<InvalidOperationException>(() => GetFromAgent(SnmpV3Connection.UnknownSecurityName));
			Assert.Contains("unknown user name", error.Message);
		}

		[Fact]
		public void Passwords_Are_Localised_To_The_Engine_As_RFC3414_Shows()
		{
			// RFC 3414, A.3.1 and A.3.2
			var engine = Hex("000000000000000000000002");
			var md5 = new MD5AuthenticationProvider(new OctetString("maplesyrup"));
			// The key is first derived from the password and then localised to the engine ID; both
			// MD5 and SHA must match the expected digests.
			Assert.Equal(Hex("527cd6c33166676ce127404e62603443"), md5.LocalizeKey(md5.PasswordToKey(new OctetString("maplesyrup").GetRaw()), engine));
			var sha = new SHA1AuthenticationProvider(new OctetString("maplesyrup"));
			Assert.Equal(Hex("66601d078ded15c201cd9c0d751b652881f35eba"), sha.LocalizeKey(sha.PasswordToKey(new OctetString("maplesyrup").GetRaw()), engine));
		}

		[Fact]
		public void A_DES_Message_Decodes_Back_With_Its_Parameters_And_A_Wrong_Password_Fails_Authentication()
		{
			var engine = new OctetString(Hex("8000000001020304"));
			// The report supplies the engine ID, boots (7) and time (42) that the request copies
			// into its security parameters.
			var report = new AgentMessage(new Header(1, 65507, 0), new SecurityParameters { EngineId = engine, EngineBoots = new Integer32(7), EngineTime = new Integer32(42) }, new Scope(engine, new OctetString(""), new SnmpPdu(0xA8, 1, 0, 0, new List<Variable>())), new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance));
			var privacy = new DESPrivacyProvider(new OctetString("privpassword"), new MD5AuthenticationProvider(new OctetString("authpassword")));
			var request = new SetRequestMessage(VersionCode.V3, 77, 1234, new OctetString("walker"), new OctetString("ctx"), new List<Variable> { new Variable(Oid.FromOid("1.3.6.1.2.1.1.6.0"), new Integer32(-300)) }, privacy, SnmpV3Connection.DefaultMaxSize, report);
			var raw = request.Forge(new byte[4096]);

			var users = new UserRegistry();
			users.Add(new OctetString("walker"), new DESPrivacyProvider(new OctetString("privpassword"), new MD5AuthenticationProvider(new OctetString("authpassword"))));
			var decoded = MessageFactory.ParseMessages(raw, users).Single();
			Assert.Equal(77, decoded.Header.MessageId);
			Assert.Equal(7, decoded.Parameters.EngineBoots.ToInt32());
			Assert.Equal(42, decoded.Parameters.EngineTime.ToInt32());
			Assert.Equal("walker", decoded.Parameters.UserName.ToString());
			// 12 bytes is the truncated 96-bit HMAC, and 8 bytes is the DES salt, which shows the
			// message was both authenticated and encrypted.
			Assert.Equal(12, decoded.Parameters.AuthenticationParameters.GetRaw().Length);
			Assert.Equal(8, decoded.Parameters.PrivacyParameters.GetRaw().Length);
			Assert.Equal("ctx", decoded.Scope.ContextName.ToString());
			Assert.Equal(1234, decoded.RequestId());
			Assert.Equal("1.3.6.1.2.1.1.6.0", decoded.Variables()[0].Id.Oid.Value);
			Assert.Equal(new Integer32(-300).GetRaw(), decoded.Variables()[0].Data.GetRaw());

			var wrong = new UserRegistry();
			wrong.Add(new OctetString("walker"), new DESPrivacyProvider(new OctetString("privpassword"), new MD5AuthenticationProvider(new OctetString("wrongpassword"))));
			// A different authentication password yields a different localised key, so the message
			// fails authentication when parsed.
			Assert.Throws<CryptographicException>(() => MessageFactory.ParseMessages(raw, wrong));
		}
	}
}
