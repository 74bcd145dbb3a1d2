/*
 * Turns one accounting job from a Canon embedded device, read as a dynamic JSON object, into HAL
 * log entries for the handler's queue. ParseAccountingLog fills the fields common to every job
 * from the job and the queue, then dispatches on the upper-cased job type to one of two completion
 * helpers, one for printed output and one for scans. Both helpers add up per-side counts into
 * logical and color pages and take the first usable media name through CleanupMediaName. Non-fatal
 * exceptions in the helpers become parsing accounting errors rather than escaping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Java;

// ReSharper disable once CheckNamespace
namespace Renvolia.WES.Canon.Meap
{
	/// <summary>
	/// Canon embedded session handler. Designed to fetch accounting data from Canon embedded printers
	/// </summary>
	public class CanonSessionHandler : WesJavaSessionHandler
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("WES", "CanonSessionHandler");

		/// <summary>
		/// The cast throws if the base instance is not a MeapWesInstance.
		/// </summary>
		public new MeapWesInstance WesInstance => (MeapWesInstance) base.WesInstance;

		private CanonSessionHandler(JobQueue queue, string netPodId, MeapWesInstance instance)
			: base(queue, netPodId, instance)
		{
		}

		public static CanonSessionHandler CreateFromQueue(JobQueue queue, MeapWesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			// The queue id doubles as the net pod id passed to the base handler.
			return new CanonSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type => InstanceType.WesCanonMEAP;

		public override ICollection<string> LangPackFilters => new[] { "common", "canon.meap" };

		protected override WesJavaDevice CreateJavaDevice()
		{
			return new CanonDevice(Queue, WesInstance);
		}

		/// <summary>
		/// Collect HAL log objects
		/// </summary>
		/// <returns>A collection of HalLogEntry objects</returns>
		public override Task<IEnumerable<HALLogEntry>> ParseAccountingLog(dynamic jsonJob, CancellationToken ct)
		{
			// Copies starts at 1; only the printed path overwrites it, so scan entries keep 1.
			// Operation is taken from the end date, like DateUnblocked.
			var hal = new HALLogEntry
			{
				SpoolFormat = "WES/CANON_MEAP",
				JobId = jsonJob.Id,
				SpoolerSource = null,
				SpoolerId = jsonJob.Id,
				RemoteJobId = null,
				Date = jsonJob.StartDate,
				DateUnblocked = jsonJob.EndDate,
				Operation = jsonJob.EndDate,
				Queue = Queue.Id,
				Printer = Queue.Name,
				User = jsonJob.Login,
				Station = Queue.Name,
				StationIP = Queue.IpAddress,
				Copies = 1
			};

			string job_type = jsonJob.Type;

			// A null or empty type becomes UNKNOWN, which falls into the default branch and is
			// reported as a job type error.
			if (string.IsNullOrEmpty(job_type))
				job_type = "UNKNOWN";

			bool success;
			switch (job_type.ToUpperInvariant())
			{
				case "COPY":
					hal.Type = "copy";
					success = CompleteHALForPrintedDoc(hal, jsonJob, "copy");
					break;
				case "SCAN":
					hal.Destination = "folder";
					// Of the scan types, only SCANTOMAIL passes emailed as true, which later gives
					// status SendTo instead of ReceivedFrom.
					success = CompleteHALForNonPrintedDoc(hal, jsonJob, "scan", false);
					break;
				case "SCANTOMAIL":
					hal.Destination = "email";
					success = CompleteHALForNonPrintedDoc(hal, jsonJob, "scan", true);
					break;
				case "SCANTOFTP":
					hal.Destination = "ftp";
					success = CompleteHALForNonPrintedDoc(hal, jsonJob, "scan", false);
					break;
				case "SCANTOBOX":
					hal.Destination = "box";
					success = CompleteHALForNonPrintedDoc(hal, jsonJob, "scan", false);
					break;
				case "SCANTOUSB":
					hal.Destination = "usb";
					success = CompleteHALForNonPrintedDoc(hal, jsonJob, "scan", false);
					break;
				case "PDLPRINT":
					hal.Title = jsonJob.Name;
					// PDLPRINT is the only type flagged as a remote print; report and local prints
					// share the rest of its handling.
					hal.RemotePrint = true;
					success = CompleteHALForPrintedDoc(hal, jsonJob, "print");
					break;
				case "REPORTPRINT":
				case "LOCALPRINT":
					hal.Title = jsonJob.Name;

					success = CompleteHALForPrintedDoc(hal, jsonJob, "print");
					break;
				default:
					// Unknown types yield an empty sequence, so nothing is logged for the job
					// beyond the error.
					AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.JobType, hal.JobId, hal.User, job_type);
					if (Sioux.IsError)
					{
						Sioux.Error(CrystalJson.Serialize(jsonJob));
					}

					return Task.FromResult(Array.Empty<HALLogEntry>() as IEnumerable<HALLogEntry>);
			}

			if (!success)
			{
				if (Sioux.IsError)
				{
					Sioux.Error(CrystalJson.Serialize(jsonJob));
				}

				// A failed completion yields a one-element sequence whose element is null, unlike
				// the empty sequence returned for unknown types.
				return Task.FromResult(new HALLogEntry[1] as IEnumerable<HALLogEntry>);
			}

			return Task.FromResult(new[] { hal } as IEnumerable<HALLogEntry>);
		}

		private bool CompleteHALForPrintedDoc(HALLogEntry entry, dynamic jsonJob, string type)
		{
			try
			{
				int logicalPages = 0;
				int colorPages = 0;

				// Any status outside these four, including null, returns false before pages are
				// counted.
				switch ((string) jsonJob.Status)
				{
					case "ERROR":
						entry.Status = DocumentStatusCode.Failed;
						break;
					case "CANCELLED":
						entry.Status = DocumentStatusCode.Cancelled;
						break;
					case "WARNING":
						entry.Status = DocumentStatusCode.Unknown;
						break;
					case "SUCCESS":
						entry.Status = DocumentStatusCode.Passed;
						break;
					default:
						return false;
				}
				// Missing PrintedSides leaves all page counts at zero.
				IList<dynamic> sides = jsonJob.PrintedSides;
				if (sides != null)
				{
					foreach (dynamic side in sides)
					{
						int count = side.Count;
						dynamic media = side.Media;
						logicalPages += count;
						if (media.IsColor)
						{
							colorPages += count;
						}
						// Only the first side whose size maps to a name sets Media; a null name
						// leaves it empty so later sides are tried.
						if (string.IsNullOrEmpty(entry.Media))
						{
							entry.Media = CleanupMediaName(media.Size);
						}
					}
				}
				entry.Copies = jsonJob.Copies;
				entry.LogicalPages = logicalPages;
				entry.ColorPages = colorPages;

				entry.IsDuplex = jsonJob.IsDuplex;

				// For duplex, logical pages per copy are halved rounding up, then multiplied back:
				// 10 logical pages with 2 copies gives 10/2=5, (5+1)>>1=3, 3*2=6 sheets. Copies of
				// 0 would throw here on division.
				entry.Pages = entry.IsDuplex
					? ((entry.LogicalPages / entry.Copies + 1) >> 1) * entry.Copies
					: entry.LogicalPages;
				entry.IsColor = colorPages > 0;
				entry.Type = type;
				entry.IsPrinted = true;
				entry.IsCompleted = true;

				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, entry.User, entry.Type, e.Message);
				return false;
			}
		}

		private bool CompleteHALForNonPrintedDoc(HALLogEntry entry, dynamic jsonJob, string type = "scan", bool emailed = false)
		{
			try
			{
				int logicalPages = 0;
				int colorPages = 0;

				dynamic sides = jsonJob.ScannedSides;

				// An empty ScannedSides returns false without recording an accounting error; a
				// null one throws on Count and goes through the catch.
				if (sides.Count == 0) // Not supported by device
				{
					return false;
				}

				foreach (dynamic side in sides)
				{
					int count = side.Count;
					dynamic media = side.Media;
					logicalPages += count;
					if (media.IsColor)
					{
						colorPages += count;
					}
					if (string.IsNullOrEmpty(entry.Media))
					{
						entry.Media = CleanupMediaName(media.Size);
					}
				}

				entry.LogicalPages = logicalPages;
				entry.ColorPages = colorPages;

				entry.Pages = jsonJob.ScannedSheetsCount;

				// Duplex is inferred from more scanned sides than sheets, for example 6 sides from
				// 3 sheets.
				entry.IsDuplex = entry.LogicalPages > entry.Pages;
				entry.IsColor = colorPages > 0;
				entry.Type = type;
				entry.IsPrinted = false;
				entry.IsCompleted = true;
				entry.Status = emailed ? DocumentStatusCode.SendTo : DocumentStatusCode.ReceivedFrom;

				// Destination is cut to at most 254 characters.
				if (!string.IsNullOrEmpty(entry.Destination) && entry.Destination.Length > 254)
					entry.Destination = entry.Destination.Substring(0, 254);

				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, entry.User, entry.Type, e.Message);
				return false;
			}
		}

		/// <summary>
		/// Size 0 means no name. The int is reinterpreted as unsigned before the enum cast, and a
		/// value with no enum member turns into its digits through ToString.
		/// </summary>
		private static string CleanupMediaName(int size)
		{
			if (size == 0)
				return null;
			string name;
			try
			{
				var paperSize = (CanonPaperSize) unchecked((uint) size);
				name = paperSize.ToString();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return null;
			}

			// The generic SMALL and LARGE names are reported as A4 and A3.
			if (string.Equals("SMALL", name, StringComparison.OrdinalIgnoreCase))
				return "A4";
			if (string.Equals("LARGE", name, StringComparison.OrdinalIgnoreCase))
				return "A3";
			// A trailing R is dropped when the rest is itself a size name, so a name such as A4R becomes A4.
			if (name.EndsWith("R", StringComparison.Ordinal) && Enum.IsDefined(typeof(CanonPaperSize), name.Substring(0, name.Length - 1)))
				return name.Substring(0, name.Length - 1);
			return name;
		}
	}
}
