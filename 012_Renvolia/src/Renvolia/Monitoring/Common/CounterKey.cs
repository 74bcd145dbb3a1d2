/*
 * Packs a printer counter's descriptors (function type, paper size category, page size, color
 * type, coverage, duplex mode and unit) into one int inside the CounterKey struct, so keys compare
 * and hash as plain integers. The nested Builder holds the bit offsets and masks plus static
 * per-field get and update helpers. CounterKey's properties, Deconstruct and fluent In/As/OfType
 * members all go through those helpers, and each fluent call returns a new key with one field
 * replaced. Keys have two text forms. Stringify/ToString gives a dash-separated name that leaves
 * out default fields. ToAliasString and FromAliasString give a fixed-position '@' code of single
 * letters plus optional page-size digits, and that alias is what the JSON pack, unpack, serialize
 * and deserialize members write and read.
 */
namespace Renvolia.Monitoring.Common
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.Contracts;
	using System.Runtime.CompilerServices;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;

	/// <summary>Described the type of a counter value</summary>
	/// <remarks>
	/// <para>Cette structure permet de décrire le type du counter qui est encodé :</para>
	/// <para>Par exemple, fonction "print", format "A4", couleur="bw", coverage="low", duplex="simplex", unité="page/click"</para>
	/// </remarks>
	[DebuggerDisplay("{ToString(),nq}")]
	public struct CounterKey : IEquatable<CounterKey>, IJsonBindable, IJsonPackable
	{
		#region Nested Classes...

		private enum ECounterField : int
		{
			Base = 0,
			Duplex = +1,
			Color = +2,
			Size = +3,
			Type = +4,
			Coverage = +5,
			Unit = +6,
			PageSize = +7,
		}

		/// <summary>
		/// Wrapper over a packed code that owns the layout constants and the static get/update
		/// helpers that CounterKey's own members call. Its fluent members return CounterKey values,
		/// not Builder values, and the implicit conversion turns a Builder into a key.
		/// </summary>
		public struct Builder
		{
			/// <summary>
			/// Packed value. Field offsets chain from bit 0: unit at 0, paper size category at 3,
			/// page size at 6, color at 14, coverage at 18, duplex at 20 and function type at 22,
			/// so the last field ends at bit 26. The matching masks are 7, 7, 255, 15, 3, 3 and 31.
			/// A default Builder holds 0.
			/// </summary>
			internal readonly int Code;

			/// <summary>Nombre de valeurs différentes possibles pour <see cref="CounterUnit"/></summary>
			/// <remarks>Anticipate deux future valeurs ? (HC, BB)</remarks>
			internal const int UNIT_BITS = 3;
			/// <summary>Offset du nombre de bits utilisés par <see cref="CounterUnit"/></summary>
			internal const int UNIT_OFFSET = 0;
			/// <summary>Masque pour récupérer seulement les bits <see cref="CounterUnit"/></summary>
			internal const int UNIT_MASK = (1 << UNIT_BITS) - 1;

			/// <summary>Nombre de valeurs différentes possibles pour <see cref="PaperSizeCategory"/></summary>
			/// <remarks>Anticipe deux future valeurs ? (Legal, Executive ?)</remarks>
			internal const int SIZE_BITS = 3;
			/// <summary>Offset du nombre de bits utilisés par <see cref="PaperSizeCategory"/></summary>
			internal const int SIZE_OFFSET = UNIT_OFFSET + UNIT_BITS;
			/// <summary>Masque pour récupérer seulement les bits <see cref="PaperSizeCategory"/></summary>
			internal const int SIZE_MASK = (1 << SIZE_BITS) - 1;

			/// <summary>Nombre de valeurs différentes possibles pour <see cref="PageSize"/></summary>
			internal const int PAGESIZE_BITS = 8;
			/// <summary>Offset du nombre de bits utilisés par <see cref="PageSize"/></summary>
			internal const int PAGESIZE_OFFSET = SIZE_OFFSET + SIZE_BITS;
			/// <summary>Masque pour récupérer seulement les bits <see cref="PageSize"/></summary>
			internal const int PAGESIZE_MASK = (1 << PAGESIZE_BITS) - 1;

			/// <summary>Nombre de valeurs différentes possibles pour <see cref="ColorType"/></summary>
			internal const int COLOR_BITS = 4;
			/// <summary>Offset du nombre de bits utilisés par <see cref="ColorType"/></summary>
			internal const int COLOR_OFFSET = PAGESIZE_OFFSET + PAGESIZE_BITS;
			/// <summary>Masque pour récupérer seulement les bits <see cref="ColorType"/></summary>
			internal const int COLOR_MASK = (1 << COLOR_BITS) - 1;

			/// <summary>Nombre de valeurs différentes possibles pour <see cref="Coverage"/></summary>
			internal const int COVERAGE_BITS = 2;
			/// <summary>Offset du nombre de bits utilisés par <see cref="Coverage"/></summary>
			internal const int COVERAGE_OFFSET = COLOR_OFFSET + COLOR_BITS;
			/// <summary>Masque pour récupérer seulement les bits <see cref="Coverage"/></summary>
			internal const int COVERAGE_MASK = (1 << COVERAGE_BITS) - 1;

			/// <summary>Nombre de valeurs différentes possibles pour <see cref="DuplexMode"/></summary>
			internal const int DUPLEX_BITS = 2;
			/// <summary>Offset du nombre de bits utilisés par <see cref="DuplexMode"/></summary>
			internal const int DUPLEX_OFFSET = COVERAGE_OFFSET + COVERAGE_BITS;
			/// <summary>Masque pour récupérer seulement les bits <see cref="DuplexMode"/></summary>
			internal const int DUPLEX_MASK = (1 << DUPLEX_BITS) - 1;

			/// <summary>Nombre de valeurs différentes possibles pour <see cref="FunctionType"/></summary>
			internal const int TYPE_BITS = 5;
			/// <summary>Offset du nombre de bits utilisés par <see cref="FunctionType"/></summary>
			internal const int TYPE_OFFSET = DUPLEX_OFFSET + DUPLEX_BITS;
			/// <summary>Masque pour récupérer seulement les bits <see cref="FunctionType"/></summary>
			internal const int TYPE_MASK = (1 << TYPE_BITS) - 1;

			/// <summary>
			/// Stores the code as given, with no masking or checking, so bits above 26 are kept.
			/// </summary>
			public Builder(int code)
			{
				this.Code = code;
			}

#region Unit

			/// <summary>
			/// Each getter shifts its field down to bit 0 and masks it. For Code 58 (binary 111010)
			/// the unit is 58 &amp; 7 = 2 and the paper size category is (58 &gt;&gt; 3) &amp; 7 =
			/// 7. The enum cast does not check that the number is a defined member.
			/// </summary>
			[Pure]
			public CounterUnit GetUnit()
			{
				return (CounterUnit)((this.Code >> UNIT_OFFSET) & UNIT_MASK);
			}

			/// <summary>
			/// Static twin of the instance getter, used by Stringify and Deconstruct so they can
			/// work on a raw int.
			/// </summary>
			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static CounterUnit GetUnit(int code)
			{
				return (CounterUnit)((code >> UNIT_OFFSET) & UNIT_MASK);
			}

			/// <summary>
			/// Every Update helper clears the field's bits and then ORs in the new value, masked to
			/// the field width, leaving the other fields untouched. UpdateUnit(63, value 2) gives
			/// (63 &amp; ~7) | 2 = 58. A value wider than the field keeps only its low bits, so a
			/// page size of 300 is stored as 300 &amp; 255 = 44.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static int UpdateUnit(int code, CounterUnit unit)
			{
				return (code & ~(UNIT_MASK << UNIT_OFFSET)) | (((int) unit & UNIT_MASK) << UNIT_OFFSET);
			}

#endregion

#region PaperSizeCategory

			/// <summary>
			/// Instance reader for the paper size category; its static counterpart is named
			/// GetPaperSize.
			/// </summary>
			[Pure]
			public PaperSizeCategory GetSize()
			{
				return (PaperSizeCategory) ((this.Code >> SIZE_OFFSET) & SIZE_MASK);
			}

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static PaperSizeCategory GetPaperSize(int code)
			{
				return (PaperSizeCategory)((code >> SIZE_OFFSET) & SIZE_MASK);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static int UpdatePaperSize(int code, PaperSizeCategory size)
			{
				return (code & ~(SIZE_MASK << SIZE_OFFSET)) | (((int) size & SIZE_MASK) << SIZE_OFFSET);
			}

#endregion

#region PageSize

			[Pure]
			public PageSize GetPageSize()
			{
				return (PageSize)((this.Code >> PAGESIZE_OFFSET) & PAGESIZE_MASK);
			}

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static PageSize GetPageSize(int code)
			{
				return (PageSize)((code >> PAGESIZE_OFFSET) & PAGESIZE_MASK);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static int UpdatePageSize(int code, PageSize pageSize)
			{
				// Parenthesised differently from the other updaters, but & binds tighter than |,
				// so the result is the same clear-then-set.
				return (code & ~(PAGESIZE_MASK << PAGESIZE_OFFSET) | (((int) pageSize & PAGESIZE_MASK) << PAGESIZE_OFFSET));
			}

#endregion

#region ColorType

			[Pure]
			public ColorType GetColor()
			{
				return (ColorType)((this.Code >> COLOR_OFFSET) & COLOR_MASK);
			}

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static ColorType GetColor(int code)
			{
				return (ColorType)((code >> COLOR_OFFSET) & COLOR_MASK);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static int UpdateColor(int code, ColorType color)
			{
				return (code & ~(COLOR_MASK << COLOR_OFFSET)) | (((int) color & COLOR_MASK) << COLOR_OFFSET);
			}

#endregion

#region Coverage

			/// <summary>
			/// Coverage has only 2 bits, so at most four distinct coverage numbers, 0 to 3, can be
			/// stored; duplex below has the same width.
			/// </summary>
			[Pure]
			public Coverage GetCoverage()
			{
				return (Coverage)((this.Code >> COVERAGE_OFFSET) & COVERAGE_MASK);
			}

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static Coverage GetCoverage(int code)
			{
				return (Coverage)((code >> COVERAGE_OFFSET) & COVERAGE_MASK);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static int UpdateCoverage(int code, Coverage coverage)
			{
				return (code & ~(COVERAGE_MASK << COVERAGE_OFFSET)) | (((int) coverage & COVERAGE_MASK) << COVERAGE_OFFSET);
			}

#endregion

#region DuplexMode

			[Pure]
			public DuplexMode GetDuplex()
			{
				return (DuplexMode) ((this.Code >> DUPLEX_OFFSET) & DUPLEX_MASK);
			}

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static DuplexMode GetDuplex(int code)
			{
				return (DuplexMode)((code >> DUPLEX_OFFSET) & DUPLEX_MASK);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static int UpdateDuplex(int code, DuplexMode duplex)
			{
				return (code & ~(DUPLEX_MASK << DUPLEX_OFFSET)) | (((int) duplex & DUPLEX_MASK) << DUPLEX_OFFSET);
			}

#endregion

#region FunctionType

			/// <summary>
			/// Function type is the top field: 5 bits, numbers 0 to 31.
			/// </summary>
			[Pure]
			public FunctionType GetFunctionType()
			{
				return (FunctionType)((this.Code >> TYPE_OFFSET) & TYPE_MASK);
			}

			/// <summary>
			/// Static overload told apart by its int parameter from the inherited parameterless
			/// object.GetType(), so GetType(code) in Stringify and Deconstruct resolves here.
			/// </summary>
			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static FunctionType GetType(int code)
			{
				return (FunctionType)((code >> TYPE_OFFSET) & TYPE_MASK);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static int UpdateType(int code, FunctionType type)
			{
				return (code & ~(TYPE_MASK << TYPE_OFFSET)) | (((int) type & TYPE_MASK) << TYPE_OFFSET);
			}

#endregion

			/// <summary>
			/// Builds a code from all seven fields at once, each masked to its width and shifted to
			/// its offset, so the result never sets bits 27 to 31 and is never negative. The
			/// parameter order puts coverage before duplex, unlike the CounterKey constructor.
			/// </summary>
			public static int Pack(
				FunctionType type = FunctionType.total,
				PaperSizeCategory size = PaperSizeCategory.irrelevant,
				PageSize pageSize = PageSize.None,
				ColorType color = ColorType.all,
				Coverage coverage = Coverage.unknown,
				DuplexMode duplex = DuplexMode.both,
				CounterUnit unit = CounterUnit.click
				)
			{
				// With a function type numbered 1 and every other field 0 the result is 1 << 22 =
				// 4194304; adding a unit numbered 1 gives 4194305.
				return (((int) type & TYPE_MASK) << TYPE_OFFSET) | (((int) size & SIZE_MASK) << SIZE_OFFSET) | (((int) pageSize & PAGESIZE_MASK) << PAGESIZE_OFFSET) | (((int) color & COLOR_MASK) << COLOR_OFFSET) | (((int) coverage & COVERAGE_MASK) << COVERAGE_OFFSET) | (((int) duplex & DUPLEX_MASK) << DUPLEX_OFFSET) | (((int) unit & UNIT_MASK) << UNIT_OFFSET);
			}

			/// <summary>
			/// Same as the internal CounterKey(int) constructor: the code is neither masked nor
			/// checked.
			/// </summary>
			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public static CounterKey Unpack(int code)
			{
				return new CounterKey(code);
			}

			/// <summary>
			/// Builds the readable name used by ToString. Unit and function type are always
			/// written; color, coverage, paper size category, page size and duplex are written only
			/// when they differ from their default. For click, print, color and lowCoverage the
			/// result is click-print-color:lowCoverage.
			/// </summary>
			public static string Stringify(int code)
			{
				// Borrows a pooled builder with a capacity hint of 64; GetStringAndRelease at the
				// end hands it back and produces the string.
				var sb = StringBuilderCache.Acquire(64);

				// Unit comes first, then the function type, each rendered by the enum's ToString.
				sb.Append(GetUnit(code).ToString()).Append('-');
				sb.Append(GetType(code).ToString());

				var color = GetColor(code);
				if (color != ColorType.all)
				{ // color values..
					sb.Append('-').Append(color.ToString());
				}

				var coverage = GetCoverage(code);
				if (coverage != Coverage.unknown)
				{
					// Coverage joins the color with ':' when a color was written; otherwise it
					// opens its own '-' segment, so with color at all and low coverage the name
					// ends in -lowCoverage.
					sb.Append(color == ColorType.all ? '-' : ':').Append(coverage.ToString());
				}

				var paperSize = GetPaperSize(code);
				if (paperSize != PaperSizeCategory.irrelevant)
				{ // category paper size facultatif
					sb.Append('-').Append(paperSize.ToString());
				}

				var pageSize = GetPageSize(code);
				if (pageSize != PageSize.None)
				{
					// Page size follows the same rule against the paper size category:
					// click-total-bigSize:A4 when both are set, click-total-A4 when only the page
					// size is.
					sb.Append(paperSize == PaperSizeCategory.irrelevant ? '-' : ':').Append(pageSize.ToString());
				}

				var duplex = GetDuplex(code);
				if (duplex != DuplexMode.both)
				{ // mode recto/verso facultatif
					sb.Append('-').Append(duplex.ToString());
				}

				return StringBuilderCache.GetStringAndRelease(sb);
			}

			/// <summary>
			/// Lets a Builder be passed wherever a CounterKey is expected; the code is carried over
			/// unchanged.
			/// </summary>
			public static implicit operator CounterKey(CounterKey.Builder key)
			{
				return new CounterKey(key.Code);
			}

#region Units

#region Static Constructor

			/// <summary>
			/// Same as CounterKey.In(CounterUnit): every field at its default except the unit. The
			/// arguments follow the constructor's order, with duplex before coverage.
			/// </summary>
			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public static CounterKey In(CounterUnit unit)
			{
				return new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, unit);
			}

#endregion

#region Instance

			/// <summary>
			/// Returns a key with only the unit bits replaced.
			/// </summary>
			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CounterKey As(CounterUnit unit)
			{
				return new CounterKey(Builder.UpdateUnit(this.Code, unit));
			}

#endregion

#endregion

#region Types

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CounterKey OfType(FunctionType type)
			{
				return new CounterKey(Builder.UpdateType(this.Code, type));
			}

			/// <summary>
			/// These properties return a CounterKey, not a Builder, so a chain continues with
			/// CounterKey's method forms, as in builder.Print.InColor(), rather than with more
			/// properties.
			/// </summary>
			[Pure]
			public CounterKey Total
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateType(this.Code, FunctionType.total)); }
			}

			[Pure]
			public CounterKey Print
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateType(this.Code, FunctionType.print)); }
			}

			[Pure]
			public CounterKey Copy
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateType(this.Code, FunctionType.copy)); }
			}

			[Pure]
			public CounterKey Scan
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateType(this.Code, FunctionType.scan)); }
			}

			[Pure]
			public CounterKey FaxIn
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateType(this.Code, FunctionType.faxIn)); }
			}

			[Pure]
			public CounterKey FaxOut
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateType(this.Code, FunctionType.faxOut)); }
			}

#endregion

#region PaperSizeCategory

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CounterKey In(PaperSizeCategory size)
			{
				return new CounterKey(Builder.UpdatePaperSize(this.Code, size));
			}

			/// <summary>
			/// Large maps to bigSize and Small to smallSize; the very big and very small categories
			/// are reached only through In(PaperSizeCategory).
			/// </summary>
			[Pure]
			public CounterKey Large
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdatePaperSize(this.Code, PaperSizeCategory.bigSize)); }
			}

			[Pure]
			public CounterKey Small
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdatePaperSize(this.Code, PaperSizeCategory.smallSize)); }
			}

#endregion

#region PageSize

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CounterKey In(PageSize pageSize)
			{
				return new CounterKey(Builder.UpdatePageSize(this.Code, pageSize));
			}

			/// <summary>
			/// A4 and A3 set the 8-bit page size field; any other page size goes through
			/// In(PageSize).
			/// </summary>
			[Pure]
			public CounterKey A4
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdatePageSize(this.Code, PageSize.A4)); }
			}

			[Pure]
			public CounterKey A3
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdatePageSize(this.Code, PageSize.A3)); }
			}

#endregion

#region ColorType

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CounterKey In(ColorType color)
			{
				return new CounterKey(Builder.UpdateColor(this.Code, color));
			}

			[Pure]
			public CounterKey Color
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateColor(this.Code, ColorType.color)); }
			}

			/// <summary>
			/// Rewrites two fields: color is set to ColorType.color first, then coverage, so a
			/// monochrome key becomes a color key with the given coverage.
			/// </summary>
			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CounterKey InColor(Coverage coverage)
			{
				return new CounterKey(Builder.UpdateCoverage(Builder.UpdateColor(this.Code, ColorType.color), coverage));
			}

			/// <summary>
			/// Stores ColorType.bw, for which IsColor is false.
			/// </summary>
			[Pure]
			public CounterKey Monochrome
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return new CounterKey(Builder.UpdateColor(this.Code, ColorType.bw)); }
			}

#endregion

#region Coverage

			[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CounterKey In(Coverage coverage)
			{
				return new CounterKey(Builder.UpdateCoverage(this.Code, coverage));
			}

#endregion

#region DuplexMode

			[Pure]
			public CounterKey In(DuplexMode duplex)
			{
				return new CounterKey(Builder.UpdateDuplex(this.Code, duplex));
			}

			/// <summary>
			/// Simplex and Duplex set only the 2-bit duplex field; dimplex and both go through
			/// In(DuplexMode).
			/// </summary>
			[Pure]
			public CounterKey Simplex
			{
				get { return new CounterKey(Builder.UpdateDuplex(this.Code, DuplexMode.simplex)); }
			}

			[Pure]
			public CounterKey Duplex
			{
				get { return new CounterKey(Builder.UpdateDuplex(this.Code, DuplexMode.duplex)); }
			}

#endregion

			/// <summary>Nombre de clicks</summary>
			public static CounterKey Clicks { get; } = new CounterKey(
				type: FunctionType.total,
				size: PaperSizeCategory.irrelevant,
				pageSize: PageSize.None,
				color: ColorType.all,
				coverage: Coverage.unknown,
				duplex: DuplexMode.both,
				unit: CounterUnit.click
			);

			/// <summary>Nombre de pages</summary>
			public static CounterKey Pages { get; } = new CounterKey(
				type: FunctionType.total,
				size: PaperSizeCategory.irrelevant,
				pageSize: PageSize.None,
				color: ColorType.all,
				coverage: Coverage.unknown,
				duplex: DuplexMode.both,
				unit: CounterUnit.page
			);

			/// <summary>Nombre de sheets</summary>
			public static CounterKey Sheets { get; } = new CounterKey(
				type: FunctionType.total,
				size: PaperSizeCategory.irrelevant,
				pageSize: PageSize.None,
				color: ColorType.all,
				coverage: Coverage.unknown,
				duplex: DuplexMode.both,
				unit: CounterUnit.sheet
			);

			/// <summary>Nombre de centimètres carrés</summary>
			public static CounterKey Cm2 { get; } = new CounterKey(
				type: FunctionType.total,
				size: PaperSizeCategory.irrelevant,
				pageSize: PageSize.None,
				color: ColorType.all,
				coverage: Coverage.unknown,
				duplex: DuplexMode.both,
				unit: CounterUnit.cm2
			);
		}

#region Comparer...

		/// <summary>
		/// Equality comparer that defers to CounterKey.Equals and GetHashCode, so two keys match
		/// exactly when their packed codes are equal.
		/// </summary>
		public sealed class Comparer : IEqualityComparer<CounterKey>
		{
			public bool Equals(CounterKey x, CounterKey y) => x.Equals(y);

			public int GetHashCode(CounterKey obj) => obj.GetHashCode();

			/// <summary>
			/// Shared instance for collections keyed by CounterKey.
			/// </summary>
			public static Comparer Default = new Comparer();
		}

#endregion

		#endregion

		// bit allocation:
		// Bits[00..02] = CounterUnit (8 valeurs possibles: Click, Page, Sheet, Cm2, ...)
		// Bits[03..05] = PaperSizes (8 valeurs possibles: Unknown, VerySmall, Small, Large, VeryLarge, All, Other, unused)
		// Bits[06..13] = PageSize (256 valeurs de 0 à 255: 0 == Unknown / inconnu, etc...)
		// Bits[14..17] = ColorType (16 valeurs de 0 à 15: All, BW, Color, Blank, MonoColor, TwoColors, ThreeColors, FourColors, ...)
		// Bits[18..19] = Coverage (4 valeurs possibles: Unknown, Low, Medium, High)
		// Bits[20..21] = DuplexMode (4 valeurs possibles: Irrelevant, Duplex, Simplex, Dimplex)
		// Bits[22..26] = FunctionType (32 valeurs de 0 à 31: Total, Print, USB, HDD, Report, Copy, Scan, ScanMail, ScanHDD, ...)
		// Non utilisés : Bits[27..31] = ?

		/// <summary>Code interne qui défini ce count</summary>
		internal int Code;

		/// <summary>Unité de mesure (click, page, sheet, cm2...)</summary>
		public CounterUnit Unit
		{
			// Each property reads its field with the same shift and mask as the Builder helpers,
			// so these getters, Deconstruct and Stringify always agree on a code.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (CounterUnit) ((this.Code >> Builder.UNIT_OFFSET) & Builder.UNIT_MASK);
		}

		/// <summary>Catégorie de taille du papier</summary>
		public PaperSizeCategory Size
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (PaperSizeCategory) ((this.Code >> Builder.SIZE_OFFSET) & Builder.SIZE_MASK);
		}

		/// <summary>Taille effective du papier</summary>
		public PageSize PageSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (PageSize) ((this.Code >> Builder.PAGESIZE_OFFSET) & Builder.PAGESIZE_MASK);
		}

		/// <summary>Type de couleur imprimée</summary>
		public ColorType Color
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (ColorType) ((this.Code >> Builder.COLOR_OFFSET) & Builder.COLOR_MASK);
		}

		/// <summary>Pourcentage du document couvert par des couleurs (uniquement sur les couleurs)</summary>
		public Coverage Coverage
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Coverage) ((this.Code >> Builder.COVERAGE_OFFSET) & Builder.COVERAGE_MASK);
		}

		/// <summary>Mode d'impression recto-verso ou recto seulement</summary>
		public DuplexMode Duplex
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (DuplexMode) ((this.Code >> Builder.DUPLEX_OFFSET) & Builder.DUPLEX_MASK);
		}

		/// <summary>Type de fonction (copy, print, scan...)</summary>
		public FunctionType Type
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (FunctionType) ((this.Code >> Builder.TYPE_OFFSET) & Builder.TYPE_MASK);
		}

		/// <summary>Crée un compteur à partir de ses différentes composants</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey(FunctionType type, PaperSizeCategory size = PaperSizeCategory.irrelevant, PageSize pageSize = Renvolia.Monitoring.Common.PageSize.None, ColorType color = ColorType.all, DuplexMode duplex = DuplexMode.both, Coverage coverage = Renvolia.Monitoring.Common.Coverage.unknown, CounterUnit unit = CounterUnit.click)
		{
			// Pack takes coverage before duplex, while this constructor takes duplex before
			// coverage. The arguments are reordered here, so positional calls to either must
			// follow that method's own order.
			this.Code = Builder.Pack(type,  size,  pageSize, color, coverage, duplex, unit);
		}

		/// <summary>
		/// Keeps the code unmasked. Equals and GetHashCode use the whole int, so two codes that
		/// differ only in bits 27 to 31 decode to the same fields but compare unequal.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal CounterKey(int code)
		{
			this.Code = code;
		}

		/// <summary>
		/// The outputs follow the constructor's parameter order, so var (t, s, p, c, d, v, u) = key
		/// followed by new CounterKey(t, s, p, c, d, v, u) rebuilds the same fields.
		/// </summary>
		public void Deconstruct(out FunctionType type, out PaperSizeCategory size, out PageSize pageSize, out ColorType color, out DuplexMode duplex, out Coverage coverage, out CounterUnit unit)
		{
			var code = this.Code;

			type = Builder.GetType(code);
			size = Builder.GetPaperSize(code);
			pageSize = Builder.GetPageSize(code);
			color = Builder.GetColor(code);
			duplex = Builder.GetDuplex(code);
			coverage = Builder.GetCoverage(code);
			unit = Builder.GetUnit(code);
		}

		/// <summary>Retourne true s'il s'agit d'un travail d'impression (print, local, USB, HDD, directPrint...)</summary>
		public bool IsPrinted
		{
			get
			{
				// Broader than IsPrintJob: total, copy, faxIn, report, directPrint, mobilePrint
				// and copyAndPrint also count as printed output. Every scan type, faxOut, other
				// and prtMarkerLifeCount fall to default and give false.
				switch (this.Type)
				{
					case FunctionType.copy:
					case FunctionType.faxIn:
					case FunctionType.hddPrint:
					case FunctionType.print:
					case FunctionType.directPrint:
					case FunctionType.report:
					case FunctionType.total:
					case FunctionType.usbPrint:
					case FunctionType.printAndFaxIn:
					case FunctionType.copyAndPrint:
					case FunctionType.mobilePrint:
					{
						return true;
					}
					default:
					{
						return false;
					}
				}
			}
		}

		/// <summary>Retourne true s'il s'agit d'un travail d'impression "réelle" (print, USB, HDD)</summary>
		public bool IsPrintJob
		{
			get
			{
				// Only four function types count as print jobs. directPrint and mobilePrint give
				// false here even though IsPrinted counts them.
				switch (this.Type)
				{
					case FunctionType.hddPrint:
					case FunctionType.print:
					case FunctionType.usbPrint:
					case FunctionType.printAndFaxIn:
					{
						return true;
					}
					default:
					{
						return false;
					}
				}
			}
		}

		/// <summary>Retourne true s'il s'agit d'un travail de copie</summary>
		public bool IsCopyJob
		{
			get
			{
				// copyAndPrint counts as a copy job here and as printed output in IsPrinted, but
				// not as a print job.
				switch (this.Type)
				{
					case FunctionType.copy:
					case FunctionType.copyAndPrint:
					{
						return true;
					}
					default:
					{
						return false;
					}
				}
			}
		}

		/// <summary>Retourne true s'il s'agit d'un travail de numérisation</summary>
		public bool IsScanJob
		{
			get
			{
				// Nine scan types match, including the plain scan type; every other function type,
				// faxOut among them, gives false.
				switch (this.Type)
				{
					case FunctionType.scan:
					case FunctionType.scanADF:
					case FunctionType.scanADFDX:
					case FunctionType.scanFlatbed:
					case FunctionType.scanSent:
					case FunctionType.scanToHDD:
					case FunctionType.scanToMail:
					case FunctionType.scanToFtp:
					case FunctionType.scanToUsb:
					{
						return true;
					}
					default:
					{
						return false;
					}
				}
			}
		}

		/// <summary>
		/// Any color type other than bw, all and blank counts as color, so monoColor, twoColors and
		/// the level values all give true. A key left at the all default gives false.
		/// </summary>
		public bool IsColor => this.Color != ColorType.bw && this.Color != ColorType.all && this.Color != ColorType.blank;

		/// <summary>
		/// Only DuplexMode.duplex counts; both, simplex and dimplex give false.
		/// </summary>
		public bool IsDuplex => this.Duplex == DuplexMode.duplex;

		/// <summary>
		/// Only a boxed CounterKey can match; null or any other type gives false.
		/// </summary>
		public override bool Equals(object obj) => obj is CounterKey && Equals((CounterKey) obj);

		public bool Equals(CounterKey other) => this.Code == other.Code;

		/// <summary>
		/// The code itself is the hash. Because Pack keeps every field within its own bits,
		/// distinct field combinations that fit their widths never collide.
		/// </summary>
		public override int GetHashCode() => this.Code;

		/// <summary>
		/// Gives the readable dash-separated form from Stringify. That form differs from the
		/// fixed-position alias written to JSON and is not read back by FromAliasString.
		/// </summary>
		public override string ToString() => Builder.Stringify(this.Code);

		#region Alias...

		/// <summary>
		/// Each Map method gives the single alias character for one field, and any value without a
		/// case throws, so ToAliasString fails on such a code. One letter can mean different things
		/// in different positions: 's' is simplex, small size, scan or sheet. The alias is
		/// therefore read purely by position.
		/// </summary>
		private static char MapDuplex(DuplexMode duplex)
		{
			switch (duplex)
			{
				case DuplexMode.both:
					return '_';
				case DuplexMode.duplex:
					return 'd';
				case DuplexMode.simplex:
					return 's';
				case DuplexMode.dimplex:
					return 'x';
				default:
					throw new ArgumentOutOfRangeException(nameof(duplex), duplex, @"Unsupported duplex mode");
			}
		}

		/// <summary>
		/// Twelve color types have a letter. Any other value throws NotSupportedException, unlike
		/// the other Map methods, which throw ArgumentOutOfRangeException.
		/// </summary>
		private static char MapColor(ColorType color)
		{
			switch (color)
			{
				case ColorType.all:
					return 'a';
				case ColorType.bw:
					return 'b';
				case ColorType.color:
					return 'c';
				case ColorType.blank:
					return '0';
				case ColorType.monoColor:
					return 'm';
				case ColorType.twoColors:
					return '2';
				case ColorType.threeColors:
					return '3';
				case ColorType.fourColors:
					return '4';
				case ColorType.monoAndTwoColors:
					return 't';
				case ColorType.blackAndLevel1:
					return 'A';
				case ColorType.colorLevel2:
					return 'B';
				case ColorType.colorLevel3:
					return 'C';
				default:
					throw new NotSupportedException($@"Counter.Color mode not supported : {color}");
			}
		}

		/// <summary>
		/// Seven categories have a letter while the 3-bit field can hold eight numbers, so a code
		/// carrying an unlisted number throws here.
		/// </summary>
		private static char MapPaperSize(PaperSizeCategory size)
		{
			switch (size)
			{
				case PaperSizeCategory.irrelevant:
					return '0';
				case PaperSizeCategory.verySmallSize:
					return 'S';
				case PaperSizeCategory.smallSize:
					return 's';
				case PaperSizeCategory.bigSize:
					return 'b';
				case PaperSizeCategory.veryBigSize:
					return 'B';
				case PaperSizeCategory.all:
					return 'a';
				case PaperSizeCategory.other:
					return 'o';
				default:
					throw new ArgumentOutOfRangeException(nameof(size), size, @"Unsupported PaperSizeCategory enum value");
			}
		}

		/// <summary>
		/// Twenty-three function types have a letter, with case separating pairs such as 's' for
		/// scan and 'S' for scanSent.
		/// </summary>
		private static char MapType(FunctionType type)
		{
			switch (type)
			{
				case FunctionType.total:
					return 't';
				case FunctionType.print:
					return 'p';
				case FunctionType.directPrint:
					return 'D';
				case FunctionType.usbPrint:
					return 'u';
				case FunctionType.hddPrint:
					return 'h';
				case FunctionType.report:
					return 'r';
				case FunctionType.copy:
					return 'c';
				case FunctionType.scan:
					return 's';
				case FunctionType.scanToMail:
					return 'm';
				case FunctionType.scanToHDD:
					return 'd';
				case FunctionType.scanADF:
					return 'a';
				case FunctionType.scanADFDX:
					return 'E';
				case FunctionType.scanFlatbed:
					return 'f';
				case FunctionType.faxIn:
					return 'i';
				case FunctionType.faxOut:
					return 'o';
				case FunctionType.other:
					return 'x';
				case FunctionType.mobilePrint:
					return 'M';
				case FunctionType.scanSent:
					return 'S';
				case FunctionType.printAndFaxIn:
					return 'F';
				case FunctionType.copyAndPrint:
					return 'O';
				case FunctionType.scanToUsb:
					return 'U';
				case FunctionType.scanToFtp:
					return 'T';
				case FunctionType.prtMarkerLifeCount:
					return 'P';
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, @"Unsupported FunctionType enum value");
			}
		}

		/// <summary>
		/// '_' marks unknown coverage, just as it marks the both duplex mode in MapDuplex.
		/// </summary>
		private static char MapCoverage(Coverage coverage)
		{
			switch (coverage)
			{
				case Coverage.unknown:
					return '_';
				case Coverage.lowCoverage:
					return 'l';
				case Coverage.middleCoverage:
					return 'm';
				case Coverage.highCoverage:
					return 'h';
				default:
					throw new ArgumentOutOfRangeException(nameof(coverage), coverage, @"Unsupported Coverage enum value");
			}
		}

		/// <summary>
		/// Six units have a letter out of the eight numbers the 3-bit field can hold; 'S' and 'P'
		/// are the A4-equivalent sheet and page units.
		/// </summary>
		private static char MapUnit(CounterUnit unit)
		{
			switch (unit)
			{
				case CounterUnit.click:
					return 'c';
				case CounterUnit.page:
					return 'p';
				case CounterUnit.sheet:
					return 's';
				case CounterUnit.cm2:
					return '2';
				case CounterUnit.sheetA4Equivalent:
					return 'S';
				case CounterUnit.pageA4Equivalent:
					return 'P';
				default:
					throw new ArgumentOutOfRangeException(nameof(unit), unit, @"Unsupported Unit enum value");
			}
		}

		public string ToAliasString()
		{
			// Sized for the longest alias: seven fixed characters plus three digits, 10 in all.
			// The page size getter masks to 8 bits, so the value is at most 255 and three digit
			// slots suffice.
			var chars = new char[
				1	// '@'
				+ 1 // duplex
				+ 1 // color type
				+ 1 // paper size
				+1 	// function type
				+1  // coverage
				+1  // unit
				+3  // pageSize ('0' - '999') (if known)
			];

			int pos = 0;
			chars[pos++] = '@';
			chars[pos++] = MapDuplex(this.Duplex);
			chars[pos++] = MapColor(this.Color);
			chars[pos++] = MapPaperSize(this.Size);
			chars[pos++] = MapType(this.Type);
			chars[pos++] = MapCoverage(this.Coverage);
			chars[pos++] = MapUnit(this.Unit);

			// The uint switch picks how many digits to write, and 0 writes none. For 205: 205 /
			// 100 = 2, 205 / 10 % 10 = 0 and 205 % 10 = 5, giving 205.
			switch ((uint) this.PageSize)
			{
				case 0U: break;
				case var r when r < 10U:
				{
					chars[pos++] = (char) ('0' + r);
					break;
				}
				case var r when r < 100U:
				{
					chars[pos++] = (char) ('0' + r / 10U);
					chars[pos++] = (char) ('0' + r % 10U);
					break;
				}
				case var r when r < 1000U:
				{
					chars[pos++] = (char) ('0' + r / 100U);
					chars[pos++] = (char) ('0' + r / 10U % 10U);
					chars[pos++] = (char) ('0' + r % 10U);
					break;
				}
				default:
				{
					throw new NotImplementedException("TODO: support PageSize with 4 or more digits");
				}
			}

			// Only the first pos characters are used, so a key whose page size is 0 gives a
			// 7-character alias.
			return new string(chars, 0, pos);
		}

		/// <summary>
		/// Inverse of ToAliasString: reads characters 1 to 6 by position and parses whatever
		/// follows as the page size. Character 0 is not read, and a string shorter than 7
		/// characters makes the indexing throw. An unknown letter in any position throws
		/// NotSupportedException naming that character.
		/// </summary>
		public static CounterKey FromAliasString(string name)
		{
			// '@'
			// d => duplex
			// c => color mode
			// s => paper size
			// t => function type
			// v => coverage
			// u => unit type
			// i => page size

			// Duplex
			DuplexMode duplex;
			// Duplex letters match MapDuplex one for one.
			switch (name[1])
			{
				case '_':
					duplex = DuplexMode.both;
					break;
				case 'd':
					duplex = DuplexMode.duplex;
					break;
				case 's':
					duplex = DuplexMode.simplex;
					break;
				case 'x':
					duplex = DuplexMode.dimplex;
					break;
				default:
					throw new NotSupportedException($"Duplex mode not supported : {name[1]}");
			}

			// ColorType
			ColorType color;
			// Accepts all twelve MapColor letters, listed in a different order.
			switch (name[2])
			{
				case 'b':
					color = ColorType.bw;
					break;
				case 'm':
					color = ColorType.monoColor;
					break;
				case '2':
					color = ColorType.twoColors;
					break;
				case '3':
					color = ColorType.threeColors;
					break;
				case '4':
					color = ColorType.fourColors;
					break;
				case 't':
					color = ColorType.monoAndTwoColors;
					break;
				case 'a':
					color = ColorType.all;
					break;
				case 'c':
					color = ColorType.color;
					break;
				case 'A':
					color = ColorType.blackAndLevel1;
					break;
				case 'B':
					color = ColorType.colorLevel2;
					break;
				case 'C':
					color = ColorType.colorLevel3;
					break;
				case '0':
					color = ColorType.blank;
					break;
				default:
					throw new NotSupportedException($"Color mode not supported : {name[2]}");
			}

			// PaperSizeCategory
			PaperSizeCategory size;
			// Paper size letters match MapPaperSize; 'B' and 'b' are very big and big, 'S' and 's'
			// very small and small.
			switch (name[3])
			{
				case 'B':
					size = PaperSizeCategory.veryBigSize;
					break;
				case 'b':
					size = PaperSizeCategory.bigSize;
					break;
				case 's':
					size = PaperSizeCategory.smallSize;
					break;
				case 'S':
					size = PaperSizeCategory.verySmallSize;
					break;
				case '0':
					size = PaperSizeCategory.irrelevant;
					break;
				case 'a':
					size = PaperSizeCategory.all;
					break;
				case 'o':
					size = PaperSizeCategory.other;
					break;
				default:
					throw new NotSupportedException($"Size mode not supported : {name[3]}");
			}


			// FunctionType
			FunctionType type;
			// Same 23 letters as MapType. Case matters, so 'd' is scanToHDD but 'D' is
			// directPrint.
			switch (name[4])
			{
				case 't':
					type = FunctionType.total;
					break;
				case 'p':
					type = FunctionType.print;
					break;
				case 'D':
					type = FunctionType.directPrint;
					break;
				case 'u':
					type = FunctionType.usbPrint;
					break;
				case 'h':
					type = FunctionType.hddPrint;
					break;
				case 'r':
					type = FunctionType.report;
					break;
				case 'c':
					type = FunctionType.copy;
					break;
				case 's':
					type = FunctionType.scan;
					break;
				case 'm':
					type = FunctionType.scanToMail;
					break;
				case 'd':
					type = FunctionType.scanToHDD;
					break;
				case 'a':
					type = FunctionType.scanADF;
					break;
				case 'E':
					type = FunctionType.scanADFDX;
					break;
				case 'f':
					type = FunctionType.scanFlatbed;
					break;
				case 'i':
					type = FunctionType.faxIn;
					break;
				case 'o':
					type = FunctionType.faxOut;
					break;
				case 'x':
					type = FunctionType.other;
					break;
				case 'M':
					type = FunctionType.mobilePrint;
					break;
				case 'S':
					type = FunctionType.scanSent;
					break;
				case 'F':
					type = FunctionType.printAndFaxIn;
					break;
				case 'O':
					type = FunctionType.copyAndPrint;
					break;
				case 'U':
					type = FunctionType.scanToUsb;
					break;
				case 'T':
					type = FunctionType.scanToFtp;
					break;
				case 'P':
					type = FunctionType.prtMarkerLifeCount;
					break;
				default:
					throw new NotSupportedException($"Type mode not supported : {name[4]}");
			}

			// Coverage
			Coverage coverage;
			// Coverage letters match MapCoverage.
			switch (name[5])
			{
				case '_':
					coverage = Coverage.unknown;
					break;
				case 'l':
					coverage = Coverage.lowCoverage;
					break;
				case 'm':
					coverage = Coverage.middleCoverage;
					break;
				case 'h':
					coverage = Coverage.highCoverage;
					break;
				default:
					throw new NotSupportedException($"Coverage mode not supported : {name[5]}");
			}

			// CounterUnit
			CounterUnit unit;
			// Six unit letters, matching MapUnit.
			switch (name[6])
			{
				case 's':
					unit = CounterUnit.sheet;
					break;
				case 'S':
					unit = CounterUnit.sheetA4Equivalent;
					break;
				case 'P':
					unit = CounterUnit.pageA4Equivalent;
					break;
				case '2':
					unit = CounterUnit.cm2;
					break;
				case 'c':
					unit = CounterUnit.click;
					break;
				case 'p':
					unit = CounterUnit.page;
					break;
				default:
					throw new NotSupportedException($"Unit mode not supported : {name[6]}");
			}

			// PageSize (optionel)
			var pageSize = Renvolia.Monitoring.Common.PageSize.None;
			// Substring(7) is empty for a 7-character alias, so parsing fails and the page size
			// stays None; @_a0t_c42 gives 42. A parsed number goes to the constructor, whose Pack
			// keeps only its low 8 bits.
			if (int.TryParse(name.Substring(7), out var sz))
			{
				pageSize = (PageSize) sz;
			}

			// Counter
			return new CounterKey(
				type: type,
				size: size,
				pageSize: pageSize,
				color: color,
				duplex: duplex,
				coverage: coverage,
				unit: unit
			);
		}

#endregion

		/// <summary>
		/// Packs the key as a JSON string holding its alias, the form that JsonUnpack and
		/// JsonDeserialize read back.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return(ToAliasString());
		}

		/// <summary>
		/// Replaces this key's code in place with the code parsed from the alias string; malformed
		/// text throws from FromAliasString.
		/// </summary>
		void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			this.Code = FromAliasString(value.As<string>()).Code;
		}

		/// <summary>
		/// Writes the same alias string as JsonPack, straight to the writer.
		/// </summary>
		public static void JsonSerialize(CounterKey key, CrystalJsonWriter writer)
		{
			writer.WriteValue(key.ToAliasString());
		}

		public static CounterKey JsonDeserialize(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			// Null or missing JSON gives the default key, whose code is 0, without any parsing.
			if (value.IsNullOrMissing())
			{
				return default(CounterKey);
			}

			return FromAliasString(value.As<string>());
		}

		#region Units

		/// <summary>
		/// Starting point for a fluent chain: the shared defaults with only the unit chosen, so In
		/// of click, page, sheet or cm2 equals Clicks, Pages, Sheets or Cm2.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CounterKey In(CounterUnit unit)
		{
			return new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, Renvolia.Monitoring.Common.PageSize.None, ColorType.all, DuplexMode.both, Renvolia.Monitoring.Common.Coverage.unknown, unit);
		}

		/// <summary>
		/// Same as Builder.As: only the unit bits change.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey As(CounterUnit unit)
		{
			return new CounterKey(Builder.UpdateUnit(this.Code, unit));
		}

		#endregion

		#region Types

		/// <summary>
		/// Each fluent method below copies the code, changes one field through a Builder update
		/// helper and returns a new key, leaving the receiver as it was. For example,
		/// Pages.Print().InColor() has unit page, type print and color color.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey OfType(FunctionType type)
		{
			return new CounterKey(Builder.UpdateType(this.Code, type));
		}

		/// <summary>
		/// Total, Print, Copy, Scan, FaxIn and FaxOut are methods here but properties on Builder.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey Total()
		{
			return OfType(FunctionType.total);
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey Print()
		{
			return OfType(FunctionType.print);
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey Copy()
		{
			return OfType(FunctionType.copy);
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey Scan()
		{
			return OfType(FunctionType.scan);
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey FaxIn()
		{
			return OfType(FunctionType.faxIn);
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey FaxOut()
		{
			return OfType(FunctionType.faxOut);
		}

		/// <summary>
		/// Has no Builder counterpart; the marker life count type is reached from a Builder only
		/// through OfType.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey PrtMarkerLifeCount()
		{
			return OfType(FunctionType.prtMarkerLifeCount);
		}

		#endregion

		#region PaperSizeCategory

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey In(PaperSizeCategory size)
		{
			return new CounterKey(Builder.UpdatePaperSize(this.Code, size));
		}

		/// <summary>
		/// Large and Small set bigSize and smallSize, like the Builder properties of the same
		/// names.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey Large()
		{
			return In(PaperSizeCategory.bigSize);
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey Small()
		{
			return In(PaperSizeCategory.smallSize);
		}

		#endregion

		#region PageSize

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey In(PageSize pageSize)
		{
			return new CounterKey(Builder.UpdatePageSize(this.Code, pageSize));
		}

		/// <summary>
		/// A null page size becomes default(PageSize), the numeric value 0, which ToAliasString
		/// then leaves out.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining), Obsolete]
		public CounterKey In(PageSize? pageSize)
		{
			return new CounterKey(Builder.UpdatePageSize(this.Code, pageSize.GetValueOrDefault()));
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey InA4()
		{
			return In(Renvolia.Monitoring.Common.PageSize.A4);
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey InA3()
		{
			return In(Renvolia.Monitoring.Common.PageSize.A3);
		}

		#endregion

		#region ColorType

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey In(ColorType color)
		{
			return new CounterKey(Builder.UpdateColor(this.Code, color));
		}

		/// <summary>
		/// Sets only the color field; the InColor(coverage) overload below also sets coverage.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey InColor()
		{
			return new CounterKey(Builder.UpdateColor(this.Code, ColorType.color));
		}

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey InColor(Coverage coverage)
		{
			return new CounterKey(Builder.UpdateCoverage(Builder.UpdateColor(this.Code, ColorType.color), coverage));
		}

		/// <summary>
		/// Stores bw, so IsColor becomes false.
		/// </summary>
		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey InMonochrome()
		{
			return new CounterKey(Builder.UpdateColor(this.Code, ColorType.bw));
		}

		#endregion

		#region Coverage

		[Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CounterKey In(Coverage coverage)
		{
			return new CounterKey(Builder.UpdateCoverage(this.Code, coverage));
		}

		#endregion

		#region DuplexMode

		/// <summary>
		/// Accepts any duplex mode, including dimplex and both; InSimplex and InDuplex set the two
		/// common modes.
		/// </summary>
		[Pure]
		public CounterKey In(DuplexMode duplex)
		{
			return new CounterKey(Builder.UpdateDuplex(this.Code, duplex));
		}

		[Pure]
		public CounterKey InSimplex()
		{
			return new CounterKey(Builder.UpdateDuplex(this.Code, DuplexMode.simplex));
		}

		[Pure]
		public CounterKey InDuplex()
		{
			return new CounterKey(Builder.UpdateDuplex(this.Code, DuplexMode.duplex));
		}

		#endregion

		/// <summary>Nombre de clicks</summary>
		public static CounterKey Clicks { get; } = new CounterKey(
			type: FunctionType.total,
			size: PaperSizeCategory.irrelevant,
			pageSize: Renvolia.Monitoring.Common.PageSize.None,
			color: ColorType.all,
			coverage: Renvolia.Monitoring.Common.Coverage.unknown,
			duplex: DuplexMode.both,
			unit: CounterUnit.click
		);

		/// <summary>Nombre de pages</summary>
		public static CounterKey Pages { get; } = new CounterKey(
			type: FunctionType.total,
			size: PaperSizeCategory.irrelevant,
			pageSize: Renvolia.Monitoring.Common.PageSize.None,
			color: ColorType.all,
			coverage: Renvolia.Monitoring.Common.Coverage.unknown,
			duplex: DuplexMode.both,
			unit: CounterUnit.page
		);

		/// <summary>Nombre de sheets</summary>
		public static CounterKey Sheets { get; } = new CounterKey(
			type: FunctionType.total,
			size: PaperSizeCategory.irrelevant,
			pageSize: Renvolia.Monitoring.Common.PageSize.None,
			color: ColorType.all,
			coverage: Renvolia.Monitoring.Common.Coverage.unknown,
			duplex: DuplexMode.both,
			unit: CounterUnit.sheet
		);

		/// <summary>Nombre de centimètres carrés</summary>
		public static CounterKey Cm2 { get; } = new CounterKey(
			type: FunctionType.total,
			size: PaperSizeCategory.irrelevant,
			pageSize: Renvolia.Monitoring.Common.PageSize.None,
			color: ColorType.all,
			coverage: Renvolia.Monitoring.Common.Coverage.unknown,
			duplex: DuplexMode.both,
			unit: CounterUnit.cm2
		);

	}
}
