/*
 * Serves scan RPC requests under ~/Scan/Rpc for simulated devices that have no real scanner. Each
 * override picks its behaviour from a brand, which is resolved again from the current queue on
 * every read. Supported values are loaded from per-brand files under the data folder's
 * ScanSimulatorData directory. For Xerox, GetDeviceSupportedValues stores dynamic constraints in
 * the ScanHandler cache and GetConstraints reads them back, so those constraints are included only
 * once supported values have been loaded. Scanning is simulated: the ticket is marked complete and
 * a stored file is delivered as the scanned page.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Simulator30.Controllers
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Soap;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using Renvolia.WES;
	using Renvolia.WES.KonicaMinolta;
	using Renvolia.WES.KonicaMinolta.OpenAPI;
	using Renvolia.WES.Scan;
	using Renvolia.WES.Scan.Controllers;
	using Renvolia.WES.Scan.KonicaMinolta;
	using Renvolia.WES.Simulator30;
	using Renvolia.WES.Xerox.EIP;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using System.Xml;
	using System.IO;
	using Renvolia.Web;
	using Renvolia.WES.Sharp;
	using Renvolia.WES.Sharp.OSA;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Sharp;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Xerox;

	[MvcController(ControllerName = "SimuScanRpc", VirtualPath = "~/Scan/Rpc")]
	public class Simulator30ScanRpcController : ScanRpcControllerBase
	{
		/// <summary>
		/// Resolved from the queue on every read, with Km passed to the helper as the default
		/// brand.
		/// </summary>
		public SupportedScanBrand Brand
		{
			get { return Simulator30Helper.GetScanBrand(this.Queue, SupportedScanBrand.Km); }
		}

		private readonly SiouxSink Sioux = new SiouxSink("WES", nameof(Simulator30ScanRpcController));


		#region Constructors...

        public Simulator30ScanRpcController(WatchdocContext watchdoc)
			: base(watchdoc) { }

		#endregion

		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The queue is identified by the optional "deviceId" request parameter first, then by
			// the "queueId" header. If both are empty, the contract fails and reports "deviceId".
			string queueId = Request.Params.AsString("deviceId", required: false);
			if (string.IsNullOrEmpty(queueId))
			{
				queueId = Request.Headers["queueId"];
			}
			Contract.NotNullOrEmpty(queueId, "deviceId");
			if (this.Sioux.IsProfile) this.Sioux.Profile($"Received request from queue with Id[{queueId}], trying to match it...");
            return Simulator30Helper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation);
		}

		/// <summary>
		/// Each brand parses its own simulator file. An unrecognised brand gets an empty dictionary
		/// rather than null.
		/// </summary>
		protected override async Task<Dictionary<string, ScanSettingValues>?> GetDeviceSupportedValues()
		{
			SupportedScanBrand brand = this.Brand;
			switch (brand)
			{
				case SupportedScanBrand.Lexmark:
					var path = Path.Combine(PathEnv.MapPath("%data%"), "ScanSimulatorData", "supported_lexmark.json");
					var jsonSettings = CrystalJson.ParseObjectFrom(path);
					// The Lexmark file only lists setting names. A missing file result or a
					// missing array returns null.
					var availableScanSettings = jsonSettings?.GetArray("SupportedSettings", true);
					if (availableScanSettings == null) return null;
					// Only the keys matter here, because every value is left at default. Distinct
					// prevents ToDictionary from throwing on repeated names: for example,
					// ["Color","Color","Duplex"] yields the keys Color and Duplex.
					return availableScanSettings.Distinct().ToDictionary(v => v.ToString(), v => default(ScanSettingValues)!);

				case SupportedScanBrand.Km:
					var kmPath = Path.Combine(PathEnv.MapPath("%data%"), "ScanSimulatorData", "supported_km.xml");
					XmlDocument kmSupportedSettings = new XmlDocument();
					kmSupportedSettings.Load(kmPath);
					var messageRoot = kmSupportedSettings.DocumentElement;
					var kmMsg = new KmOpenApiMessage(messageRoot!);
					return KmScanSettings.ParseDeviceSupportedValues(kmMsg);

				case SupportedScanBrand.Xerox:
					var xeroxPath = Path.Combine(PathEnv.MapPath("%data%"), "ScanSimulatorData", "supported_xerox.xml");
					XmlDocument xeroxSupportedSettings = new XmlDocument();
					xeroxSupportedSettings.Load(xeroxPath);
					var (scanSettings, dynamicConstraints) = XeroxEIPDevice.ParseSupportedValues(xeroxSupportedSettings.DocumentElement);
					// The cache written here is what GetConstraints reads for Xerox, so this must
					// run first for the dynamic constraints to take effect.
					ScanHandler.SetDynamicConstraintsCache(dynamicConstraints);
					return scanSettings;
				case SupportedScanBrand.Sharp:
					var sharpPath = Path.Combine(PathEnv.MapPath("%data%"), "ScanSimulatorData", "supported_sharp.xml");
					XmlDocument sharpDoc = new XmlDocument();
					sharpDoc.Load(sharpPath);
					var soapMsg = new OsaSoapMessage(new SoapMessage(sharpDoc));
					return SharpOsaDevice.ParseAvailableScanSettings(soapMsg, this.QueueId);

				default:
					return new Dictionary<string, ScanSettingValues>();
			}
		}

		/// <summary>
		/// Only Xerox gets its own profile details. Every other brand falls through to the base
		/// implementation.
		/// </summary>
		public override ProfileDetails? BuildProfileDetails(ScanProfile profile, Dictionary<string, ScanSettingValues> deviceSupportedValues)
		{
			SupportedScanBrand brand = this.Brand;
			switch (brand)
			{

				case SupportedScanBrand.Xerox:

					Contract.NotNull(profile, nameof(profile));
					Contract.NotNull(deviceSupportedValues, nameof(deviceSupportedValues));

					// With addNotAvailableValues set to false, values that the device does not
					// support are left out.
					var availableSettings = ScanSettingsComputer.GetAvailableSettings(
						ScanHandler.DefaultScanValues, profile.Values, deviceSupportedValues, this.GetConstraints(), addNotAvailableValues: false);

					// A profile with no destination ids is skipped by returning null, and the
					// caller receives no details for it.
					if (profile.AvailableDestinationIds == null)
					{
						if (this.Sioux.IsWarning) this.Sioux.Warning($"Queue[{this.QueueId}] no destinations available for profile[{profile.Id}] skipping it...");
						return null;
					}

					var availableDestinations = ScanHandler.ScanDestinationsManager.GetAvailableScanProfileDestination(profile.AvailableDestinationIds!, this.UserToken);

					//add modified destinations and apply overrides on available destinations if necessary
					if (
						profile.ModifiedDestinations != null
						&& profile.ModifiedDestinations.Count > 0
					)
					{
						// A saved destination override replaces the entry only if its id is still
						// available. For example, with available {A,B} and modified {B,C}, B is
						// replaced while C is logged and ignored.
						foreach (var modifiedId in profile.ModifiedDestinations.Keys)
						{
							if (!availableDestinations.ContainsKey(modifiedId))
							{
								if (this.Sioux.IsWarning) this.Sioux.Warning($"Queue[{this.QueueId}] The destination {modifiedId} was saved with changes in profile {profile.Id} but this destination is no longer available for this profile.");
								continue;
							}

							var modified = profile.ModifiedDestinations[modifiedId];
							availableDestinations[modifiedId] = modified;
						}
					}

					var details = new ProfileDetails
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
						InvalidValues = profile.InvalidValues
					};

					return details;
			}
			return base.BuildProfileDetails(profile, deviceSupportedValues);
		}

		/// <summary>
		/// Lexmark and unrecognised brands have no constraints. The other brands build a
		/// ConstraintSet keyed by each constraint's Id.
		/// </summary>
		protected override ConstraintSet? GetConstraints()
		{
			SupportedScanBrand brand = this.Brand;
			switch (brand)
			{
				case SupportedScanBrand.Lexmark:
					return null;
				case SupportedScanBrand.Km:
					return new ConstraintSet(KmConstraintsHelper.GetKmConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
				case SupportedScanBrand.Xerox:
					List<Constraint> constraints = new List<Constraint>();
					// Dynamic constraints cached by GetDeviceSupportedValues are added first,
					// followed by the static Xerox constraints. Either source may be missing.
					var cached = ScanHandler.GetCachedDynamicConstraints();
					if (cached != null)
					{
						constraints.AddRange(cached);
					}
					var xeroxConstraint = XeroxConstraintsHelper.GetXeroxConstraints(false);
					if (xeroxConstraint != null)
					{
						constraints.AddRange(xeroxConstraint);
					}
					return new ConstraintSet(constraints.Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
				case SupportedScanBrand.Sharp:
					return new ConstraintSet(SharpConstraintsHelper.GetSharpConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
				default:
					return null;
			}
		}

		/// <summary>
		/// No device is contacted. The chosen file, or "marketing.jpg" by default, is read from
		/// ScanSimulatorFiles. On failure, the second slot holds the HTTP 500 code as text and the
		/// third holds the error text.
		/// </summary>
		protected override async Task<(bool res, string? message, string? ticketId, JsonObject? values)> StartScanning
		(JsonObject? userSelectedSettingsValues, List<SelectedScanProfileDestination> destinations, string ticketId, string hashToken, string? fileSimu = null)
		{
			fileSimu ??= "marketing.jpg";
			string filePath = Path.Combine(PathEnv.MapPath("%data%"), "ScanSimulatorFiles", fileSimu);
			if (!File.Exists(filePath))
			{
				return (false, ((int) HttpStatusCode.InternalServerError).ToString(), $"Could not find file located on '{filePath}'", null);
			}
			try
			{
                // The ticket is marked complete before the file is handed over.
                await this.WesSession.WesScanHandler.MarkTicketAsComplete(ticketId, this.Cancellation);
                using (var fileStream = File.OpenRead(filePath))
				{
					using (var ms = new MemoryStream())
					{
						fileStream.CopyTo(ms);
						// Rewinding is needed after CopyTo, otherwise NewFileComplete would read
						// from the end of the buffer and get no data.
						ms.Position = 0;
						// The file is delivered as page 1, with its name split into base name and
						// extension, for example "marketing" and ".jpg".
						await this.WesSession.WesScanHandler.NewFileComplete(ticketId, Path.GetFileNameWithoutExtension(filePath), Path.GetExtension(filePath), null, pageNb: 1, ms, this.Cancellation);
					}
				}
			}
			catch (Exception ex)
			{
                if (this.Sioux.IsError) this.Sioux.Error("Failed to start scan", ex);
				return (false, ((int) HttpStatusCode.InternalServerError).ToString(), $"Could not start scan. Error was: '{ex.Message}'.", null);
			}
			// The tuple is positional, so these element names do not change which slot each value
			// fills.
			return (canStart: true, errorCode: null, errorReason: null, errorDetails: null);
		}

		/// <summary>
		/// Lexmark, Xerox and Sharp tickets are random GUIDs. Km asks its OpenAPI scan handler for
		/// an id. Unrecognised brands return null.
		/// </summary>
		protected override async Task<string?> GetNewTicketId()
		{
			switch (this.Brand)
			{
				case SupportedScanBrand.Lexmark:
					return Guid.NewGuid().ToString();
				case SupportedScanBrand.Km:
					var kmScan = ScanHandler as KmOpenApiScanHandler ?? throw new InvalidOperationException("Could not instanciate KmScanHandler for queue " + QueueId);
					return kmScan.GetNewTicketId();
				case SupportedScanBrand.Xerox:
					return Guid.NewGuid().ToString();
				case SupportedScanBrand.Sharp:
					var scanSession = WesSession as SharpOsaSessionHandler ?? throw new InvalidOperationException("Could not instanciate KmScanHandler for queue " + QueueId);
					// If the session has no OSA JSON store, this resolves to null preferences. For
					// Sharp, a GUID is issued only when preferences can be read.
					var osaPrefs = await (scanSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(null));
					if (osaPrefs is null)
					{
						if (this.Sioux.IsWarning) this.Sioux.Warning($"Queue[{this.QueueId}] Cannot create job on device, could not retrieve osa preferences...");
						return null;
					}
					return Guid.NewGuid().ToString();
				default:
					return null;
			}
		}

		/// <summary>
		/// Gives the namespace used to look up scan models for the current brand, with a fixed
		/// string returned for unrecognised brands.
		/// </summary>
		protected override string GetModelsNamespace()
		{
			switch (this.Brand)
			{
				case SupportedScanBrand.Lexmark:
					return "Renvolia.WES.Lexmark.Scan.Models";
				case SupportedScanBrand.Km:
					return "Renvolia.WES.KonicaMinolta.Scan.Models";
				case SupportedScanBrand.Xerox:
					return "Renvolia.WES.Xerox.Scan.Models.Nope";
				case SupportedScanBrand.Sharp:
					return "Renvolia.WES.Sharp.OSA.Models";
				default:
					return "nope";
            }
		}
	}
}
