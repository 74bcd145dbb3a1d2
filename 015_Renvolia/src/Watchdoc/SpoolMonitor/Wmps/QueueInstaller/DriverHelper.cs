namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>Provides help for driver installing.</summary>
	public static class DriverHelper
	{
		/// <summary>The Universal Queue Id pattern.</summary>
		private static readonly Regex UniversalQueueIdRegex = new Regex("[^a-zA-Z0-9]");

		/// <summary>Parses the version.</summary>
		/// <returns>The driver version. Null, if zero was given.</returns>
		public static Version ParseVersion(ulong dwlDriverVersion)
		{
			if (dwlDriverVersion == 0) return null;

			int[] aVersion = new int[4];
			aVersion[0] = (int)(dwlDriverVersion & 0xFFFF);
			aVersion[1] = (int)((dwlDriverVersion >> 16) & 0xFFFF);
			aVersion[2] = (int)((dwlDriverVersion >> 32) & 0xFFFF);
			aVersion[3] = (int)((dwlDriverVersion >> 48) & 0xFFFF);
			// The value packs four 16-bit fields with the major number in the top word, so
			// 0x0001000200030004 becomes 1.2.3.4.
			return new Version(aVersion[3], aVersion[2], aVersion[1], aVersion[0]);
		}

		/// <summary>Determines whether the specified versions are equal.</summary>
		/// <param name="versionA">The version a.</param>
		/// <param name="versionB">The version b.</param>
		/// <returns>
		/// <c>true</c> if the specified versions are equal; otherwise, <c>false</c>.
		/// </returns>
		public static bool AreEqual(string versionA, string versionB)
		{
			Version vA, vB;

			// Parsed versions compare every component, so "1.0" and "1.0.0" are not equal.
			if (Version.TryParse(versionA, out vA)
			 && Version.TryParse(versionB, out vB))
				return object.Equals(vA, vB);

			// Reached when either string fails to parse. Text then decides, ignoring case, and two
			// nulls count as equal.
			return string.Equals(versionA, versionB, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Constructs the input queue identifier.</summary>
		/// <param name="queueName">Name of the queue.</param>
		/// <returns>The queue name without non-alphanumeric characters, in upper case.</returns>
		public static string ConstructQueueId(string queueName)
		{
			Contract.NotNull(queueName, "queueName");

			// Only ASCII letters and digits survive, so "Queue-1 b" gives "QUEUE1B".
			return UniversalQueueIdRegex.Replace(queueName, string.Empty).ToUpper();
		}

		/// <summary>Sums up the INF files found in a driver archive.</summary>
		/// <param name="archChecksum">SHA-1 (hexadecimal) of each INF's archive path, driver name and version, one INF a line.</param>
		/// <param name="archSize">Number of INF files.</param>
		public static void GetSimplifiedInformation(List<InfInfosDriverName> infs, out string archChecksum, out long archSize)
		{
			Contract.NotNull(infs, "infs");

			archSize = infs.Count;
			using (var sha1 = SHA1.Create())
			{
				var lines = string.Join("\n", infs.Select(inf => inf.RelativePathToArchive + "|" + inf.DriverName + "|" + inf.Version));
				archChecksum = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(lines))).Replace("-", string.Empty);
			}
		}
	}
}
