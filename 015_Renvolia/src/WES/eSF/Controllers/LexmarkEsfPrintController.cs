/*
 * Returns the job list for eSF devices at ~/1.0/Print, shortening titles for devices whose screens
 * need it. Jobs validates the user session, fetches the user's jobs and maps them through
 * GetWesJobsList. For SDK2 or unknown devices it then rewrites each title with PrepareTitle.
 * PrepareTitle strips diacritics through RemoveDiacritics and fills a reused buffer up to a budget
 * counted in estimated XML-escaped characters, so a title still fits after escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.Java;
using Renvolia.WES.Lexmark.eSF;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.eSF.Controllers
{
	[MvcController(ControllerName = "WesEsfLexmarkPrint10", VirtualPath = "~/1.0/Print")]
	public class LexmarkEsfPrintController : WesJavaPrintController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WESLEX", "LexmarkEsfPrintController");

		public LexmarkEsfPrintController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		[HttpGet]
		public override async Task<DspResult> Jobs()
		{
			EnsureUserSessionIsValid();
			bool needTruncate = false;
			var deviceType = WesSession.Queue.ConfigNode.GetEnum<LexmarkDeviceType>("netpod/wes/dev-type", LexmarkDeviceType.Unknown);

			// Truncation applies when the device type is unknown or includes the SDK2 flag.
			if (deviceType == LexmarkDeviceType.Unknown || deviceType.HasFlag(LexmarkDeviceType.SDK2))
				needTruncate = true;

			(var jobs, _) = await WesSession.GetUserJobsSorted(string.Empty, 0, 0, Cancellation, true);

			var jobsList = GetWesJobsList(jobs);

			if (needTruncate)
			{
				var screenSize = WesSession.Queue.ConfigNode.GetEnum<LexmarkScreenSize>("netpod/lexmark/dev-screen-size", LexmarkScreenSize.Unknown);

				// Large screens get a budget of 36 units; every other size, including unknown,
				// gets 16.
				int maxLen = (screenSize == LexmarkScreenSize.Large) ? 36 : 16;
				var sb = new StringBuilder(maxLen);

				foreach (WesJobV1 job in jobsList.Jobs)
				{
					sb.Clear();
					// Only the part after the last backslash is kept, so C:\docs\report.pdf
					// becomes report.pdf.
					if (job.Title.LastIndexOf('\\') >= 0)
						job.Title = job.Title.Substring(job.Title.LastIndexOf('\\') + 1);
					PrepareTitle(sb, job.Title, maxLen);
					job.Title = sb.ToString();
				}
			}

			return Result(jobsList);
		}

		public static string RemoveDiacritics(string text)
		{
			Contract.NotNull(text);
			// FormD splits "é" into "e" plus a combining accent, which is a NonSpacingMark that
			// the loop drops. FormC then recomposes what is left, so "Café" becomes "Cafe".
			System.String normalized = text.Normalize(NormalizationForm.FormD);
			StringBuilder sb         = new System.Text.StringBuilder();

			foreach (char c in normalized)
			{
				System.Globalization.UnicodeCategory unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
				if (unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark)
					sb.Append(c);
			}

			return sb.ToString().Normalize(NormalizationForm.FormC);
		}

		/// <summary>
		/// Returns true when the title was cut and false when it fit whole.
		/// </summary>
		public static bool PrepareTitle(StringBuilder sb, string str, int maxLen)
		{
			static int EstimateEscapedLen(char c)
			{
				switch (c)
				{
					case '>': return "&gt;".Length;
					case '<': return "&lt;".Length;
					case '\'': return "&apos;".Length;
					case '&': return "&amp;".Length;
					case '"': return "&quot;".Length;
				}

				// Non-ASCII characters are costed like a decimal character reference such as
				// &#233;: 6 units below 1000, 7 below 10000, and 8 from 10000 up.
				if (c >= 128)
				{
					if (c >= 10000)
						return 8;
					if (c >= 1000)
						return 7;
					return 6;
				}

				return 1;
			}

			Contract.NotNull(sb);
			Contract.NotNull(str);

			str = RemoveDiacritics(str);

			int len = 0;
			bool hasEscapedChars = false;

			foreach (char ch in str)
			{
				int remainingLength = maxLen - len;
				if (remainingLength <= 0)
				{
					return true;
				}

				int escapedLen = EstimateEscapedLen(ch);

				// Once any escapable character has been seen, the flag stays set for the rest of
				// the title and changes how the last unit of budget is spent.
				hasEscapedChars |= escapedLen >= 2;

				// Trace with maxLen 4 and "A&BC": A costs 1; & would cost 5, so it becomes '?' for
				// 1; B costs 1. With 1 unit left and the flag set, '-' is appended, giving "A?B-".
				if ((remainingLength <= 1) & hasEscapedChars)
				{
					// Still some work to do but an escaped char before end which have to be skipped and replaced by a '-'
					sb.Append("-");
					return true;
				}

				if (escapedLen <= remainingLength)
				{
					sb.Append(ch);
					len += escapedLen;
				}
				else
				{
					if (remainingLength < 1)
					{
						return true;
					}

					// A character that does not fit uses one unit as a plain substitute: a few
					// accented letters map to their base letter, and anything else becomes '?'.
					switch (ch)
					{

						case 'è':
						case 'é':
						case 'ê':
						case 'ë':
							sb.Append('e');
							break;

						case 'ç':
							sb.Append('c');
							break;

						case 'î':
						case 'ï':
							sb.Append('i');
							break;
						default:
							sb.Append('?');
							break;
					}

					len += 1;
				}
			}

			return false;
		}




		private WesJobsListV1 GetWesJobsList(Job[] jobs)
		{
			// Each job is priced for the session user on this queue and gets its own action links.
			// The list itself carries the self, batch_delete and batch_unblock action URLs.
			var result = new WesJobsListV1()
			{
				Jobs = jobs.Select(job =>
				{
					var wesJob = new WesJobV1(job, WesSession.Queue, true)
					{
						Price = (decimal) job.Cost(WesSession.UserToken, WesSession.Queue)
					};
					wesJob.Actions = ComputeJobActions(wesJob, job.JobId);
					return wesJob;
				}).ToList(),
				Actions = new Dictionary<string, string>()
				{
					{ "self", ActionUrl(nameof (Jobs)) },
					{ "batch_delete", ActionUrl(nameof (JobsBatchDelete)) },
					{ "batch_unblock", ActionUrl(nameof (JobsBatchUnblock))}
				}
			};

			return result;
		}

	}

}
