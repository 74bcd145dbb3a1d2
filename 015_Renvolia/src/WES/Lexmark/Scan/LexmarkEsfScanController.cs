/*
 * Handles scan RPC requests from devices at the ~/Scan/1.0/Rpc route and supplies the
 * device-specific steps of ScanRpcControllerBase. A request first gets a device session from a
 * device ID, taken from a header or a request parameter, and activity is recorded on that session.
 * Supported settings are read from the JSON request body, and each ticket ID is a new GUID. A
 * reverse lookup table is built by reflection over LexmarkScanSettings; its camel-cased property
 * names produce the same text as the LexmarkScanTokens values.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Serialization.Json;
using Renvolia.Web.Mvc;
using Renvolia.Web;
using Renvolia.WES.Java;
using Renvolia.WES.Lexmark.Scan.Models;
using Renvolia.WES.Scan;
using Renvolia.WES.Scan.Controllers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.Lexmark.Scan
{
	[MvcController(ControllerName = "LxkScanRpc10", VirtualPath = "~/Scan/1.0/Rpc")]
	public class LexmarkEsfScanController : ScanRpcControllerBase
	{
		private const string DEVICE_ID_HEADER = "X-WES-DeviceID";

		private const string SESSION_ID_HEADER = "X-WES-SessionID";

		public LexmarkEsfScanController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The header takes priority. The deviceID parameter is read only when the header is
			// missing or empty, and an ArgumentException naming the header is thrown when both are
			// absent.
			string d = this.Request.Headers.GetAsString(DEVICE_ID_HEADER);

			string id;
			if (string.IsNullOrEmpty(d))
			{
				id = this.Request.Params["deviceID"];
				if (string.IsNullOrEmpty(id))
					throw new ArgumentException("Missing header", DEVICE_ID_HEADER);
			}
			else
			{
				id = HttpHeader.GetTokenAttribute(d, "ID", d);
			}
			var session = await WesJavaHelper.GetSessionHandler(this.Watchdoc, id, this.Request.RemoteAddress, this.Cancellation);
			// This runs on each successful resolution, recording the request's URI, remote address
			// and user agent before the session is returned.
			session.NotifyDeviceActivity(this.Request.VirtualUri, this.Request.RemoteAddress, this.Request.UserAgent);

			return session;
		}

		protected override Task<Dictionary<string, ScanSettingValues>> GetDeviceSupportedValues()
		{
			// The body must be a JSON object with a SupportedSettings array. Each element's string
			// form becomes a key mapped to null, so only names are reported, and a repeated name
			// makes ToDictionary throw.
			var b = this.Request.GetBodyAsJson().AsObject();

			var supportedSettings = b.GetArray("SupportedSettings");

			return Task.FromResult(supportedSettings.ToDictionary(
				v => v!.ToString(), // parse key
				_ => (ScanSettingValues?)null));
		}

		protected override ConstraintSet GetConstraints()
		{
			return null;
		}

		protected override Task<(bool res, string message, string ticketId, JsonObject values)> StartScanning(JsonObject userSelectedSettings, List<SelectedScanProfileDestination> destinations, string ticketId, string tokenHash, string fileSimu = null)
		{
			return Task.FromResult((true, (string)null, (string)null, (JsonObject)null));
		}

		protected override Task<string> GetNewTicketId()
		{
			return Task.FromResult(Guid.NewGuid().ToString());
		}

		protected override string GetModelsNamespace()
		{
			return "Renvolia.WES.Lexmark.Scan.Models";
		}

		public override Dictionary<string, ReverseLookUpTableSettingOutput> BuildReverseLookupTable()
		{
			var dict = new Dictionary<string, ReverseLookUpTableSettingOutput>(StringComparer.Ordinal);

			var type = typeof(LexmarkScanSettings);
			var properties = type.GetProperties();
			foreach (var prop in properties)
			{
				var propName = prop.Name;
				// Only the first character is lowercased, so ScanWindowTopLeftX becomes
				// scanWindowTopLeftX.
				var camelCaseName = char.ToLower(propName[0]) + propName.Substring(1);

				var propType = prop.PropertyType;

				// Every property gets an entry. If its type matches none of the branches below,
				// the entry stays as newly constructed.
				dict[camelCaseName] = new();

				if (propType.IsEnum)
				{
					dict[camelCaseName].Type = "enum";
					dict[camelCaseName].Values = new();
					var enumValues = Enum.GetValues(propType);
					foreach (var enumValue in enumValues)
					{
						var enumName = enumValue.ToString();
						var code = (int) enumValue;
						// Maps the numeric code, as a decimal string, to the member name, so a
						// member with value 2 gives the key "2". The unboxing cast to int needs an
						// int-backed enum.
						dict[camelCaseName].Values[code.ToString()] = enumName;
					}
				}
				else if (propType == typeof(bool))
				{
					dict[camelCaseName].Type = "bool";
				}
				else if (propType == typeof(int))
				{
					dict[camelCaseName].Type = "int";
				}
				else if (propType == typeof(byte))
				{
					dict[camelCaseName].Type = "byte";
				}
				else if (propType == typeof(string))
				{
					dict[camelCaseName].Type = "string";
				}
			}

			return dict;
		}
	}
}
