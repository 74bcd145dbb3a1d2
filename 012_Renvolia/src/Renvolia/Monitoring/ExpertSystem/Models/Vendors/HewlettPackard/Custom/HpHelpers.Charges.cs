namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.JamCounters;
	using Renvolia.Monitoring.ExpertSystem.Rules;

	/// <summary>
	/// This class provides helper methods for the HP module.
	/// </summary>
	public static partial class HpHelpers
	{
		/// <summary>
		/// Gets a regex to extract the text in parenthesis
		/// </summary>
		public static readonly Regex ExtractParentheses = new Regex(@"\s\((?<model>.*?)\)", RegexOptions.Compiled);

		/// <summary>
		/// This dictionary of string/string key value pairs is converting Model numbers to their respective names.
		/// </summary>
		public static readonly Dictionary<string, string> HpModelNumberToModelName = new(global::System.StringComparer.OrdinalIgnoreCase)
		{
			{"C4251A", "LaserJet 4050"},
			{"C4252A", "LaserJet 4050t"},
			{"C4253A", "LaserJet 4050n"},
			{"C4254A", "LaserJet 4050tn"},
			{"C8050A", "LaserJet 4100n"},
			{"C8051A", "LaserJet 4100tn"},
			{"CC489A", "Color LaserJet Enterprise CP4025n"},
			{"CC490A", "Color LaserJet Enterprise CP4025dn"},
			{"CC494A", "Color LaserJet Enterprise CP4525dn"},
			{"CE528A", "LaserJet Enterprise P3015dn"},
			{"Q1861A", "LaserJet 5100tn"},
			{"Q2473A", "LaserJet 2300n"}
		};

		/// <summary>
		/// This method matches charge ratio linearly to the hp media size used for the printing
		/// </summary>
		/// <param name="size"></param>
		/// <returns>a value</returns>
		public static (double, double) GetMatchingChargeForHpMedia(HpMediaSize size)
		{
			// Only the default branch returns (0, 0), so an enum value missing from the switch
			// yields it and its pages drop out of every A4 total.
			switch (size)
			{
				// The first value is the weight relative to A4, which is 1: A3 and Ledger count 2
				// and A5 counts 0.5. The second value is always double the first.
				case HpMediaSize.eUSExecutive:
					return (0.8, 1.6);

				case HpMediaSize.eUSLetter:
					return (1, 2);

				case HpMediaSize.eUSLegal:
					return (1.3, 2.6);

				case HpMediaSize.eFoolscap:
					return (1.2, 2.4);

				case HpMediaSize.eLedger:
					return (2, 4);

				case HpMediaSize.eStatement:
					return (0.5, 1);

				case HpMediaSize.eROC16K:
					return (0.9, 1.8);

				case HpMediaSize.eJISExecutive:
					return (1.1, 2.2);

				case HpMediaSize.eROC8K:
					return (1.7, 3.4);

				case HpMediaSize.eISOandJISA6:
					return (0.2, 0.4);

				case HpMediaSize.eISOandJISA5:
					return (0.5, 1);

				case HpMediaSize.eISOandJISA4:
					return (1, 2);

				case HpMediaSize.eISOandJISA3:
					return (2, 4);

				case HpMediaSize.ePRC8K270X390:
					return (1.7, 3.4);

				case HpMediaSize.ePRC16K195X270:
					return (0.8, 1.6);

				case HpMediaSize.ePRC8K260X368:
					return (1.5, 3.0);

				case HpMediaSize.eISORA4:
					return (1.1, 2.2);

				case HpMediaSize.eISOSRA4:
					return (1.2, 2.4);

				case HpMediaSize.eISOSRA3:
					return (2.3, 4.6);

				case HpMediaSize.eISORA3:
					return (2.1, 4.2);

				case HpMediaSize.eJISB6:
					return (0.4, 0.8);

				case HpMediaSize.eJISB5:
					return (0.7, 1.4);

				case HpMediaSize.eJISB4:
					return (1.5, 3.0);

				case HpMediaSize.eJapansePostcardSingle:
					return (0.2, 0.4);

				case HpMediaSize.eJapansePostcardDouble:
					return (0.5, 1);

				case HpMediaSize.eIndexCard4x6:
					return (0.3, 0.6);

				case HpMediaSize.eIndexCard5x8:
					return (0.4, 0.8);

				case HpMediaSize.eIndexCard3x5:
					return (0.2, 0.4);

				case HpMediaSize.eMonarch:
					return (0.3, 0.6);

				case HpMediaSize.eCommercial10:
					return (0.4, 0.8);

				case HpMediaSize.ePRC16K184X260:
					return (0.8, 1.6);

				case HpMediaSize.eInternationalDL:
					return (0.4, 0.8);

				case HpMediaSize.eInternationalC5:
					return (0.6, 1.2);

				case HpMediaSize.eInternationalC6:
					return (0.3, 0.6);

				case HpMediaSize.eInternationalB5:
					return (0.7, 1.4);

				case HpMediaSize.eCustom:
					return (1, 2);

				case HpMediaSize.eEnvelope9:
					return (0.4, 0.8);

				case HpMediaSize.ePhoto10x15:
					return (0.2, 0.4);

				case HpMediaSize.eTabloidExtra:
					return (2.3, 4.6);

				case HpMediaSize.eIndexCard5x7:
					return (0.4, 0.8);

				case HpMediaSize.eUSLetterR:
					return (1, 2);

				case HpMediaSize.eISOandJISA4R:
					return (1, 2);

				case HpMediaSize.eOficio216x340:
					return (1.2, 2.4);

				// An unknown size still counts like A4. Only enum values absent from this switch
				// fall through to (0, 0).
				case HpMediaSize.eUnknownMediaSize:
					return (1, 2);

				default:
					return (0.0, 0.0);
			}
		}

		/// <summary>
		/// This method returns null when the value is missing or equal to float.Epsilon,
		/// otherwise the value itself.
		/// </summary>
		/// <param name="value">the value of existing result</param>
		/// <returns>the value, or null</returns>
		public static double? GetValueOrNull(this double? value)
		{
			if (value == null)
				return null;

			// The match is exact against float.Epsilon widened to double, so double.Epsilon or any
			// other tiny value comes back unchanged.
			return value.Value is float.Epsilon ? null : value;
		}
		
		/// <summary>
		/// This method calculates the blank A4 equivalent value for all 4 parameters.
		/// </summary>
		/// <param name="mergedCounters">the merged counters from the printer</param>
		/// <returns>A tuple value of print, copy, fax and total blank counters</returns>
		public static (CounterValue PrintValue, CounterValue CopiesValue, CounterValue FaxesValue, CounterValue TotalValue) GetBlanksA4Equivalent(List<HpPrintMeterMerged> mergedCounters)
		{
			// With an empty list all four stay None until the rounding below.
			var (printBlankA4Equivalent, copyBlankA4Equivalent, faxBlankA4Equivalent, totalCounterA4Equivalent) = (CounterValue.None, CounterValue.None, CounterValue.None, CounterValue.None);
			foreach (var merged in mergedCounters)
			{
				// Only the first weight is used, and the doubled second one is discarded.
				var (a4Weight, _) = GetMatchingChargeForHpMedia(merged.HpMediaSize);
				// A missing counter is treated as zero, so it cannot make the running sum missing.
				printBlankA4Equivalent += a4Weight * merged.Print.Blank.GetValueOrZero();
				copyBlankA4Equivalent += a4Weight * merged.Copy.Blank.GetValueOrZero();
				faxBlankA4Equivalent += a4Weight * merged.Fax.Blank.GetValueOrZero();
				totalCounterA4Equivalent += a4Weight * merged.Total.Blank.GetValueOrZero();
			}

			// Rounding to one decimal happens once, after summing, so each size's fraction is kept
			// until the end. Example: 3 Legal blanks (1.3) plus 3 A5 blanks (0.5) give 3.9 + 1.5 =
			// 5.4.
			printBlankA4Equivalent = (CounterValue)System.Math.Round(printBlankA4Equivalent.GetValueOrZero(), 1);
			copyBlankA4Equivalent = (CounterValue)System.Math.Round(copyBlankA4Equivalent.GetValueOrZero(), 1);
			faxBlankA4Equivalent = (CounterValue)System.Math.Round(faxBlankA4Equivalent.GetValueOrZero(), 1);
			totalCounterA4Equivalent = (CounterValue)System.Math.Round(totalCounterA4Equivalent.GetValueOrZero(), 1);

			return (printBlankA4Equivalent, copyBlankA4Equivalent, faxBlankA4Equivalent, totalCounterA4Equivalent);
		}

		/// <summary>
		/// Calculate the Total A4 equivalent or the count of all counters
		/// </summary>
		/// <param name="mergedCounters">the merged counters from the printer</param>
		/// <returns>a tuple containing the A4 equivalent of all printer counters</returns>
		public static (CounterValue PrintValue, CounterValue CopiesValue, CounterValue FaxesValue, CounterValue TotalValue) GetTotalA4Equivalent(List<HpPrintMeterMerged> mergedCounters)
		{
			var (printTotalA4Equivalent, copyTotalA4Equivalent, faxTotalA4Equivalent, totalCounterA4Equivalent) = (CounterValue.None, CounterValue.None, CounterValue.None, CounterValue.None);

			foreach (var merged in mergedCounters)
			{
				// This uses the same weighting as GetBlanksA4Equivalent, applied to the Total
				// counters instead of the Blank ones.
				var (a4Weight, _) = GetMatchingChargeForHpMedia(merged.HpMediaSize);
				printTotalA4Equivalent += a4Weight * merged.Print.Total.GetValueOrZero();
				copyTotalA4Equivalent += a4Weight * merged.Copy.Total.GetValueOrZero();
				faxTotalA4Equivalent += a4Weight * merged.Fax.Total.GetValueOrZero();
				// This reads the Total field of the Total row and weights it like the other three.
				totalCounterA4Equivalent += a4Weight * merged.Total.Total.GetValueOrZero();
			}

			// Rounded to one decimal after the loop. Example: 10 Ledger pages (2) and 4 Statement
			// pages (0.5) give 20 + 2 = 22.0.
			printTotalA4Equivalent = (CounterValue)System.Math.Round(printTotalA4Equivalent.GetValueOrZero(), 1);
			copyTotalA4Equivalent = (CounterValue)System.Math.Round(copyTotalA4Equivalent.GetValueOrZero(), 1);
			faxTotalA4Equivalent = (CounterValue)System.Math.Round(faxTotalA4Equivalent.GetValueOrZero(), 1);
			totalCounterA4Equivalent = (CounterValue)System.Math.Round(totalCounterA4Equivalent.GetValueOrZero(), 1);

			return (printTotalA4Equivalent, copyTotalA4Equivalent, faxTotalA4Equivalent, totalCounterA4Equivalent);
		}
	}
}
