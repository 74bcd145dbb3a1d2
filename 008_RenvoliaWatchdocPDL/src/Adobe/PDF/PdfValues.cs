namespace Renvolia.Watchdoc.PDL.Adobe.PDF;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Shared instances here are handed to every caller, so one value object may appear in many places
/// of a parsed document.
/// </summary>
public static class PdfValues
{
	/// <summary>Commandes connus</summary>
	public static class Commands
	{
		public static readonly PdfValue Obj = new PdfCommand("obj");
		public static readonly PdfValue EndObj = new PdfCommand("endobj");
		public static readonly PdfValue Stream = new PdfCommand("stream");
		public static readonly PdfValue EndStream = new PdfCommand("endstream");
		/// <summary>
		/// nameof(R) yields "R", the keyword that ends an indirect reference such as "12 0 R".
		/// Renaming this field changes the command text.
		/// </summary>
		public static readonly PdfValue R = new PdfCommand(nameof(R));
	}

	public static readonly PdfValue Eof = new PdfSpecial(PdfValueType.Eof);

	public static readonly PdfValue Invalid = new PdfSpecial(PdfValueType.Invalid);

	/// <summary>
	/// Any value whose type is Null, this one included, is treated by the Expect helpers exactly
	/// like a missing C# null.
	/// </summary>
	public static readonly PdfValue Null = new PdfSpecial(PdfValueType.Null);

	public static readonly PdfValue False = new PdfBoolean(false);

	public static readonly PdfValue True = new PdfBoolean(true);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue Command(string value)
		=> new PdfCommand(value);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue ToCommand(PdfToken token)
	{
		// Known command text returns the instance from the lookup. Only when the lookup gives null
		// is the token read as a string and a new command built.
		return PdfParser.TryDecodeWellKnownCommand(token.Value) ?? Command(token.ReadAsString());
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue Dict(Dictionary<string, PdfValue> dict) => new PdfDict(dict);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue Array(PdfValue[] array) => new PdfArray(array);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue Boolean(bool value) => value ? True : False;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue Name(string value) => new PdfName(value);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue String(string value) => new PdfString(value);
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue ToString(PdfToken token) => String(token.ReadAsString());

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue HexString(string value) => new PdfHexString(value);
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static PdfValue ToHexString(PdfToken token) => HexString(token.ReadAsString());

	/// <summary>
	/// Integers inside the cached ranges return a shared instance instead of allocating. For
	/// negatives, -1 maps to slot 0 and -2 to slot 1. The range test runs before the negation, so
	/// -value is only computed for small magnitudes and int.MinValue never reaches it.
	/// </summary>
	public static PdfValue Number(int value)
	{ // reuse known "hot" values
		if (value >= 0) {
			if (value < PdfNumber.SmallPositiveNumbers.Length) {
				return PdfNumber.SmallPositiveNumbers[value];
			}
		} else {
			if (value > -PdfNumber.SmallNegativeNumbers.Length) {
				return PdfNumber.SmallNegativeNumbers[-value - 1];
			}
		}
		return new PdfNumber(value);
	}

	/// <summary>
	/// Same lookup as the int overload. C# accepts a long array index, and the range test bounds it
	/// before use.
	/// </summary>
	public static PdfValue Number(long value)
	{ // reuse known "hot" values
		if (value >= 0) {
			if (value < PdfNumber.SmallPositiveNumbers.Length) {
				return PdfNumber.SmallPositiveNumbers[value];
			}
		} else {
			if (value > -PdfNumber.SmallNegativeNumbers.Length) {
				return PdfNumber.SmallNegativeNumbers[-value - 1];
			}
		}
		return new PdfNumber(value);
	}

	public static PdfValue Number(uint value)
	{
		// Casting Length to uint keeps the comparison unsigned. Once the value is below Length,
		// the (int) cast cannot overflow.
		if (value < (uint) PdfNumber.SmallPositiveNumbers.Length) {
			return PdfNumber.SmallPositiveNumbers[(int) value];
		}
		return new PdfNumber(value);
	}

	public static PdfValue Number(ulong value)
	{
		// Same unsigned test as the uint overload. No negative table applies to unsigned input.
		if (value < (ulong)PdfNumber.SmallPositiveNumbers.Length) {
			return PdfNumber.SmallPositiveNumbers[(int) value];
		}
		return new PdfNumber(value);
	}

	/// <summary>
	/// Whole numbers are stored as integers. For example, -3.0 becomes Number(-3L) and 7.0 becomes
	/// Number(7UL), while 2.5 fails the round-trip check and stays a double.
	/// </summary>
	public static PdfValue Number(double value)
	{
		// encode as integer if possible
		if (value < 0) {
			// The cast truncates toward zero, and comparing back to value detects a fractional
			// part: -2.5 becomes -2, which differs, so it stays a double.
			var n = (long) value;
			if (value == n) {
				return Number(n);
			}
		} else {
			// Negative zero is not below zero, so -0.0 lands here, casts to 0 and compares equal,
			// giving the integer 0. NaN also lands here and never equals the cast result, so it
			// reaches the NaN check below. Infinities likewise never compare equal and stay
			// doubles.
			var n = (ulong) value;
			if (value == n) {
				return Number(n);
			}
		}

		// Every NaN input returns this one shared instance.
		if (double.IsNaN(value)) {
			return PdfNumber.NaN;
		}

		return new PdfNumber(value);
	}

	/// <summary>
	/// Any symbol other than the three numeric ones throws InvalidOperationException, so callers
	/// must pass only numeric tokens.
	/// </summary>
	public static PdfValue ToNumber(in PdfToken token)
	{
		var bits = token.RawNumber;
		var symbol = token.Symbol;
		switch (symbol) {
			case PdfSymbol.Integer:
				return Number(bits);
			case PdfSymbol.NegativeInteger:
				// The token holds the magnitude without its sign. A magnitude of 2^63 maps
				// straight to long.MinValue, because 2^63 has no positive long form to negate.
				long value = bits == 0x8000_0000_0000_0000L ? long.MinValue : -(long)bits;
				return Number(value);
			case PdfSymbol.Decimal:
				// Decimal tokens carry raw bits, which DiyDouble turns back into a floating value
				// before Number runs.
				var fp = Mathematics.DiyDouble.FromRaw(bits);
				return Number(fp);
			default:
				throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// Each operator pairs its content-stream text with its PdfOperatorType, a category and a
	/// descriptive name. The descriptive names are not unique: f and F both use "fill", so code
	/// that must tell them apart needs the text or the type.
	/// </summary>
	public static class Operators
	{
		/// <summary>b: (PDF 1.1)  Close, fill, and stroke path using nonzero winding number rule</summary>
		public static readonly PdfOperator b = new PdfOperator("b", PdfOperatorType.b, PdfOperatorCategory.PathPainting, "closeFillStroke");

		/// <summary>b*: (PDF 1.1)  Close, fill, and stroke path using even-odd rule</summary>
		public static readonly PdfOperator b_star = new PdfOperator("b*", PdfOperatorType.b_star, PdfOperatorCategory.PathPainting, "closeEOFillStroke");

		/// <summary>B: Fill and stroke path using nonzero winding number rule</summary>
		public static readonly PdfOperator B = new PdfOperator("B", PdfOperatorType.B, PdfOperatorCategory.PathPainting, "fillStroke");

		/// <summary>B*: (PDF 1.1)  Fill and stroke path using even-odd rule</summary>
		public static readonly PdfOperator B_star = new PdfOperator("B*", PdfOperatorType.B_star, PdfOperatorCategory.PathPainting, "eoFillStroke");

		/// <summary>BI: Begin inline image object</summary>
		public static readonly PdfOperator BI = new PdfOperator("BI", PdfOperatorType.BI, PdfOperatorCategory.InlineImages, "beginInlineImage");

		/// <summary>BDC: (PDF 1.2)  Begin marked-content sequence with property list</summary>
		public static readonly PdfOperator BDC = new PdfOperator("BDC", PdfOperatorType.BDC, PdfOperatorCategory.MarkedContent, "beginMarkedContentProps");

		/// <summary>BMC: (PDF 1.2)  Begin marked-content sequence</summary>
		public static readonly PdfOperator BMC = new PdfOperator("BMC", PdfOperatorType.BMC, PdfOperatorCategory.MarkedContent, "beginMarkedContent");

		/// <summary>BT: Begin text object</summary>
		public static readonly PdfOperator BT = new PdfOperator("BT", PdfOperatorType.BT, PdfOperatorCategory.TextObjects, "beginText");

		/// <summary>BX: (PDF 1.1)  Begin compatibility section</summary>
		public static readonly PdfOperator BX = new PdfOperator("BX", PdfOperatorType.BX, PdfOperatorCategory.Compatibility, "beginCompat");

		/// <summary>c: Append curved segment to path (three control points)</summary>
		public static readonly PdfOperator c = new PdfOperator("c", PdfOperatorType.c, PdfOperatorCategory.PathConstruction, "curveTo");

		/// <summary>cm: Concatenate matrix to current transformation matrix</summary>
		public static readonly PdfOperator cm = new PdfOperator("cm", PdfOperatorType.cm, PdfOperatorCategory.SpecialGraphicsState, "transform");

		/// <summary>cs: (PDF 1.1)  Set color space for nonstroking operations</summary>
		public static readonly PdfOperator cs = new PdfOperator("cs", PdfOperatorType.cs, PdfOperatorCategory.Color, "setFillColorSpace");

		/// <summary>CS: (PDF 1.1)  Set color space for stroking operations</summary>
		public static readonly PdfOperator CS = new PdfOperator("CS", PdfOperatorType.CS, PdfOperatorCategory.Color, "setStrokeColorSpace");

		/// <summary>d: Set line dash pattern</summary>
		public static readonly PdfOperator d = new PdfOperator("d", PdfOperatorType.d, PdfOperatorCategory.GeneralGraphicsState, "setDash");

		/// <summary>d0: Set glyph width in Type 3 font</summary>
		public static readonly PdfOperator d0 = new PdfOperator("d0", PdfOperatorType.d0, PdfOperatorCategory.Type3Fonts, "setCharWidth");

		/// <summary>d1: Set glyph width and bounding box in Type 3 font</summary>
		public static readonly PdfOperator d1 = new PdfOperator("d1", PdfOperatorType.d1, PdfOperatorCategory.Type3Fonts, "setCharWidthAndBounds");

		/// <summary>Do: Invoke named XObject</summary>
		public static readonly PdfOperator Do = new PdfOperator("Do", PdfOperatorType.Do, PdfOperatorCategory.XObjects, "paintXObject");

		/// <summary>DP: (PDF 1.2)  Define marked-content point with property list</summary>
		public static readonly PdfOperator DP = new PdfOperator("DP", PdfOperatorType.DP, PdfOperatorCategory.MarkedContent, "markPointProps");

		/// <summary>EI: End inline image object</summary>
		public static readonly PdfOperator EI = new PdfOperator("EI", PdfOperatorType.EI, PdfOperatorCategory.InlineImages, "endInlineImage");

		/// <summary>EMC: (PDF 1.2)  End marked-content sequence</summary>
		public static readonly PdfOperator EMC = new PdfOperator("EMC", PdfOperatorType.EMC, PdfOperatorCategory.MarkedContent, "endMarkedPoint");

		/// <summary>ET: End text object</summary>
		public static readonly PdfOperator ET = new PdfOperator("ET", PdfOperatorType.ET, PdfOperatorCategory.TextObjects, "endText");

		/// <summary>EX: (PDF 1.1)  End compatibility section</summary>
		public static readonly PdfOperator EX = new PdfOperator("EX", PdfOperatorType.EX, PdfOperatorCategory.Compatibility, "endCompat");

		/// <summary>f: Fill path using nonzero winding number rule.<br/>
		/// (PDF 1.0: Fill path using nonzero winding number rule.)<br/>
		/// </summary>
		public static readonly PdfOperator f = new PdfOperator("f", PdfOperatorType.f, PdfOperatorCategory.PathPainting, "fill");

		/// <summary>f*: (PDF 1.1)  Fill path using even-odd rule</summary>
		public static readonly PdfOperator f_star = new PdfOperator("f*", PdfOperatorType.f_star, PdfOperatorCategory.PathPainting, "eoFill");

		/// <summary>F: Fill path using nonzero winding number rule.<br/>
		/// (PDF 1.0: Fill path using nonzero winding number rule.)<br/>
		/// (PDF 2.0: Obsolete; use f instead)
		/// </summary>
		public static readonly PdfOperator F = new PdfOperator("F", PdfOperatorType.F, PdfOperatorCategory.PathPainting, "fill");

		/// <summary>g: (PDF 1.1)  Set grayscale value for nonstroking operations</summary>
		public static readonly PdfOperator g = new PdfOperator("g", PdfOperatorType.g, PdfOperatorCategory.Color, "setFillGray");

		/// <summary>G: (PDF 1.1)  Set grayscale value for stroking operations</summary>
		public static readonly PdfOperator G = new PdfOperator("G", PdfOperatorType.G, PdfOperatorCategory.Color, "setStrokeGray");
		
		/// <summary>gs: (PDF 1.2)  Set parameters from graphics state parameter dictionary</summary>
		public static readonly PdfOperator gs = new ("gs", PdfOperatorType.gs, PdfOperatorCategory.GeneralGraphicsState, "setGState");

		/// <summary>h: Close subpath</summary>
		public static readonly PdfOperator h = new PdfOperator("h", PdfOperatorType.h, PdfOperatorCategory.PathConstruction, "closePath");

		/// <summary>i: Set flatness tolerance</summary>
		public static readonly PdfOperator i = new PdfOperator("i", PdfOperatorType.i, PdfOperatorCategory.GeneralGraphicsState, "setFlatness");

		/// <summary>ID: Begin inline image data</summary>
		public static readonly PdfOperator ID = new PdfOperator("ID", PdfOperatorType.ID, PdfOperatorCategory.InlineImages, "beginImageData");

		/// <summary>J: Set line cap style</summary>
		public static readonly PdfOperator J = new PdfOperator("J", PdfOperatorType.J, PdfOperatorCategory.GeneralGraphicsState, "setLineCap");

		/// <summary>j: Set line join style</summary>
		public static readonly PdfOperator j = new PdfOperator("j", PdfOperatorType.j, PdfOperatorCategory.GeneralGraphicsState, "setLineJoin");

		/// <summary>k: Set CMYK color for nonstroking operations</summary>
		public static readonly PdfOperator k = new PdfOperator("k", PdfOperatorType.k, PdfOperatorCategory.Color, "setFillCMYKColor");

		/// <summary>K: Set CMYK color for stroking operations</summary>
		public static readonly PdfOperator K = new PdfOperator("K", PdfOperatorType.K, PdfOperatorCategory.Color, "setStrokeCMYKColor");

		/// <summary>l: Append straight line segment to path</summary>
		public static readonly PdfOperator l = new PdfOperator("l", PdfOperatorType.l, PdfOperatorCategory.PathConstruction, "lineTo");

		/// <summary>m: Begin new subpath</summary>
		public static readonly PdfOperator m = new PdfOperator("m", PdfOperatorType.m, PdfOperatorCategory.PathConstruction, "moveTo");

		/// <summary>M: Set miter limit</summary>
		public static readonly PdfOperator M = new PdfOperator("M", PdfOperatorType.M, PdfOperatorCategory.GeneralGraphicsState, "setMiterLimit");

		/// <summary>MP: (PDF 1.2)  Define marked-content point</summary>
		public static readonly PdfOperator MP = new PdfOperator("MP", PdfOperatorType.MP, PdfOperatorCategory.MarkedContent, "markPoint");

		/// <summary>n: End path without filling or stroking</summary>
		public static readonly PdfOperator n = new PdfOperator("n", PdfOperatorType.n, PdfOperatorCategory.PathPainting, "endPath");

		/// <summary>q: Save graphics state</summary>
		public static readonly PdfOperator q = new PdfOperator("q", PdfOperatorType.q, PdfOperatorCategory.SpecialGraphicsState, "save");

		/// <summary>Q: Restore graphics state</summary>
		public static readonly PdfOperator Q = new PdfOperator("Q", PdfOperatorType.Q, PdfOperatorCategory.SpecialGraphicsState, "restore");

		/// <summary>rg: Set RGB color for nonstroking operations</summary>
		public static readonly PdfOperator rg = new PdfOperator("rg", PdfOperatorType.rg, PdfOperatorCategory.Color, "setFillRGBColor");

		/// <summary>RG: Set RGB color for stroking operations</summary>
		public static readonly PdfOperator RG = new PdfOperator("RG", PdfOperatorType.RG, PdfOperatorCategory.Color, "setStrokeRGBColor");

		/// <summary>re: Append rectangle to path</summary>
		public static readonly PdfOperator re = new PdfOperator("re", PdfOperatorType.re, PdfOperatorCategory.PathConstruction, "rectangle");

		/// <summary>ri: Set color rendering intent</summary>
		public static readonly PdfOperator ri = new PdfOperator("ri", PdfOperatorType.ri, PdfOperatorCategory.GeneralGraphicsState, "setRenderingIntent");

		/// <summary>s: Close and stroke path</summary>
		public static readonly PdfOperator s = new PdfOperator("s", PdfOperatorType.s, PdfOperatorCategory.PathPainting, "closeStroke");

		/// <summary>S: Stroke path</summary>
		public static readonly PdfOperator S = new PdfOperator("S", PdfOperatorType.S, PdfOperatorCategory.PathPainting, "stroke");

		/// <summary>sc: (PDF 1.1)<br/>
		/// (PDF 1.0: Set color for nonstroking operations.)<br/>
		/// (PDF 1.1: Set color for nonstroking operations (ICCBased and special color spaces).)
		/// </summary>
		public static readonly PdfOperator sc = new PdfOperator("sc", PdfOperatorType.sc, PdfOperatorCategory.Color, "setFillColor");

		/// <summary>SC: (PDF 1.1)<br/>
		/// (PDF 1.0: Set color for stroking operations.)<br/>
		/// (PDF 1.1: Set color for stroking operations (ICCBased and special color spaces).)
		/// </summary>
		public static readonly PdfOperator SC = new PdfOperator("SC", PdfOperatorType.SC, PdfOperatorCategory.Color, "setStrokeColor");

		/// <summary>scn: (PDF 1.2)<br/>
		/// (PDF 1.2: Set color for nonstroking operations (pattern, separation, device*N*, and DeviceN color spaces).)<br/>
		/// (PDF 2.0: Set color for nonstroking operations (pattern, separation, device*N*, and DeviceN color spaces).)
		/// </summary>
		public static readonly PdfOperator scn = new PdfOperator("scn", PdfOperatorType.scn, PdfOperatorCategory.Color, "setFillColorN");

		/// <summary>SCN: (PDF 1.2)<br/>
		/// (PDF 1.2: Set color for stroking operations (pattern, separation, device*N*, and DeviceN color spaces).)<br/>
		/// (PDF 2.0: Set color for stroking operations (pattern, separation, device*N*, and DeviceN color spaces).)
		/// </summary>
		public static readonly PdfOperator SCN = new PdfOperator("SCN", PdfOperatorType.SCN, PdfOperatorCategory.Color, "setStrokeColorN");

		/// <summary>sh: (PDF 1.3)  Paint area defined by shading pattern</summary>
		public static readonly PdfOperator sh = new PdfOperator("sh", PdfOperatorType.sh, PdfOperatorCategory.ShadingPatterns, "shadingFill");

		/// <summary>Tc: Set character spacing</summary>
		public static readonly PdfOperator Tc = new PdfOperator("Tc", PdfOperatorType.Tc, PdfOperatorCategory.TextState, "setCharSpacing");

		/// <summary>Td: Move text position</summary>
		public static readonly PdfOperator Td = new PdfOperator("Td", PdfOperatorType.Td, PdfOperatorCategory.TextPositioning, "moveText");

		/// <summary>TD: Move text position and set leading</summary>
		public static readonly PdfOperator TD = new PdfOperator("TD", PdfOperatorType.TD, PdfOperatorCategory.TextPositioning, "setLeadingMoveText");

		/// <summary>Tf: Set text font and size</summary>
		public static readonly PdfOperator Tf = new PdfOperator("Tf", PdfOperatorType.Tf, PdfOperatorCategory.TextState, "setFont");

		/// <summary>Tj: Show text</summary>
		public static readonly PdfOperator Tj = new PdfOperator("Tj", PdfOperatorType.Tj, PdfOperatorCategory.TextShowing, "showText");

		/// <summary>TJ: Show text, allowing individual glyph positioning</summary>
		public static readonly PdfOperator TJ = new PdfOperator("TJ", PdfOperatorType.TJ, PdfOperatorCategory.TextShowing, "showSpacedText");

		/// <summary>TL: Set text leading</summary>
		public static readonly PdfOperator TL = new PdfOperator("TL", PdfOperatorType.TL, PdfOperatorCategory.TextState, "setLeading");

		/// <summary>Tm: Set text matrix and text line matrix</summary>
		public static readonly PdfOperator Tm = new PdfOperator("Tm", PdfOperatorType.Tm, PdfOperatorCategory.TextPositioning, "setTextMatrix");

		/// <summary>Tr: Set text rendering mode</summary>
		public static readonly PdfOperator Tr = new PdfOperator("Tr", PdfOperatorType.Tr, PdfOperatorCategory.TextState, "setTextRenderingMode");

		/// <summary>Ts: Set text rise</summary>
		public static readonly PdfOperator Ts = new PdfOperator("Ts", PdfOperatorType.Ts, PdfOperatorCategory.TextState, "setTextRise");

		/// <summary>Tw: Set word spacing</summary>
		public static readonly PdfOperator Tw = new PdfOperator("Tw", PdfOperatorType.Tw, PdfOperatorCategory.TextState, "setWordSpacing");

		/// <summary>Tz: Set horizontal text scaling</summary>
		public static readonly PdfOperator Tz = new PdfOperator("Tz", PdfOperatorType.Tz, PdfOperatorCategory.TextState, "setHScale");

		/// <summary>T*: Move to start of next text line</summary>
		public static readonly PdfOperator T_star = new PdfOperator("T*", PdfOperatorType.T_star, PdfOperatorCategory.TextPositioning, "nextLine");

		/// <summary>v: Append curved segment to path (initial point replicated)</summary>
		public static readonly PdfOperator v = new PdfOperator("v", PdfOperatorType.v, PdfOperatorCategory.PathConstruction, "curveTo2");

		/// <summary>w: Set line width</summary>
		public static readonly PdfOperator w = new PdfOperator("w", PdfOperatorType.w, PdfOperatorCategory.GeneralGraphicsState, "setLineWidth");

		/// <summary>W: Set clipping path using nonzero winding number rule</summary>
		public static readonly PdfOperator W = new PdfOperator("W", PdfOperatorType.W, PdfOperatorCategory.Clipping, "clip");

		/// <summary>W*: (PDF 1.0)  Set clipping path using even-odd rule</summary>
		public static readonly PdfOperator W_star = new PdfOperator("W*", PdfOperatorType.W_star, PdfOperatorCategory.Clipping, "eoClip");

		/// <summary>y: Append curved segment to path (final point replicated)</summary>
		public static readonly PdfOperator y = new PdfOperator("y", PdfOperatorType.y, PdfOperatorCategory.PathConstruction, "curveTo3");
		
		/// <summary>(single-quote): Move to next line and show text</summary>
		public static readonly PdfOperator quote = new PdfOperator("'", PdfOperatorType.quote, PdfOperatorCategory.TextShowing, "nextLineShowText");

		/// <summary>(double-quote): (PDF 1.2) Set word and character spacing, move to next line, and show text.</summary>
		public static readonly PdfOperator doubleQuote = new PdfOperator("\"", PdfOperatorType.doubleQuote, PdfOperatorCategory.TextShowing, "nextLineSetSpacingShowText");

	}

	/// <summary>Well-known names</summary>
	/// <remarks>
	/// We safe-guard keep references toward the most used names.
	/// </remarks>
	public static class Names
	{
		
		/// <summary>&lt;PDF name="Artifact" /></summary>
		public static readonly PdfName Artifact = new PdfName(nameof(Artifact));
		
		/// <summary>
		/// Each name's text comes from nameof, so the field identifier is the PDF name. Renaming a
		/// field here changes the name it stands for.
		/// </summary>
		public static readonly PdfName Catalog = new PdfName(nameof(Catalog));

		public static readonly PdfName Export = new PdfName(nameof(Export));
		
		public static readonly PdfName Filter = new PdfName(nameof(Filter));

		/// <summary>&lt;XML element="Filter" value="FlateDecode" /></summary>
		public static readonly PdfName FlateDecode = new PdfName(nameof(FlateDecode));

		public static readonly PdfName ID = new PdfName(nameof(ID));

		/// <summary>&lt;PDF name="ImageB" /></summary>
		public static readonly PdfName ImageB = new PdfName(nameof(ImageB));

		/// <summary>&lt;PDF name="ImageC" /></summary>
		public static readonly PdfName ImageC = new PdfName(nameof(ImageC));
		
		/// <summary>&lt;PDF name="ImageI" /></summary>
		public static readonly PdfName ImageI = new PdfName(nameof(ImageI));

		/// <summary>&lt;XML element="PDF" attribute="Length" /></summary>
		public static readonly PdfName Length = new PdfName(nameof(Length));

		/// <summary>&lt;XML element="PDF" attribute="Layout" /></summary>
		public static readonly PdfName Layout = new PdfName(nameof(Layout));

		/// <summary>&lt;XML element="PDF" attribute="LineBreak" /></summary>
		/// <remarks>Optional (one-time) attribute of an element to properly flush all artifact before starting the next element</remarks>
		public static readonly PdfName LineBreak = new PdfName(nameof(LineBreak));

		/// <summary>&lt;XML element="PDF" attribute="LineWrap" /></summary>
		/// <remarks>Optional (sticky) attribute to instruct consumers to wrap inline elements after the specified limit</remarks>
		public static readonly PdfName LineWrap = new PdfName(nameof(LineWrap));

		/// <summary>&lt;XML element="Span" attribute="MCID" /></summary>
		public static readonly PdfName MCID = new PdfName(nameof(MCID));

		/// <summary>&lt;PDF name="Name" /></summary>
		public static readonly PdfName Name = new PdfName(nameof(Name));

		public static readonly PdfName ObjStm = new PdfName(nameof(ObjStm));

		public static readonly PdfName Page = new PdfName(nameof(Page));

		public static readonly PdfName Pages = new PdfName(nameof(Pages));

		public static readonly PdfName Part = new PdfName(nameof(Part));

		public static readonly PdfName PDF = new PdfName(nameof(PDF));

		public static readonly PdfName Print = new PdfName(nameof(Print));

		public static readonly PdfName QQAP = new PdfName(nameof(QQAP));

		/// <summary>&lt;XML element="Span" value="Span" /></summary>
		public static readonly PdfName Span = new PdfName(nameof(Span));

		public static readonly PdfName Subtype = new PdfName(nameof(Subtype));

		public static readonly PdfName Text = new PdfName(nameof(Text));

		public static readonly PdfName Type = new PdfName(nameof(Type));

		/// <summary>&lt;PDF name="View" /></summary>
		public static readonly PdfName View = new PdfName(nameof(View));

		/// <summary>
		/// Version numbers are not valid C# identifiers, so these names spell out their text
		/// instead of using nameof.
		/// </summary>
		public static readonly PdfName OnePointZero = new PdfName("1.0");
		public static readonly PdfName OnePointOne = new PdfName("1.1");
		public static readonly PdfName OnePointTwo = new PdfName("1.2");
		public static readonly PdfName OnePointThree = new PdfName("1.3");
		public static readonly PdfName OnePointFour = new PdfName("1.4");
		public static readonly PdfName OnePointFive = new PdfName("1.5");
		public static readonly PdfName OnePointSix = new PdfName("1.6");
		public static readonly PdfName OnePointSeven = new PdfName("1.7");
		public static readonly PdfName OnePointEight = new PdfName("1.8");
		public static readonly PdfName OnePointNine = new PdfName("1.9");
		public static readonly PdfName TwoPointZero = new PdfName("2.0");
		public static readonly PdfName TwoPointOne = new PdfName("2.1");
	}
}
