/*
 * Turns the raw counter readings of a Canon device, each a string code with an optional value,
 * into the program's normalised Counter list. HandleStationaryCounters works in four passes. It
 * stores each known code in a local slot, and emits a few codes at once. It then derives missing
 * splits by subtraction and addition and runs each total/mono/colour triple through
 * CommonHelpers.TryFixTotalMonoColorCounters. Last, it emits page counters and click counters,
 * where a large sheet weighs two clicks. GetCounterKeyForCode is a separate lookup from the same
 * codes to CounterKey, with a few extra codes.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Canon.Custom {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Canon.Counters;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Rules;

	/// <summary>
	/// Stateless helpers: every value lives in locals of a single call, so calls do not share data
	/// and may run in any order.
	/// </summary>
	public static class CanonHelpers {
		#region Fonction écritures compteurs de départ

		/// <summary>
		/// Convertit les compteurs bruts d'une imprimante Canon en compteurs normalisés
		/// </summary>
		/// <param name="counters">Compteurs relevés sur le périphérique</param>
		/// <param name="isColorCapable">Indique si le périphérique gère la couleur</param>
		/// <returns>Liste des compteurs, ou null si aucun compteur n'a été relevé</returns>
		public static List<Renvolia.Monitoring.Common.Counter> HandleStationaryCounters(List<CanonStationaryCounters> counters, bool isColorCapable) {
			// Si liste vide ou bien nulle, on sort direct
			if (counters == null || counters.Count == 0) {
				// A list that is not empty but whose entries all lack a value does not leave here;
				// it goes through the full pass and still gets a list back, so callers must tell
				// null apart from a short list.
				return null;
			}

			// The input count is only the starting capacity: derived and click counters can push
			// the result past it and the list simply grows.
			List<Renvolia.Monitoring.Common.Counter> resultCounters = new List<Renvolia.Monitoring.Common.Counter>(counters.Count);
			
			// Gestion totaux
			CounterValue ValClicksTotal = CounterValue.None, ValClicksMono = CounterValue.None, ValClicksColor = CounterValue.None, ValClicksPrint = CounterValue.None, ValClicksPrintMono = CounterValue.None, ValClicksPrintColor = CounterValue.None, ValCopyClicks = CounterValue.None, ValCopyClicksMono = CounterValue.None, ValCopyClicksColor = CounterValue.None;

			// Gestion compteurs bruts
			CounterValue ValPagesTotal = CounterValue.None, ValPagesMono = CounterValue.None, ValPagesMonoColor = CounterValue.None, ValPagesLarge = CounterValue.None, ValPagesLargeMono = CounterValue.None, ValPagesLargeColor = CounterValue.None, ValPagesLargeMonoColor = CounterValue.None, ValPagesSmall = CounterValue.None, ValPagesSmallMono = CounterValue.None, ValPagesSmallColor = CounterValue.None, ValPagesSmallMonoColor = CounterValue.None, ValSheetsDuplex = CounterValue.None;
			// Every slot starts as None, so a code the device never sent stays absent unless a
			// later step reads it through GetValueOrZero or derives it from other slots.
			CounterValue ValCopyTotal = CounterValue.None, ValCopyColor = CounterValue.None, ValCopyLarge = CounterValue.None, ValCopyLargeColor = CounterValue.None, ValCopySmallColor = CounterValue.None, ValPrintTotal = CounterValue.None, ValPrintColor = CounterValue.None, ValPrintLargeColor = CounterValue.None, ValPrintSmallColor = CounterValue.None;
			CounterValue ValFaxInTotal = CounterValue.None, ValFaxInLargeColor = CounterValue.None, ValFaxInSmallColor = CounterValue.None, ValFaxInLargeMono = CounterValue.None, ValFaxInSmallMono = CounterValue.None;

			// If the same code appears twice, the later entry overwrites the slot, so the last
			// reading wins; for the codes added to the result inside the loop, each duplicate adds
			// one more Counter.
			foreach (CanonStationaryCounters counter in counters) {
				// Entries without a value are skipped entirely, so they never overwrite an earlier
				// reading of the same code.
				if (!counter.Value.HasValue) {
					continue;
				}

				// Codes not listed in this switch are dropped without any trace;
				// GetCounterKeyForCode knows some codes (127, 133, 148, 401, 402, 702) that this
				// switch ignores.
				switch (counter.Code) {
					case "101":
						ValPagesTotal = (CounterValue) counter.Value.Value;
						break;
					case "102":
						ValClicksTotal = (CounterValue) counter.Value.Value;
						break;
					case "103":
						ValPagesLarge = (CounterValue) counter.Value.Value;
						break;
					case "104":
						ValPagesSmall = (CounterValue) counter.Value.Value;
						break;
					case "108":
						ValPagesMono = (CounterValue) counter.Value.Value;
						break;
					case "110":
						ValPagesLargeMonoColor = (CounterValue) counter.Value.Value;
						break;
					case "111":
						ValPagesSmallMonoColor = (CounterValue) counter.Value.Value;
						break;
					case "112":
						ValPagesLargeMono = (CounterValue) counter.Value.Value;
						break;
					case "113":
						ValPagesSmallMono = (CounterValue) counter.Value.Value;
						break;
					case "114":
						// Code 114 is used twice: it is kept in ValSheetsDuplex for the simplex
						// calculation below and also emitted at once as the duplex sheet counter.
						ValSheetsDuplex = (CounterValue) counter.Value.Value;
						resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Sheets.Total().InDuplex(), counter.Value.Value, ValueFiability.fromDevice));
						break;
					case "118":
						ValPagesMonoColor = (CounterValue) counter.Value.Value;
						break;
					case "122":
						ValPagesLargeColor = (CounterValue) counter.Value.Value;
						break;
					case "123":
						ValPagesSmallColor = (CounterValue) counter.Value.Value;
						break;
					case "201":
						ValCopyTotal = (CounterValue) counter.Value.Value;
						break;
					case "202":
						ValCopyClicks = (CounterValue) counter.Value.Value;
						break;
					case "203":
						ValCopyLarge = (CounterValue) counter.Value.Value;
						break;
					case "222":
						ValCopyClicksMono = (CounterValue) counter.Value.Value;
						break;
					case "229":
						ValCopyLargeColor = (CounterValue) counter.Value.Value;
						break;
					case "230":
						ValCopySmallColor = (CounterValue) counter.Value.Value;
						break;
					case "231":
						ValCopyClicksColor = (CounterValue) counter.Value.Value;
						break;
					case "232":
						ValCopyColor = (CounterValue) counter.Value.Value;
						break;
					case "301":
						ValPrintTotal = (CounterValue) counter.Value.Value;
						break;
					case "321":
						ValPrintLargeColor = (CounterValue) counter.Value.Value;
						break;
					case "322":
						ValPrintSmallColor = (CounterValue) counter.Value.Value;
						break;
					case "324":
						ValPrintColor = (CounterValue) counter.Value.Value;
						break;
					case "501":
						// Code 501 is emitted directly and stored in no slot, so it takes part in
						// no derived sum or click total.
						resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Scan(), counter.Value.Value, ValueFiability.fromDevice));
						break;
					case "701":
						ValFaxInTotal = (CounterValue) counter.Value.Value;
						break;
					case "711":
						ValFaxInLargeColor = (CounterValue) counter.Value.Value;
						break;
					case "712":
						ValFaxInSmallColor = (CounterValue) counter.Value.Value;
						break;
					case "715":
						ValFaxInLargeMono = (CounterValue) counter.Value.Value;
						break;
					case "716":
						ValFaxInSmallMono = (CounterValue) counter.Value.Value;
						break;
					case "725":
						// Codes 725 and 726 are emitted as they are and are not added to the
						// fax-in slots, so the fax-in totals below are built only from codes 701
						// and 711 to 716.
						resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().InMonochrome().Large().InDuplex(), counter.Value.Value, ValueFiability.fromDevice));
						break;
					case "726":
						resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().InMonochrome().Small().InDuplex(), counter.Value.Value, ValueFiability.fromDevice));
						break;
				}
			}

			#region CD_CALCUL_VALUES

			// Calcul RECTO-VERSO
			CounterValue ValSheetsSimplex = (CounterValue) (ValPagesTotal.GetValueOrZero() - ValSheetsDuplex.GetValueOrZero() * 2);
			// A negative result (duplex times two larger than the page total) means the readings
			// disagree, and no simplex counter is emitted. When neither 101 nor 114 is present,
			// both read as zero and a simplex counter of 0 is still added. Example: total 1000,
			// duplex 300 gives 1000 - 600 = 400 simplex sheets.
			if ((int) ValSheetsSimplex >= 0) {
				resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Sheets.Total().InSimplex(), ValSheetsSimplex.GetValueOrZero(), ValueFiability.fromDevice));
			}

			// Calcul valeurs interprétées	
			CounterValue ValCopyLargeMono = (CounterValue) (ValCopyLarge.GetValueOrZero() - ValCopyLargeColor.GetValueOrZero());
			// Copy splits the device does not give are rebuilt by subtraction. Example: copy total
			// 500, copy large 120, copy large colour 20, copy small colour 80 give large mono 100,
			// small 380, small mono 300 and mono 400.
			CounterValue ValCopySmall = (CounterValue) (ValCopyTotal.GetValueOrZero() - ValCopyLarge.GetValueOrZero());
			CounterValue ValCopySmallMono = (CounterValue) (ValCopySmall.GetValueOrZero() - ValCopySmallColor.GetValueOrZero());
			CounterValue ValCopyMono = ValCopyLargeMono + ValCopySmallMono;
			// The fax-in size and colour totals are sums of the four size/colour readings (711,
			// 712, 715, 716); how absent operands combine is up to the CounterValue + operator.
			CounterValue ValFaxInSmall = ValFaxInSmallMono + ValFaxInSmallColor;
			CounterValue ValFaxInLarge = ValFaxInLargeMono + ValFaxInLargeColor;
			CounterValue ValFaxInMono = ValFaxInSmallMono + ValFaxInLargeMono;
			CounterValue ValFaxInColor = ValFaxInSmallColor + ValFaxInLargeColor;
			// Print pages are not read for mono; they are what is left of the device's page
			// counters after copy and fax-in are removed. Example: small mono pages 900, small
			// mono copy 300, small mono fax-in 50 give 550 small mono print pages. The same is
			// done for large sizes on the next line.
			CounterValue ValPrintSmallMono = (CounterValue) (ValPagesSmallMono.GetValueOrZero() - (ValCopySmallMono + ValFaxInSmallMono).GetValueOrZero());
			CounterValue ValPrintLargeMono = (CounterValue) (ValPagesLargeMono.GetValueOrZero() - (ValCopyLargeMono + ValFaxInLargeMono).GetValueOrZero());
			// The print size totals join the derived mono part to the colour part read from codes
			// 321 and 322; ValPrintMono on the last line of this group sums the two derived mono
			// values, not a device code.
			CounterValue ValPrintSmall = ValPrintSmallMono + ValPrintSmallColor;
			CounterValue ValPrintLarge = ValPrintLargeMono + ValPrintLargeColor;
			// The overall colour page count is built from the large and small colour readings (122
			// + 123); no single device code feeds it.
			CounterValue ValPagesColor = ValPagesLargeColor + ValPagesSmallColor;
			CounterValue ValPrintMono = ValPrintLargeMono + ValPrintSmallMono;

			// CD_VENTIL_VALUES
			var (PagesTotal, PagesTotalMono, PagesTotalColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValPagesTotal, ValPagesMono, ValPagesColor, isColorCapable);
			var (PagesLarge, PagesLargeMono, PagesLargeColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValPagesLarge, ValPagesLargeMono, ValPagesLargeColor, isColorCapable);
			var (PagesSmall, PagesSmallMono, PagesSmallColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValPagesSmall, ValPagesSmallMono, ValPagesSmallColor, isColorCapable);
			var (PrintTotal, PrintTotalMono, PrintTotalColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValPrintTotal, ValPrintMono, ValPrintColor, isColorCapable);
			var (PrintLarge, PrintLargeMono, PrintLargeColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValPrintLarge, ValPrintLargeMono, ValPrintLargeColor, isColorCapable);
			var (PrintSmall, PrintSmallMono, PrintSmallColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValPrintSmall, ValPrintSmallMono, ValPrintSmallColor, isColorCapable);
			var (CopyTotal, CopyTotalMono, CopyTotalColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValCopyTotal, ValCopyMono, ValCopyColor, isColorCapable);
			var (CopyLarge, CopyLargeMono, CopyLargeColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValCopyLarge, ValCopyLargeMono, ValCopyLargeColor, isColorCapable);
			var (CopySmall, CopySmallMono, CopySmallColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValCopySmall, ValCopySmallMono, ValCopySmallColor, isColorCapable);
			var (FaxInTotal, FaxInTotalMono, FaxInTotalColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValFaxInTotal, ValFaxInMono, ValFaxInColor, isColorCapable);
			var (FaxInLarge, FaxInLargeMono, FaxInLargeColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValFaxInLarge, ValFaxInLargeMono, ValFaxInLargeColor, isColorCapable);
			var (FaxInSmall, FaxInSmallMono, FaxInSmallColor) = CommonHelpers.TryFixTotalMonoColorCounters(ValFaxInSmall, ValFaxInSmallMono, ValFaxInSmallColor, isColorCapable);

			// A page counter is emitted only when its slot has a value after TryFix. All of them
			// are tagged fromDevice, including slots derived by subtraction above.
			if (PagesTotal.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total(), PagesTotal.Value, ValueFiability.fromDevice));
			if (PagesTotalMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().InMonochrome(), PagesTotalMono.Value, ValueFiability.fromDevice));
			if (PagesTotalColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().InColor(), PagesTotalColor.Value, ValueFiability.fromDevice));
			// The mono-colour counters (codes 118, 110, 111) go out straight from their slots and
			// never pass through TryFix.
			if (ValPagesMonoColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().In(ColorType.monoColor), ValPagesMonoColor.Value, ValueFiability.fromDevice));

			if (PagesLarge.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Large(), PagesLarge.Value, ValueFiability.fromDevice));
			if (PagesLargeMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Large().InMonochrome(), PagesLargeMono.Value, ValueFiability.fromDevice));
			if (PagesLargeColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Large().InColor(), PagesLargeColor.Value, ValueFiability.fromDevice));
			if (ValPagesLargeMonoColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Large().In(ColorType.monoColor), ValPagesLargeMonoColor.Value, ValueFiability.fromDevice));
			if (PagesSmall.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Small(), PagesSmall.Value, ValueFiability.fromDevice));
			if (PagesSmallMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Small().InMonochrome(), PagesSmallMono.Value, ValueFiability.fromDevice));
			if (PagesSmallColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Small().InColor(), PagesSmallColor.Value, ValueFiability.fromDevice));
			if (ValPagesSmallMonoColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Total().Small().In(ColorType.monoColor), ValPagesSmallMonoColor.Value, ValueFiability.fromDevice));
			// Print page counters come from the fixed print triples, whose mono parts were derived
			// from page, copy and fax-in readings above.
			if (PrintTotal.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print(), PrintTotal.Value, ValueFiability.fromDevice));
			if (PrintTotalMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().InMonochrome(), PrintTotalMono.Value, ValueFiability.fromDevice));
			if (PrintTotalColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().InColor(), PrintTotalColor.Value, ValueFiability.fromDevice));

			if (PrintLarge.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().Large(), PrintLarge.Value, ValueFiability.fromDevice));
			if (PrintLargeMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().Large().InMonochrome(), PrintLargeMono.Value, ValueFiability.fromDevice));
			if (PrintLargeColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().Large().InColor(), PrintLargeColor.Value, ValueFiability.fromDevice));
			if (PrintSmall.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().Small(), PrintSmall.Value, ValueFiability.fromDevice));
			if (PrintSmallMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().Small().InMonochrome(), PrintSmallMono.Value, ValueFiability.fromDevice));
			if (PrintSmallColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Print().Small().InColor(), PrintSmallColor.Value, ValueFiability.fromDevice));

			// Copy counters follow the same rule: emitted only when present after TryFix, with the
			// size split taken from the rebuilt small/large values.
			if (CopyTotal.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy(), CopyTotal.Value, ValueFiability.fromDevice));
			if (CopyTotalMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().InMonochrome(), CopyTotalMono.Value, ValueFiability.fromDevice));
			if (CopyTotalColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().InColor(), CopyTotalColor.Value, ValueFiability.fromDevice));
			if (CopyLarge.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().Large(), CopyLarge.Value, ValueFiability.fromDevice));
			if (CopyLargeMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().Large().InMonochrome(), CopyLargeMono.Value, ValueFiability.fromDevice));
			if (CopyLargeColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().Large().InColor(), CopyLargeColor.Value, ValueFiability.fromDevice));
			if (CopySmall.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().Small(), CopySmall.Value, ValueFiability.fromDevice));
			if (CopySmallMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().Small().InMonochrome(), CopySmallMono.Value, ValueFiability.fromDevice));
			if (CopySmallColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.Copy().Small().InColor(), CopySmallColor.Value, ValueFiability.fromDevice));
			// Fax-in counters are emitted from the sums built above; the duplex fax-in codes 725
			// and 726 were already added inside the loop.
			if (FaxInTotal.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn(), FaxInTotal.Value, ValueFiability.fromDevice));
			if (FaxInTotalMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().InMonochrome(), FaxInTotalMono.Value, ValueFiability.fromDevice));
			if (FaxInTotalColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().InColor(), FaxInTotalColor.Value, ValueFiability.fromDevice));
			if (FaxInLarge.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().Large(), FaxInLarge.Value, ValueFiability.fromDevice));
			if (FaxInLargeMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().Large().InMonochrome(), FaxInLargeMono.Value, ValueFiability.fromDevice));
			if (FaxInLargeColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().Large().InColor(), FaxInLargeColor.Value, ValueFiability.fromDevice));
			if (FaxInSmall.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().Small(), FaxInSmall.Value, ValueFiability.fromDevice));
			if (FaxInSmallMono.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().Small().InMonochrome(), FaxInSmallMono.Value, ValueFiability.fromDevice));
			if (FaxInSmallColor.HasValue) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Pages.FaxIn().Small().InColor(), FaxInSmallColor.Value, ValueFiability.fromDevice));
			CommonHelpers.TryFixTotalMonoColorCounters(ValClicksTotal, ValClicksMono, ValClicksColor, isColorCapable);
			CommonHelpers.TryFixTotalMonoColorCounters(ValClicksPrint, ValClicksPrintMono, ValClicksPrintColor, isColorCapable);
			CommonHelpers.TryFixTotalMonoColorCounters(ValCopyClicks, ValCopyClicksMono, ValCopyClicksColor, isColorCapable);
			#endregion
			// CLICS
			// LARGE / GP : un grand format compte double
			var ClicksTotal = new CounterValue(PagesLarge.GetValueOrZero() * 2 + PagesSmall.GetValueOrZero());
			var ClicksTotalMono = new CounterValue(PagesLargeMono.GetValueOrZero() * 2 + PagesSmallMono.GetValueOrZero());
			var ClicksTotalColor = new CounterValue(PagesLargeColor.GetValueOrZero() * 2 + PagesSmallColor.GetValueOrZero());
			var ClicksTotalMonoColor = new CounterValue(ValPagesLargeMonoColor.GetValueOrZero() * 2 + ValPagesSmallMonoColor.GetValueOrZero());
			var ClicksPrint = new CounterValue(PrintLarge.GetValueOrZero() * 2 + PrintSmall.GetValueOrZero());
			var ClicksPrintMono = new CounterValue(PrintLargeMono.GetValueOrZero() * 2 + PrintSmallMono.GetValueOrZero());
			var ClicksPrintColor = new CounterValue(PrintLargeColor.GetValueOrZero() * 2 + PrintSmallColor.GetValueOrZero());
			var ClicksCopy = new CounterValue(CopyLarge.GetValueOrZero() * 2 + CopySmall.GetValueOrZero());
			var ClicksCopyMono = new CounterValue(CopyLargeMono.GetValueOrZero() * 2 + CopySmallMono.GetValueOrZero());
			var ClicksCopyColor = new CounterValue(CopyLargeColor.GetValueOrZero() * 2 + CopySmallColor.GetValueOrZero());
			var ClicksFaxIn = new CounterValue(FaxInLarge.GetValueOrZero() * 2 + FaxInSmall.GetValueOrZero());
			var ClicksFaxInMono = new CounterValue(FaxInLargeMono.GetValueOrZero() * 2 + FaxInSmallMono.GetValueOrZero());
			var ClicksFaxInColor = new CounterValue(FaxInLargeColor.GetValueOrZero() * 2 + FaxInSmallColor.GetValueOrZero());

			// The device's own click total (code 102) is used when it is above zero and tagged
			// fromDevice; otherwise the weighted page sum is used and tagged calculated. At most
			// one total-click counter is emitted.
			if (ValClicksTotal.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Total(), ValClicksTotal.GetValueOrZero(), ValueFiability.fromDevice));
			else if (ClicksTotal.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Total(), ClicksTotal.GetValueOrZero(), ValueFiability.calculated));
			// Every other click counter is calculated and is emitted only when above zero, so a
			// zero sum leaves no entry at all, unlike the page counters, which are emitted
			// whenever a value is present.
			if (ClicksTotalMono.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Total().InMonochrome(), ClicksTotalMono.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksTotalColor.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Total().InColor(), ClicksTotalColor.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksTotalMonoColor.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Total().In(ColorType.monoColor), ClicksTotalMonoColor.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksCopy.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Copy(), ClicksCopy.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksCopyMono.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Copy().InMonochrome(), ClicksCopyMono.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksCopyColor.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Copy().InColor(), ClicksCopyColor.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksPrint.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Print(), ClicksPrint.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksPrintMono.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Print().InMonochrome(), ClicksPrintMono.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksPrintColor.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.Print().InColor(), ClicksPrintColor.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksFaxIn.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.FaxIn(), ClicksFaxIn.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksFaxInMono.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.FaxIn().InMonochrome(), ClicksFaxInMono.GetValueOrZero(), ValueFiability.calculated));
			if (ClicksFaxInColor.GetValueOrZero() > 0) resultCounters.Add(new Renvolia.Monitoring.Common.Counter(CounterKey.Clicks.FaxIn().InColor(), ClicksFaxInColor.GetValueOrZero(), ValueFiability.calculated));
			// The list order is: the counters added in the loop (in input order), the simplex
			// counter, the page counters, then the click counters.
			return resultCounters;
		}

		#region Methodes statques

		// Cette méthode permet de convertir en CounterKey un numéro de compteur venant d'une imprimante Canon
		private static CounterKey GetCounterKeyForCode(string counterNumber) {
			// Maps a raw Canon code to the CounterKey it denotes, using the same keys
			// HandleStationaryCounters emits for the codes both handle. Any code not listed,
			// including null, falls through to the default value of CounterKey, so callers must
			// check for that value before using the key.
			switch (counterNumber) {
				case "101":
					return CounterKey.Pages.Total();
				case "102":
					return CounterKey.Clicks.Total();
				case "103":
					return CounterKey.Pages.Total().Large();
				case "104":
					return CounterKey.Pages.Total().Small();
				case "108":
					return CounterKey.Pages.Total().InMonochrome();
				case "110":
					return CounterKey.Pages.Total().Large().In(ColorType.monoColor);
				case "111":
					return CounterKey.Pages.Total().Small().In(ColorType.monoColor);
				case "112":
					return CounterKey.Pages.Total().Large().InMonochrome();
				case "113":
					return CounterKey.Pages.Total().Small().InMonochrome();
				case "114":
					return CounterKey.Sheets.Total().InDuplex();
				case "118":
					return CounterKey.Pages.Total().In(ColorType.monoColor);
				case "122":
					return CounterKey.Pages.Total().Large().InColor();
				case "123":
					return CounterKey.Pages.Total().Small().InColor();
				case "127":
					// Codes 127, 133 and 148 map to clicks of the combined print-and-fax-in
					// function, a key HandleStationaryCounters never builds.
					return CounterKey.Clicks.OfType(FunctionType.printAndFaxIn);
				case "133":
					return CounterKey.Clicks.OfType(FunctionType.printAndFaxIn).InMonochrome();
				case "148":
					return CounterKey.Clicks.OfType(FunctionType.printAndFaxIn).InColor();
				case "201":
					return CounterKey.Pages.Copy();
				case "202":
					return CounterKey.Clicks.Copy();
				case "203":
					return CounterKey.Pages.Copy().Large();
				case "222":
					return CounterKey.Clicks.Copy().InMonochrome();
				case "229":
					return CounterKey.Pages.Copy().Large().InColor();
				case "230":
					return CounterKey.Pages.Copy().Small().InColor();
				case "231":
					return CounterKey.Clicks.Copy().InColor();
				case "232":
					return CounterKey.Pages.Copy().InColor();
				case "301":
					return CounterKey.Pages.Print();
				case "321":
					return CounterKey.Pages.Print().InColor().Large();
				case "322":
					return CounterKey.Pages.Print().InColor().Small();
				case "324":
					return CounterKey.Pages.Print().InColor();
				case "401":
					// Codes 401 and 402 map to colour pages of the combined copy-and-print
					// function, split by size.
					return CounterKey.Pages.OfType(FunctionType.copyAndPrint).Large().InColor();
				case "402":
					return CounterKey.Pages.OfType(FunctionType.copyAndPrint).Small().InColor();
				case "501":
					return CounterKey.Pages.Scan();
				case "701":
					return CounterKey.Pages.FaxIn();
				case "702":
					return CounterKey.Clicks.FaxIn();
				case "711":
					return CounterKey.Pages.FaxIn().InColor().Large();
				case "712":
					return CounterKey.Pages.FaxIn().InColor().Small();
				case "715":
					return CounterKey.Pages.FaxIn().InMonochrome().Large();
				case "716":
					return CounterKey.Pages.FaxIn().InMonochrome().Small();
				case "725":
					return CounterKey.Pages.FaxIn().InMonochrome().Large().InDuplex();
				case "726":
					// 725 and 726 keep the duplex flag on top of the mono/size fax-in key,
					// matching what the loop above emits for them.
					return CounterKey.Pages.FaxIn().InMonochrome().Small().InDuplex();
			}
			// défaut
			return default;
		}
		#endregion
		#endregion
	}
}
