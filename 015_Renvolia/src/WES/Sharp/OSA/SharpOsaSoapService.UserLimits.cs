/*
 * Builds the limits XML that a Sharp OSA device receives for the current user's job. It loads the
 * stored OSA preferences and, when quota is enabled, finds the active session, logs that user in
 * (falling back to the queue's anonymous token) and rewrites the remaining monochrome and colour
 * page counts in the sections matching the job type. UserLimits picks those sections from the SOAP
 * request, GetClicks converts the user's account balance and pricing into A4 page counts, and
 * UpdateLimitsNode writes them into the XML. The limits node taken from the preferences object is
 * itself modified and returned.
 */
#region Using directives

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Payment;
using Renvolia.Payment.Pmv;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Models;
using Renvolia.Web.Mvc.Soap;

#endregion

namespace Renvolia.WES.Sharp.OSA
{

	public partial class SharpOsaSoapService : SoapWebService
	{
		#region Fields and properties...
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "SharpOsaSoapService");

		#endregion

		#region Private methods...
		private async Task<XmlNode> UserLimits(int accountId, CancellationToken ct)
		{
			// A null JSON store yields null preferences, which ends in the exception below.
			var osaPrefs = await (OsaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs == null || osaPrefs.LimitsNode == null)
			{
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
			}
			// Without quota, the default limits go back untouched.
			if (!OsaSession.WesInstance.QuotaEnabled) return osaPrefs.LimitsNode;

			var activeSession = await OsaSession.GetActiveSessionAsync(accountId, ct);
			if (activeSession == null)
			{
				// Return default Limits
				if (Sioux.IsError)
					Sioux.Error("Can' retrieve user limits for session " + accountId + " on queue " + OsaSession.QueueId);
				return osaPrefs.LimitsNode;
			}

			// The request is read dynamically, so the member path mfpjobid.JobId.jobtype is
			// resolved only at run time.
			dynamic jobtype = this.SoapRequest.Method;
			string jobType = jobtype.mfpjobid.JobId.jobtype;
			// parameter 'jobid'
			if (string.IsNullOrEmpty(jobType)) throw new ArgumentNullException("job-mode", "Missing or wrong job-mode node.");

			// Get doc with default user limits
			var limits = osaPrefs.LimitsNode;

			var username = activeSession.Login;
			var domain = activeSession.Domain;
			// The login passes no password and uses the caller's remote address as the IP.
			var loginResult = await OsaSession.TryLoginUser(LoginMode.login, username, null, domain, /*ip*/ this.ControllerContext.Request.RemoteAddress, ct);

			Token user;
			// A failed login still produces a token: the anonymous one, for which GetClicks
			// reports zero pages.
			if (!loginResult.IsSuccess(out user, out var _))
			{
				// login failed!
				user = await OsaSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
			}

			switch (jobType.ToUpperInvariant())
			{
				case "PRINT":
				{
					// When accounting is off, print limits keep their default values.
					if (OsaSession.WesInstance.WesAccounting)
					{
						int clicBW, clicC;
						GetClicks(HALLogEntry.PrintJob(false, false, "A4"), user, out clicBW, out clicC);
						UpdateLimitsNode(limits, "PRINT", clicBW, clicC);
						UpdateLimitsNode(limits, "LIST-PRINT", clicBW, clicC);
					}
					break;
				}
				case "COPY":
				{
					int clicBW, clicC;
					GetClicks(HALLogEntry.CopyJob(false, false, "A4"), user, out clicBW, out clicC);
					UpdateLimitsNode(limits, "COPY", clicBW, clicC);
					break;
				}
				case "SCAN":
				{
					int clicBW, clicC;
					GetClicks(HALLogEntry.ScanJob(false, false, "A4"), user, out clicBW, out clicC);
					// A scan job updates both scan-related sections with the same counts.
					UpdateLimitsNode(limits, "SCANNER", clicBW, clicC);
					UpdateLimitsNode(limits, "SCAN-TO-HDD", clicBW, clicC);
					break;
				}
				case "DOCFILING":
				{
					string jobSettingsMode = jobtype.jobsettings.jobmode._sysname;
					// Only the scan-to-HDD job mode of DOCFILING gets limits; any other mode only
					// logs a warning.
					if (string.Equals(jobSettingsMode, "JOB_MODE_SCAN_TO_HDD", StringComparison.OrdinalIgnoreCase))
					{
						int clicBW, clicC;
						GetClicks(HALLogEntry.ScanJob(false, false, "A4"), user, out clicBW, out clicC);
						UpdateLimitsNode(limits, "SCANNER", clicBW, clicC);
						UpdateLimitsNode(limits, "SCAN-TO-HDD", clicBW, clicC);
					}
					else if (Sioux.IsWarning)
					{
						Sioux.Warning("Limits on " + jobType.ToUpperInvariant() + " job type is not implemented. jobMode=" + jobSettingsMode);
					}
					break;
				}
				default:
				{
					if (Sioux.IsWarning)
						Sioux.Warning("Limits on " + jobType.ToUpperInvariant() + " job type is not implemented.");
					break;
				}
			}
			return limits;
		}

		/// <summary>
		/// Shared by all calls to resolve the "osa" prefix used in the XPath queries.
		/// </summary>
		private static readonly XmlNamespaceManager NS = CreateNamespaceManager();

		private void UpdateLimitsNode(XmlNode docLimits, string name, int clic_A4BW, int clic_A4C)
		{
			// Selects the limits child whose sys-name equals the given name.
			XmlNode limitsNode = docLimits.SelectSingleNode("osa:limits[@sys-name='" + name + "']", NS);
			if (limitsNode == null)
			{
				// A missing section stops an attached debugger, is logged, and leaves the document
				// unchanged.
				if (Debugger.IsAttached) Debugger.Break();
				if (Sioux.IsError) Sioux.Error("Can't update " + name + " limits node");
				return;
			}
			XmlNode monochromeNode = limitsNode.SelectSingleNode("osa:property/osa:limit[@sys-name='MONOCHROME']", NS);
			if (monochromeNode != null)
			{
				monochromeNode.InnerText = clic_A4BW + "";
			}
			// Every limit whose sys-name contains COLOR gets the same colour count.
			XmlNodeList colorNodes = limitsNode.SelectNodes("osa:property/osa:limit[contains(@sys-name,'COLOR')]", NS);
			if (colorNodes != null)
				foreach (XmlNode colorNode in colorNodes)
				{
					colorNode.InnerText = clic_A4C + "";
				}
		}

		private void GetClicks(HALLogEntry halJob, Token user, out int clic_A4BW, out int clic_A4C)
		{
			// No known user means no pages allowed in either colour mode.
			if (user == null || user.IsAnonymous)
			{
				clic_A4BW = clic_A4C = 0;
				return;
			}

			//compute pricing
			ExternalJob referenceJob = new ExternalJob(OsaSession.Queue, halJob, user);
			PricingScheme ps = OsaSession.Queue.SelectPricingScheme(user, referenceJob);

			if (ps == null) throw new InvalidOperationException($"Could not retrieve pricingScheme for user {user} and job {referenceJob}");

			// Get pmv account
			IPmvAccount account = OsaSession.GetUserPMV(referenceJob, user, 0);
			// Refreshes the account first so that Remaining is current.
			account.Refresh();

			double costOfA4Clr = ps.EvaluateOnePage(PageFormat.A4, true, false);
			double costOfA4BW  = ps.EvaluateOnePage(PageFormat.A4, false, false);
			// eviter les divisions par 0.
			double clicsA4BW   = Math.Abs(costOfA4BW) < Double.Epsilon ? 9999 : account.Remaining / costOfA4BW;
			double clicsA4Clr  = Math.Abs(costOfA4Clr) < Double.Epsilon ? 9999 : account.Remaining / costOfA4Clr;
			// Counts above 9999 are capped at 9999.
			clic_A4BW          = clicsA4BW > 9999d ? 9999 : (int)clicsA4BW;
			clic_A4C           = clicsA4Clr > 9999d ? 9999 : (int)clicsA4Clr;
			// A negative balance would give negative pages, so the counts are clamped to zero.
			if (clic_A4BW < 0) clic_A4BW = 0;
			if (clic_A4C  < 0) clic_A4C  = 0;
		}
		#endregion

	}

}
