/*
 * Models per-media-size impression meters read over SNMP, then merged into summary records. Three
 * classes hold the same fifteen nullable counters, tagged with OidIndex numbers 1 to 15, plus a
 * MediaSize tagged with a bare OidIndex. Each class's static GetPropertyFromPdu converts one PDU
 * into the value for a named property: it reads the PDU value as a double for counters, or takes
 * the media size from the OID itself. HasExtraCategory flags rows with a positive counter outside
 * the four main ones, and ToString prints that flag beside those four. The merged classes and the
 * CounterValues struct then group total, mono, color and blank figures by usage kind or by sided
 * mode for one media size.
 */
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.JamCounters
{

	/// <summary>
	/// One row of impression counters for a single media size. Its properties are filled by
	/// property name through GetPropertyFromPdu, one PDU per property.
	/// </summary>
	public class HpPrintMeterImpressionCount
	{
		/// <summary>
		/// Monochrome is the only index in this class marked Primary; every other counter carries a
		/// plain index from 2 to 15.
		/// </summary>
		[OidIndex(1, Primary = true)] public double? Monochrome { get; set; }
		[OidIndex(2)] public double? Color { get; set; }
		[OidIndex(3)] public double? CompositeBlack { get; set; }
		[OidIndex(4)] public double? GeneralOfficeAccent { get; set; }
		[OidIndex(5)] public double? GeneralOfficeColor { get; set; }
		[OidIndex(6)] public double? ProfessionalAccent { get; set; }
		[OidIndex(7)] public double? ProfessionalColor { get; set; }
		[OidIndex(8)] public double? PresentationAccent { get; set; }
		[OidIndex(9)] public double? PresentationColor { get; set; }
		[OidIndex(10)] public double? MaxDpiAccent { get; set; }
		[OidIndex(11)] public double? MaxDpiColor { get; set; }
		[OidIndex(12)] public double? Blank { get; set; }
		[OidIndex(13)] public double? Total { get; set; }
		[OidIndex(14)] public double? AccentColor { get; set; }
		[OidIndex(15)] public double? FullColor { get; set; }
		/// <summary>
		/// Unlike the counters, this value is not read from the PDU payload; GetPropertyFromPdu
		/// derives it from the PDU's OID.
		/// </summary>
		[OidIndex]     public HpMediaSize MediaSize { get; set; }

		/// <summary>
		/// Scans eleven counters in a fixed order and returns at the first positive one. It skips
		/// Monochrome, Color, Blank and Total, so a row with only those filled prints as "[-]". A
		/// null, zero, negative or NaN counter never satisfies the check, because NaN &gt; 0 is
		/// false. Example: CompositeBlack null, GeneralOfficeAccent 0, FullColor 3 gives true,
		/// decided only at the last check.
		/// </summary>
		public bool HasExtraCategory
		{
			get
			{
				if (this.CompositeBlack.HasValue)
				{
					if (this.CompositeBlack.Value > 0)
					{
						return true;
					}
				}

				if (this.GeneralOfficeAccent.HasValue)
				{
					if (this.GeneralOfficeAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.GeneralOfficeColor.HasValue)
				{
					if (this.GeneralOfficeColor.Value > 0)
					{
						return true;
					}
				}

				if (this.ProfessionalAccent.HasValue)
				{
					if (this.ProfessionalAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.ProfessionalColor.HasValue)
				{
					if (this.ProfessionalColor.Value > 0)
					{
						return true;
					}
				}

				if (this.PresentationAccent.HasValue)
				{
					if (this.PresentationAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.PresentationColor.HasValue)
				{
					if (this.PresentationColor.Value > 0)
					{
						return true;
					}
				}

				if (this.MaxDpiAccent.HasValue)
				{
					if (this.MaxDpiAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.MaxDpiColor.HasValue)
				{
					if (this.MaxDpiColor.Value > 0)
					{
						return true;
					}
				}

				if (this.AccentColor.HasValue)
				{
					if (this.AccentColor.Value > 0)
					{
						return true;
					}
				}

				if (this.FullColor.HasValue)
				{
					if (this.FullColor.Value > 0)
					{
						return true;
					}
				}

				// Reached when every checked counter is null or not positive, including a freshly
				// created row with all counters null.
				return false;
			}
		}

		/// <summary>
		/// Requires encodings and encodings.Default to be non-null before any property is handled.
		/// The case labels use nameof, so renaming a property keeps its label in step. A property
		/// name with no case returns null rather than failing.
		/// </summary>
		public static object GetPropertyFromPdu(
			ISnmpDataBlock pdu,
			string property,
			EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				// If the PDU value cannot be read as a double, the counter is null. Otherwise the
				// double goes through HpHelpers.GetValueOrNull, which decides whether it is kept
				// or turned into null. Every counter case below follows this same pattern.
				case nameof(Monochrome): return pdu.TryGetValueAsDouble(out var monochrome) ? HpHelpers.GetValueOrNull(monochrome) : null;
				case nameof(Color): return pdu.TryGetValueAsDouble(out var color) ? HpHelpers.GetValueOrNull(color) : null;
				case nameof(CompositeBlack): return pdu.TryGetValueAsDouble(out var compositeBlack) ? HpHelpers.GetValueOrNull(compositeBlack) : null;
				case nameof(GeneralOfficeAccent): return pdu.TryGetValueAsDouble(out var general_office_accent) ? HpHelpers.GetValueOrNull(general_office_accent) : null;
				case nameof(GeneralOfficeColor): return pdu.TryGetValueAsDouble(out var generalOfficeColor) ? HpHelpers.GetValueOrNull(generalOfficeColor) : null;
				case nameof(ProfessionalAccent): return pdu.TryGetValueAsDouble(out var professional_accent) ? HpHelpers.GetValueOrNull(professional_accent) : null;
				case nameof(ProfessionalColor): return pdu.TryGetValueAsDouble(out var professional_color) ? HpHelpers.GetValueOrNull(professional_color) : null;
				case nameof(PresentationAccent): return pdu.TryGetValueAsDouble(out var presentation_accent) ? HpHelpers.GetValueOrNull(presentation_accent) : null;
				case nameof(PresentationColor): return pdu.TryGetValueAsDouble(out var presentation_color) ? HpHelpers.GetValueOrNull(presentation_color) : null;
				case nameof(MaxDpiAccent): return pdu.TryGetValueAsDouble(out var max_dpi_accent) ? HpHelpers.GetValueOrNull(max_dpi_accent) : null;
				case nameof(MaxDpiColor): return pdu.TryGetValueAsDouble(out var maxDpiColor) ? HpHelpers.GetValueOrNull(maxDpiColor) : null;
				case nameof(Blank): return pdu.TryGetValueAsDouble(out var blank) ? HpHelpers.GetValueOrNull(blank) : null;
				case nameof(Total): return pdu.TryGetValueAsDouble(out var total) ? HpHelpers.GetValueOrNull(total) : null;
				case nameof(AccentColor): return pdu.TryGetValueAsDouble(out var accentColor) ? HpHelpers.GetValueOrNull(accentColor) : null;
				case nameof(FullColor): return pdu.TryGetValueAsDouble(out var fullColor) ? HpHelpers.GetValueOrNull(fullColor) : null;
				// Ignores the PDU value and casts the OID's next-to-last component to HpMediaSize.
				// For an OID ending in 7.1, that gives (HpMediaSize)7. A number with no matching
				// member still casts, producing an unnamed enum value rather than an error.
				case nameof(MediaSize): return (HpMediaSize)pdu.Oid.NextToLast;
				default: return null;
			}
		}

		/// <summary>
		/// The media size is left-aligned in 32 characters. Each counter is right-aligned in 7 with
		/// N0 formatting in the current culture, so 12345.0 prints as " 12,345" with an en-US
		/// separator. A null counter prints as seven spaces.
		/// </summary>
		public override string ToString()
		{
			return $"{(this.HasExtraCategory ? "[+]" : "[-]")} Size = {this.MediaSize,-32}; Mono = {this.Monochrome,7:N0}; Color = {this.Color,7:N0}; Blank = {this.Blank,7:N0}; Total = {this.Total,7:N0}";
		}

	}

	/// <summary>
	/// Repeats the members and logic of HpPrintMeterImpressionCount member for member but shares no
	/// code with it. An edit to one class's counters, switch or format string does not carry over
	/// to the others.
	/// </summary>
	public sealed class HpPrintMeterImpressionFaxCount
	{
		/// <summary>
		/// As in the first class, Monochrome is the single Primary index, and the numbering 1 to 15
		/// matches the other two classes.
		/// </summary>
		[OidIndex(1, Primary = true)] public double? Monochrome { get; set; }
		[OidIndex(2)] public double? Color { get; set; }
		[OidIndex(3)] public double? CompositeBlack { get; set; }
		[OidIndex(4)] public double? GeneralOfficeAccent { get; set; }
		[OidIndex(5)] public double? GeneralOfficeColor { get; set; }
		[OidIndex(6)] public double? ProfessionalAccent { get; set; }
		[OidIndex(7)] public double? ProfessionalColor { get; set; }
		[OidIndex(8)] public double? PresentationAccent { get; set; }
		[OidIndex(9)] public double? PresentationColor { get; set; }
		[OidIndex(10)] public double? MaxDpiAccent { get; set; }
		[OidIndex(11)] public double? MaxDpiColor { get; set; }
		[OidIndex(12)] public double? Blank { get; set; }
		[OidIndex(13)] public double? Total { get; set; }
		[OidIndex(14)] public double? AccentColor { get; set; }
		[OidIndex(15)] public double? FullColor { get; set; }
		[OidIndex] public HpMediaSize MediaSize { get; set; }

		/// <summary>
		/// Same rule as the first class: true at the first of the eleven extra counters that is
		/// positive, false when all are null or not positive.
		/// </summary>
		public bool HasExtraCategory
		{
			get
			{
				if (this.CompositeBlack.HasValue)
				{
					if (this.CompositeBlack.Value > 0)
					{
						return true;
					}
				}

				if (this.GeneralOfficeAccent.HasValue)
				{
					if (this.GeneralOfficeAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.GeneralOfficeColor.HasValue)
				{
					if (this.GeneralOfficeColor.Value > 0)
					{
						return true;
					}
				}

				if (this.ProfessionalAccent.HasValue)
				{
					if (this.ProfessionalAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.ProfessionalColor.HasValue)
				{
					if (this.ProfessionalColor.Value > 0)
					{
						return true;
					}
				}

				if (this.PresentationAccent.HasValue)
				{
					if (this.PresentationAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.PresentationColor.HasValue)
				{
					if (this.PresentationColor.Value > 0)
					{
						return true;
					}
				}

				if (this.MaxDpiAccent.HasValue)
				{
					if (this.MaxDpiAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.MaxDpiColor.HasValue)
				{
					if (this.MaxDpiColor.Value > 0)
					{
						return true;
					}
				}

				if (this.AccentColor.HasValue)
				{
					if (this.AccentColor.Value > 0)
					{
						return true;
					}
				}

				if (this.FullColor.HasValue)
				{
					if (this.FullColor.Value > 0)
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Same contract checks and property switch as the first class. An unknown property name
		/// yields null, and MediaSize comes from the OID, not from the value.
		/// </summary>
		public static object GetPropertyFromPdu(
			ISnmpDataBlock pdu,
			string property,
			EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case nameof(Monochrome): return pdu.TryGetValueAsDouble(out var monochrome) ? HpHelpers.GetValueOrNull(monochrome) : null;
				case nameof(Color): return pdu.TryGetValueAsDouble(out var color) ? HpHelpers.GetValueOrNull(color) : null;
				case nameof(CompositeBlack): return pdu.TryGetValueAsDouble(out var compositeBlack) ? HpHelpers.GetValueOrNull(compositeBlack) : null;
				case nameof(GeneralOfficeAccent): return pdu.TryGetValueAsDouble(out var general_office_accent) ? HpHelpers.GetValueOrNull(general_office_accent) : null;
				case nameof(GeneralOfficeColor): return pdu.TryGetValueAsDouble(out var generalOfficeColor) ? HpHelpers.GetValueOrNull(generalOfficeColor) : null;
				case nameof(ProfessionalAccent): return pdu.TryGetValueAsDouble(out var professional_accent) ? HpHelpers.GetValueOrNull(professional_accent) : null;
				case nameof(ProfessionalColor): return pdu.TryGetValueAsDouble(out var professional_color) ? HpHelpers.GetValueOrNull(professional_color) : null;
				case nameof(PresentationAccent): return pdu.TryGetValueAsDouble(out var presentation_accent) ? HpHelpers.GetValueOrNull(presentation_accent) : null;
				case nameof(PresentationColor): return pdu.TryGetValueAsDouble(out var presentation_color) ? HpHelpers.GetValueOrNull(presentation_color) : null;
				case nameof(MaxDpiAccent): return pdu.TryGetValueAsDouble(out var max_dpi_accent) ? HpHelpers.GetValueOrNull(max_dpi_accent) : null;
				case nameof(MaxDpiColor): return pdu.TryGetValueAsDouble(out var maxDpiColor) ? HpHelpers.GetValueOrNull(maxDpiColor) : null;
				case nameof(Blank): return pdu.TryGetValueAsDouble(out var blank) ? HpHelpers.GetValueOrNull(blank) : null;
				case nameof(Total): return pdu.TryGetValueAsDouble(out var total) ? HpHelpers.GetValueOrNull(total) : null;
				case nameof(AccentColor): return pdu.TryGetValueAsDouble(out var accentColor) ? HpHelpers.GetValueOrNull(accentColor) : null;
				case nameof(FullColor): return pdu.TryGetValueAsDouble(out var fullColor) ? HpHelpers.GetValueOrNull(fullColor) : null;
				// The media size again comes from Oid.NextToLast, so the OID layout is shared by
				// all three counter classes.
				case nameof(MediaSize): return (HpMediaSize)pdu.Oid.NextToLast;
				default: return null;
			}
		}

		/// <summary>
		/// Uses the same column widths as the other classes, so their lines align when printed
		/// together.
		/// </summary>
		public override string ToString()
		{
			return $"{(this.HasExtraCategory ? "[+]" : "[-]")} Size = {this.MediaSize,-32}; Mono = {this.Monochrome,7:N0}; Color = {this.Color,7:N0}; Blank = {this.Blank,7:N0}; Total = {this.Total,7:N0}";
		}

	}

	/// <summary>
	/// Third copy of the same row shape. It is kept as a separate sealed type, so its values can be
	/// told apart from the other two by type alone.
	/// </summary>
	public sealed class HpPrintMeterImpressionTotalCount
	{
		[OidIndex(1, Primary = true)] public double? Monochrome { get; set; }
		[OidIndex(2)] public double? Color { get; set; }
		[OidIndex(3)] public double? CompositeBlack { get; set; }
		[OidIndex(4)] public double? GeneralOfficeAccent { get; set; }
		[OidIndex(5)] public double? GeneralOfficeColor { get; set; }
		[OidIndex(6)] public double? ProfessionalAccent { get; set; }
		[OidIndex(7)] public double? ProfessionalColor { get; set; }
		[OidIndex(8)] public double? PresentationAccent { get; set; }
		[OidIndex(9)] public double? PresentationColor { get; set; }
		[OidIndex(10)] public double? MaxDpiAccent { get; set; }
		[OidIndex(11)] public double? MaxDpiColor { get; set; }
		[OidIndex(12)] public double? Blank { get; set; }
		[OidIndex(13)] public double? Total { get; set; }
		[OidIndex(14)] public double? AccentColor { get; set; }
		[OidIndex(15)] public double? FullColor { get; set; }
		[OidIndex] public HpMediaSize MediaSize { get; set; }

		/// <summary>
		/// Identical extra-category test. Total is not among the checked counters, so a large Total
		/// alone still yields false.
		/// </summary>
		public bool HasExtraCategory
		{
			get
			{
				if (this.CompositeBlack.HasValue)
				{
					if (this.CompositeBlack.Value > 0)
					{
						return true;
					}
				}

				if (this.GeneralOfficeAccent.HasValue)
				{
					if (this.GeneralOfficeAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.GeneralOfficeColor.HasValue)
				{
					if (this.GeneralOfficeColor.Value > 0)
					{
						return true;
					}
				}

				if (this.ProfessionalAccent.HasValue)
				{
					if (this.ProfessionalAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.ProfessionalColor.HasValue)
				{
					if (this.ProfessionalColor.Value > 0)
					{
						return true;
					}
				}

				if (this.PresentationAccent.HasValue)
				{
					if (this.PresentationAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.PresentationColor.HasValue)
				{
					if (this.PresentationColor.Value > 0)
					{
						return true;
					}
				}

				if (this.MaxDpiAccent.HasValue)
				{
					if (this.MaxDpiAccent.Value > 0)
					{
						return true;
					}
				}

				if (this.MaxDpiColor.HasValue)
				{
					if (this.MaxDpiColor.Value > 0)
					{
						return true;
					}
				}

				if (this.AccentColor.HasValue)
				{
					if (this.AccentColor.Value > 0)
					{
						return true;
					}
				}

				if (this.FullColor.HasValue)
				{
					if (this.FullColor.Value > 0)
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Same conversion as the other two classes; the encodings argument must be non-null and
		/// have a non-null Default.
		/// </summary>
		public static object GetPropertyFromPdu(
			ISnmpDataBlock pdu,
			string property,
			EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case nameof(Monochrome): return pdu.TryGetValueAsDouble(out var monochrome) ? HpHelpers.GetValueOrNull(monochrome) : null;
				case nameof(Color): return pdu.TryGetValueAsDouble(out var color) ? HpHelpers.GetValueOrNull(color) : null;
				case nameof(CompositeBlack): return pdu.TryGetValueAsDouble(out var compositeBlack) ? HpHelpers.GetValueOrNull(compositeBlack) : null;
				case nameof(GeneralOfficeAccent): return pdu.TryGetValueAsDouble(out var general_office_accent) ? HpHelpers.GetValueOrNull(general_office_accent) : null;
				case nameof(GeneralOfficeColor): return pdu.TryGetValueAsDouble(out var generalOfficeColor) ? HpHelpers.GetValueOrNull(generalOfficeColor) : null;
				case nameof(ProfessionalAccent): return pdu.TryGetValueAsDouble(out var professional_accent) ? HpHelpers.GetValueOrNull(professional_accent) : null;
				case nameof(ProfessionalColor): return pdu.TryGetValueAsDouble(out var professional_color) ? HpHelpers.GetValueOrNull(professional_color) : null;
				case nameof(PresentationAccent): return pdu.TryGetValueAsDouble(out var presentation_accent) ? HpHelpers.GetValueOrNull(presentation_accent) : null;
				case nameof(PresentationColor): return pdu.TryGetValueAsDouble(out var presentation_color) ? HpHelpers.GetValueOrNull(presentation_color) : null;
				case nameof(MaxDpiAccent): return pdu.TryGetValueAsDouble(out var max_dpi_accent) ? HpHelpers.GetValueOrNull(max_dpi_accent) : null;
				case nameof(MaxDpiColor): return pdu.TryGetValueAsDouble(out var maxDpiColor) ? HpHelpers.GetValueOrNull(maxDpiColor) : null;
				case nameof(Blank): return pdu.TryGetValueAsDouble(out var blank) ? HpHelpers.GetValueOrNull(blank) : null;
				case nameof(Total): return pdu.TryGetValueAsDouble(out var total) ? HpHelpers.GetValueOrNull(total) : null;
				case nameof(AccentColor): return pdu.TryGetValueAsDouble(out var accentColor) ? HpHelpers.GetValueOrNull(accentColor) : null;
				case nameof(FullColor): return pdu.TryGetValueAsDouble(out var fullColor) ? HpHelpers.GetValueOrNull(fullColor) : null;
				// A cast from the OID, so this case cannot fail on a non-numeric PDU value the way
				// the counter cases return null.
				case nameof(MediaSize): return (HpMediaSize)pdu.Oid.NextToLast;
				default: return null;
			}
		}

		/// <summary>
		/// A "[+]" prefix means at least one of the eleven extra counters is positive.
		/// </summary>
		public override string ToString()
		{
			return $"{(this.HasExtraCategory ? "[+]" : "[-]")} Size = {this.MediaSize,-32}; Mono = {this.Monochrome,7:N0}; Color = {this.Color,7:N0}; Blank = {this.Blank,7:N0}; Total = {this.Total,7:N0}";
		}

	}

	/// <summary>
	/// The debugger shows only the media size, so the four CounterValues must be expanded to be
	/// inspected.
	/// </summary>
	[DebuggerDisplay("{HpMediaSize}")]
	public sealed class HpPrintMeterMerged
	{

		/// <summary>
		/// The media size that all four counter groups below refer to.
		/// </summary>
		public HpMediaSize HpMediaSize { get; set; }

		/// <summary>
		/// CounterValues is a struct, so this property returns a copy. To change one figure, read
		/// the value, set it and assign it back; assigning to Print.Mono directly does not compile.
		/// </summary>
		public CounterValues Print { get; set; }

		public CounterValues Copy { get; set; }

		public CounterValues Fax { get; set; }

		/// <summary>
		/// Stored separately from Print, Copy and Fax. Nothing in this class computes it from them
		/// or checks that it matches their sum.
		/// </summary>
		public CounterValues Total { get; set; }

	}

	/// <summary>
	/// Same shape as HpPrintMeterMerged, but the groups are keyed by sided mode instead of by usage
	/// kind.
	/// </summary>
	[DebuggerDisplay("{HpMediaSize}")]
	public sealed class HpPrintMeterSimplexAndDuplexAndDimplexMerged
	{

		public HpMediaSize HpMediaSize { get; set; }

		/// <summary>
		/// Struct-typed like the other groups, so edits must go through a copy that is assigned
		/// back.
		/// </summary>
		public CounterValues Simplex { get; set; }

		public CounterValues Duplex { get; set; }

		public CounterValues Dimplex { get; set; }

		/// <summary>
		/// A stored figure; it is not derived here from Simplex, Duplex and Dimplex.
		/// </summary>
		public CounterValues Total { get; set; }

	}

	/// <summary>
	/// A value type holding four CounterValue figures. Its default instance has every figure at its
	/// own default, and copying it copies all four.
	/// </summary>
	public struct CounterValues
	{

		/// <summary>
		/// Checks Total, Mono, Color and Blank in that order and stops at the first that reports a
		/// value. It is false only when none of the four does.
		/// </summary>
		public bool HasValue => this.Total.HasValue || this.Mono.HasValue || this.Color.HasValue || this.Blank.HasValue;

		public CounterValue Total { get; set; }

		public CounterValue Mono { get; set; }

		public CounterValue Color { get; set; }

		public CounterValue Blank { get; set; }

		/// <summary>
		/// Each figure is printed through CounterValue's own ToString, in the order Total, Mono,
		/// Color, Blank.
		/// </summary>
		public override string ToString()
		{
			return $"Total: {this.Total}; Mono: {this.Mono}; Color: {this.Color}; Blank: {this.Blank}";
		}

	}

}
