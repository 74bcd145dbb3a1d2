/*
 * A SnmpSession built with a getOverride delegate answers Get on its connections from that
 * delegate. The delegate returns a string block for sysName under the "public" community and null
 * for anything else.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Networking.Snmp
{
	public class SnmpSessionTests
	{
		[Fact]
		public void A_Fake_Session_Answers_Its_Connections_From_Its_Overrides()
		{
			var sysName = Oid.FromOid("1.3.6.1.2.1.1.5.0");
			var session = new SnmpSession(new SnmpV2Config { Address = "127.0.0.1", Port = 161, ReadCommunity = "public" }, getOverride: (type, oid, community) =>
				new ValueTask<SnmpDataBlock?>(oid.Value == sysName.Value && community == "public" ? SnmpDataBlock.CreateString(oid, "Hall") : null));

			using (var cnx = session.GetNewConnection())
			{
				Assert.Equal("Hall", cnx.Get(sysName).First.GetValueAsString());
				// The delegate's null arrives as a null block that still carries the requested
				// OID.
				var missing = (SnmpDataBlock) cnx.Get(Oid.FromOid("1.3.6.1.2.1.1.6.0")).First;
				Assert.True(missing.IsNull);
				Assert.Equal("1.3.6.1.2.1.1.6.0", missing.Oid.Value);
			}
		}
	}
}
