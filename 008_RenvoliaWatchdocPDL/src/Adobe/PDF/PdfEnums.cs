/*
 * Enumerations for reading PDF content: operator categories, content-stream operators, lexer
 * symbols, parsed value kinds and cross-reference entry states. Only constant values are declared
 * here.
 */
using System;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{

	/// <summary>
	/// Groups operators by their role in a content stream. Zero is Invalid, so a
	/// default-initialised field reads as Invalid.
	/// </summary>
	public enum PdfOperatorCategory
	{
		Invalid = 0,
		GeneralGraphicsState = 1,
		SpecialGraphicsState = 2,
		PathConstruction = 3,
		PathPainting = 4,
		Clipping = 5,
		TextObjects = 6,
		TextState = 7,
		TextPositioning = 8,
		TextShowing = 9,
		Type3Fonts = 10,
		Color = 11,
		ShadingPatterns = 12,
		InlineImages = 13,
		XObjects = 14,
		MarkedContent = 15,
		Compatibility = 16,
	}

	/// <summary>
	/// One member per content-stream operator. A trailing asterisk in an operator is spelled _star,
	/// and the ' and " operators are spelled quote and doubleQuote.
	/// </summary>
	public enum PdfOperatorType
	{
		b = 0,
		b_star = 1,
		B = 2,
		B_star = 3,
		BI = 4,
		BDC = 5,
		BMC = 6,
		BT = 7,
		BX = 8,
		c = 9,
		cm = 10,
		cs = 11,
		CS = 12,
		d = 13,
		d0 = 14,
		d1 = 15,
		Do = 16,
		DP = 17,
		EI = 18,
		EMC = 19,
		ET = 20,
		EX = 21,
		f = 22,
		f_star = 23,
		F = 24,
		g = 25,
		G = 26,
		gs = 27,
		h = 28,
		i = 29,
		ID = 30,
		J = 31,
		j = 32,
		k = 33,
		K = 34,
		l = 35,
		m = 36,
		M = 37,
		MP = 38,
		n = 39,
		q = 40,
		Q = 41,
		R = 42,
		rg = 43,
		RG = 44,
		re = 45,
		ri = 46,
		s = 47,
		S = 48,
		sc = 49,
		SC = 50,
		scn = 51,
		SCN = 52,
		sh = 53,
		Tc = 54,
		Td = 55,
		TD = 56,
		Tf = 57,
		Tj = 58,
		TJ = 59,
		TL = 60,
		Tm = 61,
		Tr = 62,
		Ts = 63,
		Tw = 64,
		Tz = 65,
		T_star = 66,
		v = 67,
		w = 68,
		W = 69,
		W_star = 70,
		y = 71,
		quote = 72,
		doubleQuote = 73,
	}

	/// <summary>
	/// Eof is -1, so zero, the default of any enum field, is Illegal rather than a real symbol.
	/// </summary>
	public enum PdfSymbol
	{
		Eof = -1,
		Illegal = 0,
		Command = 1,
		Integer = 2,
		NegativeInteger = 3,
		Decimal = 4,
		String = 5,
		Name = 6,
		ArrayStart = 7,
		ArrayEnd = 8,
		DictStart = 9,
		DictEnd = 10,
		HexString = 11,
		GreaterThan = 12,
		CurlyStart = 13,
		CurlyEnd = 14,
	}

	/// <summary>
	/// Same layout as PdfSymbol: Eof at -1, Invalid at 0 and the real kinds from 1.
	/// </summary>
	public enum PdfValueType
	{
		Eof = -1,
		Invalid = 0,
		Null = 1,
		Boolean = 2,
		Number = 3,
		Name = 4,
		String = 5,
		HexString = 6,
		Array = 7,
		Dict = 8,
		Command = 9,
		XRef = 10,
		Stream = 11,
		Operator = 12,
	}

	[Flags]
	public enum XRefEntryType
	{
		Free = 0,
		InUse = 1,
		Compressed = 2,
	}

}
