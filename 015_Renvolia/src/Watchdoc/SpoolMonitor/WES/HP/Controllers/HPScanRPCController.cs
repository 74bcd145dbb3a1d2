/*
 * Serves the HP scan RPC endpoints. GetScanSettings checks the scanner status before returning
 * settings. CheckSettings and StartScanning send a scan ticket to the device over SOAP to validate
 * it, and StartScanning then starts the job. Each ticket carries callback URLs that point back to
 * Receive and ScanEvent. The device posts scanned files to Receive, and a succeeded ScanEvent
 * marks the ticket complete. The session handler is resolved from the deviceId request parameter
 * and supplies the HPDevice used for every SOAP call, while the ScanHandler holds the tickets and
 * the cache of supported values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Soap;
using Renvolia.WES;
using Renvolia.WES.HP;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.WES.Models;
using Renvolia.WES.Scan;
using Renvolia.WES.Scan.Controllers;
using Renvolia.WES.Scan.HP;
using ScanTicket = Renvolia.WES.Scan.HP.ScanTicket;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.HP.Controllers
{

	[MvcController(ControllerName = "HPScanRpc10", VirtualPath = "~/1.0/Scan")]
	public class HPScanRPCController : ScanRpcControllerBase
	{
		// ReSharper disable once InconsistentNaming
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("SCAN", nameof(HPScanRPCController));

		/// <summary>
		/// Casts WesSession, so it throws InvalidCastException if the session handler is not an
		/// HPSessionHandler.
		/// </summary>
		public HPDevice HpDevice => ((HPSessionHandler) this.WesSession).HPDevice;

		public HPScanRPCController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var id = Request.Params.AsString("deviceId");
			return HPHelper.GetSessionHandler(Watchdoc, id, Cancellation);
		}

		// ReSharper disable once OptionalParameterHierarchyMismatch
		public override async Task<DspResult> GetScanSettings()
		{
			// The status check runs when the config key is absent, because the default is true;
			// setting the key to false skips it.
			if (Queue.ConfigNode.GetBoolean("netpod/wes/scan/test-scanner-status", true))
			{
				SoapRequest soapRequest = await this.HpDevice.SendSoapCommand(new Func<HPSoapCommand>(HPSoapMessageBuilder.GetScannerStatus), Cancellation);
				SoapRequest soapRespone = soapRequest;
				ScannerStatusResult scannerStatus = ScannerStatusResult.ParseFrom(soapRespone);
				// A status response that cannot be parsed is treated as an unavailable scanner.
				if (scannerStatus == null)
				{
					// ReSharper disable once LogMessageTemplateInscrutable (kind of WONTFIX)
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] could not retreive scanner status, considering it is offline...");
					return this.Error(new WesError
					{
						Code = WesErrorCode.InvalidOperation,
						Reason = "scanner_unavailable"
					});
				}
				// Reasons are tested in priority order: offline, busy, ADF output bin full, then a
				// generic fallback. The ADF reason needs ThreeStateBool.True, so an unknown bin
				// state falls through to scanner_unavailable.
				if (!scannerStatus.IsScannerAvailable())
				{
					if (!scannerStatus.IsOnline)
						return this.Error(new WesError
						{
							Code = WesErrorCode.InvalidOperation,
							Reason = "scanner_offline"
						});
					if (scannerStatus.IsBusy)
						return this.Error(new WesError
						{
							Code = WesErrorCode.InvalidOperation,
							Reason = "scanner_busy"
						});
					if (scannerStatus.IsAdfOutBinFull == ThreeStateBool.True)
						return this.Error(new WesError
						{
							Code = WesErrorCode.InvalidOperation,
							Reason = "adf_outbin_full"
						});
					return this.Error(new WesError
					{
						Code = WesErrorCode.InvalidOperation,
						Reason = "scanner_unavailable"
					});
				}
			}

            // Reached only when the check is disabled or the scanner reports itself available.
            return await base.GetScanSettings();
		}

		[HttpPost("~/{ticketId}/Receive")]
		public async Task<DspResult> Receive(string ticketId)
		{
			// A non-multipart request throws instead of returning an error result.
			if(!Request.IsMultiPart)
				throw new InvalidOperationException("Expecting multipart message but got " + Request.ContentType);

			var multipart = Request.GetAsMultiPartMessage();

			for(int i = 0; i < multipart.Count; i++)
			{
				string sectionName = multipart.GetSectionName(i);

				// filename="image.jpg" (Part0)
				if (sectionName.StartsWith("ScanData", StringComparison.Ordinal))
				{
					var scanTicket = await this.ScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, Cancellation);
					// Substring(8) drops the eight characters of "ScanData", so "ScanData3" gives
					// index 3. A bare "ScanData" leaves an empty string, the parse fails, and the
					// index becomes the number of files already on the ticket: with 2 files, it is
					// 2.
					if (!int.TryParse(sectionName.Substring(8), out var index))
					{
						index = scanTicket.ScanFiles?.Count ?? 0;
					}

					byte[] data = multipart.GetSectionBody(i);
					// Path.GetFileName strips any directory part from the name the device
					// supplied.
					string filename = Path.GetFileName(this.ExtractFileName(multipart.GetSectionContentDisposition(i)));
					string contentType = multipart.GetSectionContentType(i);

					using(var ms = new MemoryStream(data))
					{
						await this.ScanHandler.NewFileComplete(ticketId, filename, Path.GetExtension(filename), contentType, index, ms, Cancellation);
					}
				}
			}
			// Success is returned even when the message held no ScanData section.
			var retVal = DspResult.Success;
			Logger.DumpDspResponse(WesTraceLevel.RPC, retVal, Response);
			return retVal;
		}

		[HttpPost("~/{ticketId}/ScanEvent")]
		public async Task<DspResult> ScanEvent(string ticketId)
		{
			//sample body : http://h10325.www1.hp.com/ctg/Manual/c02564465.pdf
			var xDoc = Request.GetBodyAsXml();
			var soapMessage = new SoapMessage(xDoc);
			var scanEvent = ScanJobEvent.ParseFrom(soapMessage);

			if (Sioux.IsInfo) Sioux.Info($"Received scan event for ScanTicket[{ticketId}] status is '{scanEvent.ResultCode}'");

			// Events that did not succeed are still acknowledged with Success, but the ticket is
			// left incomplete.
			if(scanEvent.ResultCode != ScanJobResult.Succeeded)
			{
				var retValFail = DspResult.Success;
				Logger.DumpDspResponse(WesTraceLevel.RPC, retValFail, this.Response);
				return retValFail;
			}

			if (Sioux.IsInfo) Sioux.Info("ScanTicket[" + ticketId + "] seems complete, triggering send..");
			await ScanHandler.MarkTicketAsComplete(ticketId, Cancellation);

			var retVal = DspResult.Success;
			Logger.DumpDspResponse(WesTraceLevel.RPC, retVal, this.Response);
			return retVal;
		}

		[HttpPost]
		public async Task<DspResult> CheckSettings()
		{
			var callback = Request.Params.AsString("callback");
			var isLogged = await CheckLogin(Request, UserToken);
			if(!isLogged)
			{
				// ReSharper disable once LogMessageTemplateInscrutable (kind of WONTFIX)
				if(Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] StartScanning called but cannot continue, session lost...");
				// default(HttpStatusCode) passes the value 0.
				return Error(WesError.InvalidSessionId("Invalid session id, please login again"), callback, default(HttpStatusCode));
			}

			var userSelectedSettingsValues = Request.GetBodyAsJson().AsObject();

			// Validation needs receiver URLs inside the ticket, so a placeholder ticket id is used
			// because no real job is started here.
			var scanReveiverUrl = this.HpDevice!.FormatUri(this.ActionUrl(nameof(Receive), new { queueId = Queue.Id, ticketId = "fakeIdForCheck" }), this.HpDevice.UseSsl);
			var scanEventReceiverUrl = this.HpDevice!.FormatUri(this.ActionUrl(nameof(ScanEvent), new { queueId = Queue.Id, ticketId = "fakeIdForCheck" }), this.HpDevice.UseSsl);
			var ticket =  ScanTicket.FromSelectedValues(userSelectedSettingsValues, scanEventReceiverUrl, scanReveiverUrl);
			var soapResponse = await HpDevice.SendSoapCommand(() => HPSoapMessageBuilder.ValidateScanTicket(ticket), Cancellation, 5000);
			var result = ScanTicketValidationResult.ParseFrom(soapResponse);
			if(result == null)
			{
				return Error(WesError.ServerError("invalid_message", "unable to parse validation result..."), callback);
			}

			if(!result.IsScanTicketValid)
			{
				// An invalid ticket with no listed properties is a server error; one with listed
				// properties falls through and is reported below.
				if(result.InvalidProperties.Count == 0)
				{
					if(Sioux.IsWarning) Sioux.Warning("Scan ticket is invalid but not due to scan settings, use WESTraces to diagnose...");
					return Error(WesError.ServerError("invalid_properties", "invalid scan ticket"), callback, HttpStatusCode.InternalServerError);
				}
			}

			// Properties that conflict with the colour mode are grouped under Tokens.ColorMode,
			// and those that conflict with the file type under Tokens.FileType; others keep their
			// own key. For example, Resolution conflicting with colour mode plus an invalid Duplex
			// gives {ColorMode: [Resolution], Duplex: [Duplex]}.
			var invalidSettingsByKey = result.InvalidProperties.GroupBy(kvp => kvp.Value == ValidationCode.ConflictsWithColorMode ? Tokens.ColorMode : kvp.Value == ValidationCode.ConflictsWithFileType ? Tokens.FileType : kvp.Key)
				.ToDictionary(ig => ig.Key, ig => ig.Select(kvp => kvp.Key).ToList());
			//adding all incompatible values
			var simulatedUserSelectedValues = invalidSettingsByKey.SelectMany(kvp => kvp.Value.Contains(kvp.Key) ? kvp.Value : new List<string>(kvp.Value) {kvp.Key}).Select(k => KeyValuePair.Create(k, userSelectedSettingsValues.Get<JsonValue>(k, false))).ToDictionary();
			// When the ticket is valid, both dictionaries come back empty and valid is true.
			return WesJson(new {valid = result.IsScanTicketValid, invalid_props = invalidSettingsByKey, sim_user_props = simulatedUserSelectedValues}, callback, JsonSettings);
		}

		public string ExtractFileName(string contentDisposition)
		{
			Contract.NotNull(contentDisposition, nameof(contentDisposition));
			// Returns null when the header has no filename parameter.
			var filenameParamIndex = contentDisposition.IndexOf("filename=", StringComparison.Ordinal);
			if(filenameParamIndex >= 0)
			{
				// Adding 10 skips the nine characters of "filename=" plus the opening quote.
				var tmpFilename = contentDisposition.Remove(0, filenameParamIndex + 10);
				// Cuts one character before the first ';' or drops the last character, removing
				// the closing quote. For example, image.jpg"; size=1 gives image.jpg, and so does
				// image.jpg".
				tmpFilename = tmpFilename.IndexOf(';') > 0 ? tmpFilename.Substring(0, tmpFilename.IndexOf(';') - 1) : tmpFilename.Substring(0, tmpFilename.Length - 1);
				return tmpFilename;
			}
			return null;
		}

        protected override async Task<Dictionary<string, ScanSettingValues>> GetDeviceSupportedValues()
		{
           // Devices are queried only on a cache miss; the result is stored in the ScanHandler for
           // later calls.
           var cachedSupportedValues = ScanHandler.GetCachedSupportedValues();
           if (cachedSupportedValues != null)
           {
	           return cachedSupportedValues;
           }

           var session = (HPSessionHandler) this.WesSession;
		   // Assumes the ScanHandler is an HpOxpdScanHandler; any other handler throws on the
		   // cast.
		   var supportedSettingsFromDevice = await ((HpOxpdScanHandler)this.ScanHandler).GetSupportedSettingsFromDevice(session.HPDevice, Cancellation);
		   cachedSupportedValues = supportedSettingsFromDevice;
		   ScanHandler.SetSupportedValuesCache(cachedSupportedValues);
			return cachedSupportedValues;
		}

		protected override ConstraintSet GetConstraints()
		{
			// No constraints are applied between settings for HP devices.
			return new ConstraintSet();
		}

		protected override async Task<(bool res, string message, string ticketId, JsonObject values)> StartScanning(JsonObject userSelectedSettingsValues, List<SelectedScanProfileDestination> destinations, string ticketId, string hashToken, string fileSimu = null)
		{
            // The real ticket id goes into both callback URLs, so the device's uploads and events
            // reach this ticket.
            string scanReveiverUrl = HpDevice.FormatUri(this.ActionUrl(nameof(Receive), new { queueId = Queue.Id, ticketId = ticketId }), HpDevice.UseSsl);
			string scanEventReceiverUrl = HpDevice.FormatUri(this.ActionUrl(nameof(ScanEvent), new { queueId = Queue.Id, ticketId = ticketId }), HpDevice.UseSsl);
			var ticket =  ScanTicket.FromSelectedValues(userSelectedSettingsValues, scanEventReceiverUrl, scanReveiverUrl);

			var scanTicket = await ScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, Cancellation);

			// The ticket must already exist in the manager. Otherwise the call fails with
			// "missing_ticket" and a descriptive text.
			if (scanTicket == null)
			{
				// ReSharper disable once LogMessageTemplateInscrutable (WONTFIX)
				if(Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] will not start scanning, cannot find scanTicket[{ticketId}]");
				return (false, "missing_ticket", "unable to find ScanTicket[" + ticketId + "]", null);
			}

			// The ticket is validated again right before the job starts, even if CheckSettings
			// already accepted it.
			var response = await HpDevice.SendSoapCommand(() => HPSoapMessageBuilder.ValidateScanTicket(ticket), this.Cancellation);

			// The device's fault code and reason are passed back; both are null if the response
			// carries no fault.
			if(response.HasFailed || response.HasFaulted)
			{
				return (false, response.ResultFault?.FaultCode, response.ResultFault?.ReasonText, null);
			}

			var result = ScanTicketValidationResult.ParseFrom(response);

			if(result == null)
			{
				// A validation response that cannot be parsed yields a failure with all other
				// elements null.
				return (false, null, null, null);
			}

			if(!result.IsScanTicketValid)
			{
				if(result.InvalidProperties.Count == 0)
				{
					if(Sioux.IsWarning) Sioux.Warning("Scan ticket is invalid but not due to scan settings, use WESTraces to diagnose...");
					return (false, "unknown_error", null, null);
				}
				// The invalid properties are returned as JSON so the caller can show which
				// settings were rejected.
				return (false, "invalid_ticket", null, JsonObject.FromObject(result.InvalidProperties));
			}
            // The UI context id is fetched only after validation passes and is needed by the start
            // command.
            var instanceId = await HpDevice.ContextStore.GetUiContextId(Cancellation);

            var sendStartScanJob = await HpDevice.SendSoapCommand(() => HPSoapMessageBuilder.StartScanJob(instanceId, "WATCHDOC", ticket), Cancellation);
            
            if (sendStartScanJob.HasFailed || sendStartScanJob.HasFaulted)
            {
                // A failed start returns the same fault details as a failed validation.
                return (false, sendStartScanJob.ResultFault?.FaultCode, sendStartScanJob.ResultFault?.ReasonText, null);
            }

            return (true, null, null, null); //everything is peachy !
        }

		protected override Task<string> GetNewTicketId()
		{
			// Each new ticket id is a fresh GUID string.
			return Task.FromResult(Guid.NewGuid().ToString());
		}

		protected override string GetModelsNamespace()
		{
			return "Renvolia.WES.HP.Scan.Models.Nope";
		}
	}
}
