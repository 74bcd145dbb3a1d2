/*
 * Hands the next queued job from one origin to an OpenPlatform device session and records it.
 * TryDequeueJob pulls a job from the queue manager and stores the queue it came from on the
 * session. It then copies the optional HostToken, MFPUserToken and ClientType elements of the
 * device's XML request onto the job, starts a self-registration session and saves the raw request
 * and the job. Only then does it file a transmitted report, post a pull message to the dispatcher
 * pipeline and record the pull.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Queues;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Security;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Authentication;
using System.Data.Common;
using Renvolia.Data.JsonDb;

namespace Renvolia.WES.OpenPlatform
{
    /// <summary>
    /// Handles the encoding of jobs by the user at the device
    /// </summary>
    public static class OpenPlatformJobsProducer
    {
        #region Load from Source

        /// <summary>
        /// Returns (false, null) when no job is waiting and (true, job) otherwise; the body is
        /// parsed only after a job is found, so with an empty queue it is never read.
        /// </summary>
        public static async Task<(bool IsResuming, JobEntry Job)> TryDequeueJob(WatchdocContext context, OpenPlatformSessionHandler session, string sourceId, string body, System.Threading.CancellationToken ct)
        {
            // Measures the whole call for the timing in the final info log.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var resourceServices = context.ResourceServers;
            if (resourceServices == null)
            {
                throw new SecurityException("There are no resource services available.");
            }

            // Normalises the caller's source id before it becomes the origin filter for the pull.
            var origin = sourceId.EnsureJobSourceId();

            // The pull is cancelled through the context's token rather than ct, so cancelling ct
            // does not stop it; ct is only used later, by SelfRegBeginNewSession.
            var pfg = context.QueueManager.PullJobAsync(
				new PullJobRequest()
				{					
					SessionHandler = session,
					Filters = new [] { (Queues.PullFilter.Origin(origin)) },
					Reason = nameof(OpenPlatformJobsProducer) + '.' + nameof(TryDequeueJob)
				},
                context.CancellationToken
            );
            var (queue, job) = await pfg;

            if (job == null)
            {
                return (false, null);
            }
			// Must be assigned before the report below, which is built from session.Queue.
			session.Queue = queue;

			if (OpenPlatformHelper.Sioux.IsInfo) OpenPlatformHelper.Sioux.Info($"Found new job {job.JobId} on queue {queue.Id} for user {job.OwnerName} from origin {job.OriginSourceId}");

			var xml = XDocument.Parse(body);
			var root = xml.Root;

			// ils sont optionnels cf tableau §2.2.2.1
			var hostToken = root.Element(OpenPlatformSchema.HostToken) != null ? root.Element(OpenPlatformSchema.HostToken).Value : String.Empty;
			// Each element is optional; when it is absent the job field becomes an empty string.
			var mfpUserToken = root.Element(OpenPlatformSchema.MFPUserToken) != null ? root.Element(OpenPlatformSchema.MFPUserToken).Value : String.Empty;
			var clientType   = root.Element(OpenPlatformSchema.ClientType)   != null ? root.Element(OpenPlatformSchema.ClientType).Value : string.Empty;

			// Token values are replaced by "****" when present, so only their presence is logged.
			if (OpenPlatformHelper.Sioux.IsInfo) OpenPlatformHelper.Sioux.Info("host token =" + (String.IsNullOrEmpty(hostToken) ? "" : "****") + ", mfpUserToken=" + (String.IsNullOrEmpty(mfpUserToken) ? "" : "****") + ", clientType=" + clientType);

			job.HostToken = hostToken;
			job.MFPUserToken = mfpUserToken;
			job.ClientType = clientType;

			job.JobName = job.Metadata.GetValueOrDefault(OpenPlatformJobMetaDataKeys.DocumentName);
			// The flag is set before the self-registration session begins.
			session.SelfRegEnabled = true;
			await session.SelfRegBeginNewSession(ct);
			var log = root.ToString();

			// The serialized request root is stored on the job and also reused for the final log.
			job.RawRequest(log);
			// Awaited before any report or notification, so those always refer to a job that has
			// been committed.
			await job.CommitAsync(context.Database, TimeSpan.FromMinutes(20));

			context.ReportsDevApi.Add(new DocumentTransmittedReport(session.Queue) { JobId = job.JobId, OwnerAccount = job.OwnerName, OwnerDisplayName = job.OwnerDisplayName, OriginSourceId = job.OriginSourceId });

			if (OpenPlatformHelper.Sioux.IsInfo) OpenPlatformHelper.Sioux.Info("Job received on OpenPlatform device in "+sw.Elapsed.TotalMilliseconds+" ms :" + Environment.NewLine + log);

			// notify the session  of the pull for every user (to turn the device color)
			context.PipelineContext.Post(new Pipelines.WesDispatcherPipeline.MessageJobs(new[] { job.OwnerName }, Pipelines.WesDispatcherPipeline.JobsActionType.Pull));

			// Pulled jobs are tracked only after the dispatcher has been notified.
			context.ProdApi.TrackLoginJobPull(job);

			return (true, job);
		}

		#endregion
	}
}
