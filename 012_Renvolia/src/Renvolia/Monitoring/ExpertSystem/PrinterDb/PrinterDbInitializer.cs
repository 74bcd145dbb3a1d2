/*
 * Assembles the default printer database from the default facts, I/O states and rule selection,
 * and offers helpers for preparing the folder it is kept in. The file name constants name one JSON
 * file for each of the three parts.
 */
using Renvolia.IO.Compression;
using Renvolia.Serialization.Json;
using System.IO;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.ExpertSystem;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	/// <summary>
	/// Container with one property for each part of the database: facts, rule selection lines and
	/// tag-to-IoState pairs.
	/// </summary>
	public sealed class VersionedPrinterDb
	{
		public PrinterDbFact[] Facts { get; set; }

		public RuleSelectionLine[] RuleSelection { get; set; }

		public System.Collections.Generic.KeyValuePair<PrinterDbTag, Renvolia.Monitoring.ExpertSystem.IOManagers.IoState>[] IOStates { get; set; }
	}

	public static class PrinterDbInitializer
	{
		/// <summary>
		/// Log sink shared by the helpers; each message is built only after IsInfo is checked, so
		/// the string concatenation is skipped when info logging is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("MONITORING", "PrinterDbInitializer");

		/// <summary>
		/// Facts and I/O states come from builders that allocate new arrays on each call, so every
		/// returned db has its own copies of those two parts.
		/// </summary>
		public static VersionedPrinterDb GetDefault()
		{
			var db = new VersionedPrinterDb
			{
				Facts = FactsInit.GetDefaultFacts(),
				IOStates = IOStatesInit.GetDefaultIoStates(),
				RuleSelection = RuleMapping.GetDefaultRules()
			};
			return db;
		}

		/// <summary>
		/// Leaves an existing folder and its content untouched and only creates one that is
		/// missing.
		/// </summary>
		public static void EnsureFolderExists(string folder)
		{
			Contract.NotNullOrEmpty(folder, "folder");

			if (!Directory.Exists(folder))
			{
				if (Sioux.IsInfo) Sioux.Info("Creating new empty folder for PrinterDB: " + folder);
				Directory.CreateDirectory(folder);
			}
		}

		/// <summary>
		/// Deletes the folder recursively if present, then recreates it, so on success the folder
		/// exists and is empty. An exception from the delete propagates before anything is
		/// recreated.
		/// </summary>
		public static void EnsureFolderIsEmpty(string folder)
		{
			Contract.NotNullOrEmpty(folder, "folder");

			if (Directory.Exists(folder))
			{
				if (Sioux.IsInfo) Sioux.Info("Removing all content from previous folder for PrinterDB: " + folder);
				Directory.Delete(folder, true);
			}

			// Runs in both branches, so a missing folder is also created.
			Directory.CreateDirectory(folder);
		}

		/// <summary>
		/// Fixed file names for the three parts of the database.
		/// </summary>
		public static readonly string FactsFileName = "facts.json";
		public static readonly string IoStatesFileName = "ioStates.json";
		public static readonly string RuleSelectionFileName = "ruleSelection.json";
	}
}
