/*
 * Models HP print-meter counters read over SNMP: three classes hold fifteen nullable double
 * counters per impression category, and two hold nullable integer values for black, cyan, magenta
 * and yellow. In the three counter classes, the static GetPropertyFromPdu turns one SNMP data
 * block into the value for one named property, or into an enum key taken from the OID.
 * HasExtraCategory reports whether any counter beyond mono, color, blank and total is positive.
 * ToString prints that flag together with the main counters for a one-line view. The classes keep
 * no shared state, and each counter class repeats the same pattern with its own key property.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.JamCounters
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
	using Renvolia.Networking.Snmp;

	/// <summary>
	/// Counter totals with no key property, so a single instance holds one set of category values;
	/// every counter is nullable so that a missing or unreadable value stays distinct from zero.
	/// </summary>
	public class HpPrintMeterEquivalentImpressionCategoryTotal
	{

		[OidIndex(1, false)]
		public double? Monochrome { get; set; }

		[OidIndex(2, false)]
		public double? Color { get; set; }

		[OidIndex(3, false)]
		public double? CompositeBlack { get; set; }

		[OidIndex(4, false)]
		public double? GeneralOfficeAccent { get; set; }

		[OidIndex(5, false)]
		public double? GeneralOfficeColor { get; set; }

		[OidIndex(6, false)]
		public double? ProfessionalAccent { get; set; }

		[OidIndex(7, false)]
		public double? ProfessionalColor { get; set; }

		[OidIndex(8, false)]
		public double? PresentationAccent { get; set; }

		[OidIndex(9, false)]
		public double? PresentationColor { get; set; }

		[OidIndex(10, false)]
		public double? MaxDpiAccent { get; set; }

		[OidIndex(11, false)]
		public double? MaxDpiColor { get; set; }

		[OidIndex(12, false)]
		public double? Blank { get; set; }

		[OidIndex(13, false)]
		public double? Total { get; set; }

		[OidIndex(14, false)]
		public double? AccentColor { get; set; }

		[OidIndex(15, false)]
		public double? FullColor { get; set; }


		/// <summary>
		/// A category counts as present only when its value is non-null and strictly positive, so
		/// null, zero and negative all read as absent. Monochrome, Color, Blank and Total are not
		/// checked. For example, Monochrome = 1200, Color = 300, CompositeBlack = 0 and FullColor =
		/// 5 gives true, and only because of FullColor.
		/// </summary>
		public bool HasExtraCategory
		{
			get
			{
				// The checks run in declaration order and return on the first positive value, so
				// the later ones are skipped once any category is found.
				if (this.CompositeBlack != null && this.CompositeBlack > 0) return true;
				if (this.GeneralOfficeAccent != null && this.GeneralOfficeAccent > 0) return true;
				if (this.GeneralOfficeColor != null && this.GeneralOfficeColor > 0) return true;
				if (this.ProfessionalAccent != null && this.ProfessionalAccent > 0) return true;
				if (this.ProfessionalColor != null && this.ProfessionalColor > 0) return true;
				if (this.PresentationAccent != null && this.PresentationAccent > 0) return true;
				if (this.PresentationColor != null && this.PresentationColor > 0) return true;
				if (this.MaxDpiAccent != null && this.MaxDpiAccent > 0) return true;
				if (this.MaxDpiColor != null && this.MaxDpiColor > 0) return true;
				if (this.AccentColor != null && this.AccentColor > 0) return true;
				if (this.FullColor != null && this.FullColor > 0) return true;
				return false;
			}
		}

		/// <summary>
		/// Maps one SNMP value to the property named by the string, which must equal a property
		/// name exactly because the switch compares plain strings. Renaming a property without also
		/// renaming its case makes that property always come back null. A name that matches no
		/// case, or a value that TryGetValueAsDouble cannot read, also yields null.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both checks run before the switch, so a null table or a null default encoding fails
			// even when the requested property would not use it.
			Contract.NotNull(encodings, "encodings");
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case "Monochrome":
					// The read value goes through HpHelpers.GetValueOrNull before it is returned,
					// and every numeric case below follows this same try-then-return shape.
					if (pdu.TryGetValueAsDouble(out double? monochrome))
						return HpHelpers.GetValueOrNull(monochrome);
					break;
				case "Color":
					if (pdu.TryGetValueAsDouble(out double? color))
						return HpHelpers.GetValueOrNull(color);
					break;
				case "CompositeBlack":
					if (pdu.TryGetValueAsDouble(out double? compositeBlack))
						return HpHelpers.GetValueOrNull(compositeBlack);
					break;
				case "GeneralOfficeAccent":
					if (pdu.TryGetValueAsDouble(out double? generalOfficeAccent))
						return HpHelpers.GetValueOrNull(generalOfficeAccent);
					break;
				case "GeneralOfficeColor":
					if (pdu.TryGetValueAsDouble(out double? generalOfficeColor))
						return HpHelpers.GetValueOrNull(generalOfficeColor);
					break;
				case "ProfessionalAccent":
					if (pdu.TryGetValueAsDouble(out double? professionalAccent))
						return HpHelpers.GetValueOrNull(professionalAccent);
					break;
				case "ProfessionalColor":
					if (pdu.TryGetValueAsDouble(out double? professionalColor))
						return HpHelpers.GetValueOrNull(professionalColor);
					break;
				case "PresentationAccent":
					if (pdu.TryGetValueAsDouble(out double? presentationAccent))
						return HpHelpers.GetValueOrNull(presentationAccent);
					break;
				case "PresentationColor":
					if (pdu.TryGetValueAsDouble(out double? presentationColor))
						return HpHelpers.GetValueOrNull(presentationColor);
					break;
				case "MaxDpiAccent":
					if (pdu.TryGetValueAsDouble(out double? maxDpiAccent))
						return HpHelpers.GetValueOrNull(maxDpiAccent);
					break;
				case "MaxDpiColor":
					if (pdu.TryGetValueAsDouble(out double? maxDpiColor))
						return HpHelpers.GetValueOrNull(maxDpiColor);
					break;
				case "Blank":
					if (pdu.TryGetValueAsDouble(out double? blank))
						return HpHelpers.GetValueOrNull(blank);
					break;
				case "Total":
					if (pdu.TryGetValueAsDouble(out double? total))
						return HpHelpers.GetValueOrNull(total);
					break;
				case "AccentColor":
					if (pdu.TryGetValueAsDouble(out double? accentColor))
						return HpHelpers.GetValueOrNull(accentColor);
					break;
				case "FullColor":
					if (pdu.TryGetValueAsDouble(out double? fullColor))
						return HpHelpers.GetValueOrNull(fullColor);
					break;
			}
			// Reached by an unknown property name, or by a known one whose read failed through the
			// break.
			return null;
		}

		/// <summary>
		/// Null counters print as blanks padded to width 7. Values are grouped with no decimals
		/// under the current culture, and a wider value such as 1,234,567 overflows the width
		/// rather than being cut. The "[+]" prefix means HasExtraCategory is true.
		/// </summary>
		public override string ToString()
		{
			return $"{(this.HasExtraCategory ? "[+]" : "[-]")} Mono = {this.Monochrome,7:N0}; Color = {this.Color,7:N0}; Blank = {this.Blank,7:N0}; Total = {this.Total,7:N0}";
		}
	}

	/// <summary>
	/// Same fifteen counters as the category totals, plus a Source key, so each instance holds the
	/// counters for one data source; Monochrome is the one counter marked Primary here.
	/// </summary>
	public class HpPrintMeterEquivalentImpressionCount
	{

		[OidIndex(1, false, Primary = true)]
		public double? Monochrome { get; set; }

		[OidIndex(2, false)]
		public double? Color { get; set; }

		[OidIndex(3, false)]
		public double? CompositeBlack { get; set; }

		[OidIndex(4, false)]
		public double? GeneralOfficeAccent { get; set; }

		[OidIndex(5, false)]
		public double? GeneralOfficeColor { get; set; }

		[OidIndex(6, false)]
		public double? ProfessionalAccent { get; set; }

		[OidIndex(7, false)]
		public double? ProfessionalColor { get; set; }

		[OidIndex(8, false)]
		public double? PresentationAccent { get; set; }

		[OidIndex(9, false)]
		public double? PresentationColor { get; set; }

		[OidIndex(10, false)]
		public double? MaxDpiAccent { get; set; }

		[OidIndex(11, false)]
		public double? MaxDpiColor { get; set; }

		[OidIndex(12, false)]
		public double? Blank { get; set; }

		[OidIndex(13, false)]
		public double? Total { get; set; }

		[OidIndex(14, false)]
		public double? AccentColor { get; set; }

		[OidIndex(15, false)]
		public double? FullColor { get; set; }

		/// <summary>
		/// Filled from the OID rather than from the PDU value; GetPropertyFromPdu shows how.
		/// </summary>
		[OidIndex]
		public HpDataSource Source { get; set; }

		/// <summary>
		/// Same rule as in the category totals: only positive values in the eleven extra categories
		/// count, and Monochrome, Color, Blank and Total are ignored.
		/// </summary>
		public bool HasExtraCategory
		{
			get {
				if (this.CompositeBlack != null && this.CompositeBlack > 0) return true;
				if (this.GeneralOfficeAccent != null && this.GeneralOfficeAccent > 0) return true;
				if (this.GeneralOfficeColor != null && this.GeneralOfficeColor > 0) return true;
				if (this.ProfessionalAccent != null && this.ProfessionalAccent > 0) return true;
				if (this.ProfessionalColor != null && this.ProfessionalColor > 0) return true;
				if (this.PresentationAccent != null && this.PresentationAccent > 0) return true;
				if (this.PresentationColor != null && this.PresentationColor > 0) return true;
				if (this.MaxDpiAccent != null && this.MaxDpiAccent > 0) return true;
				if (this.MaxDpiColor != null && this.MaxDpiColor > 0) return true;
				if (this.AccentColor != null && this.AccentColor > 0) return true;
				if (this.FullColor != null && this.FullColor > 0) return true;
				return false;
			}
		}

		/// <summary>
		/// Same mapping as the category totals, with one more case, Source, that is taken from the
		/// OID and never from the data value.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case "Monochrome":
					if (pdu.TryGetValueAsDouble(out double? monochrome))
						return HpHelpers.GetValueOrNull(monochrome);
					break;
				case "Color":
					if (pdu.TryGetValueAsDouble(out double? color))
						return HpHelpers.GetValueOrNull(color);
					break;
				case "CompositeBlack":
					if (pdu.TryGetValueAsDouble(out double? compositeBlack))
						return HpHelpers.GetValueOrNull(compositeBlack);
					break;
				case "GeneralOfficeAccent":
					if (pdu.TryGetValueAsDouble(out double? generalOfficeAccent))
						return HpHelpers.GetValueOrNull(generalOfficeAccent);
					break;
				case "GeneralOfficeColor":
					if (pdu.TryGetValueAsDouble(out double? generalOfficeColor))
						return HpHelpers.GetValueOrNull(generalOfficeColor);
					break;
				case "ProfessionalAccent":
					if (pdu.TryGetValueAsDouble(out double? professionalAccent))
						return HpHelpers.GetValueOrNull(professionalAccent);
					break;
				case "ProfessionalColor":
					if (pdu.TryGetValueAsDouble(out double? professionalColor))
						return HpHelpers.GetValueOrNull(professionalColor);
					break;
				case "PresentationAccent":
					if (pdu.TryGetValueAsDouble(out double? presentationAccent))
						return HpHelpers.GetValueOrNull(presentationAccent);
					break;
				case "PresentationColor":
					if (pdu.TryGetValueAsDouble(out double? presentationColor))
						return HpHelpers.GetValueOrNull(presentationColor);
					break;
				case "MaxDpiAccent":
					if (pdu.TryGetValueAsDouble(out double? maxDpiAccent))
						return HpHelpers.GetValueOrNull(maxDpiAccent);
					break;
				case "MaxDpiColor":
					if (pdu.TryGetValueAsDouble(out double? maxDpiColor))
						return HpHelpers.GetValueOrNull(maxDpiColor);
					break;
				case "Blank":
					if (pdu.TryGetValueAsDouble(out double? blank))
						return HpHelpers.GetValueOrNull(blank);
					break;
				case "Total":
					if (pdu.TryGetValueAsDouble(out double? total))
						return HpHelpers.GetValueOrNull(total);
					break;
				case "AccentColor":
					if (pdu.TryGetValueAsDouble(out double? accentColor))
						return HpHelpers.GetValueOrNull(accentColor);
					break;
				case "FullColor":
					if (pdu.TryGetValueAsDouble(out double? fullColor))
						return HpHelpers.GetValueOrNull(fullColor);
					break;
				// Casts the second-to-last number of the OID to HpDataSource, so an OID ending in
				// 3.1 gives (HpDataSource)3. A number with no named member still casts and keeps
				// its raw value. This case never returns null and does not call
				// TryGetValueAsDouble.
				case "Source":
					return (HpDataSource)pdu.Oid.NextToLast;
			}
			return null;
		}

		public override string ToString()
		{
			// Source is left-aligned in 15 characters so that the counter columns line up across
			// rows; the counters follow the same width-7 grouped format as the category totals.
			return $"{(this.HasExtraCategory ? "[+]" : "[-]")} Source = {this.Source,-15}; Mono = {this.Monochrome,7:N0}; Color = {this.Color,7:N0}; Blank = {this.Blank,7:N0}; Total = {this.Total,7:N0}";
		}
	}

	/// <summary>
	/// Four nullable integer values, one per colorant, keyed 1 to 4 in CMYK order with black first.
	/// No parsing or formatting is declared here.
	/// </summary>
	public class HpPrintMeterEquivalentImpressionCoverage
	{

		[OidIndex(1, false)]
		public int? Black { get; set; }

		[OidIndex(2, false)]
		public int? Cyan { get; set; }

		[OidIndex(3, false)]
		public int? Magenta { get; set; }

		[OidIndex(4, false)]
		public int? Yellow { get; set; }

	}

	/// <summary>
	/// Same four-colorant layout and keys as the coverage class above, kept as a separate type.
	/// </summary>
	public class HpPrintMeterEquivalentImpressionCoverageByTime
	{

		[OidIndex(1, false)]
		public int? Black { get; set; }

		[OidIndex(2, false)]
		public int? Cyan { get; set; }

		[OidIndex(3, false)]
		public int? Magenta { get; set; }

		[OidIndex(4, false)]
		public int? Yellow { get; set; }

	}

	/// <summary>
	/// Sealed counter set keyed by media size: the same fifteen categories with Monochrome marked
	/// Primary, plus a MediaSize key that GetPropertyFromPdu takes from the OID.
	/// </summary>
	public sealed class HpPrintMeterImpressionCopyCount
	{

		[OidIndex(1, false, Primary = true)]
		public double? Monochrome { get; set; }

		[OidIndex(2, false)]
		public double? Color { get; set; }

		[OidIndex(3, false)]
		public double? CompositeBlack { get; set; }

		[OidIndex(4, false)]
		public double? GeneralOfficeAccent { get; set; }

		[OidIndex(5, false)]
		public double? GeneralOfficeColor { get; set; }

		[OidIndex(6, false)]
		public double? ProfessionalAccent { get; set; }

		[OidIndex(7, false)]
		public double? ProfessionalColor { get; set; }

		[OidIndex(8, false)]
		public double? PresentationAccent { get; set; }

		[OidIndex(9, false)]
		public double? PresentationColor { get; set; }

		[OidIndex(10, false)]
		public double? MaxDpiAccent { get; set; }

		[OidIndex(11, false)]
		public double? MaxDpiColor { get; set; }

		[OidIndex(12, false)]
		public double? Blank { get; set; }

		[OidIndex(13, false)]
		public double? Total { get; set; }

		[OidIndex(14, false)]
		public double? AccentColor { get; set; }

		[OidIndex(15, false)]
		public double? FullColor { get; set; }

		/// <summary>
		/// Comes from the second-to-last number of the OID, not from the data value.
		/// </summary>
		[OidIndex]
		public HpMediaSize MediaSize { get; set; }

		/// <summary>
		/// Identical rule to the other two counter classes, so a change to which categories count
		/// as extra must be made in all three.
		/// </summary>
		public bool HasExtraCategory
		{
			get {
				if (this.CompositeBlack != null && this.CompositeBlack > 0) return true;
				if (this.GeneralOfficeAccent != null && this.GeneralOfficeAccent > 0) return true;
				if (this.GeneralOfficeColor != null && this.GeneralOfficeColor > 0) return true;
				if (this.ProfessionalAccent != null && this.ProfessionalAccent > 0) return true;
				if (this.ProfessionalColor != null && this.ProfessionalColor > 0) return true;
				if (this.PresentationAccent != null && this.PresentationAccent > 0) return true;
				if (this.PresentationColor != null && this.PresentationColor > 0) return true;
				if (this.MaxDpiAccent != null && this.MaxDpiAccent > 0) return true;
				if (this.MaxDpiColor != null && this.MaxDpiColor > 0) return true;
				if (this.AccentColor != null && this.AccentColor > 0) return true;
				if (this.FullColor != null && this.FullColor > 0) return true;
				return false;
			}
		}

		/// <summary>
		/// Numeric cases behave as in the other counter classes; only the key case differs.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			Contract.NotNull(encodings.Default, "encoding");
			switch (property)
			{
				case "Monochrome":
					if (pdu.TryGetValueAsDouble(out double? monochrome))
						return HpHelpers.GetValueOrNull(monochrome);
					break;
				case "Color":
					if (pdu.TryGetValueAsDouble(out double? color))
						return HpHelpers.GetValueOrNull(color);
					break;
				case "CompositeBlack":
					if (pdu.TryGetValueAsDouble(out double? compositeBlack))
						return HpHelpers.GetValueOrNull(compositeBlack);
					break;
				case "GeneralOfficeAccent":
					if (pdu.TryGetValueAsDouble(out double? generalOfficeAccent))
						return HpHelpers.GetValueOrNull(generalOfficeAccent);
					break;
				case "GeneralOfficeColor":
					if (pdu.TryGetValueAsDouble(out double? generalOfficeColor))
						return HpHelpers.GetValueOrNull(generalOfficeColor);
					break;
				case "ProfessionalAccent":
					if (pdu.TryGetValueAsDouble(out double? professionalAccent))
						return HpHelpers.GetValueOrNull(professionalAccent);
					break;
				case "ProfessionalColor":
					if (pdu.TryGetValueAsDouble(out double? professionalColor))
						return HpHelpers.GetValueOrNull(professionalColor);
					break;
				case "PresentationAccent":
					if (pdu.TryGetValueAsDouble(out double? presentationAccent))
						return HpHelpers.GetValueOrNull(presentationAccent);
					break;
				case "PresentationColor":
					if (pdu.TryGetValueAsDouble(out double? presentationColor))
						return HpHelpers.GetValueOrNull(presentationColor);
					break;
				case "MaxDpiAccent":
					if (pdu.TryGetValueAsDouble(out double? maxDpiAccent))
						return HpHelpers.GetValueOrNull(maxDpiAccent);
					break;
				case "MaxDpiColor":
					if (pdu.TryGetValueAsDouble(out double? maxDpiColor))
						return HpHelpers.GetValueOrNull(maxDpiColor);
					break;
				case "Blank":
					if (pdu.TryGetValueAsDouble(out double? blank))
						return HpHelpers.GetValueOrNull(blank);
					break;
				case "Total":
					if (pdu.TryGetValueAsDouble(out double? total))
						return HpHelpers.GetValueOrNull(total);
					break;
				case "AccentColor":
					if (pdu.TryGetValueAsDouble(out double? accentColor))
						return HpHelpers.GetValueOrNull(accentColor);
					break;
				case "FullColor":
					if (pdu.TryGetValueAsDouble(out double? fullColor))
						return HpHelpers.GetValueOrNull(fullColor);
					break;
				// The cast works as for Source: an OID ending in 7.2 gives (HpMediaSize)7, and an
				// unnamed number keeps its raw value instead of failing.
				case "MediaSize":
					return (HpMediaSize)pdu.Oid.NextToLast;
			}
			return null;
		}

		/// <summary>
		/// MediaSize gets a 32-character left-aligned column, wider than Source, before the same
		/// counter columns.
		/// </summary>
		public override string ToString()
		{
			return $"{(this.HasExtraCategory ? "[+]" : "[-]")} Size = {this.MediaSize,-32}; Mono = {this.Monochrome,7:N0}; Color = {this.Color,7:N0}; Blank = {this.Blank,7:N0}; Total = {this.Total,7:N0}";
		}
	}

}
