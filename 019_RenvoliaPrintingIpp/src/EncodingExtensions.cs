/*
 * Pins each span with fixed and passes its pointer and length to the matching pointer overload of
 * Encoding.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Text;

	/// <summary>The span forms of <see cref="Encoding"/> that the IPP encoder and decoder call, which .NET Framework 4.8 lacks</summary>
	internal static class EncodingExtensions
	{
		public static unsafe int GetByteCount(this Encoding encoding, ReadOnlySpan<char> chars)
		{
			// An empty span pins to a null pointer, which those overloads reject, so empty input
			// returns first.
			if (chars.Length == 0) return 0;
			fixed (char* ptr = chars)
			{
				return encoding.GetByteCount(ptr, chars.Length);
			}
		}

		public static unsafe int GetBytes(this Encoding encoding, ReadOnlySpan<char> chars, Span<byte> bytes)
		{
			if (chars.Length == 0) return 0;
			fixed (char* src = chars)
			fixed (byte* dst = bytes)
			{
				// Too small a destination makes Encoding throw.
				return encoding.GetBytes(src, chars.Length, dst, bytes.Length);
			}
		}

		public static unsafe string GetString(this Encoding encoding, ReadOnlySpan<byte> bytes)
		{
			if (bytes.Length == 0) return string.Empty;
			fixed (byte* ptr = bytes)
			{
				return encoding.GetString(ptr, bytes.Length);
			}
		}
	}
}
