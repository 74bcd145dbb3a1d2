using System;
using System.Collections.Generic;
using System.Linq;
#if FULLDEBUG
#endif      

#if __VOLUNTEERED_WADL__
using System.Xml.XPath;
#endif

using System.Xml.Serialization;
using System.Threading.Tasks;

#if __FAULT_TOLERANCE__
using Renvolia.Serialization.FaultTolerance;
#endif
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Text;
using Renvolia.Collections;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Web.Mvc;
using Renvolia.Web.Soap;

#if __VOLUNTEERED_WADL__
using net.maatvision.metadata;
#endif


using DTime = System.TimeSpan;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.WES.Kyocera;
using Renvolia.WES.Java;
using Renvolia.Printing.Ipp;
using Renvolia.WES.Scan.Controllers;
using Renvolia.WES.Scan;
using Renvolia.WES.Models;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Kyocera.HyPAS.Controllers
{
	[MvcController(ControllerName = "HyPASScanRpc30", VirtualPath = "~/3.0/Scan/Rpc")]
	public class KyoceraHyPASRpcScanController: ScanRpcControllerBase
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WeScan", "KyoceraHyPASRpcScanController");

		#region Constructor(s)...

		public KyoceraHyPASRpcScanController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		#endregion



		#region Behabior-specific Abstract Methods...

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string deviceId = Request.Headers.GetAsString("X-WES-DeviceID", defaultValue: null);
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = Request.Params["deviceID"];
				if (string.IsNullOrEmpty(deviceId))
				{
					throw new ArgumentException("Missing header", "X-WES-DeviceID");
				}
			}
			else
			{
				deviceId = HttpHeader.GetTokenAttribute(deviceId, "ID", deviceId);
			}

			var session = await Renvolia.WES.Java.WesJavaHelper.GetSessionHandler(Watchdoc, deviceId, Request.RemoteAddress, Cancellation);
			Contract.Assert(session != null);

			session.NotifyDeviceActivity(Request.VirtualUri, Request.RemoteAddress, Request.UserAgent);

			return session;
		}

		protected override ConstraintSet GetConstraints()
		{
			return new ConstraintSet(KyoceraConstraintsHelper.GetKyoConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
		}

		protected override Task<Dictionary<string, ScanSettingValues>> GetDeviceSupportedValues()
		{
			JsonObject body = Request.GetBodyAsJson().AsObject(false);
			// note: body may be null (or not... depends)
			Dictionary<string, JsonObject> supportedSettingsJson = body?.Get<Dictionary<string, JsonObject>>($"SupportedSettings", required: false);

			if (supportedSettingsJson != null)
			{
				Dictionary<string, ScanSettingValues> values = new Dictionary<string, ScanSettingValues>(supportedSettingsJson.Count);

				foreach (var jsonDest in supportedSettingsJson)
				{
					var type = jsonDest.Value.Get<string>("Type");

					// settingsValues
					if (type == "ClosedSet")
					{
						var code = jsonDest.Value.Get<List<JsonValue>>("Values");
						if (code == null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"Queue[{QueueId}] skipping supported setting with key[{jsonDest.Key}], no values...");
							}
							continue;
						}
						values.Add(jsonDest.Key, ScanSettingValues.FromValues(code));
					}
					else if (type == "Range")
					{
						var code = jsonDest.Value.Get<List<JsonValue>>("Values");
						if (code == null || code.Count != 2)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"Queue[{QueueId}] skipping supported setting with key[{jsonDest.Key}], no values, or invalid value count...");
							}
							continue;
						}
						values.Add(jsonDest.Key, ScanSettingValues.FromRange(code[0].ToInt32(), code[1].ToInt32()));
					}
				}

				ScanHandler.SetSupportedValuesCache(values);
				return Task.FromResult(values);
			}
			else
			{
				Dictionary<string, ScanSettingValues> supportedValues = ScanHandler.GetCachedSupportedValues(true);

				if (supportedValues == null && Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] could not retreive supported settings, not present in request nor in cache, returning null...");
				}

				return Task.FromResult(supportedValues);
			}
		}

		protected override string GetModelsNamespace()
		{
			return null;
		}

		protected override Task<string> GetNewTicketId()
		{
			return Task.FromResult(Guid.NewGuid().ToString());
		}

		protected override Task<(bool res, string message, string ticketId, JsonObject values)> StartScanning(JsonObject userSelectedSettingsValues, List<SelectedScanProfileDestination> destinations, string ticketId, string hashToken, string fileSimu = null)
		{
			userSelectedSettingsValues.Add("Id", ticketId);

			return Task.FromResult((confirmScanning: true, confirmError: (string)null, confirmErrorMessage: (string)null, userSelectedSettingsValues));
		}

		#endregion
	}
}
