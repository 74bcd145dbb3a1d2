/*
 * Serves the scan RPC endpoints that a Xerox EIP device client calls under ~/Scan/1.0/Rpc. Before
 * each action it resolves the device session from the request's deviceId into EipSession, which
 * later device queries and file tasks reuse. Supported values and dynamic constraints come from
 * the scan handler's cache and are fetched from the device only when that cache is empty.
 * StartScanning returns an escaped job ticket, in standard or AltaLink format, for the client to
 * submit. The client then reports the outcome through ScanStarted, polls JobStatus and closes the
 * ticket with EndScanTicket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using Renvolia.Diagnostics.Contracts;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.WES;
using Renvolia.WES.Models;
using Renvolia.WES.Scan;
using Renvolia.WES.Scan.Controllers;
using Renvolia.WES.Scan.Xerox;
using Renvolia.WES.Xerox.EIP;
using Renvolia.WES.Xerox.Scan.Models;
using Renvolia.Web.Mvc;
using Renvolia.Web.Hosting;
using Renvolia.Web.Soap;
using Renvolia.Web.Soap.DspSoap;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Xerox.EIP.Controllers
{
	[MvcController(ControllerName = "EipScanRpc10", VirtualPath = "~/Scan/1.0/Rpc")]
	public class EipScanRpcController : ScanRpcControllerBase
	{
		/// <summary>
		/// One logging sink shared by every instance; each message below is guarded by its level
		/// check so strings are built only when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "EipScanRpcController");

		/// <summary>
		/// Null until OnBeforeActionAsync runs; every action that talks to the device or starts a
		/// file task relies on it.
		/// </summary>
		protected XeroxEipSessionHandler EipSession { get; private set; }

		protected string DeviceId { get; set; }

		public EipScanRpcController(WatchdocContext watchdoc) : base(watchdoc) {}

		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			// Runs before the base hook so EipSession is ready for the action; the direct cast
			// throws if the handler is not a XeroxEipSessionHandler.
			this.EipSession = (XeroxEipSessionHandler)await this.GetSessionHandler();

			return await base.OnBeforeActionAsync(args);
		}

		protected override ConstraintSet GetConstraints()
		{
			// Cached dynamic constraints are added first, then the Xerox ones; either source may
			// be null and is skipped, so with both null the set is empty.
			var constraints = new List<Constraint>();

			var dynamicConstraints = ScanHandler.GetCachedDynamicConstraints();
			if (dynamicConstraints != null)
			{
				constraints.AddRange(dynamicConstraints);
			}

			var Constraints = XeroxConstraintsHelper.GetXeroxConstraints();
			if (Constraints != null)
			{
				constraints.AddRange(Constraints);
			}

			// The set is keyed by each constraint's Id.
			return new ConstraintSet(constraints.Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
		}

		protected override async Task<Dictionary<string, ScanSettingValues>> GetDeviceSupportedValues()
		{
			// A null or empty cache counts as missing and triggers a device query.
			var supportedValues = ScanHandler.GetCachedSupportedValues();

			if (supportedValues == null || supportedValues.Count < 1)
			{
				using (var device = new XeroxEIPDevice(this.EipSession))
				{
					IEnumerable<Constraint> supportedConstraints;
					(supportedValues, supportedConstraints) = await device.GetDeviceSupportedValues(this.Cancellation);
					ScanHandler.SetDynamicConstraintsCache(supportedConstraints);
					ScanHandler.SetSupportedValuesCache(supportedValues);
				}
			}

			return supportedValues;
		}

		/// <summary>
		/// Builds the description of a specific profile for the caller.
		/// </summary>
		/// <param name="profile">current profile</param>
		/// <param name="deviceSupportedValues">Values supported by the device</param>
		public override ProfileDetails BuildProfileDetails(ScanProfile profile, Dictionary<string, ScanSettingValues> deviceSupportedValues)
		{
			Contract.NotNull(profile);
			Contract.NotNull(deviceSupportedValues);

			// Combines handler defaults, the admin's profile values, device support and
			// constraints; GetConstraints rebuilds the constraint set on every call.
			var availableSettings = ScanSettingsComputer.GetAvailableSettings(
				defaultValues: ScanHandler.DefaultScanValues,
				adminSelectedValues: profile.Values,
				deviceSupportedValues: deviceSupportedValues,
				constraintSet: GetConstraints()
			);

			// filter and enrich values with user specific data
			if (profile.AvailableDestinationIds == null)
			{
				// Only a null id list skips the profile: the caller gets null. An empty list goes
				// on to the lookup below.
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + base.QueueId + "] no destinations available for profile[" + profile.Id  + "] skipping it...");
				return null;
			}
			var availableDestinations = ScanHandler.ScanDestinationsManager.GetAvailableScanProfileDestination(profile.AvailableDestinationIds, this.UserToken);
			// Saved destination edits replace the matching available entries. For example, with
			// available {A,B} and modified {B,C}, B is replaced and C is logged and dropped
			// because it is no longer offered.
			if (profile.ModifiedDestinations != null && profile.ModifiedDestinations.Count > 0)
			{
				foreach (string destinationId in profile.ModifiedDestinations.Keys)
				{
					if (!availableDestinations.ContainsKey(destinationId))
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + base.QueueId + "] The destination " + destinationId + " was saved with changes in profile "
						                                   + profile.Id + " but this destination is no longer available for this profile.");
						continue;
					}
					availableDestinations[destinationId] = profile.ModifiedDestinations[destinationId];
				}
			}

			return new ProfileDetails
			{
				AvailableDestinations = availableDestinations,
				SelectedDestinationIds = profile.SelectedDestinationIds,
				AvailableSettings = availableSettings,
				CanBeInherited = profile.CanBeInherited,
				Id = profile.Id,
				Label = profile.Label,
				ProfileVersion = profile.ProfileVersion,
				ProfileType = profile.ProfileType,
				ParentProfileId = profile.ParentProfileId,
				IsValid = profile.IsValid,
				InvalidValues = profile.InvalidValues,
			};

		}

		protected override string GetModelsNamespace()
		{
			return "Renvolia.WES.Xerox.Scan.Models";
		}

		protected override Task<string> GetNewTicketId()
		{
			// A fresh GUID string for each ticket.
			return Task.FromResult(Guid.NewGuid().ToString());
		}

		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The device id is read from the request parameters and passed through unchanged.
			var deviceId = base.Request.Params["deviceId"];
			return XeroxEipHelper.GetSessionHandler(this.Watchdoc, deviceId, this.Cancellation);
		}

		protected override Task<(bool res, string message, string ticketId, JsonObject values)> StartScanning(JsonObject userSelectedSettingsValues, List<SelectedScanProfileDestination> destinations, 
			string ticketId, string hashToken, string fileSimu = null)
		{
			ScanJobTicket scanJobTicket;
			// The queue flag picks the ticket format; ScanStarted sets it to true once an AltaLink
			// retry succeeds, so later tickets on this queue use that format.
			if (Queue.ConfigNode.GetBoolean("netpod/wes/xerox/scan/altalink-format", defaultValue: false))
			{
				scanJobTicket = XeroxScanSettings.ToScanJobTicketAlta(userSelectedSettingsValues);
			}
			else
			{
				scanJobTicket = XeroxScanSettings.ToScanJobTicket(userSelectedSettingsValues);
			}
			((XeroxEipScanHandler)ScanHandler).AddSessionScanStarted(ticketId);
			// Reports success with no message and no ticket id in the tuple; the XML ticket is
			// escaped and sent back in the values with its ticket id.
			return Task.FromResult((true, (string)null, (string)null, JsonObject.FromObject(new
			{
				ScanJobTicket = SecurityElement.Escape(scanJobTicket.Serialize("ScanJobTicket")),
				TicketId = ticketId,
			})));
		}

		[HttpPost]
		public async Task<DspResult> ScanStarted()
		{
			// The callback parameter is forwarded to every response this action returns.
			string callback = base.Request.Params.AsString("callback", null);
			var body = base.Request.GetBodyAsJson().AsObject();
			string status = body.Get<string>("Status", false);
			string jobId = body.Get<string>("JobId", false);
			string ticketId = body.Get<string>("TicketId");
			bool isAltaRetry = body.Get<bool>("IsAltaRetry", false);

			// On success a JobId is required, otherwise the client gets a 400 error.
			if ("Success" == status)
			{
				if (String.IsNullOrEmpty(jobId))
				{
					return Error(WesError.MissingArgument("JobId", "required parameter jobId is null or missing"), callback, HttpStatusCode.BadRequest);
				}

				if (!(ScanHandler is XeroxEipScanHandler xrxScnHandler))
				{
					if (Sioux.IsError)  Sioux.Error("Queue[" + QueueId + "] invalid configuration, scan handler is of type " + ScanHandler.GetType().Name + "...");
					throw new InvalidOperationException("Invalid WES type");
				}

				if (isAltaRetry)
				{
					// The AltaLink ticket was accepted, so the queue switches to that format for
					// later scans.
					Queue.ConfigNode.SetBoolean("netpod/wes/xerox/scan/altalink-format", true);
				}

				int fromPageNb = 0;
				// The job is recorded as Scanning, and the next page number follows the files
				// already stored: two stored files give fromPageNb 3.
				await this.ScanHandler.ScanTicketManager.UpdateScanTicketAsync(ticketId, existing =>
				{
					existing.AddScanJobStatus((jobId, ScanJobStatus.Scanning));
					fromPageNb = (existing.ScanFiles?.Count ?? 0) + 1;
				}, this.Cancellation);

				// Hands the session, job, ticket, starting page, user and culture to the file
				// getter.
				xrxScnHandler.ScanFileGetter.CreateNewRetrieveFilesTask(this.EipSession, jobId, ticketId, fromPageNb, this.UserToken, this.WesSession.GuessCulture());

				// The nonce token is produced only when backup security is enabled; every response
				// in this controller follows the same rule.
				return WesJson(new
				{
					NonceToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null,
				}, callback);
			}

			// Failure path: the device's response, if any, is parsed as a SOAP message and only a
			// fault is examined.
			string response = body.Get<string>("Response");
			string reason = null, message = null;
			if (!String.IsNullOrEmpty(response))
			{
				var soapMsg = response != null ? DspSoapMessage.Parse(response, contentType: null) : null;
				if (soapMsg != null && soapMsg.IsSoapFault)
				{
					// Device busy: workflow scan jobs left in ProcessingStopped are cancelled;
					// Retry is sent only when at least one was found, otherwise execution falls
					// through to DisplayError with no reason or message.
					if (soapMsg.ResultFault.Subcode?.IndexOf("DeviceBusy", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						// the scanner is busy, kill all incomplete entries and retry.
						using (var device = new XeroxEIPDevice(this.EipSession))
						{
							var activeJobs = await device.ListActiveJobs(this.Cancellation);
							var job = activeJobs.Where(j => j.State == XeroxEIPDevice.JobState.ProcessingStopped && j.JobType == "WorkflowScanning").ToList();
							bool hasBlockedJobs = job.Count > 0;
							foreach (var j in job)
							{
								await device.CancelScanJobAsync(j.JobId, this.Cancellation);
							}
							if (hasBlockedJobs)
							{
								return WesJson(new
								{
									Action = "Retry",
									NonceToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null,
								}, callback);
							}
						}
					}
					else
					{
						// A rejected ticket that was not already an AltaLink retry is rebuilt in
						// AltaLink format from the stored user settings; a later ScanStarted reads
						// IsAltaRetry from the body.
						if (soapMsg.ResultFault.Subcode?.IndexOf("JobTicketValidationFailed", StringComparison.OrdinalIgnoreCase) >= 0 && !isAltaRetry)
						{
							var ticket = await this.ScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, this.Cancellation);
							ScanJobTicket scanJobTicket = XeroxScanSettings.ToScanJobTicketAlta(ticket.UserSelectedSettings);

							return WesJson(new
							{
								Action = "RetryAlta",
								ScanJobTicket = SecurityElement.Escape(scanJobTicket.Serialize("ScanJobTicket")),
								NonceToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null,
							}, callback);
						}

						// Any other fault passes its subcode and reason text into the error shown
						// to the user.
						reason = soapMsg.ResultFault.Subcode ?? null;
						message = soapMsg.ResultFault.ReasonText;
					}
				}
			}

			// Reached for a non-success status without a response, a response that is not a fault,
			// a busy device with no stopped jobs, or a failed AltaLink retry.
			return WesJson(new
			{
				Action = "DisplayError",
				Error = WesError.ServerError(reason, message),
				NonceToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null,
			}, callback);
		}

		[HttpPost]
		public async Task<DspResult> JobStatus()
		{
			string callback = base.Request.Params.AsString("callback", null);
			var body = base.Request.GetBodyAsJson().AsObject();
			string ticketId = body.Get<string>("TicketId");

			var ticket = await this.ScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, this.Cancellation);
			// An unknown ticket id yields DisplayError with JobNotFound rather than an HTTP error.
			if (ticket == null)
			{
				return WesJson(new
				{
					Action = "DisplayError",
					Error = WesError.JobNotFound(ticketId),
					NonceToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null,
				}, callback);
			}

			// A ticket with no recorded jobs yields an empty PageStatus map.
			var statuses = ticket.ScanJobStatuses ?? new List<(string JobId, ScanJobStatus Status)>();

			return WesJson(new
			{
				PageStatus = statuses.ToDictionary(
					t => t.JobId, 
					t =>
					{
						string status;
						// PostProcessing, Storing and Stored all map to ScanFileRetrieved; any
						// status not listed here throws NotImplementedException.
						switch (t.Status)
						{
							case ScanJobStatus.PostProcessing:
							case ScanJobStatus.Stored:
							case ScanJobStatus.Storing:
								status = "ScanFileRetrieved";
								break;
							case ScanJobStatus.Cancelled:
								status = "ScanCancelled";
								break;
							case ScanJobStatus.Scanning:
								status = "Scanning";
								break;
							default:
								throw new NotImplementedException($"Unknown page status {t.Status}");
						}
						return status;
					}
				),
				NonceToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null,
			}, callback);
		}

		[HttpPost]
		public async Task<DspResult> EndScanTicket()
		{
			// The handler type is checked before the request body is read.
			if (!(ScanHandler is XeroxEipScanHandler xrxScnHandler))
			{
				if (Sioux.IsError)  Sioux.Error("Queue[" + QueueId + "] invalid configuration, scan handler is of type " + ScanHandler.GetType().Name + "...");
				throw new InvalidOperationException("Invalid WES type");
			}

			string callback = base.Request.Params.AsString("callback", null);
			var body = base.Request.GetBodyAsJson().AsObject();
			string ticketId = body.Get<string>("TicketId");
			bool shouldTriggerSend = false;
			await ScanHandler.ScanTicketManager.UpdateScanTicketAsync(ticketId, ticket =>
			{
				// Marks the ticket so no further scans are expected for it.
				ticket.AllScansStarted = true;
				// All() is true on an empty list, so a ticket with no recorded jobs triggers
				// sending as soon as the scans end. A null list has no job yet: its send is
				// triggered when the files of its jobs are retrieved.
				shouldTriggerSend = ticket.ScanJobStatuses?.All(t => t.Status == ScanJobStatus.Stored || t.Status == ScanJobStatus.Cancelled) ?? false;
			}, this.Cancellation);
			if (shouldTriggerSend)
			{
				if (Sioux.IsInfo)  Sioux.Info("Ticket[" + ticketId + "] retrieved all files, will process send...");
				// Sends the retrieved files for the ticket, then reports the ticket as sent to the
				// handler.
				xrxScnHandler.ScanFileGetter.CreateSendFileTask(this.EipSession, ticketId, null, this.UserToken, this.WesSession.GuessCulture());
				xrxScnHandler.ScanSent(ticketId);
			}
			return WesJson(new { NonceToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null }, callback);
		}
	}
}
