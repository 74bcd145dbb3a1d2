/*
 * Converts a dynamic counter node, such as one parsed from an accounting log, into typed lists of
 * named counters and named counter groups, and reads them back as integers. Each counter is kept
 * as a significand and a base-ten exponent, and its value is significand × 10^exponent. Lookups
 * match names case-insensitively and take the first match. The file also holds a static table from
 * media size identifiers to display names, a static logging sink, and the media properties of a
 * printed sheet.
 */
namespace Renvolia.WES.HP
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using Renvolia.Diagnostics;

	public static partial class HPAccountingLogParser
	{

		/// <summary>
		/// Both loops read the node's Counter and CounterGroup members as sequences, so the node
		/// must expose both. Each item must carry CounterName and FixedPointNumber.Significand and
		/// Exponent, which are converted to string and int when the code runs.
		/// </summary>
		private static CountersAndCounterGroups ExtractCounters(dynamic node)
		{

			var result = new CountersAndCounterGroups
			{
				Counters = new List<Counter>(),
				CounterGroups = new List<CounterGroup>()
			};

			foreach (dynamic counterNode in (IEnumerable)node.Counter)
			{

				var counter = new Counter
				{
					Name = counterNode.CounterName,
					Significand = counterNode.FixedPointNumber.Significand,
					Exponent = counterNode.FixedPointNumber.Exponent
				};

				result.Counters.Add(counter);

			}

			// Each group gets its own new Counter objects. The counters listed in a group are
			// never added to the top-level Counters list.
			foreach (dynamic counterGroupNode in (IEnumerable)node.CounterGroup)
			{

				var counterGroup = new CounterGroup
				{
					Name = counterGroupNode.CounterGroupName,
					Counters = new List<Counter>()
				};

				foreach (dynamic cg in (IEnumerable)counterGroupNode.Counter)
				{

					var counter = new Counter
					{
						Name = cg.CounterName,
						Significand = cg.FixedPointNumber.Significand,
						Exponent = cg.FixedPointNumber.Exponent
					};

					counterGroup.Counters.Add(counter);

				}

				result.CounterGroups.Add(counterGroup);

			}

			return result;

		}

		/// <summary>
		/// Both lists are set by ExtractCounters. The lookups also treat a null or empty list as
		/// "not found".
		/// </summary>
		[DebuggerDisplay("CountersAndCounterGroups[Counters={Counters.Count} / CounterGroups={CounterGroups.Count}]")]
		private class CountersAndCounterGroups
		{

			public List<Counter> Counters { get; set; }

			public List<CounterGroup> CounterGroups { get; set; }

			/// <summary>
			/// Retourne la valeur d'un compteur, <paramref name="defaultValue"/> s'il n'existe pas
			/// </summary>
			public int GetIntValue(string counterGroupName, string counterName, int defaultValue)
			{
				if (CounterGroups == null || CounterGroups.Count == 0)
				{
					return defaultValue;
				}

				// If two groups share a name regardless of case, only the first is searched.
				CounterGroup cg = CounterGroups.FirstOrDefault(counterGroup => string.Equals(counterGroup.Name, counterGroupName, StringComparison.InvariantCultureIgnoreCase));

				if (cg == null)
				{
					return defaultValue;
				}

				return GetIntValue(cg.Counters, counterName, defaultValue);

			}

			/// <summary>
			/// Retourne la valeur d'un compteur, <paramref name="defaultValue"/> s'il n'existe pas
			/// </summary>
			public int GetIntValue(string counterName, int defaultValue = 0)
			{
				return GetIntValue(Counters, counterName, defaultValue);
			}

			/// <summary>
			/// Retourne la valeur d'un compteur, <paramref name="defaultValue"/> s'il n'existe pas
			/// </summary>
			private int GetIntValue(List<Counter> counters, string counterName, int defaultValue)
			{
				if (counters == null || counters.Count == 0)
				{
					return defaultValue;
				}

				// With duplicate names, the first counter in list order wins.
				Counter c = counters.FirstOrDefault(counter => string.Equals(counter.Name, counterName, StringComparison.InvariantCultureIgnoreCase));

				if (c == null)
				{
					return defaultValue;
				}

				// A negative exponent gives a fractional value, so the default is returned even
				// though the counter exists. For example, significand 15 with exponent -1 (1.5)
				// yields defaultValue.
				if (c.Exponent < 0)
				{
					return defaultValue;
				}

				// With a zero exponent the significand is already the value, so no floating-point
				// step is needed.
				if (c.Exponent == 0)
				{
					return c.Significand;
				}

				// Example: significand 12 and exponent 2 give 1200.0, which becomes 1200.
				// Convert.ToInt32 throws OverflowException when the product exceeds the int range,
				// for example 5 with exponent 10.
				double value = c.Significand * Math.Pow(10, c.Exponent);

				return Convert.ToInt32(value);

			}

		}

		[DebuggerDisplay("CounterGroup[Name={Name} / Counters={Counters.Count}]")]
		private class CounterGroup
		{

			public string Name { get; set; }

			public List<Counter> Counters { get; set; }

		}

		[DebuggerDisplay("Counter[Name={Name} / Significand={Significand} / Exponent={Exponent} / Value={Value}]")]
		private class Counter
		{
			public string Name { get; set; }

			public int Significand { get; set; }

			public int Exponent { get; set; }

			/// <summary>
			/// Unlike GetIntValue, this keeps fractional results: significand 15 with exponent -1
			/// gives 1.5.
			/// </summary>
			public double Value
			{
				get
				{
					return Significand * Math.Pow(10, Exponent);
				}
			}
		}

		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", typeof(HPAccountingLogParser).Name);

		/// <summary>
		/// The ordinal comparer makes lookups exact and case-sensitive. Some identifiers map to
		/// themselves and one maps to an empty string, so callers receive those values as they
		/// stand.
		/// </summary>
		private static readonly Dictionary<string, string> MediaSizeIdToCommonNamePaperSize = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			{ "na_letter_8.5x11in", "Letter" },
			{ "na_letter-rot_8.5x11in", "Letter – Rotated" },
			{ "na_legal_8.5x14in", "Legal" },
			{ "na_executive_7.25x10.5in", "Executive" },
			{ "na_invoice_5.5x8.5in", "Statement" },
			{ "na_ledger_11x17in", "11x17 (Ledger)" },
			{ "na_index-3x5_3x5in", "3x5" },
			{ "na_index-4x6_4x6in", "4x6" },
			{ "na_5x7_5x7in", "5x7" },
			{ "na_index-5x8_5x8in", "5x8" },

			{ "iso_a3_297x420mm", "A3" }, 
			{ "iso_a4_210x297mm", "A4" },
			{ "iso_a4-rot_210x297mm", "A4 Rotated" }, 
			{ "iso_a5_148x210mm", "A5" },
			{ "iso_a5-rot_148x210mm", "A5 Rotated" }, 
			{ "iso_a6_105x148mm", "A6" }, 
			{ "iso_ra3_305x430mm", "RA3" }, 
			{ "iso_sra3_320x450mm", "SRA3" }, 
			{ "iso_ra4_215x305mm", "RA4" }, 
			{ "iso_sra4_225x320mm", "SRA4" }, 
			
			{ "jis_b4_257x364mm", "B4 (JIS)" }, 
			{ "jis_b5_182x257mm", "B5(JIS)" }, 
			{ "jis_b5-rot_182x257mm", "B5 (JIS) Rotated" }, 
			{ "jis_b6_128x182mm", "B6 (JIS)" }, 
			{ "iso_b6_125x176mm", "B6 (ISO)" }, 
			{ "iso_indexcard_100x150mm", "iso_indexcard_100x150mm" }, 
			
			{ "iso_8k_270x390mm", "8K 270x390 mm" }, 
			{ "iso_16k_195x270mm", "16K 195x270 mm" }, 
			{ "iso_8k_260x368mm", "8K 260x368 mm" }, 
			{ "iso_16k_184x260mm", "16K 184x260 mm" }, 
			{ "prc_8k_273x394mm", "8K 273x394 mm" }, 
			{ "prc_16k_197x273mm", "16K 197x273 mm" }, 
			
			{ "jis_hagaki_100x148mm", "Japanese Postcard" }, 
			{ "jpn_oufuku_148x200mm", "Double Japan Postcard Rotated" }, 
			{ "na_number-9_3.875x8.875in", "Envelope #9" }, 
			{ "na_number-10_4.125x9.5in", "Envelope #10" }, 
			{ "na_monarch_3.875x7.5in", "Envelope Monarch" }, 
			{ "iso_b5_176x250mm", "Envelope B5" }, 
			{ "iso_c5_162x229mm", "Envelope C5" },
			{ "iso_envelope_114x162mm", "iso_envelope_114x162mm" }, 
			{ "iso_dl_110x220mm", "Envelope DL" }, 

			{ "businessCard_2.16x3.58in", "" }, 
			{ "na_foolscap_8.5x13in", "Oficio 8.5x13" }, 
			{ "na_eightpointfivebythirteen_8.5x13in", "Oficio 8.5x13" }, 
			{ "na_arch-b_12x18in", "na_arch-b_12x18in" }, 
			{ "na_legal_216x340mm", "na_legal_216x340mm" }, 
			{ "na_tabloid-extra_12x18in", "12x18" }, 
			{ "custom", "Custom Size" }

		};

		[DebuggerDisplay("PrintedSheet[SheetNumber={SheetNumber} / Plex={Plex} / MediaSizeID={MediaSizeID} / MediaTypeID={MediaTypeID} / MediaInputID={MediaInputID} / MediaOutputID={MediaOutputID}]")]
		private partial class PrintedSheet
		{

			/// <summary>
			/// These hold identifier strings for the sheet. MediaSizeID can be looked up in
			/// MediaSizeIdToCommonNamePaperSize to get a display name.
			/// </summary>
			public string Plex { get; set; }

			public string MediaSizeID { get; set; }

			public string MediaTypeID { get; set; }

			public string MediaInputID { get; set; }

			public string MediaOutputID { get; set; }

		}

	}
}
