/*
 * Serves the job-related requests of a web-facing print-management API: it lists, describes,
 * releases, pays for, deletes and previews spooled print jobs, and returns each answer as an XML
 * string or an encoded image. Every public entry point starts with a session or admin check
 * through the shared WatchdocContext and CrystalAWD objects, gathers jobs through the queues or
 * GetSelectedJobs, and may narrow them with AdminJobsListFilter and order them with SortJobsBy. It
 * then streams elements into a StringBuilder opened by the shared s_builder writer and closed with
 * CloseResponse. OutputJobInfo renders the common per-job element that most listings reuse. Any
 * failure escapes through CrystalAWD.ReportError, which wraps it with a short context string
 * naming the call and its arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Drawing.Imaging;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.Reporting;
using Renvolia.Payment.Pmv;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.Statistics;
using Renvolia.WES.Models;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	/// <summary>
	/// Stateless apart from its two read-only references, so one instance can serve every request;
	/// per-call state lives in locals and the StringBuilder each method opens.
	/// </summary>
	public class CrystalJob
	{
		/// <summary>
		/// Logger shared by all instances; the IsInfo, IsDebug and IsProfile checks before each
		/// message skip building interpolated strings when that level is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalJob");
		/// <summary>
		/// Shared XML writer taken from CrystalAWD; each public method opens its own response
		/// buffer with OpenResponse and must end with CloseResponse on that same buffer, and the
		/// trailing integer of each Write call tracks the element's nesting level (jobs at 1, each
		/// job at 2, targets at 3).
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		public WatchdocContext Context { get; }

		private CrystalAWD Crystal { get; }

		/// <summary>
		/// Copies the context out of the given CrystalAWD so later calls can reach authentication,
		/// queues, jobs and quotas directly.
		/// </summary>
		public CrystalJob(CrystalAWD crystal)
		{
			this.Context = crystal.Context;
			this.Crystal = crystal;
		}

		/// <summary>
		/// Builds the job list for the caller's session: jobs of one named queue, or of every
		/// enabled queue the caller's instance may view, followed by the queues those jobs sit in,
		/// cost info and user accounts.
		/// </summary>
		public string List(string session_id, string filter_queue, int start, int count, string sort)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				if (!this.Crystal.CheckProductFamily(CrystalProducts.TAKEAWAY) || !this.Context.Authentication.VerifyToken(session_id))
					throw new SecurityException("Identifiant de session invalide ou expiré.");

				// The token is fetched only after VerifyToken succeeded, so it is the live session
				// of the caller and drives every visibility check below.
				Token token = this.Context.Authentication.GetToken(session_id);

				if (Sioux.IsInfo)
					Sioux.Info($"CrystalJob.List({filter_queue},{start},{count},{sort}) by {token}");

				// Parses the sort string: a leading '-' keeps sortOrder true, which makes the loop
				// below walk the sorted list backwards; any other value sets it false and walks
				// forwards. Example: "-Title" gives key "title" emitted Z to A, "size" gives
				// smallest first; an empty sort keeps "date" with newest first.
				bool sortOrder = true;
				string sortKey = "date";
				if (sort.Length > 0)
				{
					if (sort[0] == '-')
					{
						sortKey = sort.Substring(1).ToLowerInvariant();
					}
					else
					{
						sortOrder = false;
						sortKey = sort.ToLowerInvariant();
					}
				}

				// Filled in place by ListJobs, which appends to the list passed in.
				List<Job> jobs = new List<Job>();

				// A null filter is treated like an empty one, meaning all queues.
				if (filter_queue == null) filter_queue = "";
				if (filter_queue.Length > 0)
				{
					// Liste les documents d'une file virtuelle
					if (!(this.Context.GetQueue(filter_queue, false) is JobQueue queue))
						throw new ArgumentException("The printing queue '" + filter_queue + "' is unknown", nameof(filter_queue));
					// An unknown or non-JobQueue name throws, but a known queue the token may not
					// match or see yields an empty list rather than an error.
					if (queue.IsMatch(token) && queue.IsVisible(token))
						queue.ListJobs(token, jobs, false);
				}
				else
				{
					// Liste les documents de toutes les files virtuelles dont le poste de travail
					// a les droits d'accès, ainsi que ceux de l'utilisateur courant.
					foreach (JobQueue queue in this.Context.EnumPrinterQueues<JobQueue>(true))
					{
						// Four conditions must all hold: the queue is enabled, the session's
						// instance may view it, and the queue matches and is visible to the token.
						if (queue.IsEnabled && WebInstance.InstanceCanViewQueue(this.Context, token.Instance, queue.Id) && queue.IsMatch(token) && queue.IsVisible(token))
							queue.ListJobs(token, jobs, false);
					}
				}

				// The token is passed so that a "cost" sort can price each job for this user.
				List<Job> sortedList = SortJobsBy(jobs, sortKey, token);

				// The language pack translates "$WML/" names in OutputJobInfo and the queue
				// output.
				var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// Session and instance info are written before the license info here; GetInfo and
				// GetInfos write them in the opposite order.
				StringBuilder sb = s_builder.OpenResponse(null);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputInstanceInfo(sb, token.Instance, token.Culture);

				this.Crystal.OutputLicenseInfo(sb, false);

				// The count attribute is the full number of listed jobs; every one of them is
				// written, with no paging.
				s_builder.Write(sb, "<awd:jobs", 1);
				s_builder.WriteAttribute(sb, "count", sortedList.Count);
				if (filter_queue.Length > 0)
				{
					s_builder.WriteAttribute(sb, "filter-queue", filter_queue);
				}
				if (sort.Length > 0)
				{
					s_builder.WriteAttribute(sb, "sort", sort);
				}
				s_builder.WriteLine(sb, ">", 0);

				// Collects each distinct queue that holds at least one listed job, so each queue
				// is described once however many jobs it has.
				var queues = new HashSet<PrinterQueue>();

				if (sortOrder)
				{
					int jobCount = sortedList.Count;
					for (int i = 0; i < jobCount; i++)
					{
						// Reverse index: with 5 jobs, i = 0..4 reads positions 4, 3, 2, 1, 0.
						Job job = sortedList[jobCount - i - 1];
						OutputJobInfo(sb, job, token, lp);
						queues.Add(job.Queue);
					}
				}
				else
				{
					foreach (var job in sortedList)
					{
						OutputJobInfo(sb, job, token, lp);
						queues.Add(job.Queue);
					}
				}

				s_builder.WriteLine(sb, "</awd:jobs>", 1);

				s_builder.Write(sb, "<awd:queues", 1);
				s_builder.WriteAttribute(sb, "count", queues.Count);
				s_builder.WriteLine(sb, ">", 0);
				foreach (var queue in queues)
				{
					// The false argument is paired with the explicit "</awd:queue>" written below,
					// which leaves room to nest the redirection targets inside the queue element.
					this.Crystal.Queues.OutputQueueInfo(sb, queue, false, false, token.Instance, lp, CrystalQueueDetails.All);

					if (queue is JobQueue jobQueue)
					{
						// bonus: on va aussi lister ses éventuels target de transfert
						List<JobQueue> targets = jobQueue.GetAllRedirectionTargets(true);
						if (targets.Count > 0)
						{
							s_builder.WriteLine(sb, "<awd:targets>", 3);
							foreach (JobQueue target in targets)
							{
								//NOTE: we tell to the engine that this queue is shared by the admin, as a work-around to avoid dead-locking against the abandoning of Virtual Print Queue in Workflow Editor
								this.Crystal.Queues.OutputQueueInfo(sb, target, true, false, null, lp, CrystalQueueDetails.All);
							}
							s_builder.WriteLine(sb, "</awd:targets>", 3);
						}
					}

					// Closes the element opened by OutputQueueInfo for every queue, whether or not
					// targets were written.
					s_builder.WriteLine(sb, "</awd:queue>", 2);
				}
				s_builder.WriteLine(sb, "</awd:queues>", 1);

				// Cost and account details follow the job list so the client can show prices next
				// to the caller's balances.
				this.Crystal.OutputCostInfo(sb, token.Instance);
				this.Crystal.OutputUserAccounts(sb, token, false, lp);

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				// ReportError returns the exception to throw; the context string carries the
				// request arguments for the log.
				throw CrystalAWD.ReportError($"CrystalJob.List,{filter_queue},{start},{count},{sort}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Describes one job by id, or writes an error element of NOTFOUND, NOTAJOB or CANNOTVIEW
		/// instead of throwing, so the response keeps its usual session, cost and account sections.
		/// </summary>
		public string GetInfo(string session_id, string jobid)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				if (!this.Context.Authentication.VerifyToken(session_id))
					throw new SecurityException("Identifiant de session invalide ou expiré.");

				Token token = this.Context.Authentication.GetToken(session_id);

				if (Sioux.IsInfo)
					Sioux.Info($"CrystalJob.GetInfo(Job[{jobid}]) by {token}");

				WmlLanguagePack lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sb = s_builder.OpenResponse(null);

				this.Crystal.OutputInstanceInfo(sb, token.Instance, token.Culture);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb, false);

				// GetJob can return an IJob that is not a Job; that case is reported separately
				// from a missing id.
				IJob job = this.Context.GetJob(jobid);
				if (job == null)
				{
					s_builder.WriteLine(sb, "<awd:error result=\"NOTFOUND\"/>", 1);
				}
				else if (!(job is Job jobb))
				{
					s_builder.WriteLine(sb, "<awd:error result=\"NOTAJOB\"/>", 1);
				}
				else if (!jobb.Queue.IsJobVisible(token, jobb))
				{
					s_builder.WriteLine(sb, "<awd:error result=\"CANNOTVIEW\"/>", 1);
				}
				else
				{
					OutputJobInfo(sb, jobb, token, lp);
					// Here the queue element is written self-contained, with no targets, unlike
					// List.
					this.Crystal.Queues.OutputQueueInfo(sb, jobb.Queue, true, false, null, lp, CrystalQueueDetails.All);
					this.Crystal.OutputStationInfo(sb, jobb.Station, token.Instance);
				}

				this.Crystal.OutputCostInfo(sb, token.Instance);
				this.Crystal.OutputUserAccounts(sb, token, false, lp);

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.GetInfo,{jobid}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Describes several jobs by a '|' separated id list ("" or "*" meaning all of the caller's
		/// jobs), dropping those the caller may not see, then the queues involved and their
		/// transfer targets.
		/// </summary>
		public string GetInfos(string session_id, string idlist)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				if (!this.Context.Authentication.VerifyToken(session_id))
					throw new SecurityException("Identifiant de session invalide ou expiré.");

				Token token = this.Context.Authentication.GetToken(session_id);

				if (idlist == null) idlist = "";
				if (Sioux.IsInfo)
					Sioux.Info($"CrystalJob.GetInfos(\"{idlist}\") by {token}");

				// Ids that resolve to no Job are skipped by GetSelectedJobs, so the count below
				// can be smaller than the number of ids sent.
				var jobs = GetSelectedJobs(token, idlist);
				// Visibility is checked per job against its own queue; hidden jobs vanish from the
				// response without an error.
				jobs.RemoveAll(j => !j.Queue.IsJobVisible(token, j));
				WmlLanguagePack lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sb = s_builder.OpenResponse(null);

				this.Crystal.OutputInstanceInfo(sb, token.Instance, token.Culture);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputLicenseInfo(sb, false);

				s_builder.Write(sb, "<awd:jobs", 1);
				s_builder.WriteAttribute(sb, "count", jobs.Count);
				s_builder.WriteLine(sb, ">", 0);

				// A set of JobQueue, so a queue holding several of the selected jobs appears only
				// once.
				var queues = new HashSet<JobQueue>();

				foreach (Job job in jobs)
				{
					OutputJobInfo(sb, job, token, lp);
					queues.Add(job.Queue);
				}

				s_builder.WriteLine(sb, "</awd:jobs>", 1);

				s_builder.Write(sb, "<awd:queues", 1);
				s_builder.WriteAttribute(sb, "count", queues.Count);
				s_builder.WriteLine(sb, ">", 0);
				foreach (var queue in queues)
				{
					// Only queues that allow transfer get their redirection targets; they are
					// opened with false and closed explicitly, while the others are written
					// self-contained with true.
					if (queue.CanTransfert)
					{
						this.Crystal.Queues.OutputQueueInfo(sb, queue, false, false, null, lp, CrystalQueueDetails.All);

						List<JobQueue> targets = queue.GetAllRedirectionTargets(true);
						if (targets.Count > 0)
						{
							s_builder.WriteLine(sb, "<awd:targets>", 3);
							foreach (var target in targets)
							{
								this.Crystal.Queues.OutputQueueInfo(sb, target, true, false, null, lp, CrystalQueueDetails.All);
							}
							s_builder.WriteLine(sb, "</awd:targets>", 3);
						}

						s_builder.WriteLine(sb, "</awd:queue>", 2);
					}
					else
					{
						this.Crystal.Queues.OutputQueueInfo(sb, queue, true, false, null, lp, CrystalQueueDetails.All);
					}
				}
				s_builder.WriteLine(sb, "</awd:queues>", 1);

				this.Crystal.OutputCostInfo(sb, token.Instance);

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.GetInfos,{idlist}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Releases the selected jobs for printing, optionally to another queue, optionally paid
		/// through a payment key, and reports a result per job (OK, FAILED with a message, or
		/// CANNOTUNBLOCK).
		/// </summary>
		public string Unblock(string session_id, string idlist, string target, bool delete, string key)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				if (!this.Context.Authentication.VerifyToken(session_id))
					throw new SecurityException("Identifiant de session invalide ou expiré.");

				Token token = this.Context.Authentication.GetToken(session_id);

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// Null arguments become empty strings so the Length tests below never see null.
				if (idlist == null) idlist = string.Empty;
				if (key == null) key = string.Empty;
				if (target == null) target = string.Empty;

				var jobs = GetSelectedJobs(token, idlist);

				JobQueue? targetQueue = null;

				// A target name that is unknown or not a JobQueue leaves targetQueue null, which
				// is handled as if no target was given.
				if (target.Length > 0)
				{
					targetQueue = this.Context.GetQueue(target, false) as JobQueue;
				}
				// When the instance config sets "print/force-redirect", the queue named by
				// "print/default-queue-redirect" replaces the missing target; if that name is
				// empty or unknown the jobs stay on their own queues.
				if (targetQueue == null)
				{ // pas de target existante connue, devons-nous forcer une redirection ?
					InstanceBase? instance = this.Context.Instances.GetInstance(token.Instance, false);
					if (instance != null)
					{
						if (instance.ConfigNode.GetBoolean("print/force-redirect", false))
						{
							target = instance.ConfigNode.GetString("print/default-queue-redirect", null) ?? string.Empty;
							if (target.Length > 0)
							{
								targetQueue = this.Context.GetQueue(target, false) as JobQueue;
							}
							if (targetQueue != null)
							{
								// The '!'-prefixed form only feeds the log line and the error
								// context below; the queue itself is carried by targetQueue.
								target = '!' + targetQueue.Id;
							}
						}
					}
				}

				if (Sioux.IsInfo)
					Sioux.Info($"JobUnblock(\"{idlist}\",{target},{(delete ? "delete" : "keep")},{key}) by {token}");

				// Transactions are started once for the whole batch, before any job is released,
				// and only when a key was given.
				IList<IPaymentTransaction>? transactions = null;
				IPaymentTransaction? firstTransaction = null;
				InstanceBase? instanceCfg = this.Context.Instances.GetInstance(token.Instance, false);
				if (key.Length > 0)
				{
					transactions = this.Crystal.PaymentStartTransactions(token, key, "PRINTING", TransactionOperationCode.Payment);
					firstTransaction = CrystalAWD.PaymentFirstTransactionId(transactions);
				}

				// Unlike PayAndUnblockJobs, this response includes license info.
				StringBuilder sb = s_builder.OpenResponse(null);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputInstanceInfo(sb, token.Instance, token.Culture);
				this.Crystal.OutputLicenseInfo(sb, false);

				s_builder.Write(sb, "<awd:jobs", 1);
				s_builder.WriteAttribute(sb, "list", idlist);
				s_builder.WriteLine(sb, ">", 0);

				// Each job element is opened here and closed by the "/>" at the end of the loop
				// body, with the result attributes written in between.
				foreach (Job job in jobs)
				{
					s_builder.Write(sb, "<awd:job", 2);
					s_builder.WriteAttribute(sb, "id", job.JobId);

					// Attribute errors are swallowed so one job with a failing property still gets
					// its result attribute and the loop goes on.
					try
					{
						s_builder.WriteAttribute(sb, "queue", targetQueue?.Id ?? job.Queue.Id);
						s_builder.WriteAttribute(sb, "title", job.Title);
						s_builder.WriteAttribute(sb, "type", job.Type);
						s_builder.WriteAttribute(sb, "user", job.Domain + @"\" + job.User);
						s_builder.WriteAttribute(sb, "userdomain", job.Domain);
						s_builder.WriteAttribute(sb, "username", job.User);
						s_builder.WriteAttribute(sb, "station", job.StationDNS);
						s_builder.WriteAttribute(sb, "stationname", job.StationName);
						s_builder.WriteAttribute(sb, "stationip", job.StationIP);
						if (job.Code != null)
						{
							s_builder.WriteAttribute(sb, "code", job.Code);
						}
						s_builder.WriteAttribute(sb, "analyzed", "true");
						s_builder.WriteAttribute(sb, "pages", job.Sheets);
						s_builder.WriteAttribute(sb, "copies", job.Copies);
						s_builder.WriteAttribute(sb, "logicalpages", job.LogicalPages);
						s_builder.WriteAttribute(sb, "delay", (long)job.Delay.TotalSeconds);
						s_builder.WriteAttribute(sb, "color", job.IsColor);
						s_builder.WriteAttribute(sb, "media", job.MediaName);
						s_builder.WriteAttribute(sb, "orientation", job.IsLandscape ? "landscape" : "portrait");
						s_builder.WriteAttribute(sb, "duplex", job.IsDuplex);
						s_builder.WriteAttribute(sb, "density", job.ImageDensity);
						s_builder.WriteAttribute(sb, "crowded", job.IsCrowded);
						s_builder.WriteAttribute(sb, "key", job.Key);
						s_builder.WriteAttribute(sb, "gid", job.GlobalId);
					}
					catch (Exception e) when (!e.IsFatalError())
					{ }

					// Printability is judged by the target queue when one was resolved, otherwise
					// by the job's own queue.
					bool canUnblock = (targetQueue != null ? targetQueue.IsJobPrintable(token, job) : job.Queue.IsJobPrintable(token, job));
					if (canUnblock)
					{
						try
						{
							// Resolves the physical device to print on: the target if it is a
							// PhysicalQueue, else the job's own queue unless it is virtual; each
							// failure throws into the catch below and yields FAILED with that
							// message.
							PhysicalQueue? targetPhysical;
							if (targetQueue != null)
							{
								targetPhysical = targetQueue as PhysicalQueue;
								if (targetPhysical == null)
								{
									throw new InvalidOperationException($"Cannot unblock Job[{job.JobId}] because target queue {targetQueue.Id} ({targetQueue.Name}) is not a physical device! Please choose a valid target queue.");
								}
							}
							else if (job.Queue.IsVirtualQueue)
							{
								throw new InvalidOperationException($"Cannot unblock Job[{job.JobId}] to virtual queue {(targetQueue?.Id ?? job.Queue.Id)} ({(targetQueue?.Name ?? job.Queue.Name)}). Please choose a valid target queue.");
							}
							else
							{
								targetPhysical = job.Queue as PhysicalQueue;
								if (targetPhysical == null)
								{
									throw new InvalidOperationException($"Cannot unblock Job[{job.JobId}] because queue {job.Queue.Id} ({job.Queue.Name}) is not a physical device! Please choose a valid target queue.");
								}
							}

							// The cost is computed against the physical device actually chosen, so
							// the same job can price differently per target.
							double cost = job.Cost(token, targetPhysical);
							s_builder.WriteAttribute(sb, "units", cost);
							// A zero or negative cost leaves any UnblockCost already set on the
							// job untouched.
							if (cost > 0)
							{
								job.UnblockCost = cost;
							}
							// Every released job in the batch is tied to the same first
							// transaction returned by the payment start.
							if (firstTransaction != null)
							{
								job.SetPaymentTransaction(firstTransaction);
							}

							// When a spool editor exists, the job's transformation ticket is
							// re-merged against the chosen device's finishing capabilities and the
							// resulting colour, duplex, copies and cut-page settings are copied
							// onto the job before release.
							if (this.Context.SpoolEditor != null)
							{
								var (ticket, tfr) = job.SpoolTransformationTicket.MergeWesTicketResult(null, false, targetPhysical?.FinishingEditor.Capabilities, job.Document, job.SpoolFormat);
								job.SpoolTransformationTicket = ticket;
								job.ColorTransformation = tfr.ColorTransformation;
								job.DuplexTransformation = tfr.DuplexTransformation;
								job.CopiesTransformation = tfr.CopiesTransformation;
								job.CutPagesMonoCount = tfr.MonoPagesDeleted;
								job.CutPagesColorCount = tfr.ColorPagesDeleted;
							}

							// remettre à niveau
							var result = job.Unblock(delete, false, targetPhysical, CancellationToken.None).AwaitResult();
							// A null ResultJob is treated as failure and its ErrorCode is sent
							// back as the message.
							if (result.ResultJob == null)
							{
								s_builder.WriteAttribute(sb, "result", "FAILED");
								s_builder.WriteAttribute(sb, "errormsg", result.ErrorCode);
							}
							else
							{
								s_builder.WriteAttribute(sb, "result", "OK");
							}
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							Sioux.Error($"Unblocking error for {job}", e);
							s_builder.WriteAttribute(sb, "result", "FAILED");
							s_builder.WriteAttribute(sb, "errormsg", e.Message);
						}
					}
					else
					{
						s_builder.WriteAttribute(sb, "result", "CANNOTUNBLOCK");
					}
					s_builder.WriteLine(sb, "/>", 0);
				}

				s_builder.Write(sb, "</awd:jobs>", 1);

				// Commit runs once after the loop, whatever the per-job results were, and the
				// committed transactions are echoed as XML.
				if (transactions != null && transactions.Count > 0)
				{
					this.Crystal.PaymentCommitTransactions(transactions);
					s_builder.WriteLine(sb, Context.Statistics.TransactionListAsXML(transactions), 1);
				}

				// Queues are listed in compact form here, rather than only those of the touched
				// jobs.
				this.Crystal.Queues.OutputQueuesInfo(sb, false, token, lp, CrystalQueueDetails.Compact);

				this.Crystal.OutputCostInfo(sb, token.Instance);
				this.Crystal.OutputUserAccounts(sb, token, false, lp);

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.Unblock,{idlist},{target},{(delete ? "delete" : "keep")},{key}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Like Unblock, but each job is debited from one or two user accounts named in codeList
		/// before being released, with one recorded transaction per paid job.
		/// </summary>
		public string PayAndUnblockJobs(string sessionId, string idlist, string target, string codeList)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion
				// Vérification de la session
				if (!this.Context.Authentication.VerifyToken(sessionId))
					throw new SecurityException("Identifiant de session invalide ou expiré.");

				Token token = this.Context.Authentication.GetToken(sessionId);

				if (target == null) target = string.Empty;
				if (idlist == null) idlist = string.Empty;

				if (Sioux.IsInfo)
					Sioux.Info($"PayAndUnblockJobs(\"{idlist}\",{target}) by {token}");

				var jobs = GetSelectedJobs(token, idlist);

				// On récupère le(s) PMV à utiliser
				IPmvAccount pmv;
				// One code picks a single account, two build a combined account, three or more are
				// rejected; an empty codeList splits to one empty code.
				string[] codes = codeList.Split('|');
				// Lookup errors are rewrapped with the code and user name; a null result is turned
				// into an error too, so pmv is never null past this block.
				if (codes.Length == 1)
				{
					try
					{
						pmv = this.Context.Quotas.GetUserAccount(token, codes[0]);
					}
					catch (Exception e)
					{
						throw new InvalidOperationException("Failed to fetch PMV " + codes[0] + " for user " + token.FullName + ": " + e.Message, e);
					}
					if (pmv == null)
						throw new InvalidOperationException("PMV " + codes[0] + " for user " + token.FullName + " was not found.");
				}
				else if (codes.Length == 2)
				{
					pmv = this.Context.Quotas.CreateDoublePmv(token, codes[0], codes[1]);
					if (pmv == null)
						throw new InvalidOperationException("DoublePMV " + codeList + " for user " + token.FullName + " was not found.");
				}
				else
				{
					throw new ArgumentException("Cannot have more than 2 PMV at once. Please change the configuration.", nameof(codeList));
				}

				// Same forced-redirect resolution as in Unblock.
				var targetQueue = target.Length == 0 ? null : this.Context.GetQueue(target, false) as JobQueue;
				if (targetQueue == null)
				{ // pas de target existante connue, devons-nous forcer une redirection ?
					InstanceBase? instance = this.Context.Instances.GetInstance(token.Instance, false);
					if (instance != null)
					{
						if (instance.ConfigNode.GetBoolean("print/force-redirect", false))
						{
							target = instance.ConfigNode.GetString("print/default-queue-redirect", null) ?? string.Empty;
							if (target.Length > 0)
							{
								targetQueue = this.Context.GetQueue(target, false) as JobQueue;
							}
							if (targetQueue != null)
							{
								target = '!' + targetQueue.Id;
							}
						}
					}
				}
				// Unlike Unblock, transactions are created per job after each successful debit
				// rather than started up front.
				IList<IPaymentTransaction> transactions = new List<IPaymentTransaction>();

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				StringBuilder sb = s_builder.OpenResponse(null);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputInstanceInfo(sb, token.Instance, token.Culture);

				s_builder.Write(sb, "<awd:jobs", 1);
				s_builder.WriteAttribute(sb, "list", idlist);
				s_builder.WriteLine(sb, ">", 0);

				// Each job either hits an early continue that writes its own "/>" or falls through
				// to the "/>" at the end of the loop body, so every job element is closed exactly
				// once.
				foreach (var job in jobs)
				{
					s_builder.Write(sb, "<awd:job", 2);
					s_builder.WriteAttribute(sb, "id", job.JobId);

					try
					{
						s_builder.WriteAttribute(sb, "queue", targetQueue?.Id ?? job.Queue.Id);
						s_builder.WriteAttribute(sb, "title", job.Title);
						s_builder.WriteAttribute(sb, "type", job.Type);
						s_builder.WriteAttribute(sb, "user", job.Domain + @"\" + job.User);
						s_builder.WriteAttribute(sb, "userdomain", job.Domain);
						s_builder.WriteAttribute(sb, "username", job.User);
						s_builder.WriteAttribute(sb, "station", job.StationDNS);
						s_builder.WriteAttribute(sb, "stationname", job.StationName);
						s_builder.WriteAttribute(sb, "stationip", job.StationIP);
						if (job.Code != null)
						{
							s_builder.WriteAttribute(sb, "code", job.Code);
						}
						s_builder.WriteAttribute(sb, "analyzed", "true");
						s_builder.WriteAttribute(sb, "pages", job.Sheets);
						s_builder.WriteAttribute(sb, "copies", job.Copies);
						s_builder.WriteAttribute(sb, "logicalpages", job.LogicalPages);
						s_builder.WriteAttribute(sb, "delay", (long)job.Delay.TotalSeconds);
						s_builder.WriteAttribute(sb, "color", job.IsColor);
						s_builder.WriteAttribute(sb, "media", job.MediaName);
						s_builder.WriteAttribute(sb, "orientation", job.IsLandscape ? "landscape" : "portrait");
						s_builder.WriteAttribute(sb, "duplex", job.IsDuplex);
						s_builder.WriteAttribute(sb, "density", job.ImageDensity);
						s_builder.WriteAttribute(sb, "crowded", job.IsCrowded);
						s_builder.WriteAttribute(sb, "key", job.Key);
						s_builder.WriteAttribute(sb, "gid", job.GlobalId);
					}
					catch (Exception e) when (!e.IsFatalError())
					{ }

					// Same target rules as Unblock, but the error is kept as a value so the job
					// can be reported as FAILED and skipped before any money moves.
					PhysicalQueue? targetPhysical;
					Exception? targetError = null;
					if (targetQueue != null)
					{
						targetPhysical = targetQueue as PhysicalQueue;
						if (targetPhysical == null)
						{
							targetError = new InvalidOperationException($"Cannot unblock Job[{job.JobId}] because target queue {targetQueue.Id} ({targetQueue.Name}) is not a physical device! Please choose a valid target queue.");
						}
					}
					else if (job.Queue.IsVirtualQueue)
					{
						targetError = new InvalidOperationException($"Cannot unblock Job[{job.JobId}] to virtual queue {(targetQueue?.Id ?? job.Queue.Id)} ({(targetQueue?.Name ?? job.Queue.Name)}). Please choose a valid target queue.");
						targetPhysical = null;
					}
					else
					{
						targetPhysical = job.Queue as PhysicalQueue;
						if (targetPhysical == null)
						{
							targetError = new InvalidOperationException($"Cannot unblock Job[{job.JobId}] because queue {job.Queue.Id} ({job.Queue.Name}) is not a physical device! Please choose a valid target queue.");
						}
					}

					if (targetError != null)
					{
						Sioux.Error($"Unblocking error for {job}", targetError);
						s_builder.WriteAttribute(sb, "result", "FAILED");
						s_builder.WriteAttribute(sb, "errormsg", targetError.Message);
						s_builder.WriteLine(sb, "/>", 0);
						continue;
					}

					// Printability is judged against the resolved physical queue, which is the
					// job's own queue when no target applies.
					if (targetPhysical!.IsJobPrintable(token, job))
					{
						try
						{
							double cost = job.Cost(token, targetPhysical);
							s_builder.WriteAttribute(sb, "units", cost);
							if (cost > 0)
							{
								job.UnblockCost = cost;
							}

							// The balance is read before the debit so the transaction records both
							// the old and the new value.
							var oldBalance = pmv.Value;
							// A failed debit stops this job before the transaction and the
							// release; the job stays blocked and the loop moves to the next one.
							var pmvResult = pmv.DebitWithResult(cost, false);
							if (pmvResult.ErrorCode != TransactionErrorCode.Success)
							{
								s_builder.WriteAttribute(sb, "result", "FAILED");
								s_builder.WriteAttribute(sb, "errormsg", $"Payment failed : {pmvResult}");
								s_builder.WriteLine(sb, "/>", 0);
								continue;
							}

							// The transaction account label is "PMV" followed by the account code;
							// a null result is not recorded or attached to the job.
							var transaction = Context.Statistics.TransactionPerform(token, "PMV" + pmv.Code, token.Domain + "\\" + token.Name, cost, oldBalance, pmv.Value, "PRINTING", TransactionOperationCode.Payment, job.Token.IP, Oem.Misc.UserAgent, null);
							if (transaction != null)
							{
								transactions.Add(transaction);

								job.SetPaymentTransaction(transaction);
							}

							if (this.Context.SpoolEditor != null)
							{
								var (ticket, tfr) = job.SpoolTransformationTicket.MergeWesTicketResult(null, false, targetPhysical.FinishingEditor.Capabilities, job.Document, job.SpoolFormat);
								job.SpoolTransformationTicket = ticket;
								job.ColorTransformation = tfr.ColorTransformation;
								job.DuplexTransformation = tfr.DuplexTransformation;
								job.CopiesTransformation = tfr.CopiesTransformation;
								job.CutPagesMonoCount = tfr.MonoPagesDeleted;
								job.CutPagesColorCount = tfr.ColorPagesDeleted;
							}

							// remettre à niveau
							var result = job.Unblock(true, false, targetPhysical, CancellationToken.None).AwaitResult();
							// The release above always deletes, passing true where Unblock passes
							// the caller's delete flag.
							if (result.ResultJob == null)
							{
								s_builder.WriteAttribute(sb, "result", "FAILED");
								s_builder.WriteAttribute(sb, "errormsg", result.ErrorCode);
							}
							else
							{
								s_builder.WriteAttribute(sb, "result", "OK");
							}

							// The breakdown gets the debit result and the released job so the
							// amount can be split by format when that option is on.
							if (this.Context.Quotas.UseFormatBreakdownTable)
							{
								if (Sioux.IsProfile) Sioux.Profile($"Will perform FormatBreakdownTable for user: '{token.FullName}[{token.Account}]' for job: '{job.FullName}[{job.JobId}]");
								DoublePmv.DoBreakdown(pmvResult, result.ResultJob, token, targetPhysical, true);
							}
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							Sioux.Error($"Unblocking error for {job}", e);
							s_builder.WriteAttribute(sb, "result", "FAILED");
							s_builder.WriteAttribute(sb, "errormsg", e.Message);
						}
					}
					else
					{
						s_builder.WriteAttribute(sb, "result", "CANNOTUNBLOCK");
					}
					s_builder.WriteLine(sb, "/>", 0);
				}

				s_builder.Write(sb, "</awd:jobs>", 1);

				// The transactions are listed in the response; this method commits none itself.
				if (transactions != null && transactions.Count > 0)
				{
					s_builder.WriteLine(sb, Context.Statistics.TransactionListAsXML(transactions), 1);
				}

				this.Crystal.Queues.OutputQueuesInfo(sb, false, token, lp, CrystalQueueDetails.Compact);

				this.Crystal.OutputCostInfo(sb, token.Instance);
				this.Crystal.OutputUserAccounts(sb, token, false, lp);

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.Unblock,{idlist},{target}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Deletes the selected jobs that the caller may delete, writing OK, FAILED or NOTDELETABLE
		/// per job.
		/// </summary>
		public string Delete(string session_id, string idlist)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				if (!this.Context.Authentication.VerifyToken(session_id))
					throw new SecurityException("Identifiant de session invalide ou expiré.");

				Token token = this.Context.Authentication.GetToken(session_id);

				if (idlist == null) idlist = String.Empty;

				if (Sioux.IsInfo)
					Sioux.Info($"CrystalJob.Delete(\"{idlist}\") by {token}");

				// An empty list or "*" selects every job listed for the token, sorted by date.
				var jobs = GetSelectedJobs(token, idlist);

				StringBuilder sb = s_builder.OpenResponse(null);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputInstanceInfo(sb, token.Instance, token.Culture);
				this.Crystal.OutputLicenseInfo(sb, false);

				s_builder.Write(sb, "<awd:jobs", 1);
				s_builder.WriteAttribute(sb, "list", idlist);
				s_builder.WriteLine(sb, ">", 0);

				foreach (var job in jobs)
				{
					s_builder.Write(sb, "<awd:job", 2);
					s_builder.WriteAttribute(sb, "id", job.JobId);

					try
					{
						s_builder.WriteAttribute(sb, "title", job.Title);
						s_builder.WriteAttribute(sb, "pages", job.Sheets);
						s_builder.WriteAttribute(sb, "logicalpages", job.LogicalPages);
						// Token fields fall back to the raw job user when the token has no name or
						// full name.
						s_builder.WriteAttribute(sb, "username", job.Token.Name ?? job.User);
						s_builder.WriteAttribute(sb, "color", job.IsColor);
						s_builder.WriteAttribute(sb, "media", job.MediaName);
						s_builder.WriteAttribute(sb, "duplex", job.IsDuplex);
						s_builder.WriteAttribute(sb, "orientation", job.IsLandscape ? "landscape" : "portrait");
						s_builder.WriteAttribute(sb, "useraccount", job.Token.Account);
						s_builder.WriteAttribute(sb, "userfullname", job.Token.FullName ?? job.User);
						s_builder.WriteAttribute(sb, "stationname", job.StationName);
						s_builder.WriteAttribute(sb, "stationip", job.StationIP);
						s_builder.WriteAttribute(sb, "key", job.Key);
						s_builder.WriteAttribute(sb, "gid", job.GlobalId);
					}
					catch (Exception e) when (!e.IsFatalError())
					{ }

					// The delete right is checked on the job's own queue; a denied job is
					// reported, not thrown.
					if (job.Queue.IsJobDeletable(token, job))
					{
						try
						{
							// Delete returns false on failure and can also throw; both end as
							// FAILED, and this catch takes every exception type.
							bool deleted = job.Delete(JobDeletionReason.ByUser, token);
							s_builder.WriteAttribute(sb, "result", deleted ? "OK" : "FAILED");
						}
						catch (Exception e)
						{
							Sioux.Error($"Deletion error for {job}", e);
							s_builder.WriteAttribute(sb, "result", "FAILED");
							s_builder.WriteAttribute(sb, "errormsg", e.Message);
						}
					}
					else
					{
						s_builder.WriteAttribute(sb, "result", "NOTDELETABLE");
					}
					s_builder.WriteLine(sb, "/>", 0);
				}

				s_builder.Write(sb, "</awd:jobs>", 1);

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.Delete,{idlist}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Admin bulk release of every job matching the filters, optionally moved to a target
		/// physical queue; it returns nothing and only logs per-job failures.
		/// </summary>
		public void AdminQueuesUnblockAllJobs(string session_id, string? filter_queue, string? filter_queuegroup, string? filter_station, string? filter_domain, string? filter_user, string? filter_fullname, string? filter_title, string? filter_type, string? filter_code, string? target)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
					Sioux.Info($"AdminQueueUnblockAllJobs({filter_queue},{filter_station},{filter_user},{filter_title},{filter_type}) by {token}");

				PhysicalQueue? targetPhysicalQueue = null;
				JobQueue? targetJobQueue = null;
				// A target needs an explicit source queue; it must exist and be a PhysicalQueue,
				// or the whole call fails before any job is touched.
				if (!String.IsNullOrEmpty(target))
				{
					if (String.IsNullOrEmpty(filter_queue)) throw new InvalidOperationException("You must specify a source Printer Queue in order to perform this operation!");
					targetJobQueue = this.Context.GetQueue(target, false) as JobQueue;
					if (targetJobQueue == null) throw new ArgumentException("The target printer queue '" + target + "' does not exist", nameof(target));
					targetPhysicalQueue = targetJobQueue as PhysicalQueue;
					if (targetPhysicalQueue == null) throw new ArgumentException("The target printer queue '" + target + "' does not have an output device", nameof(target));
				}


				// Jobs come from one queue, from each member of a queue group, or from all jobs
				// the admin may see, in that order of priority.
				List<Job> jobs = new List<Job>();

				if (!String.IsNullOrEmpty(filter_queue))
				{
					var queue = this.Context.GetQueue(filter_queue, false);
					if (queue == null)
						throw new ArgumentException("The printer queue '" + filter_queue + "' does not exist", nameof(filter_queue));
					var jobQueue = queue as JobQueue;
					jobQueue?.ListJobs(token, jobs, true);
				}
				else if (!String.IsNullOrEmpty(filter_queuegroup))
				{
					var group = this.Context.GetGroup(filter_queuegroup, false);
					if (group == null)
						throw new ArgumentException("The queue group '" + filter_queuegroup + "' does not exist", nameof(filter_queuegroup));
					foreach (IPrinterQueue queue in group.GetMembers())
					{
						var jobQueue = queue as JobQueue;
						jobQueue?.ListJobs(token, jobs, true);
					}
				}
				else
				{
					this.Crystal.EnumJobsVisibleByAdmin(token, jobs);
				}

				// Filters on station, user, title, type and code are applied after listing; the
				// queue filters were already used to choose the sources.
				AdminJobsListFilter(jobs, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code);

				foreach (Job job in jobs)
				{
					try
					{
						// The finishing capabilities come from the target queue, or else from the
						// job's TargetQueue; both may be absent, passing null.
						if (this.Context.SpoolEditor != null)
						{
							var (ticket, tfr) = job.SpoolTransformationTicket.MergeWesTicketResult(
									null, 
									false, 
									targetJobQueue?.FinishingEditor.Capabilities ?? job.TargetQueue?.FinishingEditor.Capabilities, 
									job.Document, 
									job.SpoolFormat);
							job.SpoolTransformationTicket = ticket;
							job.ColorTransformation = tfr.ColorTransformation;
							job.DuplexTransformation = tfr.DuplexTransformation;
							job.CopiesTransformation = tfr.CopiesTransformation;
							job.CutPagesMonoCount = tfr.MonoPagesDeleted;
							job.CutPagesColorCount = tfr.ColorPagesDeleted;
						}

						// Admin releases are not charged: the cost is reset to zero rather than
						// computed from Job.Cost.
						job.UnblockCost = 0.0;
						// A task that finished synchronously is read so its exception surfaces in
						// the catch below; one still running is handed to Observed instead of
						// being awaited, so the loop does not block on it.
						var task = job.Unblock(true, false, targetPhysicalQueue, CancellationToken.None);
						if (task.IsCompleted)
							task.GetAwaiter().GetResult();
						else
							task.Observed();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error($"Failed to unblock {job}", e);
					}
				}
			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.AdminQueuesUnblockAllJobs,{filter_queue},{filter_queuegroup},...,{target}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Admin bulk delete of matching jobs; when a queue or group is named, pending items in the
		/// matching spooler queues are cancelled as well.
		/// </summary>
		public void AdminQueuesDeleteAllJobs(string session_id, string? filter_queue, string? filter_queuegroup, string? filter_station, string? filter_domain, string? filter_user, string? filter_fullname, string? filter_title, string? filter_type, string? filter_code)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
					Sioux.Info($"AdminQueueDeleteAllJobs({filter_queue},{filter_station},{filter_user},{filter_title},{filter_type},{filter_code}) by {token}");

				List<Job> jobs = new List<Job>();

				if (!String.IsNullOrEmpty(filter_queue))
				{
					var queue = this.Context.GetQueue(filter_queue, false);
					if (queue == null)
						throw new ArgumentException("The printer queue '" + filter_queue + "' does not exist", nameof(filter_queue));
					var jobQueue = queue as JobQueue;
					jobQueue?.ListJobs(token, jobs, true);

					// The jobs are listed before the spooler queue is cancelled; CancelAll is
					// awaited so it finishes before the job deletions begin.
					RenvoliaSpoolingQueue? spoolQueue = null;
					if (jobQueue != null && this.Context.Spooler?.TryGetQueue(jobQueue.Id, out spoolQueue) == true)
					{ // la queue existe (upsert's have been made, abandon all of them
						spoolQueue!.CancelAll(null, CancellationToken.None).AwaitCompletion();
					}

				}
				else if (!String.IsNullOrEmpty(filter_queuegroup))
				{
					var group = this.Context.GetGroup(filter_queuegroup, false);
					if (group == null)
						throw new ArgumentException("The queue group '" + filter_queuegroup + "' does not exist", nameof(filter_queuegroup));
					foreach (IPrinterQueue queue in group.GetMembers())
					{
						var jobQueue = queue as JobQueue;
						jobQueue?.ListJobs(token, jobs, true);

						RenvoliaSpoolingQueue? spoolQueue = null;
						if (jobQueue != null && this.Context.Spooler?.TryGetQueue(jobQueue.Id, out spoolQueue) == true)
						{ // la queue existe (upsert's have been made, abandon all of them
							spoolQueue!.CancelAll(null, CancellationToken.None).AwaitCompletion();
						}
					}
				}
				else
				{
					this.Crystal.EnumJobsVisibleByAdmin(token, jobs);
				}

				// Filtering happens after the spooler cancel, so cancelled spooler items are not
				// narrowed by station, user or title filters.
				AdminJobsListFilter(jobs, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code);

				foreach (Job job in jobs)
				{
					// Skips null entries left in the list.
					if (job == null)
						continue;

					try
					{
						// Errors are logged per job and the loop continues, so one failure does
						// not stop the remaining deletions.
						job.Delete(JobDeletionReason.ByAdmin, token);
					}
					catch (Exception e)
					{ // On ignore l'erreur et on passe au job suivant
						Sioux.Error($"Failed to delete {job}", e);
					}
				}
			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.AdminQueuesDeleteAllJobs,{filter_queue},{filter_queuegroup},...", ex);
			}
			#endregion
		}

		/// <summary>
		/// Admin release of a single job, optionally to another queue; the release is free, its
		/// cost set to zero.
		/// </summary>
		public void AdminQueuesUnblockJob(string session_id, string target, string job_id)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
					Sioux.Info($"AdminQueuesUnblockJob({target},Job[{job_id}]) by {token}");

				// An unknown id or a non-Job entry throws, and ReportError turns it into the
				// response error.
				if (!(this.Context.GetJob(job_id) is Job job))
					throw new ArgumentException("The Job[" + job_id + "] does not exist", nameof(job_id));

				JobQueue? targetQueue = null;
				PhysicalQueue? targetPhysical = null;
				if (!String.IsNullOrEmpty(target))
				{
					targetQueue = this.Context.GetQueue(target, false) as JobQueue;
					if (targetQueue == null)
						throw new ArgumentException("Printing queue '" + target + "' unknown or invalid type", nameof(target));
					// A virtual target is rejected outright; a JobQueue that is neither virtual
					// nor physical leaves targetPhysical null, which releases the job on its own
					// queue.
					if (targetQueue.IsVirtualQueue)
						throw new InvalidOperationException("Printing queue '" + target + "' is a Virtual Queue and cannot be used as a target for Job[" + job_id + "]!");
					targetPhysical = targetQueue as PhysicalQueue;
				}

				// Choosing the job's current queue as target is the same as giving no target, so
				// the job is released in place.
				if (targetPhysical == job.Queue) 
				{
					targetPhysical = null;
				}

				job.UnblockCost = 0.0;
				if (this.Context.SpoolEditor != null)
				{
					var (ticket, tfr) = job.SpoolTransformationTicket.MergeWesTicketResult(
						null, 
						false, 
						targetQueue?.FinishingEditor.Capabilities ?? job.TargetQueue?.FinishingEditor.Capabilities, 
						job.Document, 
						job.SpoolFormat);

					job.SpoolTransformationTicket = ticket;
					job.ColorTransformation = tfr.ColorTransformation;
					job.DuplexTransformation = tfr.DuplexTransformation;
					job.CopiesTransformation = tfr.CopiesTransformation;
					job.CutPagesMonoCount = tfr.MonoPagesDeleted;
					job.CutPagesColorCount = tfr.ColorPagesDeleted;
				}

				// Unlike the bulk version, this blocks until the release task completes and lets
				// its exception propagate.
				job.Unblock(true, false, targetPhysical, CancellationToken.None).GetAwaiter().GetResult();
			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"AdminQueuesUnblockJob,{target},{job_id}", ex);
			}
			#endregion
		}


		/// <summary>
		/// Session-checked entry point; the work is done by the Token overload.
		/// </summary>
		public void AdminQueuesDeleteJob(string session_id, string job_id, string queueId)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				AdminQueuesDeleteJob(token, job_id, queueId);
			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"AdminQueuesDeleteJob,{job_id}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Deletes one job as admin; if the job is unknown to the context it tries to cancel an
		/// item of that id in the named spooler queue.
		/// </summary>
		public void AdminQueuesDeleteJob(Token token, string job_id, string queueId)
		{
			if (Sioux.IsInfo)
				Sioux.Info($"AdminQueuesDeleteJob(Job[{job_id}]Queue[{queueId}]) by {token}");

			try
			{
				if (!(this.Context.GetJob(job_id) is Job job))
				{
					// on peut quand même avoir un job dans la spooler queue
					RenvoliaSpoolingQueue? spoolQueue = null;
					// Cancel returns true only when it found and cancelled the item, which ends
					// the call quietly; otherwise the ArgumentException below is raised.
					if ((this.Context.Spooler?.TryGetQueue(queueId, out spoolQueue) == true) &&
						spoolQueue!.Cancel(job_id, true, CancellationToken.None).AwaitResult())
					{
						// if done then the job was present in the queue, and canceled
						return;
					}

					throw new ArgumentException("The Job[" + job_id + "] does not exist", nameof(job_id));
				}

				job.Delete(JobDeletionReason.ByAdmin, token);
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"AdminQueuesDeleteJob,{job_id}", ex);
			}
		}

		/// <summary>
		/// Admin listing of jobs by queue, queue group or all visible jobs, filtered, sorted and
		/// paged, together with the users, stations, queues, groups, pools and filters needed to
		/// display them.
		/// </summary>
		public string AdminJobsList(string session_id, string? filter_server, string? filter_queuegroup, string? filter_queue, string? filter_station, string? filter_domain, string? filter_user, string? filter_fullname, string? filter_title, string? filter_type, string? filter_code, int start, int count, string sort)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				Token token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
					Sioux.Info($"AdminJobsList({filter_queue}, {filter_queuegroup}, {filter_station}, {filter_domain}, {filter_user}, {filter_fullname}, {filter_title}, {filter_type}, {filter_code}, {start}, {count}, {sort}) by {token}");

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// A leading '#' on the queue name is stripped and also lists the queues that
				// redirect into it; e.g. "#Q1" lists Q1 and its redirection sources.
				bool showInternalJobQueues = false;
				if (filter_queue != null && filter_queue.StartsWith("#", StringComparison.Ordinal))
				{
					filter_queue = filter_queue.Substring("#".Length);
					showInternalJobQueues = true;
				}

				// Every filter is made non-null so the string tests below never meet null.
				filter_server = filter_server ?? string.Empty;
				filter_queuegroup = filter_queuegroup ?? string.Empty;
				filter_queue = filter_queue ?? string.Empty;
				filter_station = filter_station ?? string.Empty;
				filter_domain = filter_domain ?? string.Empty;
				filter_user = filter_user ?? string.Empty;
				filter_fullname = filter_fullname ?? string.Empty;
				filter_title = filter_title ?? string.Empty;
				filter_type = filter_type ?? string.Empty;
				filter_code = filter_code ?? string.Empty;
				sort = sort ?? string.Empty;

				bool sortOrder = true;
				string sortKey = "date";

				// Negative paging values are clamped to zero; a count of 0 later means all jobs
				// from start.
				if (start < 0) start = 0;
				if (count < 0) count = 0;

				// Same sort string rules as List: "-key" keeps sortOrder true and reads the list
				// backwards, a bare key reads it forwards.
				if (sort.Length > 0)
				{
					if (sort[0] == '-')
					{
						sortOrder = true;
						sortKey = sort.Substring(1).ToLowerInvariant();
					}
					else
					{
						sortOrder = false;
						sortKey = sort.ToLowerInvariant();
					}
				}

				// Rejected here because this listing sorts with a null token, which a per-user
				// cost would need.
				if (sortKey == "cost")
				{ // Should no longer be allowed to order by cost, since result depend on current user.
					throw new NotSupportedException("Sort order 'cost' is not supported");
				}

				// A queue name starting with '$' is taken as a group name, e.g. "$Floor2" becomes
				// group "Floor2" with no queue filter, unless a group was already given.
				if ((!string.IsNullOrEmpty(filter_queue)) && String.IsNullOrEmpty(filter_queuegroup) && filter_queue.StartsWith("$", StringComparison.Ordinal))
				{
					filter_queuegroup = filter_queue.Substring("$".Length);
					filter_queue = string.Empty;
				}

				// Roles and server info are written here in place of the instance info used by the
				// user listings.
				StringBuilder sb = s_builder.OpenResponse(null);
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputRolesInfo(sb, token);
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputLicenseInfo(sb, false);

				List<Job> sortedList = new List<Job>();
				// Listing failures are logged and leave the list empty or partial, so the page
				// still renders; non-bug errors are logged without a stack trace.
				try
				{
					if (!string.IsNullOrEmpty(filter_queue))
					{
						if (!(this.Context.GetQueue(filter_queue, false) is JobQueue jobQueue))
						{
							throw new ArgumentException("The printing queue '" + filter_queue + "' is unknown", nameof(filter_queue));
						}

						// The admin must be allowed to see this queue; a refusal surfaces through
						// the catch below as a logged error.
						this.Crystal.EnsureQueueIsVisibleByAdmin(jobQueue, token);

						jobQueue.ListJobs(token, sortedList, true);

						// Redirection sources are listed without a visibility check of their own,
						// on top of the queue's own jobs.
						if (showInternalJobQueues)
						{
							var queues = jobQueue.GetAllRedirectionSources(false);
							foreach (var q in queues)
							{
								q.ListJobs(token, sortedList, true);
							}
						}

						this.Crystal.Queues.OutputQueueInfo(sb, jobQueue, true, false, null, lp, CrystalQueueDetails.All);
					}
					else if (!string.IsNullOrEmpty(filter_queuegroup))
					{
						var group = this.Context.GetGroup(filter_queuegroup, false);
						if (group == null)
						{
							throw new ArgumentException("The queue group '" + filter_queuegroup + "' is unknown", nameof(filter_queuegroup));
						}

						this.Crystal.EnsureQueueGroupIsVisibleByAdmin(group, token);

						foreach (IPrinterQueue queue in group.GetMembers())
						{
							if (queue is JobQueue jobQueue)
							{
								jobQueue.ListJobs(token, sortedList, true);
							}
						}

						this.Crystal.Queues.OutputQueueGroupInfo(sb, group, false, lp);
					}
					else
					{
						this.Crystal.EnumJobsVisibleByAdmin(token, sortedList);
					}
				}
				catch (Exception e)
				{
					if (e.IsLikelyBug())
					{
						Sioux.Error("Unable to list the documents", e);
					}
					else
					{ // moins grave (ex suite à un cluster non synchronisé): ne spam pas les logs d'erreurs...
						Sioux.Error($"Unable to list the documents: [{e.GetType().Name}] {e.Message}");
					}
				}

				// Users and stations are gathered before AdminJobsListFilter runs, so they cover
				// every listed job, including those the filters later drop.
				SortedList<string, Token> users = new SortedList<string, Token>();
				SortedList<string, IStation> stations = new SortedList<string, IStation>();
				try
				{
					foreach (Job job in sortedList)
					{
						if (job.IsAnalyzed)
						{
							Token? jobToken = job.Token;
							if (jobToken != null && jobToken.Account != null && !users.ContainsKey(jobToken.Account))
							{
								users.Add(jobToken.Account, jobToken);
							}
						}

						// Keys are the station name, so two stations sharing a name keep only the
						// first seen.
						if (job.Station != null)
						{ // ajouter la station de travail dans la liste
							if (!stations.ContainsKey(job.StationName))
							{
								stations.Add(job.StationName, job.Station!);
							}
						}
						else
						{
							Sioux.Warning($"Warning: no known workstation for {job}");
						}
					}
				}
				catch (Exception e)
				{
					throw new Exception("Failed to list the users and stations: " + e.Message, e);
				}

				// Filtering is only invoked when at least one field filter is set; the queue and
				// group filters were used above.
				if (!String.IsNullOrEmpty(filter_domain) || !String.IsNullOrEmpty(filter_user) || !String.IsNullOrEmpty(filter_fullname) || !String.IsNullOrEmpty(filter_station) || !String.IsNullOrEmpty(filter_title) || !String.IsNullOrEmpty(filter_type) || !String.IsNullOrEmpty(filter_code))
				{
					try
					{
						AdminJobsListFilter(sortedList, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code);
					}
					catch(Exception e) when (!e.IsFatalError())
					{
						throw new InvalidOperationException("Failed to filter the jobs: " + e.Message, e);
					}
				}

				// A null token is safe here because the cost key was rejected earlier.
				List<Job> list;
				try {
					list = SortJobsBy(sortedList, sortKey, null);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					throw new InvalidOperationException("Failed to sort the jobs by " + sortKey + ": " + e.Message, e);
				}

				s_builder.Write(sb, "<awd:jobs", 1);
				s_builder.WriteAttribute(sb, "count", list.Count);
				if (!string.IsNullOrEmpty(filter_queue))
				{
					s_builder.WriteAttribute(sb, "filter-queue", filter_queue);
				}
				if (!string.IsNullOrEmpty(filter_queuegroup))
				{
					s_builder.WriteAttribute(sb, "filter-queue-group", filter_queuegroup);
				}
				if (!string.IsNullOrEmpty(filter_station))
				{
					s_builder.WriteAttribute(sb, "filter-station", filter_station);
				}
				if (!string.IsNullOrEmpty(filter_domain))
				{
					s_builder.WriteAttribute(sb, "filter-domain", filter_domain);
				}
				if (!string.IsNullOrEmpty(filter_user))
				{
					s_builder.WriteAttribute(sb, "filter-user", filter_user);
				}
				if (!string.IsNullOrEmpty(filter_fullname))
				{
					s_builder.WriteAttribute(sb, "filter-fullname", filter_fullname);
				}
				if (!string.IsNullOrEmpty(filter_title))
				{
					s_builder.WriteAttribute(sb, "filter-title", filter_title);
				}
				if (!string.IsNullOrEmpty(filter_type))
				{
					s_builder.WriteAttribute(sb, "filter-type", filter_type);
				}
				if (!string.IsNullOrEmpty(sort))
				{
					s_builder.WriteAttribute(sb, "sort", sort);
				}
				s_builder.WriteLine(sb, ">", 0);

				if (sortOrder)
				{
					int jobCount = list.Count;
					// Paging example: 10 jobs, start 2, count 3 with sortOrder true reads indices
					// 7, 6, 5; count 0 means all 10.
					if (count <= 0) count = jobCount;
					// When start exceeds the job count, count turns negative and the loop writes
					// nothing.
					if (start + count > jobCount) count = jobCount - start;
					for (int i = start; i < (start + count); i++)
					{
						// The reversed index mirrors the one in List, so "-date" pages run newest
						// first.
						Job? job2 = list[jobCount - i - 1];

						if (job2 == null)
						{
							Sioux.Warning($"Invalid job filtering: null @ {jobCount - i - 1}");
							continue;
						}

						try
						{
							OutputJobInfo(sb, job2, token, lp);
						}
						catch (Exception e)
						{
							if (e.IsLikelyBug())
							{
								Sioux.Error($"Failed to output infos for {job2}: [{e.GetType().Name}] {e.Message}");
							}
							else
							{ // moins grave (ex suite à un cluster non synchronisé): ne spam pas les logs d'erreurs...
								Sioux.Warning($"Failed to output infos for {job2}: [{e.GetType().Name}] {e.Message}");
							}
						}
					}
				}
				else
				{
					// Forward paging: 10 jobs, start 8, count 5 is cut to count 2 and writes
					// indices 8 and 9.
					int jobCount = list.Count;
					if (count <= 0) count = jobCount;
					if (start + count > jobCount) count = jobCount - start;
					for (int i = start; i < (start + count); i++)
					{
						Job? job2 = list[i];
						if (job2 == null)
						{
							Sioux.Warning($"Invalid job filtering: null job");
							continue;
						}

						try
						{
							OutputJobInfo(sb, job2, token, lp);
						}
						catch (Exception e)
						{
							if (e.IsLikelyBug())
							{
								Sioux.Error($"Failed to output infos for {job2}: [{e.GetType().Name}] {e.Message}");
							}
							else
							{ // moins grave (ex suite à un cluster non synchronisé): ne spam pas les logs d'erreurs...
								Sioux.Warning($"Failed to output infos for {job2}: [{e.GetType().Name}] {e.Message}");
							}
						}
					}
				}
				s_builder.WriteLine(sb, "</awd:jobs>", 1);

				// All queues, groups and pools are appended whatever filter was used, so the
				// client can offer every choice.
				this.Crystal.Queues.OutputQueuesInfo(sb, false, token, lp, CrystalQueueDetails.All);
				this.Crystal.Queues.OutputQueueGroupsInfo(sb, false, token, lp, null);
				this.Crystal.Queues.OutputJobPoolsInfo(sb, lp);

				// Each collected user is written with OutputSessionInfo, the same element used for
				// the caller's own session.
				s_builder.WriteLine(sb, "<awd:users>", 1);
				foreach (Token user in users.Values)
				{
					this.Crystal.OutputSessionInfo(sb, user);
				}
				s_builder.WriteLine(sb, "</awd:users>", 1);

				s_builder.WriteLine(sb, "<awd:stations>", 1);
				foreach (IStation station in stations.Values)
				{
					this.Crystal.OutputStationInfo(sb, station, token.Instance);
				}
				s_builder.WriteLine(sb, "</awd:stations>", 1);

				this.Crystal.OutputCostInfo(sb, token.Instance);

				// Filters

				this.Crystal.Filters.OutputListFiltersInfo(sb, false, true, true, false, false, lp, false);

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.AdminJobsList,{filter_server},{filter_queuegroup},{filter_queue},...,{sort}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Admin detail view of one job: the job as its owner sees it, its queue and redirection
		/// targets, its station, and when the job is analysed and not anonymous, account balances
		/// and recent documents.
		/// </summary>
		public string AdminJobsGetInfo(string session_id, string jobid)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				// Vérification de la session
				Token token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
					Sioux.Info($"AdminJobsGetInfo(Job[{jobid}]) by {token}");

				// A missing job throws here, while GetInfo writes an error element instead.
				var job = this.Context.GetJob(jobid) as Job;
				if (job == null) throw new ArgumentException($"The document {jobid} was not found", nameof(jobid));

				// Code pour fusion du résultat avec Crystal

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sb = s_builder.OpenResponse(null);

				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputRolesInfo(sb, token);
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputLicenseInfo(sb, false);
				// The job's own token is passed, so the permission flags and the cost come out as
				// they would for the job's owner.
				OutputJobInfo(sb, job, job.Token, lp);

				this.Crystal.Queues.OutputQueueInfo(sb, job.Queue, false, false, null, lp, CrystalQueueDetails.All);
				// The queue element was opened with false just above, so the targets nest inside
				// it before the explicit close.
				var targets = job.Queue.GetAllRedirectionTargets(true);
				if (targets.Count > 0)
				{
					s_builder.WriteLine(sb, "<awd:targets>", 2);
					foreach (var target in targets)
					{
						this.Crystal.Queues.OutputQueueInfo(sb, target, true, false, null, lp, CrystalQueueDetails.All);
					}
					s_builder.WriteLine(sb, "</awd:targets>", 2);
				}
				s_builder.WriteLine(sb, "</awd:queue>", 1);

				this.Crystal.OutputStationInfo(sb, job.Station, token.Instance);
				this.Crystal.OutputCostInfo(sb, token.Instance);

				// Account and history sections are written only when the job is analysed and its
				// owner is not anonymous, and each only when its service reports ready.
				if (job.IsAnalyzed && !job.Token.IsAnonymous)
				{
					if (this.Context.Bank.IsReady)
					{
						s_builder.WriteLine(sb, "<awd:accounts>", 1);
						try
						{
							// Each account read failure is written as an error text node inside
							// the accounts element instead of failing the whole call.
							List<IPmvAccount> accountList = this.Context.Quotas.GetUserAccountList(token);
							foreach (IPmvAccount account in accountList)
							{
								if (!account.IsLocked && WebInstance.InstanceCanViewAccount(token.Instance, account.Code))
								{
									this.Crystal.OutputPmvInfo(sb, account, lp, false);
								}
							}
						}
						catch (Exception e)
						{
							s_builder.WriteTextNode(sb, "awd:error", e.Message, 2);
						}
						s_builder.WriteLine(sb, "</awd:accounts>", 1);
					}

					if (this.Context.Statistics.IsReady)
					{
						string rs = this.Context.Statistics.ListUserLastDocumentsAsXML(job.Token, 0, 4, null);
						s_builder.WriteLine(sb, "<awd:lastjobs>", 1);
						s_builder.WriteLine(sb, rs, 2);
						s_builder.WriteLine(sb, "</awd:lastjobs>", 1);
					}

				}

				string prt = s_builder.CloseResponse(sb);

				return prt;

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalJob.AdminJobsGetInfo,{jobid}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Renders one page of a job as an encoded image, or an error image when the job is
		/// missing, broken or access is refused; access needs either a valid session or the job's
		/// key.
		/// </summary>
		public byte[] Preview(string? sessionId, string jobid, string key, int page, string? purpose, string? size, int width, int height, string? quality, string? codec, string? filters)
		{
			#region Exceptions Catching Code

			try
			{
			#endregion

				key ??= string.Empty;
				size ??= string.Empty;

				if (Sioux.IsDebug)
					Sioux.Debug($"Preview(jobid={jobid},key={key},page={page},size={size},width={width},height={height},quality={quality},codec={codec},{filters})");

				// Width and height above 20000 are refused before anything is allocated.
				if (width > 20000 || height > 20000)
				{
					throw new InvalidOperationException($"Cannot render preview of page {page} of Job[{jobid}] with size {width}x{height} because it would exceed the maximum allowed memory size.");
				}

				// An explicit codec wins; otherwise the preview cache format is used when the
				// cache is enabled, else PNG.
				var format = !string.IsNullOrEmpty(codec)
					? KTL.ParseImageFormat(codec)
					: this.Context.IsPreviewCacheEnabled
						? this.Context.PreviewCache.CacheFormat
						: ImageFormat.Png;

				// file/image par défaut
				var defaultThumbParams = this.Context.PreviewCache?.ThumbnailParams(false, 1) ?? new PreviewParams()
				{
					Width = 96,
					Height = 135,
					Quality = PageRenderingQuality.UltraLowQuality,
				};

				// These thumbnail params are only a starting value; every size branch below
				// replaces them or throws.
				PreviewParams previewParams = defaultThumbParams;
				Job? job = this.Context.GetJob(jobid) as Job;
				// The error images for missing or broken jobs are fixed at 96x135 and worded in
				// French when the default culture code starts with "fr".
				if (job == null)
				{
					Sioux.Warning($"Preview of page {page + 1} of Job[{jobid}] failed: job was not found");
					string errorMsg = this.Context.DefaultCultureCode.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? "Document\nsupprimé" : "Document\ndeleted";
					return GraphHelper.RenderERROR(errorMsg, 96, 135, format);
				}

				// An unanalysed job is analysed on demand; a job already in error or whose
				// analysis fails gets an error image.
				if (!job.IsAnalyzed)
				{
					if (job.IsError)
					{
						Sioux.Warning($"Preview of page {page + 1} of Job[{jobid}] failed: job is in failed state");
						string errorMsg = this.Context.DefaultCultureCode.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? "Erreur\ndocument" : "Document\nerror";
						return GraphHelper.RenderERROR(errorMsg, 96, 135, format);
					}
					if (!job.Analyse())
					{
						Sioux.Warning($"Preview of page {page + 1} of Job[{jobid}] failed: job analysis failed");
						string errorMsg = this.Context.DefaultCultureCode.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? "Erreur\ndocument" : "Document\nerror";
						return GraphHelper.RenderERROR(errorMsg, 96, 135, format);
					}
				}

				// Size is matched case-insensitively, and a suffix @2X, @3X or @4X sets a scale
				// factor and is stripped; e.g. "thumb@2x" becomes "THUMB" with factor 2.
				size = size.ToUpperInvariant();
				int sizeFactor = 1;
				if (size.EndsWith("@2X", StringComparison.InvariantCulture))
				{
					sizeFactor = 2;
					size = size.Substring(0, size.Length - 3);
				}
				else if (size.EndsWith("@3X", StringComparison.InvariantCulture))
				{
					sizeFactor = 3;
					size = size.Substring(0, size.Length - 3);
				}
				else if (size.EndsWith("@4X", StringComparison.InvariantCulture))
				{
					sizeFactor = 4;
					size = size.Substring(0, size.Length - 3);
				}

				// THUMB and LARGE take their dimensions from the preview cache for the job's
				// orientation; only CUSTOM or an empty size uses the width and height arguments.
				if (size == "THUMB")
				{
					previewParams = this.Context.PreviewCache.ThumbnailParams(job.IsLandscape, sizeFactor);
					previewParams.Purpose = PageRenderingPurpose.Thumbnail;
				}
				else if (size == "LARGE")
				{
					previewParams = this.Context.PreviewCache.LargeParams(job.IsLandscape, sizeFactor);
					previewParams.Purpose = PageRenderingPurpose.Browse;
				}
				else if (string.IsNullOrEmpty(size) || size == "CUSTOM")
				{
					// Custom sizes are multiplied by the factor: width 300 with "@2X" renders 600
					// wide.
					previewParams = new PreviewParams()
					{
						Width = width * sizeFactor,
						Height = height * sizeFactor
					};
					// For a landscape job a portrait-shaped box is swapped so the page fits its
					// orientation.
					if (job.IsLandscape && previewParams.Width < previewParams.Height)
					{
						previewParams.Rotate();
					}

					// Without a purpose, a box narrower or shorter than 128 is a thumbnail and
					// anything larger is for browsing; an unknown purpose falls back to review.
					if (string.IsNullOrEmpty(purpose))
					{
						previewParams.Purpose = (width < 128 || height < 128) ? PageRenderingPurpose.Thumbnail : PageRenderingPurpose.Browse;
					}
					else
					{
						switch (purpose.ToLowerInvariant())
						{
							case "thumb": { previewParams.Purpose = PageRenderingPurpose.Thumbnail; break; }
							case "browse": { previewParams.Purpose = PageRenderingPurpose.Browse; break; }
							case "review": { previewParams.Purpose = PageRenderingPurpose.Review; break; }
							default: { previewParams.Purpose = PageRenderingPurpose.Review; break; }
						}
					}

					// With no explicit quality, the cache's quality for the chosen purpose is
					// used.
					if (string.IsNullOrEmpty(quality))
					{
						switch (previewParams.Purpose)
						{
							case PageRenderingPurpose.Thumbnail: { previewParams.Quality = this.Context.PreviewCache.ThumbnailQuality; break; }
							case PageRenderingPurpose.Browse: { previewParams.Quality = this.Context.PreviewCache.BrowseQuality; break; }
							case PageRenderingPurpose.Review: { previewParams.Quality = this.Context.PreviewCache.ReviewQuality; break; }
							default: { previewParams.Quality = PageRenderingQuality.UltimateQuality; break; }
						}
					}
					else
					{
						previewParams.Quality = PreviewCache.ConvertQuality(quality);
					}
				}
				else
				{
					throw new ArgumentOutOfRangeException(nameof(size), size, "Invalid size: THUMB, LARGE or CUSTOM required, with optional @2X, @3X or @4X suffix");
				}

				// A missing dimension is derived from the page's aspect ratio; e.g. width 200 on a
				// 210x297 page gives height 297*200/210 = 282 after truncation.
				if (previewParams.Height == 0 && previewParams.Width > 0)
				{
					previewParams.Height = (int)((job.PageFormat.Height * previewParams.Width) / job.PageFormat.Width);
				}
				else if (previewParams.Width == 0 && previewParams.Height > 0)
				{
					previewParams.Width = (int)((job.PageFormat.Width * previewParams.Height) / job.PageFormat.Height);
				}

				// Both dimensions must be positive, which also rejects a custom request with
				// neither width nor height.
				if (previewParams.Width <= 0 || previewParams.Height <= 0)
				{
					throw new ArgumentOutOfRangeException(previewParams.Width <= 0 ? nameof(width) : nameof(height), $"[{previewParams.Width}x{previewParams.Height}]", "Incorrect width or height value");
				}

				// The page number is passed as given; the log messages above show it as page + 1.
				previewParams.Page = page;

				// ajout des filtres si besoin
				if (!string.IsNullOrEmpty(filters))
				{
					previewParams.AddFilters(filters);
				}

				// The access checks come after the size is known so the "denied" and "expired"
				// images match the requested size.
				if (string.IsNullOrEmpty(sessionId))
				{ // pas de token de session, la clé est obligatoire
					if (job.Key != key)
					{ // génère un aperçu d'erreur
						return GraphHelper.RenderERROR("Access\ndenied", previewParams.Width, previewParams.Height, format);
					}
				}
				else
				{ // Vérification de la session
					if (!this.Context.Authentication.VerifyToken(sessionId))
					{ // génère un aperçu d'erreur
						return GraphHelper.RenderERROR("Session\nexpired", previewParams.Width, previewParams.Height, format);
					}

					Token token = this.Context.Authentication.GetToken(sessionId);

					// Jeton valide, est-il dans la liste des clés ?

					// if null then no key was given, therefore we do an authenticated access
					if (key.Length > 0 && job.Key != key)
					{ // Ok, le job est correct, mais la clé ne l'est pas, envoie "Access denied"
						return GraphHelper.RenderERROR("Access\ndenied", previewParams.Width, previewParams.Height, format);
					}
					// A key, when given, must match even for a valid session; with no key, the
					// session user must be able to see the job.
					if (key.Length == 0 && !job.Queue.IsJobVisible(token, job))
					{ // sans clé, le job doit être visible par l'utilisateur de la session
						return GraphHelper.RenderERROR("Access\ndenied", previewParams.Width, previewParams.Height, format);
					}
				}

				// Declared outside the try so the finally can dispose the rendered image on every
				// exit path.
				Image? preview = null;
				try
				{

					// Restitution du fichier d'aperçu

					if (this.Context.IsPreviewCacheEnabled)
					{
						try
						{
							// A cache hit returns the stored bytes directly, skipping rendering,
							// the demo mark and the filters.
							byte[]? cachedData = this.Context.PreviewCache.TryGetFromCacheBinary(job.JobId, job.Key, previewParams, format);
							if (cachedData != null)
							{
								return cachedData;
							}
						}
						catch (Exception e)
						{
							// Cache read failures are not fatal; IO errors only warn and rendering
							// continues as on a miss.
							if (e is IOException)
							{
								Sioux.Warning($"Failed to read page {previewParams.Page} from preview cache for Job[{jobid}] : {e.Message}");
							}
							else
							{
								Sioux.Error($"Failed to read page {previewParams.Page} from preview cache for Job[{jobid}]", e);
							}
						}
					}

					if (preview == null) preview = job.Preview(previewParams);

					if (preview == null)
					{
						// génère un aperçu d'erreur
						return GraphHelper.RenderERROR("Preview\nnot avail.", previewParams.Width, previewParams.Height, format);
					}

					// Si version démo, mettre le logo "DEMO"
					if (this.Context.License?.IsDemoVersion ?? false)
					{
						// The demo mark is drawn before the filters run, so filters apply to the
						// marked image.
						GraphHelper.RenderDEMO(preview);
					}

					// ProcessFilters may return a different image, which the finally then
					// disposes.
					if (previewParams.HasFilters)
					{
						preview = previewParams.ProcessFilters(preview, job);
					}

					// The encoded bytes are independent of the image, so disposing it afterwards
					// keeps the returned data valid.
					byte[] data = PreviewParams.EncodeImage(preview, format);

					if (Sioux.IsProfile)
						Sioux.Profile($"Sending {preview.Width}x{preview.Height} {codec} image encoded in {data.Length:N0} bytes...");

					return data;
				}
				finally
				{
					preview?.Dispose();
				}

			#region Exceptions Catching Code
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"JobPreview,{jobid},{key},{page},{size},{width}x{height},{quality},{codec},{filters}", ex);
			}
			#endregion
		}

		/// <summary>
		/// Shortcut that takes the job's own queue as the target for the permission flags.
		/// </summary>
		internal void OutputJobInfo(StringBuilder sb, Job job, Token token, WmlLanguagePack wmlPack)
		{
			OutputJobInfo(sb, job, token, null, wmlPack);
		}

		/// <summary>
		/// Writes the one self-closing job element used by every listing; the target queue,
		/// defaulting to the job's queue, decides the print, delete and archive flags and the
		/// feature switches.
		/// </summary>
		internal void OutputJobInfo(StringBuilder sb, Job job, Token token, JobQueue? target, WmlLanguagePack wmlPack)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(sb, nameof(sb));
			Renvolia.Diagnostics.Contracts.Contract.NotNull(job, nameof(job));

			// The queue is assumed present; names and transfer flags below always come from it,
			// even when another target is passed.
			var jobQueue = job.Queue!;

			target = target ?? jobQueue;

			// A null pack falls back to the default culture's pack so "$WML/" names can still be
			// translated.
			if (wmlPack == null) wmlPack =  WmlMessages.CurrentApplication.GetLanguagePack(WmlMessages.DefaultCultureCode, false);

			// A name starting with "$WML/" is a message key: the five-character prefix is cut and
			// the rest looked up, so "$WML/Main" is replaced by the message for "Main".
			string queueName = jobQueue.Name;
			if (queueName.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
			{
				queueName = wmlPack.GetMessage(queueName.Substring(5));
			}

			string queueDescription = jobQueue.Description;
			if (queueDescription.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
			{
				queueDescription = wmlPack.GetMessage(queueDescription.Substring(5));
			}

			// The finally below always writes "/>", so the element is closed even when an
			// attribute read throws and the exception then propagates.
			s_builder.Write(sb, "<awd:job", 2);
			try
			{
				s_builder.WriteAttribute(sb, "id", job.JobId);
				s_builder.WriteAttribute(sb, "state", job.State.ToString());
				s_builder.WriteAttribute(sb, "title", job.Title);
				s_builder.WriteAttribute(sb, "type", job.Type);
				s_builder.WriteAttribute(sb, "unblocked", job.IsUnblocked);
				s_builder.WriteAttribute(sb, "queue-id", jobQueue.Id);
				s_builder.WriteAttribute(sb, "queue-name", queueName);
				// The original queue is reported only when the job was redirected, i.e. it differs
				// from the current queue id.
				string originalQueueId = job.OriginalQueueId;
				if (!string.IsNullOrEmpty(originalQueueId) && originalQueueId != job.QueueId)
				{
					s_builder.WriteAttribute(sb, "redirected-id", originalQueueId);
					PrinterQueue? originalQueue = this.Context.GetQueue(originalQueueId, false);
					if (originalQueue != null)
					{
						string originalQueueName = originalQueue.Name;
						if (originalQueueName.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
						{
							originalQueueName = wmlPack.GetMessage(originalQueueName.Substring(5));
						}
						s_builder.WriteAttribute(sb, "redirected-name", originalQueueName);
					}
				}
				s_builder.WriteAttribute(sb, "spooled", job.Date);
				// Age in whole seconds rounded up against the local clock: a job spooled 12.3 s
				// ago reports 13.
				s_builder.WriteAttribute(sb, "age", (int)Math.Ceiling((DateTime.Now.Subtract(job.Date)).TotalSeconds));
				s_builder.WriteAttribute(sb, "size", job.Size);
				s_builder.WriteAttribute(sb, "key", job.Key);
				s_builder.WriteAttribute(sb, "gid", job.GlobalId);
				s_builder.WriteAttribute(sb, "priority", job.Priority);
				s_builder.WriteAttribute(sb, "position", job.Position);
				s_builder.WriteAttribute(sb, "user", job.Domain + @"\" + job.User);
				s_builder.WriteAttribute(sb, "userdomain", job.Domain);
				s_builder.WriteAttribute(sb, "username", job.User);
				s_builder.WriteAttribute(sb, "station", job.StationDNS);
				s_builder.WriteAttribute(sb, "stationname", job.StationName);
				s_builder.WriteAttribute(sb, "stationip", job.StationIP);

				s_builder.WriteAttribute(sb, "analyzed", job.IsAnalyzed);
				s_builder.WriteAttribute(sb, "pages", job.Sheets);
				s_builder.WriteAttribute(sb, "logicalpages", job.LogicalPages);
				s_builder.WriteAttribute(sb, "colorpages", job.ColorPages);
				// Colour is reported as false when the job's configuration forces mono, even for a
				// colour document.
				s_builder.WriteAttribute(sb, "color", job.IsColor && job.JobConfiguration?.Mono != true);
				s_builder.WriteAttribute(sb, "copies", job.Copies);
				s_builder.WriteAttribute(sb, "nup", job.NupMode);
				s_builder.WriteAttribute(sb, "media", job.MediaName);
				s_builder.WriteAttribute(sb, "orientation", job.IsLandscape ? "landscape" : "portrait");
				s_builder.WriteAttribute(sb, "spool", job.SpoolFormat);

				// The feature switches are computed for the target queue, so a transfer target can
				// enable or disable them.
				WesJobFeatures features = job.ComputeJobFeatures(target);
				s_builder.WriteAttribute(sb, "force-mono-enabled", features.CanForceMono);
				s_builder.WriteAttribute(sb, "change-duplex-enabled", features.CanChangeDuplexMode);
				s_builder.WriteAttribute(sb, "change-copies-enabled", features.CanChangeCopies);

				if (job.IsIntermediateSpoolFormat) s_builder.WriteAttribute(sb, "intermediate", true);
				if (job.IsDuplex) s_builder.WriteAttribute(sb, "duplex", true);
				if (job.IsStapled) s_builder.WriteAttribute(sb, "stapled", true);
				if (job.IsFolded) s_builder.WriteAttribute(sb, "folded", true);
				if (job.IsEconoMode) s_builder.WriteAttribute(sb, "economode", true);
				if (job.IsHighQuality) s_builder.WriteAttribute(sb, "hq", true);
				if (job.HasSeparatorPage) s_builder.WriteAttribute(sb, "separator", true);

				// Exactly one branch runs: error jobs, analysed jobs, or jobs not yet analysed;
				// only the analysed branch writes costs, previews and rights.
				if (job.IsError)
				{
					s_builder.WriteAttribute(sb, "error", "true");
					if (job.ParseError != null)
					{
						s_builder.WriteAttribute(sb, "errorcode", job.ParseError.Code.ToString());
						s_builder.WriteAttribute(sb, "errormsg", job.ParseError.Reason);
					}
					else
					{
						s_builder.WriteAttribute(sb, "errorcode", JobParseErrorCode.InternalError.ToString());
						s_builder.WriteAttribute(sb, "errormsg", "Internal error");
					}
					s_builder.WriteAttribute(sb, "candelete", true);
				}
				else if (job.IsAnalyzed)
				{
					// Falls back to the job's user when the token has no full name.
					if (job.Token != null) s_builder.WriteAttribute(sb, "userfullname", String.IsNullOrEmpty(job.Token.FullName) ? job.User : job.Token.FullName);

					if (job.IsWarning)
					{
						s_builder.WriteAttribute(sb, "error", "true");
						s_builder.WriteAttribute(sb, "errorcode", job.Status.ToString());
						s_builder.WriteAttribute(sb, "errormsg", job.StatusMessage);
					}
					else if (job.IsDeleted)
					{
						s_builder.WriteAttribute(sb, "error", "true");
						s_builder.WriteAttribute(sb, "errorcode", job.Status.ToString());
						s_builder.WriteAttribute(sb, "errormsg", job.StatusMessage);
					}

					if (job.Code != null)
					{
						s_builder.WriteAttribute(sb, "code", job.Code);
					}
					s_builder.WriteAttribute(sb, "delay", (long)job.Delay.TotalSeconds);
					s_builder.WriteAttribute(sb, "rcost", job.RealCost);
					s_builder.WriteAttribute(sb, "vcost", job.InitialCost);
					s_builder.WriteAttribute(sb, "density", job.ImageDensity);
					if (job.IsCrowded)
					{
						s_builder.WriteAttribute(sb, "crowded", true);
					}
					if (!String.IsNullOrEmpty(job.Password))
					{
						s_builder.WriteAttribute(sb, "haspassword", true);
					}
					// Deleted jobs are never previewable; thumbnail and large sizes are omitted
					// for sessions of the "$admin" instance.
					if (job.IsDeleted)
					{
						s_builder.WriteAttribute(sb, "preview", false);
					}
					else
					{
						if (job.IsPreviewable)
						{
							s_builder.WriteAttribute(sb, "preview", true);
							if (token != null && token.Instance != "$admin")
							{
								s_builder.WriteAttribute(sb, "thumb-width", job.PreviewThumbWidth);
								s_builder.WriteAttribute(sb, "thumb-height", job.PreviewThumbHeight);
								s_builder.WriteAttribute(sb, "large-width", job.PreviewLargeWidth);
								s_builder.WriteAttribute(sb, "large-height", job.PreviewLargeHeight);
							}
						}
						else
						{
							s_builder.WriteAttribute(sb, "preview", false);
						}
						if (!job.IsUnblocked)
						{
							// An expiration of DateTime.MaxValue is treated as none; remaining is
							// truncated toward zero and becomes negative once expired.
							DateTime expiration = job.Expiration;
							if (expiration != DateTime.MaxValue)
							{
								s_builder.WriteAttribute(sb, "expiration", expiration);
								s_builder.WriteAttribute(sb, "remaining", (int)(expiration.Subtract(DateTime.Now).TotalSeconds));
							}
							// Unblocking cost depends on the user quotas!
							if (token != null && token.Instance != "$admin")
							{
								// Cost is priced for the given token with no particular device,
								// and is skipped for "$admin" sessions and null tokens.
								double cost = job.Cost(token, null);
								s_builder.WriteAttribute(sb, "units", cost);
							}
							// Print, delete and archive rights come from the target queue, while
							// the transfer right below comes from the job's own queue.
							s_builder.WriteAttribute(sb, "canprint", target.IsJobPrintable(token, job));
							s_builder.WriteAttribute(sb, "candelete", target.IsJobDeletable(token, job));
							s_builder.WriteAttribute(sb, "canarchive", target.IsJobArchivable(token, job));
							bool canTransfert = jobQueue.IsJobTransferable(token, job);
							s_builder.WriteAttribute(sb, "cantransfert", canTransfert);
							// A forced transfer is announced with its primary target only when
							// that target exists.
							if (canTransfert && jobQueue.IsTransfertForced)
							{
								var trgt = jobQueue.TransfertPrimaryTarget;
								if (trgt != null)
								{
									s_builder.WriteAttribute(sb, "forcedtransfert", true);
									s_builder.WriteAttribute(sb, "target-queue", trgt.Id);
									string targetQueueName = trgt.Name;
									if (targetQueueName.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
									{
										targetQueueName = wmlPack.GetMessage(targetQueueName.Substring(5));
									}
									s_builder.WriteAttribute(sb, "target-name", targetQueueName);
								}
							}
						}
						else
						{
							// Released jobs report when they were released and can always be
							// deleted.
							s_builder.WriteAttribute(sb, "unblocked-date", job.DateUnblocked);
							s_builder.WriteAttribute(sb, "status", job.Status.ToString());
							s_builder.WriteAttribute(sb, "candelete", true);
						}

						// The user, domain and station recorded by the spooler document can differ
						// from the job's resolved owner, so both are sent.
						var document = job.Document;
						if (document != null)
						{
							s_builder.WriteAttribute(sb, "spl-user", document.UserName);
							s_builder.WriteAttribute(sb, "spl-domain", document.UserDomain);
							s_builder.WriteAttribute(sb, "spl-station", document.Station);
						}
					}
				}
				else
				{
					s_builder.WriteAttribute(sb, "status", job.Status.ToString());
					s_builder.WriteAttribute(sb, "candelete", true);
				}

				// Extra details from the job's HAL record and the last filter that acted on it,
				// with that filter's message when it has one.
				var hal = job.HALJob;
				if (hal != null)
				{
					s_builder.WriteAttribute(sb, "hal-user", hal.User);
					s_builder.WriteAttribute(sb, "hal-pages", hal.LogicalPages);
					s_builder.WriteAttribute(sb, "hal-station", hal.Station);
				}
				if (!string.IsNullOrEmpty(job.LastFilterId))
				{
					s_builder.WriteAttribute(sb, "last-filter", job.LastFilterId);

					var filter = Context.Filters[job.LastFilterId];
					string? msg = filter?.Message;
					if (!string.IsNullOrEmpty(msg))
					{ // add message associé au filtre
						s_builder.WriteAttribute(sb, "filter-msg", msg);
					}
				}
			}
			finally
			{
				// Runs even after an exception, keeping the job element closed in the buffer.
				s_builder.WriteLine(sb, "/>", 0);
			}
		}

		/// <summary>
		/// Returns a new list ordered ascending by the key (case-insensitive); every ordering ends
		/// with GlobalId as the final tie-break so equal keys still sort the same way each time.
		/// </summary>
		internal static List<Job> SortJobsBy(IEnumerable<Job> jobs, string sortKey, Token token)
		{
			try
			{
				//note: "ID" and "" both lead to sorting by Id
				if (string.IsNullOrEmpty(sortKey) || String.Equals(sortKey, "id", StringComparison.OrdinalIgnoreCase))
				{
					// Both "" and "id" sort by JobId then GlobalId.
					return jobs
						.OrderBy(job => job.JobId)
						.ThenBy(job => job.GlobalId) // protection si jamais il y a des doublons dans la clé primaire !
						.ToList();
				}

				IOrderedEnumerable<Job> query;

				// Unknown keys fall back to JobId order.
				switch (sortKey.ToLowerInvariant())
				{
					case "date":
						query = jobs.OrderBy(job => job.Date).ThenBy(job => job.Position);
						break;

					case "title":
						query = jobs.OrderBy(job => job.Title);
						break;

					case "type":
						query = jobs.OrderBy(job => job.Type).ThenBy(job => job.Title);
						break;

					case "pages":
						// The pages key sorts by logical pages times copies: 3 pages times 2
						// copies ranks as 6, before a 7-page single copy.
						query = jobs.OrderBy(job => job.LogicalPages * job.Copies).ThenBy(job => job.User);
						break;

					case "sheets":
						query = jobs.OrderBy(job => job.Sheets).ThenBy(job => job.User);
						break;

					case "size":
						query = jobs.OrderBy(job => job.Size);
						break;

					// Only this key uses the token; a null token is passed straight to Job.Cost.
					case "cost":
						query = jobs
							.OrderBy(job => job.Cost(token, null))
							.ThenBy(job => job.LogicalPages);
						break;

					case "rcost":
						query = jobs.OrderBy(job => job.RealCost);
						break;

					case "user":
						query = jobs
							.OrderBy(job => job.User)
							.ThenBy(job => job.Domain)
							.ThenBy(job => job.Date);
						break;

					// Analysed jobs sort by the token's full name, the others by raw user name.
					case "fullname":
						query = jobs
							.OrderBy(job => job.IsAnalyzed ? job.Token?.FullName : job.User)
							.ThenBy(job => job.Domain)
							.ThenBy(job => job.Date);
						break;

					case "station":
						query = jobs
							.OrderBy(job => job.StationName)
							.ThenBy(job => job.Date);
						break;

					// Within a queue, released jobs come first, ordered by release date, then
					// blocked ones by spool date.
					case "queue":
						query = jobs
							.OrderBy(job => job.QueueName)
							.ThenBy(job => job.IsUnblocked ? 0 : 1)
							.ThenBy(job => job.IsUnblocked ? job.DateUnblocked : job.Date);
						break;

					// Released jobs first, then higher state values first, then position, then the
					// relevant date.
					case "pos":
						query = jobs
							.OrderBy(job => job.IsUnblocked ? 0 : 1)
							.ThenByDescending(job => (int) job.State)
							.ThenBy(job => job.Position)
							.ThenBy(job => job.IsUnblocked ? job.DateUnblocked : job.Date);
						break;

					default:
						query = jobs.OrderBy(job => job.JobId); // ordre "id"
						break;
				}

				// ToList runs the deferred query here, so errors from key selectors surface inside
				// this try and are logged before being rethrown.
				return query
					.ThenBy(job => job.GlobalId) // pour protéger des doublons !
					.ToList();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// The error is logged with a stack only when it looks like a bug; it is then
				// rethrown unchanged to the caller.
				if (e.IsLikelyBug())
				{
					Sioux.Warning("Failed to sort jobs by " + sortKey, e);
				}
				else
				{ // moins grave (ex suite à un cluster non synchronisé): ne spam pas les logs d'erreurs...
					Sioux.Warning("Failed to sort jobs by " + sortKey + ": [" + e.GetType().Name + "] " + e.Message);
				}
				throw;
			}
		}

		/// <summary>
		/// Sorts and returns one page plus the total count; a leading '-' reverses the order and a
		/// leading '+' is only stripped.
		/// </summary>
		internal static (Job[] Jobs, int TotalCount) SortAndPaginateJobsBy(List<Job> jobs, string sortKey, int from, int count, Token token)
		{
			Contract.NotNull(sortKey, nameof(sortKey));

			// A null or empty input returns an empty page with a total of zero.
			if (jobs == null || jobs.Count == 0) return (Array.Empty<Job>(), 0);
			bool reverse = false;
			if (sortKey.StartsWith("-", StringComparison.Ordinal))
			{
				sortKey = sortKey.Substring(1);
				reverse = true;
			}
			else if (sortKey.StartsWith("+", StringComparison.Ordinal))
			{
				sortKey = sortKey.Substring(1);
			}

			List<Job> sortedJobs = SortJobsBy(jobs, sortKey, token);

			int totalCount = sortedJobs.Count;

			// clamp values
			if (count == 0) count = sortedJobs.Count;
			// Clamping example: 10 jobs, from 8, count 5 gives count 2; from 10 or more gives an
			// empty page but still the total of 10.
			if (from >= sortedJobs.Count) count = 0;
			else if (from + count > sortedJobs.Count) count = sortedJobs.Count - from;


			// output
			if (count == 0) return (Array.Empty<Job>(), totalCount);

			// Reverse pages count from the end: with 10 jobs, from 8 and count 2, they take
			// indices 1 and 0.
			Job[] page = new Job[count];
			if (reverse)
			{
				for (int i = 0; i < page.Length; i++)
					page[i] = sortedJobs[sortedJobs.Count - 1 - from - i];
			}
			else
			{
				for (int i = 0; i < page.Length; i++)
					page[i] = sortedJobs[from + i];
			}
			return (page, totalCount);
		}

		/// <summary>
		/// Kept as a static array so Split does not allocate a new separator array per call.
		/// </summary>
		private static readonly char[] JobIdSeparator = new char[] { '|' };

		/// <summary>
		/// Resolves an id list into jobs: "" or "*" means every job the context lists for the
		/// token, sorted by date ascending; otherwise the listed ids in the given order.
		/// </summary>
		internal List<Job> GetSelectedJobs(Token token, string idlist)
		{

			if (String.IsNullOrEmpty(idlist) || idlist == "*")
			{ // Traiter toute la liste
				List<Job> active = new List<Job>();
				this.Context.ListJobs(token, active, null);
				return SortJobsBy(active, "date", token);
			}
			else
			{ // Traiter les documents indiqués seulement
				// Unknown ids and non-Job entries are skipped silently; an id listed twice is
				// looked up twice and both results are added.
				string[] array = idlist.Split(JobIdSeparator);
				List<Job> temp = new List<Job>(array.Length);
				foreach (string id in array)
				{
					if (this.Context.GetJob(id) is Job job)
					{
						temp.Add(job);
					}
				}
				return temp;
			}
		}

		/// <summary>
		/// Narrows the list in place to jobs that match every given filter; empty or null filters
		/// are ignored.
		/// </summary>
		internal void AdminJobsListFilter(IList<Job> list, string? filterStation, string? filterDomain, string? filterUser, string? filterFullName, string? filterTitle, string? filterType, string? filterCode)
		{
			// A null or empty list is left as it is.
			if (list == null || list.Count == 0) return;

			// Work is done on a copy where rejected jobs are set to null, and the list is rebuilt
			// from the survivors at the end.
			var tempArray = new Job[list.Count];
			list.CopyTo(tempArray, 0);

			try
			{
				bool filter_domain = !String.IsNullOrEmpty(filterDomain);
				bool filter_user = !String.IsNullOrEmpty(filterUser);
				bool filter_fullname = !String.IsNullOrEmpty(filterFullName);
				if (filter_domain || filter_user || filter_fullname)
				{ // filtrer par nom de posteur
					for (int i = 0; i < tempArray.Length; i++)
					{
						Job job = tempArray[i];
						var token = job.Token;
						// When any user filter is set, unanalysed jobs are always dropped;
						// analysed jobs with no token or no account are kept; otherwise full name,
						// user and domain must each match exactly, ignoring case.
						bool filter = !job.IsAnalyzed || (token != null && token.Account != null && (
									(filter_fullname && !String.Equals(token.FullName, filterFullName, StringComparison.OrdinalIgnoreCase)) ||
									(filter_user && !String.Equals(token.Name, filterUser, StringComparison.OrdinalIgnoreCase)) ||
									(filter_domain && !String.Equals(token.Domain, filterDomain, StringComparison.OrdinalIgnoreCase))));
						if (filter)
						{
							tempArray[i] = null!;
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
			}

			try
			{
				if (!String.IsNullOrEmpty(filterStation))
				{ // filtrer par nom de station
					for (int i = 0; i < tempArray.Length; i++)
					{
						Job job = tempArray[i];
						// Station names must match exactly, ignoring case.
						if (job != null && !String.Equals(job.StationName, filterStation, StringComparison.OrdinalIgnoreCase))
						{
							tempArray[i] = null!;
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
			}

			try
			{
				if (!String.IsNullOrEmpty(filterTitle))
				{ // filtrer par titre
					for (int i = 0; i < tempArray.Length; i++)
					{
						Job job = tempArray[i];
						// Title matching is a case-insensitive substring test, and jobs with an
						// empty title are kept.
						if (job != null && !String.IsNullOrEmpty(job.Title) && job.Title.IndexOf(filterTitle, StringComparison.OrdinalIgnoreCase) < 0)
						{
							tempArray[i] = null!;
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
			}

			try
			{
				if (!String.IsNullOrEmpty(filterType))
				{ // filtrer par type exacte
					for (int i = 0; i < tempArray.Length; i++)
					{
						Job job = tempArray[i];
						if (job != null && !String.Equals(job.Type, filterType, StringComparison.OrdinalIgnoreCase))
						{
							tempArray[i] = null!;
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
			}

			try
			{
				if (!String.IsNullOrEmpty(filterCode))
				{ // filtrer par code
					for (int i = 0; i < tempArray.Length; i++)
					{
						Job job = tempArray[i];
						if (job != null)
						{
							// Code matching is a case-insensitive substring test, and jobs without
							// a code are removed.
							if (!String.IsNullOrEmpty(job.Code))
							{
								if (job.Code.IndexOf(filterCode, StringComparison.OrdinalIgnoreCase) < 0)
								{
									tempArray[i] = null!;
								}
							}
							else
							{
								tempArray[i] = null!;
							}
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
			}

			// copier la liste de jobs dans la liste filtrée
			list.Clear();
			// Each pass has its own catch, so a failing pass stops only its own loop; entries
			// nulled before the failure stay removed.
			foreach (Job job in tempArray)
				if (job != null)
					list.Add(job);
		}
	}
}
