namespace Renvolia.Watchdoc.PDL
{
	using System;
	using System.Globalization;
	using Renvolia.Serialization;

	/// <summary>Format de papier, standard ou non</summary>
	/// <remarks>
	/// <para>Contient les dimensions, l'orientation et la surface en format. Pour les formats standards, seul le nom est stocké.</para>
	/// </remarks>
	[Serializable]
	public readonly struct PaperFormat : IEquatable<PaperFormat>
	{

		/// <summary>
		/// Area of an A4 sheet in cm² (21 × 29.7) and the divisor for every A4 ratio: 1247.4
		/// divided by it rounds to 2.0 for A3.
		/// </summary>
		public const double SURFACE_A4 = 623.6999999999999;
		public const int ROUND_DECIMALS = 5;
		/// <summary>
		/// Ratios at or above this are large formats, i.e. from about 1197.5 cm² up. A3 and LEDGER
		/// (2.0) qualify; LEGAL (1.25) and B4 (about 1.41) do not.
		/// </summary>
		public const double LARGE_THRESHOLD = 1.92;

		private const string NAME_A4 = "A4";
		private const string NAME_A3 = "A3";
		private const string NAME_A2 = "A2";
		private const string NAME_A1 = "A1";
		private const string NAME_A0 = "A0";
		private const string NAME_LETTER = "LETTER";
		private const string NAME_LEDGER = "LEDGER";
		private const string NAME_EXECUTIVE = "EXECUTIVE";
		private const string NAME_LEGAL = "LEGAL";
		private const string NAME_PAPERBACK = "PAPERBACK";

		#region Public Fields...

		/// <summary>Largeur</summary>
		public readonly double Width;
		/// <summary>Hauteur</summary>
		public readonly double Height;
		/// <summary>Orientation du format</summary>
		public readonly PageOrientation Orientation;
		/// <summary>Flag indiquant si le format est en mode paysage (true) ou en mode portrait (false). Correspond au champ Orientation.</summary>
		public readonly bool IsLandscape;
		/// <summary>Surface du papier, en cm2</summary>
		public readonly double Surface;
		/// <summary>Surface du papier, normalisé par rapport au format A4 (un A3 == 2, un A5 == 0.5, etc...)</summary>
		public readonly double SurfaceA4;
		/// <summary>Nom du format du papier</summary>
		public readonly string Name;

		/// <summary>Format vide</summary>
		public static readonly PaperFormat Empty = default(PaperFormat);

		#endregion

		/// <summary>
		/// Even entries are the accepted spellings, odd entries the standard name each maps to;
		/// lookups compare the upper-cased input against the even entries. This table and s_formats
		/// below must stay declared above the predefined formats: static fields initialise in text
		/// order, and the predefined formats built by name read s_formats through GetFormatSize.
		/// </summary>
		private static readonly string[] s_alias = new string[] {
			"A 4", "A4",
			"A 3", "A3",
			"A4LEF", "A4",
			"A3LEF", "A3",
			"8.5x11\"", "LETTER",
			"8.5X14\"", "LEGAL",
			"CXPA4", "A4",
			"CXPA3", "A3",
			"A4 (210 X 297 MM)", "A4",
			"A3 (297 X 420 MM)", "A3",
			"LETTER (8,5\" X 11\")", "LETTER",
			"LETTER (8.5\" X 11\")", "LETTER",
		};

		//NOTE: ne pas changer l'ordre, sinon ça va péter autre part!
		static readonly object[] s_formats = new object[] {
			// Format,	X Taille,		Y Taille
			//--------+---------------+-------------
			"A4",		21.0,			29.7,
			"A3",		29.7,			42.0,
			"A2",		42.0,			59.4,
			"A1",		59.4,			84.1,
			"A0",		84.1,			118.9,
			"A5",		14.85,			21.0,
			"A6",		10.5,			14.85,
			"LETTER",	21.59,			27.94,
			"LEGAL",	21.59,			35.56,
			"EXECUTIVE",18.415,			26.67,
			"LEDGER",	27.94,			43.18,
			"QUARTO",	25.4,			20.32,
			"POST",		39.37,			48.895,
			"B4",		25.0,			35.3,
			"B3",		35.3,			50.0,
			"B2",		50.0,			70.7,
			"B1",		70.7,			100.0,
			"B0",		100.0,			141.4,
			"B5",		17.6,			25.0,
			"B6",		12.5,			17.6,
			"A3+",		30.5,			45.7,
			"C0",		129.7,			91.7,
			"C1",		91.7,			64.8,
			"C2",		64.8,			45.8,
			"C3",		45.8,			32.4,
			"C4",		32.4,			22.9,
			"C5",		22.9,			16.2,
			"C6",		16.2,			11.4,
			"C7",		11.4,			8.1,
			"SRA3",		32.0,			45.0,
			"FOLIO",	21.0,			33.0,
			"P24X108",	60.96,			274.32,
			"P24X48",	60.96,			121.9,
			"P24X60",	60.96,			152.4,
			"P24X72",	60.96,			182.88,
			"P24X84",	60.96,			213.36,
			"P24X96",	60.96,			243.84,
			"P36X108",	94.44,			274.32,
			"P36X60",	94.44,			152.4,
			"P36X72",	94.44,			182.88,
			"P36X84",	94.44,			213.36,
			"P36X96",	94.44,			243.84,
			"STATEMENT",13.97,			21.59,
			"PAPERBACK",20.9,			27.9,
			"TRADEPBK",	15.24,			22.86,
			"ROC16K",	19.685,			27.305,
			"JISEXEC",	21.6,			33.0,
			"A 4",		21.0,			29.7,
			"A 3",		29.7,			42.0
		};

		#region Constructors...

		/// <summary>Construit un format de papier avec des dimensions et une surface déjà calculées</summary>
		/// <param name="format">Nom du format</param>
		/// <param name="width">Largeur physique du papier</param>
		/// <param name="height">Hauteur physique du papier</param>
		/// <param name="surface">Surface du papier</param>
		/// <param name="surfaceA4">Surface du papier, normalisée par rapport au format A4</param>
		private PaperFormat(string format, double width, double height, double surface, double surfaceA4)
		{
			// The predefined A-series formats use this constructor so that their surface and ratio
			// are exact figures (A1: 4995.54 cm², 8.0) rather than a computed quotient.
			// Orientation follows the dimensions, and a square sheet counts as portrait.
			Name = format;
			Width = width;
			Height = height;
			IsLandscape = Width > Height;
			Orientation = IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;
			Surface = surface;
			SurfaceA4 = surfaceA4;
		}

		/// <summary>Construit un format de papier standard par son nom (A4, A3, LETTER, etc...) et son orientation</summary>
		/// <param name="format">Nom du format. Si vide ou invalide, la valeur "A4" sera utilisé</param>
		/// <param name="orientation">Orientation du format de papier</param>
		private PaperFormat(string format, PageOrientation orientation)
		{
			// An empty name becomes "A4". GetFormatSize also falls back to the A4 size for any
			// name missing from s_formats, so an unknown name keeps its text but gets A4
			// dimensions.
			Name = string.IsNullOrEmpty(format) ? NAME_A4 : format;
			var size = GetFormatSize(format);

			Orientation = orientation;
			// Both landscape variants swap the listed width and height; every other orientation
			// takes them as listed.
			IsLandscape = orientation == PageOrientation.Landscape || orientation == PageOrientation.ReverseLandscape;
			if (IsLandscape)
			{
				Width = size[1];
				Height = size[0];
			}
			else
			{
				Width = size[0];
				Height = size[1];
			}
			Surface = System.Math.Round(Width * Height, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
			// The ratio is looked up by name first, so a standard name gets its fixed ratio (LEGAL
			// 1.25) rather than Surface / SURFACE_A4.
			SurfaceA4 = System.Math.Round(GetSurfaceRatio(Name, Surface), ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>Construit un format de papier custom avec une hauteur et une largeur</summary>
		/// <param name="format">Nom du format, ou null</param>
		/// <param name="width">Largeur physique du papier, en centimètres</param>
		/// <param name="height">Hauteur physique du papier, en centimètres</param>
		private PaperFormat(string format, double width, double height)
		{
			Width = width;
			Height = height;
			Name = format;
			IsLandscape = width > height;
			Orientation = IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;
			Surface = System.Math.Round(Width * Height, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
			// A null or "CUSTOM" name takes the ratio from the rounded area, e.g. 30 × 40 = 1200
			// cm² → 1.92400, which is just large.
			SurfaceA4 = System.Math.Round(GetSurfaceRatio(Name, Surface), ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>Construit un format de papier custom à partir d'un format existant, avec une orientation différente</summary>
		/// <param name="source">Source</param>
		/// <param name="landscape">Orientation paysage (Vrai) ou portrait (Faux)</param>
		private PaperFormat(PaperFormat source, bool landscape)
		{
			// Dimensions swap only when the orientation actually changes. Surface, ratio and name
			// carry over unchanged, since area does not depend on orientation.
			if (landscape != source.IsLandscape)
			{
				Width = source.Height;
				Height = source.Width;
			}
			else
			{
				Width = source.Width;
				Height = source.Height;
			}
			IsLandscape = landscape;
			Orientation = IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;
			Surface = source.Surface;
			SurfaceA4 = source.SurfaceA4;
			Name = source.Name;
		}

		#endregion

		#region Static Methods...

		/// <summary>Construit un format de papier correspondant à un nom OU une taille. Si aucun format ne correspond, un format PXxPY est générée.</summary>
		/// <param name="name">Nom du format de papier</param>
		/// <returns>Instance du format de papier</returns>
		public static PaperFormat FromName(string name)
		{
			return FromName(name, PageOrientation.Portrait);
		}

		/// <summary>Construit un format de papier correspondant à un nom OU une taille. Si aucun format ne correspond, un format PXxPY est générée.</summary>
		/// <param name="name">Nom du format de papier</param>
		/// <param name="landscape">Orientation paysage ou portrait</param>
		/// <returns>Instance du format de papier</returns>
		[Obsolete("Use FromName(String, PageOrientation) instead")]
		public static PaperFormat FromName(string name, bool landscape)
		{
			return FromName(name, landscape ? PageOrientation.Landscape : PageOrientation.Portrait);
		}

		/// <summary>Construit un format de papier correspondant à un nom OU une taille. Si aucun format ne correspond, un format PXxPY est générée.</summary>
		/// <param name="name">Nom du format de papier</param>
		/// <param name="orientation">Orientation du format de papier</param>
		/// <returns>Instance du format de papier</returns>
		public static PaperFormat FromName(string name, PageOrientation orientation)
		{
			bool landscape = (orientation == PageOrientation.Landscape);

			// Only Portrait and Landscape go through the name clean-up and can return a predefined
			// instance. Any other orientation, ReverseLandscape included, builds a new format
			// straight from the upper-cased name.
			switch(orientation)
			{
				case PageOrientation.Portrait:
				case PageOrientation.Landscape:
				{
					// A4, etc...

					if (string.IsNullOrEmpty(name))
					{ // GC free
						return landscape ? PaperFormat.A4L : PaperFormat.A4;
					}
					else if (name.Length > 3 && name.StartsWith("CXP", StringComparison.Ordinal))
					{ // PXP Texte
						// At most one prefix or suffix rule applies per name, e.g. "CXPA4" → "A4",
						// "A3SEF" → "A3", "ISO-A2" → "A2". The length checks leave at least one
						// character for the tests below.
						name = name.Substring(3);
					}
					else if (name.Length == 5 && name.EndsWith("LEF", StringComparison.Ordinal))
					{ // A4LEF
						name = name.Substring(0, 2);
					}
					else if (name.Length == 5 && name.EndsWith("SEF", StringComparison.Ordinal))
					{ // A4SEF
						name = name.Substring(0, 2);
					}
					else if (name.Length >= 6 && name.StartsWith("ISO-", StringComparison.Ordinal))
					{ // ISO-A2
						name = name.Substring(4);
					}

					// This test is case-sensitive. A lower-case "a4" skips the A-series shortcut
					// and reaches the generic constructor, which upper-cases it.
					if (name[0] == 'A')
					{
						if (name.Length == 3 && name[1] == ' ')
						{ // A 4
							name = "A" + name[2];
						}
						else if (name.Length > 4 && name[2] == ' ' && name[3] == '(')
						{ // A4 (210xxx)
							name = name.Substring(0, 2);
						}

						// Only A0 to A6 have predefined instances; any other two-character A name
						// falls through to the generic constructor.
						if (name.Length == 2)
						{
							char c2 = name[1];
							switch (c2)
							{
								case '6': return landscape ? PaperFormat.A6L : PaperFormat.A6;
								case '5': return landscape ? PaperFormat.A5L : PaperFormat.A5;
								case '4': return landscape ? PaperFormat.A4L : PaperFormat.A4;
								case '3': return landscape ? PaperFormat.A3L : PaperFormat.A3;
								case '2': return landscape ? PaperFormat.A2L : PaperFormat.A2;
								case '1': return landscape ? PaperFormat.A1L : PaperFormat.A1;
								case '0': return landscape ? PaperFormat.A0L : PaperFormat.A0;
							}
						}
					}
					else if (name[0] == 'L' || name[0] == 'l')
					{ // LETTER, LEDGER, LEGAL
						if (string.Equals(name, NAME_LETTER, StringComparison.OrdinalIgnoreCase))
						{
							return landscape ? PaperFormat.LetterL : PaperFormat.Letter;
						}
						else if (string.Equals(name, NAME_LEGAL, StringComparison.OrdinalIgnoreCase))
						{
							return landscape ? PaperFormat.LegalL : PaperFormat.Legal;
						}
						else if (string.Equals(name, NAME_LEDGER, StringComparison.OrdinalIgnoreCase))
						{
							return landscape ? PaperFormat.LedgerL : PaperFormat.Ledger;
						}
						else if (name.StartsWith("LETTER (", StringComparison.OrdinalIgnoreCase))
						{
							return landscape ? PaperFormat.LetterL : PaperFormat.Letter;
						}
					}
					else if (name[0] == 'P' || name[0] == 'p')
					{ // PAPERBACK
						if (string.Equals(name, NAME_PAPERBACK, StringComparison.OrdinalIgnoreCase))
						{
							return landscape ? PaperFormat.PaperbackL : PaperFormat.Paperback;
						}
					}
					break;
				}
			}

			// Reached for unmatched names and for orientations outside the switch. A null name can
			// only arrive by the second path, and it becomes "A4".
			return new PaperFormat(name?.ToUpperInvariant() ?? NAME_A4, orientation);
		}

		/// <summary>Récupère la largeur et la hauteur (en cm) d'un format de papier standard</summary>
		/// <param name="format">Nom du format (dans les constantes. Si vide, utilise A4</param>
		/// <returns>Tableau contenant deux valeur: [0] largeur et [1] hauteur du papier. </returns>
		public static double[] GetFormatSize(string format)
		{
			// A new array is made on each call, so callers may change it. Empty and unknown names
			// get the A4 size.
			var size = new double[2] { 21, 29.7 };

			if (string.IsNullOrEmpty(format)) return size;

			if (format == NAME_A4)
			{
				return size;
			}

			int maxIdx = s_formats.Length;
			format = format.ToUpper();

			for (int i = 0; i < maxIdx; i += 3)
			{
				if (format == s_formats[i] as string)
				{
					// Each size is unboxed with a cast to double, so every width and height in
					// s_formats must be written as a double literal (100.0, not 100); an int there
					// would throw InvalidCastException.
					size[0] = (double)s_formats[i + 1];
					size[1] = (double)s_formats[i + 2];
					return size;
				}
			}
			return size;
		}

		/// <summary>Vérifie si un Nom de format est connu</summary>
		public static bool IsFormatKnown(string format)
		{
			// Unlike TryGetFormatByName, no prefix or suffix is stripped here, so "ISO-A2" is
			// unknown.
			if (string.IsNullOrEmpty(format) || format == "CUSTOM")
			{
				return false;
			}
			if (format ==  NAME_A4)
			{
				return true;
			}

			if (format == NAME_A3)
			{
				return true;
			}

			if (format == NAME_LETTER)
			{
				return true;
			}

			int max = s_formats.Length;
			format = format.ToUpper();
			for (int i = 0; i < max; i += 3)
			{
				if (format == s_formats[i] as string)
				{
					return true;
				}
			}
			for (int i = 0; i < s_alias.Length; i += 2)
			{
				if (format == s_alias[i])
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>Retourne le format de papier par son nom</summary>
		public static bool TryGetFormatByName(string name, out PaperFormat format)
		{
			// Set first so that every false return leaves Empty in the out value.
			format = Empty;
			if (string.IsNullOrEmpty(name) || name == "CUSTOM")
			{
				return false;
			}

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

			string strFormat = name.ToUpper();
			if (strFormat.Length > 3 && strFormat.StartsWith("CXP", StringComparison.Ordinal))
			{	// Format PXP
				strFormat = strFormat.Substring(3);
			}
			else if (strFormat.Length == 5 && strFormat.EndsWith("LEF", StringComparison.Ordinal))
			{	// A4LEF
				strFormat = strFormat.Substring(0, 2);
			}
			else if (strFormat.Length >= 6 && strFormat.StartsWith("ISO-", StringComparison.Ordinal))
			{	// ISO-A2
				strFormat = strFormat.Substring(4);
			}

			int max = s_formats.Length;
			for (int i = 0; i < max; i += 3)
			{
				var s = s_formats[i] as string;
				if (strFormat == s)
				{
					// Keeps the caller's original spelling as Name, with the dimensions as listed
					// in the table. The ratio then follows that spelling: "cxpa3" gives 29.7 × 42
					// and a ratio of 2.0 from the area, because the name starts with 'C'.
					format = new PaperFormat(
						name,
						(double)s_formats[i + 1],
						(double)s_formats[i + 2]);
					return true;
				}
			}
			// Aliases are tried only after the table, and they always yield portrait.
			for (int i = 0; i < s_alias.Length; i += 2)
			{
				if (strFormat == s_alias[i])
				{
					format = new PaperFormat(s_alias[i + 1], PageOrientation.Portrait);
					return true;
				}
			}
			// Last resort for names like "P24X36". The text between 'P' and 'X' becomes the width
			// and the text after 'X' the height, in inches, converted to centimetres. x > 1 requires at least one
			// character before 'X', and a result of -1.0, the fallback passed in, rejects the
			// name.
			if (strFormat[0] == 'P')
			{
				int x = strFormat.IndexOf('X');
				if (x > 1)
				{
					var width = StringConverters.ToDouble(strFormat.Substring(1, x - 1), -1.0);
					var height = StringConverters.ToDouble(strFormat.Substring(x + 1), -1.0);
					if (width != -1.0 && height != -1.0)
					{
						width *= 2.54;
						height *= 2.54;
						// Surface and ratio are not rounded here, unlike in the other
						// constructors.
						format = new PaperFormat(name, width, height, width * height, width * height / PaperFormat.SURFACE_A4);
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Retourne le format de papier correspondant à une taille exacte, ou null si aucun format standard ne correspond
		/// </summary>
		/// <param name="width">Largeur du papier</param>
		/// <param name="height">Hauteur du papier</param>
		public static string GetNameBySize(double width, double height)
		{
			return GetNameBySize(width, height, 0.0);
		}

		/// <summary>
		/// Retourne le format de papier correspondant à une taille exacte, ou null si aucun format standard ne correspond
		/// </summary>
		/// <param name="width">Largeur du papier</param>
		/// <param name="height">Hauteur du papier</param>
		/// <param name="tolerance">Tolérance de correspondance</param>
		public static string GetNameBySize(double width, double height, double tolerance)
		{
			// A negative tolerance is treated as zero, meaning an exact match.
			if (tolerance < 0) tolerance = 0;

			int maxIdx = s_formats.Length;
			// Rows are tried in table order and the first one within tolerance wins, so an earlier
			// row hides a later one of the same size; the trailing "A 4" and "A 3" rows are never
			// returned here. Both orientations are tried, so a row listed landscape still matches
			// portrait input.
			for (int i = 0; i < maxIdx; i += 3)
			{
				double x = (double)s_formats[i + 1];
				double y = (double)s_formats[i + 2];

				if (System.Math.Abs(x - width) <= tolerance && System.Math.Abs(y - height) <= tolerance)
				{
					return s_formats[i] as string;
				}
				if (System.Math.Abs(x - height) <= tolerance && System.Math.Abs(y - width) <= tolerance)
				{
					return s_formats[i] as string;
				}
			}
			return null;
		}

		/// <summary>Retourne le format de papier correspondant à une taille, ou un format custom si aucun format standard ne correspond</summary>
		/// <param name="width">Largeur du papier</param>
		/// <param name="height">Hauteur du papier</param>
		public static PaperFormat FromSize(double width, double height)
		{
			// Matches within 0.15 cm on each side, in either orientation.
			return FromSize(GetNameBySize(width, height, 0.15), width, height);
		}

		/// <summary>Retourne le format de papier correspondant à une taille, ou un format custom si aucun format standard ne correspond</summary>
		/// <param name="format">Format demandé, ou null</param>
		/// <param name="width">Largeur du papier</param>
		/// <param name="height">Hauteur du papier</param>
		public static PaperFormat FromSize(string format, double width, double height)
		{
			if (format == null)
			{
				// Only the width decides the unit of the generated name. A width that is whole
				// once rounded to one decimal gives a centimetre name, e.g. 30.0 × 40.0 →
				// "C30X40". Otherwise the name uses inches to one decimal, e.g. 30.48 × 45.72 →
				// "P12X18".
				if ((System.Math.Round(width, 1, MidpointRounding.AwayFromZero)*10) % 10 == 0)
				{
					format = "C" +
						(System.Math.Round(width, 1, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) +
						"X" +
						(System.Math.Round(height, 1, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
				}
				else
				{
					format = "P" +
						(System.Math.Round(width / 2.54f, 1, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) +
						"X" +
						(System.Math.Round(height / 2.54f, 1, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
				}
			}
			else
			{
				// A given name is only upper-cased, not checked against the table.
				format = format.ToUpper();
			}
			// A standard name is swapped for the predefined instance in the measured orientation,
			// and the measured size is dropped: 29.75 × 21.05, matched as A4, returns A4L at
			// exactly 29.7 × 21. Any other name keeps the measured dimensions.
			var pf = new PaperFormat(format, width, height);
			if (pf.Name == NAME_A4)
			{
				return pf.IsLandscape ? PaperFormat.A4L : PaperFormat.A4;
			}
			else if (pf.Name == NAME_A3)
			{
				return pf.IsLandscape ? PaperFormat.A3L : PaperFormat.A3;
			}
			else if (pf.Name == NAME_A2)
			{
				return pf.IsLandscape ? PaperFormat.A2L : PaperFormat.A2;
			}
			else if (pf.Name == NAME_A1)
			{
				return pf.IsLandscape ? PaperFormat.A1L : PaperFormat.A1;
			}
			else if (pf.Name == NAME_A0)
			{
				return pf.IsLandscape ? PaperFormat.A0L : PaperFormat.A0;
			}
			else if (pf.Name == NAME_LETTER)
			{
				return pf.IsLandscape ? PaperFormat.LetterL : PaperFormat.Letter;
			}
			else if (pf.Name == NAME_LEGAL)
			{
				return pf.IsLandscape ? PaperFormat.LegalL : PaperFormat.Legal;
			}
			else if (pf.Name == NAME_LEDGER)
			{
				return pf.IsLandscape ? PaperFormat.LedgerL : PaperFormat.Ledger;
			}
			else if (pf.Name == NAME_EXECUTIVE)
			{
				return pf.IsLandscape ? PaperFormat.ExecutiveL : PaperFormat.Executive;
			}
			else if (pf.Name == NAME_PAPERBACK)
			{
				return pf.IsLandscape ? PaperFormat.PaperbackL : PaperFormat.Paperback;
			}
			else if (pf.Name == "A5")
			{
				return pf.IsLandscape ? PaperFormat.A5L : PaperFormat.A5;
			}
			else if (pf.Name == "A6")
			{
				return pf.IsLandscape ? PaperFormat.A6L : PaperFormat.A6;
			}
			return pf;
		}

		public static double GetSurfaceFromName(string format)
		{
			var size = GetFormatSize(format);
			// Unknown names give the A4 area.
			return System.Math.Round(size[0] * size[1], ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>Retourne le ratio entre le format d'un papier donné et le A4 correspondant</summary>
		public static double GetSurfaceRatio(string name, double surface = 0)
		{
			if (string.IsNullOrEmpty(name) || name == "CUSTOM")
			{
				// With no usable name, a missing or non-positive surface counts as one A4 sheet.
				return (surface > 0) ? System.Math.Round(surface / SURFACE_A4, ROUND_DECIMALS, MidpointRounding.AwayFromZero) : 1.0d;
			}

			// Known names get fixed ratios, not their measured area. LETTER counts as 1.0 although
			// 21.59 × 27.94 = 603.2246 cm² is about 0.967 of an A4, and LEDGER counts as 2.0,
			// which makes it large. Only the character after 'A' is read (the third one for "A
			// 4"), so "A3+" also counts as 2.0; a second digit, as in "A10", takes the surface.
			char c = char.ToUpper(name[0]);

			if (c == 'A' && name.Length >= 2 && !(name.Length > 2 && char.IsDigit(name[1]) && char.IsDigit(name[2])))
			{
				char n = name[1];
				if (n == ' ' && name.Length == 3)
				{
					n = name[2];
				}

				if (n == '4') return 1.0;
				if (n == '3') return 2.0;
				if (n == '2') return 4.0;
				if (n == '1') return 8.0;
				if (n == '0') return 16.0;
				if (n == '5') return 0.5;
				if (n == '6') return 0.25;
			}
			else if (c == 'L')
			{
				if (string.Equals(NAME_LETTER, name, StringComparison.OrdinalIgnoreCase))
				{
					return 1.0;
				}

				if (string.Equals(NAME_LEDGER, name, StringComparison.OrdinalIgnoreCase))
				{
					return 2.0;
				}

				if (string.Equals(NAME_LEGAL, name, StringComparison.OrdinalIgnoreCase))
				{
					return 1.25;
				}
			}
			else if (c == 'E')
			{
				if (string.Equals(NAME_EXECUTIVE, name, StringComparison.OrdinalIgnoreCase))
				{
					return 0.75;
				}
			}
			else if (c == 'P')
			{
				if (string.Equals(NAME_PAPERBACK, name, StringComparison.OrdinalIgnoreCase))
				{
					return 1.0;
				}
			}

			// Names with no fixed ratio use the given surface, or else the table area for the
			// name, which is the A4 area when the name is unknown. Example: B4 → 25 × 35.3 = 882.5
			// cm², ratio 1.41494.
			if (surface <= 0)
			{
				surface = GetSurfaceFromName(name);
			}

			return System.Math.Round(surface / SURFACE_A4, ROUND_DECIMALS, MidpointRounding.AwayFromZero);
		}

		/// <summary>Retourne true si ce format de papier est considéré comme GRAND FORMAT (>= A3)</summary>
		public static bool IsLargeFormat(double surfaceRatio)
		{
			return surfaceRatio >= LARGE_THRESHOLD;
		}

		/// <summary>
		/// Résumé du format sous forme de texte
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// The numbers are formatted with the current culture, so the decimal separator may be
			// a comma.
			return Name + " (" + Width.ToString() + "x" + Height.ToString() + ")";
		}

		#region Predefined Formats...

		/// <summary>Format d'instance A6</summary>
		public static readonly PaperFormat A6 = new PaperFormat("A6", 10.5, 14.85, 155.925, 0.25);
		/// <summary>Format international A5 = 148 x 210 mm</summary>
		public static readonly PaperFormat A5 = new PaperFormat("A5", 14.85, 21.0, 311.85, 0.5);
		/// <summary>Format international A4 = 210 x 297 mm</summary>
		public static readonly PaperFormat A4 = new PaperFormat(NAME_A4, 21.0, 29.7, 623.7, 1.0);
		/// <summary>Format international A3 = 297 x 420 mm</summary>
		public static readonly PaperFormat A3 = new PaperFormat(NAME_A3, 29.7, 42.0, 1247.4, 2.0);
		/// <summary>Format international A2 = 420 x 594 mm</summary>
		public static readonly PaperFormat A2 = new PaperFormat(NAME_A2, 42.0, 59.4, 2494.8, 4.0);
		/// <summary>Format international A1 = 594 x 841 mm</summary>
		public static readonly PaperFormat A1 = new PaperFormat(NAME_A1, 59.4, 84.1, 4995.54, 8.0);
		/// <summary>Format international A0 = 841 x 1189 mm</summary>
		public static readonly PaperFormat A0 = new PaperFormat(NAME_A0, 84.1, 118.9, 9999.49, 16.0);
		/// <summary>Format international B4</summary>
		public static readonly PaperFormat B4 = new PaperFormat("B4", PageOrientation.Portrait);
		/// <summary>Format international B5</summary>
		public static readonly PaperFormat B5 = new PaperFormat("B5", PageOrientation.Portrait);
		/// <summary>Format international B6</summary>
		public static readonly PaperFormat B6 = new PaperFormat("B6", PageOrientation.Portrait);
		/// <summary>Format d'instance C5</summary>
		public static readonly PaperFormat C5 = new PaperFormat("C5", PageOrientation.Portrait);
		/// <summary>Format d'instance C6</summary>
		public static readonly PaperFormat C6 = new PaperFormat("C6", PageOrientation.Portrait);
		/// <summary>Format US LETTER (8.5x11in)</summary>
		public static readonly PaperFormat Letter = new PaperFormat(NAME_LETTER, PageOrientation.Portrait);
		/// <summary>Format US LEGAL (8.5x14in)</summary>
		public static readonly PaperFormat Legal = new PaperFormat(NAME_LEGAL, PageOrientation.Portrait);
		/// <summary>Format US EXECUTIVE (7.25x10inc)</summary>
		public static readonly PaperFormat Executive = new PaperFormat(NAME_EXECUTIVE, PageOrientation.Portrait);
		/// <summary>Format US LEDGER (11x17in)</summary>
		public static readonly PaperFormat Ledger = new PaperFormat(NAME_LEDGER, PageOrientation.Portrait);
		/// <summary>Format US PAPERBACK (8.23x10.98in)</summary>
		public static readonly PaperFormat Paperback = new PaperFormat(NAME_PAPERBACK, PageOrientation.Portrait);
		/// <summary>Format US TRADE PAPBERBACK (6x9in)</summary>
		public static readonly PaperFormat TradePaperback = new PaperFormat("TRADEPBK", PageOrientation.Portrait);
		/// <summary>Format US COMMERCIAL (4.125 x 9.5in)</summary>
		public static readonly PaperFormat Com10 = new PaperFormat("COMMERCIAL10", 10.4775, 24.13);
		/// <summary>Format d'instance C4</summary>
		public static readonly PaperFormat C4 = new PaperFormat("C4", 22.9, 32.4);
		/// <summary>Format d'instance A10</summary>
		public static readonly PaperFormat A10 = new PaperFormat("A10", 2.6, 3.7);
		/// <summary>Format d'instance A7</summary>
		public static readonly PaperFormat A7 = new PaperFormat("A7", 7.4, 10.5);
		/// <summary>Format d'instance A8</summary>
		public static readonly PaperFormat A8 = new PaperFormat("A8", 5.2, 7.4);
		/// <summary>Format d'instance A9</summary>
		public static readonly PaperFormat A9 = new PaperFormat("A9", 3.7, 5.2);
		/// <summary>Format d'instance B0</summary>
		public static readonly PaperFormat B0 = new PaperFormat("B0", 100, 141.4);
		/// <summary>Format d'instance B1</summary>
		public static readonly PaperFormat B1 = new PaperFormat("B1", 70.7, 100);
		/// <summary>Format d'instance B2</summary>
		public static readonly PaperFormat B2 = new PaperFormat("B2", 50, 70.7);
		/// <summary>Format d'instance B3</summary>
		public static readonly PaperFormat B3 = new PaperFormat("B3", 35.3, 50);
		/// <summary>Format d'instance B7</summary>
		public static readonly PaperFormat B7 = new PaperFormat("B7", 8.8, 12.5);
		/// <summary>Format d'instance B8</summary>
		public static readonly PaperFormat B8 = new PaperFormat("B8", 6.2, 8.8);
		/// <summary>Format d'instance B9</summary>
		public static readonly PaperFormat B9 = new PaperFormat("B9", 4.4, 6.2);
		/// <summary>Format d'instance B10</summary>
		public static readonly PaperFormat B10 = new PaperFormat("B10", 3.1, 4.4);

		/// <summary>Format A6 en mode paysage</summary>
		public static readonly PaperFormat A6L = new PaperFormat("A6", 14.85, 10.5, 155.925, 0.25);
		/// <summary>Format A5 en mode paysage</summary>
		public static readonly PaperFormat A5L = new PaperFormat("A5", 21, 14.85, 311.85, 0.5);
		/// <summary>Format A4 en mode paysage</summary>
		public static readonly PaperFormat A4L = new PaperFormat(NAME_A4, 29.7, 21, 623.7, 1.0);
		/// <summary>Format A3 en mode paysage</summary>
		public static readonly PaperFormat A3L = new PaperFormat(NAME_A3, 42, 29.7, 1247.4, 2.0);
		/// <summary>Format A2 en mode paysage</summary>
		public static readonly PaperFormat A2L = new PaperFormat(NAME_A2, 59.4, 42, 2494.8, 4.0);
		/// <summary>Format A1 en mode paysage</summary>
		public static readonly PaperFormat A1L = new PaperFormat(NAME_A1, 84.1, 59.4, 4995.54, 8.0);
		/// <summary>Format A0 en mode paysage</summary>
		public static readonly PaperFormat A0L = new PaperFormat(NAME_A0, 118.9, 84.1, 9999.49, 16.0);
		/// <summary>Format d'instance LETTER en mode paysage</summary>
		public static readonly PaperFormat LetterL = new PaperFormat(NAME_LETTER, PageOrientation.Landscape);
		/// <summary>Format d'instance LEGAL en mode paysage</summary>
		public static readonly PaperFormat LegalL = new PaperFormat("LEGAL", PageOrientation.Landscape);
		/// <summary>Format d'instance EXECUTIVE en mode paysage</summary>
		public static readonly PaperFormat ExecutiveL = new PaperFormat("EXECUTIVE", PageOrientation.Landscape);
		/// <summary>Format d'instance LEDGER en mode paysage</summary>
		public static readonly PaperFormat LedgerL = new PaperFormat("LEDGER", PageOrientation.Landscape);
		/// <summary>Format d'instance PAPERBACK en mode paysage</summary>
		public static readonly PaperFormat PaperbackL = new PaperFormat("PAPERBACK", PageOrientation.Landscape);
		/// <summary>Format d'instance TRADE PAPERBACK en mode paysage</summary>
		public static readonly PaperFormat TradePaperbackL = new PaperFormat("TRADEPBK", PageOrientation.Landscape);

		#endregion

		public bool IsEmpty
		{
			// True for default(PaperFormat), i.e. Empty. A format with a name, or with a non-zero
			// width, is not empty.
			get { return Width == 0 && Name == null; }
		}

		/// <summary>Renvoie la largeur du papier, en pouces</summary>
		public double InchWidth
		{
			get { return Width / 2.54; }
		}

		/// <summary>Renvoie la hauteur du papier, en pouces</summary>
		public double InchHeight
		{
			get { return Height / 2.54; }
		}

		/// <summary>Renvoie la surface du papier, en pouces carrés</summary>
		public double InchSurface
		{
			// 6.4516 = 2.54², the number of cm² in a square inch.
			get { return Surface / 6.4516; }
		}

		/// <summary>Flag (lecture seule) indiquant si le format est un grand format (plus grand qu'un A3)</summary>
		public bool IsLarge
		{
			get { return PaperFormat.IsLargeFormat(SurfaceA4); }
		}
		/// <summary>Construit un format de papier custom avec l'orientation inverse</summary>
		public PaperFormat SwitchOrientation()
		{
			// The result is always Landscape or Portrait, so a ReverseLandscape source comes back
			// as Portrait.
			return new PaperFormat(this, !IsLandscape);
		}

		#endregion

		#region Equals/GetHashCode...

		public bool Equals(PaperFormat obj)
		{
			// Equality and hashing use Surface only. A4 and A4L are equal, and so is any other
			// format of the same area whatever its name.
			return this.Surface == obj.Surface;
		}

		public override bool Equals(object obj)
		{
			// Only a boxed PaperFormat can be equal; null and other types give false.
			if (obj is PaperFormat { } f1)
			{
				return this.Surface == f1.Surface;
			}

			return false;
		}

		public static bool operator ==(PaperFormat a, PaperFormat b)
		{
			return a.Surface == b.Surface;
		}

		public static bool operator !=(PaperFormat a, PaperFormat b)
		{
			return a.Surface != b.Surface;
		}

		public override int GetHashCode()
		{
			// Truncates Surface × 100 toward zero; equal surfaces give equal hashes, as Equals
			// requires.
			int ret = (int)(this.Surface * 100.0);
			return ret;
		}

		#endregion

	}
}
