/*
 * Answers the SOAP calls a Xerox EIP device makes to its job-limits endpoint: job approval, which
 * returns Release or Reject, and accounting-log changes. Before each action, the route's device id
 * is used to fetch the device session, record activity, compare the caller's IP with the queue's,
 * pick the message language and build the SOAP address for calling the device back. Afterwards the
 * session records success and the response is logged, and unhandled errors are reported to the
 * session. JobApproval checks the payload, login, rights, billing code, job type and color, then
 * quota, in that order, and the first failure returns a localized Reject.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Networking;
using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Views;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Models;
using NodaTime;

namespace Renvolia.WES.Xerox.EIP
{
	/// <summary>Interface used by the Xerox EIP JBA API</summary>
	[WebService("~/JbaJobLimitsController/*")]
	public class JbaJobLimitsController : SoapWebService
	{
		/// <summary>
		/// Trace level handed to the session logger when dumping the request and each response.
		/// </summary>
		const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(JbaJobLimitsController));

		public const string Url = "JbaJobLimitsController/";

		/// <summary>
		/// Built once and shared by all instances; the XPath query in JobApproval resolves its
		/// joblmtsdevclnt prefix through it.
		/// </summary>
		internal static readonly XmlNamespaceManager NS = CreateNamespaceManager();

		/// <summary>
		/// SOAP address of the device, rebuilt on each request from the caller's address plus the
		/// configured SSL flag and port, not from the request's Host header.
		/// </summary>
		private XeroxEipAddress? m_address;

		/// <summary>XML Namespace routing</summary>
		/// <remarks>http://msdn2.microsoft.com/en-us/library/y2ahk9cc(VS.71).aspx</remarks>
		private static XmlNamespaceManager CreateNamespaceManager()
		{
			var nsmgr = new XmlNamespaceManager(new NameTable());
			nsmgr.AddNamespace("joblmtsdevclnt", @"http://www.xerox.com/webservices/JobLimitsDeviceClient/1");
			nsmgr.AddNamespace("eipjobmodel", @"http://schemas.xerox.com/enterprise/eipjobmodel/1");
			return nsmgr;
		}

		public IClock Clock { get; }

		/// <summary>Widows Datastore</summary>
		protected WatchdocContext Watchdoc { get; }

		protected XeroxEipSessionHandler EipSession { get; private set; }

		/// <summary>
		/// Reads through EipSession, so this, QueueId and everything that uses them only work after
		/// OnBeforeActionAsync has stored the session.
		/// </summary>
		protected EipWesInstance Instance { get => this.EipSession.WesInstance; }

		protected string QueueId => this.EipSession.QueueId;
		/// <summary>
		/// Set from the first action argument, the {queueId} route value, before the session is
		/// looked up.
		/// </summary>
		protected string DeviceId { get; set; }
		protected WmlHelper Wml { get; private set; }

		public JbaJobLimitsController(WatchdocContext watchdoc, IClock? clock = null)
		{
			this.Watchdoc = watchdoc;
			// Falls back to the system clock when none is injected.
			this.Clock = clock ?? SystemClock.Instance;
		}

		protected override async ValueTask<DspResult?> OnBeforeActionAsync(object?[] args)
		{
			using (base.Profiler?.Step("GetSessionHandler"))
			{
				if (args.Length > 0)
				{
					this.DeviceId = (string) args[0]!;
				}

				// With no id, or only whitespace, the request ends here with a missing-parameter
				// result before any session is fetched.
				if (string.IsNullOrWhiteSpace(this.DeviceId))
				{ // no queue specified => not good
					return base.MissingParameter("QueueId");
				}

				string deviceIp = base.Request.RemoteAddress;

				// Retrieves the session, and sets the "device activity"
				var session = await XeroxEipHelper.GetSessionHandler(this.Watchdoc, this.DeviceId, base.Cancellation)
					.ConfigureAwait(false);
				// Activity is recorded with the action name and caller address before the IP
				// check, so a device with a mismatched address is still marked active.
				session.NotifyDeviceActivity(
					base.ControllerContext.Action.FullName,
					deviceIp
				);

				#region Check ip

				// check device ip ...
				string ip = session.Queue.GetCurrentIPAddress();
				// The live address reported by the queue takes priority; the statically configured
				// address is the fallback when no live one is known.
				if (string.IsNullOrEmpty(ip))
				{
					ip = session.Queue.IpAddress;
				}

				// A mismatch is only logged and the request goes on: a valid configured IP that
				// differs points to a configuration error, while an invalid one points to disabled
				// monitoring or DNS trouble.
				if (!string.Equals(ip, deviceIp, StringComparison.OrdinalIgnoreCase))
				{ // devices is not yet known, or has changed address?
					if (IPAddressHelpers.IsValidIP(ip))
					{
						if (Sioux.IsDebug)
						{
							Sioux.Warning("The Xerox EIP device's IP address (" + deviceIp + ") is different from the " + Renvolia.Oem.Watchdoc.Name + " Queue address (" + ip + "). Please check your configuration.");
						}
					}
					else if (Sioux.IsDebug)
					{
						Sioux.Debug("The Xerox EIP device's IP address seems to be " + deviceIp + "), but the " + Renvolia.Oem.Watchdoc.Name + " Queue is configured to use (" + ip + "). Either the monitoring is disabled, or there may be some problems with DNS resolution.");
					}
				}

				#endregion

				// Must come before the language lookup below, because Instance reads through
				// EipSession.
				this.EipSession = (XeroxEipSessionHandler) session;

				var resolver = WmlMessages.GetResolver("wes");
				// A missing setting or "AUTO" selects the resolver's default culture; any other
				// code loads that language pack from the "wes" resolver.
				string langCode = this.Instance.ConfigNode.GetString("lang-code", "AUTO");
				if (langCode == "AUTO")
				{
					langCode = WmlMessages.DefaultCultureCode;
				}
				this.Wml = new WmlHelper(langCode, resolver.GetLanguagePack(langCode, false));
			}

			// Logged here because the logger belongs to the session, which only exists from this
			// point on.
			this.EipSession.Logger.DumpSoapRequest(TRACE_LEVEL, base.Request, false, InstanceType.WesXeroxEIP);

			#region Setup the SOAP endpoint address ...

			// The device will call us with the "Request Host:" header, so we cannot rely on that! (contains the server's PRIVATE adress!!!)
			// => we can ONLY rely on the datasource configuration ...

			// this is for the DEVICE, so we want to make sure the IP is not "rewritten" by Port Forwarding, NAT, etc ...
			// => use the config node to get the original configured port, not the one that will be visible when incoming requests cross the NAT firewall

			bool ssl = this.EipSession.WesInstance.ConfigNode.GetBoolean("device/ssl-soap", base.Request.IsSecureConnection);

			// The queue's own soap-port is used only when its override flag is true; otherwise the
			// instance-wide device/soap-port applies, and either setting defaults to 0 when
			// absent. SSL likewise comes from configuration, falling back to whether this request
			// arrived over a secure connection.
			int port = this.EipSession.Queue.ConfigNode.GetBoolean("netpod/xerox/eip/overrides/@soap-port", false) ?
				this.EipSession.Queue.ConfigNode.GetInt("netpod/xerox/eip/soap-port", 0) :
				this.EipSession.WesInstance.ConfigNode.GetInt("device/soap-port", 0);

			// The host is the request's remote address, while SSL and port come from configuration
			// as computed above.
			this.m_address = new XeroxEipAddress(
				base.Request.RemoteAddress,
				ssl,
				port,
				XeroxEipHelper.MfpServicePath
			);

			#endregion

			return await base.OnBeforeActionAsync(args);
		}

		/// <summary>Notify that device has contacted us</summary>
		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			// EipSession is null when the pre-action step returned before storing it, so no
			// success is recorded for such requests.
			if (this.EipSession != null)
			{
				this.EipSession.NotifyDeviceSuccess();

				// XML results are dumped together with the caller address; any other non-null
				// result goes through the generic dumper along with the response object.
				if (result is DspXmlResult xres)
				{
					this.EipSession.Logger.DumpXmlResponse(TRACE_LEVEL, xres, base.Request.RemoteAddress);
				}
				else if (result != null)
				{
					this.EipSession.Logger.DumpDspResponse(TRACE_LEVEL, result, base.Response);
				}
			}
			return base.OnAfterAction(result, wasAborted);
		}

		protected override DspResult? OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			// Null-conditional because the error may happen before the session was fetched.
			this.EipSession?.NotifyDeviceError(error.Message);
			return base.OnUnhandledError(error, actionHasExecuted, out handled);
		}

		#region EIP Soap API ...

		// http://<IP>:80/stm_ews/ws-ext/JbaJobLimitsController/0001

		/// <summary>
		/// This method is called when a job reaches the device.
		/// This is the method that evaluates the job and returns if the device should continue to hold/print the job or delete it.
		/// </summary>
		/// <param name="queueId">WES device ID</param>
		[WebMethod(RequestName = "JobApprovalRequest", Template = "~/JbaJobLimitsController/{queueId}", SoapAction = @"http://xml.namespaces.xerox.com/enterprise/JobLimitsDeviceClient/1/JobApproval")]
		public async Task<DspResult> JobApproval(string queueId)
		{
			try
			{
				// The payload element's InnerText is itself an XML document, which is why it is
				// parsed separately by the helper below instead of being queried with NS.
				XmlNode bodyNode = base.Request.GetSoapMessage().BodyNode;

				XmlNode payloadNode = bodyNode.SelectSingleNode("joblmtsdevclnt:JobApprovalRequest/joblmtsdevclnt:JobLimitsDeviceClientSchema_JobApprovalRequestPayload", NS);
				if (payloadNode == null)
				{ // What?
					if (Sioux.IsError) Sioux.Error("Error on queue " + this.QueueId + ": cannot find the node containing the JobLimitsDeviceClientSchema_JobApprovalRequestPayload");
					// Without a payload there is no job id, so the Reject carries a null id.
					return JobApprovalResponse("Reject", null, this.Wml.GetMessageRaw("xerox/joblimitsapi/problemoccured"));
				}

				HALLogEntry? job = XeroxJbaHelper.EntryFromApprovalPayload(payloadNode.InnerText);
				if (job == null)
				{ // What?
					if (Sioux.IsError) Sioux.Error("Error on queue " + this.QueueId + " while parsing JobApprovalRequestPayload");
					if (Sioux.IsDebug) Sioux.Debug(payloadNode.InnerText);
					return JobApprovalResponse("Reject", null, this.Wml.GetMessageRaw("xerox/joblimitsapi/problemoccured"));
				}

				// Tags the job with this session's queue, which the quota log lines below print.
				job.Queue = this.QueueId;

				#region User token ...

				Persona? rights = null;
				Token? token = null;
				bool alreadyLogged = false;
				// The logged-in session user is reused when the job names no user or names the
				// same user, compared case-insensitively; for example, session user "ABC" and job
				// user "abc" reuse the session token without a login call.
				if (this.EipSession.IsUserConnected && this.EipSession.UserToken != null)
				{
					if (string.IsNullOrEmpty(job.User) || String.Equals(this.EipSession.UserToken.Name, job.User, StringComparison.OrdinalIgnoreCase))
					{ // we are already logged as this user
						token = this.EipSession.UserToken;
						rights = this.EipSession.UserRights;
						alreadyLogged = true;
					}
				}

				if (!alreadyLogged)
				{
					// Otherwise a fresh login is tried for the job's user; an empty domain is
					// passed as null.
					UserLoginResult login = await this.EipSession.TryLoginUser(
						LoginMode.login,
						job.User,
						null,
						(!string.IsNullOrEmpty(job.Domain) ? job.Domain : null)!,
						base.Request.RemoteAddress,
						base.Cancellation
					);

					// Three outcomes on failure: a remote print job falls back to the session's
					// logged-in user and rights, a job with no user gets the queue's anonymous
					// token, and a named user who cannot log in is rejected.
					if (!login.IsSuccess(out token, out _))
					{
						if (job.Type == "print" && job.RemotePrint && this.EipSession.IsUserConnected && this.EipSession.UserToken != null)
						{ // remote document print (web upload ...) => user token was already logged in
							token = this.EipSession.UserToken;
							rights = this.EipSession.UserRights;
						}
						else if (String.IsNullOrEmpty(job.User))
						{ // both GD and account are null/invalid
							token = await this.EipSession.GetAnonymousTokenForThisQueue(null, base.Cancellation);
						}
						else
						{ // error!
							if (Sioux.IsWarning) Sioux.Warning("JobApproval error on queue " + this.EipSession.QueueId + " (" + this.EipSession.IpAddress + ") : failed to log " + job.User + ", " + token?.Error?.Message + ", job " + job.UID);
							return JobApprovalResponse("Reject", job.UID, this.Wml.GetMessageRaw("xerox/joblimitsapi/problemoccured"));
						}
					}

					// Rights are computed from the token only when none were borrowed from the
					// session above.
					if (rights == null)
					{ // convert roles to a CheckableProfile (with merged rights)
						rights = this.EipSession.ComputeUserRights(token);
					}
				}

				#endregion

				#region Rights on queue ...

				// Reached when neither the session nor ComputeUserRights produced rights; the job
				// is rejected rather than checked against nothing.
				if (rights == null)
				{ // Internal Error
					if (Sioux.IsWarning) Sioux.Warning("JobApproval error on queue " + this.EipSession.QueueId + " (" + this.EipSession.IpAddress + ") : cannot evaluate user rights for " + job.User + ", job " + job.UID);
					return JobApprovalResponse("Reject", job.UID, this.Wml.GetMessageRaw("xerox/joblimitsapi/problemoccured"));
				}

				#endregion

				if (this.EipSession.BillingCodesEnabled)
				{
					// With mandatory codes, a job is rejected only when neither the user's token
					// nor the job carries a code.
					if (this.EipSession.CodeMandatory && string.IsNullOrEmpty(token.Code) && string.IsNullOrEmpty(job.Code))
					{
						if (Sioux.IsError) Sioux.Error("Error on queue " + this.QueueId + ": mandatory analytical code is missing for " + token.Account + ", job " + job.Code);
						return JobApprovalResponse("Reject", job.UID, this.Wml.GetMessageRaw("xerox/joblimitsapi/missingmandatorybillingcode"));
					}

					// When only the token has a code, the job id is recorded with that code, the
					// user and the current local time in a list stored under the queue id plus
					// ":jbaJobs".
					if (string.IsNullOrEmpty(job.Code) && !String.IsNullOrEmpty(token.Code))
					{
						#region save jobTocode mapping

						// we should check if the eip server does not ask the code : that means only some code column were overloaded => true only if localAccounting = false
						var centralJob = new JbaJob {
							Id = job.UID,
							Code = token.Code,
							Date = DateTime.Now,
							User = job.User 
						};

                    var count = await this.Watchdoc.JsonDbQueues
                        .ListAddAsync(this.QueueId + ":jbaJobs", centralJob, base.Cancellation)
                        .ConfigureAwait(false);

							// Cleanup runs once the count returned by the add exceeds 20; for
							// example, a count of 21 triggers it, while a count of 20 does not.
							if (count > 20)
							{ //clean up the list, extract all the old jobs
							
							//a priority => if 2 jobs arrived "simultaneously", one code of one user is overloaded
							await XeroxJbaHelper
									.CleanupJbaJobsList(
										this.Watchdoc, 
										this.QueueId, 
										base.Cancellation
									)
									.ConfigureAwait(false);
							}
						#endregion
					}

				}

				#region JobType (print/copy/fax ...) and ColorJob ...

				// "scan", "copy" and "fax" each need their matching right; any other type, "print"
				// included, needs the print right. Matching is exact, so case matters here.
				switch (job.Type)
				{
					case "scan":
					{
						if (!rights.HasRight(Rights.Scan))
						{
							return JobApprovalResponse(
								"Reject",
								job.UID,
								this.Wml.GetMessageRaw("xerox/joblimitsapi/scannotallowed")
							);
						}
						break;
					}

					case "copy":
					{
						if (!rights.HasRight(Rights.Copy))
						{
							return JobApprovalResponse(
								"Reject",
								job.UID,
								this.Wml.GetMessageRaw("xerox/joblimitsapi/copynotallowed")
							);
						}
						break;
					}

					case "fax":
					{
						if (!rights.HasRight(Rights.Fax))
						{
							return JobApprovalResponse(
								"Reject",
								job.UID,
								this.Wml.GetMessageRaw("xerox/joblimitsapi/faxnotallowed")
							);
						} 
						break;
					}

					default:
					{
						if (!rights.HasRight(Rights.Print))
						{
							return JobApprovalResponse(
								"Reject",
								job.UID,
								this.Wml.GetMessageRaw("xerox/joblimitsapi/printnotallowed")
							);
						}
						break;
					}
				}

				// Color is checked for every type except scan and fax, and only when the job has
				// at least one color page; for example, a copy with 3 color pages and no color
				// right is rejected, while the same copy with 0 color pages passes.
				if (job.Type != "scan" && job.Type != "fax" && !rights.HasRight(Rights.Color) && job.ColorPages > 0)
				{
					return JobApprovalResponse(
						"Reject",
						job.UID,
						this.Wml.GetMessageRaw("xerox/joblimitsapi/colornotallowed")
					);
				}

				#endregion

				var externalJob = new ExternalJob(this.EipSession.Queue, job, token);
				// Cost is priced for this queue and token; a cost of zero or below skips the whole
				// quota step.
				double cost = externalJob.Cost(token, this.EipSession.Queue);

				if (this.EipSession.QuotaEnabled && cost > 0)
				{
					// which account to use?
					var account = string.Equals(job.Type, "copy", StringComparison.OrdinalIgnoreCase) ? this.EipSession.CopyAccount : this.EipSession.PrintAccount;
					// Copy jobs, matched case-insensitively, draw on the copy account and all
					// other types on the print account; a missing account rejects the job.
					if (account == null)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("No quota found for user " + token.Name + " on queue " + job.Queue + " and document " + job.UID);
						}

						return JobApprovalResponse("Reject", job.UID, this.Wml.GetMessageRaw("xerox/joblimitsapi/noquotafound"));
					}

					// Refreshed right before Remaining is read, so the balance compared below is
					// current.
					account.Refresh();

					double quota = account.Remaining;
					string formattedCost = this.Watchdoc.Pricings.FormatPrice(cost, this.EipSession.Culture);
					string formattedQuota = this.Watchdoc.Pricings.FormatPrice(quota, this.EipSession.Culture);

					// Equality passes: with 2.50 remaining, a 2.50 job is released and a 2.60 job
					// is rejected, with both amounts formatted in the session culture.
					if (quota < cost)
					{
						if (Sioux.IsInfo)
						{
							Sioux.Info("QUOTA : Rejecting job " + job.UID + " on queue " + job.Queue + " for user " + token.Name + " : job costs " + formattedCost + ", Quota remaining " + formattedQuota);
						}
						return JobApprovalResponse("Reject", job.UID, this.Wml.FormatRaw("xerox/joblimitsapi/notenoughcredit", formattedCost, formattedQuota));
					}

					if (Sioux.IsDebug)
					{
						Sioux.Debug("The job " + job.UID + " on queue " + job.Queue + " for user " + token.Name + " will cost " + formattedCost + ". User has " + formattedQuota + " left.");
					}

					// When WES does the accounting, the cost is also pre-authorized under the
					// job's pre-authorization key, and any non-zero error code rejects the job
					// even though the balance was enough.
					if (this.EipSession.WesInstance.WesAccounting)
					{
						TransactionErrorCode preAuthorize = account.PreAuthorize(job.PreAuthorizationKey, cost);

						if (preAuthorize != 0)
						{
							if (Sioux.IsInfo) Sioux.Info("QUOTA : Rejecting job " + job.UID + " on queue " + job.Queue + " for user " + token.Name + " : job costs " + formattedCost + ", Quota remaining " + formattedQuota + " because the pre-auth failed");
							return JobApprovalResponse("Reject", job.UID, this.Wml.GetMessageRaw("xerox/joblimitsapi/problemoccured"));
						}
					}
				}

				// Release passes no message, so no information screen is built; in this class only
				// rejections carry one.
				return JobApprovalResponse("Release", job.UID);
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Queue[" + this.QueueId + "] exception caught during job approval : " + e.Message);
				}

				// Any exception in the approval becomes a Reject with the generic message and no
				// job id, so the device still gets a SOAP answer.
				return JobApprovalResponse("Reject", null, this.Wml.GetMessageRaw("xerox/joblimitsapi/problemoccured"));
			}
		}

		/// <summary>This method is called when an accounting log is changed on the device. It may contain information about jobs that have run.</summary>
		/// <param name="queueId">WES device ID</param>
		[WebMethod(Template = "~/JbaJobLimitsController/{queueId}", SoapAction = @"http://xml.namespaces.xerox.com/enterprise/JobLimitsDeviceClient/1/AccountingLogChange")]
		public DspResult AccountingLogChange(string queueId)
		{
			if (this.EipSession.QuotaEnabled)
			{ // We have to complete the accounting of the job
				// Started without being awaited and with a default cancellation token, so the void
				// response below is returned at once while the accounting may still be running.
				_ = this.EipSession.ProcessAccountingFromJba(default);
			}
			// A fixed SOAP 1.2 envelope with an empty VoidResponse, sent whether or not quota is
			// enabled.
			return new DspXmlResult("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body><VoidResponse xmlns=\"http://www.xerox.com/webservices/JobLimitsDeviceClient/1\" /></soap12:Body></soap12:Envelope>");
		}

		#endregion

		protected override DspResult OnMissingMethod()
		{
			// Stops in an attached debugger when the device calls an action with no matching
			// method, then defers to the base handling.
			if (Debugger.IsAttached) { Debugger.Break(); }
			return base.OnMissingMethod();
		}

		private DspXmlResult JobApprovalResponse(string status, string? jobId = null, string? message = null, string? title = null)
		{
			// The 16-character job token is the first half of a new GUID in its 32-hex-digit "N"
			// form, so it differs on each response.
			string token = Guid.NewGuid().ToString("N").Substring(0, 16);
			var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><JobApprovalResponse xmlns=\"http://www.xerox.com/webservices/JobLimitsDeviceClient/1\"><JobLimitsDeviceClientSchema_JobApprovalResponsePayload>");
			// The inner payload is written pre-escaped with &lt; and &gt;, so it travels as the
			// text content of the payload element, matching how the request payload is read.
			sb.Append("&lt;?xml version=\"1.0\" encoding=\"utf-8\"?&gt;\r\n&lt;JobApprovalResponsePayload xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.xerox.com/webservices/JobLimitsDeviceClient/1\"&gt;");
			sb.Append("&lt;ProceedState&gt;").Append(status).Append("&lt;/ProceedState&gt;");
			sb.Append("&lt;JobToken_Char16&gt;").Append(token).Append("&lt;/JobToken_Char16&gt;");
			if (!string.IsNullOrEmpty(message))
			{
				if (string.IsNullOrEmpty(title))
				{ // Title cannot be empty, we replace it with a generic msg for now
					// Uses the generic localized title.
					title = Wml.GetMessageRaw("xerox/joblimitsapi/title");
				}
				sb.Append("&lt;InformationalScreenInfo&gt;&lt;InformationScreenTitleText&gt;").Append(title).Append("&lt;/InformationScreenTitleText&gt;");
				sb.Append("&lt;InformationScreenBodyText&gt;").Append(message).Append("&lt;/InformationScreenBodyText&gt;&lt;/InformationalScreenInfo&gt;");
			}
			sb.Append("&lt;/JobApprovalResponsePayload&gt;").Append("</JobLimitsDeviceClientSchema_JobApprovalResponsePayload></JobApprovalResponse></soap:Body></soap:Envelope>");

			if (Sioux.IsDebug) Sioux.Debug("Returning " + status + " with message '" + message + "' for job " + jobId + " on queue " + this.QueueId);

			return new DspXmlResult(sb.ToString());
		}

	}
}
