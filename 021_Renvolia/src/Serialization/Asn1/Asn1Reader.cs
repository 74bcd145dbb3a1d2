using System;
using System.Numerics;
using System.Text;

namespace Renvolia.Serialization.Asn1
{
	public static class Asn1Reader
	{

		public static bool TryParseBoolean(Asn1Token token, out bool result)
		{
			if (token.TagClass == Asn1TagClass.Universal && token.TagType != Asn1TagType.Bool)
			{
				result = false;
				return false;
			}

			// BOOLEANs are encoded over one or more bytes:
			// * 0x00 is False
			// * anything else is True (convention is 0xFF for true)
			var data = token.GetValueBytes();
			// Empty content reads as false, and any content longer than one byte reads as true.
			result = data.Count > 1 || (data.Count > 0 && data.Array[data.Offset] != 0);
			return true;
		}

		public static bool TryParseShortInteger(Asn1TagType type, Slice data, out UInt64 result)
		{
			// INTEGER and ENUMERATED are serialized in Two's Complement format, big endian, over not bit-alignned bytes
			// - 0x00 = 0
			// - 0x7F = 127 (most positive value)
			// - 0x80 = -128
			// - 0xFF = -1
			// - 0xFF FF = -1 (because +128)
			// - 0xFE FF = -1 (+256 +128)
			// - 0x00 01 = +1 (leading zero required)

			switch(type)
			{
				case Asn1TagType.Integer:
				case Asn1TagType.Enumerated:
				{
					// The data must hold at least one byte.
					var b = data.Array[data.Offset];
					bool neg = b > 127;

					if (!neg && data.Count == 1)
					{ // most of the time, we are decoding a single byte
						result = b;
						return true;
					}

					// One leading 0x00 pad is skipped, so 9 bytes are accepted when the first is
					// zero, e.g. 00 FF×8 gives 2^64-1.
					int p = b == 0x00/*zero*/ ? 1 : 0;
					if (data.Count - p > 8)
					{
						result = 0;
						return false;
					}

					UInt64 r = 0;
					UInt64 basis = 1;

					while (p < data.Count)
					{
						r = (r << 8) + data.Array[data.Offset + (p++)];
						basis <<= 8;
					}
					if(neg)
					{
						// Sign extension. For FF 7F, r = 0xFF7F and basis = 0x10000, so the result
						// is 0xFFFFFFFFFFFFFF7F, the bit pattern of -129.
						r |= ~(basis - 1);
					}

					result = r;
					return true;
				}
			}
			result = 0;
			return false;
		}

		public static bool TryParseBigInteger(Asn1TagType type, Slice data, out BigInteger result)
		{
			switch(type)
			{
				case Asn1TagType.Integer:
				case Asn1TagType.Enumerated:
				{
					var val = new Byte[data.Count];
					Array.Copy(data.Array, data.Offset, val, 0, data.Count);
					// BigInteger takes little-endian bytes, while ASN.1 is big-endian. For
					// example, 00 80 reads as 128.
					Array.Reverse(val);
					result = new BigInteger(val);
					return true;
				}
			}
			result = 0;
			return false;
		}

		public static bool TryParseString(Asn1Token token, Encoding defaultEncoding, out string result)
		{
			Encoding enc;

			switch (token.TagClass)
			{
				case Asn1TagClass.Universal:
				{
					switch (token.TagType)
					{
						case Asn1TagType.PrintableString:
							enc = Encoding.ASCII; break;
						case Asn1TagType.Utf8String:
							enc = Encoding.UTF8; break;
						case Asn1TagType.IA5String:
							// Encoding.Default is the machine's code page, so results can vary
							// between hosts.
							enc = Encoding.Default; break;
						case Asn1TagType.BmpString:
							enc = Encoding.BigEndianUnicode; break;
						case Asn1TagType.OctetString:
							enc = defaultEncoding ?? Encoding.UTF8; break;
						default:
							result = null;
							return false;
					}
					break;
				}

				default:
				{
					// Non-universal primitive tags are read as text in the caller's encoding, with
					// UTF-8 as the fallback.
					if (token.Constructed)
					{
						result = null;
						return false;
					}
					enc = defaultEncoding ?? Encoding.UTF8;
					break;
				}
			}

			var data = token.GetValueBytes();
			result = enc.GetString(data.Array, data.Offset, data.Count);
			return true;
		}

		public static bool TryParseOid(Asn1Token token, out Asn1Oid result)
		{
			if (token.TagType != Asn1TagType.Oid)
			{
				result = null;
				return false;
			}

			result = Asn1Oid.FromBytes(token.GetValueBytes());
			return true;
		}

	}
}
