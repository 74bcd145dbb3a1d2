/*
 * Turns print-queue jobs into serializable models for the WES layer. WesJob and its V1 twin copy
 * counts, dates, titles and a queue-computed cost from a Job and its PrinterQueue, and can attach
 * a WesJobFeatures saying which actions and spool transformations the job allows. WesJobFeatures
 * is built either from a job with queue capabilities or from a JobFeatures flag set, and converts
 * back to that flag set. Extension methods map job sequences into lists, which the list wrappers
 * hold with features always computed. The detailed classes add station and pricing fields that
 * their constructors leave mostly unset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;
using Renvolia.JobTicketManager;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.SpoolEditing;

namespace Renvolia.WES.Models
{
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Title={" + nameof(Title) + "}")]
	public class WesJob
	{
		public WesJob()
		{
		}

		/// <summary>
		/// Requires job and queue to be non-null, as checked by Contract.NotNull. The queue
		/// supplies the cost and the color and duplex readings. Features are computed only when
		/// withFeatures is true; otherwise Features stays null.
		/// </summary>
		public WesJob([NotNull] Job job, [NotNull] PrinterQueue queue, bool withFeatures = false)
		{
			Contract.NotNull(job, nameof(job));
			Contract.NotNull(queue, nameof(queue));

			this.Copies = job.Copies;
			// Cost is computed by the queue for this job, so it depends on which queue is passed
			// in, not on the job alone.
			this.Cost = (decimal?)queue.ComputeRealCost(job);
			// Rebuilt from its parts to drop any fractional seconds and to mark the value
			// Unspecified whatever Kind job.Date had; the clock values themselves are not
			// converted.
			this.Date = new DateTime(job.Date.Year, job.Date.Month, job.Date.Day, job.Date.Hour, job.Date.Minute, job.Date.Second, DateTimeKind.Unspecified);
			this.Id = job.JobId;
			this.IsColor = job.GetIsColor(queue);
			this.IsDuplex = job.GetIsDuplex(queue);
			this.Key = job.Key;
			// Pages counts every printed copy, while PagesInDocument counts one copy: 5 logical
			// pages with 3 copies gives Pages 15 and PagesInDocument 5. ColorPages scales the same
			// way, so MonoPages stays consistent with Pages.
			this.Pages = job.LogicalPages * job.Copies;
			this.PagesInDocument = job.LogicalPages;
			this.ColorPages = job.GetColorPages(queue) * job.Copies;
			this.ColorPagesInDocument = job.GetColorPages(queue);
			this.Sheets = job.Sheets;
			this.Title = job.OriginalTitle; // we need the original title in order to have it in front of every jobs in the list, if the job is anonymized we cannot display it's title
			this.ObfuscatedTitle = string.Equals(job.Title, job.OriginalTitle, StringComparison.OrdinalIgnoreCase) ? null : job.Title; // if there is an anonymized title we put it in the obfuscated title, it will then be displayed afetr the original title
			this.Type = job.Type;
			if (withFeatures)
			{
				// The queue is passed as outQueue, so its IsSpoolTransformationEnabled setting
				// gates the transformation features.
				this.Features = WesJobFeatures.FromJob(job, queue);
			}
		}

		public string Id { get; set; }
		public string Key { get; set; }

		public string Title { get; set; }
		public string ObfuscatedTitle { get; set; }

		public int Sheets { get; set; }
		public int Pages { get; set; }
		public int PagesInDocument { get; set; }
		public bool IsColor { get; set; }
		public int ColorPages { get; set; }
		public int ColorPagesInDocument { get; set; }

		/// <summary>
		/// Derived rather than stored: with Pages 15 and ColorPages 6, MonoPages is 9, and it
		/// follows any later change to either setter.
		/// </summary>
		public int MonoPages => this.Pages - this.ColorPages;
		public int MonoPagesInDocument => this.PagesInDocument - this.ColorPagesInDocument;

		public int Copies { get; set; }
		public bool IsDuplex { get; set; }
		public DateTime Date { get; set; }

		public decimal? Cost { get; set; }
		public decimal? Price { get; set; }

		public string Type { get; set; }

		public WesJobFeatures Features { get; set; }

		public IDictionary<String, String> Actions { get; set; }

		/// <summary>
		/// All four footprint values scale with Copies × Sheets only, so page counts and color play
		/// no part; 2 copies of a 3-sheet job give 6 × 23.75 = 142.5 here.
		/// </summary>
		public double PowerConsumed => this.Copies * this.Sheets * 23.75d; // en Wh (consommation d'une feuille imprimée)
		public double EnergyConsumed => this.Copies * this.Sheets * 23.75d; // en Wh (consommation d'une feuille imprimée)
		public double WaterConsumed => this.Copies * this.Sheets / 0.8d; // en mL (0,8mL d'eau sont nécessaires pour imprimer 1 page)
		/// <summary>
		/// For 2 copies of a 3-sheet job this gives 2 × (3 / 99.166) × 1000 ≈ 60.5.
		/// </summary>
		public double CO2Consumed => (this.Copies * (this.Sheets / 99.166d)) * 1000; // en g (150000000000gCO2/152119 => 150000000000gCO2 correspond à la production annuelle de CO2 mondiale / 152119 => moyenne estimée des impressions mondiales quotidiennes : 3 milliards site irishjobs :Every Day There Are 12’000 Tweets Made, 29 Million Google Searches Made, and over 3 Billion Pages Printed and Wasted in Offices.
																														 // (150000000000 gCO2 / 1668438000 pages printed /365 day of year)
																														 // => (x (printed copies) / ((150000000000 /  1668438000 /365) => (x (copies of sheets) / (150000000000 /  1668438000 /365)) where 150000000000 = CO2 production/
																														 // => (x (copies of sheets) / ((150000000/1668438/365)*(1000))) => ((x (copies) * (x (sheets of document)) / 99.166) * 1000

		public string GetJobTitleTruncated(int max, string center = "…", double endLengthRatio = 0.6666666666666666d)
		{
			// Titles that are null or already fit come back unchanged. Longer ones keep a head and
			// a tail around center, with endLengthRatio deciding how much of the budget goes to
			// the tail.
			var title = this.Title;
			if (title == null || title.Length <= max)
			{ // Rien à changer
				return title;
			}
			// To remove
			var toRemove = max - center.Length;
			// Last Part
			var lastPartLength = Convert.ToInt32(toRemove * endLengthRatio);
			// For max 20 with the default one-character center, toRemove is 19, lastPartLength is
			// Convert.ToInt32(12.67) = 13 and firstPartLength is 6, giving 6 + 1 + 13 = 20
			// characters. When toRemove does not exceed lastPartLength, as with max 2 (toRemove 1,
			// lastPartLength 1), the first part falls back to 7 characters and the result is
			// longer than max.
			var firstPartLength = toRemove > lastPartLength ? toRemove - lastPartLength : 7;
			var firstPart = title.Substring(0, firstPartLength);
			var lastPart = title.Substring(title.Length - lastPartLength, lastPartLength);
			return $"{firstPart}{center}{lastPart}";
		}

	}

	/// <summary>
	/// Mirrors WesJob field for field, except that Id is an int taken from the job's StatJobId
	/// rather than the string JobId.
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Title={" + nameof(Title) + "}")]
	public class WesJobV1
	{
		public WesJobV1()
		{
		}

		public WesJobV1([NotNull] Job job, [NotNull] PrinterQueue queue, bool withFeatures = false)
		{
			Contract.NotNull(job, nameof(job));
			Contract.NotNull(queue, nameof(queue));

			this.Copies = job.Copies;
			this.Cost = (decimal?)queue.ComputeRealCost(job);
			this.Date = new DateTime(job.Date.Year, job.Date.Month, job.Date.Day, job.Date.Hour, job.Date.Minute, job.Date.Second, DateTimeKind.Unspecified);
			// A job without a StatJobId gets Id 0, so every such job shares that value.
			this.Id = job.StatJobId ?? 0;
			this.IsColor = job.GetIsColor(queue);
			this.IsDuplex = job.GetIsDuplex(queue);
			this.Key = job.Key;
			this.Pages = job.LogicalPages * job.Copies;
			this.PagesInDocument = job.LogicalPages;
			this.ColorPages = job.GetColorPages(queue) * job.Copies;
			this.ColorPagesInDocument = job.GetColorPages(queue);
			this.Sheets = job.Sheets;
			this.Title = job.OriginalTitle;
			this.ObfuscatedTitle = string.Equals(job.Title, job.OriginalTitle, StringComparison.OrdinalIgnoreCase) ? null : job.Title;
			this.Type = job.Type;
			if (withFeatures)
			{
				this.Features = WesJobFeatures.FromJob(job, queue);
			}
		}

		public int Id { get; set; }
		public string Key { get; set; }

		public string Title { get; set; }
		public string ObfuscatedTitle { get; set; }

		public int Sheets { get; set; }
		public int Pages { get; set; }
		public int PagesInDocument { get; set; }
		public bool IsColor { get; set; }
		public int ColorPages { get; set; }
		public int ColorPagesInDocument { get; set; }

		public int MonoPages => this.Pages - this.ColorPages;
		public int MonoPagesInDocument => this.PagesInDocument - this.ColorPagesInDocument;

		public int Copies { get; set; }
		public bool IsDuplex { get; set; }
		public DateTime Date { get; set; }

		public decimal? Cost { get; set; }
		public decimal? Price { get; set; }

		public string Type { get; set; }

		public WesJobFeatures Features { get; set; }

		public IDictionary<String, String> Actions { get; set; }

		public double PowerConsumed => this.Copies * this.Sheets * 23.75d; // en Wh
		public double EnergyConsumed => this.Copies * this.Sheets * 23.75d; // en Wh
		public double WaterConsumed => this.Copies * this.Sheets / 0.8d; // en mL
		public double CO2Consumed => (this.Copies * (this.Sheets / 99.166d)) * 1000; // en g

		public string GetJobTitleTruncated(int max, string center = "…", double endLengthRatio = 0.6666666666666666d)
		{
			var title = this.Title;
			if (title == null || title.Length <= max)
			{
				return title;
			}
			var toRemove = max - center.Length;
			var lastPartLength = Convert.ToInt32(toRemove * endLengthRatio);
			var firstPartLength = toRemove > lastPartLength ? toRemove - lastPartLength : 7;
			var firstPart = title.Substring(0, firstPartLength);
			var lastPart = title.Substring(title.Length - lastPartLength, lastPartLength);
			return $"{firstPart}{center}{lastPart}";
		}

	}

	/// <summary>
	/// Holds seven independent permission flags for one job. ToEnum and FromEnum map them
	/// one-to-one onto JobFeatures bits, so a round trip through either keeps every flag.
	/// </summary>
	public sealed class WesJobFeatures
	{
		/// <summary>
		/// Shared by all the factory methods. Each warning string is built only after IsWarning is
		/// checked, so nothing is formatted when warnings are off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink(nameof(WES), nameof(WesJobFeatures));

		public bool IsPreviewable { get; set; }

		public bool IsUnblockable { get; set; }

		public bool IsEditable { get; set; }

		public bool IsDeletable { get; set; }

		public bool CanChangeCopies { get; set; }

		public bool CanForceMono { get; set; }

		public bool CanChangeDuplexMode { get; set; }

		public JobFeatures ToEnum()
		{
			// Starts from None, so an instance with every flag false maps to JobFeatures.None.
			var res = JobFeatures.None;
			if (this.IsPreviewable) res |= JobFeatures.Preview;
			if (this.IsUnblockable) res |= JobFeatures.Unblock;
			if (this.IsEditable) res |= JobFeatures.Edit;
			if (this.IsDeletable) res |= JobFeatures.Delete;
			if (this.CanChangeCopies) res |= JobFeatures.ChangeCopies;
			if (this.CanChangeDuplexMode) res |= JobFeatures.ChangeDuplex;
			if (this.CanForceMono) res |= JobFeatures.ForceMono;
			return res;
		}

		public static WesJobFeatures FromJob([NotNull] Renvolia.Watchdoc.HAL.IJob job, Renvolia.Watchdoc.HAL.IPrinterQueue outQueue)
		{
			// A concrete Job goes to the Job overload, which is more specific than this IJob one,
			// so the call does not come back here.
			if (job is Renvolia.Watchdoc.Jobs.Job jb)
			{
				return FromJob(jb, outQueue);
			}

			if (Sioux.IsWarning)
				Sioux.Warning($"Job[{job.JobId}] Spool transformation turned off, invalid job type...");
			// Any other IJob gets a fixed set: preview follows the job, unblock and delete are
			// allowed, and editing and all spool transformations are off.
			return new WesJobFeatures
			{
				IsPreviewable = job.IsPreviewable,
				IsUnblockable = true,
				IsDeletable = true,
				IsEditable = false,
				CanChangeCopies = false,
				CanChangeDuplexMode = false,
				CanForceMono = false
			};
		}

		/// <summary>
		/// Each property reads one bit with HasFlag, so a combined value such as Preview | Delete
		/// sets exactly those two properties.
		/// </summary>
		public static WesJobFeatures FromEnum(JobFeatures features)
		{
			return new WesJobFeatures
			{
				CanChangeCopies		 = features.HasFlag(JobFeatures.ChangeCopies),
				CanChangeDuplexMode	 = features.HasFlag(JobFeatures.ChangeDuplex),
				CanForceMono		 = features.HasFlag(JobFeatures.ForceMono),
				IsDeletable			 = features.HasFlag(JobFeatures.Delete),
				IsEditable			 = features.HasFlag(JobFeatures.Edit),
				IsPreviewable		 = features.HasFlag(JobFeatures.Preview),
				IsUnblockable		 = features.HasFlag(JobFeatures.Unblock),
			};
		}

		/// <summary>
		/// Capabilities come from job.Queue, not from outQueue. The outQueue only decides whether
		/// spool transformation is allowed at all, and a null outQueue counts as allowed.
		/// </summary>
		public static WesJobFeatures FromJob([NotNull] Job job, Renvolia.Watchdoc.HAL.IPrinterQueue outQueue)
		{
			// OK, in theory, targetQueue could be different from job.Queue, with a TargetQueueRuleSet.
			var caps = job.Queue.FinishingEditor.Capabilities;

			// Each transformation needs three things: transformation enabled, the editor
			// capability for this document and spool format, and a ticket state that permits it.
			// That means a defined copies mode, color not already forced to mono, and a duplex
			// mode that is neither Undefined nor Mixed. Editing is allowed only for the PJL/PCL-XL
			// spool format, compared case-insensitively.
			var result = new WesJobFeatures
			{
				IsPreviewable = job.IsPreviewable,
				IsUnblockable = true,
				IsDeletable = true,
				IsEditable = string.Equals(job.SpoolFormat, "PJL/PCL-XL", StringComparison.OrdinalIgnoreCase),
				CanChangeCopies = (outQueue?.IsSpoolTransformationEnabled ?? true) && (caps.CanChangeCopies(job.Document, job.SpoolFormat, null) && job.SpoolTransformationTicket.CopiesMode.Mode != NbCopiesMode.Undefined),
				CanForceMono = (outQueue?.IsSpoolTransformationEnabled ?? true) && caps.CanForceMono(job.Document, job.SpoolFormat) && job.SpoolTransformationTicket.ColorMode != TargetColorMode.ForceMono,
				CanChangeDuplexMode = (outQueue?.IsSpoolTransformationEnabled ?? true) && (caps.CanChangeDuplexMode(job.Document, job.SpoolFormat, null) && job.SpoolTransformationTicket.DuplexMode != DuplexMode.Undefined && job.SpoolTransformationTicket.DuplexMode != DuplexMode.Mixed),
			};

			// The warning fires only when transformation is enabled yet a flag is still false, so
			// a queue with transformation turned off logs nothing.
			if (Sioux.IsWarning) // Pour faciliter le debug : on va toujours tirer un warning si l'une des capacités de chargement est false
				if ((outQueue?.IsSpoolTransformationEnabled ?? true) && (!result.CanChangeCopies || !result.CanChangeDuplexMode || !result.CanForceMono))
					Sioux.Warning($"Job[{job.JobId}] spool transformation features disabled due either to rules or to capabilities. enable PROFILE logs for details.");

			return result;
		}

		/// <summary>
		/// Checks only queue enablement and editor capabilities and ignores the job's current
		/// transformation ticket, so a job already forced to mono can still report CanForceMono.
		/// Both enablement and capabilities come from targetQueue, which defaults to job.Queue.
		/// </summary>
		public static WesJobFeatures FromJobNoForcing(Job job, PrinterQueue targetQueue = null)
		{
			targetQueue = targetQueue ?? job.Queue;
			// OK, in theory, targetQueue could be different from job.Queue, with a TargetQueueRuleSet.

			var caps = targetQueue.FinishingEditor.Capabilities;

			var result = new WesJobFeatures
			{
				IsPreviewable   = job.IsPreviewable,
				IsUnblockable   = true,
				IsDeletable     = true,
				IsEditable      = string.Equals(job.SpoolFormat, "PJL/PCL-XL", StringComparison.OrdinalIgnoreCase),

				CanChangeCopies = targetQueue.IsSpoolTransformationEnabled && caps.CanChangeCopies(job.Document, job.SpoolFormat, null),
				CanForceMono = targetQueue.IsSpoolTransformationEnabled && caps.CanForceMono(job.Document, job.SpoolFormat),
				CanChangeDuplexMode = targetQueue.IsSpoolTransformationEnabled && caps.CanChangeDuplexMode(job.Document, job.SpoolFormat, null)
			};

			// Unlike FromJob, a false flag here can only come from enablement-independent
			// capabilities, which is what the message reports.
			if (Sioux.IsWarning) // Pour faciliter le debug : on va toujours tirer un warning si l'une des capacités de chargement est false
				if (targetQueue.IsSpoolTransformationEnabled && (!result.CanChangeCopies || !result.CanChangeDuplexMode || !result.CanForceMono))
					Sioux.Warning($"Job[{job.JobId}] spool transformation features disabled due to capabilities. enable PROFILE logs for details.");

			return result;
		}
	}

	public static class WesJobExtensions
	{
		/// <summary>
		/// Null JSON yields null instead of throwing; otherwise the object is converted through
		/// As&lt;WesJob&gt;.
		/// </summary>
		public static WesJob FromJson(JsonObject value)
		{
			if (value == null) return null;
			return value.As<WesJob>();
		}

		public static List<WesJob> ToWesJobList(this IEnumerable<Job> jobs, PrinterQueue queue, bool withFeatures = false)
		{
			// A null sequence returns null rather than an empty list. ToList runs the mapping
			// right away, so each Job is read, and each constructor's null checks fire, during
			// this call.
			return jobs?.Select(job => new WesJob(job, queue, withFeatures)).ToList();
		}

		public static List<WesJobV1> ToWesJobListV1(this IEnumerable<Job> jobs, PrinterQueue queue, bool withFeatures = false)
		{
			return jobs?.Select(job => new WesJobV1(job, queue, withFeatures)).ToList();
		}
	}

	/// <summary>
	/// Adds station, delay and pricing details to WesJob. Its constructor fills only Delay,
	/// StationDns and StationName; every other added property keeps its default until set through
	/// its setter.
	/// </summary>
	public sealed class WesDetailedJob : WesJob
	{
		public WesDetailedJob()
		{
		}

		public WesDetailedJob([NotNull] Job job, [NotNull] PrinterQueue queue, bool withFeatures = false)
			: base(job, queue, withFeatures)
		{
			this.Delay = job.Delay;
			this.StationDns = job.StationDNS;
			this.StationName = job.StationName;
		}

		public string StationName { get; set; }

		public string StationDns { get; set; }

		public string Duration { get; set; }

		public TimeSpan Delay { get; set; }
		public double DelaySecs { get; set; }

		public IList<double> CostList { get; set; }

		public double SingleCopyPrice { get; set; }

		public double ToMonoPrice { get; set; }
		public double ToMonoDuplexPrice { get; set; }
		public double ToMonoSimplexPrice { get; set; }

		public double ToDuplexPrice { get; set; }
		public double ToSimplexPrice { get; set; }

		public JobFinishingOptions SpoolTransformationTicket { get; set; }

		public bool IsDisabled { get; set; }

		public string DisabledMsgKey { get; set; }

		public double PageRatio { get; set; }

		public WesJobStatus Status { get; set; }

		public string StatusMessage { get; set; }
	}

	/// <summary>
	/// Counterpart of WesDetailedJob built on WesJobV1, so its Id is the numeric StatJobId.
	/// </summary>
	public sealed class WesDetailedJobV1 : WesJobV1
	{
		public WesDetailedJobV1()
		{
		}

		public WesDetailedJobV1([NotNull] Job job, [NotNull] PrinterQueue queue, bool withFeatures = false)
			: base(job, queue, withFeatures)
		{
			this.Delay = job.Delay;
			this.StationDns = job.StationDNS;
			this.StationName = job.StationName;
		}

		public string StationName { get; set; }

		public string StationDns { get; set; }

		public string Duration { get; set; }

		public TimeSpan Delay { get; set; }
		public double DelaySecs { get; set; }

		public IList<double> CostList { get; set; }

		public double SingleCopyPrice { get; set; }

		public double ToMonoPrice { get; set; }
		public double ToMonoDuplexPrice { get; set; }
		public double ToMonoSimplexPrice { get; set; }

		public double ToDuplexPrice { get; set; }
		public double ToSimplexPrice { get; set; }

		public JobFinishingOptions SpoolTransformationTicket { get; set; }

		public bool IsDisabled { get; set; }

		public string DisabledMsgKey { get; set; }

		public double PageRatio { get; set; }

		public WesJobStatus Status { get; set; }

		public string StatusMessage { get; set; }
	}

	public sealed class WesJobsList
	{
		public WesJobsList()
		{
		}

		public WesJobsList(
			[NotNull] ICollection<Job> jobs,
			[NotNull] PrinterQueue queue
		)
		{
			Contract.NotNull(jobs, nameof(jobs));
			// Features are always computed here. Only jobs is checked, so a null queue is caught
			// only when jobs is non-empty, by the first WesJob constructor.
			this.Jobs = jobs.ToWesJobList(queue, true);
		}

		public IList<WesJob> Jobs { get; set; }
		public IDictionary<String, String> Actions { get; set; }
	}

	public sealed class WesJobsListV1
	{
		public WesJobsListV1()
		{
		}

		public WesJobsListV1(
			[NotNull] ICollection<Job> jobs,
			[NotNull] PrinterQueue queue
		)
		{
			Contract.NotNull(jobs, nameof(jobs));
			// Same as WesJobsList, but builds WesJobV1 items, again with features.
			this.Jobs = jobs.ToWesJobListV1(queue, true);
		}

		public IList<WesJobV1> Jobs { get; set; }
		public IDictionary<String, String> Actions { get; set; }
	}
}
