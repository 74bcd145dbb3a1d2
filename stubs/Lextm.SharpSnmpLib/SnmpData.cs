// Stand-in for the SNMP data types of the Lextm.SharpSnmpLib library, which no package registry
// serves in the form that this code calls (values read from Renvolia's SliceReader). Only what
// SnmpDataBlock.ToSnmp3Data calls: each type decodes its BER content from the reader.
// It is compiled into Renvolia.csproj, since its constructors take Renvolia.Memory.SliceReader.

namespace Lextm.SharpSnmpLib
{
	using System;
	using System.Net;
	using Renvolia.Memory;

	/// <summary>An SNMP value</summary>
	public interface ISnmpData
	{
	}

	/// <summary>NULL</summary>
	public sealed class Null : ISnmpData
	{
	}

	/// <summary>OCTET STRING: the bytes as they are</summary>
	public sealed class OctetString : ISnmpData
	{
		private readonly byte[] m_raw;

		public OctetString(ref SliceReader reader, int length)
		{
			m_raw = reader.ReadBytes(length).GetBytesOrEmpty();
		}
	}

	/// <summary>IpAddress: four bytes</summary>
	public sealed class IP : ISnmpData
	{
		private readonly IPAddress m_address;

		public IP(ref SliceReader reader, int length)
		{
			if (length != 4) throw new ArgumentException("An IpAddress takes 4 bytes", nameof(length));
			m_address = new IPAddress(reader.ReadBytes(length).GetBytesOrEmpty());
		}
	}

	/// <summary>INTEGER (Integer32): signed big-endian</summary>
	public sealed class Integer32 : ISnmpData
	{
		private readonly int m_value;

		public Integer32(ref SliceReader reader, int length)
		{
			m_value = (int) Unsigned.ReadSigned(ref reader, length, 4);
		}
	}

	/// <summary>Counter32: unsigned big-endian</summary>
	public sealed class Counter32 : ISnmpData
	{
		private readonly uint m_value;

		public Counter32(ref SliceReader reader, int length)
		{
			m_value = (uint) Unsigned.Read(ref reader, length, 4);
		}
	}

	/// <summary>Gauge32 (and Unsigned32): unsigned big-endian</summary>
	public sealed class Gauge32 : ISnmpData
	{
		private readonly uint m_value;

		public Gauge32(ref SliceReader reader, int length)
		{
			m_value = (uint) Unsigned.Read(ref reader, length, 4);
		}
	}

	/// <summary>TimeTicks: hundredths of a second, unsigned big-endian</summary>
	public sealed class TimeTicks : ISnmpData
	{
		private readonly uint m_ticks;

		public TimeTicks(ref SliceReader reader, int length)
		{
			m_ticks = (uint) Unsigned.Read(ref reader, length, 4);
		}
	}

	/// <summary>Counter64: unsigned big-endian</summary>
	public sealed class Counter64 : ISnmpData
	{
		private readonly ulong m_value;

		public Counter64(ref SliceReader reader, int length)
		{
			m_value = Unsigned.Read(ref reader, length, 8);
		}
	}

	/// <summary>OBJECT IDENTIFIER: its nodes</summary>
	public sealed class ObjectIdentifier : ISnmpData
	{
		private readonly uint[] m_nodes;

		public ObjectIdentifier(ref SliceReader reader, int length)
		{
			m_nodes = new Renvolia.Networking.Snmp.Oid(reader.ReadBytes(length)).GetNodes() ?? Array.Empty<uint>();
		}
	}

	internal static class Unsigned
	{
		/// <summary>Reads a big-endian number; a leading zero byte may come on top of size</summary>
		public static ulong Read(ref SliceReader reader, int length, int size)
		{
			if (length <= 0 || length > size + 1) throw new ArgumentException($"A value of {size} bytes cannot take {length}", nameof(length));
			ulong value = 0;
			while (length-- > 0) value = (value << 8) | reader.ReadByte();
			return value;
		}

		public static long ReadSigned(ref SliceReader reader, int length, int size)
		{
			if (length <= 0 || length > size) throw new ArgumentException($"A value of {size} bytes cannot take {length}", nameof(length));
			long value = (sbyte) reader.ReadByte();
			while (--length > 0) value = (value << 8) | reader.ReadByte();
			return value;
		}
	}

}
