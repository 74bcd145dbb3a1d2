/*
 * Base parser that walks a CPCA byte stream packet by packet and reports what it finds through
 * virtual callbacks. Exec can first seek to a start offset, then runs Start, Run and End in order
 * and stops at the first false. Run expects each packet to begin with the three header bytes,
 * decodes it with ReadCpcaPacket and hands it to ProcessCpcaCommand. An escape byte in place of a
 * packet instead hands the rest of the stream to a PJL or PCL pass-through. The base callbacks
 * accept every packet, reject pass-through and drop messages.
 */
using System;
using System.Globalization;
using System.Text;
using Renvolia.Tools;
using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL.Canon.CPCA.Parse
{
	public abstract class CpcaParser
	{

		/// <summary>
		/// When false, the default, Send payloads are skipped and only their length is kept; when
		/// true they are read into the packet's Data.
		/// </summary>
		public bool ReadSendDataBlocks { get; set; }

		public bool Exec(BufferedBinaryStream stream)
		{
			return Exec(stream, -1L, -1L);
		}

		/// <summary>
		/// A negative start keeps the current position, and an end below start becomes -1, meaning
		/// no limit. For example, start 100 with end 50 parses from 100 to the end of the stream,
		/// while start -1 with end 500 keeps 500.
		/// </summary>
		public bool Exec(BufferedBinaryStream stream, long start, long end)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			if (start >= 0L) stream.Seek(start, System.IO.SeekOrigin.Begin);
			if (end < start) end = -1L;

			if (!Start(stream))
			{
				return false;
			}

			if (!Run(stream, end))
			{
				return false;
			}

			if (!End(stream))
			{
				return false;
			}

			return true;
		}

		public virtual bool Start(BufferedBinaryStream stream)
		{
			return true;
		}

		public virtual bool End(BufferedBinaryStream stream)
		{
			return true;
		}

		public bool Run(BufferedBinaryStream stream, long end)
		{
			int c;
			// position always holds the offset where the current packet began and is used in
			// messages and callbacks. The end limit is only checked between packets, so a packet
			// that crosses end is still read whole.
			long position = stream.Position;

			// stop now if we reach the end of the packet, -1 means no end
			while (end == -1L || position < end)
			{
				if ((c = stream.ReadByte()) == -1) break;
				switch (c)
				{
					case 0xCD:
						{
							c = stream.ReadByte(); // should be CA
							if (c != 0xCA)
							{
								AddMessage(true, JobParseErrorCode.ProtocolError, "0xCDCA10 expected, found 0xCD 0x" + c.ToString("X", CultureInfo.InvariantCulture) + " !", position);
								return false;
							}
							c = stream.ReadByte(); // should be 10
							if (c != 0x10) { AddMessage(true, JobParseErrorCode.ProtocolError, "Unexpected CPCA packet header version '0x" + c.ToString("X", CultureInfo.InvariantCulture) + "' !", position); return false; }
							// The stream now sits on the flags byte that follows the three marker
							// bytes.
							var command = ReadCpcaPacket(stream, position);
							if (command == null) return false;
							if (!ProcessCpcaCommand(command, position)) return false;
							break;
						}
					case 0x1B:
						{
							// An escape followed by the eight bytes matched here switches to PJL:
							// those bytes are skipped and PJL parsing takes over. Any other escape
							// starts PCL, with the escape byte passed along and its position one
							// byte back. In both cases Run returns the callback's result and reads
							// no further packets.
							if (stream.CheckMagic("%-12345X"))
							{
								stream.Seek(8L, System.IO.SeekOrigin.Current);
								return ProcessPJLPassThrough(stream, stream.Position);
							}
							return ProcessPCLPassThrough(stream, c, stream.Position - 1);
						}
					// Any other byte in place of a packet marker is fatal.
					default:
						AddMessage(true, JobParseErrorCode.ProtocolError, "0xCDCA10 expected, found " + c.ToString(CultureInfo.InvariantCulture) + " !", position);
						return false;
				}
				position = stream.Position;
			}

			return true;
		}

		private CpcaPacket ReadCpcaPacket(BufferedBinaryStream stream, long position)
		{
			int c = stream.ReadByte();
			if (c < 0)
			{
				AddMessage(true, JobParseErrorCode.ProtocolError, "Unexpected EOF while reading CDCA10xx command !", position);
				return null;
			}

			// Flag values must be below 0x20.
			if (c < 0 || c >= 0x20)
			{
				AddMessage(true, JobParseErrorCode.ProtocolError, "Unknown CDCA10 command flags '0x" + c.ToString("X", CultureInfo.InvariantCulture) + "' !", position);
				return null;
			}

			// After the flags come the operation, the block number and the payload length as
			// big-endian words, then 8 reserved bytes and the status or channel word. With the
			// 3-byte marker this makes 20 header bytes.
			var operation = (CpcaOperationId)(ushort)stream.ReadWordBE();
			int block = stream.ReadWordBE();
			int dataLength = stream.ReadWordBE();
			stream.SkipFast(8); // Reserved
			int statusCode = stream.ReadWordBE();

			byte[] data;
			var command = new CpcaPacket();
			command.Flags = (CpcaPacketFlags)c;
			command.Operation = operation;
			command.BlockNumber = (ushort)block;
			command.StatusCodeOrChannel = (ushort)statusCode;

			switch (operation)
			{
				case CpcaOperationId.Send:
					{
						// dataLength counts the leading channel byte, so it must be at least 1.
						// The channel byte is read but not stored.
						if (dataLength < 1)
						{
							AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid CPCA Send data length '" + dataLength.ToString(CultureInfo.InvariantCulture) + "' !", position);
							return null;
						}
						int channel = stream.ReadByte();
						if (ReadSendDataBlocks)
						{
							data = stream.ReadBuffer(dataLength - 1);
							command.Length = (ushort)data.Length;
							command.Data = data;
						}
						else
						{
							stream.SkipFast(dataLength - 1);
							command.Length = (ushort)(dataLength - 1);
						}
						break;
					}
				// Set packets carry one attribute: a big-endian 16-bit id followed by its value,
				// which is sliced from the same buffer.
				case CpcaOperationId.SetJob:
				case CpcaOperationId.SetBinder:
				case CpcaOperationId.SetDocument:
					{
						data = stream.ReadBuffer(dataLength);
						if (data == null || data.Length < 2)
						{
							AddMessage(true, JobParseErrorCode.ProtocolError, "CPCA attribute packet too short !", position);
							return null;
						}

						command.Data = data;
						command.Length = (ushort)data.Length;
						command.Attributes = new CpcaAttribute[1];
						command.Attributes[0].Id = (CpcaAttributeId)(ushort)data.ToInt16BE(0);
						command.Attributes[0].Data = data.AsSlice(2, data.Length - 2);
						break;
					}
				case CpcaOperationId.JobStart2:
					{
						data = stream.ReadBuffer(dataLength);
						if (data == null || data.Length < 2)
						{
							AddMessage(true, JobParseErrorCode.ProtocolError, "CPCA attribute list packet too short !", position);
							return null;
						}

						command.Data = data;
						command.Length = (ushort)data.Length;
						int ofs = 0;
						// The list holds a 16-bit count, then for each attribute a 16-bit id, a
						// 16-bit length and the value. Each entry needs at least 4 bytes, so the
						// count is capped at the remaining bytes divided by 4; a 10-byte buffer
						// allows at most 2 entries after the count.
						int count = Renvolia.Tools.BitFlobuler.ReadInt16BE(data, ref ofs);
						if (count < 0 || count > (data.Length - ofs) / 4)
						{
							AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid CPCA attribute count '" + count.ToString(CultureInfo.InvariantCulture) + "' !", position);
							return null;
						}
						var attrs = new CpcaAttribute[count];
						for (int i = 0; i < attrs.Length; i++)
						{
							if (data.Length - ofs < 4)
							{
								AddMessage(true, JobParseErrorCode.ProtocolError, "Truncated CPCA attribute list !", position);
								return null;
							}
							attrs[i].Id = (CpcaAttributeId)(ushort)BitFlobuler.ReadInt16BE(data, ref ofs);
							int len = BitFlobuler.ReadInt16BE(data, ref ofs);
							// A length is rejected if it reads as negative or runs past the buffer
							// end. A zero-length attribute keeps the default Slice as its Data.
							if (len < 0 || len > data.Length - ofs)
							{
								AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid CPCA attribute length '" + len.ToString(CultureInfo.InvariantCulture) + "' !", position);
								return null;
							}
							if (len > 0)
							{
								attrs[i].Data = data.AsSlice(ofs, len);
								ofs += len;
							}
						}
						command.Attributes = attrs;
						break;
					}
				// Any other operation keeps its raw payload with no attributes; a zero length
				// leaves Data null and Length 0.
				default:
					{
						command.Attributes = null;
						if (dataLength > 0)
						{
							command.Data = stream.ReadBuffer(dataLength);
							command.Length = (ushort)dataLength;
						}
						break;
					}
			}
			return command;
		}

		/// <summary>
		/// This method will be called for each CPCA command found in the stream
		/// </summary>
		/// <param name="packet"></param>
		/// <param name="position">Stream position at which the command started (beginning of the CDCA marker)</param>
		/// <returns></returns>
		public virtual bool ProcessCpcaCommand(CpcaPacket packet, long position)
		{
			return true;
		}

		/// <summary>
		/// This method is called to forward a chunk of data that represents a PJL payload
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="position"></param>
		/// <returns></returns>
		public virtual bool ProcessPJLPassThrough(BufferedBinaryStream stream, long position)
		{
			AddMessage(true, JobParseErrorCode.NotSupportedError, "PJL Pass Through not supported!", position);
			return false;
		}

		/// <summary>
		/// This method is called to forward a chunk of data that represents a PCL binary stream
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="data">First byte of the stream</param>
		/// <param name="position"></param>
		/// <returns></returns>
		public virtual bool ProcessPCLPassThrough(BufferedBinaryStream stream, int data, long position)
		{
			AddMessage(true, JobParseErrorCode.NotSupportedError, "PCL Pass Through not supported!", position);
			return false;
		}

		public virtual void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
		}

		protected static string ReadString8CodeSet(Slice data)
		{
			// The value holds a 2-byte big-endian code set, a 1-byte length and then the text, so
			// 3 bytes or fewer leave no room for text.
			if (data.Count <= 3)
			{
				// too small
				return string.Empty;
			}

			int codeSet = data.Array.ToInt16BE(data.Offset);
			int targetLength = data.Array[data.Offset + 2];
			if (targetLength == 0) return string.Empty;
			// For example, Count 8 with a declared length of 6 gives 6 + 3 = 9, which exceeds 8,
			// so only 5 bytes are decoded.
			if (targetLength + 2 + 1 > data.Count)
			{
				// Some drivers generate a SetJob attribute for PrintJobName with length + 1, instead of just length. We will therefore limit the read of the byte count to the actual length of the attribute minus the offset and
				// length descriptor bytes.
				targetLength = data.Count - 2 - 1;
			}
			var encoding = GetCodeSetEncoding(codeSet);

			return encoding.GetString(data.Array, data.Offset + 2 + 1, targetLength);
		}

		/// <summary>
		/// Code sets 3, 4, 5 and 17 map to ASCII, ISO-8859-1, ISO-8859-2 and Shift_JIS, and the
		/// last three are created on first use and kept in the static fields below. Any other code
		/// set falls back to the system default encoding.
		/// </summary>
		private static Encoding GetCodeSetEncoding(int codeSet)
		{
			switch (codeSet)
			{
				case 3: return Encoding.ASCII;
				case 4:
					if (s_encodingIsoLatin1 == null)
						s_encodingIsoLatin1 = Encoding.GetEncoding("iso-8859-1");
					return s_encodingIsoLatin1;
				case 5:
					if (s_encodingIsoLatin2 == null)
						s_encodingIsoLatin2 = Encoding.GetEncoding("iso-8859-2");
					return s_encodingIsoLatin2;
				case 17:
					if (s_encodingShiftJis == null)
						s_encodingShiftJis = Encoding.GetEncoding("shift_jis");
					return s_encodingShiftJis;
				default: return Encoding.Default;
			}
		}

		private static Encoding s_encodingIsoLatin1;
		private static Encoding s_encodingIsoLatin2;
		private static Encoding s_encodingShiftJis;
	}
}
