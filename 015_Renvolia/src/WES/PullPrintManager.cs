/*
 * Lists, deletes, previews, charges for and unblocks a user's held print jobs for one device
 * queue. It handles jobs on this server through the shared context, and jobs on other cluster
 * members through JSON requests to their /api/2.1 endpoints. Job ids have the form
 * "serverId:localId". ParseJobId splits them, and each bulk operation first partitions its ids
 * into a local list and a per-server dictionary before doing any work. Unblocking runs in a fixed
 * order: apply finishing edits to the jobs, drop jobs the user's color right forbids, debit the
 * quota account once for the whole batch, then unblock each job. Per-job and per-server results
 * are merged into one UnblockingReport. The three callbacks given to the constructor receive
 * spooler ids, subscriptions and status produced while local jobs are unblocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Spooling;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Web.Client;
using Renvolia.Web.Hosting;
using Renvolia.Web;
using Renvolia.Payment.Pmv;
using Renvolia.WES.Models;
using Renvolia.FinishingEdition;
using Renvolia.SpoolEditing;

namespace Renvolia.WES
{
	/// <summary>
	/// Holds no mutable state of its own besides the context and three callbacks, so one instance
	/// can serve every request of a server.
	/// </summary>
	public class PullPrintManager
	{

		/// <summary>
		/// One static log sink shared by every instance; the many Is* guards below skip building
		/// log strings when that level is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PULLPRINT", "PullPrintManager");

		/// <summary>
		/// Server context through which every operation reaches local jobs, queues, the cluster
		/// manager, quotas, statistics and the preview cache.
		/// </summary>
		public WatchdocContext Context { get; }

		#region Constructors...

		/// <summary>Creates a new WES Server Print/Delete/Unblock Manager</summary>
		/// <param name="ctx">WES Server Context</param>
		/// <param name="subscribeJobStatus">Callback that register a job spooler monitoring subscription</param>
		/// <param name="deleteSbscription">Callback for deleting an active spooler monitoring subscription</param>
		/// <param name="storeLatestSpoolStatus">Callback that records the latest spool status (if supported)</param>
		public PullPrintManager(WatchdocContext ctx, Action<string, IDisposable> subscribeJobStatus = null, Action<string> deleteSbscription = null, Action<SpoolDetailedStatus> storeLatestSpoolStatus = null)
		{
			this.Context = ctx;
			// Null callbacks are replaced by no-op lambdas, so EditPayAndUnblock can invoke them
			// without null checks.
			this.SubscribeJobStatus = subscribeJobStatus ?? ((_, __) => { });
			this.DeleteSubscription = deleteSbscription ?? (_ => { });
			this.StoreLatestSpoolStatus = storeLatestSpoolStatus ?? (_ => { });
		}

		#endregion

		#region Properties

		/// <summary>
		/// Called once per locally unblocked job that returned both a spooler id and a
		/// subscription, with that spooler id and subscription.
		/// </summary>
		public Action<string, IDisposable> SubscribeJobStatus { get; }
		/// <summary>
		/// Not invoked here; handed to Job.Unblock together with StoreLatestSpoolStatus.
		/// </summary>
		public Action<string> DeleteSubscription { get; }
		/// <summary>
		/// Also handed to Job.Unblock, which decides when to report spool status through it.
		/// </summary>
		public Action<SpoolDetailedStatus> StoreLatestSpoolStatus { get; }

		#endregion

		#region Public Methods...

		/// <summary>
		/// Checks whether a job may be released on this queue. It returns false and sets a
		/// localisation message key on the first blocking reason; on success messageKey is null.
		/// Completed jobs are refused outright. Color and large-format jobs are refused only when
		/// the queue lacks that capability and the capability flags and rights do not allow them.
		/// </summary>
		public bool CanPrintJob(Job job, JobQueue queue, bool canPrintColor, bool canPrintLarge, Persona userRights, out string messageKey, bool ignoreRights = false)
		{
			if (job.Status == HALJobStatus.Completed)
			{
				messageKey = "common/notsupported/message/error";
				return false;
			}

			if (job.IsColor && !queue.IsColorCapable)
			{
				// Comparing with true turns a null Persona or a null result into false, so a
				// caller with no rights object counts as lacking the color right.
				var userHasColorRight = userRights?.HasRight(Rights.Color, true) == true;

				// Example: a color job on a mono queue with canPrintColor false passes only when
				// ignoreRights is true and the user holds the color right; in every other
				// combination the method returns the color message key.
				if (!canPrintColor && (!ignoreRights || !userHasColorRight))
				{
					messageKey = "common/notsupported/message/color";
					return false;
				}
			}

			if (job.IsLargeFormat && !queue.IsLargeCapable)
			{
				var userHasLargeRight = userRights?.HasRight(Rights.LargeFormat, true) == true;

				if (!canPrintLarge && (ignoreRights || !userHasLargeRight))
				{
					messageKey = "common/notsupported/message/largeformat";
					return false;
				}
			}

			messageKey = null;
			return true;
		}


		/// <summary>Parses a JobId into it's (ServerId, RawJobId) components. For a "local" job, its usually 3 parts: (<paramref name="ctx"/>.ServerId, "XXXX-YYYY-ZZZZ")</summary>
		public static (string ServerId, string RawJobId, bool IsLocal) ParseJobId(string jobId, WatchdocContext ctx)
		{
			// Only the first colon splits the id: "SRV2:ABCD" gives server "SRV2" and raw id
			// "ABCD", while "A:B:C" gives server "A" and raw id "B:C".
			var p = jobId.IndexOf(':');
			if (p < 0)
			{ // Local job!
				// With no colon, the whole string is a local job id and the current server id is
				// reported as its owner.
				return (ctx.ServerId, jobId, true);
			}
			else
			{ // Remote job ("serverId:localId")
				string serverId = jobId.Substring(0, p);
				bool? isLocal = null;
				if (string.IsNullOrEmpty(serverId))
				{ // preserve backwards compatibility with ":{localId}"
					if (Sioux.IsInfo) Sioux.Info($"recieved unexpected format jobId[{jobId}] treating it as a local job");
					serverId = ctx.ServerId;
					isLocal = true;
				}
				// Locality is an ordinal, case-sensitive comparison with ctx.ServerId, unless the
				// empty-prefix case above already forced it to true.
				return (serverId, jobId.Substring(p + 1), isLocal ?? serverId == ctx.ServerId);
			}
		}

		/// <summary>
		/// Returns both lists sorted by sortKey. A missing token, or an anonymous token without a
		/// password, yields an empty job array and a null not-compatible array without contacting
		/// any queue or server.
		/// </summary>
		public async ValueTask<(Job[] Jobs, Job[] NotCompatible)> GetUserJobsSorted(
			JobQueue queue,
			Token userToken,
			string sortKey,
			CancellationToken ct,
			bool includeNotCompatible = false,
			string culture = null)
		{
			ct.ThrowIfCancellationRequested();
			Contract.NotNull(queue, nameof(queue));
			if (userToken == null)
			{
				return ([], null);
			}

			if (userToken.IsAnonymous && string.IsNullOrEmpty(userToken.Password))
			{
				return ([], null);
			}

			// includeNotCompatible decides whether every visible queue is scanned
			// (GetAllJobsForUser) or only the target queue and its redirection sources
			// (GetCompatibleJobsForUser).
			var (jobs, notCompatible) = await this.GetUserJobs(queue, userToken, includeNotCompatible, culture, ct);

			ct.ThrowIfCancellationRequested();

			if (string.IsNullOrWhiteSpace(sortKey))
			{
				// A blank sort key falls back to "-DATE"; EditPayAndUnblock treats the same
				// leading minus as descending date order, so newest jobs come first.
				sortKey = "-DATE";
			}
			return (
				Renvolia.Watchdoc.SpoolMonitor.Crystal.CrystalJob.SortAndPaginateJobsBy(jobs, sortKey, 0, 0, userToken).Jobs,
				Renvolia.Watchdoc.SpoolMonitor.Crystal.CrystalJob.SortAndPaginateJobsBy(notCompatible, sortKey, 0, 0, userToken).Jobs
			);

		}

		/// <summary>
		/// Dispatches on includeNotCompatible. In the compatible-only path the second tuple item is
		/// always null, so callers must not assume a list there.
		/// </summary>
		public async ValueTask<(List<Job> Jobs, List<Job> NotCompatible)> GetUserJobs(JobQueue queue, Token token, bool includeNotCompatible, string culture, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			ct.ThrowIfCancellationRequested();

			if (includeNotCompatible)
			{
				return await GetAllJobsForUser(queue, token, culture, ct, requestTimeoutSecs, cnxTimeoutSecs);
			}

			var jobs = await GetCompatibleJobsForUser(queue, token, culture, ct, requestTimeoutSecs, cnxTimeoutSecs);
			return (jobs, null);
		}

		/// <summary>Read every jobs of a specific user</summary>
		/// <param name="token">Token of the current user</param>
		public async ValueTask<(List<Job> Jobs, List<Job> NotCompatible)> GetAllJobsForUser(JobQueue queue, Token token, string culture, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			// Scans every printer queue enabled for, matching and visible to the token. A queue's
			// jobs go to Jobs when that queue is the target or one of its aggregated redirection
			// sources, and to NotCompatible otherwise. Remote jobs from every participating server
			// are then appended to the same two lists.
			ct.ThrowIfCancellationRequested();

			var jobs = new List<Job>();
			var notCompatible = new List<Job>();

			// Computed once before the loop so each queue's membership test is a set lookup.
			var aggregatedSources = queue.GetAggregatedRedirectionSourceIds(true);

			foreach (var aQueue in this.Context.EnumPrinterQueues<JobQueue>(true))
			{
				if (aQueue.IsEnabled && aQueue.IsMatch(token) && aQueue.IsVisible(token))
				{
					// Each queue lists into its own temporary list, so the whole batch can be
					// routed to one of the two result lists.
					var tmpJobs = new List<Job>();
					var res = aQueue.ListJobs(token, tmpJobs, false, null, null);
					// A zero return from ListJobs leaves the queue's jobs out entirely.
					if (res != 0)
					{
						if (aQueue.Id != queue.Id && !aggregatedSources.Contains(aQueue.Id))
						{
							notCompatible.AddRange(tmpJobs);
						}
						else
						{
							jobs.AddRange(tmpJobs);
						}
					}
				}
			}

			// Passing null sources means no per-server source filtering, so every participating
			// server returns all of the user's jobs it holds.
			var (remoteJobs, remoteNotCompatible) = await this.GetRemoteJobs(queue, token, null, culture, ct, requestTimeoutSecs, cnxTimeoutSecs);
			if (remoteJobs != null)
				jobs.AddRange(remoteJobs);
			if (remoteNotCompatible != null)
				notCompatible.AddRange(remoteNotCompatible);

			return (jobs, notCompatible);
		}

		/// <summary>
		/// Collects jobs the target queue can print: its own jobs, then jobs from each enabled
		/// redirection input, then remote jobs from the raw remote queue ids. ListJobs always
		/// receives the target queue as its last argument, so each listing is made for that device.
		/// </summary>
		public async ValueTask<List<Job>> GetCompatibleJobsForUser(
			JobQueue queue, Token token, 
			string culture, CancellationToken ct, 
			int? requestTimeoutSecs = null, 
			int? cnxTimeoutSecs = null)
		{
			var jobs = new List<Job>();
			// The target queue's own jobs come first, so they keep their place ahead of redirected
			// and remote jobs before any sorting.
			queue.ListJobs(token, jobs, false, null, queue);

			var (redirectionInputs, remoteQueuesRawIds) = queue.ComputeRedirectionInputs();
			if (redirectionInputs != null && redirectionInputs.Count > 0)
			{
				foreach (var input in redirectionInputs)
				{
					// The reference check skips the target queue if it also appears among its own
					// inputs, so its jobs are not listed twice.
					if(input.IsEnabled && !ReferenceEquals(input, queue))
					{
						input.ListJobs(token, jobs, false, null, queue);
					}
				}
			}


			// Remote jobs are fetched only when remote sources exist and either clustering is off
			// or the cluster store reports its database available; a null store counts as
			// unavailable.
			if (remoteQueuesRawIds?.Count > 0
				&& (!Context.ClusterManager.IsEnabled || Context.ClusterManager.Store?.IsDatabaseAvailable() == true)
			)
			{
				// Only the compatible half of the remote result is used here.
				var (remoteJobs, _) = await this.GetRemoteJobs(queue, token, remoteQueuesRawIds, culture, ct, requestTimeoutSecs, cnxTimeoutSecs);

				if (remoteJobs != null)
					jobs.AddRange(remoteJobs);
			}

			ct.ThrowIfCancellationRequested();
			return jobs;
		}


		/// <summary>
		/// Drops jobs the rights forbid on this queue, then totals the rest. Example: job A with 3
		/// pages and 2 copies costing 1.5, and job B with 1 page and 1 copy costing 0.2, return
		/// total 2, totalPages 7 and totalCost 1.7. The first counter counts jobs, not pages.
		/// </summary>
		public virtual (List<Job> Jobs, int total, int totalPages, double totalCost) FilterUserJobs(JobQueue queue, List<Job> jobs, Persona rights)
		{
			var totalLogicalPages = 0;
			var totalPrinterPages = 0;
			var totalPrice = 0d;

			var enumerable = (IEnumerable<Job>)jobs;

			// With a null Persona no filtering happens and every job is kept.
			if (rights != null)
			{
				if (queue.IsColorCapable && !rights.HasRight(Rights.Color, false))
				{
					// The filters are lazy Where clauses chained on one sequence; they run only
					// when ToList materialises them below.
					enumerable = jobs.Where(job => !job.IsColor);
				}
				if (queue.IsLargeCapable && !rights.HasRight(Rights.LargeFormat, true))
				{
					enumerable = enumerable.Where(job => !job.IsLargeFormat);
				}
			}

			jobs = enumerable.ToList();

			foreach (var job in jobs)
			{
				// Null entries are left out of all three totals.
				if (job != null)
				{
					totalLogicalPages++;
					// checked makes an overflow of the page total raise OverflowException instead
					// of wrapping to a negative count.
					totalPrinterPages = checked(totalPrinterPages + (job.LogicalPages * job.Copies));
					totalPrice += job.RealCost;
				}
			}

			return (jobs, totalLogicalPages, totalPrinterPages, totalPrice);
		}

		/// <summary>
		/// Resolves a global job id. A local id is looked up in the context's job table, and null
		/// is returned when it is missing or is not a Job. A remote id is fetched from its server
		/// through GetRemoteJob.
		/// </summary>
		public async Task<Job> GetJob(JobQueue queue, Token token, string rawJobId, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null, string culture = null)
		{
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(token, nameof(token));
			Contract.NotNullOrEmpty(rawJobId, nameof(rawJobId));

			(string serverId, string jobId, bool isLocal) = ParseJobId(rawJobId, this.Context);

			if (isLocal)
			{
				if (this.Context.Jobs.TryGetValue(jobId, out var iJob))
				{
					return iJob as Job;
				}
				else
				{
					return null;
				}
			}

			var job = await GetRemoteJob(queue, token, serverId, jobId, culture, ct);

			return job;
		}

		/// <summary>
		/// Answers whether the user has any job reachable from this queue, trying the cheapest
		/// source first: the queue itself, then its redirection inputs, then remote servers. It
		/// stops at the first hit. A missing token or an anonymous token without a password answers
		/// false.
		/// </summary>
		public async ValueTask<bool> UserHasJobs(JobQueue queue, Token userToken, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(queue, nameof(queue));

			ct.ThrowIfCancellationRequested();
			if (userToken == null)
			{
				return false;
			}

			if (userToken.IsAnonymous && string.IsNullOrEmpty(userToken.Password))
			{
				return false;
			}

			ct.ThrowIfCancellationRequested();
			var jobs = new List<Job>();


			// A null target queue lists every job of the user, not only those compatible with this
			// queue.
			var result = queue.ListJobs(userToken, jobs, false, null, null); // $ADAPTATION: get all user's jobs
			if (result > 0)
			{
				return true;
			}

			var (redirectionInputs, remoteSources) = queue.ComputeRedirectionInputs();
			if (redirectionInputs != null)
			{
				// Every redirection input is tried in turn until one reports at least one job.
				foreach (var aColl in redirectionInputs)
				{
					result = aColl.ListJobs(userToken, jobs, false, null, null); // $ADAPTATION: get all user's jobs
					if (result > 0)
					{
						return true;
					}
				}
			}

			if (remoteSources != null && remoteSources.Count > 0)
			{
				try
				{

					ISet<string> candidates = null;

					// When the cluster job-ticket manager is present, it names the servers holding
					// tickets for this account; an empty answer returns false without any remote
					// request.
					if (Context.ClusterManager.IsEnabled && Context.ClusterManager.JobTicketManager != null)
					{
						// We will first check the JobTicketManager to find out if there are any jobs for this user on remote servers
						// => if no, then we can skip the distributed queries entirely

						var servers = await Context.ClusterManager.JobTicketManager.GetServersForUser(userToken.Account, ct);
						if (servers.Length == 0)
						{
							return false;
						}

						candidates = new HashSet<string>(servers, StringComparer.Ordinal);
					}

					// With no ticket manager, candidates stays null and every participating server
					// is queried.
					var srvs = GetParticipatingServers(candidates);
					// All servers are queried in parallel with no culture header value; the method
					// waits for every reply before checking whether any returned jobs.
					var res = await Task.WhenAll(srvs.Select(s => {
						return this.GetRemoteJobsFromServer(queue, userToken, s, remoteSources, null, ct, requestTimeoutSecs, cnxTimeoutSecs);
					}));

					foreach (var (remoteJobs, _, _) in res)
					{
						if (remoteJobs?.Count > 0)
						{
							return true;
						}
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{queue.Id}] error while trying to retrieve remote jobs for[{userToken.Account}], {e.Message}");
				}
			}
			return false;
		}

		/// <summary>
		/// Deletes a mixed list of global job ids and returns the global ids actually deleted.
		/// Blank entries are ignored. Local ids are deleted synchronously first, then remote ids
		/// are sent to their servers. Example: ["X1", "SRV2:Y1"] deletes X1 here and asks SRV2 for
		/// Y1, returning "&lt;this server id&gt;:X1" plus "SRV2:Y1" if SRV2 confirms it.
		/// </summary>
		public async Task<List<string>> JobsDelete(
			Token userToken, 
			IEnumerable<string> list,
			string culture, CancellationToken ct)
		{
			var processedIds = new List<string>();
			var remoteList = new Dictionary<string, List<string>>();
			foreach (var element in list)
			{
				if (!string.IsNullOrWhiteSpace(element))
				{
					(var serverId, string jobId, bool isLocal) = ParseJobId(element, this.Context);

					if (isLocal)
					{
						// Despite its name, this list holds local ids still waiting to be deleted.
						processedIds.Add(jobId);
					}
					else
					{
						// Remote ids are grouped per server, so each server gets a single delete
						// request.
						if (!remoteList.TryGetValue(serverId, out var jobIds))
						{
							jobIds = new List<string>();
							remoteList.Add(serverId, jobIds);
						}
						jobIds.Add(jobId);
					}
				}
			}


			// LocalJobsDelete returns bare ids, so the current server id is prefixed to make them
			// global like the remote results.
			var processed = LocalJobsDelete(userToken, processedIds).Select(id => Context.ServerId + ":" + id).ToList();

			if (remoteList.Count > 0)
			{
				var res = await RemoteJobsDelete(userToken, remoteList, culture, ct).ConfigureAwait(false);
				processed.AddRange(res);
			}

			return processed;
		}

		/// <summary>
		/// Deletes each id that resolves to a Job, with the user-cancelled reason on behalf of the
		/// token. Unknown ids are skipped silently, and the returned bare ids are only those
		/// deleted.
		/// </summary>
		public List<string> LocalJobsDelete(Token token, IEnumerable<string> list)
		{
			var processed = new List<string>();

			foreach (var element in list)
			{
				var job = Context.GetJob(element);
				if (job is Job j)
				{
					j.Delete(JobDeletionReason.UserCancelled, token);
					processed.Add(element);
				}
			}

			return processed;
		}

		/// <summary>Performs a payment for a group of jobs, and then unblocks them in the most optimal manner</summary>
		/// <param name="queue">Queue where to perform the unblock</param>
		/// <param name="userToken">Token of the logged user</param>
		/// <param name="userRights">User's rights</param>
		/// <param name="allJobs">JobId -> FinishingOptions to apply on each job</param>
		/// <param name="applySuggestions">If true, identify and perform the re-finishing of the spools</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="ignoreColorRights">If True, ignore the color rights</param>
		public async Task<UnblockingReport> EditPayAndUnblock(
			JobQueue queue, Token userToken, 
			Persona userRights, 
			List<(string JobId, JobFinishingOptions Options)> allJobs, 
			bool applySuggestions,
			CancellationToken ct, 
			string sortKey = null, 
			bool ignoreColorRights = false,
			string culture = null)
		{
			// Contracts run before the try block below, so a null argument throws to the caller
			// instead of becoming an error report.
			Contract.NotNull(allJobs, nameof(allJobs));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(userToken, nameof(userToken));
			Contract.NotNull(userRights, nameof(userRights));

			if (Sioux.IsProfile) Sioux.Profile($"EditPayAndUnblock({allJobs.Count}, ..., {userToken.Account}) called on device {queue.Id}: {string.Join(", ", allJobs.Select(x => x.JobId))}");

			// Job ids are split into local ids and a per-server dictionary of remote ids, each
			// keeping its finishing options.
			var localJobIds = new List<(string JobId, JobFinishingOptions Options)>(allJobs.Count);
			var remoteJobs = new Dictionary<string, List<(string JobId, JobFinishingOptions Options)>>();

			// Without a device session handler all three flags are false, and ManagePrintPayment
			// then charges nothing.
			var deviceSessionHandler = queue.DeviceSessionHandler;
			bool quotaEnabled = deviceSessionHandler?.QuotaEnabled ?? false;
			bool billingCodesEnabled = deviceSessionHandler?.BillingCodesEnabled ?? false;
			bool wesAccounting = deviceSessionHandler?.WesAccounting ?? false;

			foreach (var (jobId, options) in allJobs)
			{
				if (string.IsNullOrWhiteSpace(jobId))
					continue;

				var (serverId, localId, isLocal) = PullPrintManager.ParseJobId(jobId, this.Context);
				if (isLocal)
				{
					localJobIds.Add((localId, options));
				}
				else
				{
					if (!remoteJobs.TryGetValue(serverId, out var jobs))
					{
						jobs = new List<(string JobId, JobFinishingOptions Options)>();
						remoteJobs.Add(serverId, jobs);
					}
					jobs.Add((localId, options));
				}
			}

			// The projection is lazy: billing codes and finishing edits are written onto the jobs
			// only when the sequence is first enumerated, which happens at the ToList in the
			// ordering step below.
			var localJobsWithId = localJobIds.Select<(string JobId, JobFinishingOptions Options), Job>(t =>
			{
				// Unknown or non-Job ids map to null.
				var iJob = this.Context.GetJob(t.JobId) as Job;
				if (iJob == null)
				{
					return null;
				}

				// A billing code in the options replaces the job's code. PrefillReport later
				// overwrites it with the token's code when billing codes are enabled and the token
				// has one, so that code wins.
				if (!string.IsNullOrEmpty(t.Options?.BillingCode))
				{
					iJob.Code = t.Options.BillingCode;
				}

				// Edits are applied only when options were sent for this job and the queue allows
				// spool transformation; otherwise the job keeps its current ticket.
				if (t.Options != null && queue.IsSpoolTransformationEnabled)
				{
					// Read before the ticket is replaced below, so it reflects whether the job was
					// already forced to mono before this request.
					var transformColor = iJob.SpoolTransformationTicket.ColorMode == TargetColorMode.ForceMono;

					//update job   
					var (modifiedJobSpoolTransfoTicket, transformationCancellationReport) = iJob.SpoolTransformationTicket
							.MergeWesTicketResult(
								t.Options,
								applySuggestions,
								queue.FinishingEditor.Capabilities,
								iJob.Document,
								iJob.SpoolFormat,
								userToken.Code
							);

					//signal the job that the color transfo was cancell as one or more document has color content.
					if (transformationCancellationReport.ColorTransformation == FinishingModificationType.None && iJob.Document != null && transformColor)
					{
						iJob.Document.BlackForced = false;
					}

					//signal the job that the duplex transfo was cancell as one or more pages are duplex calls.
					if (transformationCancellationReport.DuplexTransformation == FinishingModificationType.None && iJob.Document != null)
					{
						// The duplex state after transformation is reset to the document's own
						// duplex value when the merge kept no duplex transformation.
						iJob.Document.PostTransfoDuplex = iJob.Document.Duplex;
					}

					// The merged ticket and the outcome of each transformation are stored on the
					// job, where DoPrintPayment later reads the ticket to price the job.
					iJob.SpoolTransformationTicket = modifiedJobSpoolTransfoTicket;
					iJob.ColorTransformation = transformationCancellationReport.ColorTransformation;
					iJob.DuplexTransformation = transformationCancellationReport.DuplexTransformation;
					iJob.CopiesTransformation = transformationCancellationReport.CopiesTransformation;
					iJob.CutPagesMonoCount = transformationCancellationReport.MonoPagesDeleted;
					iJob.CutPagesColorCount = transformationCancellationReport.ColorPagesDeleted;

					if (Sioux.IsDebug) Sioux.Debug($"Queue[{queue.Id}] Will process unblock with the following edits : {transformationCancellationReport.ToString()}");
				}

				return iJob;
			});

			var localJobsToProcess = localJobsWithId.Where(kvp => kvp?.Key != null);

			// Only a leading minus in sortKey matters: "-DATE" orders jobs newest first, while
			// null, "DATE" or any other key orders them oldest first. This order sets both the
			// unblock sequence and the order in which the per-job payment breakdown consumes
			// account balances.
			localJobsToProcess = (sortKey?.StartsWith("-", StringComparison.Ordinal) ?? false)
				? localJobsToProcess.OrderByDescending(static j => j.Date).ToList()
				: localJobsToProcess.OrderBy(static j => j.Date).ToList();

			// When the user lacks the color right on a color queue, only jobs that are not color
			// for this queue, or that are forced to mono, are kept. The others are dropped without
			// appearing in the report. ignoreColorRights skips this filter.
			if (!ignoreColorRights && !userRights.HasRight(Rights.Color, false) && queue.IsColorCapable)
			{
				localJobsToProcess = localJobsToProcess.Where(j => !j.GetIsColor(queue) || j.SpoolTransformationTicket?.ColorMode == TargetColorMode.ForceMono);
			}

			// A missing shadow device is accepted only for virtual queues and proxy queues; the
			// throw is outside the try block, so it reaches the caller.
			var shadow = queue.Shadow;
			if (shadow == null && queue.Type != QueueType.Virtual && queue is not Watchdoc.Ticketing.ProxyQueue)
			{
				throw new InvalidOperationException("Cannot unblock jobs on this queue because there is no Shadow device available");
			}

			try
			{
				// Payment happens once for the whole batch before any job is unblocked; on failure
				// the payment report is returned and no local or remote job is released.
				if(!ManagePrintPayment(
					queue,
					userToken,
					localJobsToProcess,
					null,
					quotaEnabled,
					wesAccounting,
					deviceSessionHandler?.IzlyExtraAmount,
					deviceSessionHandler?.IzlySupportCode,
					deviceSessionHandler?.IzlySamDevice,
					out UnblockingReport report,
					out IPaymentTransaction transaction,
					out List<Job> theJobs
					))
				{
					return report;
				}
				// On success ManagePrintPayment leaves report null, so a fresh report is built,
				// sized for the materialised job list.
				report = new UnblockingReport
				{
					UnblockedJobFullIds = new List<string>(theJobs.Count),
				};

				var idsMatch = new Dictionary<string, string>(theJobs.Count);
				foreach (var job in theJobs)
				{
					// Counts the job and adds its price to the report before the unblock, so the
					// price total includes jobs whose unblock then fails.
					PrefillReport(queue, job, report, transaction, userToken, billingCodesEnabled);

					// The original id and title are captured before unblocking, because the result
					// may carry a different job.
					var origin = (job.GlobalId, job.Title);

					// The spool-status and subscription-deletion callbacks are handed to the
					// unblock call; cancellation comes from ct.
					var result = await job.Unblock(true, true, queue, ct, StoreLatestSpoolStatus, DeleteSubscription);
					if (result.ResultJob != null)
					{
						FillResult(queue, result.ResultJob, origin, report);
					}
					else
					{
						// A failed job does not stop the loop: its id accumulates in FailedJobIds,
						// while ErrorCode and ErrorMessage hold the last failure.
						report.HasErrors = true;
						report.ErrorCode = "job_unblock_failed";
						report.ErrorMessage = result.ErrorCode;
						report.FailedJobIds.Add(origin.GlobalId);
					}

					// Maps the local job id to the spooler id it received, so callers can follow
					// the job in the spooler; the subscription is passed to SubscribeJobStatus
					// only when one exists.
					if (!string.IsNullOrEmpty(result.SpoolerId))
					{
						idsMatch.Add(job.JobId, result.SpoolerId);
						if (result.Subscription != null)
						{
							this.SubscribeJobStatus(result.SpoolerId, result.Subscription);
						}
					}
				}

				report.JobIdMatching = idsMatch;

				// remote print
				if (remoteJobs.Count > 0)
				{
					// Remote jobs are handled only after every local job, and their report is
					// merged into the local one.
					var remoteReport = await RemoteEditPayAndUnblock(queue, userToken, remoteJobs, applySuggestions, culture, ct, ignoreColorRights).ConfigureAwait(false);
					report = report.MergeWith(remoteReport);
				}

				return report;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error($"Failed to pay and unblock {allJobs.Count:N0} job(s) for user {userToken?.Account ?? "???"} on device '{queue.Id}'", e);
				return new UnblockingReport { HasErrors = true, ErrorCode = "internal_error", ErrorMessage = e.Message };
			}
		}

		#region Previews...

		/// <summary>Returns an image preview of one of the pages of a job</summary>
		/// <param name="queue">Queue where the job is being printed</param>
		/// <param name="userToken">Token of the logged in user</param>
		/// <param name="rawJobId">Global id of the job (will be parsed into: server id and job local id)</param>
		/// <param name="jobKey">Key of the job</param>
		/// <param name="page">Index of the page to preview (0-based)</param>
		/// <param name="w">Target image width (optional, zero if not needed)</param>
		/// <param name="h">Target image height (optional, zero if not needed)</param>
		/// <param name="ct">Cancellation token for this operation</param>
		/// <param name="mimeType">Target mime type of the image ("image/png", "image/jpeg" or "image/bmp")</param>
		/// <param name="quality">Preview quality ("LOW", "DEFAULT" or "HIGH")</param>
		/// <param name="purpose">Preview purpose ("LARGE" or "THUMB")</param>
		/// <param name="culture">Culture of this operation</param>
		/// <returns>Image with the preview of this page from the job</returns>
		public Task<DspResult> Preview(JobQueue queue, Token userToken, string rawJobId, string jobKey, int page, string culture, CancellationToken ct,
			string mimeType = null, string quality = null, string purpose = null, int w = 0, int h = 0, string orientation = null, string filters = null)
		{
			// Contracts run before the job is located, so a missing id or key throws rather than
			// producing an HTTP error result.
			Contract.NotNullOrEmpty(rawJobId, nameof(rawJobId));
			Contract.NotNullOrEmpty(jobKey, nameof(jobKey));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(userToken, nameof(userToken));

			(string serverId, string jobId, bool isLocal) = ParseJobId(rawJobId, this.Context);

			// A remote job's preview is produced entirely by its owning server; none of the local
			// checks below apply to it.
			if (!isLocal)
			{ // job is remote on another machine
				return RemoteJobPreview(queue, userToken, serverId, jobId, jobKey, page, culture, ct, mimeType, quality, purpose, w, h, orientation, filters);
			}

			var job = this.Context.GetJob(jobId) as Job;
			if (job == null)
			{
				// An unknown local id throws, where a bad key or page returns an HTTP result
				// instead.
				throw new JobNotFoundException(rawJobId);
			}

			if (!string.IsNullOrEmpty(filters))
			{ // prevent preview of color jobs if queue is not color capable
				// Runs only when the caller already sent filters, and either the queue is mono or
				// the job is not color. Example: "sharpen," becomes "sharpen;grayscale", and
				// "gray" becomes "gray;grayscale"; a list already containing "grayscale" is left
				// alone.
				if (!queue.IsColorCapable || !job.IsColor)
				{
					if (filters.EndsWith(",", StringComparison.Ordinal))
					{
						filters = filters.Substring(0, filters.Length - 1);
					}

					if (!filters.Contains("grayscale") || !filters.Contains("gray"))
					{
						filters += ";grayscale";
					}
				}
			}

			if (string.IsNullOrEmpty(jobKey))
			{
				return Task.FromResult<DspResult>(new DspExceptionResult(new ArgumentException("Missing job key", nameof(jobKey)), DspExceptionResult.ErrorFormat.Json, HttpStatusCode.BadRequest, "Missing parameter"));
			}

			// The key comparison is ordinal, and a mismatch answers 403 without rendering
			// anything.
			if (job.Key != jobKey)
			{
				return Task.FromResult<DspResult>(new DspHttpResult(HttpStatusCode.Forbidden, "Invalid job key"));
			}

			// Pages are zero-based: a 5-page job accepts 0 to 4, and page 5 returns 400.
			if (page < 0 || page >= job.LogicalPages)
			{
				return Task.FromResult<DspResult>(new DspExceptionResult(new ArgumentException("Invalid page number", nameof(page)), DspExceptionResult.ErrorFormat.Json, HttpStatusCode.BadRequest, "Invalid parameter"));
			}

			// A missing preview cache throws rather than returning an error result.
			if (this.Context.PreviewCache == null)
			{
				throw new InvalidOperationException($"Queue[{queue.Id}] cannot generate previews, previewCache is not available...");
			}

			PreviewParams pParams;
			// Only a purpose of "thumb", in any case, selects thumbnail parameters; null and every
			// other value select large-preview parameters.
			if (string.Compare(purpose, "thumb", StringComparison.OrdinalIgnoreCase) != 0)
			{
				pParams = this.Context.PreviewCache.LargeParams(job.IsLandscape);
			}
			else
			{
				pParams = this.Context.PreviewCache.ThumbnailParams(job.IsLandscape);
			}

			pParams.Page = page;

			// A requested size is fitted to the page's aspect ratio. When the requested
			// orientation differs from the job's, width and height are swapped and a rotation
			// filter is added. Example: a landscape job asked for 200x300 "portrait" is sized as
			// 300x200 with the "portrait" filter.
			if (w != 0 || h != 0)
			{
				if (job.IsLandscape && string.Equals(orientation, "portrait", StringComparison.OrdinalIgnoreCase))
				{
					//Invert width with height
					pParams.SetSizeKeepRatio(h, w, job.PageFormat.Width, job.PageFormat.Height);

					// we should explicitly ask for a rotate on the server side as ipp doesn't provide proper infos on rotation.
					pParams.AddFilters("portrait");
				}
				else if (!job.IsLandscape && string.Equals(orientation, "landscape", StringComparison.OrdinalIgnoreCase))
				{
					pParams.SetSizeKeepRatio(h, w, job.PageFormat.Width, job.PageFormat.Height);

					// we should explicitly ask for a rotate on the server side as ipp doesn't provide proper infos on rotation.
					pParams.AddFilters("landscape");
				}
				else
				{
					pParams.SetSizeKeepRatio(w, h, job.PageFormat.Width, job.PageFormat.Height);
				}
			}
			else if (job.IsLandscape)
			{
				pParams.Rotate();
			}

			if (!string.IsNullOrEmpty(quality))
			{
				pParams.Quality = PreviewCache.ConvertQuality(quality);
			}

			if (!string.IsNullOrEmpty(filters))
			{
				pParams.AddFilters(filters);
			}

			Image img = null;
			ImageFormat format;
			DspResult dspResult;
			try
			{
				// Rendered outside the switch on mimeType, so an unsupported type is detected only
				// after rendering; the finally block still disposes the rendered image.
				img = job.Preview(pParams);

				if (img == null)
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + queue.Id + "] request for preview for Job[" + job.JobId + "] returned null, returning NoPreviewAvailable.");
					return Task.FromResult<DspResult>(new DspHttpResult(HttpStatusCode.BadRequest, "No preview available"));
				}

				// Filters run after rendering, on the rendered image, and may return a different
				// image instance that replaces img.
				if (pParams.HasFilters)
				{
					img = pParams.ProcessFilters(img, job);
				}

				// BMP and raw output need 24-bit RGB pixels; for raw output format stays null, and
				// the pixel buffer is returned as is without an image encoder.
				var is32 = false;
				switch (mimeType)
				{
					case "image/jpeg":
						format = ImageFormat.Jpeg;
						break;
					case "image/png":
						format = ImageFormat.Png;
						break;
					case "image/bmp":
						format = ImageFormat.Bmp;
						is32 = true;
						break;
					case "image/gif":
						format = ImageFormat.Gif;
						break;
					case "application/octet-stream":
						format = null;
						is32 = true;
						break;
					default:
						return Task.FromResult<DspResult>(new DspHttpResult(HttpStatusCode.UnsupportedMediaType, "Only application/octet-stream, image/png, image/jpeg and image/bmp are supported"));
				}

				if (is32 && img.PixelFormat != PixelFormat.Format24bppRgb)
				{
					// The converted image replaces img and the original is disposed at once, so
					// the finally block only has the last image left to dispose.
					var old = img;
					img = PreviewImageFilter.ConvertToRgb24(old);
					old.Dispose();
				}

				if (format != null)
				{
					dspResult = DspResult.AsBinary(PreviewParams.EncodeImage(img, format), mimeType);
				}
				else
				{
					var buffer = PreviewImageFilter.ConvertImageToRaw24(img, false);
					dspResult = DspResult.AsBinary(buffer, mimeType);
				}
			}
			finally
			{
				// Runs on every exit from the try block, including the early returns for a null
				// preview and an unsupported type.
				img?.Dispose();
			}

			return Task.FromResult(dspResult);
		}

		#endregion

		/// <summary>
		/// Decides whether a batch must be paid and runs the payment. Only a quota-enabled device
		/// without WES accounting charges; otherwise the result is success with a null report and a
		/// null transaction. On failure it returns false with a payment_error report carrying the
		/// transaction and error code.
		/// </summary>
		internal bool ManagePrintPayment(
			JobQueue queue,
			Token userToken,
			IEnumerable<Job> jobs,
			string userAgent,
			bool quotaEnabled,
			bool wesAccounting,
			int? izlyExtraAmount,
			int? izlySupportCode,
			int? izlySamDevice,
			out UnblockingReport report,
			out IPaymentTransaction transaction,
			out List<Job> theJobs
			)
		{
			Contract.NotNull(userToken, nameof(userToken));
			Contract.NotNull(queue, nameof(queue));
			transaction = null;
			// The job sequence is materialised once, so lazy filters upstream run a single time;
			// callers then iterate theJobs rather than the original sequence.
			theJobs = jobs as List<Job> ?? jobs.ToList();
			var result = TransactionErrorCode.Success;

			if (quotaEnabled && !wesAccounting)
			{
				result = DoPrintPayment(queue, theJobs, userToken, userAgent, izlyExtraAmount, izlySupportCode, izlySamDevice, out transaction);
			}

			if (result == TransactionErrorCode.Success)
			{
				report = null;
				return true;
			}

			if (Sioux.IsError) Sioux.Error("Failed to unblock jobs for user " + (userToken.Account ?? "???") + " on queue '" + queue.Id + "' : transaction failed");
			report = new UnblockingReport
			{
				HasErrors = true,
				ErrorCode = "payment_error",
				ErrorMessage = $"Payment failed with code {result}",
				PaymentTransaction = transaction,
				PaymentResult = result
			};

			return false;
		}

		/// <summary>
		/// Prices every job, including overrides from its transformation ticket, and debits the sum
		/// in one operation on the user's quota account. When the quota uses a format breakdown
		/// table, it then splits the debit per job. Finally it records statistics transactions.
		/// Prices at or below zero in total need no debit and return success.
		/// </summary>
		public TransactionErrorCode DoPrintPayment(JobQueue queue, List<Job> jobs, Token token, string userAgent, int? izlyExtraAmount, int? izlySupportCode, int? izlySamDevice, out IPaymentTransaction transaction)
		{
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(jobs, nameof(jobs));
			Contract.NotNull(token, nameof(token));
			var userToken = token;
			transaction = null;

			var prices = jobs
				.Select(job =>
				{
					// Left null when the ticket forces nothing, so Cost is called with no override
					// for that property.
					bool? isColor = null, isDuplex = null;
					int? nbCopies = null;

					// Read inside the projection, so the configuration is read once per job.
					var (forceEditionCheck, jsonConfigFinising) = queue.ReadSpoolTransformationEnforceConfig();

					if (job.SpoolTransformationTicket.HasTransformation(
							job.SpoolFormat,
							job.Document,
							job.Token,
							job.JobConfiguration,
							queue.FinishingEditor.Capabilities,
							forceEditionCheck,
							jsonConfigFinising)
						)
					{
						isColor = job.SpoolTransformationTicket.ColorMode == TargetColorMode.ForceMono;

						// ForceDuplex maps to true, ForceSimplex to false, and any other duplex
						// mode leaves isDuplex null.
						if (job.SpoolTransformationTicket.DuplexMode == DuplexMode.ForceDuplex)
						{
							isDuplex = true;
						}
						else if (job.SpoolTransformationTicket.DuplexMode == DuplexMode.ForceSimplex)
						{
							isDuplex = false;
						}

						if (job.SpoolTransformationTicket.CopiesMode.Mode == NbCopiesMode.ForceNbCopies)
						{
							nbCopies = job.SpoolTransformationTicket.CopiesMode.NbCopies;
						}

					}

					var cost = job.Cost(userToken, queue, isColor, isDuplex, nbCopies);

					// A negative price is clamped to zero, so a job cannot credit the account or
					// lower the batch total.
					if (cost < 0)
					{
						cost = 0;
					}

					return cost;
				})
				.ToList();

			// Example: prices 1.2, 0 and 0.8 make a total of 2.0, debited in one operation; the
			// prices list is kept for the per-job breakdown below.
			var totalPrice = prices.Sum();

			if (totalPrice <= 0)
			{
				// Nothing to pay
				return TransactionErrorCode.Success;
			}

			// A one-page placeholder job stands for the batch when choosing the quota account and
			// provides the pre-authorization key to cancel.
			var doubleJob = new ExternalJob(queue, HALLogEntry.OnePageJob(false, false, "A4", "unknown"), userToken);
			var pmv = GetUserPMV(queue, doubleJob, userToken, totalPrice);
			// An unready bank is only logged; the method still looks up the account and attempts
			// the debit.
			if (!Context.Bank.IsReady && Sioux.IsWarning)
			{
				Sioux.Warning($"Could not debit {totalPrice} units  ({userToken.Account}) because the quota database seems down!");
			}

			if (pmv == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Quota not found for user " + userToken.Account);
				return TransactionErrorCode.PMV_NOT_FOUND;
			}

			// Balances are captured before the debit so the statistics below can record both the
			// before and after values.
			var amoutOfMoneyBeforePayment = pmv.Value;

			// For a two-account quota each sub-account's balance is captured separately, so the
			// amount taken from each can be found by difference afterwards.
			var doubleAccount = pmv as DoublePmv;
			double totalMoneyB = 0, totalPaperB = 0;
			if (doubleAccount != null)
			{
				totalMoneyB = doubleAccount.First.Value;
				totalPaperB = doubleAccount.Second.Value;
			}


			// removing old pre
			try
			{
				// A failure to cancel the earlier pre-authorization is logged and does not stop
				// the debit.
				pmv.AbortPreAuthorization(doubleJob.PreAuthorizationKey);
			}
			catch (Exception ex)
			{
				Sioux.Error("Failed to remove the pre-authorization while unblock jobs for " + token, ex);
			}


			//performing debit
			try
			{
				var result = pmv.DebitWithResult(totalPrice, false, izlyExtraAmount, izlySupportCode, izlySamDevice);
				// A refused debit is audited, reported to the queue against the first job, and
				// returned as the debit's own error code; transaction stays null.
				if (result.ErrorCode != TransactionErrorCode.Success)
				{
					if (Sioux.IsAudit) Sioux.Audit(string.Format("Debit of {0}u failed for user '{1}': {2}", totalPrice, userToken.Account, result.ErrorCode), true);

					var firstJob = jobs.Count > 0 ? jobs[0] : null;
					if (firstJob != null)
						queue.OnPaymentError(firstJob, userToken, pmv, TransactionErrorCode.PAYMENT_INITIATED);
					return result.ErrorCode;
				}

				if (Context.Quotas.UseFormatBreakdownTable)
				{
					// With a single job, the whole debit result is passed to the breakdown as is.
					if (jobs.Count == 1)
					{ // only one job, easy.

						if (Sioux.IsProfile) Sioux.Profile("Will perform FormatBreakdownTable for user: '" + token.FullName + "[" + token.Account + "]' for job: '" + jobs[0].FullName + "[" + jobs[0].JobId + "]");

						try
						{
							DoublePmv.DoBreakdown(result, jobs[0], userToken, queue, true);
						}
						catch (Exception e)
						{
							if (Sioux.IsError) Sioux.Error("Fail to perform format breakdown for user: '" + userToken.FullName + "[" + userToken.Account + "]' for job: '" + jobs[0].FullName + "[" + jobs[0].JobId + "]'.", e);
						}
					}
					else
					{ // many jobs... a lot harder!

						// With several jobs, the amounts taken from each source are handed out to
						// the jobs in list order, first from the first sub-account, then the
						// second, then the third fixed-code source. Each job gets its own partial
						// transaction for the breakdown.
						try
						{
							var i = 0;


							// Each flag tells whether the debit took anything from that source;
							// the matching remaining value starts as the amount that source paid.
							var paymentB = result.PmvAmountList.Any((x) => x.Item1 == doubleAccount.First.Code);

							var paymentF = result.PmvAmountList.Any((x) => x.Item1 == doubleAccount.Second.Code);

							var payment = result.PmvAmountList.Any((x) => x.Item1 == "Izly");

							//budget+remaining=total cost

							var remainingB = paymentB ? (result.PmvAmountList.FirstOrDefault((x) => x.Item1 == doubleAccount.First.Code)?.Item2 ?? 0) : 0;
							var remainingF = paymentF ? (result.PmvAmountList.FirstOrDefault((x) => x.Item1 == doubleAccount.Second.Code)?.Item2 ?? 0) : 0;
							var remaining_izly = payment ? (result.PmvAmountList.FirstOrDefault((x) => x.Item1 == "Izly")?.Item2 ?? 0) : 0;

							foreach (var it in jobs)
							{
								// i runs in step with the job list, so each job gets the price
								// computed for it above.
								it.UnblockCost = prices[i];

								var tmpTransaction = new Renvolia.Payment.Pmv.TransactionResult() { ErrorCode = TransactionErrorCode.Success };

								var tmpRemaining = it.UnblockCost;

								//On regarde si il reste de l'argent sur B et si la transaction actuelle est superieur a ce qui reste dans B=> on debit la totalité de la transaction dans B
								if (paymentB && remainingB > 0)
								{
									if (remainingB >= tmpRemaining)
									{


										// Rounding to two decimals after each subtraction keeps
										// floating-point drift from leaving tiny balances that
										// would count as money left.
										remainingB = Math.Round(remainingB - tmpRemaining, 2);

										tmpTransaction.PmvAmountList.Add(new Tuple<string, double>(doubleAccount.First.Code, tmpRemaining));

										tmpRemaining = 0;
									}
									else
									{
										//si il reste de l'argent dans B on prient tout ce qui reste de la transaction et on passe a F ou Izly

										if (remainingB > 0)
										{
											tmpTransaction.PmvAmountList.Add(new Tuple<string, double>(doubleAccount.First.Code, remainingB));
											tmpRemaining = Math.Round(tmpRemaining - remainingB, 2);
											remainingB = 0;
										}

										//On essaye de payer avec F
										if (paymentF && tmpRemaining > 0)
										{
											if (remainingF >= tmpRemaining)
											{
												remainingF = Math.Round(remainingF - tmpRemaining, 2);
												tmpTransaction.PmvAmountList.Add(new Tuple<string, double>(doubleAccount.Second.Code, tmpRemaining));
												tmpRemaining = 0;
											}
											else if (remainingF > 0)
											{
												tmpTransaction.PmvAmountList.Add(new Tuple<string, double>(doubleAccount.Second.Code, remainingF));
												tmpRemaining = Math.Round(tmpRemaining - remainingF, 2);
												remainingF = 0;
											}
										}

										//On essaye de payer avec izly
										if (payment && tmpRemaining > 0)
										{
											if (remaining_izly >= tmpRemaining)
											{
												remaining_izly -= tmpRemaining;
												tmpTransaction.PmvAmountList.Add(new Tuple<string, double>("Izly", tmpRemaining));
												tmpRemaining = 0;
											}
											else if (remaining_izly > 0)
											{
												tmpTransaction.PmvAmountList.Add(new Tuple<string, double>("Izly", (tmpRemaining - remaining_izly)));
												remaining_izly = Math.Round(remaining_izly - tmpRemaining, 2);
												tmpRemaining = 0;
											}
										}
									}
								}
								//Si la partie B a été directement souscrite et que le tmpRemainingest encore = au prix du job 
								//On essaye directement de payer avec F
								if ((!paymentB || remainingB == 0) && paymentF && remainingF > 0 && tmpRemaining > 0)
								{
									if (remainingF >= tmpRemaining)
									{
										remainingF = Math.Round(remainingF - tmpRemaining, 2);
										tmpTransaction.PmvAmountList.Add(new Tuple<string, double>(doubleAccount.Second.Code, tmpRemaining));
										tmpRemaining = 0;
									}
									else
									{
										if (remainingF > 0)
										{
											tmpRemaining = Math.Round(tmpRemaining - remainingF, 2);
											tmpTransaction.PmvAmountList.Add(new Tuple<string, double>(doubleAccount.Second.Code, remainingF));
											remainingF = 0;
										}
										//On essaye de payer avec izly s'il est activé et si il reste de l'argent 
										if (payment && tmpRemaining > 0)
										{
											if (remaining_izly >= tmpRemaining)
											{
												remaining_izly = Math.Round(remaining_izly - tmpRemaining, 2);
												tmpTransaction.PmvAmountList.Add(new Tuple<string, double>("Izly", tmpRemaining));
												tmpRemaining = 0;
											}
											else if (remaining_izly > 0)
											{
												tmpTransaction.PmvAmountList.Add(new Tuple<string, double>("Izly", (tmpRemaining - remaining_izly)));
												remaining_izly = Math.Round(remaining_izly - tmpRemaining, 2);
											}
										}
									}
								}
								//On essaye directement de payer avec izly
								if (((!paymentB || remainingB == 0) && (!paymentF || remainingF == 0)) && payment && tmpRemaining > 0)
								{
									tmpTransaction.PmvAmountList.Add(new Tuple<string, double>("Izly", tmpRemaining));
									remaining_izly = Math.Round(remaining_izly - tmpRemaining, 2);
									tmpRemaining = 0;
								}

								// A price that could not be fully assigned is logged, and the
								// partial split is still recorded for this job.
								if (tmpRemaining > 0)
								{
									if (Sioux.IsError) Sioux.Error("Error while computing format breakdown cost per document");
									if (Debugger.IsAttached)
										Debugger.Break();
								}

								if (Context.Quotas.UseFormatBreakdownTable)
								{
									if (Sioux.IsProfile) Sioux.Profile("Will perform FormatBreakdownTable for user: '" + token.FullName + "[" + token.Account + "]' for job: '" + it.FullName + "[" + it.JobId + "]");

									DoublePmv.DoBreakdown(tmpTransaction, it, userToken, queue, true);
								}
								i++;

							}
						}
						catch (Exception e)
						{
							if (Sioux.IsError) Sioux.Error("Fail to perform format breakdown for user: '" + userToken.FullName + "[" + userToken.Account + "]' for job: '" + jobs[0].FullName + "[" + jobs[0].JobId + "]'.", e);
						}


					}
				}

			}
			catch (Exception ex) when (!ex.IsFatalError())
			{

				if (Sioux.IsError) Sioux.Error($"An error occured while trying to debit {totalPrice}u for user: '{userToken.Account}' on PMV: '{pmv.Name}'[C:{pmv.Code}|R:{pmv.Rule}]. Error is: {ex.Message}");

				var firstJob = jobs.Count > 0 ? jobs[0] : null;
				if (firstJob != null)
					queue.OnPaymentError(firstJob, userToken, pmv, TransactionErrorCode.PAYMENT_INITIATED);
				return TransactionErrorCode.PMV_NOT_FOUND;
			}

			//on enregistre la transaction actuelle dans la table de statistiques
			try
			{
				// A single account records one transaction for the full price, with the balance
				// before and after.
				if (doubleAccount == null)
				{
					transaction = this.Context.Statistics.TransactionPerform(userToken, "PMV" + pmv.Code, userToken.Domain + "\\" + userToken.Name, totalPrice,
						amoutOfMoneyBeforePayment, pmv.Value, "PRINTING", TransactionOperationCode.Payment, ip: userToken.IP, userAgent: userAgent);
				}
				else
				{
					// For a two-account quota one transaction is recorded per sub-account whose
					// balance changed, using the captured before value. Example: 10 to 8.5 records
					// 1.5. When both changed, transaction ends up holding the second one.
					if (Math.Abs(totalMoneyB - doubleAccount.First.Value) > double.Epsilon)
					{
						transaction = this.Context.Statistics.TransactionPerform(userToken, "PMV" + doubleAccount.First.Code, userToken.Domain + "\\" + userToken.Name, totalMoneyB - doubleAccount.First.Value,
						totalMoneyB, doubleAccount.First.Value, "PRINTING", TransactionOperationCode.Payment, ip: userToken.IP, userAgent: userAgent);
					}

					if (totalPaperB > doubleAccount.Second.Value)
					{
						transaction = this.Context.Statistics.TransactionPerform(userToken, "PMV" + doubleAccount.Second.Code, userToken.Domain + "\\" + userToken.Name, totalPaperB - doubleAccount.Second.Value,
						totalPaperB, doubleAccount.Second.Value, "PRINTING", TransactionOperationCode.Payment, ip: userToken.IP, userAgent: userAgent);
					}

				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error("Failed to register the payment transaction while unblock jobs for " + userToken, ex);
			}

			return TransactionErrorCode.Success;
		}


		/// <summary>
		/// Chooses the quota account to debit. When exactly two codes apply, it builds a combined
		/// two-account quota. Otherwise it takes the first code able to cover minimum and gets or
		/// creates that user account. It returns null when no code applies or none is usable.
		/// </summary>
		public IPmvAccount GetUserPMV(JobQueue queue, ExternalJob jobType, Token token, double minimum)
		{
			Contract.NotNull(jobType, nameof(jobType));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(queue, nameof(queue));

			if (!queue.SelectPmvCode(token, jobType, out var codes))
			{
				if (Sioux.IsWarning) Sioux.Warning("No pmv found for " + jobType.Type + " jobs on queue " + queue.Id + " for user " + token.Account);
				return null;
			}

			if (Sioux.IsProfile) Sioux.Profile("Found " + (codes?.Count ?? 0) + " usable pmvs for user " + token.Account + " : " + (codes == null ? "no pmv" : codes.Aggregate(string.Empty, (current, code) => current + code.Id + ",")));

			if (codes != null && codes.Count == 2)
			{
				// Locks are keyed by the upper-cased account name, so "jdoe" and "JDOE" share one
				// lock while their accounts are created or looked up.
				lock (Context.PmvUserLocks[token.Account.ToUpperInvariant()])
				{
					//debug
					if (Sioux.IsDebug) Sioux.Debug("Using double quota mode with PMV" + codes[0].Id + " and PMV" + codes[1].Id + " for user " + token.Name);

					lock (Context.PmvUserLocks[token.Account.ToUpperInvariant()])
					{
						return Context.Quotas.CreateDoublePmv(token, codes[0], codes[1]);
					}
				}
			}
			// minimum is the batch total, so the first code able to cover it is chosen.
			var code = queue.GetFirstUsablePmvCode(token, codes, minimum);

			if (code == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("No usable quota found for " + jobType.Type + " jobs on queue " + queue.Id + " for user " + token.Account);
				return null;
			}

			if (Sioux.IsProfile) Sioux.Profile("Using PMV " + code.Name + "(" + code.Id + ") for user " + token.Account);

			IPmvAccount pmv;
			// Lookup and creation happen under the same per-user lock, so two concurrent requests
			// for one user do not both create the account.
			lock (Context.PmvUserLocks[token.Account.ToUpperInvariant()])
			{
				pmv = Context.Quotas.GetUserAccount(token, code.Id);
				if (pmv == null)
				{
					if (Sioux.IsProfile) Sioux.Profile("PMV " + code.Name + "(" + code.Id + ") NOT FOUND for user " + token.Account + ". Trying to create it.");
					pmv = Context.Quotas.CreateUserAccount(token, code);
				}
			}

			return pmv;
		}

		/// <summary>
		/// Adds one job to the totals of a local unblock report. When billing codes are enabled it
		/// replaces the job's code with the token's non-empty code. A positive price is stored as
		/// the job's unblock cost and added to TotalPrice; zero or negative leaves both untouched.
		/// A transaction, if any, is attached to the job and the report.
		/// </summary>
		internal void PrefillReport(JobQueue queue, Job job, UnblockingReport report, IPaymentTransaction transaction, Token userToken, bool billingCodesEnabled)
		{
			Contract.NotNull(userToken, nameof(userToken));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(job, nameof(job));

			report.TotalJobsCount++;

			if (!String.IsNullOrEmpty(userToken.Code) & billingCodesEnabled)
			{
				job.Code = userToken.Code;
			}

			// Priced with the job's current settings and no ticket overrides, unlike
			// DoPrintPayment.
			var cost = job.Cost(userToken, queue);
			if (cost > 0)
			{
				job.UnblockCost = cost;
				report.TotalPrice += cost;
			}

			if (transaction != null)
			{
				job.SetPaymentTransaction(transaction);
				report.PaymentTransaction = transaction;
			}
		}

		internal void FillResult(JobQueue queue, Job resultJob, (string Id, string Title) originalJob, UnblockingReport report)
		{
			Contract.NotNull(queue, nameof(queue));

			// Pages count each copy: 4 logical pages with 3 copies add 12 pages.
			var pageCount = resultJob.LogicalPages * resultJob.Copies;
			// The cost comes from the queue's computation on the resulting job, not from the
			// unblock price.
			var cost = queue.ComputeRealCost(resultJob);

			report.TotalCost += cost;
			report.TotalPages += pageCount;

			report.UnblockedJobIds.Add(originalJob.Id);
			report.UnblockedPages += pageCount;
			report.UnblockedCost += cost;

			var jobIdWithSeverId = originalJob.Id.Contains(':') ? originalJob.Id : resultJob.ServerId + ':' + originalJob.Id; // $patch: remote job serverId are only kept in the "jobId" field!
			report.UnblockedJobFullIds.Add(jobIdWithSeverId);
		}

		#endregion

		#region Remote...

		/// <summary>
		/// Fetches the user's jobs from remote servers, optionally limited to the given sources.
		/// Cluster job tickets narrow the servers asked; if the ticket query fails, every
		/// participating server is asked instead. It returns (null, null) when no server is left to
		/// ask.
		/// </summary>
		public async Task<(List<Job> Jobs, List<Job> NotCompatible)> GetRemoteJobs(JobQueue queue, Token token, List<string> remoteSources, string culture, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(queue, nameof(queue));

			ct.ThrowIfCancellationRequested();

			ISet<string> candidates = null;

			if (Context.ClusterManager.IsEnabled && Context.ClusterManager.JobTicketManager != null)
			{
				// We will first check the JobTicketManager to find out if there are any jobs for this user on remote servers
				// => if no, then we can skip the distributed queries entirely

				try
				{
					var servers = await Context.ClusterManager.JobTicketManager.GetServersForUser(token.Account, ct);
					// An empty ticket list ends the call without any HTTP request.
					if (servers.Length == 0)
					{
						return (null, null);
					}

					candidates = new HashSet<string>(servers, StringComparer.Ordinal);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error($"Failed to query the JobTicket Manager to filter the list of candidate servers for user '{token.Account}', and instead we will fall back to querying ALL servers: [{e.GetType().Name}] {e.Message}");
				}
			}

			var srvs = GetParticipatingServers(candidates);

			if (srvs.Length == 0)
			{
				return (null, null);
			}

			var (remoteJobs, remoteNotCompatible) = await this.GetRemoteJobsFromServers(queue, token, remoteSources, srvs, culture, ct, requestTimeoutSecs, cnxTimeoutSecs).ConfigureAwait(false);

			return (remoteJobs, remoteNotCompatible);
		}

		/// <summary>
		/// Asks every remote server holding the user's jobs to print everything from the given
		/// sources on this queue, and merges their reports. An empty report means no server had
		/// anything to do.
		/// </summary>
		public async Task<UnblockingReport> RemotePrintAll(JobQueue queue, Token userToken, List<string> remoteSources, string culture, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(remoteSources, nameof(remoteSources));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(userToken, nameof(userToken));

			ct.ThrowIfCancellationRequested();

			ISet<string> candidates = null;

			if (Context.ClusterManager.IsEnabled && Context.ClusterManager.JobTicketManager != null)
			{
				// We will first check the JobTicketManager to find out if there are any jobs for this user on remote servers
				// => if no, then we can skip the distributed queries entirely

				try
				{
					var servers = await Context.ClusterManager.JobTicketManager.GetServersForUser(userToken.Account, ct);
					// Unlike GetRemoteJobs, a null answer from the ticket manager is also treated
					// as no remote jobs.
					if (servers == null || servers.Length == 0)
					{
						return new UnblockingReport();
					}

					candidates = new HashSet<string>(servers, StringComparer.Ordinal);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error("Failed to query the JobTicket Manager to filter the list of candidate servers for user '" + userToken.Account + "' will fallback by attempting to unblock on every servers that match sources");
				}
			}


			// Cluster membership is checked only after the ticket query, so a non-member server
			// may still have queried tickets before throwing.
			if (!(queue.Server is MemberServer))
			{
				if (Sioux.IsError) Sioux.Error("Cannot send remote Print command to anybody because this server is not a member of a cluster...");
				throw new InvalidOperationException("Cannot print remote job if current server not member of a cluster...");
			}

			var srvs = GetParticipatingServers(candidates);

			if (srvs.Length == 0)
			{
				return new UnblockingReport();
			}

			// Commands go to all servers in parallel, and the method waits for every reply.
			var reports = await Task.WhenAll(
				srvs.Select(srv => this.SendPrintAllCommand(queue, userToken, srv, remoteSources, culture, ct, requestTimeoutSecs, cnxTimeoutSecs))
			).ConfigureAwait(false);

			UnblockingReport report = null;
			foreach (var r in reports)
			{
				// The first non-null report becomes the base and each later one is merged into it.
				if (r != null)
				{
					if (report == null)
						report = r;
					else
						report = report.MergeWith(r);
				}
			}
			return report ?? new UnblockingReport();
		}

		/// <summary>
		/// Queries every given server in parallel and flattens the results. Per-server failures
		/// appear as null lists and are dropped, so both returned lists are never null and errors
		/// are not surfaced.
		/// </summary>
		public async Task<(List<Job> Jobs, List<Job> NotCompatible)> GetRemoteJobsFromServers(JobQueue queue, Token token, List<string> remoteSources, IServerView[] srvs, string culture, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(srvs, nameof(srvs));

			var tasks = srvs.Select(srv => this.GetRemoteJobsFromServer(queue, token, srv, remoteSources, culture, ct, requestTimeoutSecs, cnxTimeoutSecs));

			// wait for all of them to complete...
			var res = await Task.WhenAll(tasks);

			return (
				res.SelectMany(x => (IEnumerable<Job>)x.Jobs ?? Array.Empty<Job>()).ToList(),
				res.SelectMany(x => (IEnumerable<Job>)x.NotCompatible ?? Array.Empty<Job>()).ToList()
			);
		}

		/// <summary>
		/// Queries one remote server for the user's jobs for this queue. It returns (Jobs,
		/// NotCompatible, null) on success and (null, null, error) on a failed request or invalid
		/// JSON. It returns all nulls when none of the sources apply to that server. Exceptions in
		/// the request are caught and returned as the error item.
		/// </summary>
		public async Task<(List<Job> Jobs, List<Job> NotCompatible, Exception Error)> GetRemoteJobsFromServer(JobQueue queue, Token token, IServerView server, List<string> remoteSources, string cultureCode, CancellationToken ct,
			int? requestTimeoutSecs = null,
			int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(server, nameof(server));

			ct.ThrowIfCancellationRequested();

			// Checked before the try block, so this exception reaches the caller, and through
			// Task.WhenAll the whole fan-out.
			if (server.Id == queue.Server.Id)
			{
				throw new InvalidOperationException("Cannot get remote jobs from self! The local server seems to be considered as a remote server?");
			}

			List<string> remoteSourcesForQueue = null;

			if (remoteSources != null)
			{
				// With sources given, only those valid for this server are sent; a null list sends
				// Sources as null and applies no filter.
				remoteSourcesForQueue = FilterSourcesForServer(server, remoteSources);
				if (remoteSourcesForQueue.Count == 0)
				{ // no sources for this device on this server
					return (null, null, null); // null => can skip this computer
				}
			}

			// Only scheme, host and port of the server's URI are kept; the request path is added
			// per call.
			var host = server.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);

			try
			{

				using (var client = DspWebClient.Create(host))
				{
					// Unless the caller overrides them, a server gets 3 seconds to connect and 5
					// seconds to answer.
					client.ConnectionTimeout = TimeSpan.FromSeconds(cnxTimeoutSecs ?? 3);
					client.RequestTimeout = TimeSpan.FromSeconds(requestTimeoutSecs ?? 5);
					client.SecureProtocols = this.Context.ServerSslProtocols;

					WesLogger customLogger = null;
					// Request and response dumping is switched on by the cluster setting
					// "proxy/enable_logs".
					if (this.Context.ConfigCluster.GetBoolean("proxy/enable_logs", false))
						customLogger = new WesLogger(this.Context, "WESRestApi");

					const string FORMAT = "HALLogEntry";

					var q = new { Format = FORMAT, UserToken = token, TargetQueueId = queue.Id, Sources = remoteSourcesForQueue };
					var uri = $"/api/2.1/queues/jobs";
					if (Sioux.IsProfile) Sioux.Profile("Requesting jobs of user " + token.Account + " for device " + queue.Id + " from remote server '" + server.Id + "' at '" + host + "'...");
					var query = await client.PostJsonAsync(uri, q, new DspSettings.PostJson
					{
						Headers = new HttpHeaderCollection { { "Accept-Language", cultureCode } }
					}, ct);
					customLogger?.DumpDspQuery(WesTraceLevel.API, query);

					if (query.HasFailed)
					{
						Sioux.Warning($"Failed to get remote jobs for Queue {queue.Id} at {server.Uri}{uri} because: [{query.Response.StatusCode}] {query.Response.ReasonPhrase}");
						return (null, null, query.GetWebException());
					}
					ct.ThrowIfCancellationRequested();

					var result = query.ResultAsJsonObject();
					if (result == null)
					{
						return (null, null, new FormatException("The remote server did not return a valid JSON response"));
					}

					// "Jobs" holds jobs compatible with the target queue and becomes the first
					// list; "AfterPrintingJobs" becomes the not-compatible list. "Count" is used
					// only for the log line.
					var jrArray = result.GetArray("Jobs");
					var notCompArray = result.GetArray("AfterPrintingJobs");
					var total = result.Get<int>("Count");

					List<Job> theJobs = null;
					List<Job> notCompatibleTheJobs = null;

					if (jrArray != null && jrArray.Count > 0)
					{
						theJobs = new List<Job>(jrArray.Count);
						foreach (var jr in jrArray.AsObjects(nullIfMissing: true))
						{
							var hal = jr.As<HALLogEntry>();
							var wesJobFeatures = jr.Get<WesJobFeatures>("JobFeatures");
							// Compatible jobs get an empty options object when the response has
							// none, while not-compatible jobs below may keep a null ticket.
							var jobFinishingOptions = jr.Get<JobFinishingOptions>(nameof(Job.SpoolTransformationTicket)) ?? new JobFinishingOptions();

							// Remote jobs are rebuilt locally from their log entry, bound to the
							// target queue and the requesting token.
							var job = new Job(this.Context, queue, hal, token, wesJobFeatures, useLogKey: true);
							job.SpoolTransformationTicket = jobFinishingOptions;

							theJobs.Add(job);
						}
					}

					if (notCompArray != null && notCompArray.Count > 0)
					{
						notCompatibleTheJobs = new List<Job>(notCompArray.Count);
						foreach (var jr in notCompArray.AsObjects(nullIfMissing: true))
						{
							var hal = jr.As<HALLogEntry>();
							var wesJobFeatures = jr.Get<WesJobFeatures>("JobFeatures");
							var jobFinishingOptions = jr.Get<JobFinishingOptions>(nameof(Job.SpoolTransformationTicket));

							var job = new Job(this.Context, queue, hal, token, wesJobFeatures, useLogKey: true);

							job.SpoolTransformationTicket = jobFinishingOptions;

							notCompatibleTheJobs.Add(job);
						}
					}

					if (Sioux.IsProfile)
					{
						if (total > 0)
							Sioux.Profile($"Found {total:N0} job(s) for user {token.Account} on device {queue.Id} of remote server '{server.Id}' at '{host}'");
						else
							Sioux.Profile("Found no jobs for user " + token.Account + " on device " + queue.Id + " of remote server '" + server.Id + "' at '" + host + "'");
					}

					return (theJobs, notCompatibleTheJobs, null);
				}
			}
			catch (Exception e)
			{
				Sioux.Warning("Failed to get remote jobs for Queue " + queue.Id + " at " + host + ": [" + e.GetType().Name + "] " + e.Message);
				return (null, null, e);
			}
		}


		/// <summary>
		/// Sends one printAll command to a remote server and turns its JSON answer into an
		/// UnblockingReport. An HTTP failure, an empty body or a non-fatal exception becomes a
		/// report with HasErrors set instead of a throw.
		/// </summary>
		public async Task<UnblockingReport> SendPrintAllCommand(JobQueue queue, Token userToken, IServerView server, List<string> sources, string cultureCode, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(server, nameof(server));
			Contract.NotNull(sources, nameof(sources));
			Contract.NotNull(userToken, nameof(userToken));

			var host = server.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
			if (Sioux.IsDebug) Sioux.Debug($"Sending printall command to server {server.Id} at {host} for {sources.Count:N0} sources(s) on Queue[{queue.Id}]...");
			try
			{
				using (var client = DspWebClient.Create(host))
				{
					client.ConnectionTimeout = TimeSpan.FromSeconds(cnxTimeoutSecs ?? 3);
					client.RequestTimeout = TimeSpan.FromSeconds(requestTimeoutSecs ?? 5);
					client.SecureProtocols = this.Context.ServerSslProtocols;

					WesLogger customLogger = null;
					if (this.Context.ConfigCluster.GetBoolean("proxy/enable_logs", false))
						customLogger = new WesLogger(this.Context, "WESRestApi");

					var uri = "/api/2.1/printAll";
					var query = await client.PostJsonAsync(uri, new { QueueId = queue.Id, Sources = sources, UserToken = userToken }, new DspSettings.PostJson
					{
						Headers = new HttpHeaderCollection { { "Accept-Language", cultureCode } }
					}, ct);
					customLogger?.DumpDspQuery(WesTraceLevel.API, query);

					ct.ThrowIfCancellationRequested();

					if (query.HasFailed)
					{
						Sioux.Warning($"Failed to send printAll command to remote Server '{server.Id}' at '{host}' for {sources.Count} on Queue[{queue.Id}] jobs because: [{query.Response.StatusCode}] {query.Response.ReasonPhrase}");
						return new()
						{
							HasErrors = true,
							ErrorCode = "send_print_command_failed",
							ErrorMessage = $"Failed to send Print command: {(int)query.Response.StatusCode} {query.Response.ReasonPhrase}"
						};
					}

					var result = query.ResultAsJsonObject();
					if (result == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Unexpected response form Server[{server.Id}] to print command for {sources.Count} sources on Queue[{queue.Id}]...");
						return new() { HasErrors = true, ErrorCode = "send_print_command_failed", ErrorMessage = "Remote server returned empty body" };
					}

					// The counters and prices are read as integers, so fractional prices in the
					// remote answer are not kept as decimals in this report.
					var report = new UnblockingReport
					{
						HasErrors = result.Get<bool>("HasErrors"),
						ErrorCode = result.Get<string>("ErrorCode"),
						ErrorMessage = result.Get<string>("ErrorMessage"),
						TotalJobsCount = result.Get<int>("TotalJobsCount"),
						TotalPages = result.Get<int>("TotalPages"),
						TotalPrice = result.Get<int>("TotalPrice"),
						TotalCost = result.Get<int>("TotalCost"),
						UnblockedPages = result.Get<int>("UnblockedPages"),
						UnblockedPrice = result.Get<int>("UnblockedPrice"),
						UnblockedCost = result.Get<int>("UnblockedCost"),
						JobIdMatching = result.Get<Dictionary<string, string>>("JobIdMatching")
					};
					// Missing id lists in the answer become empty lists, so the report's lists are
					// never left out.
					report.UnblockedJobIds.AddRange(result.Get<List<string>>("UnblockedJobIds") ?? new());
					report.FailedJobIds.AddRange(result.Get<List<string>>("FailedJobIds") ?? new());

					if (Sioux.IsVerbose) Sioux.Verbose($"Successfully sent PrintAll command to remote Server '{server.Id}' for {sources.Count:N0} sources(s) on Queue[{queue.Id}] requested by {userToken.Account} on device {queue.Id}.");
					// return the total amount of jobs that have been sent for unblocked
					return report;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error while sending Print command to remote Server '{server.Id}' at '{host}' for {sources.Count:N0} sources on Queue[{queue.Id}] required by {userToken.Account} on device {queue.Id}: [{e.GetType().Name}] {e.Message}");
				return new() { HasErrors = true, ErrorCode = "internal_error", ErrorMessage = e.Message };
			}
		}

		/// <summary>
		/// Fetches one job by its local id from the named cluster member. It returns null when the
		/// server is unknown, the request fails, the body is not JSON or has no job, or a non-fatal
		/// exception occurs. Only a non-member current server throws.
		/// </summary>
		public async Task<Job> GetRemoteJob(JobQueue queue, Token userToken, string serverId, string jobId, string cultureCode, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNullOrEmpty(serverId, nameof(serverId));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(userToken, nameof(userToken));

			if (queue.Server is not MemberServer localMs)
			{
				if (Sioux.IsError) Sioux.Error("Cannot send remote Info command because current server is not a member of a " + Oem.Watchdoc.Name + " cluster...");
				throw new InvalidOperationException("Cannot get remote job details when current server is not a member of a " + Oem.Watchdoc.Name + " cluster...");
			}

			// The server must be a current member of the domain controller's list; the id
			// comparison is ordinal.
			var remoteServer = localMs.DomainController.Members.FirstOrDefault(s => s.Id == serverId);
			if (remoteServer == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not get Job[{jobId}] from server[{serverId}], server not found!");
				return null;
			}

			var host = remoteServer.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);

			try
			{
				using (var client = DspWebClient.Create(host))
				{
					client.ConnectionTimeout = TimeSpan.FromSeconds(cnxTimeoutSecs ?? 3);
					client.RequestTimeout = TimeSpan.FromSeconds(requestTimeoutSecs ?? 5);
					client.SecureProtocols = this.Context.ServerSslProtocols;

					WesLogger customLogger = null;
					if (this.Context.ConfigCluster.GetBoolean("proxy/enable_logs", false))
						customLogger = new WesLogger(this.Context, "WESRestApi");

					// The job id goes into the path and the target queue into the query string, so
					// the remote server builds the job for this device.
					var uri = "/api/2.1/jobs/" + jobId.ToString(CultureInfo.InvariantCulture) + "?" + UrlUtility.FormatQueryString(new { TargetQueueId = queue.Id });
					var query = await client.GetAsync(uri, new DspSettings.Get
					{
						Headers = new HttpHeaderCollection { { "Accept-Language", cultureCode } }
					}, ct);
					customLogger?.DumpDspQuery(WesTraceLevel.API, query);

					ct.ThrowIfCancellationRequested();

					if (query.HasFailed)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Could not get Job[{jobId}] from Server[{serverId}], request has failed with {query.Response.StatusCode} | {query.Response.ReasonPhrase}");
						return null;
					}

					if (!query.Response.HasBody || !query.Response.IsJsonBody)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Unexpected response when attempting to get Job[{jobId}] from server[{serverId}]");
						return null;
					}

					var result = query.ResultAsJsonObject();

					var jr = result?.GetObject("Job");
					var hal = jr.As<HALLogEntry>();
					if (jr == null || jr.IsNull || hal == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Could not get Job[{jobId}] from Server[{serverId}], no job in response...");
						return null;
					}

					var wesJobFeatures = jr.Get<WesJobFeatures>("JobFeatures");

					return new Job(this.Context, queue, hal, userToken, wesJobFeatures, useLogKey: true);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not retrieve Job[{jobId}] from server[{serverId}]: [{e.GetType().Name}] {e.Message}");
				return null;
			}
		}

		/// <summary>
		/// Forwards remote jobs to their servers one server at a time and merges the reports.
		/// Servers missing from the cluster map are skipped with only a warning. The result is null
		/// when the dictionary is empty or every server is skipped.
		/// </summary>
		public async Task<UnblockingReport> RemoteEditPayAndUnblock(JobQueue queue, Token userToken, Dictionary<string, List<(string JobId, JobFinishingOptions Options)>> jobs, bool applySuggestions, string cultureCode, CancellationToken ct, bool ignoreColorRights = false, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(jobs, nameof(jobs));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(userToken, nameof(userToken));

			if (!(queue.Server is MemberServer localMs))
			{
				if (Sioux.IsError) Sioux.Error("Cannot send remote Print command to anybody because this server is not a member of a cluster...");
				throw new InvalidOperationException("Cannot print remote job if current server not member of a cluster...");
			}

			// ToDictionary throws if two members share an id.
			var servers = localMs.DomainController.Members.ToDictionary(srv => srv.Id);

			UnblockingReport report = null;
			foreach (var kvp in jobs)
			{
				if (!servers.TryGetValue(kvp.Key, out var server))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not print {kvp.Value.Count:N0} job(s) located on remote Server '{kvp.Key}' because it is not present in the cluster map! Either this server is not present anymore, or the cluster map is out of date.");
					continue;
				}

				var r = await this.SendPrintCommand(queue, userToken, server, kvp.Value, applySuggestions, cultureCode, ct, ignoreColorRights, requestTimeoutSecs, cnxTimeoutSecs).ConfigureAwait(false);
				report = report == null ? r : report.MergeWith(r);
			}

			return report;
		}

		/// <summary>
		/// Sends delete requests to each server in turn, and collects the global ids they confirm.
		/// Unknown servers and failed requests add nothing.
		/// </summary>
		public async Task<List<string>> RemoteJobsDelete(Token userToken, Dictionary<string, List<string>> jobs, string cultureCode, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(jobs, nameof(jobs));
			Contract.NotNull(userToken, nameof(userToken));

			// Membership is read from the context's server here, not from a queue as in the print
			// paths.
			if (!(this.Context.Server is MemberServer localMs))
			{
				if (Sioux.IsError) Sioux.Error("Cannot send remote Delete command because current server is not a member of a " + Oem.Watchdoc.Name + " cluster...");
				throw new InvalidOperationException("Cannot print remote job when current server is not a member of a " + Oem.Watchdoc.Name + " cluster...");
			}

			var servers = localMs.DomainController.Members.ToDictionary(srv => srv.Id);

			var res = new List<string>();
			foreach (var kvp in jobs)
			{
				if (!servers.TryGetValue(kvp.Key, out var server))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Cannot delete {kvp.Value.Count:N0} job(s) from Server[{kvp.Key}], server is not found...");
					continue;
				}

				var r = await SendDelete(userToken, server, kvp.Value, cultureCode, ct, requestTimeoutSecs, cnxTimeoutSecs);
				if (r != null)
					res.AddRange(r);
			}

			return res;
		}

		/// <summary>
		/// Posts the job ids and token to the server's delete endpoint. It returns the ids listed
		/// in "Deleted", prefixed with the server id, and null on any failure or missing field.
		/// </summary>
		public async Task<List<string>> SendDelete(Token userToken, IDomainMemberView server, List<string> jobIds, string cultureCode, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(server, nameof(server));
			Contract.NotNull(jobIds, nameof(jobIds));
			Contract.NotNull(userToken, nameof(userToken));

			var host = server.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);

			try
			{
				using (var client = DspWebClient.Create(host))
				{
					client.ConnectionTimeout = TimeSpan.FromSeconds(cnxTimeoutSecs ?? 3);
					client.RequestTimeout = TimeSpan.FromSeconds(requestTimeoutSecs ?? 5);
					client.SecureProtocols = this.Context.ServerSslProtocols;

					WesLogger customLogger = null;
					if (this.Context.ConfigCluster.GetBoolean("proxy/enable_logs", false))
						customLogger = new WesLogger(this.Context, "WESRestApi");

					var uri = "/api/2.1/delete";
					var query = await client.PostJsonAsync(uri, new { Jobs = jobIds, UserToken = userToken }, new DspSettings.PostJson
					{
						Headers = new HttpHeaderCollection { { "Accept-Language", cultureCode } }
					}, ct);
					customLogger?.DumpDspQuery(WesTraceLevel.API, query);

					ct.ThrowIfCancellationRequested();

					if (query.HasFailed)
					{
						Sioux.Warning($"Failed to send print command to remote Server '{server.Id}' at '{host} for {jobIds.Count:N0} job(s) because: [{query.Response.StatusCode}] {query.Response.ReasonPhrase}");
						return null;
					}

					var result = query.ResultAsJsonObject();
					if (result == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Unexpected response form Server[{server.Id}] to print command for {jobIds.Count} jobs...");
						return null;
					}
					var succeeded = result.Get<List<string>>("Deleted", false);
					return succeeded != null ? succeeded.Select(id => server.Id + ":" + id).ToList() : null;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error while sending Print command to Server[{server.Id}] for {jobIds.Count} jobs, {e.Message}");
				return null;
			}
		}

		/// <summary>
		/// Posts the jobs with their finishing options and the suggestion and color-rights flags to
		/// one server's print endpoint. Failures come back as error reports, never as exceptions
		/// other than fatal ones.
		/// </summary>
		public async Task<UnblockingReport> SendPrintCommand(JobQueue queue, Token userToken, IServerView server, List<(string JobId, JobFinishingOptions Options)> jobs, bool applySuggestion, string cultureCode, CancellationToken ct, bool ignoreColorRights = false, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNull(server, nameof(server));
			Contract.NotNull(jobs, nameof(jobs));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(userToken, nameof(userToken));

			var host = server.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);

			if (Sioux.IsDebug) Sioux.Debug($"Sending print command to server {server.Id} at {host} for {jobs.Count:N0} job(s)...");
			try
			{
				using (var client = DspWebClient.Create(host))
				{
					client.ConnectionTimeout = TimeSpan.FromSeconds(cnxTimeoutSecs ?? 3);
					client.RequestTimeout = TimeSpan.FromSeconds(requestTimeoutSecs ?? 5);
					client.SecureProtocols = this.Context.ServerSslProtocols;

					WesLogger customLogger = null;
					if (this.Context.ConfigCluster.GetBoolean("proxy/enable_logs", false))
						customLogger = new WesLogger(this.Context, "WESRestApi");

					var uri = "/api/2.1/print";
					// Each job is sent as an Id plus its Transformations, so the remote server
					// applies the same finishing edits before its own payment and unblock.
					var query = await client.PostJsonAsync(uri, new { TargetQueueId = queue.Id, Jobs = jobs.ToList(t => new { Id = t.JobId, Transformations = t.Options }), UserToken = userToken, ApplySuggestions = applySuggestion, IgnoreColorRights = ignoreColorRights }, new DspSettings.PostJson
					{
						Headers = new HttpHeaderCollection { { "Accept-Language", cultureCode } }
					}, ct);
					customLogger?.DumpDspQuery(WesTraceLevel.API, query);

					ct.ThrowIfCancellationRequested();

					if (query.HasFailed)
					{
						Sioux.Warning($"Failed to send print command to remote Server '{server.Id}' at '{host}' for {jobs.Count} jobs because: [{query.Response.StatusCode}] {query.Response.ReasonPhrase}");
						return new() { HasErrors = true, ErrorCode = "send_print_command_failed", ErrorMessage = $"Failed to send Print command: {(int)query.Response.StatusCode} {query.Response.ReasonPhrase}" };
					}

					var result = query.ResultAsJsonObject();
					if (result == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Unexpected response form Server[{server.Id}] to print command for {jobs.Count} jobs...");
						return new() { HasErrors = true, ErrorCode = "send_print_command_failed", ErrorMessage = "Remote server returned empty body" };
					}

					var report = new UnblockingReport
					{
						HasErrors = result.Get<bool>("HasErrors"),
						ErrorCode = result.Get<string>("ErrorCode"),
						ErrorMessage = result.Get<string>("ErrorMessage"),
						TotalJobsCount = result.Get<int>("TotalJobsCount"),
						TotalPages = result.Get<int>("TotalPages"),
						TotalPrice = result.Get<int>("TotalPrice"),
						TotalCost = result.Get<int>("TotalCost"),
						UnblockedPages = result.Get<int>("UnblockedPages"),
						UnblockedPrice = result.Get<int>("UnblockedPrice"),
						UnblockedCost = result.Get<int>("UnblockedCost"),
						JobIdMatching = result.Get<Dictionary<string, string>>("JobIdMatching")
					};
					report.UnblockedJobIds.AddRange(result.Get<List<string>>("UnblockedJobIds") ?? new());
					report.FailedJobIds.AddRange(result.Get<List<string>>("FailedJobIds") ?? new());

					if (Sioux.IsVerbose) Sioux.Verbose($"Successfully sent Print command to remote Server '{server.Id}' for {jobs.Count:N0} job(s) requested by {userToken.Account} on device {queue.Id}.");
					// return the total amount of jobs that have been sent for unblocked
					return report;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error while sending Print command to remote Server '{server.Id}' at '{host}' for {jobs.Count:N0} jobs required by {userToken?.Account} on device {queue.Id}: [{e.GetType().Name}] {e.Message}");
				return new() { HasErrors = true, ErrorCode = "internal_error", ErrorMessage = e.Message };
			}
		}


		/// <summary>
		/// Relays a preview request to the owning server and returns its bytes as they arrived. It
		/// returns null when the server is not in the cluster map. There is no catch, so network
		/// errors reach the caller of Preview.
		/// </summary>
		public async Task<DspResult> RemoteJobPreview(JobQueue queue, Token userToken, string serverId, string jobId, string jobKey, int page, string cultureCode, CancellationToken ct, string mimeType = null, string quality = null, string purpose = null, int w = 0, int h = 0, string orientation = null, string filters = null, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			Contract.NotNullOrEmpty(serverId, nameof(serverId));
			Contract.NotNullOrEmpty(jobKey, nameof(jobKey));
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(userToken, nameof(userToken));

			if (queue.Server is not MemberServer localMs)
			{
				if (Sioux.IsError) Sioux.Error("Cannot send remote Preview command because current server is not a member of a Watchdoc cluster...");
				throw new InvalidOperationException("Cannot preview remote job when current server is not a member of a Watchdoc cluster...");
			}

			var remoteServer = localMs.DomainController.Members.FirstOrDefault(s => s.Id == serverId);
			if (remoteServer == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not get Job[{jobId}] from server[{serverId}], server not found!");
				return null;
			}

			var host = remoteServer.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);

			using (var client = DspWebClient.Create(host))
			{
				client.ConnectionTimeout = TimeSpan.FromSeconds(cnxTimeoutSecs ?? 3);
				client.RequestTimeout = TimeSpan.FromSeconds(requestTimeoutSecs ?? 5);
				client.SecureProtocols = this.Context.ServerSslProtocols;

				WesLogger customLogger = null;
				if (this.Context.ConfigCluster.GetBoolean("proxy/enable_logs", false))
					customLogger = new WesLogger(this.Context, "WESRestApi");

				// Every preview option travels as a query parameter, so the remote server runs its
				// own key, page and format checks.
				var args = new { JobKey = jobKey, Page = page, MimeType = mimeType, Quality = quality, Purpose = purpose, W = w, H = h, Orientation = orientation, Filters = filters };
				var uri = UrlUtility.GenerateUrl("/api/2.1/jobs/" + jobId.ToString(CultureInfo.InvariantCulture) + "/preview", args);
				var query = await client.GetAsync(uri, new DspSettings.Get
				{
					Headers = new HttpHeaderCollection { { "Accept-Language", cultureCode } }
				}, ct);
				customLogger?.DumpDspQuery(WesTraceLevel.API, query);

				// A response without a body becomes an error result with the remote status; any
				// body, even with an error status, is passed through with its content type and
				// status code.
				if (!query.Response.HasBody)
				{
					return DspResult.AsError(null, query.Response.StatusCode, query.Response.ReasonPhrase);
				}

				return new DspBinaryResult(query.Response.Body, query.Response.ContentType, query.Response.StatusCode, query.Response.ReasonPhrase);
			}
		}
		#endregion

		#region Utility...

		/// <summary>
		/// Returns the cluster members to query, keeping only those named in candidates when it is
		/// not null. A server that is not a cluster member gets an empty array, so remote lookups
		/// do nothing.
		/// </summary>
		protected IServerView[] GetParticipatingServers(ISet<string> candidates)
		{
			if (!(this.Context.Server is MemberServer localMs))
			{
				return Array.Empty<IServerView>();
			}

			return localMs.DomainController.FindMembers(false, false, false, null).Where(
				// Filter server list based on the JobTicketManager
				candidate => (candidates == null || candidates.Contains(candidate.Id))
			).ToArray();
		}

		/// <summary>Takes a list of remote spool sources, and returns those that are valid for a specific remote server</summary>
		/// <remarks>Remote sources can be abstract job pool, which needs to be resolved against the remote domain</remarks>
		protected List<string> FilterSourcesForServer(IServerView server, List<string> remoteSources)
		{
			var res = new List<string>(remoteSources.Count);
			foreach (var sourceId in remoteSources)
			{
				// An id starting with "#" names a job pool. It is resolved through this server's
				// context and kept only if the pool accepts the target server. Example: ["#P1",
				// "Q7"] becomes ["Q7"] when P1 rejects it or is unknown.
				if (sourceId.StartsWith("#", StringComparison.Ordinal))
				{ // this is a job pool: we need to query the remote server to check if this pool is applicable for itself
					var pool = this.Context.GetJobPool(sourceId.Substring(1), false);
					if (pool != null && pool.Accept(server))
					{
						res.Add(sourceId);
					}
				}
				else
				{
					// Plain queue ids are passed through unchanged for every server.
					res.Add(sourceId);
				}
			}
			return res;
		}

		#endregion

	}
}
