/*
 * Encodes an IppFrame into the IPP binary format: a header, then tagged attribute groups, then an
 * end tag. Both Serialize overloads end in RenderFrame. RenderFrame walks each group and passes
 * every attribute to RenderValue, which sends it to the array, collection or single-value encoder.
 * Single values write their own payload through SerializeTo, often by calling back into the Write*
 * text helpers here. All output goes through one BufferFormatter passed by ref, so every helper
 * moves the same write position, and RenderFrame flushes it once at the end.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using System;
using System.Buffers;
using System.Diagnostics;
using System.Text;

namespace Renvolia.Printing.Ipp
{
	public static class IppFrameWriter
	{
		/// <summary>Serialize a frame to the specific buffer</summary>
		/// <param name="buffer">Buffer into which the frame will be written</param>
		/// <param name="frame">Frame to serialize</param>
		public static void Serialize(IBufferWriter<byte> buffer, IppFrame frame)
		{
			Contract.NotNull(buffer);
			Contract.NotNull(frame);

			// The formatter wraps the caller's writer, and RenderFrame ends with Flush on it, so
			// no further step is needed here.
			var formatter = new BufferFormatter(buffer);
			RenderFrame(ref formatter, frame);
		}

		/// <summary>Serialize a frame into a pooled buffer</summary>
		/// <param name="frame">Frame to serialize</param>
		public static Slice Serialize(IppFrame frame)
		{
			Contract.NotNull(frame);
			// The pooled writer is disposed when this method returns.
			using var buffer = new PooledBufferWriter();
			Serialize(buffer, frame);
			// A frame that renders without throwing always has at least its header bytes, so this
			// check can only fail if rendering wrote nothing; it runs in debug builds only.
			Debug.Assert(buffer.Written > 0);
			return buffer.WrittenSlice;
		}

		internal static void WriteText(ref BufferFormatter writer, ReadOnlySpan<char> text, Encoding encoding)
		{
			// length (in bytes)
			int len = encoding.GetByteCount(text);
			// The length prefix is 16 bits, so larger byte counts cannot be encoded. The count is
			// in encoded bytes, not chars: "héllo" is 5 chars but 6 UTF-8 bytes, so its prefix is
			// 0x0006.
			if (len > ushort.MaxValue)
			{
#pragma warning disable CA2208 // Instantiate argument exceptions correctly
				throw new ArgumentException("Cannot write text larger than 65535 bytes", nameof(text));
#pragma warning restore CA2208 // Instantiate argument exceptions correctly
			}
			writer.WriteUInt16BE((ushort) len);
			// Empty text writes only the two-byte zero prefix and no payload.
			if (len > 0)
			{ // desc
				// Encode straight into the space reserved by EnsureBytes, then Advance by the same
				// count the prefix declared, so the prefix and payload stay in step.
				var span = writer.EnsureBytes(len);
				_ = encoding.GetBytes(text, span);
				writer.Advance(len);
			}
		}

		/// <summary>
		/// Same layout as WriteText, with the encoding fixed to UTF-8.
		/// </summary>
		internal static void WriteTextUtf8(ref BufferFormatter writer, ReadOnlySpan<char> text)
		{
			// length (in bytes)
			int len = Encoding.UTF8.GetByteCount(text);
			if (len > ushort.MaxValue)
			{
#pragma warning disable CA2208 // Instantiate argument exceptions correctly
				throw new ArgumentException("Cannot write text larger than 65535 bytes", nameof(text));
#pragma warning restore CA2208 // Instantiate argument exceptions correctly
			}
			writer.WriteUInt16BE((ushort) len);
			if (len > 0)
			{ // desc
				var span = writer.EnsureBytes(len);
				_ = Encoding.UTF8.GetBytes(text, span);
				writer.Advance(len);
			}
		}

		/// <summary>
		/// The char count is used as the byte count because ASCII encodes one byte per char; this
		/// form is used for attribute names, keywords and MIME types.
		/// </summary>
		internal static void WriteTextAscii(ref BufferFormatter writer, ReadOnlySpan<char> text)
		{
			// length (in bytes)
			int len = text.Length;
			if (len > ushort.MaxValue)
			{
#pragma warning disable CA2208 // Instantiate argument exceptions correctly
				throw new ArgumentException("Cannot write text larger than 65535 characters", nameof(text));
#pragma warning restore CA2208 // Instantiate argument exceptions correctly
			}
			writer.WriteUInt16BE((ushort) len);
			if (len > 0)
			{ // desc
				var span = writer.EnsureBytes(len);
				_ = Encoding.ASCII.GetBytes(text, span);
				writer.Advance(len);
			}
		}

		/// <summary>
		/// The value is two length-prefixed parts inside one outer length. For text "hi" and
		/// language "en" the total is 2+2+2+2 = 8, written as 00 08, 00 02 'h' 'i', 00 02 'e' 'n'.
		/// </summary>
		internal static void WriteTextWithLanguage(ref BufferFormatter writer, ReadOnlySpan<char> text, ReadOnlySpan<char> language, Encoding textEncoding)
		{
			int textLength = textEncoding.GetByteCount(text);
			int langLength = language.Length; // all ascii
			// checked raises an overflow exception instead of wrapping if the sum exceeds int
			// range; the outer 16-bit limit is tested just below.
			int totalLength = checked(2 + textLength + 2 + langLength);
			if (totalLength > ushort.MaxValue)
			{
				throw new InvalidOperationException("Cannot serialize a string with language larger than 65535 bytes combined.");
			}

			// string length + lang length + string + lang
			writer.WriteUInt16BE((ushort) totalLength);
			writer.WriteUInt16BE((ushort) textLength);
			if (textLength > 0)
			{
				var span = writer.EnsureBytes(textLength);
				_ = textEncoding.GetBytes(text, span);
				writer.Advance(textLength);
			}

			writer.WriteUInt16BE((ushort) langLength);
			if (langLength > 0)
			{
				var span = writer.EnsureBytes(langLength);
				_ = Encoding.UTF8.GetBytes(language, span);
				writer.Advance(langLength);
			}
		}

		/// <summary>
		/// Arrays become repeated values, collections become begin/member/end sequences, and
		/// anything else is one tagged value.
		/// </summary>
		public static void RenderValue(ref BufferFormatter writer, ReadOnlySpan<char> name, IppValue value)
		{
			if (value is IppArray array)
			{
				RenderArray(ref writer, name, array);
			}
			else if (value is IppCollection collection)
			{
				RenderCollection(ref writer, name, collection);
			}
			else
			{
				RenderMonoValue(ref writer, name, value);
			}
		}

		private static void RenderMonoValue(ref BufferFormatter writer, ReadOnlySpan<char> name, IppValue value)
		{
			// Order per value: tag byte, length-prefixed name, then the value's own
			// length-prefixed payload.
			writer.WriteByte((byte) value.Tag);
			WriteTextAscii(ref writer, name);
			value.SerializeTo(ref writer);
		}

		private static void RenderArray(ref BufferFormatter writer, ReadOnlySpan<char> name, IppArray array)
		{
			// Only the first value carries the attribute name. Each later value writes a zero name
			// length, which marks it as another value of the same attribute. An empty array writes
			// nothing at all.
			bool first = true;
			foreach (var val in array)
			{
				writer.WriteByte((byte) val.Tag);
				if (first)
				{
					WriteTextAscii(ref writer, name);
					first = false;
				}
				else
				{
					writer.WriteUInt16BE(0);
				}
				val.SerializeTo(ref writer);
			}
		}

		private static void RenderCollection(ref BufferFormatter writer, ReadOnlySpan<char> name, IppCollection collection)
		{
			// Open with the begin-collection tag, the attribute name and a zero-length value.
			writer.WriteByte((byte) IppTag.BeginCollection);
			WriteTextAscii(ref writer, name);
			writer.WriteUInt16BE(0);

			foreach (var member in collection)
			{
				// Each member is a member-attribute-name tag with an empty name and the member key
				// as its value. The member's value follows with an empty name, and it may itself
				// be an array or a nested collection through RenderValue.
				writer.WriteByte((byte) IppTag.MemberAttributeName);
				writer.WriteUInt16BE(0);
				WriteTextAscii(ref writer, member.Key.AsSpan());
				RenderValue(ref writer, [], member.Value);
			}

			// Close with the end-collection tag, an empty name and an empty value.
			writer.WriteByte((byte) IppTag.EndCollection);
			writer.WriteUInt16BE(0);
			writer.WriteUInt16BE(0);
		}

		public static void RenderFrame(ref BufferFormatter writer, IppFrame frame)
		{
			Contract.NotNull(frame);

			// version
			if (frame.Version == IppVersion.None)
			{
				throw new ArgumentException("IPP Frame is incomplete: Version field is missing!");
			}
			// Header: version (2 bytes), operation or status code (2 bytes) and request id (4
			// bytes), 8 bytes in all, big-endian.
			writer.WriteUInt16BE((ushort) frame.Version);
			// operation / status
			writer.WriteUInt16BE(frame.OperationOrStatusCode);
			// request id
			writer.WriteUInt32BE(frame.RequestId);

			// A null group is skipped entirely, but a non-null empty group still writes its
			// delimiter tag.
			if (frame.OperationAttributes is not null)
			{
				writer.WriteByte((byte) IppTag.OperationAttributes);
				foreach (var attr in frame.OperationAttributes)
				{
					RenderValue(ref writer, attr.Key.AsSpan(), attr.Value);
				}
			}

			if (frame.PrinterAttributes is not null)
			{
				// note: we can render multiple sets of printer attributes
				foreach(var attrs in frame.PrinterAttributes)
				{
					// Each set gets its own delimiter tag, so two sets produce two
					// printer-attributes groups in the output.
					writer.WriteByte((byte) IppTag.PrinterAttributes);
					foreach (var attr in attrs)
					{
						RenderValue(ref writer, attr.Key.AsSpan(), attr.Value);
					}
				}
			}

			if (frame.JobAttributes is not null)
			{
				// note: we can render multiple sets of job attributes
				foreach (var attrs in frame.JobAttributes)
				{
					writer.WriteByte((byte) IppTag.JobAttributes);
					foreach (var attr in attrs)
					{
						RenderValue(ref writer, attr.Key.AsSpan(), attr.Value);
					}
				}
			}

			if (frame.UnsupportedAttributes is not null)
			{
				writer.WriteByte((byte) IppTag.UnsupportedAttributes);
				foreach (var attr in frame.UnsupportedAttributes)
				{
					RenderValue(ref writer, attr.Key.AsSpan(), attr.Value);
				}
			}

			// The end-of-attributes tag must come last, after all groups; Flush then commits what
			// the formatter has buffered.
			writer.WriteByte((byte) IppTag.EndOfAttributes);
			writer.Flush();
		}

	}

}
