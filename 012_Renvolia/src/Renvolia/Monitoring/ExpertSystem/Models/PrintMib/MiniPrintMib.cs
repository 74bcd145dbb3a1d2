/*
 * Row types for printer MIB tables, whose properties are tied to table columns by OidIndex. Each
 * type's static GetPropertyFromPdu turns one SNMP value into the type of the named property, and
 * returns null for a name it does not handle. The "Mini" types keep the raw bytes as a Slice and
 * never look at the encoding table. The other types first require encodings and its Console entry
 * to be non-null, even when the property asked for is numeric, and then decode text with that
 * encoding.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using System;
using System.Diagnostics;
using static Renvolia.Monitoring.ExpertSystem.Rules.RulesHelpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
#pragma warning disable 649

	//RFC-3805 like
	public sealed class MiniPrtAlert
	{
		/// <summary>Description de l'alerte</summary>
		[OidIndex(8 /* prtAlertPrtAlertEntry - prtAlertDescription */, Primary = true)]
		public Slice Description { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			switch (property)
			{
				case nameof(Description):
					// The bytes are returned undecoded, so encodings is not used here and may be
					// null.
					return pdu.RawData;
			}

			return default;
		}
	}

	//RFC-3805 like
	public sealed class PrtConsoleDisplayBuffer
	{

		/// <summary>Index dans la table (begin '1')</summary>
		[OidIndex(1 /* prtConsoleDisplayBufferEntry - prtConsoleDisplayBufferIndex */)]
		public int Index { get; set; }

		/// <summary>Ligne de texte du panel opératrice</summary>
		[OidIndex(2 /* prtConsoleDisplayBufferEntry - prtConsoleDisplayBufferText */)]
		public string Text { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Console;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					// When the value is not an integer, the last component of the instance OID is
					// used as the index; an OID ending in .2.5 gives 5.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;
				}

				case nameof(Text):
				{
					// Text is decoded with the console encoding, and TrimChars is stripped.
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				}
			}

			return default;
		}

		public override string ToString()
		{
			return $"{this.Index}-{this.Text}";
		}

	}

	//RFC-3805 like
	public sealed class MiniPrtConsoleDisplayBuffer
	{

		/// <summary>Ligne de texte du panel opératrice</summary>
		[OidIndex(2 /* prtConsoleDisplayBufferEntry - prtConsoleDisplayBufferText */, Primary = true)]
		public Slice Text { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			switch (property)
			{
				case nameof(Text):
				{
					return pdu.RawData;
				}
			}

			return default;
		}

	}

	public sealed class PrtConsoleLights
	{

		/// <summary>Index dans la table (= '1')</summary>
		[OidIndex(1 /* prtConsoleLightEntry - prtConsoleLightIndex */)]
		public int Index { get; set; }

		/// <summary>Durée d'allumage</summary>
		[OidIndex(2 /* prtConsoleLightEntry - prtConsoleOnTime */)]
		public int? OnTime { get; set; }

		/// <summary>Durée d'extinction</summary>
		[OidIndex(3 /* prtConsoleLightEntry - prtConsoleOffTime */)]
		public int? OffTime { get; set; }

		/// <summary>Couleur de la led</summary>
		[OidIndex(4 /* prtConsoleLightEntry - prtConsoleColor */)]
		public PrtConsoleColorTC? Color { get; set; }

		/// <summary>Description de la led (valerur libre)</summary>
		[OidIndex(5 /* prtConsoleLightEntry - prtConsoleDescription */)]
		public string Description { get; set; }

		/// <summary>true: Ancienne indication = Allumée fixe, false: ancienne indication = éteinte</summary>
		public bool? IsOn
		{
			// Both times zero, or only OffTime positive, means off. Only OnTime positive, or both
			// positive (blinking), means on. Any other mix, for example OnTime 500 with OffTime
			// null, fails every lifted comparison and yields null.
			get
			{
				if (this.OnTime == 0 && this.OffTime == 0) return false;
				if (this.OnTime == 0 && this.OffTime > 0) return false;
				if (this.OffTime == 0 && this.OnTime > 0) return true;
				if (this.OnTime > 0 && this.OffTime > 0) return true;

				return null;
			}
		}

		/// <summary>true: ancienne indication = clignotante</summary>
		public bool IsBlinking => this.OnTime > 0 && this.OffTime > 0;

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Console;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;
				}

				case nameof(OnTime):
				{
					// An unreadable value gives null. A negative value is clamped to 0, breaking
					// into an attached debugger first, so IsOn then treats that side as zero.
					if (!pdu.TryGetValueAsInt32(out var value)) return default(int?);
					if (value < 0)
					{
						if (Debugger.IsAttached) Debugger.Break();
						return 0;
					}
					return value;
				}

				case nameof(OffTime):
				{
					if (!pdu.TryGetValueAsInt32(out var value)) return default(int?);
					if (value < 0)
					{
						if (Debugger.IsAttached) Debugger.Break();
						return 0;
					}
					return value;
				}

				case nameof(Color):
				{
					if (!pdu.TryGetValueAsInt32(out var x)) return default(PrtConsoleColorTC?);
					// The number is cast without checking Enum.IsDefined, so a value outside the
					// named members still becomes a PrtConsoleColorTC.
					return x != null ? (PrtConsoleColorTC) x.Value : default(PrtConsoleColorTC?);
				}

				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, TrimChars);
				}
			}

			return default;
		}

		public override string ToString()
		{
			// With Index 1, OnTime 500, OffTime 500 and Description "Ready", this gives
			// "1-ON-Blinking-<color>-Ready". If IsOn is null, "OFF" is printed.
			return $"{this.Index}-{(this.IsOn == true ? "ON" + (this.IsBlinking ? "-Blinking" : "") : "OFF")}-{this.Color}-{this.Description}";
		}

	}

#pragma warning restore 649

}
