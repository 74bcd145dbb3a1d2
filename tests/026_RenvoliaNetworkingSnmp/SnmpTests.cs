/*
 * Checks the SNMP codec: Oid conversion between dotted text and BER bytes, its ordering and its
 * limits on the first two nodes, and SnmpPacket forging and parsing. It also covers BER dumping
 * and parsing of SnmpDataBlock with its integer and string readers, several string encodings, and
 * lookups in a SnmpGhostImage read from dumped blocks.
 */
using System;
using System.IO;
using Renvolia.Memory;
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
			// 1.3 becomes 40 × 1 + 3 = 43 = 0x2B. 311 = 2 × 128 + 55, so it is written as 0x82 (2
			// with the continuation bit) followed by 0x37 (55).
			Assert.Equal(new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 1 }, oid.Raw.GetBytes());

			var decoded = new Oid(new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 1 });
			Assert.Equal("1.3.6.1.4.1.311.1", decoded.Value);
			Assert.Equal(new uint[] { 1, 3, 6, 1, 4, 1, 311, 1 }, decoded.GetNodes());

			var child = decoded.Add(200);
			Assert.Equal("1.3.6.1.4.1.311.1.200", child.Value);
			// 200 = 1 × 128 + 72, so the added node becomes 0x81 0x48.
			Assert.Equal(new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 1, 0x81, 0x48 }, child.Raw.GetBytes());
			Assert.Equal(200, child.Last);
			// A lone 0x2B decodes to 1.3, so its last node is 3.
			Assert.Equal(3, new Oid(new byte[] { 0x2B }).Last);
			Assert.True(child.IsChildOf(decoded));
		}

		[Fact]
		public void Oids_Sort_Node_By_Node_With_The_Empty_Oid_First()
		{
			var oids = new[] { Oid.FromOid("1.3.10"), Oid.Empty, Oid.FromOid("1.3.9") };
			// Array.Sort uses the Oids' own comparison. Node by node, 9 comes before 10, whereas
			// comparing the text would put "1.3.10" first.
			Array.Sort(oids);
			Assert.True(oids[0].IsEmpty);
			Assert.Equal(new[] { "1.3.9", "1.3.10" }, new[] { oids[1].Value, oids[2].Value });
		}

		[Fact]
		public void Oid_Rejects_First_Nodes_That_Ber_Cannot_Pack()
		{
			// The first byte holds 40 × first + second, so a first node above 2 cannot be packed.
			Assert.Throws<FormatException>(() => Oid.FromOid("4.1.2"));
			// Under a first node of 0 or 1, the second must be below 40; 1.40 would give 80, which
			// reads back as 2.0.
			Assert.Throws<FormatException>(() => Oid.FromOid("1.40.2"));
		}


		[Fact]
		public void Packet_Is_Forged_And_Parsed_Back()
		{
			var blocks = new[] { SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.2.1.1.7.0"), 72), new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.1.5.0")) };
			// Forge returns an array segment, so parsing below uses its array, offset and count.
			var bytes = SnmpPacket.Pack(PduType.Get, "public", 1234, blocks).Forge(null);

			var parsed = SnmpPacket.Parse(bytes.Array, bytes.Offset, bytes.Count);
			Assert.Equal(PduType.Get, parsed.Request);
			Assert.Equal("public", parsed.Community);
			Assert.Equal(1234, parsed.PacketId);
			Assert.Equal(new[] { "1.3.6.1.2.1.1.7.0", "1.3.6.1.2.1.1.5.0" }, Array.ConvertAll(parsed.GetOids(), o => o.Value));
			Assert.True(parsed[0].TryGetValueAsInt32(out int value) && value == 72);
			// Dropping the last 3 bytes leaves lengths that promise more than is present, which
			// must raise FormatException.
			Assert.Throws<FormatException>(() => SnmpPacket.Parse(bytes.Array, bytes.Offset, bytes.Count - 3));
		}

		[Fact]
		public void Data_Block_Is_Written_And_Parsed_Back_As_Ber()
		{
			var oid = Oid.FromOid("1.3.6.1.2.1.1.7.0");
			// -200 in two bytes of two's complement is 0xFF38 = 65336, and 65336 - 65536 = -200.
			var bytes = SnmpDataBlock.CreateInteger(oid, -200).Dump();
			// OID tag, length and bytes, then INTEGER tag, length and two's complement FF 38.
			Assert.Equal(new byte[] { 0x06, 8, 0x2B, 6, 1, 2, 1, 1, 7, 0, 0x02, 2, 0xFF, 0x38 }, bytes);

			ISnmpDataBlock parsed = SnmpDataBlock.Parse(bytes.AsSlice());
			Assert.Equal("1.3.6.1.2.1.1.7.0", parsed.Oid.Value);
			Assert.Equal(SnmpType.integer, parsed.Type);
			Assert.True(parsed.TryGetValueAsInt32(out int? value));
			Assert.Equal(-200, value);
			// The int overload must read the same value as the nullable one when the value is
			// present.
			Assert.True(parsed.TryGetValueAsInt32(out int number) && number == -200);
			ISnmpDataBlock nothing = new SnmpDataBlock(oid);
			// nullobj is read as a null value, which only the nullable form can hold.
			Assert.True(nothing.TryGetValueAsInt32(out int? none) && none == null);
			Assert.False(nothing.TryGetValueAsInt32(out int _));

			var text = SnmpDataBlock.Parse(SnmpDataBlock.CreateString(oid, "LaserJet 4").Dump().AsSlice());
			Assert.Equal("LaserJet 4", text.GetValueAsString());
		}

		[Fact]
		public void Data_Block_Gauge_Above_Int32_Is_Refused_By_The_Int32_Reader()
		{
			// the ifSpeed gauge of a 10 Gb/s port is its highest value, 4294967295 (BER 00 FF FF FF FF)
			var block = new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.2.2.1.5.1"), SnmpType.gauge, new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF }.AsSlice());
			// The leading 00 keeps 4294967295 positive, and it exceeds int.MaxValue (2147483647),
			// so even the nullable reader refuses it.
			Assert.False(block.TryGetValueAsInt32(out int? _));
		}

		[Fact]
		public void Data_Block_Strings_With_The_Roman8_Prefix_Decode_As_Roman8()
		{
			// 01 15 marks a Roman-8 string: 0xC5 is e acute there, 0xB3 the degree sign.
			var block = new SnmpDataBlock(Oid.FromOid("1.3.6.1.2.1.1.1.0"), SnmpType.str, new byte[] { 0x01, 0x15, (byte) 'C', 0xC5, 0xB3 }.AsSlice());
			Assert.Equal("C\u00E9\u00B0", block.GetValueAsString());
		}

		[Fact]
		public void Data_Block_Parse_Refuses_Truncated_Or_Misplaced_Bytes()
		{
			// The OID claims 8 bytes but only 3 follow.
			Assert.False(SnmpDataBlock.TryParse(new byte[] { 0x06, 8, 0x2B, 6, 1 }.AsSlice(), out _));
			// A complete INTEGER on its own is refused, because a block must start with its OID.
			Assert.False(SnmpDataBlock.TryParse(new byte[] { 0x02, 1, 0 }.AsSlice(), out _));
			// The OID is complete, but the INTEGER after it claims 4 bytes and has 1. Parse raises
			// FormatException where TryParse returns false.
			Assert.Throws<FormatException>(() => SnmpDataBlock.Parse(new byte[] { 0x06, 1, 0x2B, 0x02, 4, 0 }.AsSlice()));
		}

		[Fact]
		public void Latin5_Strings_Decode_As_Turkish()
		{
			// ISO-8859-9 (Latin-5): 0xDD is a capital I with a dot, 0xFE a small s with a cedilla.
			Assert.True(SnmpEncoding.Iso8859Latin5.TryDecode(new byte[] { (byte) 'K', 0xDD, 0xFE }.AsSlice(), out var text));
			Assert.Equal("K\u0130\u015F", text);
		}

		[Fact]
		public void Scsu_Strings_Decode_Through_Windows_And_Quotes()
		{
			ISnmpEncoding scsu = new ScsuSnmpEncoding();
			// Window 0 starts at U+0080; SC2 moves to Cyrillic (U+0400); SQU quotes U+20AC.
			Assert.True(scsu.TryDecode(new byte[] { 0xD6, 0x6C, 0x20, 0x12, 0x9C, 0xBE, 0xC1, 0x0E, 0x20, 0xAC }.AsSlice(), out var text));
			Assert.Equal("\u00D6l \u041C\u043E\u0441\u20AC", text);
		}

		[Fact]
		public void Ghost_Image_Has_No_Next_Below_One_Of_Its_Leaves()
		{
			var sysName = Oid.FromOid("1.3.6.1.2.1.1.5.0");
			// The image is read from a stream that holds a single dumped block.
			var image = new SnmpGhostImage(new MemoryStream(SnmpDataBlock.CreateString(sysName, "Hall").Dump()));
			Assert.Equal("Hall", image.Get(sysName).GetValueAsString());
			// The OID below sysName sorts after the image's only leaf, so nothing follows it.
			Assert.Null(image.GetNext(sysName.Add(1)));
		}
	}
}
