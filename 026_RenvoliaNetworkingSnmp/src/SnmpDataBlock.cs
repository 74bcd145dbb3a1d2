/*
 * Holds one SNMP variable binding (an OID, a one-byte type tag and the raw value bytes) and moves
 * it between three forms. The first is a BER-style byte layout, parsed from a Slice or stream and
 * written back by GetRawSize and DumpTo. The second is a readable line built by InternalToString
 * and exposed through ToString, PrettyPrint and AppendTo. The third is a set of SharpSnmpLib data
 * objects. Parsing checks for the OID tag 0x06, reads two length-prefixed fields and rejects
 * constructed types before building the block. Static factories build string, integer and boolean
 * blocks from plain values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Memory;
using Renvolia.Serialization.Asn1;
using Renvolia.Text;

namespace Renvolia.Networking.Snmp
{
	[DebuggerDisplay("Oid={" + nameof(m_oid) + "}, Type={" + nameof(m_dataType) + "}")]
	public sealed class SnmpDataBlock : CommonSnmpDataBlock, IFormattable, ISnmpDataBlock
	{

		/// <summary>
		/// The OID of this binding; the type and raw bytes live in the inherited fields m_dataType
		/// and m_rawData.
		/// </summary>
		private readonly Oid m_oid;

		/// <summary>
		/// Builds a binding of type nullobj with no raw data assigned; SnmpSession falls back to
		/// this for an OID with no value.
		/// </summary>
		public SnmpDataBlock(Oid oid)
			: base()
		{
			m_oid= oid;
			m_dataType= SnmpType.nullobj;
		}

		/// <summary>
		/// Stores the parts as given; rawData is not checked against the type, so formatting and
		/// conversion must cope with any byte count.
		/// </summary>
		public SnmpDataBlock(Oid oid, SnmpType type, Slice rawData)
			: base()
		{
			m_oid= oid;
			m_dataType= type;
			m_rawData= rawData;
		}

		/// <summary>
		/// Throwing wrapper over the ref-reader TryParse; the FormatException message is the error
		/// text TryParse produced.
		/// </summary>
		public static SnmpDataBlock Parse(Slice buffer, Int32 offsetInPacket = 0)
		{
			var src = new SliceReader(buffer);
			if (!TryParse(ref src, out var pdu, out string? error, offsetInPacket))
			{
				throw new FormatException(error);
			}
			return pdu;
		}

		/// <summary>
		/// Non-throwing form over a whole Slice; the error text is discarded.
		/// </summary>
		public static bool TryParse(Slice buffer, out SnmpDataBlock pdu, int offsetInPacket = 0)
		{
			var src = new SliceReader(buffer);
			return TryParse(ref src, out pdu, out _, 0);
		}

		/// <summary>
		/// Reads one binding at the reader's position: tag 0x06, a length, the OID bytes, a type
		/// byte, a length, then the value bytes. On success the reader sits just after the value,
		/// so calls can be chained over consecutive bindings. On failure pdu is null, error says
		/// why, and the reader stays past whatever was consumed. offsetInPacket only shifts the
		/// offsets quoted in error texts.
		/// </summary>
		public static bool TryParse(ref SliceReader reader, out SnmpDataBlock pdu, out string error, Int32 offsetInPacket = 0)
		{
			pdu = null;
			error = null;

			// Position minus one points back at the tag byte just consumed: with offsetInPacket 10
			// and a bad first byte, position is 1 and the error reports 10 + 1 - 1 = 10.
			if (reader.ReadByte() != 0x06) //tag
			{
				error = $"Oid beginning not found at offset {offsetInPacket + reader.Position - 1}";
				return false;
			}

			// read the oid
			var length = Renvolia.Serialization.Asn1.Asn1.ReadTagLength(ref reader, "datablock oid");
			// A declared length larger than what is left is reported here as an error rather than
			// passed on to ReadBytes.
			if (reader.Remaining < length)
			{
				error = $"Unexpected end of buffer while reading OID of PDU: reported value length is {length} but only {reader.Remaining} byte(s) are available";
				return false;
			}
			var oid = new Oid(reader.ReadBytes(length));

			// read the type of the data
			var dataType = (SnmpType)reader.ReadByte();
			// Bit 0x20 of a BER tag marks a constructed encoding; only primitive types are
			// accepted.
			if (((int) dataType & 0x20) != 0)
			{
				error = $"Decoding of non-primitive data types '{dataType}' not supported at offset {offsetInPacket + reader.Position - 1}";
				return false;
			}

			// read the raw data
			length = Renvolia.Serialization.Asn1.Asn1.ReadTagLength(ref reader, "raw data");
			if (reader.Remaining < length)
			{
				error = $"Unexpected end of buffer while reading value of PDU: reported value length is {length} but only {reader.Remaining} byte(s) are available";
				return false;
			}
			var rawData = reader.ReadBytes(length);

			pdu = new SnmpDataBlock(oid, dataType, rawData);
			return true;
		}

		/// <summary>
		/// Stream version of the same layout, decoding BER lengths by hand; returns false when the
		/// tag is not 0x06 or a length byte is missing at end of stream.
		/// </summary>
		[System.Obsolete]
		private static bool ReadFromStream(Stream src, out SnmpDataBlock pdu)
		{
			int length = 0;
			pdu = null;
			int apibyte;

			var semiReader = new BinaryReader(src);

			if (src.ReadByte() != 0x06) //tag
			{
				return false;
			}

			apibyte = src.ReadByte();

			if (apibyte < 0)
			{
				return false;
			}

			// Short form: a length byte with the high bit clear is the length itself, so 0x05
			// means 5 bytes.
			if ((apibyte & 0x80) == 0)
			{
				length = apibyte;
			}
			else
			{
				// Long form: the low 7 bits count the length bytes that follow, read big-endian;
				// 0x82 0x01 0x2C gives two bytes and a length of 0x012C = 300.
				apibyte &= 0x7f; // ignore highest bit

				for (int ii = 0; ii < apibyte; ii++)
				{
					length <<= 8;
					length += src.ReadByte();
				}
			}

			// read the raw data

			var oid = new Oid(semiReader.ReadBytes(length));

			// Reset before reuse, because the long form accumulates by shifting into length.
			length = 0;

			// read the type of the data

			var dataType = (SnmpType)src.ReadByte();

			apibyte = src.ReadByte();

			if (apibyte < 0)
			{
				return false;
			}

			if ((apibyte & 0x80) == 0)
			{
				length = apibyte;
			}
			else
			{
				apibyte &= 0x7f; // ignore highest bit

				for (int ii = 0; ii < apibyte; ii++)
				{
					length <<= 8;
					length += src.ReadByte();
				}
			}

			// read the raw data

			var rawData = semiReader.ReadBytes(length).AsSlice();

			pdu = new SnmpDataBlock(oid, dataType, rawData);

			return true;
		}

		/// <summary>
		/// Same parse preceded by a little-endian header read with BinaryReader: a 16-bit length, a
		/// validity byte where 1 means valid, a retry count byte and a 32-bit duration. The header
		/// outputs are assigned before any return, so they are set even when the binding fails to
		/// parse.
		/// </summary>
		[System.Obsolete]
		private static bool ReadFromStream(Stream src, out SnmpDataBlock pdu, out int retries, out bool isValid, out uint durationMs)
		{
			pdu = null;

			int lenBytes;
			int length;
			int apibyte;

			var semiReader = new BinaryReader(src);

			// read the padding
			lenBytes = semiReader.ReadUInt16();
			isValid = semiReader.ReadByte() == 1;
			retries = semiReader.ReadByte();
			durationMs = semiReader.ReadUInt32();

			// read the data

			if (src.ReadByte() != 0x06) //tag
			{
				return false;
			}

			length = 0;

			apibyte = src.ReadByte();

			if (apibyte < 0)
			{
				return false;
			}

			if ((apibyte & 0x80) == 0)
			{
				length = apibyte;
			}
			else
			{
				apibyte &= 0x7f; // ignore highest bit

				for (int ii = 0; ii < apibyte; ii++)
				{
					length <<= 8;
					length += src.ReadByte();
				}
			}

			// read the raw data

			var oid = new Oid(semiReader.ReadBytes(length));

			length = 0;

			// read the type of the data

			var dataType = (SnmpType)src.ReadByte();

			apibyte = src.ReadByte();
			if (apibyte < 0)
			{
				return false;
			}

			if ((apibyte & 0x80) == 0)
			{
				length = apibyte;
			}
			else
			{
				apibyte &= 0x7f; // ignore highest bit

				for (int ii = 0; ii < apibyte; ii++)
				{
					length <<= 8;
					length += src.ReadByte();
				}
			}

			// read the raw data
			var rawData = semiReader.ReadBytes(length).AsSlice();

			pdu = new SnmpDataBlock(oid, dataType, rawData);

			return true;
		}

		/// <summary>
		/// Alias for the reader TryParse that drops the error text.
		/// </summary>
		[Obsolete]
		public static bool TryRead(
			ref SliceReader reader,
			out SnmpDataBlock? dataBlock
		)
		{
			return TryParse(ref reader, out dataBlock, out _);
		}

		[Obsolete]
		public static bool TryRead(
			Stream src,
			out SnmpDataBlock? dataBlock
		)
		{
			Contract.NotNull(src);
			return ReadFromStream(src, out dataBlock);
		}

		/// <summary>
		/// Reads the same header from a SliceReader, then the binding. Returns false as soon as the
		/// validity byte is not 1, leaving retries and durationMs at 0 and the rest of the record
		/// unread.
		/// </summary>
		[Obsolete]
		public static bool TryRead(
			ref SliceReader reader,
			out SnmpDataBlock? dataBlock,
			out int retries,
			out bool isValid,
			out UInt32 durationMs)
		{
			dataBlock = null;

			retries = 0;
			durationMs = 0;

			int lenBytes = reader.ReadFixed16();
			isValid = reader.ReadByte() == 1;
			if (!isValid)
			{
				return false;
			}
			retries = reader.ReadByte();
			durationMs = reader.ReadFixed32();

			// The header length must fit in what is left; the binding itself is still bounded by
			// its own lengths.
			if (reader.Remaining < lenBytes)
			{
				return false;
			}

			return TryParse(ref reader, out dataBlock, out _, reader.Position);
		}

		[Obsolete]
		public static bool TryRead(
			Stream src,
			out SnmpDataBlock? dataBlock,
			out int retries,
			out bool isValid,
			out UInt32 durationMs)
		{
			Contract.NotNull(src);

			return ReadFromStream(src, out dataBlock, out retries, out isValid, out durationMs);
		}

		/// <summary>Oid de la donnée</summary>
		public Oid Oid => m_oid;

		/// <summary>Nom de l'oid (en clair)</summary>
		[Obsolete]
		public string? OidName => SnmpOids.Oid2Name(m_oid, false);

		/// <summary>Type de la données</summary>
		public SnmpType Type => m_dataType;

		public bool IsNull => m_dataType == SnmpType.nullobj;

		/// <summary>Données brutes associées</summary>
		public Slice RawData => m_rawData;

		/// <summary>True if the value is numerical</summary>
		/// <remarks>This method is not safe! Will not be able to recognize floating points or integers stored in OctetStreams</remarks>
		[Obsolete("This method is not safe! Will not be able to recognize floating points or integers stored in OctetStreams")]
		public bool IsNumerical => m_dataType is SnmpType.integer or SnmpType.counter32 or SnmpType.gauge or SnmpType.counter64 or SnmpType.uinteger32;

		[Obsolete("Use methods on pdu.Oid directly")]
		public UInt32[]? GetOidArray()
		{
			return m_oid.GetNodes();
		}

		/// <summary>
		/// Size of what DumpTo writes: for the OID and for the value, one tag byte, the encoded
		/// length and the content. Dump relies on this agreeing with DumpTo to fill its array
		/// exactly.
		/// </summary>
		public int GetRawSize()
		{
			var oid = m_oid.Raw;
			int tmp = oid.Count;
			int res = Renvolia.Serialization.Asn1.Asn1.SizeOfLength(tmp) + tmp + 1;
			var data = m_rawData;
			int data_length = data.Count;
			return res + Renvolia.Serialization.Asn1.Asn1.SizeOfLength(data_length) + data_length + 1;
		}

		/// <summary>
		/// Allocates GetRawSize bytes and writes the binding from position 0.
		/// </summary>
		public byte[] Dump()
		{
			var res = new byte[GetRawSize()];
			DumpTo(res, 0);
			return res;
		}

		/// <summary>
		/// Writes tag 0x06, the OID length and raw OID bytes, then the type byte, value length and
		/// value bytes, starting at pos. Returns the position just past the last byte written. The
		/// caller must leave room for GetRawSize bytes from pos.
		/// </summary>
		public int DumpTo(byte[] res, int pos)
		{
			var oid = m_oid.Raw;
			int tmp = oid.Count;
			res[pos++] = 0x06;
			pos = Renvolia.Serialization.Asn1.Asn1.PutLength(res, pos, tmp);
			oid.CopyTo(res, pos);
			pos += tmp;

			var data = m_rawData;
			int data_length = data.Count;
			res[pos++] = (byte) m_dataType;
			pos = Renvolia.Serialization.Asn1.Asn1.PutLength(res, pos, data_length);
			// An empty value writes only its type byte and length.
			if (data_length > 0)
			{
				data.CopyTo(res, pos);
				pos += data_length;
			}

			return pos;
		}

		/// <summary>
		/// Appends the same text PrettyPrint returns to a caller-owned builder; numericalOid true
		/// prints the dotted OID instead of a resolved name.
		/// </summary>
		public StringBuilder AppendTo(StringBuilder sb, bool numericalOid = false)
		{
			return InternalToString(sb, numericalOid);
		}

		/// <summary>
		/// Maps the low nibble to an uppercase hex digit (0x7 gives '7', 0xC gives 'C'); higher
		/// bits are masked, so callers can pass c &gt;&gt; 4 directly.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static char HexToChar(int c)
		{
			return (char) ((c & 0xF) <= 9 ? ((c & 0xF) + '0') : ((c & 0xF) - 0xA + 'A'));
		}

		/// <summary>
		/// Writes the bytes between double quotes as a C#-style literal. Printable ASCII is copied
		/// as is, with backslash doubled. NUL, tab, LF and CR get their escapes. Every other byte
		/// below 0x20 or at 0x80 and above becomes \x plus two hex digits, so 0xE9 becomes \xE9.
		/// </summary>
		private static unsafe void AppendCSharpLikeString(StringBuilder sb, Slice rawData)
		{
			unsafe
			{
				fixed (byte* ptr = &rawData.DangerousGetPinnableReference())
				{
					byte* cur = ptr;
					byte* end = ptr + rawData.Count;
					sb.Append('"');
					while (cur < end)
					{
						int c = *cur++;
						if (c is < 0x20 or >= 0x80)
						{ // non-displayable
							switch (c)
							{
								case 0x00:
									sb.Append(@"\0");
									break;
								case 0x09:
									sb.Append(@"\t");
									break;
								case 0x0A:
									sb.Append(@"\n");
									break;
								case 0x0D:
									sb.Append(@"\r");
									break;
								default:
									sb.Append(@"\x").Append(HexToChar(c >> 4)).Append(HexToChar(c & 0xF));
									break;
							}
						}
						else
						{ // ascii
							if (c == '\\')
							{
								sb.Append(@"\\");
							}
							else
							{
								sb.Append((char) c);
							}
						}
					}

					sb.Append('"');
				}
			}
		}

		/// <summary>
		/// Same escaping for a decoded string; for chars above 0xFF the two hex digits come from
		/// the char's low 8 bits only.
		/// </summary>
		private static void AppendCSharpLikeString(StringBuilder sb, string value)
		{
			sb.Append('"');
			foreach (var c in value)
			{
				if (c is < '\x20' or >= '\x80')
				{
					switch (c)
					{
						case '\0':
							sb.Append(@"\0");
							break;
						case '\t':
							sb.Append(@"\t");
							break;
						case '\r':
							sb.Append(@"\r");
							break;
						case '\n':
							sb.Append(@"\n");
							break;
						default:
							sb.Append(@"\x").Append(HexToChar(c >> 4)).Append(HexToChar(c & 0xF));
							break;
					}
				}
				else
				{ // ascii
					if (c == '\\')
					{
						sb.Append(@"\\");
					}
					else
					{
						sb.Append(c);
					}
				}
			}

			sb.Append('"');
		}

		/// <summary>
		/// Builds one line: the OID (resolved name merged with the dotted value unless
		/// numericalOid), a tab, the type name in brackets, then a rendering chosen by type. When
		/// asHexa is left false, a " // hex" trailer with the raw bytes is appended at the end.
		/// </summary>
		internal StringBuilder InternalToString(StringBuilder sb, bool numericalOid = false)
		{
			// Enum.GetName returns null for a byte that is not a defined SnmpType, so such tags
			// print as "type=" plus the hex value.
			string dataTypeStr = Enum.GetName(typeof(SnmpType), m_dataType) ?? "type=" + m_dataType.ToString("X");

			var oid = this.Oid;
			// oid name
			var oidName = !numericalOid ? SnmpOids.Oid2Name(oid, false) : null;
			if (oidName != null)
			{
				SnmpOids.MergeNameWithOid(sb, oidName, oid.Value);
			}
			else
			{
				sb.Append(oid.Value);
			}

			sb.Append("\t[").Append(dataTypeStr).Append("] ");

			bool asHexa = false;

			// raw data
			var rawData = m_rawData;

			// A null type or null slice prints "(null)" and an empty value prints "(empty)", both
			// without the trailer.
			if (m_dataType == SnmpType.nullobj || rawData.IsNull)
			{
				sb.Append("(null)");
				asHexa = true;
			}
			else if (rawData.Count == 0)
			{
				sb.Append("(empty)");
				asHexa = true;
			}
			else
			{
				switch (m_dataType)
				{
					case SnmpType.bitstr:
					case SnmpType.str:
					{
						asHexa = true;

						// check if we are dealing with a date or not
						int n = rawData.Count;
						// This tries a date for 8 or 11 bytes whose first byte is 7 and whose
						// bytes 2, 3 and 4 are below 13, 32 and 24. The 11-byte form is tried only
						// when byte 8 is '-'. A successful parse prints the ISO 8601 round-trip
						// form and leaves the case. A failed one continues with asHexa false, so
						// the bytes are dumped too.
						if (n == 8 || n == 11)
						{
							if (rawData[0] == 7 && rawData[2] < 13 && rawData[3] < 32 && rawData[4] < 24)
							{
								if (n == 8 || rawData[8] == (byte) '-')
								{
									if (TryGetValueAsDateTimeOffset(out var value) && value != null)
									{
										sb.Append('\'').Append(value.Value.ToString("O")).Append('\'');
										asHexa = false;
										break;
									}
									else
									{
										asHexa = false;
									}
								}
							}
						}

						// A leading 1, 21 pair selects Roman8 decoding of the bytes after it, with
						// a "(roman85)" suffix.
						if (rawData.Count >= 2 && rawData[0] == 1 && rawData[1] == 21)
						{
							sb.Append('"').Append(Roman8Encoding.GetString(rawData.Array!, rawData.Offset + 2, rawData.Count - 2)).Append("\" (roman85)");
							break;
						}

						// check if the value is a valid string without bad ASCII or UTF-8 codepoints
						bool bad = false;
						// Any byte below 32, from 129 to 191, above 253, or a backslash marks the
						// value as not plain text; 128 and 192 to 253 pass.
						for (int i = 0; i < rawData.Count; i++)
						{
							int c = rawData[i];
							if (c is < 32 or (> 128 and < 192) or > 253 || c == '\\')
							{
								bad = true;
								break;
							}
						}
						if (bad)
						{
							asHexa = false;
							// For this one OID, a 1- or 2-byte value is shown as hex bytes, each
							// also cast to a MIB error-state enum; other non-text values go
							// through the escaping writer, and both paths get the trailer.
							if ((rawData.Count == 1 || rawData.Count == 2) && m_oid.Value == "1.3.6.1.2.1.25.3.5.1.2.1")
							{
								//workaround for a cisco bug: the error state is a 16 bit int, so the value received is 0x0002 0x0000
								//                                                                                      ^^^^ ^^^^ ^^^^
								sb.Append($"0x{rawData[0]:X02}");
								var hrState = (MIB.HrPrinterDetectedErrorState) rawData[0];
								sb.Append(" (").Append(hrState.ToString()).Append(")");
								if (rawData.Count == 2)
								{
									sb.Append($" + 0x{rawData[1]:X02}");
									var hrState2 = (MIB.HrPrinterDetectedErrorState2) rawData[1];
									sb.Append(" (").Append(hrState2.ToString()).Append(")");
								}
							}
							else
							{
								AppendCSharpLikeString(sb, rawData);
							}
						}
						else
						{
							AppendCSharpLikeString(sb, GetValueAsString()!);
						}
						break;
					}

					case SnmpType.ipAddress:
					{
						// Four bytes print as an IPv4 address and sixteen as IPv6, both followed
						// by the trailer; any other length prints only "hex" and the bytes.
						if (rawData.Count == 4)
						{
							var ipAddress = new System.Net.IPAddress(m_rawData.ToInt64());
							sb.Append(ipAddress);
						}
						else
						{
							if (rawData.Count == 16)
							{
								sb.Append(new System.Net.IPAddress(rawData.GetBytes()));
							}
							else
							{
								asHexa = true;
								sb.Append("hex ").Append(rawData.ToHexaString(false));
							}
						}
						break;
					}

					// Timeticks count hundredths of a second: v = 12345 gives 123.45 s, printed in
					// TimeSpan "c" form as 00:02:03.4500000, then v in hex. A single zero byte
					// prints "(zero)".
					case SnmpType.timeticks:
					{
						asHexa = true;
						if (rawData.Count == 1 && rawData[0] == 0)
						{
							sb.Append("(zero)");
						}
						else
						{
							ulong v = Renvolia.Serialization.Asn1.Asn1.GetUInt64Data(rawData);
							var t = TimeSpan.FromSeconds(v / 100.0);
							sb.Append(t.ToString("c"));
							sb.Append(" // 0x").Append(v.ToString("X"));
						}
						break;
					}

					// Any nonzero value is TRUE; values other than 0 and 1 also show their hex,
					// and this case always gets the trailer.
					case SnmpType.boolean:
					{
						ulong v = Renvolia.Serialization.Asn1.Asn1.GetUInt64Data(rawData);
						sb.Append((v == 0UL) ? "FALSE" : "TRUE");
						if (v != 0UL && v != 1UL)
						{
							sb.Append(" // 0x").Append(v.ToString("X"));
						}
						break;
					}

					case SnmpType.counter32:
					case SnmpType.counter64:
					{
						asHexa = true;

						long v = GetValueAsInt64() ?? 0L;
						sb.Append(v);
						// The MIB lookup takes an int, so values of int.MaxValue or more skip it;
						// a counter of 3000000000 prints just the number.
						var mibValue = v < int.MaxValue ? SnmpOids.GuessMIBValueType(Oid, (int) v) : null;
						if (mibValue != null)
						{
							sb.Append(" (").Append(mibValue).Append(')');
						}

						break;
					}

					case SnmpType.gauge:
					case SnmpType.uinteger32:
					{
						asHexa = true;

						ulong v = GetValueAsUInt64() ?? 0U;
						sb.Append(v);
						var mibValue = v < int.MaxValue ? SnmpOids.GuessMIBValueType(Oid, (int) v) : null;
						if (mibValue != null)
						{
							sb.Append(" (").Append(mibValue).Append(')');
						}

						break;
					}

					case SnmpType.integer:
					{
						asHexa = true;
						// Signed 32-bit decode; unlike the counters, every value is passed to the
						// MIB lookup.
						int v = Renvolia.Serialization.Asn1.Asn1.GetInt32Data(rawData);
						sb.Append(v);
						var mibValue = SnmpOids.GuessMIBValueType(Oid, v);
						if (mibValue != null)
						{
							sb.Append(" (").Append(mibValue).Append(')');
						}

						break;
					}

					case SnmpType.objectOid:
					{
						// Value of this type is an OID
						asHexa = true;
						// A single zero byte prints "(zero)"; otherwise the bytes are read as an
						// encoded OID, and its resolved name is added only when it differs from
						// the dotted text.
						if (rawData.Count == 1 && rawData[0] == 0)
						{
							sb.Append("(zero)");
						}
						else
						{
							var v = new Oid(rawData);
							string txt = v.Value!;
							sb.Append(txt);
							var name = SnmpOids.Oid2Name(txt, false);
							if (name != null && name != txt)
							{
								sb.Append(" (").Append(name).Append(')');
							}
						}
						break;
					}

					// Opaque, NSAP and any unlisted type print as hex only.
					case SnmpType.opaque:
					case SnmpType.nsapAddress:
					default:
					{
						sb.Append(rawData.ToHexaString(false));
						asHexa = true;
						break;
					}
				}
			}

			if (!asHexa)
			{
				sb.Append(" // hex ").Append(rawData.ToHexaString(false));
			}

			return sb;
		}

		public override string ToString()
		{
			return PrettyPrint(false);
		}

		public string ToString(String? format)
		{
			return ToString(format, null);
		}

		/// <summary>
		/// "D" or null prints with resolved OID names, "N" with numeric OIDs; any other format
		/// throws FormatException.
		/// </summary>
		public string ToString(String? format, IFormatProvider provider)
		{
			format = format ?? "D";
			switch (format)
			{
				case "D": // Default
					return PrettyPrint(false);
				case "N":
					return PrettyPrint(true);
				default:
					throw new FormatException("Format specified was invalid");
			}
		}

		/// <summary>
		/// The cached builder is handed back by GetStringAndRelease, so it must not be used after
		/// this call.
		/// </summary>
		public string PrettyPrint(bool numericalOid = false)
		{
			var sb = StringBuilderCache.Acquire(128);
			return StringBuilderCache.GetStringAndRelease(InternalToString(sb, numericalOid));
		}

		/// <summary>
		/// Converts to the SharpSnmpLib type matching the tag, each constructor reading the whole
		/// value from a reader over RawData. uinteger32 maps to Gauge32, like gauge. bitstr,
		/// boolean, opaque, nsapAddress and undefined tags throw InvalidOperationException.
		/// </summary>
		public Lextm.SharpSnmpLib.ISnmpData ToSnmp3Data()
		{
			var reader = new SliceReader(RawData);
			switch (Type)
			{
				case SnmpType.nullobj:
					return new Lextm.SharpSnmpLib.Null();
				case SnmpType.str:
					return new Lextm.SharpSnmpLib.OctetString(ref reader, RawData.Count);
				case SnmpType.ipAddress:
					return new Lextm.SharpSnmpLib.IP(ref reader, RawData.Count);
				case SnmpType.timeticks:
					return new Lextm.SharpSnmpLib.TimeTicks(ref reader, RawData.Count);
				case SnmpType.counter32:
					return new Lextm.SharpSnmpLib.Counter32(ref reader, RawData.Count);
				case SnmpType.counter64:
					return new Lextm.SharpSnmpLib.Counter64(ref reader, RawData.Count);
				case SnmpType.gauge:
					return new Lextm.SharpSnmpLib.Gauge32(ref reader, RawData.Count);
				case SnmpType.uinteger32:
					return new Lextm.SharpSnmpLib.Gauge32(ref reader, RawData.Count);
				case SnmpType.integer:
					return new Lextm.SharpSnmpLib.Integer32(ref reader, RawData.Count);
				case SnmpType.objectOid:
					return new Lextm.SharpSnmpLib.ObjectIdentifier(ref reader, RawData.Count);
				default:
					throw new InvalidOperationException($"Conversion from SnmpPacket to ISnmpData not implemented for type: {Type}");
			}
		}


		#region PduDataBlock factories

		/// <summary>
		/// Uses Encoding.Default, whose byte mapping depends on the runtime; null or empty gives an
		/// empty value.
		/// </summary>
		public static SnmpDataBlock CreateString(Oid oid, string value)
		{
			var data = !string.IsNullOrEmpty(value) ? System.Text.Encoding.Default.GetBytes(value).AsSlice() : Slice.Empty;
			return new SnmpDataBlock(oid, SnmpType.str, data);
		}

		/// <summary>
		/// Picks the fewest big-endian bytes among 1, 2 or 4. For example, 5 gives 05, -1 gives FF,
		/// 200 gives 00 C8 (two bytes keep the sign bit clear), and 40000 gives 00 00 9C 40. The
		/// bounds are exclusive, so -128 and -32768 take the next larger size.
		/// </summary>
		public static SnmpDataBlock CreateInteger(Oid oid, int value)
		{
			Slice data;

			if (value > -128 && value < 128)
			{
				data = Slice.FromByte((byte) value);
			}
			else if (value > -32768 && value < 32768)
			{
				data = new byte[] { (byte) ((value >> 8) & 0xFF), (byte) (value & 0xFF) }.AsSlice();
			}
			else
			{
				data = new byte[] { (byte)((value >> 24) & 0xFF), (byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF) }.AsSlice();
			}

			return new SnmpDataBlock(oid, SnmpType.integer, data);
		}

		/// <summary>
		/// The value is tagged integer, stored as one byte: 1 for true, 0 for false.
		/// </summary>
		public static SnmpDataBlock CreateBoolean(Oid oid, bool value)
		{
			var data = Slice.FromByte(value ? (byte)1 : (byte)0);
			return new SnmpDataBlock(oid, SnmpType.integer, data);
		}
		#endregion

	}
}
