/*
 * Provides the parser's token window, its operator and name decoding, its reading of
 * cross-reference tables and its decoding of stream content; PdfLiterals holds ASCII byte forms of
 * PDF keywords. PdfParser keeps a two-token window over a PdfLexer: Refill loads the current token
 * (Token1) and one lookahead (Token2), and Shift slides the window forward by one. Array reading
 * works on that window, while the cross-reference readers pull tokens straight from the lexer or
 * consume a whole stream object. Stream bytes go through DecodeStream, which applies each listed
 * filter in order and then the predictor from DecodeParms, with DecodePngPredictor undoing PNG row
 * prediction. Well-known dictionary names are turned into strings through a static lookup built
 * once, so common names share one string instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Renvolia.Memory;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>
	/// Each field holds the ASCII bytes of the text in its initializer; every array is created
	/// once, when the class is first used, and exposed read-only.
	/// </summary>
	internal static class PdfLiterals
	{
		public static readonly ReadOnlyMemory<byte> Artifact = Encoding.ASCII.GetBytes("Artifact").AsMemory();
		public static readonly ReadOnlyMemory<byte> Catalog = Encoding.ASCII.GetBytes("Catalog").AsMemory();
		public static readonly ReadOnlyMemory<byte> EndObj = Encoding.ASCII.GetBytes("endobj").AsMemory();
		public static readonly ReadOnlyMemory<byte> EndStream = Encoding.ASCII.GetBytes("endstream").AsMemory();
		public static readonly ReadOnlyMemory<byte> Export = Encoding.ASCII.GetBytes("Export").AsMemory();
		public static readonly ReadOnlyMemory<byte> False = Encoding.ASCII.GetBytes("false").AsMemory();
		public static readonly ReadOnlyMemory<byte> Filter = Encoding.ASCII.GetBytes("Filter").AsMemory();
		public static readonly ReadOnlyMemory<byte> FlateDecode = Encoding.ASCII.GetBytes("FlateDecode").AsMemory();
		public static readonly ReadOnlyMemory<byte> Font = Encoding.ASCII.GetBytes("Font").AsMemory();
		public static readonly ReadOnlyMemory<byte> ID = Encoding.ASCII.GetBytes("ID").AsMemory(); // conflicts with PdfOperator
		public static readonly ReadOnlyMemory<byte> ImageB = Encoding.ASCII.GetBytes("ImageB").AsMemory();
		public static readonly ReadOnlyMemory<byte> ImageC = Encoding.ASCII.GetBytes("ImageC").AsMemory();
		public static readonly ReadOnlyMemory<byte> ImageI = Encoding.ASCII.GetBytes("ImageI").AsMemory();
		public static readonly ReadOnlyMemory<byte> Index = Encoding.ASCII.GetBytes("Index").AsMemory();
		public static readonly ReadOnlyMemory<byte> Length = Encoding.ASCII.GetBytes("Length").AsMemory();
		public static readonly ReadOnlyMemory<byte> Layout = Encoding.ASCII.GetBytes("Layout").AsMemory();
		public static readonly ReadOnlyMemory<byte> LineBreak = Encoding.ASCII.GetBytes("LineBreak").AsMemory();
		public static readonly ReadOnlyMemory<byte> LineWrap = Encoding.ASCII.GetBytes("LineWrap").AsMemory();
		public static readonly ReadOnlyMemory<byte> MCID = Encoding.ASCII.GetBytes("MCID").AsMemory();
		public static readonly ReadOnlyMemory<byte> Null = Encoding.ASCII.GetBytes("null").AsMemory();
		public static readonly ReadOnlyMemory<byte> Name = Encoding.ASCII.GetBytes("Name").AsMemory();
		public static readonly ReadOnlyMemory<byte> Obj = Encoding.ASCII.GetBytes("obj").AsMemory();
		public static readonly ReadOnlyMemory<byte> ObjStm = Encoding.ASCII.GetBytes("ObjStm").AsMemory();
		public static readonly ReadOnlyMemory<byte> Page = Encoding.ASCII.GetBytes("Page").AsMemory();
		public static readonly ReadOnlyMemory<byte> Pages = Encoding.ASCII.GetBytes("Pages").AsMemory();
		public static readonly ReadOnlyMemory<byte> Part = Encoding.ASCII.GetBytes("Part").AsMemory();
		public static readonly ReadOnlyMemory<byte> PDF = Encoding.ASCII.GetBytes("PDF").AsMemory();
		public static readonly ReadOnlyMemory<byte> Print = Encoding.ASCII.GetBytes("Print").AsMemory();
		public static readonly ReadOnlyMemory<byte> QQAP = Encoding.ASCII.GetBytes("QQAP").AsMemory();
		public static readonly ReadOnlyMemory<byte> R = Encoding.ASCII.GetBytes("R").AsMemory();
		public static readonly ReadOnlyMemory<byte> Root = Encoding.ASCII.GetBytes("Root").AsMemory();
		public static readonly ReadOnlyMemory<byte> Span = Encoding.ASCII.GetBytes("Span").AsMemory();
		public static readonly ReadOnlyMemory<byte> StartXRef = Encoding.ASCII.GetBytes("startxref").AsMemory();
		public static readonly ReadOnlyMemory<byte> Stream = Encoding.ASCII.GetBytes("stream").AsMemory();
		public static readonly ReadOnlyMemory<byte> Subtype = Encoding.ASCII.GetBytes("Subtype").AsMemory();
		public static readonly ReadOnlyMemory<byte> Trailer = Encoding.ASCII.GetBytes("trailer").AsMemory();
		public static readonly ReadOnlyMemory<byte> True = Encoding.ASCII.GetBytes("true").AsMemory();
		public static readonly ReadOnlyMemory<byte> Text = Encoding.ASCII.GetBytes("Text").AsMemory();
		public static readonly ReadOnlyMemory<byte> Type = Encoding.ASCII.GetBytes("Type").AsMemory();
		public static readonly ReadOnlyMemory<byte> View = Encoding.ASCII.GetBytes("View").AsMemory();
		public static readonly ReadOnlyMemory<byte> XRef = Encoding.ASCII.GetBytes("xref").AsMemory();
		/// <summary>
		/// Unlike the other literals, this one carries the leading percent sign and trailing hyphen
		/// of the "%PDF-" header prefix that comes before the version digits.
		/// </summary>
		public static readonly ReadOnlyMemory<byte> PdfVersionPrefix = Encoding.ASCII.GetBytes("%PDF-").AsMemory();
	}

	[DebuggerDisplay("{ToString(),nq}")]
	public ref partial struct PdfParser
	{

		/// <summary>
		/// Built once by ComputeWellKnownDictNames and shared by all parsers; MaterializeAsString
		/// consults it before allocating a new string.
		/// </summary>
		private static readonly ByteStringTokenDictionary<string> WellKnownDictNames = ComputeWellKnownDictNames();

		public readonly PdfDocument Document;
		public PdfLexer Lexer;
		/// <summary>
		/// Token1 is the current token and Token2 the one after it; both stay default until Refill
		/// runs.
		/// </summary>
		private PdfToken Token1;
		private PdfToken Token2;

		/// <summary>
		/// The lexer starts at offset 0 of the reader, and the token window is empty until Refill
		/// is called.
		/// </summary>
		public PdfParser(PdfDocument document, IDocumentReader reader)
		{
			this.Document = document;
			this.Lexer = new PdfLexer(reader, 0L);
			this.Token1 = default;
			this.Token2 = default;
		}

		/// <summary>
		/// Fills both slots of the window; when the first read fails, Token2 is reset so no stale
		/// lookahead is left behind an end-of-input Token1.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void Refill()
		{
			if (this.Lexer.ReadToken(out this.Token1))
			{
				this.Lexer.ReadToken(out this.Token2);
			}
			else
			{
				this.Token2 = default;
			}
		}

		/// <summary>
		/// Moves the lookahead into the current slot and reads a new lookahead; ReadToken's result
		/// is ignored, so at end of input Token2 gets whatever the lexer writes to its out
		/// parameter.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Shift()
		{
			this.Token1 = this.Token2;
			this.Lexer.ReadToken(out this.Token2);
		}

		/// <summary>
		/// Packs up to four bytes into an int, first byte in the lowest 8 bits; for example "Tj"
		/// gives 84 | (106 &lt;&lt; 8) = 27220. Empty input gives 0 and anything longer than four
		/// bytes gives -1, and neither matches a case in TryDecodeWellKnownOperator.
		/// </summary>
		private static int GetOperatorHash(ReadOnlySpan<byte> value)
		{
			switch (value.Length)
			{
				case 0:
					return 0;
				case 1:
					return value[0];
				case 2:
					return value[0] | (value[1] << 8);
				case 3:
					return value[0] | (value[1] << 8) | (value[2] << 16);
				case 4:
					return value[0] | (value[1] << 8) | (value[2] << 16) | (value[3] << 24);
				default:
					return -1;
			}
		}

		/// <summary>
		/// Maps an operator's bytes to its shared PdfOperator through the packed value; for example
		/// "BDC" packs to 66 + (68 &lt;&lt; 8) + (67 &lt;&lt; 16) = 4408386.
		/// </summary>
		public static PdfOperator? TryDecodeWellKnownOperator(ReadOnlySpan<byte> value)
		{
			// Ref: PDF Reference 1.5 - Page 641
			switch (GetOperatorHash(value))
			{
				case 34: /* " */ return PdfValues.Operators.doubleQuote;
				case 39: /* ' */ return PdfValues.Operators.quote;
				case 66: /* B */ return PdfValues.Operators.B;
				case 70: /* F */ return PdfValues.Operators.F;
				case 71: /* G */ return PdfValues.Operators.G;
				case 74: /* J */ return PdfValues.Operators.J;
				case 75: /* K */ return PdfValues.Operators.K;
				case 77: /* M */ return PdfValues.Operators.M;
				case 81: /* Q */ return PdfValues.Operators.Q;
				case 83: /* S */ return PdfValues.Operators.S;
				case 87: /* W */ return PdfValues.Operators.W;
				case 98: /* b */ return PdfValues.Operators.b;
				case 99: /* c */ return PdfValues.Operators.c;
				case 100: /* d */ return PdfValues.Operators.d;
				case 102: /* f */ return PdfValues.Operators.f;
				case 103: /* g */ return PdfValues.Operators.g;
				case 104: /* h */ return PdfValues.Operators.h;
				case 105: /* i */ return PdfValues.Operators.i;
				case 106: /* j */ return PdfValues.Operators.j;
				case 107: /* k */ return PdfValues.Operators.k;
				case 108: /* l */ return PdfValues.Operators.l;
				case 109: /* m */ return PdfValues.Operators.m;
				case 110: /* n */ return PdfValues.Operators.n;
				case 113: /* q */ return PdfValues.Operators.q;
				case 115: /* s */ return PdfValues.Operators.s;
				case 118: /* v */ return PdfValues.Operators.v;
				case 119: /* w */ return PdfValues.Operators.w;
				case 121: /* y */ return PdfValues.Operators.y;
				case 10818: /* B* */ return PdfValues.Operators.B_star;
				case 10836: /* T* */ return PdfValues.Operators.T_star;
				case 10839: /* W* */ return PdfValues.Operators.W_star;
				case 10850: /* b* */ return PdfValues.Operators.b_star;
				case 10854: /* f* */ return PdfValues.Operators.f_star;
				case 12388: /* d0 */ return PdfValues.Operators.d0;
				case 12644: /* d1 */ return PdfValues.Operators.d1;
				case 17235: /* SC */ return PdfValues.Operators.SC;
				case 17481: /* ID */ return PdfValues.Operators.ID;
				case 17492: /* TD */ return PdfValues.Operators.TD;
				case 18258: /* RG */ return PdfValues.Operators.RG;
				case 18754: /* BI */ return PdfValues.Operators.BI;
				case 18757: /* EI */ return PdfValues.Operators.EI;
				case 19028: /* TJ */ return PdfValues.Operators.TJ;
				case 19540: /* TL */ return PdfValues.Operators.TL;
				case 20548: /* DP */ return PdfValues.Operators.DP;
				case 20557: /* MP */ return PdfValues.Operators.MP;
				case 21315: /* CS */ return PdfValues.Operators.CS;
				case 21570: /* BT */ return PdfValues.Operators.BT;
				case 21573: /* ET */ return PdfValues.Operators.ET;
				case 22594: /* BX */ return PdfValues.Operators.BX;
				case 22597: /* EX */ return PdfValues.Operators.EX;
				case 25428: /* Tc */ return PdfValues.Operators.Tc;
				case 25459: /* sc */ return PdfValues.Operators.sc;
				case 25684: /* Td */ return PdfValues.Operators.Td;
				case 25970: /* re */ return PdfValues.Operators.re;
				case 26196: /* Tf */ return PdfValues.Operators.Tf;
				case 26482: /* rg */ return PdfValues.Operators.rg;
				case 26739: /* sh */ return PdfValues.Operators.sh;
				case 26994: /* ri */ return PdfValues.Operators.ri;
				case 27220: /* Tj */ return PdfValues.Operators.Tj;
				case 27988: /* Tm */ return PdfValues.Operators.Tm;
				case 28003: /* cm */ return PdfValues.Operators.cm;
				case 28484: /* Do */ return PdfValues.Operators.Do;
				case 29268: /* Tr */ return PdfValues.Operators.Tr;
				case 29524: /* Ts */ return PdfValues.Operators.Ts;
				case 29539: /* cs */ return PdfValues.Operators.cs;
				case 29543: /* gs */ return PdfValues.Operators.gs;
				case 30548: /* Tw */ return PdfValues.Operators.Tw;
				case 31316: /* Tz */ return PdfValues.Operators.Tz;
				case 4408386: /* BDC */ return PdfValues.Operators.BDC;
				case 4410690: /* BMC */ return PdfValues.Operators.BMC;
				case 4410693: /* EMC */ return PdfValues.Operators.EMC;
				case 5129043: /* SCN */ return PdfValues.Operators.SCN;
				case 7234419: /* scn */ return PdfValues.Operators.scn;
			}

			// Unlisted operators, empty input and input longer than four bytes all end here.
			return null;
		}

		/// <summary>
		/// Each ReadObject call must move Token1 forward, or this loop would not end; elements are
		/// collected until the closing bracket.
		/// </summary>
		private PdfArray ReadArray()
		{
			var items = new List<PdfValue>();
			while (Token1.Symbol is not (PdfSymbol.ArrayEnd or PdfSymbol.Eof))
			{
				items.Add(this.ReadObject());
			}
			// Reaching Eof before ArrayEnd means the array was never closed.
			if (Token1.Symbol == PdfSymbol.Eof) throw new PdfParsingException("End of file while reading array token.");
			// Consumes the closing bracket so that Token1 is the token after the array when this
			// returns.
			this.Shift();
			return new PdfArray(items.ToArray());
		}

		/// <summary>
		/// The list holds common dictionary keys and numbered resource names; each entry maps its
		/// ASCII bytes to the same string, which becomes the shared instance.
		/// </summary>
		private static ByteStringTokenDictionary<string> ComputeWellKnownDictNames()
		{
			// Ref: PDF Reference 1.5 - Page 673

			var names = new string[]
			{
				"ADBE",
				"AcroForm",
				"AdobePhotoshop",
				"Annots",
				"ArtBox",
				"BaseVersion",
				"BleedBox",
				"CS",
				"Category",
				"Collection",
				"ColorSpace",
				"Columns",
				"Contents",
				"Count",
				"CropBox",
				"DecodeParms",
				"DefaultCMYK",
				"DestOutputProfile",
				"Dests",
				"Direction",
				"DisplayDocTitle",
				"Event",
				"ExtGState",
				"ExtensionLevel",
				"Extensions",
				"Filter",
				"First",
				"Font",
				"Group",
				"Index",
				"Info",
				"ID",
				"Kids",
				"LC",
				"Lang",
				"LastModified",
				"Length",
				"Marked",
				"MarkInfo",
				"MediaBox",
				"Metadata",
				"N",
				"Names",
				"OFF",
				"OpenAction",
				"Order",
				"Outlines",
				"OutputConditionIdentifier",
				"OutputIntents",
				"Page",
				"Pages",
				"PageLayout",
				"PageLabels",
				"PageMode",
				"Parent",
				"Pattern",
				"PieceInfo",
				"Predictor",
				"Prev",
				"Private",
				"ProcSet",
				"Properties",
				"RegistryName",
				"Resources",
				"Root",
				"Rotate",
				"S",
				"Shading",
				"Size",
				"SpiderInfo",
				"StructParents",
				"StructTreeRoot",
				"Subtype",
				"Tabs",
				"Thumb",
				"TrimBox",
				"Type",
				"Version",
				"ViewerPreferences",
				"W",
				"XObject",
				"XRefStm",

				"CS0", "CS1", "CS2", "CS3", "CS4", "CS5", "CS6", "CS7", "CS8", "CS9", "CS10",
				"F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10",
				"Fm0", "Fm1", "Fm2", "Fm3", "Fm4", "Fm5", "Fm6", "Fm7", "Fm8", "Fm9", "Fm10",
				"G0", "G1", "G2", "G3", "G4", "G5", "G6", "G7", "G8", "G9", "G10",
				"GS0", "GS1", "GS2", "GS3", "GS4", "GS5", "GS6", "GS7", "GS8", "GS9", "GS10",
				"Im0", "Im1", "Im2", "Im3", "Im4", "Im5", "Im6", "Im7", "Im8", "Im9", "Im10",
				"MC0", "MC1", "MC2", "MC3", "MC4", "MC5", "MC6", "MC7", "MC8", "MC9", "MC10",
				"P0", "P1",
				"Sh0", "Sh1", "Sh2", "Sh3", "Sh4", "Sh5", "Sh6", "Sh7", "Sh8", "Sh9", "Sh10",
				"T1_0", "T1_1", "T1_2", "T1_3", "T1_4", "T1_5", "T1_6", "T1_7", "T1_8", "T1_9", "T1_10", "T1_11", "T1_12",
				"TT0", "TT1", "TT2",
				"C0_0", "C1_0", "C2_0",
			};

			try
			{
				// Capacity is the exact number of names, so the table is not resized while it is
				// filled.
				var dict = new ByteStringTokenDictionary<string>(names.Length, Encoding.ASCII);
				foreach (var name in names)
				{
					dict.Add(Encoding.ASCII.GetBytes(name), name);
				}
				return dict;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Empty input returns string.Empty without a lookup, a well-known name returns its shared
		/// instance, and any other name is decoded into a new string.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static string MaterializeAsString(in ReadOnlySpan<byte> text)
		{
			if (text.Length == 0) return string.Empty;

			if (WellKnownDictNames.TryGetValue(in text, out string? value))
			{
				return value;
			}
			return MaterializeAsStringSlow(in text);
		}

		/// <summary>
		/// Encoding.ASCII turns any byte above 0x7F into '?', so non-ASCII name bytes are not kept
		/// as they are.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string MaterializeAsStringSlow(in ReadOnlySpan<byte> text)
		{
			unsafe
			{
				// The pointer overload of GetString needs a pinned address; the span is never
				// empty here because MaterializeAsString returns early for empty text.
				fixed(byte* ptr = &text.GetPinnableReference())
				{
					return Encoding.ASCII.GetString(ptr, text.Length);
				}
			}
		}

		/// <summary>
		/// Reads subsections of the form "start count" followed by count entries of "offset gen
		/// n|f", until the next token is not an integer. Any malformed entry returns false, as does
		/// input with no subsection header.
		/// </summary>
		private bool TryReadInlineXRefTable([NotNullWhen(true)] out PdfXRefTable? xref)
		{
			// format <startIndex> <count> <xrefEntries> <count> <xrefEntries> ...
			xref = null;
			// Holds the next object number; after the loop it is one past the last entry of the
			// last subsection and becomes Size. For example, subsections "0 6" and "10 2" leave it
			// at 12.
			var index = 0;
			Dictionary<int, XRefEntry>? entries = null;
			while (this.Lexer.TryReadTokenAsInt32(out int startIndex))
			{
				if (!this.Lexer.TryReadTokenAsInt32(out int count))
				{
					return false;
				}
				// The dictionary is created on the first header, and its initial capacity is
				// capped at 10000 so a huge count does not preallocate a huge table.
				if (entries == null) entries = new Dictionary<int, XRefEntry>(Math.Min(count, 10000));
				index = startIndex;
				for (int i = 0; i < count; i++)
				{
					if (!this.Lexer.TryReadTokenAsInt64(out long offset))
					{
						return false;
					}
					if (!this.Lexer.TryReadTokenAsInt32(out int gen))
					{
						return false;
					}
					// The entry's type marker must be a one-byte operator token, either 'n' or
					// 'f'.
					if (!this.Lexer.TryReadTokenAsOperator(out var op) || op.Length != 1)
					{
						return false;
					}
					XRefEntryType type;
					if (op[0] == (byte) 'n')
					{
						type = XRefEntryType.InUse;
					}
					else if (op[0] == (byte) 'f')
					{
						type = XRefEntryType.Free;
					}
					else
					{
						return false;
					}

					// Dictionary.Add throws ArgumentException if two subsections list the same
					// object number.
					entries.Add(index, new XRefEntry(index, gen, offset, 0, type));
					++index;
				}
			}

			// A null dictionary means not even one "start count" header was read.
			if (entries == null)
			{
				return false;
			}
			xref = new PdfXRefTable(entries, index);
			return true;
		}

		/// <summary>
		/// Consumes the next object, which must be a stream, and decodes its entries from the field
		/// widths in W and the (start, count) pairs in Index. Only a non-stream value returns
		/// false; every other problem throws. On success, dict is the stream's dictionary.
		/// </summary>
		private bool TryReadStreamXRefTable([NotNullWhen(true)] out PdfXRefTable? xref, [MaybeNullWhen(false)] out PdfDict dict)
		{
			// XRefEntry format: `{0,1,2} {offset,objectNumber,index} {genNumber,count,gen}`

			dict = null;
			xref = null;

			var value = this.TryConsumeObject();

			if (value is not PdfStream stream)
			{
				return false;
			}
			dict = stream.Dict;

			var content = this.Document.DecodeStreamContent(stream);

			if (!stream.Dict.TryGetArray("W", out var w))
			{
				throw new PdfParsingException("Missing 'W' field for streamed XRef Table.");
			}
			if (w.Length != 3)
			{
				throw new PdfParsingException($"The 'W' field of a streamed XRef Table was of length {w.Length} instead of expected length 3.");
			}

			int w0 = w.GetNumber(0).ReadAsInt32();  // defaults to 1
			int w1 = w.GetNumber(1).ReadAsInt32();
			int w2 = w.GetNumber(2).ReadAsInt32();

			// The uint casts reject negative widths and widths above 8 in one comparison, since -1
			// becomes 4294967295.
			if ((uint) w0 > 8 || (uint) w1 > 8 || (uint) w2 > 8)
			{
				throw new PdfParsingException("The 'W' field of a streamd XRef Table contains invalid values.");
			}

			if (!stream.Dict.TryGetArray("Index", out var iarr))
			{
				// Without Index, a single subsection is used, starting at object 0 and covering
				// Size objects.
				PdfNumber size = stream.Dict.GetNumber("Size", true);
				iarr = new PdfArray(new PdfValue[] { PdfNumber.Zero, size });
			}

			// Entries are read one after another from the decoded bytes, and each entry takes w0 +
			// w1 + w2 bytes.
			var reader = new SpanReader(content);
			var entries = new Dictionary<int, XRefEntry>();
			int max = 0;

			for (int j = 0; j < iarr.Length; j += 2)
			{
				int start = iarr[j].DecodeAsInt32();
				int len = iarr[j + 1].DecodeAsInt32();
				for (int i = 0; i < len; i++)
				{
					// A zero-width type field means every entry is type 1; wider fields are read
					// big-endian. For example, with W = [1 2 1] the bytes 01 00 0F 00 give type 1,
					// offset 15 and generation 0.
					int aw0 = w0 == 0 ? 1 : w0 == 1 ? reader.ReadByte() : reader.ReadBytes(w0).ToInt32BE();
					long aw1 = reader.ReadBytes(w1).ToInt64BE();
					int aw2 = w2 == 1 ? reader.ReadByte() : reader.ReadBytes(w2).ToInt32BE();

					XRefEntry entry;
					// Object numbers run on from each subsection's start, so the pair [10 3]
					// yields objects 10, 11 and 12.
					var objectNumber = i + start;

					switch (aw0)
					{
						case 0:
						{ 	
							// The type 0 entry shall be used to form a linked list of the objects that are currently free, as described in 7.5.4, "Cross-Reference Table."

							// This entry's fields shall contain the following values:
							// - a = the object number of the next free object;
							// - b = the generation number to be used if this free object is allocated again;
							// - c = the type of this entry, always 0.

							entry = new XRefEntry(objectNumber, aw2, 0L, 0, XRefEntryType.Free);
							// The next-free object number (aw1) is not stored; only the generation
							// is kept, with offset 0.
							break;
						}
						case 1:
						{
							// The type 1 entry shall be used for objects that are in use but are not compressed, and shall be located at the indicated offset in the file.

							// This entry's fields shall contain the following values:
							// - a = the byte offset of the object;
							// - b = the generation number of the object;
							// - c = the type of this entry, always 1.

							entry = new XRefEntry(objectNumber, aw2, aw1, 0, XRefEntryType.InUse);
							break;
						}
						case 2:
						{
							// The type 2 entry shall be used for objects that are compressed into an object stream

							// This entry's fields shall contain the following values:
							// - a = The object number of the object stream in which this object is stored.
							// - b = the index of this object within the object stream.
							// - c = the type of this entry, always 2.

							entry = new XRefEntry(objectNumber, 0, aw1, aw2, XRefEntryType.InUse | XRefEntryType.Compressed);
							// For compressed objects, Offset holds the containing stream's object
							// number (aw1), Index holds the position inside that stream (aw2), and
							// the generation is fixed at 0.
							break;
						}
						default:
						{
							throw new PdfParsingException($"Invalid XRef entry type '{aw0}' for #{objectNumber} while decoding compressed XRef Table.");
						}
					}

					// Add throws if two Index subsections cover the same object number.
					entries.Add(objectNumber, entry);

					if (objectNumber > max) max = objectNumber;
				}
			}


			// Size is one past the highest object number seen, so an Index that yields no entries
			// gives Size 1.
			xref = new PdfXRefTable(entries, max + 1);
			return true;
		}

		/// <summary>
		/// Applies the stream's filters in the order they are listed, then any predictor from
		/// DecodeParms. A declared Length of 0 skips all decoding and returns empty memory. An
		/// unknown filter or predictor throws NotSupportedException.
		/// </summary>
		internal static ReadOnlyMemory<byte> DecodeStream(PdfStream stream, ReadOnlyMemory<byte> content)
		{
			//Because of portability problems, applications should check for both /FlateDecode and /Fl in a stream's Filter entry. 
			//Filter names must also be checked for leading / (Slash, + U+002F) characters, although none are expected.

			if (stream.Dict.TryGetInt64("Length", out var length) && length == 0L)
			{ // length 0 stream
				return default;
			}

			foreach (var filter in stream.Filters)
			{
				switch (filter)
				{
					// An empty filter name is skipped.
					case "":
						break;
					case "Fl":
					case "FlateDecode":
					{
						//The first two bytes of the decoded data are a zlib header (see RFC 1950):

						//Byte 1:	CM = Bits 0-3: 8 = deflate
						//			 CINFO = Bits 4-7: (window size)-8, usually 7 (32K window size)
						//
						//Byte 2:	FCHECK = Bits 0-4: check bits for CMF, FLG
						//			 FDICT = Bit 5: preset dictionary
						//			 FLEVEL = Bits 6-7: compression level (0-3)

						var table = content.Span;

						// Checks the zlib header. For example, 0x78 0x9C has compression method 8,
						// and (0x78 << 8) | 0x9C = 30876 = 31 × 996, so FCHECK passes.
						int cmf = table[0];
						int flags = table[1];
						int flateCompMethod = cmf & 0xF;
						if (flateCompMethod != 8)
						{
							throw new PdfParsingException($"Unknown compression method {flateCompMethod} in flate stream: {cmf:X02}, {(byte)flags:X02}");
						}
						if (((cmf << 8) | flags) % 31 != 0)
						{
							throw new PdfParsingException($"Bad FCHECK in flate stream: {cmf:X02}, {(byte) flags:X02}");
						}
						// A preset dictionary cannot be supplied here, so a stream that asks for
						// one is rejected.
						if ((flags & 0x20) != 0)
						{
							throw new PdfParsingException($"FDICT bit set in flate stream: {cmf:X02}, {(byte) flags:X02}");
						}

						// The two header bytes are skipped, and the rest is handed to the
						// inflater; the result replaces content, so a later filter works on these
						// decoded bytes.
						content = Renvolia.IO.Compression.ZLib.Deflate.Decompress(content.Span.Slice(2)).Memory;
						break;
					}

					default:
					{
						throw new NotSupportedException($"Unsupported stream filter '{filter}' in PDF Stream object.");
					}
				}
			}

			// The predictor runs only after all filters. Predictor 1 leaves the bytes unchanged,
			// and 12 selects PNG row decoding with Columns bytes per row, which defaults to 1.
			var parms = stream.DecodeParams;
			if (parms is not null)
			{
				var predictor = parms.GetInt32("Predictor") ?? 1;

				switch (predictor)
				{
					case 1:
					{
						break;
					}
					case 12:
					{
						var columns = parms.GetInt32("Columns") ?? 1;
						content = PdfParser.DecodePngPredictor(content.Span, predictor, columns);
						break;
					}
					default:
					{
						throw new NotSupportedException($"Unsupported stream Predictor '{predictor}' in PDF Stream object.");
					}
				}
			}

			return content;
		}


		/// <summary>
		/// LZW or FlateDecode filter parameters
		/// </summary>
		/// <remarks>
		/// see PDF Reference Manual page 76 for more info
		/// </remarks>
		internal static ReadOnlyMemory<byte> DecodePngPredictor(ReadOnlySpan<byte> src, int predictor, int columns)
		{
			// Columns must be positive, and int.MaxValue is refused because columns + 1 would
			// overflow.
			if (columns <= 0 || columns == int.MaxValue)
			{
				throw new PdfParsingException($"Invalid 'Columns' value {columns} for PNG predictor in PDF Stream object.");
			}

			// Each encoded row is one tag byte plus columns data bytes, and a trailing partial row
			// is dropped; for example, columns 4 and 12 source bytes give 2 rows and 8 output
			// bytes.
			var rows = src.Length / (columns + 1);
			var dst = new byte[columns * rows];
			var buffer = dst.AsSpan();
			var reader = new SpanReader(src);

			for (int i = 0; i < rows; i++)
			{
				var line = buffer.Slice(i * columns, columns);
				// Only row tags 0 (none) and 2 (up) are handled; any other tag throws
				// NotImplementedException.
				int t = reader.ReadByte();
				switch (t)
				{
					case 0: // none
					{
						var data = reader.ReadBytes(columns);
						data.CopyTo(line);
						break;
					}
					case 2: // up
					{
						// The first row has no row above it, so Up is the same as a plain copy.
						if (i == 0)
						{ // up for first row == none
							var data = reader.ReadBytes(columns);
							data.CopyTo(line);
						}
						else
						{
							var previous = buffer.Slice((i - 1) * columns, columns);
							var data = reader.ReadBytes(columns);
							for (int j = 0; j < previous.Length; j++)
							{
								// Adds the byte from the decoded row above, wrapping modulo 256;
								// for example, 250 + 10 stores 4.
								line[j] = (byte) (previous[j] + data[j]);
							}
						}
						break;
					}
					default:
					{
						throw new NotImplementedException($"PNG Decoder mode '{t}' not implemented.");
					}
				}
			}

			return dst;
		}

	}
}
