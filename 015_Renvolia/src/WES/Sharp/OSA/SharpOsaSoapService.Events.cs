/*
 * Handles the device's SOAP "Event" request by reading the dynamic event data, branching on the
 * details' _type, and answering with an empty SOAP response in every case except a job-started
 * event with no job id. Job-started events record the job once in the session's JSON store.
 * Job-completed events remove a job-bound active session, drop that started-job record, run
 * accounting, and complete the matching scan ticket and close the job on the device. Logout ends
 * the current session if the login name matches, and scan-completed events show the next-page
 * screen. Each branch works on the shared OsaSession state: queue id, JSON store, scan handler,
 * device and user token.
 */
using System;
using System.Threading.Tasks;
using System.Xml;

using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.Scan;


namespace Renvolia.WES.Sharp.OSA
{

	public partial class SharpOsaSoapService : SoapWebService
	{

        /// <summary>
        /// Exposed as the SOAP operation named "Event"; returns the result of Error for a missing
        /// job id, otherwise the SOAP result written after the switch.
        /// </summary>
        [WebMethod(RequestName = "Event")]
        public async Task<DspResult> Event()
        {
            // A request without event data skips the switch and still gets the empty response.
            dynamic eventData = SoapRequest.Method.EventData;

            if (eventData != null)
            {
                // Any _type not listed below falls to the default branch, which only logs a
                // warning.
                string eventType = eventData.Details._type;
                switch (eventType)
                {
                    case "DETAILS_ON_HKEY_PRESSED_TYPE":
                        // A key press is only logged, and only at debug level; nothing else
                        // changes.
                        if (Sioux.IsDebug) Sioux.Debug(string.Format("User pressed KEY : {0} on {1}", (object) eventData.Details.KeyId, OsaSession.QueueId));
                        break;

                    case "DETAILS_ON_JOB_STARTED_TYPE":
                    {
                        // The job-id node is read once here and reused below for the job id, the
                        // UI session id and the job type.
                        var jobidNode = eventData.Details.MfpJobId.JobId;

                        // An empty or missing _uid is treated like a missing id.
                        var jobId = (string) jobidNode._uid;
                        if (string.IsNullOrEmpty(jobId))
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Error parsing ON_JOB_STARTED event");
                            if (Sioux.IsDebug)
                            {
                                // Converting the dynamic node to XmlNode here lets the debug log
                                // print its raw XML, or report that it is absent.
                                XmlNode node = jobidNode;
                                if (node == null)
                                {
                                    Sioux.Debug("Can't find <event-data><details><mfp-job-id><job-id> node.");
                                }
                                else
                                {
                                    Sioux.Debug("JobId node = " + node.OuterXml);
                                }
                            }
                            // This is the only path that returns an error result instead of the
                            // empty SOAP response.
                            return Error(new FormatException("job id is null..."));
                        }

                        // A job id already stored is skipped, so a repeated start event for the
                        // same job adds nothing; with no JSON store the job counts as new, but the
                        // add below is then a no-op.
                        if (! await (OsaSession.OsaJsonDb?.ExistsStartedJobAsync(jobId, Cancellation) ?? Task.FromResult(false)).ConfigureAwait(false))
                        {
                            string uiSessionId = jobidNode.UiSessionId;

                            string jobType = jobidNode.jobtype;
                            string title = null;

                            // Only PRINT jobs get a title: the "filename" property under userinfo
                            // metadata, looked up with the NS namespace manager, or an empty
                            // string if absent; other job types keep a null title.
                            if (String.Equals(jobType, "PRINT", StringComparison.OrdinalIgnoreCase))
                            {
                                dynamic userinfo = eventData.userinfo.metadata;
                                XmlNode node = userinfo.SelectSingleNode("osa:property[@sys-name='filename']", NS);
                                title = node != null ? node.InnerText : string.Empty;
                            }

                            // A missing UI session id is stored as an empty string, not null.
                            OsaStartedJob job = new OsaStartedJob()
                                                    {
                                                        Uid = jobId,
                                                        JobType = jobType,
                                                        Title = title,
                                                        UiSessionId = uiSessionId ?? string.Empty
                                                    };
                            await (OsaSession.OsaJsonDb?.AddJobStarted(job, Cancellation) ?? Task.CompletedTask).ConfigureAwait(false);
                            if (Sioux.IsDebug) Sioux.Debug("ON_JOB_STARTED : " + job?.ToString());
                        }
                        break;
                    }

                    case "DETAILS_ON_JOB_COMPLETED_TYPE":
                    {
                        //remove user
                        int sessionId = eventData.userinfo.accountid;
                        // The account id from userinfo is cast to int and used as the
                        // active-session id on this queue; the session is removed only if it
                        // exists and is flagged as a job session.
                        var session = await OsaSession.Context.WesActiveSessionManager.GetSessionById(OsaSession.QueueId, sessionId, Cancellation);
                        if (session != null)
                        {
                            if (session.JobSession) await OsaSession.Context.WesActiveSessionManager.RemoveSession(OsaSession.QueueId, sessionId, Cancellation);
                        }

                        var jobResults = eventData.Details.JobResults;
                        // Without job results, accounting and scan-ticket handling are both
                        // skipped.
                        if (jobResults == null)
                        {
                            Sioux.Warning("Can't add accounting data : error during extraction. The <jobResults > node is missing.");
                            break;
                        }

                        var jobidNode = jobResults.mfpjobid.jobid;
                        if (jobidNode == null)
                        {
                            Sioux.Warning("Accounting information doesn't contain mfp-job-id/JobId Node");
                            break;
                        }

                        // JobType is read from the job-id node here, while the started event read
                        // jobtype.
                        string jobId = jobidNode._uid;
                        string jobType = jobidNode.JobType;
                        string jobStatus = jobResults.jobstatus.status;
                        // The status is upper-cased before the checks below, which also ignore
                        // case.
                        jobStatus = jobStatus.ToUpperInvariant();

                        //Check if job failed
                        if (String.Equals(jobStatus, "SUSPENDED", StringComparison.InvariantCultureIgnoreCase) ||
                            String.Equals(jobStatus, "ERROR", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A suspended or failed job leaves its started-job record in place, so
                            // a later completion for the same id can still be matched and
                            // accounted.
                            Sioux.Warning(string.Format("The status of job {0} of type {1} is {2}. Waiting for ulterior notification.", jobId, jobType, jobStatus));
                            break;
                        }

                        //retrieve UISessionId because it can be lost during job process
                        string uiSessionId = jobidNode.UISessionId ?? string.Empty;

                        //cleanse jobsDictionary
                        bool removed = await (OsaSession.OsaJsonDb?.RemoveStartedJobs(jobId, Cancellation) ?? Task.FromResult(true)).ConfigureAwait(false);

                        //do accounting
                        if (removed)
                        {
                            // The profiler step covers only the accounting call.
                            using (Profiler.Step("SharpOsaSoap.DoAccounting"))
                            {
                                // Accounting gets the whole job-results node. It runs only when
                                // removing the started-job record reports true, or when there is
                                // no JSON store.
                                Task accounting = OsaSession.DoAccountingAsync(jobResults, Cancellation);
                                await accounting.ConfigureAwait(false);
                            }
                        }
                        else if (Sioux.IsDebug) Sioux.Debug(string.Format("Accounting for job {0} will be done later.", jobId));

                        //mark ticket as complete
                        if (jobType == "SCAN" && OsaSession.WesScanHandler != null)
                        {
                            // The ticket is first looked up by the device's job id.
                            ScanTicket wesScanTicket = await OsaSession.WesScanHandler.ScanTicketManager.GetScanTicketAsync(jobId, Cancellation);

                            //ticket wasn't created at event ON_JOB_STARTED because ticket creation can't be done in print job context (intermediate setting)
                            if (wesScanTicket == null)
                            {
                                //try to get back job id
                                string jobDestinationAddress = null;
                                // The first property whose sys-name is "destination-address" wins;
                                // its text becomes the address.
                                foreach (dynamic property in jobResults.properties.property)
                                {
                                    string sysName = property._sysname;
                                    if (sysName == "destination-address")
                                    {
                                        jobDestinationAddress = (string)property;
                                        break;
                                    }
                                }
                                // With no destination address, the ticket cannot be found and the
                                // case ends here.
                                if (string.IsNullOrEmpty(jobDestinationAddress)) break;
                                // A relative or malformed address also leaves the ticket not completed.
                                if (!Uri.TryCreate(jobDestinationAddress, UriKind.Absolute, out Uri jobDestUri)) break;
                                string[] jobTag = jobDestUri.AbsolutePath.Split(new [] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                // Fewer than four segments means there is no id to take, so the
                                // ticket is left incomplete.
                                if (jobTag.Length < 4) break;
                                jobId = jobTag[3];
                                //check if ticket exists
                                wesScanTicket = await OsaSession.WesScanHandler.ScanTicketManager.GetScanTicketAsync(jobId, Cancellation);
                            }

                            // Preferences are loaded before the ticket is marked complete, but the
                            // device job is closed only if they exist. An empty UI session id from
                            // the event falls back to the one stored in the preferences.
                            if (wesScanTicket != null)
                            {
                                OsaPreferences osaPrefs = await (OsaSession.OsaJsonDb?.GetOsaPrefs(Cancellation) ?? Task.FromResult<OsaPreferences>(null));
                                await OsaSession.WesScanHandler.MarkTicketAsComplete(jobId, Cancellation);
                                //Mark display zone free
                                if (osaPrefs != null)
                                {
                                    //use UiSessionId to close job
                                    if (string.IsNullOrEmpty(uiSessionId)) uiSessionId = osaPrefs.UISessionId;
                                    //Close job with uiSessionId retrieved during ON_JOB_STARTED event
                                    await (OsaSession.OsaDevice?.CloseJobAsync(jobId, uiSessionId, "SCAN", osaPrefs, Cancellation) ?? Task.CompletedTask);
                                }
                            }
                        }

                        // Non-SCAN jobs, or a disabled scan handler, finish after the accounting
                        // step.
                        break;
                    }

                    case "DETAILS_ON_USER_LOGOUT_TYPE":
                    {
                        // An empty login name skips ending the session but still resets the device
                        // flag below.
                        string loginName = eventData.Userinfo.Property._loginName;
                        if (!string.IsNullOrEmpty(loginName))
                        {
                            // The name check ignores case; a logout for a different user only logs
                            // a warning and leaves the current session open.
                            if (!string.Equals(loginName, OsaSession.UserToken.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                Sioux.Warning(string.Format("Logout notification received for user '{0}' but user '{1}' is connected on {2}", loginName, OsaSession.UserToken.Name, OsaSession.QueueId));
                            }
                            else
                            {
                                // Runs only when the logout names the user currently connected on
                                // this queue.
                                await OsaSession.EndCurrentSessionAsync(Cancellation).ConfigureAwait(false);
                            }
                        }

                        //Laisser activer le bouton connexion dans MFP
                        await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, Cancellation) ?? Task.CompletedTask);
                        // The enable-device flag is reset whether or not a session was ended.
                        break;
                    }

                    case "DETAILS_ON_SCAN_COMPLETED_TYPE":
                    {
                        // With the scan handler disabled, the event is only logged at info level.
                        if (OsaSession.WesScanHandler != null)
                        {
                            // This path uses lower-case details/mfpjobid/jobid, while the
                            // job-started case uses Details/MfpJobId/JobId.
                            var jobidNode = eventData.details.mfpjobid.jobid;
                            if (jobidNode == null)
                            {
                                Sioux.Warning("Accounting information doesn't contain mfp-job-id/JobId Node");
                                break;
                            }
                            string jobId = jobidNode._uid;
                            ScanTicket wesScanTicket = await OsaSession.WesScanHandler.ScanTicketManager.GetScanTicketAsync(jobId, Cancellation);
                            // A scan-completed event for a job with no ticket is ignored.
                            if (wesScanTicket == null)
                            {
                                if (Sioux.IsInfo) Sioux.Info("Queue[" + OsaSession.QueueId + "] scan completed event was associated with unknown jobId " + jobId + ", doing nothing...");
                            }
                            else
                            {
                                // The page count is cast to int and passed with the job id as
                                // route values for the "ScanNextPage" screen.
                                int pageCount = (int) eventData.details.pagecount;
                                OsaPreferences osaPrefs = await (OsaSession.OsaJsonDb?.GetOsaPrefs(Cancellation) ?? Task.FromResult<OsaPreferences>(null));
                                // Without preferences the next-page screen cannot be shown, so
                                // only a warning is logged.
                                if (osaPrefs == null)
                                {
                                    if (Sioux.IsWarning) Sioux.Warning("Queue[" + OsaSession.QueueId + "] cannot retrieve osaPreferences, cannot display next scan page...");
                                }
                                else
                                {
                                    await OsaSession.OsaDevice.ShowAppScreenAsync(ActionUrl("ScanNextPage", "OsaWeb30", new { jobId, pageCount }), osaPrefs, Cancellation);
                                }
                            }
                        }
                        else if (Sioux.IsInfo) Sioux.Info("Queue[" + OsaSession.QueueId + "] received scan completed event but WESScan is disabled, doing nothing...");
                        break;
                    }

                    default:
                        // The unknown type and the queue id are logged; the device still gets the
                        // empty response.
                        if (Sioux.IsWarning) Sioux.Warning("Event '" + eventType + "' is not supported, on " + OsaSession.QueueId);
                        break;
                }
            }

            // Every branch that breaks out of the switch, and a request with no event data,
            // reaches this point and gets the same empty response.
            WriteEmptyResponse();

            return Soap();
        }
	}
}
