/*
 * Reads, holds and writes PCL XL attribute values and commands. PCLXLParser builds two 256-entry
 * lookup tables that classify each byte and name each operator byte. PCLXLStack collects the
 * attribute values read for one command: ReadValue fills a pooled PCLXLValue from the stream, the
 * indexer setter stores it under an attribute id, the getters unpack it, and Reset returns every
 * stored value to the pool before the next command. PCLXLCompositer writes the other way: each
 * attribute as type tag, value bytes, 0xF8 and attribute id, then the operator byte, and embedded
 * data behind an 0xFB or 0xFA length prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Memory;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Parse
{
	/// <summary>Classes of the bytes of a PCL XL stream</summary>
	public static class PCLXLParser
	{

		/// <summary>Classes of a byte that a device setting stack holds</summary>
		public static class EventType
		{
			/// <summary>
			/// These equal the PCLXLTag codes, so they can be compared directly with entries of
			/// HP_tagValueMap.
			/// </summary>
			public const int Value = (int)PCLXLTag.DataValue;
			public const int Attribute = (int)PCLXLTag.AttributeByte;
		}

		/// <summary>PCLXLTag of each byte; -1 for the bytes that no tag uses</summary>
		public static readonly int[] HP_tagValueMap = CreateTagValueMap();

		/// <summary>Name of each operator byte, for the logs</summary>
		public static readonly string[] HP_OpValueMap = CreateOpValueMap();

		/// <summary>
		/// Marks 0x41–0xB9 as operators. In 0xC0–0xE7 it marks as data types the bytes whose low
		/// three bits are 0–5 and whose bits 3–5 are not 0x18. For example 0xC8 gives DataValue,
		/// while 0xC6 (low bits 6) and 0xD8 (bits 3–5 equal 0x18) give -1. The single-byte entries
		/// set after the loop override it, so the whitespace bytes and 0x1B get their own tags.
		/// </summary>
		private static int[] CreateTagValueMap()
		{
			var map = new int[256];
			for (int i = 0; i < map.Length; i++)
			{
				if (i >= 0x41 && i <= 0xB9) map[i] = (int)PCLXLTag.OperatorTag;
				else if (i >= 0xC0 && i <= 0xE7 && (i & 7) <= 5 && (i & 0x38) != 0x18) map[i] = (int)PCLXLTag.DataValue;
				else map[i] = -1;
			}
			foreach (int ws in new[] { 0x00, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x20 }) map[ws] = (int)PCLXLTag.NothingTag;
			map[0x1B] = (int)PCLXLTag.TagPrefix;
			map[0x27] = map[0x28] = map[0x29] = (int)PCLXLTag.StreamBindingIDAndTypeByte;
			map[0xF8] = (int)PCLXLTag.AttributeByte;
			map[0xFA] = (int)PCLXLTag.EmbeddedData4Byte;
			map[0xFB] = (int)PCLXLTag.EmbeddedData1Byte;
			return map;
		}

		/// <summary>
		/// Uses the PCLXLOperator name where the enum defines the byte, otherwise two-digit
		/// uppercase hex with a 0x prefix, so a byte of 60 that the enum lacks gives "0x3C".
		/// </summary>
		private static string[] CreateOpValueMap()
		{
			var map = new string[256];
			for (int i = 0; i < map.Length; i++)
			{
				map[i] = Enum.IsDefined(typeof(PCLXLOperator), (byte)i) ? ((PCLXLOperator)i).ToString() : "0x" + i.ToString("X2");
			}
			return map;
		}

	}

	/// <summary>
	/// Writes PCL XL tokens to the BufferedBinaryStream given to the constructor. It keeps no state
	/// besides that stream, so calls must be made in the order the bytes should appear.
	/// </summary>
	internal class PCLXLCompositer
	{

		public enum ColorSpace : byte
		{
			eGray = 1,
			eRGB = 2,
		}

		public enum ColorDepth : byte
		{
			e1Bit = 0,
			e4Bit = 1,
			e8Bit = 2,
		};

		// tag announcing a one-byte attribute id
		private const byte AttrUByte = 0xF8;

		private BufferedBinaryStream m_output;

		/// <summary>
		/// Header texts for WriteStream; each begins with a space, which then directly follows the
		/// binding byte in the output.
		/// </summary>
		public const string StreamId20 = " HP-PCL XL;2;0;Comment Copyright Renvolia 2003-2006.";
		public const string StreamId21 = " HP-PCL XL;2;1;Comment Copyright Renvolia 2003-2006.";
		public const string StreamId30 = " HP-PCL XL;3;0;Comment Copyright Renvolia 2003-2006.";

		public PCLXLCompositer(BufferedBinaryStream output)
		{
			this.m_output = output;
		}

		#region Low-Level

		/// <summary>
		/// Writes the element count used by arrays. Below 256 it is a ubyte type tag and one byte,
		/// otherwise a uint16 type tag and a word, so 300 elements give the uint16 tag followed by
		/// 300 as a word.
		/// </summary>
		private void WriteArrayLength(int length)
		{
			if (length < 256)
			{
				m_output.WriteByte((byte)PCLXLDataType.ubyte);
				m_output.WriteByte((byte)length);
			}
			else
			{
				m_output.WriteByte((byte)PCLXLDataType.uint16);
				m_output.WriteWord(length);
			}
		}

		// UBYTE

		public void WriteAttributeUByte(PCLXLAttribute attribute, byte value)
		{
			// Every attribute writer emits the value first (type tag, then payload) and only then
			// 0xF8 and the attribute id, so the id follows its value in the stream.
			m_output.WriteByte((byte)PCLXLDataType.ubyte);
			m_output.WriteByte(value);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UINT16

		public void WriteAttributeUInt16(PCLXLAttribute attribute, int value)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint16);
			m_output.WriteWord(value);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UINT32

		public void WriteAttributeUInt32(PCLXLAttribute attribute, uint value)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint32);
			m_output.WriteDWord(value);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// SINT16

		public void WriteAttributeSInt16(PCLXLAttribute attribute, int value)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint16);
			m_output.WriteWord(value);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// SINT32

		public void WriteAttributeSInt32(PCLXLAttribute attribute, int value)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint32);
			m_output.WriteDWord(value);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// REAL32

		public void WriteAttributeReal32(PCLXLAttribute attribute, float value)
		{
			m_output.WriteByte((byte)PCLXLDataType.real32);
			m_output.WriteFloat(value);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UBYTE_ARRAY

		public void WriteAttributeUByteArray(PCLXLAttribute attribute, Byte[] array)
		{
			m_output.WriteByte((byte)PCLXLDataType.ubyte_array);
			// The count sits between the type tag and the elements and counts items, not bytes.
			this.WriteArrayLength(array.Length);
			m_output.Write(array, 0, array.Length);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UINT16_ARRAY

		public void WriteAttributeUInt16Array(PCLXLAttribute attribute, Int32[] array)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint16_array);
			this.WriteArrayLength(array.Length);
			// Each Int32 goes out through WriteWord, one word per element.
			foreach (Int32 uint16 in array) m_output.WriteWord(uint16);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		public void WriteAttributeUInt32Array(PCLXLAttribute attribute, UInt32[] array)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint32_array);
			this.WriteArrayLength(array.Length);
			foreach (UInt32 uint32 in array) m_output.WriteDWord(uint32);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		public void WriteAttributeSInt16Array(PCLXLAttribute attribute, Int32[] array)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint16_array);
			this.WriteArrayLength(array.Length);
			foreach (Int32 sint16 in array) m_output.WriteWord(sint16);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		public void WriteAttributeSInt32Array(PCLXLAttribute attribute, Int32[] array)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint32_array);
			this.WriteArrayLength(array.Length);
			foreach (Int32 sint32 in array) m_output.WriteDWord(sint32);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		public void WriteAttributeReal32Array(PCLXLAttribute attribute, float[] array)
		{
			m_output.WriteByte((byte)PCLXLDataType.real32_array);
			this.WriteArrayLength(array.Length);
			foreach (Single real32 in array) m_output.WriteFloat(real32);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}


		// UBYTE_XY

		public void WriteAttributeUByteXY(PCLXLAttribute attribute, byte x, byte y)
		{
			m_output.WriteByte((byte)PCLXLDataType.ubyte_xy);
			m_output.WriteByte(x);
			m_output.WriteByte(y);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UINT16_XY

		public void WriteAttributeUInt16XY(PCLXLAttribute attribute, int x, int y)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint16_xy);
			m_output.WriteWord(x);
			m_output.WriteWord(y);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UINT32_XY

		public void WriteAttributeUInt32XY(PCLXLAttribute attribute, uint x, uint y)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint32_xy);
			m_output.WriteDWord(x);
			m_output.WriteDWord(y);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// SINT16_XY

		public void WriteAttributeSInt16XY(PCLXLAttribute attribute, int x, int y)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint16_xy);
			m_output.WriteWord(x);
			m_output.WriteWord(y);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// SINT32_XY

		public void WriteAttributeSInt32XY(PCLXLAttribute attribute, int x, int y)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint32_xy);
			m_output.WriteDWord(x);
			m_output.WriteDWord(y);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// REAL32_XY

		public void WriteAttributeReal32XY(PCLXLAttribute attribute, float x, float y)
		{
			m_output.WriteByte((byte)PCLXLDataType.real32_xy);
			m_output.WriteFloat(x);
			m_output.WriteFloat(y);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UBYTE_BOX

		public void WriteAttributeUByteBox(PCLXLAttribute attribute, byte a, byte b, byte c, byte d)
		{
			m_output.WriteByte((byte)PCLXLDataType.ubyte_box);
			m_output.WriteByte(a);
			m_output.WriteByte(b);
			m_output.WriteByte(c);
			m_output.WriteByte(d);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UINT16_BOX

		public void WriteAttributeUInt16Box(PCLXLAttribute attribute, int a, int b, int c, int d)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint16_box);
			m_output.WriteWord(a);
			m_output.WriteWord(b);
			m_output.WriteWord(c);
			m_output.WriteWord(d);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// UINT32_BOX

		public void WriteAttributeUInt32Box(PCLXLAttribute attribute, uint a, uint b, uint c, uint d)
		{
			m_output.WriteByte((byte)PCLXLDataType.uint32_box);
			m_output.WriteDWord(a);
			m_output.WriteDWord(b);
			m_output.WriteDWord(c);
			m_output.WriteDWord(d);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// SINT16_BOX

		public void WriteAttributeSInt16Box(PCLXLAttribute attribute, int a, int b, int c, int d)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint16_box);
			m_output.WriteWord(a);
			m_output.WriteWord(b);
			m_output.WriteWord(c);
			m_output.WriteWord(d);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// SINT32_BOX

		public void WriteAttributeSInt32Box(PCLXLAttribute attribute, int a, int b, int c, int d)
		{
			m_output.WriteByte((byte)PCLXLDataType.sint32_box);
			m_output.WriteDWord(a);
			m_output.WriteDWord(b);
			m_output.WriteDWord(c);
			m_output.WriteDWord(d);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		// REAL32_BOX

		public void WriteAttributeReal32Box(PCLXLAttribute attribute, float a, float b, float c, float d)
		{
			m_output.WriteByte((byte)PCLXLDataType.real32_box);
			m_output.WriteFloat(a);
			m_output.WriteFloat(b);
			m_output.WriteFloat(c);
			m_output.WriteFloat(d);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		#endregion

		#region Medium-Level

		/// <summary>
		/// Writes every attribute held by the stack in slot order, without an operator. Slots
		/// emptied by RemoveValue hold null and are skipped; GetAt unpacks each value, which leaves
		/// its bytes unchanged.
		/// </summary>
		public void CopyStack(PCLXLStack stack)
		{
			PCLXLAttribute attribute;
			PCLXLValue value;
			int count = stack.Count;
			for (int i = 0; i < count; i++)
			{
				value = stack.GetAt(i, out attribute);
				if (value != null)
				{
					this.WriteAttribute(attribute, value);
				}
			}
		}

		public void WriteOperator(PCLXLOperator command)
		{
			m_output.WriteByte((byte)command);
		}

		/// <summary>
		/// Length 0 writes nothing. Below 256 it writes an 0xFB tag and one length byte, otherwise
		/// 0xFA and a double word, so 1000 bytes give 0xFA, 1000, then the data. These are the two
		/// tags that the stack's ReadEmbeddedData and SkipEmbeddedData accept.
		/// </summary>
		public void WriteData(byte[] data)
		{
			int length = data.Length;
			// no need to send an attribute if there is no data !
			if (length == 0) return;
			if (length < 256)
			{
				m_output.WriteByte(0xFB); // one-byte data length
				m_output.WriteByte((byte)length);
				m_output.Write(data, 0, length);
			}
			else
			{
				m_output.WriteByte(0xFA); // four-byte data length
				m_output.WriteDWord(length);
				m_output.Write(data, 0, length);
			}
		}

		/// <summary>
		/// Sends the binding byte, then the id as ASCII (Encoding.ASCII turns other characters into
		/// '?'), then a 0x0A terminator.
		/// </summary>
		public void WriteStream(PCLXLBinding binding, string id)
		{
			m_output.WriteByte((byte)binding);
			byte[] ba = Encoding.ASCII.GetBytes(id);
			m_output.Write(ba, 0, ba.Length);
			m_output.WriteByte(0x0A); // ascii text terminator
		}

		/// <summary>
		/// RawType supplies the type tag and WriteBytes adds the count header for arrays, so the
		/// output matches GetBytes for the same value and attribute. value must not be null.
		/// </summary>
		public void WriteAttribute(PCLXLAttribute attribute, PCLXLValue value)
		{
			m_output.WriteByte((byte)value.RawType);
			value.WriteBytes(m_output);
			m_output.WriteByte(AttrUByte);
			m_output.WriteByte((byte)attribute);
		}

		/// <summary>
		/// Does the same as CopyStack and then appends the operator byte, giving the
		/// attributes-then-operator order of one command.
		/// </summary>
		public void Write(PCLXLOperator command, PCLXLStack stack)
		{
			PCLXLAttribute attribute;
			PCLXLValue value;
			int count = stack.Count;
			for (int i = 0; i < count; i++)
			{
				value = stack.GetAt(i, out attribute);
				if (value != null)
				{
					this.WriteAttribute(attribute, value);
				}
			}
			this.WriteOperator(command);
		}

		#endregion

		#region High-Level

		/// <summary>
		/// Writes raw ASCII text with no terminator, unlike WriteStream.
		/// </summary>
		public void Write(string s)
		{
			byte[] ba = System.Text.Encoding.ASCII.GetBytes(s);
			m_output.Write(ba, 0, ba.Length);
		}

		public void UEL()
		{
			// Writes the fixed nine-byte sequence as is, with no type tags around it.
			m_output.Write(new byte[] {	0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, 0x34, 0x35, 0x58 }, 0, 9);
		}

		/// <summary>
		/// Copies data unchanged, with nothing added before or after it.
		/// </summary>
		public void PassThrough(byte[] data)
		{
			m_output.Write(data, 0, data.Length);
		}
		#endregion

	}

	/// <summary>
	/// Holds one attribute value as raw bytes plus the type tag it was read with. ReadValue fills
	/// the buffer, and Unpack copies the first one, two or four items into the public x, y and a–d
	/// fields, which stay stale until it runs. PCLXLStack reuses instances, so each ReadValue
	/// overwrites the earlier content.
	/// </summary>
	[DebuggerDisplay("Type={m_atttype}/{m_subtype}, Len={m_len}, Items={m_items}, X={x}, Y={y}, A={a}, B={b}, C={c}, D={d}")]
	public sealed class PCLXLValue
	{

		// tag announcing a one-byte attribute id
		private const byte AttrUByte = 0xF8;

		/// <summary>
		/// m_atttype is the whole type tag byte. m_subtype is its low three bits, the element kind
		/// that every switch below uses: 0 ubyte, 1 uint16, 2 uint32, 3 sint16, 4 sint32, 5 real32.
		/// </summary>
		private short m_atttype;
		private short m_subtype;

		/// <summary>
		/// m_data is only ever grown, so it may be longer than m_len and bytes past m_len are left
		/// over from earlier values. m_len is the payload size in bytes, m_items the element count
		/// and m_stride the number of components per value.
		/// </summary>
		private byte[] m_data;
		private int m_len;
		private int m_items;
		private short m_stride;

		public long x, y;
		public float a, b, c, d;

		/// <summary>
		/// Indexed by type &amp; 0x3F, this gives the bytes of one scalar, of one array element, or
		/// of a whole xy or box value. For example tag 0xD1 gives index 17 and 4 bytes, two uint16.
		/// </summary>
		private static readonly int[] TYPE_SIZE = new int[]
		{
			1, // ubyte      00
			2, // uint16     01
			4, // uint32     02
			2, // sint16     03
			4, // sint32     04
			4, // real32     05
			0, // reserved   06
			0, // reserved   07
			1, // ubyte_ar   08
			2, // uint16_ar  09
			4, // uint32_ar  10
			2, // sint16_ar  11
			4, // sint32_ar  12
			4, // real32_ar  13
			0, // reserved   14
			0, // reserved   15
			2, // ubyte_xy   16
			4, // uint16_xy  17
			8, // uint32_xy  18
			4, // sint16_xy  19
			8, // sint32_xy  20
			8, // real32_xy  21
			0, // reserved   22
			0, // reserved   23
			2, // unused     24
			4, // unused     25
			8, // unused     26
			4, // unused     27
			8, // unused     28
			8, // unused     29
			0, // reserved   30
			0, // reserved   31
			4, // ubyte_box  32
			8, // uint16_box 33
			16, // uint32_box 34
			8, // sint16_box 35
			16, // sint32_box 36
			16, // real32_box 37
			0, // reserved   38
			0, // reserved   39
			4, // unused     40
			8, // unused     41
			16, // unused     42
			8, // unused     43
			16, // unused     44
			16, // unused     45
			0, // reserved   46
			0, // reserved   47
		};

		/// <summary>
		/// Gives the number of components for the same index: 1 for scalars and arrays, 2 for xy, 4
		/// for box. IsXY, IsBox, Unpack and ToString all depend on it.
		/// </summary>
		private static readonly short[] TYPE_STRIDE = new short[]
		{
			1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, // 0-15
			2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, // 16-31
			4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, // 32-47
		};

		/// <summary>
		/// Type 0 makes an empty value with no items and reads nothing. An array starts with a
		/// count: if the next byte is 0xC0, one count byte follows, otherwise a word is read. For
		/// example 0xC9, 0xC0, 3 gives three items and m_len 2 × 3 = 6 bytes.
		/// </summary>
		public void ReadValue(int type, BufferedBinaryStream bs)
		{
			m_atttype = (short)type;
			m_subtype = (short)(m_atttype & 7);

			if (type == 0)
			{
				// empty value (means: remove all attributes values on the stack)
				m_items = 0;
				m_stride = 1;
				return;
			}

			int index = type & 0x3F;

			m_stride = TYPE_STRIDE[index];
			m_len = TYPE_SIZE[index];

			if (IsArray)
			{
				m_items = (bs.ReadByte() == 0xC0 ? bs.ReadByte() : bs.ReadWord());
				m_len *= m_items;
			}
			else
			{
				m_items = 1;
			}

			// allocate buffer size
			if (m_data == null || m_data.Length < m_len)
			{
				// The buffer is kept when it is large enough and is never allocated below 8 bytes.
				m_data = new byte[(m_len < 8 ? 8 : m_len)];
			}

			// read data
			if (m_len == 1)
			{
				// A single byte is read with ReadByte; larger payloads are read in one block.
				m_data[0] = (byte)bs.ReadByte();
			}
			else
			{
				bs.Read(m_data, 0, m_len);
			}
		}

		/// <summary>
		/// Decodes the same way as the stream form, but returns the offset just after the value.
		/// Each read is checked against data.Length, and when bytes are missing it calls
		/// ThrowHelper.ThrowInvalidOperationException with the offset.
		/// </summary>
		public int ReadValue(int type, byte[] data, int offset)
		{
			m_atttype = (short)type;
			m_subtype = (short)(m_atttype & 7);

			if (type == 0)
			{
				// empty value (means: remove all attributes values on the stack)
				m_items = 0;
				m_stride = 1;
				return offset;
			}

			int index = type & 0x3F;

			m_stride = TYPE_STRIDE[index];
			m_len = TYPE_SIZE[index];

			if (IsArray)
			{
				if (data.Length < offset + 2) ThrowHelper.ThrowInvalidOperationException("trying to read after end of array", offset);
				// 0xC0 means a one-byte count; any other header byte is followed by a two-byte
				// count read with BitFlobuler.ToUInt16.
				if (data[offset++] == 0xC0)
				{
					m_items = data[offset++];
				}
				else
				{
					if (data.Length < offset + 3) ThrowHelper.ThrowInvalidOperationException("trying to read after end of array", offset);
					m_items = BitFlobuler.ToUInt16(data, offset);
					offset += 2;
				}
				m_len *= m_items;
			}
			else
			{
				m_items = 1;
			}

			// allocate buffer size
			if (m_data == null || m_data.Length < m_len)
			{
				m_data = new byte[(m_len < 8 ? 8 : m_len)];
			}

			// read data
			if (m_len == 1)
			{
				if (data.Length < offset + 1) ThrowHelper.ThrowInvalidOperationException("trying to read after end of array", offset);
				m_data[0] = data[offset++];
			}
			else
			{
				if (data.Length < offset + m_len) ThrowHelper.ThrowInvalidOperationException("trying to read after end of array", offset);
				Array.Copy(data, offset, m_data, 0, m_len);
				offset += m_len;
			}
			return offset;
		}

		public short RawType
		{
			get { return m_atttype; }
			set { m_atttype = value; }
		}

		public PCLXLDataType Type
		{
			get { return (PCLXLDataType)m_atttype; }
			set { m_atttype = (short)value; }
		}

		public bool IsArray
		{
			// Bit 3 of the tag marks arrays; tags 0xC8–0xCD have it set.
			get { return ((m_atttype & 8) > 0); }
		}

		public bool IsByte
		{
			get { return (m_subtype == 0); }
		}

		public bool IsXY
		{
			get { return (m_stride == 2); }
		}

		public bool IsBox
		{
			get { return (m_stride == 4); }
		}

		public int Count
		{
			// Returns 0 for the empty value, 1 for scalars, xy and box values, and the element
			// count for arrays.
			get { return m_items; }
		}

		/// <summary>
		/// Décodage des valeurs textuelles
		/// </summary>
		public string Text
		{
			get
			{
				// Tag 200 (table index 8, one byte per item) turns each byte into a char, and tag
				// 201 (index 9) does the same for each uint16. Characters below 32, and for 201
				// also those above 255, are shown as \x with 2 or 4 hex digits. The xy and scalar
				// branches read x and y, which only Unpack sets.
				if (m_atttype == 200)
				{
					StringBuilder sb = new StringBuilder(m_items);
					for (int i = 0; i < m_items; i++)
					{
						char c = (char)m_data[i];
						if (c < 32 || c > 255)
						{
							sb.Append("\\x").Append(KTL.Hex(c, 2));
						}
						else
						{
							sb.Append(c);
						}
					}

					return sb.ToString();
				}
				else if (m_atttype == 201)
				{
					StringBuilder sb = new StringBuilder(m_items);
					for (int i = 0; i < m_items; i++)
					{
						char c = (char)GetUInt16At(i);
						if (c < 32 || c > 255)
						{
							sb.Append("\\x").Append(KTL.Hex(c, 4));
						}
						else
						{
							sb.Append(c);
						}
					}

					return sb.ToString();
				}
				else if (IsArray)
				{
					return "<list>";
				}
				else if (IsXY)
				{
					return "[" + x + "," + y + "]";
				}
				else if (this.m_atttype == 213)
				{
					return a.ToString(CultureInfo.InvariantCulture);
				}
				else
				{
					return x.ToString();
				}
			}
		}

		public long this[int offset]
		{
			get
			{
				// offset counts items, not bytes. The cast to long cuts real32 items to their
				// integer part, and subtypes 6 and 7 give 0.
				switch (m_subtype)
				{
					case 0:
						return GetByteAt(offset);
					case 1:
						return GetUInt16At(offset);
					case 2:
						return GetUInt32At(offset);
					case 3:
						return GetSInt16At(offset);
					case 4:
						return GetSInt32At(offset);
					case 5:
						return (long)GetReal32At(offset);
				}
				return 0;
			}
		}

		/// <summary>
		/// Retourne la valeur comme un float 32 bits
		/// </summary>
		public float GetFloatAt(int offset)
		{
			// Uses the same dispatch as the indexer but keeps the fraction of real32 items; the
			// integer kinds are converted to float.
			switch (m_subtype)
			{
				case 0:
					return GetByteAt(offset);
				case 1:
					return GetUInt16At(offset);
				case 2:
					return GetUInt32At(offset);
				case 3:
					return GetSInt16At(offset);
				case 4:
					return GetSInt32At(offset);
				case 5:
					return (float)GetReal32At(offset);
			}
			return 0;
		}

		public int GetByteAt(int offset)
		{
			return (m_data[offset]);
		}

		public int GetUInt16At(int offset)
		{
			// The item index times 2 gives the byte offset, so GetUInt16At(3) reads bytes 6 and 7
			// with BitConverter in host byte order.
			return (System.BitConverter.ToUInt16(m_data, offset << 1));
		}

		public uint GetUInt32At(int offset)
		{
			// The item index times 4 gives the byte offset, so GetUInt32At(2) reads bytes 8–11.
			return (System.BitConverter.ToUInt32(m_data, offset << 2));
		}

		public int GetSInt16At(int offset)
		{
			return (System.BitConverter.ToInt16(m_data, offset << 1));
		}

		public int GetSInt32At(int offset)
		{
			return (System.BitConverter.ToInt32(m_data, offset << 2));
		}

		private float GetReal32At(int offset)
		{
			return (System.BitConverter.ToSingle(m_data, offset << 2));
		}

		public int GetColorAt(int offset)
		{
			// Here offset is a byte index. Bytes offset, offset+1 and offset+2 fill bits 16–23,
			// 8–15 and 0–7 under a fixed 0xFF top byte, so 0x10, 0x20, 0x30 give 0xFF102030, a
			// negative int.
			return (unchecked((int)0xFF000000) | (m_data[offset] << 16) | (m_data[offset + 1] << 8) | m_data[offset + 2]);
		}

		public void Unpack()
		{
			// Copies the first m_stride items into the fields. For real32, a and b keep the floats
			// and x and y get them truncated; for integer kinds a = x and b = y. Box values also
			// set c and d, which have no long counterparts, and fields beyond the stride keep
			// their old values.
			if (m_subtype == 5) // float32 subtype
			{
				a = GetReal32At(0);
				x = (long)a;
				if (m_stride > 1)
				{
					b = GetReal32At(1);
					y = (long)b;
					if (m_stride > 2)
					{
						c = GetReal32At(2);
						d = GetReal32At(3);
					}
				}
			}
			else
			{
				a = x = this[0];
				if (m_stride > 1)
				{
					b = y = this[1];
					if (m_stride > 2)
					{
						c = this[2];
						d = this[3];
					}
				}
			}
		}

		public byte[] GetBytes(PCLXLAttribute attribute)
		{
			// Allocates exactly GetSerializedLength bytes and fills them.
			byte[] ba = new byte[this.GetSerializedLength()];
			this.GetBytes(attribute, ba, 0);
			return ba;
		}

		public int GetBytes(PCLXLAttribute attribute, byte[] buffer, int offset)
		{
			// Lays out the type tag, then for arrays a count header, then the payload, 0xF8 and
			// the attribute id. The header is 0xC0 and one byte below 256 items, else 0xC1 and the
			// count low byte first. Returns the offset after the last byte; buffer must have
			// GetSerializedLength bytes free from offset.
			int totalLength = this.GetSerializedLength();
			buffer[offset] = (byte) this.RawType;
			if ((m_atttype & 8) == 0) // not an array
			{
				Array.Copy(m_data, 0, buffer, offset + 1, m_len);
				buffer[offset + m_len + 1] = AttrUByte;
				buffer[offset + m_len + 2] = (byte)attribute;
			}
			else
			{
				if (m_items < 256)
				{
					buffer[offset + 1] = 0xc0;
					buffer[offset + 2] = (byte)m_items;
					Array.Copy(m_data, 0, buffer, offset + 3, m_len);
					buffer[offset + m_len + 3] = AttrUByte;
					buffer[offset + m_len + 4] = (byte)attribute;
				}
				else
				{
					buffer[offset + 1] = 0xc1;
					buffer[offset + 2] = (byte)(m_items & 0xFF);
					buffer[offset + 3] = (byte)(m_items >> 8);
					Array.Copy(m_data, 0, buffer, offset + 4, m_len);
					buffer[offset + m_len + 4] = AttrUByte;
					buffer[offset + m_len + 5] = (byte)attribute;
				}
			}
			return offset + totalLength;
		}

		public int GetSerializedLength()
		{
			// non array
			if ((m_atttype & 8) == 0) return m_len + 3;
			// array
			if (m_items < 256) return m_len + 5;
			return m_len + 6;
		}

		public void WriteBytes(BufferedBinaryStream output)
		{
			// Writes only the count header and the payload; the tag, 0xF8 and attribute id come
			// from PCLXLCompositer.WriteAttribute.
			if ((m_atttype & 8) == 0) // not an array
			{
				output.Write(m_data, 0, m_len);
			}
			else
			{
				if (m_items < 256)
				{
					output.WriteByte(0xc0);
					output.WriteByte((byte)m_items);
					output.Write(m_data, 0, m_len);
				}
				else
				{
					output.WriteByte(0xc1);
					output.WriteByte((byte)(m_items & 0xFF));
					output.WriteByte((byte)(m_items >> 8));
					output.Write(m_data, 0, m_len);
				}
			}
		}

		public override string ToString()
		{
			// textual values
			if (m_atttype == 200 || m_atttype == 201)
			{
				return "\"" + this.Text + "\"";
			}

			// array
			StringBuilder sb = new StringBuilder();
			if (this.IsArray)
			{
				sb.Append('[');
				for (int i = 0; i < m_items; i++)
				{
					if (i > 0) sb.Append(' ');
					switch (m_subtype)
					{
						case 0:
							sb.Append(GetByteAt(i));
							break;
						case 1:
							sb.Append(GetUInt16At(i));
							break;
						case 2:
							sb.Append(GetUInt32At(i));
							break;
						case 3:
							sb.Append(GetSInt16At(i));
							break;
						case 4:
							sb.Append(GetSInt32At(i));
							break;
						case 5:
							sb.Append(GetReal32At(i));
							break;
					}
				}
				sb.Append(" ]");
			}
			else
			{
				int stride = m_stride;
				if (stride > 1) sb.Append('(');
				for (int i = 0; i < stride; i++)
				{
					if (i > 0) sb.Append(',');
					switch (m_subtype)
					{
						case 0:
							sb.Append(GetByteAt(i));
							break;
						case 1:
							sb.Append(GetUInt16At(i));
							break;
						case 2:
							sb.Append(GetUInt32At(i));
							break;
						case 3:
							sb.Append(GetSInt16At(i));
							break;
						case 4:
							sb.Append(GetSInt32At(i));
							break;
						case 5:
							sb.Append(GetReal32At(i));
							break;
					}
				}
				if (stride > 1) sb.Append(')');
			}
			return sb.ToString();
		}

	}

	/// <summary>
	/// Holds the attribute values of one command in up to 256 slots, with a pool of spare
	/// PCLXLValue objects reused between commands. The values it hands out stay owned by the stack:
	/// after Reset or RemoveValue, a later ReadValue can refill the same object, so callers must
	/// not keep them.
	/// </summary>
	public sealed class PCLXLStack
	{
		#region State

		private const int STACKSIZE = 256;
		/// <summary>
		/// m_length only grows until Reset. RemoveValue leaves a hole (id -1, value null) instead
		/// of shifting the slots.
		/// </summary>
		private int m_length = 0;
		private readonly PCLXLValue[] m_values = new PCLXLValue[STACKSIZE];
		private readonly int[] m_ids = new int[STACKSIZE];
		private readonly BufferedBinaryStream m_buffer;
		/// <summary>
		/// These are the stream positions captured by the constructor and by each Reset.
		/// </summary>
		private long m_startPosition;
		private long m_realStartPosition;
		/// <summary>
		/// Buffer for ReadEmbeddedData, kept and reused by later calls.
		/// </summary>
		private byte[] m_scratch;

		private readonly Stack<PCLXLValue> m_spares = new Stack<PCLXLValue>(8);

		#endregion

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("PCLXL", "PCLXLStack");

		public PCLXLStack(BufferedBinaryStream bs)
		{
			this.m_buffer = bs;
			this.m_startPosition = bs.Position;
			this.m_realStartPosition = bs.RealPosition;
		}

		#region Embedded Data

		public long Position
		{
			[DebuggerStepThrough]
			get { return m_buffer.Position; }
		}

		public long StartPosition
		{
			[DebuggerStepThrough]
			get { return m_startPosition; }
		}

		public long RealStartPosition
		{
			[DebuggerStepThrough]
			get { return m_realStartPosition; }
		}

		public bool IsDataFollows
		{
			get
			{
				// Looks at the next byte without consuming it; true for the 0xFA and 0xFB
				// embedded-data tags.
				int type = m_buffer.PeekByte();
				return (type == 0xFA || type == 0xFB);
			}
		}

		public long SkipEmbeddedData()
		{
			// Peeks first, so a wrong tag stays in the stream. Returns the skipped length, or 0 on
			// end of stream, a wrong tag or a negative length; a real zero-length block also
			// returns 0. A 0xFA length above int.MaxValue turns negative in the cast and is
			// rejected.
			int type = m_buffer.PeekByte();
			if (type == -1)
			{
				Sioux.Error("PCLXL: Premature end of stream while reading embedded data. The PCLXL file seems corrupted.");
				return 0;
			}
			if (type != 0xFA && type != 0xFB)
			{
				Sioux.Error("PCLXL: Expected embedded data bloc not found!!");
				return 0;
			}

			type = m_buffer.ReadByte();
			int len = type == 0xFA ? (int)m_buffer.ReadDWord() : m_buffer.ReadByte();
			if (len < 0)
			{
				Sioux.Error("PCLXL: Invalid embedded data size. The PCLXL file seems corrupted.");
				return 0;
			}

			m_buffer.SkipFast(len);

			return len;
		}

		/// <summary>Reads the next embedded data block</summary>
		public Slice ReadEmbeddedData()
		{
			// Unlike SkipEmbeddedData, this consumes the tag byte even when it is wrong. Returns
			// Slice.Nil on every error, Slice.Empty for a zero length, and otherwise a slice of
			// m_scratch of length len.
			int type = m_buffer.ReadByte();
			int len;
			if (type == -1)
			{
				if (Sioux.IsWarning) Sioux.Warning("PCLXL: Premature end of stream while reading embedded data. The PCLXL file seems corrupted.");
				return Slice.Nil;
			}
			if (type != 0xFA && type != 0xFB)
			{
				if (Sioux.IsWarning) Sioux.Warning("PCLXL: Expected embedded data bloc not found!!");
				return Slice.Nil;
			}

			if (type != 0xFA)
			{
				len = m_buffer.ReadByte();
			}
			else
			{
				len = (int)m_buffer.ReadDWord();
			}

			// ReadByte gives -1 at end of stream; a four-byte length of 0xFFFFFFFF also casts to
			// -1 and is caught here.
			if (len == -1)
			{
				if (Sioux.IsWarning) Sioux.Warning("PCLXL: Premature end of stream while reading embedded data size. The PCLXL file seems corrupted.");
				return Slice.Nil;
			}
			// Rejects lengths larger than the bytes left, which keeps the allocation below bounded
			// by the remaining stream.
			if (len < 0 || len > m_buffer.Length - m_buffer.Position)
			{
				if (Sioux.IsWarning) Sioux.Warning(String.Format("PCLXL: embedded data size {0} at 0x{1:X} exceeds the remaining stream (file {2}, total size {3} bytes). The PCLXL file seems corrupted.", len, m_buffer.Position, m_buffer.Path, m_buffer.Length));
				return Slice.Nil;
			}
			if (len == 0)
			{
				return Slice.Empty;
			}

			var buff = m_scratch;
			if (buff == null || buff.Length < len)
			{
				// Grown only when too small, sized with BitHelpers.Align(len, 1024), and kept for
				// later calls.
				buff = new byte[BitHelpers.Align(len, 1024)];
				m_scratch = buff;
			}

			int count = m_buffer.Read(buff, 0, len);
			if (count < len)
			{
				if (Sioux.IsWarning) Sioux.Warning(String.Format("PCLXL: premature end of stream at 0x{0:X}: read {1} out of {2} bytes (file {3}, total size {4} bytes", m_buffer.Position, count, len, m_buffer.Path, m_buffer.Length));
				return Slice.Nil;
			}
			return Slice.CreateUnsafe(buff, 0, len);
		}

		#endregion

		public void Reset()
		{
			// Records the current positions first, then returns every stored value to the pool and
			// empties the stack. Values returned earlier by GetValue or GetAt may be refilled
			// after this.
			m_startPosition = m_buffer.Position;
			m_realStartPosition = m_buffer.RealPosition;
			int len = m_length;
			var values = m_values;
			var pool = m_spares;
			for (int i = 0; i < len; i++)
			{
				var val = values[i];
				if (val != null) pool.Push(val);
			}
			m_length = 0;
		}

		public bool RemoveValue(PCLXLAttribute attribute)
		{
			return this.RemoveValue((byte)attribute);
		}

		public bool RemoveValue(int id)
		{
			// Clears only the first slot with this id and pools its value. Count stays the same,
			// so GetAt can then return null with attribute 0xFF.
			int len = m_length;
			if (len > 0)
			{
				var ids = m_ids;
				for (int i = 0; i < len; i++)
				{
					if (ids[i] == id)
					{
						ids[i] = -1;
						var val = m_values[i];
						if (val != null) m_spares.Push(val);
						m_values[i] = null;
						return true;
					}
				}
			}
			return false;
		}

		public PCLXLValue GetValue(PCLXLAttribute attribute)
		{
			return this.GetValue((byte)attribute);
		}

		public PCLXLValue GetValue(int id)
		{
			// Searches linearly for the first matching slot and unpacks the value before returning
			// it, so x, y and a–d are current. Returns null when the id is absent.
			int len = m_length;
			if (len > 0)
			{
				var ids = m_ids;
				for (int i = 0; i < len; i++)
				{
					if (ids[i] == id)
					{
						var val = m_values[i];
						if (val != null) val.Unpack();
						return val;
					}
				}
			}
			return null;
		}

		public PCLXLValue ReadValue(int data, BufferedBinaryStream stream)
		{
			// Takes a pooled value or a new one and fills it from the stream, but does not store
			// it; the caller adds it with the indexer setter.
			var val = m_spares.Count == 0 ? new PCLXLValue() : m_spares.Pop();
			val.ReadValue(data, stream);
			return val;
		}

		public int Count
		{
			get { return m_length; }
		}

		public PCLXLValue GetAt(int index, out PCLXLAttribute attribute)
		{
			// The unsigned comparison rejects negative indexes too, since -1 becomes 0xFFFFFFFF.
			if (unchecked((uint)index >= (uint)m_length)) throw new ArgumentOutOfRangeException("index", index, "Index is out of range");

			// The id -1 of a removed slot casts to 0xFF.
			attribute = (PCLXLAttribute) (byte) m_ids[index];
			var val = m_values[index];
			if (val != null) val.Unpack();
			return val;
		}

		public PCLXLValue this[int id]
		{
			get
			{
				return this.GetValue(id);
			}
			set
			{
				// Appends at slot m_length without looking for an existing id, so a second value
				// for the same id is stored as well and GetValue keeps returning the first. The
				// 257th append throws IndexOutOfRangeException from the fixed arrays.
				int len = m_length;
				m_ids[len] = id;
				m_values[len] = value;
				m_length = len + 1;
			}
		}

		public PCLXLValue this[PCLXLAttribute attribute]
		{
			// Read-only; storing goes through the int indexer.
			get
			{
				return this.GetValue((byte)attribute);
			}
		}

	}

}
