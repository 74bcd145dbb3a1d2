/*
 * Models printer page formats as an immutable value type that holds the size in centimetres, the
 * orientation, the area and the area ratio to A4, and builds instances from loose format names or
 * raw sizes. FromName and TryGetFormatByName strip spelling variants such as a CXP prefix, an LEF
 * suffix or an ISO- prefix. They then check the shared predefined instances, the s_formats size
 * table and the s_alias spelling table. GetFormatSize, IsFormatKnown and GetNameBySize search the
 * same table, and GetNameBySize checks both orientations. The private constructors derive
 * SurfaceA4 through GetSurfaceRatio, which returns fixed ratios for A-series and ANSI names and
 * otherwise divides the area by SURFACE_A4. Equality and hashing look only at Surface, so name and
 * orientation never affect ==.
 */
namespace Renvolia.Watchdoc.PDL
{
	using System;
	using System.Globalization;
	using Renvolia.Serialization;

	/// <summary>Describes a page format for printing</summary>
	/// <remarks>Instances of this structure are immutable, and can thus be safely passed by reference.</remarks>
	[Serializable]
	public struct PageFormat : IEquatable<PageFormat>
	{

		/// <summary>
		/// Area of A4 in cm², 21 × 29.7. It is the divisor for every computed A4 ratio, so a
		/// surface of 1247.4 gives 2.
		/// </summary>
		public const double SURFACE_A4 = 623.6999999999999;
		/// <summary>
		/// Computed surfaces and ratios are rounded to this many decimals with
		/// MidpointRounding.AwayFromZero.
		/// </summary>
		public const int ROUND_DECIMALS = 5;

		// Size in cm
		public readonly double Width;
		public readonly double Height;

		// orientation
		public readonly PageOrientation Orientation;
		/// <summary>
		/// True for Landscape and ReverseLandscape when built from an orientation, and true when
		/// Width &gt; Height when built from explicit sizes.
		/// </summary>
		public readonly bool IsLandscape;

		/// <summary>
		/// Area in cm². Some predefined instances store a hand-given value instead of Width ×
		/// Height.
		/// </summary>
		public readonly double Surface;
		/// <summary>
		/// Area as a multiple of A4, so A3 is 2 and A5 is 0.5. IsLarge compares this value with
		/// LARGE_THRESHOLD.
		/// </summary>
		public readonly double SurfaceA4;
		/// <summary>
		/// Null only for Empty or when a null name is passed to a size-based constructor.
		/// </summary>
		public readonly string Name;

		/// <summary>Default page format</summary>
		public static readonly PageFormat Empty = default(PageFormat);

		#region Constants : ISO 216 ...

		/// <summary>
		/// These use the named surface arguments, which select the five-parameter constructor and
		/// store the values verbatim. The A-series ratios are nominal powers of two, so A1 keeps 8
		/// although 4995.54 / 623.7 is about 8.0095.
		/// </summary>
		public static readonly PageFormat A6 = new PageFormat("A6", 10.5, 14.85, surface: 155.925, surfaceA4: 0.25);
		public static readonly PageFormat A5 = new PageFormat("A5", 14.85, 21.00, surface: 311.85, surfaceA4: 0.5);
		public static readonly PageFormat A4 = new PageFormat("A4", 21.00, 29.7, surface: 623.7, surfaceA4: 1);
		public static readonly PageFormat A3 = new PageFormat("A3", 29.7, 42.00, surface: 1247.4, surfaceA4: 2);
		public static readonly PageFormat A2 = new PageFormat("A2", 42.00, 59.4, surface: 2494.8, surfaceA4: 4);
		public static readonly PageFormat A1 = new PageFormat("A1", 59.4, 84.10, surface: 4995.54, surfaceA4: 8);
		public static readonly PageFormat A0 = new PageFormat("A0", 84.10, 118.9, surface: 9999.49, surfaceA4: 16);

		/// <summary>
		/// Without named arguments the three-parameter constructor is chosen, so the ratio is
		/// computed. For B4, 25 × 35.3 = 882.5 gives 882.5 / 623.7 ≈ 1.41494. Static fields
		/// initialize in textual order, so s_formats is still null here. These lines only work
		/// because positive sizes keep GetSurfaceRatio from falling back to the name lookup.
		/// </summary>
		public static readonly PageFormat B6 = new PageFormat("B6", 12.5, 17.6);
		public static readonly PageFormat B5 = new PageFormat("B5", 17.6, 25.00);
		public static readonly PageFormat B4 = new PageFormat("B4", 25.00, 35.3);
		public static readonly PageFormat B3 = new PageFormat("B3", 35.3, 50.00);
		public static readonly PageFormat B2 = new PageFormat("B2", 50.00, 70.7);
		public static readonly PageFormat B1 = new PageFormat("B1", 70.7, 100.00);
		public static readonly PageFormat B0 = new PageFormat("B0", 100.00, 141.4);

		public static readonly PageFormat C6 = new PageFormat("C6", 11.4, 16.2);
		public static readonly PageFormat C5 = new PageFormat("C5", 16.2, 22.9);
		public static readonly PageFormat C4 = new PageFormat("C4", 22.9, 32.4);
		public static readonly PageFormat C3 = new PageFormat("C3", 32.4, 45.8);
		public static readonly PageFormat C2 = new PageFormat("C2", 45.8, 64.8);
		public static readonly PageFormat C1 = new PageFormat("C1", 64.8, 91.7);
		public static readonly PageFormat C0 = new PageFormat("C0", 91.7, 129.7);

		#endregion

		#region Constants : ANSI ...

		/// <summary>
		/// The ANSI ratios are fixed by hand: Letter is stored as 1 although 603.2246 / 623.7 is
		/// about 0.967.
		/// </summary>
		public static readonly PageFormat Letter = new PageFormat("LETTER", 21.59, 27.94, surface: 603.2246, surfaceA4: 1);
		public static readonly PageFormat Legal = new PageFormat("LEGAL", 21.59, 35.56, surface: 767.7404, surfaceA4: 1.25);
		public static readonly PageFormat Executive = new PageFormat("EXECUTIVE", 18.415, 26.67, surface: 491.12805, surfaceA4: 0.75);
		public static readonly PageFormat Ledger = new PageFormat("LEDGER", 27.94, 43.18, surface: 1206.4492, surfaceA4: 2);
		public static readonly PageFormat Paperback = new PageFormat("PAPERBACK", 20.9, 27.9, surface: 583.11, surfaceA4: 1);

		#endregion

		#region Fixed LandScape size

		/// <summary>
		/// Landscape variants keep the portrait name and surface, so A4L == A4 under the
		/// surface-based equality. Only Width, Height and IsLandscape differ.
		/// </summary>
		public static readonly PageFormat A6L = new PageFormat("A6", 14.85, 10.5, surface: 155.925, surfaceA4: 0.25);
		public static readonly PageFormat A5L = new PageFormat("A5", 21.00, 14.85, surface: 311.85, surfaceA4: 0.5);
		public static readonly PageFormat A4L = new PageFormat("A4", 29.7, 21.00, surface: 623.7, surfaceA4: 1);
		public static readonly PageFormat A3L = new PageFormat("A3", 42.00, 29.7, surface: 1247.4, surfaceA4: 2);
		public static readonly PageFormat A2L = new PageFormat("A2", 59.4, 42.00, surface: 2494.8, surfaceA4: 4);
		public static readonly PageFormat A1L = new PageFormat("A1", 84.10, 59.4, surface: 4995.54, surfaceA4: 8);
		public static readonly PageFormat A0L = new PageFormat("A0", 118.9, 84.10, surface: 9999.49, surfaceA4: 16);

		public static readonly PageFormat B6L = new PageFormat("B6", 17.6, 12.5);
		public static readonly PageFormat B5L = new PageFormat("B5", 25.00, 17.6);
		public static readonly PageFormat B4L = new PageFormat("B4", 35.3, 25.00);
		public static readonly PageFormat B3L = new PageFormat("B3", 50.00, 35.3);
		public static readonly PageFormat B2L = new PageFormat("B2", 70.7, 50.00);
		public static readonly PageFormat B1L = new PageFormat("B1", 100.00, 70.7);
		public static readonly PageFormat B0L = new PageFormat("B0", 141.4, 100.00);

		public static readonly PageFormat C6L = new PageFormat("C6", 16.2, 11.4);
		public static readonly PageFormat C5L = new PageFormat("C5", 22.9, 16.2);
		public static readonly PageFormat C4L = new PageFormat("C4", 32.4, 22.9);
		public static readonly PageFormat C3L = new PageFormat("C3", 45.8, 32.4);
		public static readonly PageFormat C2L = new PageFormat("C2", 64.8, 45.8);
		public static readonly PageFormat C1L = new PageFormat("C1", 91.7, 64.8);
		public static readonly PageFormat C0L = new PageFormat("C0", 129.7, 91.7);

		public static readonly PageFormat LetterL = new PageFormat("LETTER", 27.94, 21.59, surface: 603.2246, surfaceA4: 1);
		public static readonly PageFormat LegalL = new PageFormat("LEGAL", 35.56, 21.59, surface: 767.7404, surfaceA4: 1.25);
		public static readonly PageFormat ExecutiveL = new PageFormat("EXECUTIVE", 26.67, 18.415, surface: 491.12805, surfaceA4: 0.75);
		public static readonly PageFormat LedgerL = new PageFormat("LEDGER", 43.18, 27.94, surface: 1206.4492, surfaceA4: 2);
		public static readonly PageFormat PaperbackL = new PageFormat("PAPERBACK", 27.9, 20.9, surface: 583.11, surfaceA4: 1);

		#endregion

		/// <summary>Return a page format from a well known name</summary>
		public static PageFormat FromName(string name)
		{
			// A null or empty name resolves to the shared A4 instance.
			return FromName(name, PageOrientation.Portrait);
		}

		/// <summary>Return a page format from a well known name</summary>
		public static PageFormat FromName(string name, PageOrientation orientation)
		{
			// common formats
			if (orientation == PageOrientation.Portrait || orientation == PageOrientation.Landscape)
			{
				// Only Portrait and Landscape go through the normalisation below. Any other
				// orientation, such as ReverseLandscape, goes straight to the constructor at the
				// end.
				bool landscape = orientation == PageOrientation.Landscape;

				// The empty check has to come first because name[0] is read below. None of the
				// strip steps can leave an empty string, since each one requires enough length.
				if (String.IsNullOrEmpty(name))
					return landscape ? A4L : A4;

				// CXP xx
				if (name.Length > 3 && name.StartsWith("CXP", StringComparison.Ordinal))
					name = name.Substring(3);

				// xxLEF
				else
				if (name.Length == 5 && name.EndsWith("LEF", StringComparison.Ordinal))
					name = name.Substring(0, 2);

				// xxSEF // short edge feed
				else
				if (name.Length == 5 && name.EndsWith("SEF", StringComparison.Ordinal))
					name = name.Substring(0, 2);

				// ISO-xx
				else
				if (name.Length >= 6 && name.StartsWith("ISO-", StringComparison.Ordinal))
					name = name.Substring(4);

				char c = Char.ToUpperInvariant(name[0]);

				switch (c)
				{
					#region ISO216 ...

					// No DIN mapping exists, so names starting with D fall to the generic
					// constructor at the end.
					case 'D': // DIN xx
					{

						break;
					}

					case 'A':
					{ 
						// "A 4" becomes "A4", and "A4 (210 X 297 MM)" is cut to "A4". Lowercase
						// input still works because c was upper-cased and only the digit at
						// name[1] is compared.
						if (name.Length == 3 && name[1] == ' ') // "A 4"
							name = "A" + name[2].ToString();
						else if (name.Length > 4 && name[2] == ' ' && name[3] == '(') // "A4 (..."
							name = name.Substring(0, 2);

						// Only A0 to A6 map to shared instances. A name such as "A7" falls through
						// to the generic constructor.
						if (name.Length == 2)
						{
							switch (name[1])
							{
								case '6': { return landscape ? A6L : A6; }
								case '5': { return landscape ? A5L : A5; }
								case '4': { return landscape ? A4L : A4; }
								case '3': { return landscape ? A3L : A3; }
								case '2': { return landscape ? A2L : A2; }
								case '1': { return landscape ? A1L : A1; }
								case '0': { return landscape ? A0L : A0; }
							}
						}
						break;
					}
					// Same normalisation and digit dispatch as the A series, returning the
					// predefined B instances.
					case 'B':
					{
						if (name.Length == 3 && name[1] == ' ') // "B 4"
							name = "B" + name[2].ToString();
						else if (name.Length > 4 && name[2] == ' ' && name[3] == '(') // "B4 (..."
							name = name.Substring(0, 2);

						if (name.Length == 2)
						{
							switch (name[1])
							{
								case '6': { return landscape ? B6L : B6; }
								case '5': { return landscape ? B5L : B5; }
								case '4': { return landscape ? B4L : B4; }
								case '3': { return landscape ? B3L : B3; }
								case '2': { return landscape ? B2L : B2; }
								case '1': { return landscape ? B1L : B1; }
								case '0': { return landscape ? B0L : B0; }
							}
						}
						break;
					}
					// Same normalisation and digit dispatch as the A series, returning the
					// predefined C instances.
					case 'C':
					{
						if (name.Length == 3 && name[1] == ' ') // "C 4"
							name = "C" + name[2].ToString();
						else if (name.Length > 4 && name[2] == ' ' && name[3] == '(') // "C4 (..."
							name = name.Substring(0, 2);

						if (name.Length == 2)
						{
							switch (name[1])
							{
								case '6': { return landscape ? C6L : C6; }
								case '5': { return landscape ? C5L : C5; }
								case '4': { return landscape ? C4L : C4; }
								case '3': { return landscape ? C3L : C3; }
								case '2': { return landscape ? C2L : C2; }
								case '1': { return landscape ? C1L : C1; }
								case '0': { return landscape ? C0L : C0; }
							}
						}
						break;
					}
					#endregion

					#region ANSI...

					// Matches the bare name case-insensitively or a name followed by a
					// parenthesised size, so "Letter (8.5\" X 11\")" returns Letter.
					case 'L':
					{
						if (string.Equals(name, NAME_LETTER, StringComparison.OrdinalIgnoreCase))
							return landscape ? LetterL : Letter;

						if (string.Equals(name, NAME_LEGAL, StringComparison.OrdinalIgnoreCase))
							return landscape ? LegalL : Legal;

						if (string.Equals(name, NAME_LEDGER, StringComparison.OrdinalIgnoreCase))
							return landscape ? LedgerL : Ledger;

						if (name.StartsWith("LETTER (", StringComparison.OrdinalIgnoreCase))
							return landscape ? LetterL : Letter;
						if (name.StartsWith("LEGAL (", StringComparison.OrdinalIgnoreCase))
							return landscape ? LegalL : Legal;
						if (name.StartsWith("LEDGER (", StringComparison.OrdinalIgnoreCase))
							return landscape ? LedgerL : Ledger;

						break;
					}
					case 'P':
					{
						if (string.Equals(name, NAME_PAPERBACK, StringComparison.OrdinalIgnoreCase))
							return landscape ? PaperbackL : Paperback;
						if (name.StartsWith("PAPERBACK (", StringComparison.OrdinalIgnoreCase))
							return landscape ? PaperbackL : Paperback;
						break;
					}
					case 'E':
					{
						if (string.Equals(name, NAME_EXECUTIVE, StringComparison.OrdinalIgnoreCase))
							return landscape ? ExecutiveL : Executive;
						if (name.StartsWith("EXECUTIVE (", StringComparison.OrdinalIgnoreCase))
							return landscape ? ExecutiveL : Executive;
						break;
					}
					#endregion
				}

			}

			// The constructor sizes the name through GetFormatSize, and an unknown name keeps its
			// text but gets A4 dimensions. "D4" yields Name "D4", 21 × 29.7, and SurfaceA4 1. A
			// null name only gets here for orientations other than Portrait and Landscape.
			return new PageFormat(name == null ? NAME_A4 : name.ToUpperInvariant(), orientation);
		}

		/// <summary>
		/// The second tuple element is named Length but holds Height.
		/// </summary>
		public (double Width, double Length) Size => (this.Width, this.Height);

		/// <summary>Return the size (in centimeters) associated with a page format</summary>
		public static (double Width, double Length) GetFormatSize(string format)
		{
			// Empty, whitespace and null input all fall back to the portrait A4 size.
			if (String.IsNullOrWhiteSpace(format))
				return A4.Size;

			// most common formats
			switch (format)
			{
				case NAME_A6: return A6.Size;
				case NAME_A5: return A5.Size;
				case NAME_A4: return A4.Size;
				case NAME_A3: return A3.Size;
				case NAME_A2: return A2.Size;
				case NAME_A1: return A1.Size;
				case NAME_A0: return A0.Size;

				case NAME_B6: return B6.Size;
				case NAME_B5: return B5.Size;
				case NAME_B4: return B4.Size;
				case NAME_B3: return B3.Size;
				case NAME_B2: return B2.Size;
				case NAME_B1: return B1.Size;
				case NAME_B0: return B0.Size;

				case NAME_C6: return C6.Size;
				case NAME_C5: return C5.Size;
				case NAME_C4: return C4.Size;
				case NAME_C3: return C3.Size;
				case NAME_C2: return C2.Size;
				case NAME_C1: return C1.Size;
				case NAME_C0: return C0.Size;

				case NAME_LETTER: return Letter.Size;
				case NAME_LEDGER: return Ledger.Size;
				case NAME_LEGAL: return Legal.Size;
				case NAME_EXECUTIVE: return Executive.Size;
				case NAME_PAPERBACK: return Paperback.Size;

			}

			// look-up in standard list
			format = format.ToUpperInvariant();
			// The table is searched linearly and the first entry with the same name wins. The size
			// always comes back in the table's own width/height order.
			foreach (var p in s_formats)
			{
				if (format == p.Name)
					return (p.Width, p.Height);
			}

			// anything else default to A4
			return A4.Size;
		}

		/// <summary>Test whether a format name is well known or not</summary>
		public static bool IsFormatKnown(string format)
		{
			// "CUSTOM" is tested before upper-casing. A lowercase "custom" still ends in false
			// because neither table contains it.
			if (String.IsNullOrEmpty(format) || format == "CUSTOM")
				return false;

			format = format.ToUpperInvariant();

			// most common formats
			switch (format)
			{
				case NAME_A4:
				case NAME_A3:
				case NAME_A2:
				case NAME_A1:
				case NAME_A0:
				case NAME_A5:
				case NAME_A6:
				case NAME_LETTER:
				case NAME_LEDGER:
				case NAME_EXECUTIVE:
				case NAME_LEGAL:
					return true;
			}

			// linear search in the standard list and the aliases

			foreach (var p in s_formats)
			{
				if (format == p.Name)
					return true;
			}

			// Aliases are compared against the upper-cased input, so only all-uppercase alias
			// entries can match here.
			foreach (var p in s_alias)
			{
				if (format == p.Name)
					return true;
			}

			return false;
		}

		/// <summary>Test if a format name is well know or not</summary>
		public static bool TryGetFormatByName(string name, out PageFormat format)
		{
			// Every false return leaves format as Empty.
			format = Empty;

			// never throw on an empty or null format
			if (String.IsNullOrEmpty(name) || name == "CUSTOM")
				return false;

			// Exact, case-sensitive names take a fast path that returns the shared instances.
			// Every other spelling goes through the table search.
			if (name == NAME_A4)
			{
				format = A4;
				return true;
			}
			if (name == NAME_A3)
			{
				format = A3;
				return true;
			}
			if (name == NAME_LETTER)
			{
				format = Letter;
				return true;
			}

			var u = name.ToUpperInvariant();

			// Unlike FromName, there is no SEF stripping here.
			if (u.Length > 3 && u.StartsWith("CXP", StringComparison.Ordinal))
				u = u.Substring(3);
			else if (u.Length == 5 && u.EndsWith("LEF", StringComparison.Ordinal))
				u = u.Substring(0, 2);
			else if (u.Length >= 6 && u.StartsWith("ISO-", StringComparison.Ordinal))
				u = u.Substring(4);

			// known formats (ISO216)
			foreach (var p in s_formats)
			{
				var x = p.Name;
				if (u == x)
				{
					// The original, unstripped name is kept. "ISO-A4" matches the A4 row and
					// yields Name "ISO-A4", 21 × 29.7, with a computed ratio of 1 because 'I' has
					// no fixed case in GetSurfaceRatio.
					format = new PageFormat(name, p.Width, p.Height);
					return true;
				}
			}

			// alias
			foreach (var p in s_alias)
			{
				if (u == p.Name)
				{
					// An alias builds the format from its canonical value, so "A4LEF" produces a
					// format named "A4" in portrait.
					format = new PageFormat(p.Value, PageOrientation.Portrait);
					return true;
				}
			}

			// The name here is non-empty and stripping leaves at least one character, so u[0] can
			// be read.
			if (u[0] == 'P')
			{ // PRODUCT32X76MM
				int p = u.IndexOf('X');
				// p > 1 requires at least one character between 'P' and 'X'. The parsed numbers
				// are inches, converted to centimetres for width and height. -1 is passed with each parse and treated
				// as failure, so either part failing rejects the name.
				if (p > 1)
				{
					double w = StringConverters.ToDouble(u.Substring(1, p - 1), -1d, null);
					double h = StringConverters.ToDouble(u.Substring(p + 1), -1d, null);
					if (w != -1 && h != -1)
					{
						w *= 2.54;
						h *= 2.54;
						// Surface and ratio are passed unrounded to the five-parameter
						// constructor. "P10X20" gives 25.4 × 50.8 cm, 1290.32 cm², ratio ≈ 2.0688,
						// which qualifies as large.
						format = new PageFormat(name, w, h, w * h, (w * h) / SURFACE_A4);
						return true;
					}
				}
			}

			// Not a known format !
			return false;
		}

		/// <summary>Test if a given page format is large enough to qualify as a 'large format' which benefits form large page optimisation</summary>
		public const double LARGE_THRESHOLD = 1.92;

		#region Formats ...

		/// <summary>
		/// These constants are the case-sensitive switch labels used by GetFormatSize,
		/// IsFormatKnown and FromSize.
		/// </summary>
		private const string NAME_A6 = "A6";
		private const string NAME_A5 = "A5";
		private const string NAME_A4 = "A4";
		private const string NAME_A3 = "A3";
		private const string NAME_A2 = "A2";
		private const string NAME_A1 = "A1";
		private const string NAME_A0 = "A0";
		private const string NAME_B6 = "B6";
		private const string NAME_B5 = "B5";
		private const string NAME_B4 = "B4";
		private const string NAME_B3 = "B3";
		private const string NAME_B2 = "B2";
		private const string NAME_B1 = "B1";
		private const string NAME_B0 = "B0";
		private const string NAME_C7 = "C7";
		private const string NAME_C6 = "C6";
		private const string NAME_C5 = "C5";
		private const string NAME_C4 = "C4";
		private const string NAME_C3 = "C3";
		private const string NAME_C2 = "C2";
		private const string NAME_C1 = "C1";
		private const string NAME_C0 = "C0";
		private const string NAME_LETTER = "LETTER";
		private const string NAME_LEDGER = "LEDGER";
		private const string NAME_EXECUTIVE = "EXECUTIVE";
		private const string NAME_LEGAL = "LEGAL";
		private const string NAME_PAPERBACK = "PAPERBACK";

		/// <summary>
		/// Rows are (name, width cm, height cm), mostly in portrait order. Every lookup scans them
		/// in order and stops at the first hit, so row order decides which name wins when sizes
		/// overlap, as with the duplicate "A 4" row after A4.
		/// </summary>
		private static readonly (string Name, double Width, double Height)[] s_formats = new[]
			{ 
				// ISO 216
				("A4",         21, 29.7),
				("A3",         29.7, 42),
				("A2",         42, 59.4),
				("A1",         59.4, 84.1),
				("A0",         84.1, 118.9),

				("A5",         14.85, 21),
				("A6",         10.5, 14.85),

				// ANSI
				("LETTER",     21.59, 27.94),
				("LEGAL",      21.59, 35.56),
				("EXECUTIVE",  18.415, 26.67),
				("LEDGER",     27.94, 43.18),

				// other
				("PAPERBACK",  20.9, 27.9),
				("LDW",        33.0200, 45.7200),
				("QUARTO",     25.4000, 20.3200),
				("POST",       39.37000, 48.895),

				// other series
				("B4", 25, 35.3),
				("B3", 35.3, 50),
				("B2", 50, 70.7),
				("B1", 70.7, 100),
				("B0", 100, 141.4),

				("B5", 17.6, 25),
				("B6", 12.5, 17.6),

				// double page / tabloids
				("A3+", 30.5, 45.7), // 12" x 18" ?
				("A1+", 60.9, 91.4),
				("A0+", 91.4, 129.2),
				("2A0", 118.9, 168.2),
				("4A0", 168.2, 237.8),

				// enveloppes
				("C0", 91.7, 129.7),
				("C1", 64.8, 91.7),
				("C2", 45.8, 64.8),
				("C3", 32.4, 45.8),
				("C4", 22.9, 32.4),
				("C5", 16.2, 22.9),
				("C6", 11.4, 16.2),
				("C7", 8.1, 11.4),

				// US/IN
				("SRA3", 32, 45),
				("FOLIO", 21, 33),
				("P24X108", 60.96, 274.32),// 24 x 108IN
				("P24X48", 60.96, 121.90),// 24 x 48IN
				("P24X60", 60.96, 152.40),// 24 x 60IN
				("P24X72", 60.96, 182.88),// 24 x 72IN
				("P24X84", 60.96, 213.36),// 24 x 84IN
				("P24X96", 60.96, 243.84),// 24 x 96IN
				("P36X108", 94.44, 274.32),// 36 x 108IN
				("P36X60", 94.44, 152.4),// 36 x 60IN
				("P36X72", 94.44, 182.88),// 36 x 72IN
				("P36X84", 94.44, 213.36),// 36 x 84IN
				("P36X96", 94.44, 243.84),// 36 x 96IN
				("STATEMENT", 13.97, 21.59),// 5.5 inch x 8.5 inch
				("TRADEPBK", 15.24, 22.86),// 6    x 9IN
				("ROC16K", 19.685, 27.305),
				("JISEXEC", 21.6, 33), //8.5 x 13

				// china
				("PRC16K184X260", 18.4, 26), // 184 mm × 260 mm
				("PRC8K260X368", 26, 36.8), // 260 mm × 368 mm

				("FLS2", 20.955, 33.020), // 8.25 × 13 in 

				("FLS3", 21.59, 33.02), // 8.5 × 13 in 

				("FLS4", 22, 33),
				
				("85SQ", 21.59, 21.59), // 8.5 x 8.5 in

				("OFICIO", 21.6, 34), //8.5 x 13.4 in

				("ISO216", 7.40, 5.20),

				// other
				("CLOCHE", 30d, 40d),
				("COQUILLE", 44d, 56),
				("SOLEIL", 60d, 80d),
				("UNIVERS", 100d, 113d),
				("P1", 56d, 86d),
				("P2", 43d, 56d),
				("P3", 28d, 43d),
				("P4", 21.5d, 28d),
				("P5", 14d, 21.5d),
				("P6", 10.7d, 14d),

				// japan
				("JB0", 103d, 145.6d),
				("JB1", 72.8d, 103d),
				("JB2", 51.5d, 72.8d),
				("JB3", 36.4d, 51.5d),
				("JB4", 25.7d, 36.4d),
				("JB5", 18.2d, 25.7d),
				("JB6", 12.8d, 18.2d),
				("JB7", 9.100d, 12.8d),
				("JB8", 6.400d, 9.100d),
				("JB9", 4.500d, 6.400d),
				("KIKU4", 22.7, 30.6),
				("KIKU5", 15.1, 22.7),

				("A 4", 21, 29.7),
				("A 3", 29.7, 42)
			};

		/// <summary>
		/// Maps alternate spellings to a canonical name. Each Value should be a name GetFormatSize
		/// can size, or the resulting format gets A4 dimensions.
		/// </summary>
		public static readonly (string Name, string Value)[] s_alias = new[]
			{ 
				("A 4", "A4"), ("A 3", "A3"),
				("A4LEF", "A4"), ("A3LEF", "A3"),

				("8.5x11\"", "LETTER"), ("8.5X14\"", "LEGAL"),

				("CXPA4", "A4"), ("CXPA3", "A3"), 

				("A4 (210 X 297 MM)", "A4"), ("A3 (297 X 420 MM)", "A3"),

				("LETTER (8,5\" X 11\")", "LETTER"), ("LETTER (8.5\" X 11\")", "LETTER"),

				("C21X29.7", "A4"), ("C29.7X42", "A3"), 
			};

		#endregion

		/// <summary>Return the name of a page format given its size. If '0' is specified for the tolerance, a perfect match must be found</summary>
		public static string? GetNameBySize(double width, double height)
		{
			// A zero tolerance demands exact double equality in both dimensions.
			return GetNameBySize(width, height, 0.0);
		}

		/// <summary>Return the name of a page format given its size in centimeters</summary>
		public static string? GetNameBySize(double width, double height, double tolerance)
		{
			// A negative tolerance is clamped to 0, which means an exact match.
			if (tolerance < 0) tolerance = 0;

			// The first row within tolerance wins. With tolerance 0.15, 21.59 × 33.02 matches
			// JISEXEC (21.6 × 33) before the later FLS3 row.
			foreach (var p in s_formats)
			{
				if (Math.Abs(p.Width - width) <= tolerance && Math.Abs(p.Height - height) <= tolerance)
					return p.Name;

				// test rotation
				if (Math.Abs(p.Width - height) <= tolerance && Math.Abs(p.Height - width) <= tolerance)
					return p.Name;
			}

			// unknown
			return null;
		}

		/// <summary>Return the closest known format from a specified size. Note: do nt use this method to correct a page format!</summary>
		public static PageFormat FromSize(double width, double height)
		{
			// Matches within 0.15 cm per side, so 21.1 × 29.6 is named "A4". With no match, a null
			// name makes the overload below invent one.
			return FromSize(GetNameBySize(width, height, 0.15), width, height);
		}

		/// <summary>Return the closest known format from a specified size. Note: do nt use this method to correct a page format!</summary>
		public static PageFormat FromSize(string? format, double width, double height)
		{
			if (format == null)
			{
				// A width that rounds to a whole number of cm gets a cm-based name: 25 × 31
				// becomes "C25X31". Other widths get an inch-based name: 12.7 × 17.78 becomes
				// "P5X7".
				if (Math.Round(width, 1, MidpointRounding.AwayFromZero) * 10d % 10 == 0)
					format = "C" + Math.Round(width, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "X" + Math.Round(height, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
				else
					format = "P" + Math.Round(width / 2.54f, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "X" + Math.Round(height / 2.54f, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
			}
			else
				format = format.ToUpper();

			// Orientation is taken from the dimensions: width greater than height means landscape,
			// and a square counts as portrait.
			var y = new PageFormat(format, width, height);

			// For these names the caller's size is replaced by the shared nominal instance in the
			// matching orientation. B, C and other names keep the given size.
			switch (y.Name)
			{
				case NAME_A4: return y.IsLandscape ? A4L : A4;
				case NAME_A3: return y.IsLandscape ? A3L : A3;
				case NAME_A2: return y.IsLandscape ? A2L : A2;
				case NAME_A1: return y.IsLandscape ? A1L : A1;
				case NAME_A0: return y.IsLandscape ? A0L : A0;
				case NAME_A5: return y.IsLandscape ? A5L : A5;
				case NAME_A6: return y.IsLandscape ? A6L : A6;
				case NAME_LETTER: return y.IsLandscape ? LetterL : Letter;
				case NAME_LEGAL: return y.IsLandscape ? LegalL : Legal;
				case NAME_LEDGER: return y.IsLandscape ? LedgerL : Ledger;
				case NAME_EXECUTIVE: return y.IsLandscape ? ExecutiveL : Executive;
				case NAME_PAPERBACK: return y.IsLandscape ? PaperbackL : Paperback;
			}

			return y;
		}

		/// <summary>Return the surface of a page format</summary>
		public static double GetSurfaceFromName(string format)
		{
			// Unknown names take the A4 size through GetFormatSize, so they give 623.7. "B4" gives
			// 25 × 35.3 = 882.5.
			var size = GetFormatSize(format);
			double width = size.Width;
			double height = size.Length;

			return Math.Round(width * height, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>Return the surface ratio (A4=1) of a page format given its name and surface</summary>
		/// <remarks>Surface should be specified only when the name is null or "CUSTOM"</remarks>
		public static double GetSurfaceRatio(string? name, double surface = 0)
		{
			if (String.IsNullOrEmpty(name) || name == "CUSTOM")
			{
				// Without a usable name only the surface counts: 1247.4 gives 2.0, and a surface
				// of zero or less gives 1.
				return surface > 0 ? Math.Round(surface / SURFACE_A4, ROUND_DECIMALS, MidpointRounding.AwayFromZero) : 1;
			}

			// We handle directly some known cases :
			char c = Char.ToUpper(name[0]);
			// Only name[1], or name[2] after a space, is read. Any name starting with 'A' plus a
			// digit, such as "A4 (210 X 297 MM)" or "A3+", gets that digit's fixed ratio; a second
			// digit, as in "A10", takes the surface.
			if (c == 'A' && name.Length >= 2 && !(name.Length > 2 && Char.IsDigit(name[1]) && Char.IsDigit(name[2])))
			{
				char ss = name[1];
				if (ss == ' ' && name.Length == 3)
					ss = name[2];

				switch (ss)
				{
					case '4': return 1;
					case '3': return 2;
					case '2': return 4;
					case '1': return 8;
					case '0': return 16;
					case '5': return 0.5;
					case '6': return 0.25;
				}
			}

			// ANSI names are matched whole and case-insensitively. Letter returns 1 although its
			// true area ratio is about 0.967.
			if (c == 'L')
			{
				if (string.Equals(NAME_LETTER, name, StringComparison.OrdinalIgnoreCase)) return 1;
				if (string.Equals(NAME_LEDGER, name, StringComparison.OrdinalIgnoreCase)) return 2;
				if (string.Equals(NAME_LEGAL, name, StringComparison.OrdinalIgnoreCase)) return 1.25;
			}
			if (c == 'E')
			{
				if (string.Equals(NAME_EXECUTIVE, name, StringComparison.OrdinalIgnoreCase)) return 0.75;
			}

			if (c == 'P')
			{ // paperback ?
				if (string.Equals(NAME_PAPERBACK, name, StringComparison.OrdinalIgnoreCase)) return 1;
			}

			// default return ratio = surface/SURFACE_A4
			if (surface <= 0)
				surface = GetSurfaceFromName(name);

			// A positive surface wins over the name lookup. Otherwise the name's tabulated size is
			// used, and an unknown name falls back to A4 and yields 1.
			return Math.Round(surface / SURFACE_A4, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// The comparison is inclusive: A3 at 2 is large, while B4 at about 1.415 and Legal at 1.25
		/// are not.
		/// </summary>
		public static bool IsLargeFormat(double surfaceRatio)
		{
			return surfaceRatio >= LARGE_THRESHOLD;
		}

		#region Constructor(s)...

		/// <summary>
		/// Sizes by name exactly like the orientation constructor below, but a true flag always
		/// means Landscape rather than ReverseLandscape.
		/// </summary>
		[Obsolete("Use PageFormat(string, PageOrientation) instead")]
		private PageFormat(string format, bool landscape)
		{
			Name = String.IsNullOrEmpty(format) ? NAME_A4 : format;
			var size = GetFormatSize(format);

			IsLandscape = landscape;
			Orientation = IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;

			if (landscape)
			{
				Width = size.Length;
				Height = size.Width;
			}
			else
			{
				Width = size.Width;
				Height = size.Length;
			}
			Surface   = Math.Round(Width * Height, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
			SurfaceA4 = Math.Round(GetSurfaceRatio(Name, Surface), ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		private PageFormat(string format, PageOrientation orientation)
		{
			Name = String.IsNullOrEmpty(format) ? NAME_A4 : format;
			// The size is looked up from the raw argument, while Name holds "A4" in place of an
			// empty value. Both paths give A4 for null or empty input.
			var size = GetFormatSize(format);

			Orientation = orientation;
			// ReverseLandscape counts as landscape, so the tabulated width and height are swapped
			// for it too.
			IsLandscape = orientation == PageOrientation.Landscape || orientation == PageOrientation.ReverseLandscape;

			if (IsLandscape)
			{
				Width = size.Length;
				Height = size.Width;
			}
			else
			{
				Width = size.Width;
				Height = size.Length;
			}
			Surface = Math.Round(Width * Height, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
			// For A-series and ANSI names GetSurfaceRatio returns the fixed ratio and ignores the
			// computed Surface.
			SurfaceA4 = Math.Round(GetSurfaceRatio(Name, Surface), ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Chosen over the five-parameter overload whenever no surface arguments are named, so
		/// Surface is rounded and the ratio comes from GetSurfaceRatio.
		/// </summary>
		private PageFormat(string? format, double width, double height)
		{
			this.Width = width;
			this.Height = height;
			this.Name = format;

			this.IsLandscape = width > height;
			this.Orientation = this.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;

			this.Surface = Math.Round(this.Width * this.Height, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
			this.SurfaceA4 = Math.Round(GetSurfaceRatio(this.Name, this.Surface), ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Supplied values are stored as given, without rounding. When omitted they are computed,
		/// also unrounded.
		/// </summary>
		private PageFormat(string? format, double width, double height, double? surface = null, double? surfaceA4 = null)
		{
			this.Name = format;
			this.Width = width;
			this.Height = height;

			this.IsLandscape = this.Width > this.Height;
			this.Orientation = this.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;

			this.Surface     = surface ?? (width * height);
			this.SurfaceA4   = surfaceA4 ?? (this.Surface / SURFACE_A4);
		}

		/// <summary>
		/// Rotation keeps Name, Surface and SurfaceA4. Orientation is reset to plain Landscape or
		/// Portrait, so a ReverseLandscape source does not keep that value.
		/// </summary>
		private PageFormat(PageFormat source, bool landscape)
		{
			if (landscape == source.IsLandscape)
			{
				this.Width = source.Width;
				this.Height = source.Height;
			}
			else
			{
				this.Width = source.Height;
				this.Height = source.Width;
			}

			this.IsLandscape = landscape;
			this.Orientation = this.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;

			this.Surface = source.Surface;
			this.SurfaceA4 = source.SurfaceA4;

			this.Name = source.Name;
		}
		#endregion

		/// <summary>
		/// Only the default instance has zero width together with a null name, so Empty reports
		/// true.
		/// </summary>
		public bool IsEmpty => this.Width == 0 && this.Name == null;

		public double InchWidth => this.Width / 2.54;

		public double InchHeight => this.Height / 2.54;

		/// <summary>
		/// 6.4516 is 2.54², the number of cm² in one in².
		/// </summary>
		public double InchSurface => this.Surface / 6.4516;

		public bool IsLarge => IsLargeFormat(this.SurfaceA4);

		/// <summary>
		/// A4 becomes 29.7 × 21 with the same surface, so the result still equals the source under
		/// ==.
		/// </summary>
		public PageFormat SwitchOrientation()
		{
			return new PageFormat(this, !IsLandscape);
		}

		public override string ToString()
		{
			// The doubles are formatted with the current culture, so the decimal separator can
			// vary.
			return this.Name + " (" + this.Width + "x" + this.Height + ")";
		}

		/// <summary>
		/// Any two formats with the same surface are equal, whatever their names or orientation.
		/// </summary>
		public bool Equals(PageFormat obj) => this.Surface == obj.Surface;

		public override bool Equals(object? obj)
		{
			if (obj == null) return false;
			if (!(obj is PageFormat)) return false;
			var f = (PageFormat)obj;
			return this.Surface == f.Surface;
		}

		public override int GetHashCode()
		{
			// Equal surfaces give equal hashes, which keeps hashing consistent with Equals. A4
			// hashes to 62370.
			return (int)(Surface * 100);
		}

		/// <summary>
		/// Uses the same surface-only rule as Equals.
		/// </summary>
		public static bool operator ==(PageFormat a, PageFormat b) => a.Surface == b.Surface;

		public static bool operator !=(PageFormat a, PageFormat b) => a.Surface != b.Surface;

	}

}
