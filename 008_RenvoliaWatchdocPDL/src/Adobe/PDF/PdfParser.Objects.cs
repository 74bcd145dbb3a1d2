using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Objects, streams and cross-reference sections of the file structure (ISO 32000-1, 7.3 and 7.5)</summary>
	public ref partial struct PdfParser
	{

		private static bool Is(ReadOnlySpan<byte> value, string keyword)
		{
			if (value.Length != keyword.Length) return false;
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] != keyword[i]) return false;
			}
			return true;
		}

		/// <summary>The shared value of a keyword of the file structure, or null for any other command</summary>
		public static PdfValue? TryDecodeWellKnownCommand(ReadOnlySpan<byte> value)
		{
			if (Is(value, "R")) return PdfValues.Commands.R;
			if (Is(value, "obj")) return PdfValues.Commands.Obj;
			if (Is(value, "endobj")) return PdfValues.Commands.EndObj;
			if (Is(value, "stream")) return PdfValues.Commands.Stream;
			if (Is(value, "endstream")) return PdfValues.Commands.EndStream;
			if (Is(value, "true")) return PdfValues.True;
			if (Is(value, "false")) return PdfValues.False;
			if (Is(value, "null")) return PdfValues.Null;
			return null;
		}

		/// <summary>Reads the value that starts at the current token, and moves past it</summary>
		public PdfValue ReadObject()
		{
			PdfValue value;
			switch (this.Token1.Symbol)
			{
				case PdfSymbol.Eof:
					throw new PdfParsingException("End of file while reading an object.");
				case PdfSymbol.Integer when this.Token2.Symbol == PdfSymbol.Integer:
				{
					// "number generation R" is a reference; the keyword is the token after the two read ahead
					long position = this.Lexer.Position;
					if (this.Lexer.TryReadTokenAsOperator(out var op) && Is(op, "R"))
					{
						value = new PdfXRef(this.Token1.ReadAsInt32(), this.Token2.ReadAsInt32());
						Refill();
						return value;
					}
					this.Lexer.SeekAbsolute(position);
					value = PdfValues.ToNumber(in this.Token1);
					break;
				}
				case PdfSymbol.Integer:
				case PdfSymbol.NegativeInteger:
				case PdfSymbol.Decimal:
					value = PdfValues.ToNumber(in this.Token1);
					break;
				case PdfSymbol.String:
					value = PdfValues.ToString(this.Token1);
					break;
				case PdfSymbol.HexString:
					value = PdfValues.ToHexString(this.Token1);
					break;
				case PdfSymbol.Name:
					value = PdfValues.Name(MaterializeAsString(this.Token1.Value));
					break;
				case PdfSymbol.ArrayStart:
					Shift();
					return ReadArray();
				case PdfSymbol.DictStart:
					Shift();
					return ReadDict();
				case PdfSymbol.Command:
					value = PdfValues.ToCommand(this.Token1);
					break;
				default:
					throw new PdfParsingException($"Unexpected {this.Token1.Symbol} token while reading an object.");
			}
			Shift();
			return value;
		}

		private PdfDict ReadDict()
		{
			var items = new Dictionary<string, PdfValue>(StringComparer.Ordinal);
			while (this.Token1.Symbol != PdfSymbol.DictEnd)
			{
				if (this.Token1.Symbol == PdfSymbol.Eof) throw new PdfParsingException("End of file while reading dictionary token.");
				if (this.Token1.Symbol != PdfSymbol.Name) throw new PdfParsingException($"Dictionary key expected, but found {this.Token1.Symbol} token.");
				var key = MaterializeAsString(this.Token1.Value);
				Shift();
				items[key] = ReadObject();
			}
			Shift();
			return new PdfDict(items);
		}

		/// <summary>
		/// Reads "number generation obj value endobj" at the position of the lexer. A dictionary
		/// followed by the stream keyword gives a stream, whose Length may be a reference.
		/// Returns null when the position holds no object.
		/// </summary>
		public PdfValue TryConsumeObject()
		{
			if (!this.Lexer.TryReadTokenAsInt32(out _) || !this.Lexer.TryReadTokenAsInt32(out _) || !this.Lexer.TryReadTokenAsOperator(out var obj) || !Is(obj, "obj"))
			{
				return null;
			}
			Refill();
			var value = ReadObject();
			if (value is PdfDict dict && this.Token1.Symbol == PdfSymbol.Command && Is(this.Token1.Value, "stream"))
			{
				this.Lexer.SeekAbsolute(this.Lexer.PreviousTokenEnd);
				this.Lexer.SkipEndOfLine();
				long offset = this.Lexer.Position;
				var length = this.Document.LoadValue(dict["Length"]);
				long size = length.ExpectNumber(required: true)!.ReadAsInt64();
				this.Lexer.SeekAbsolute(offset + size);
				Refill();
				return new PdfStream(offset, size, dict);
			}
			return value;
		}

		public PdfValue TryConsumeObject(XRefEntry entry) => TryConsumeObject();

		/// <summary>Offset that the last startxref gives, or null</summary>
		public long? FindXRefOffset()
		{
			long position = this.Lexer.LastIndexOf("startxref");
			if (position < 0) return null;
			this.Lexer.SeekAbsolute(position + "startxref".Length);
			return this.Lexer.TryReadTokenAsInt64(out var offset) ? offset : null;
		}

		/// <summary>Reads the cross-reference section at an offset: a table and its trailer, or a cross-reference stream</summary>
		public bool TryParseXRefTable(long offset, [MaybeNullWhen(false)] out PdfXRefTable xref, [MaybeNullWhen(false)] out PdfDict trailer)
		{
			this.Lexer.SeekAbsolute(offset);
			if (this.Lexer.TryReadTokenAsOperator(out var keyword) && Is(keyword, "xref"))
			{
				trailer = null;
				// the table ends at the first token that is no number: the trailer keyword
				if (!TryReadInlineXRefTable(out xref)) return false;
				Refill();
				trailer = ReadObject() as PdfDict;
				return trailer != null;
			}
			this.Lexer.SeekAbsolute(offset);
			return TryReadStreamXRefTable(out xref, out trailer);
		}

	}
}
