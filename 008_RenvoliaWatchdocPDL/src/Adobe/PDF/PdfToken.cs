/*
 * Holds one lexer token and turns it into integers, doubles or text. A token carries its symbol, a
 * byte span over the source and a raw numeric payload. For Integer and NegativeInteger, RawNumber
 * holds the magnitude and the symbol holds the sign, while Decimal goes through DiyDouble.FromRaw.
 * Text is decoded as ASCII; when it begins with one of two octal-escape prefixes, it is rebuilt
 * from its escapes and passed to PdfHexString.DecodeHexString. Value points into another buffer,
 * and being a ref struct keeps the token off the heap.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Buffers;
using Renvolia.Mathematics;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Token of data produced by the PDF Lexer</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public ref struct PdfToken
	{
		/// <summary>Symbol represented by this token</summary>
		public PdfSymbol Symbol;

		/// <summary>Value of this token</summary>
		/// <remarks>This is valid only until the next call to <see cref="PdfLexer.ReadToken"/>!</remarks>
		public ReadOnlySpan<byte> Value;

		/// <summary>
		/// For Integer and NegativeInteger this is the unsigned magnitude, so a token for -42 keeps
		/// 42; for Decimal it is the raw form that DiyDouble.FromRaw turns back into a number; it
		/// is zero from the first two constructors.
		/// </summary>
		public ulong RawNumber;

		/// <summary>Create a new token with the specified symbol</summary>
		/// <param name="symbol"></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfToken(PdfSymbol symbol)
		{
			this.Symbol = symbol;
			this.Value = default;
			this.RawNumber = 0;
		}

		/// <summary>Create a new token with the specified symbol and value</summary>
		/// <param name="symbol"></param>
		/// <param name="value"></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfToken(PdfSymbol symbol, ReadOnlySpan<byte> value)
		{
			this.Symbol = symbol;
			this.Value = value;
			this.RawNumber = 0;
		}

		/// <summary>Create a new token with the specified symbol</summary>
		/// <param name="symbol"></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PdfToken(PdfSymbol symbol, ReadOnlySpan<byte> value, ulong rawNumber)
		{
			this.Symbol = symbol;
			this.Value = value;
			this.RawNumber = rawNumber;
		}

		/// <summary>True if this token represents a number</summary>
		public bool IsNumberLike => IsNumber(this.Symbol);

		/// <summary>True if the symbol represents a number</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsNumber(PdfSymbol symbol)
		{
			return symbol == PdfSymbol.Integer || symbol == PdfSymbol.NegativeInteger || symbol == PdfSymbol.Decimal;
		}

		public int ReadAsInt32()
		{
			var raw = this.RawNumber;
			switch (this.Symbol)
			{
				// The checked cast throws OverflowException above int.MaxValue, for example for
				// raw 3000000000.
				case PdfSymbol.Integer: return checked((int)raw);
				case PdfSymbol.NegativeInteger:
				{
					if (raw >= 0x8000_0000)
					{ // overflow is ok because MinValue == -MinValue
						if (raw != 0x8000_0000) throw new OverflowException("PDF number would not fit in a signed 32-bit integer");
						return int.MinValue;
					}
					// Below 0x8000_0000 the magnitude fits, so raw 42 gives -42.
					return -(int)raw;
				}
				case PdfSymbol.Decimal:
				{
					var num = DiyDouble.FromRaw(raw);
					return checked((int) num);
				}
			}
			// Any non-numeric symbol lands here, so calling this on a name or string token throws
			// rather than returning zero.
			throw new FormatException("PDF token is not a valid number");
		}

		public long ReadAsInt64()
		{
			var raw = this.RawNumber;
			switch (this.Symbol)
			{
				// Raw values above long.MaxValue throw OverflowException from the checked cast.
				case PdfSymbol.Integer: return checked((long)raw);
				case PdfSymbol.NegativeInteger:
				{
					if (raw >= 0x8000_0000_0000_0000)
					{ // overflow is ok because MinValue == -MinValue
						if (raw != 0x8000_0000_0000_0000) throw new OverflowException("PDF number would not fit in a signed 64-bit integer");
						return long.MinValue;
					}
					return -(long)raw;
				}
				case PdfSymbol.Decimal:
				{
					var num = DiyDouble.FromRaw(raw);
					return checked((long)num);
				}
			}
			throw new FormatException("PDF token is not a valid number");
		}

		public ulong ReadAsUInt64()
		{
			var raw = this.RawNumber;
			switch (this.Symbol)
			{
				case PdfSymbol.Integer: return raw;
				// Every negative integer throws here, because the magnitude alone would drop the
				// sign.
				case PdfSymbol.NegativeInteger: throw new OverflowException("PDF number is negative and would not fit in an usigned 64-bit integer");
				case PdfSymbol.Decimal:
				{
					var num = DiyDouble.FromRaw(raw);
					return checked((ulong)num);
				}
			}
			throw new FormatException("PDF token is not a valid number");
		}

		public double ReadAsDouble()
		{
			var raw = this.RawNumber;
			switch (this.Symbol)
			{
				// Integers convert exactly only up to 2^53 in magnitude; larger raw values are
				// rounded to the nearest double.
				case PdfSymbol.Integer: return raw;
				case PdfSymbol.NegativeInteger:	return -(double)raw;
				case PdfSymbol.Decimal:
				{
					return DiyDouble.FromRaw(raw);
				}
			}
			throw new FormatException("PDF token is not a valid number");
		}

		/// <summary>
		/// One of the two escape prefixes that mark octal-encoded text; ReadAsString compares them
		/// against the ASCII text as written, backslashes included.
		/// </summary>
		private const string OctalUtf16Prefix = "\\376\\377";

		private const string OctalUtf8Prefix = "\\377\\376";

		public unsafe string ReadAsString()
		{
			// Returns early because the pinned reference and result[0] below need at least one
			// byte.
			if (this.Value.Length == 0) return String.Empty;

			string result;
			fixed (byte* p = &this.Value.GetPinnableReference())
			{
				// Encoding.ASCII maps each byte to one char and replaces bytes above 127 with '?',
				// so result.Length equals Value.Length.
				result = Encoding.ASCII.GetString(p, this.Value.Length);
			}

			switch (result[0])
			{
				case '\\':
				{ // potential escape code

					if (result.StartsWith(OctalUtf8Prefix, StringComparison.Ordinal)
					 || result.StartsWith(OctalUtf16Prefix, StringComparison.Ordinal))
					{ // octals!
						// Each decoded byte consumes at least one source char, so a scratch of
						// result.Length bytes is enough; up to 512 bytes sit on the stack, and
						// longer text rents from MemoryPool, which the using returns.
						if (result.Length <= 512)
						{
							Span<byte> scratch = stackalloc byte[result.Length];
							if (TryDecodeOctal(scratch, result, out var r)) return r;
						}
						else
						{
							using var scratchOwner = MemoryPool<byte>.Shared.Rent(result.Length);
							if (TryDecodeOctal(scratchOwner.Memory.Span, result, out var r)) return r;
						}
					}
					break;
				}
			}

			// When octal decoding fails, the ASCII text is returned unchanged, escapes included.
			return result;
		}

		/// <summary>Decode a string containing octals escape codes (ex: "\000\040\015" => "\x00\x20\x0D")</summary>
		private static bool TryDecodeOctal(Span<byte> scratch, string source, out string result)
		{
			result = null;
			int cursor = 0;
			bool esc = false;
			int octalLevel = 0;
			int octalValue = 0;

			foreach (char c in source)
			{
				if (esc)
				{
					// A backslash while an escape is open emits one backslash byte and closes the
					// escape.
					if (c == '\\')
					{ // escape '\'
						scratch[cursor++] = (byte) '\\';
						esc = false;
						continue;
					}

					if (c >= '0' && c <= '7')
					{
						// Digits accumulate most significant first, so \101 gives 1*64 + 0*8 + 1 =
						// 65 once the third digit arrives.
						octalValue = octalValue * 8 + (c - '0');
						if (--octalLevel == 0)
						{
							// The byte cast keeps only the low 8 bits, so \777 (511) is stored as
							// 255.
							scratch[cursor++] = (byte) octalValue;
							esc = false;
						}
						continue;
					}

					// Any other character inside an escape makes decoding fail, and the caller
					// then falls back to the raw text.
					return false;
				}

				if (c == '\\')
				{ // octal
					esc = true;
					octalValue = 0;
					octalLevel = 3;
					continue;
				}

				if (c <= 255)
				{ // copy as is
					scratch[cursor++] = (byte) c;
					continue;
				}

				return false;
			}

			// A trailing backslash, or fewer than three digits at the end, makes the whole decode
			// fail.
			if (esc)
			{
				// incomplete
				return false;
			}

			// Only the first cursor bytes, those actually written, are passed on.
			result = PdfHexString.DecodeHexString(scratch.Slice(0, cursor));
			return true;
		}

		private string FriendlyText
		{
			get => this.ReadAsString();
		}

		public override string ToString()
		{
			// Gives the symbol in brackets followed by the decoded text, for example "[Command]
			// Tj" for an operator whose Value holds Tj.
			return "[" + this.Symbol + "] " + this.ReadAsString();
		}

	}

}
