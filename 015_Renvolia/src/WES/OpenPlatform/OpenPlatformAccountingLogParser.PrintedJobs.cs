namespace Renvolia.WES.OpenPlatform
{
	using System;

	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Collections.Caching;
	using Renvolia.Globalization;
	using Renvolia.Logging;
	using Renvolia.Spooling;
	using Renvolia.Watchdoc.HAL;

	using Renvolia.Serialization.Json;
	using static Renvolia.Threading.Tasks.TaskHelpers;

	/// <summary>
	/// Parse un code de données de type structurés représentant les informations d'accounting stockées dans un XML
	/// </summary>

	public static partial class OpenPlatformAccountingLogParser
	{

		/// <summary>
		/// Mets à jour les informations d'une entrée HAL en fonction de ce qui est renvoyé par le controleur
		/// </summary>
		/// <param name="jobEntry"></param>
		/// <param name="entry"></param>
		private static void CompleteEntryForPrintedjobs(dynamic jobEntry, HALLogEntry entry)
		{
			// valeurs par défaut =============================================
			entry.IsPrinted = true;
			entry.IsCompleted = true;
			entry.Status = DocumentStatusCode.Printed;

			// Protocole XML de la version 2.2 vers le contrôleur ================

			// Extraction des infos relatives à l'impression du document envoyées par le contrôleur
			// Le nombre de son équivalent "Logical Page" dans Watchdoc
			entry.LogicalPages = jobEntry.PrintedPages;

			// Le nombre de faces (simple ou double) dans Watchdoc
			entry.Pages = jobEntry.TotalPapers;

			// Le nombre de copies
			entry.Copies = jobEntry.Sets;

			// Le format papier reçu
			entry.Paper = jobEntry.PaperType.Item;

			// Le mode èco ou pas
			entry.IsEconoMode = jobEntry.TonerSave;

			// Calcul PrintMode : Ne sert plus qu'à déterminer si c'est une impression couleur sans besoin de spooler, on peut donc se contenter de calculer si la couleur est utilisée ou pas
			entry.ColorPages = 0;
			// The loop only adds to these values, so they must start from zero.
			entry.IsDuplex = false;
			// A missing staple value counts as "Non-Staple", so the job is marked stapled only
			// when the report names another option, compared without regard to case.
			string staple = jobEntry.FinishingOption.Staple ?? "Non-Staple";
			entry.IsStapled = !String.Equals(staple, "Non-Staple", StringComparison.InvariantCultureIgnoreCase);

			// Analyse des PrintCount
			foreach (var pageCounter in jobEntry.PrintCountList.PrintCount)
			{
				var pageCounterInfo = pageCounter.PrintInfo;
				// Any colour mode other than monochrome counts as colour, including a missing one.
				if (!String.Equals(pageCounterInfo.ColorMode, COLOR_MODE_MONOCHROME, StringComparison.InvariantCultureIgnoreCase))
				{
					entry.IsColor = true;
					// Colour pages add up across counters: counters of 3 and 2 colour pages give
					// 5.
					entry.ColorPages += (int) pageCounter.Pages;
				}

				// One counter that is not simplex marks the whole job as two-sided.
				if (!String.Equals(pageCounterInfo.Duplex, DUPLEX_MODE_SIMPLEX, StringComparison.InvariantCultureIgnoreCase))
				{
					entry.IsDuplex = true;
				}
			}
		}
	}
}
