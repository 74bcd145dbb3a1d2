using System;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Networking.Snmp
{
	public class SnmpTests
	{

		[Fact]
		public void Oid_Text_And_Ber_Bytes_Convert_Both_Ways()
		{
			// 311 takes two base-128 bytes (0x82 0x37), the first byte packs "1.3" as 43.
			var oid = Oid.FromOid("1.3.6.1.4.1.311.1");
			Assert.Equal(new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 1 }, oid.Raw.GetBytes());

			var decoded = new Oid(new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 1 });
			Assert.Equal("1.3.6.1.4.1.311.1", decoded.Value);
			Assert.Equal(new uint[] { 1, 3, 6, 1, 4, 1, 311, 1 }, decoded.GetNodes());

			var child = decoded.Add(200);
			Assert.Equal("1.3.6.1.4.1.311.1.200", child.Value);
			Assert.Equal(new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 1, 0x81, 0x48 }, child.Raw.GetBytes());
			Assert.Equal(200, child.Last);
			Assert.Equal(3, new Oid(new byte[] { 0x2B }).Last);
			Assert.True(child.IsChildOf(decoded));
		}

		[Fact]
		public void Oid_Rejects_First_Nodes_That_Ber_Cannot_Pack()
		{
			Assert.Throws<FormatException>(() => Oid.FromOid("4.1.2"));
			Assert.Throws<FormatException>(() => Oid.FromOid("1.40.2"));
		}

	}
}
