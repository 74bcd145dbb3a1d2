// Stand-in for the SNMP data types of the Lextm.SharpSnmpLib library, which no package registry
// serves in the form that this code calls (values read from Renvolia's SliceReader). Only what
// SnmpDataBlock.ToSnmp3Data and SnmpV3Connection call: each type decodes its BER content from the
// reader and keeps it, with its tag, to be encoded again into an SNMPv3 message.
// It is compiled into Renvolia.csproj, since its constructors take Renvolia.Memory.SliceReader.

namespace Lextm.SharpSnmpLib
{
	using System;
	using System.Net;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Networking.Snmp;

	/// <summary>An SNMP value: its tag and its BER content</summary>
	public interface ISnmpData
	{
		SnmpType TypeCode { get; }

		byte[] GetRaw();
	}

	/// <summary>A value as it came in a message</summary>
	public class RawData : ISnmpData
	{
		private readonly byte[] m_raw;

		public RawData(SnmpType type, byte[] raw)
		{
			this.TypeCode = type;
			m_raw = raw;
		}

		public SnmpType TypeCode { get; }

		public byte[] GetRaw() => m_raw;
	}

	/// <summary>NULL</summary>
	public sealed class Null : RawData
	{
		public Null() : base(SnmpType.nullobj, Array.Empty<byte>()) { }
	}

	/// <summary>OCTET STRING: the bytes as they are</summary>
	public sealed class OctetString : RawData
	{
		public OctetString(ref SliceReader reader, int length) : base(SnmpType.str, reader.ReadBytes(length).GetBytesOrEmpty()) { }

		public OctetString(byte[] raw) : base(SnmpType.str, raw) { }

		/// <summary>The UTF-8 bytes of the text</summary>
		public OctetString(string text) : base(SnmpType.str, Encoding.UTF8.GetBytes(text ?? string.Empty)) { }

		public override string ToString() => Encoding.UTF8.GetString(GetRaw());
	}

	/// <summary>IpAddress: four bytes</summary>
	public sealed class IP : RawData
	{
		public IP(ref SliceReader reader, int length) : base(SnmpType.ipAddress, reader.ReadBytes(length).GetBytesOrEmpty())
		{
			if (length != 4) throw new ArgumentException("An IpAddress takes 4 bytes", nameof(length));
		}
	}

	/// <summary>INTEGER (Integer32): signed big-endian</summary>
	public sealed class Integer32 : RawData
	{
		private readonly int m_value;

		public Integer32(ref SliceReader reader, int length) : base(SnmpType.integer, reader.ReadBytes(length).GetBytesOrEmpty())
		{
			m_value = (int) Unsigned.ReadSigned(GetRaw(), 4);
		}

		public Integer32(int value) : base(SnmpType.integer, Unsigned.WriteSigned(value))
		{
			m_value = value;
		}

		public int ToInt32() => m_value;
	}

	/// <summary>Counter32: unsigned big-endian</summary>
	public sealed class Counter32 : RawData
	{
		public Counter32(ref SliceReader reader, int length) : base(SnmpType.counter32, Unsigned.Read(ref reader, length, 4)) { }
	}

	/// <summary>Gauge32 (and Unsigned32): unsigned big-endian</summary>
	public sealed class Gauge32 : RawData
	{
		public Gauge32(ref SliceReader reader, int length) : base(SnmpType.gauge, Unsigned.Read(ref reader, length, 4)) { }
	}

	/// <summary>TimeTicks: hundredths of a second, unsigned big-endian</summary>
	public sealed class TimeTicks : RawData
	{
		public TimeTicks(ref SliceReader reader, int length) : base(SnmpType.timeticks, Unsigned.Read(ref reader, length, 4)) { }
	}

	/// <summary>Counter64: unsigned big-endian</summary>
	public sealed class Counter64 : RawData
	{
		public Counter64(ref SliceReader reader, int length) : base(SnmpType.counter64, Unsigned.Read(ref reader, length, 8)) { }
	}

	/// <summary>OBJECT IDENTIFIER</summary>
	public sealed class ObjectIdentifier : RawData
	{
		public ObjectIdentifier(ref SliceReader reader, int length) : this(new Oid(reader.ReadBytes(length))) { }

		public ObjectIdentifier(Oid oid) : base(SnmpType.objectOid, oid.Raw.GetBytesOrEmpty())
		{
			this.Oid = oid;
		}

		public Oid Oid { get; }
	}

	internal static class Unsigned
	{
		/// <summary>Reads a big-endian number of at most size bytes; a leading zero byte may come on top</summary>
		public static byte[] Read(ref SliceReader reader, int length, int size)
		{
			if (length <= 0 || length > size + 1) throw new ArgumentException($"A value of {size} bytes cannot take {length}", nameof(length));
			return reader.ReadBytes(length).GetBytesOrEmpty();
		}

		public static long ReadSigned(byte[] raw, int size)
		{
			if (raw.Length == 0 || raw.Length > size) throw new ArgumentException($"A value of {size} bytes cannot take {raw.Length}");
			long value = (sbyte) raw[0];
			for (int i = 1; i < raw.Length; i++) value = (value << 8) | raw[i];
			return value;
		}

		/// <summary>The shortest two's complement big-endian form</summary>
		public static byte[] WriteSigned(long value)
		{
			int n = 8;
			while (n > 1 && ((value >> (8 * n - 9)) == 0 || (value >> (8 * n - 9)) == -1)) n--;
			var raw = new byte[n];
			for (int i = 0; i < n; i++) raw[i] = (byte) (value >> (8 * (n - 1 - i)));
			return raw;
		}
	}

}
