/*
 * Serves a PNG chart of server or queue statistics for a single HTTP GET route. GetGraph checks
 * the request in a fixed order: type and field must be present, then the type and its field name
 * must be known, then the view, with defaults filled in for the view and the image size. A missing
 * parameter gets a JSON error body from MakeError, while the other rejections go through the base
 * class's InvalidParameter. Only after every check passes does it ask the Watchdoc context to
 * render the graph and return the image bytes.
 */
using System;
using System.Net;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.Watchdoc.SpoolMonitor.API.GraphApi._10
{
	public sealed class GraphApi10Controller : MvcController
	{
		private static readonly SiouxSink Sioux = new("GraphApi", "GraphApi10Controller");

		/// <summary>
		/// Context whose Crystal renderer draws the graph; set once in the constructor.
		/// </summary>
		private WatchdocContext Watchdoc { get; }

		public GraphApi10Controller(WatchdocContext watchdoc)
		{
			// The context is required because GetGraph has no other way to render an image.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		/// <summary>
		/// Accepts only the 2xx range, so 204 gives true while 304 and 400 give false.
		/// </summary>
		private bool IsSuccessStatusCode(HttpStatusCode statusCode)
		{
			var statusCodeValue = (int)statusCode;
			return statusCodeValue >= 200 && statusCodeValue <= 299;
		}

		/// <summary>
		/// Builds an error response: a compact JSON envelope with version "1.0", the source, and an
		/// error holding code, reason and optional details, sent with the given status. A success
		/// status throws instead, so an error payload can never go out with a 2xx code. Each call
		/// also logs a warning.
		/// </summary>
		private DspResult MakeError(string source, HttpStatusCode statusCode, string code, string reason, JsonObject? details = null)
		{
			if (this.IsSuccessStatusCode(statusCode))
				throw new InvalidOperationException($"{(int)statusCode} is not an error StatusCode !");

			if (Sioux.IsWarning) Sioux.Warning($"Returning {source} error for request: [{code}] {reason}");

			var payload = new ApiErrorResponseViewModel
			{
				Version = "1.0",
				Source = source,
				Error = new ApiErrorViewModel
				{
					Code = code,
					Details = details,
					Reason = reason
				},
			};

			return new DspJsonResult(JsonValue.FromValue(payload), CrystalJsonSettings.JsonCompact, statusCode: statusCode);
		}

		/// <summary>
		/// Gives a 400 "invalid_request" error whose details name the parameter and give the reason
		/// "required".
		/// </summary>
		private DspResult MissingParameter(string paramName)
		{
			return this.MakeError("client",
				HttpStatusCode.BadRequest,
				"invalid_request",
				$"The required parameter '{paramName}' is missing.",
				new JsonObject
				{
					[ "paramName" ] = paramName,
					[ "reason" ] = "required",
				});
		}

		private DspResult InvalidParameter(string reason)
			=> this.MakeError("client", HttpStatusCode.BadRequest, "invalid_request", reason);

		/// <summary>
		/// Each query value arrives as a string, or as an int for the size. Any validation failure
		/// returns an error before rendering starts.
		/// </summary>
		[HttpGet("~/1.0/graph")]
		public DspResult GetGraph(
			string? type,
			string? field,
			string? filter_server,
			string? filter_queue,
			string? filter_queuegroup,
			string? view,
			string? style,
			string? date_from,
			string? date_to,
			int width,
			int height,
			string? background,
			string? culture)
		{
			// An empty string counts as missing, the same as an absent parameter.
			if (string.IsNullOrEmpty(type))
				return this.MissingParameter("type");
			if (string.IsNullOrEmpty(field))
				return this.MissingParameter("field");

			// The view is lowercased so the view switch below matches it case-insensitively, and
			// it falls back to "day" when absent.
			view = string.IsNullOrEmpty(view) ? "day" : view.ToLowerInvariant();

			// Only zero is replaced, giving a 256x128 image when both are zero. Negative sizes
			// pass through unchanged.
			if (width == 0) width = 256;
			if (height == 0) height = 128;

			// The type is matched case-insensitively, but the field switch compares the field
			// exactly as given, so "SRVDOCS" is rejected.
			switch (type.ToLowerInvariant())
			{
			// The retired types "supply" and "status" are refused with a message that points to
			// "queues".
			case "supply":
				return base.InvalidParameter("type", "The type 'supply' is deprecated! Please use the 'queues' type");

			case "status":
				return base.InvalidParameter("type", "The type 'status' is deprecated! Please use the 'queues' type");

			// "queues" and "server" share one list of allowed fields, so a server field is
			// accepted with type "queues" and a queue field with type "server".
			case "queues":
			case "server":
				switch (field)
				{
				// Server fields
				case "srvdocs":
				case "srvpages":
				case "srvjobs":
				case "srvqjobs":
				case "srvspljobs":
				case "srvprnjobs":
				case "srvdeljobs":
				case "srvpgspl":
				case "srvload":
				case "srvwdload":
				case "srvsplload":
				case "srvsqlload":
				case "srvldapload":
				case "srvmem":
				case "srvmemfree":
				case "srvmemwd":
				case "srvdisk":
				case "srvsql":
				case "srvuptime":
				case "srvprintapi":

				// Queue fields
				case "cntpages":
				case "cntqjobs":
				case "cntqpages":
				case "cntstorage":
				case "cnttotal":
				case "cntdeltatotal":
				case "cntsession":
				case "cntdeltasession":
				case "cntblack":
				case "cntdeltablack":
				case "cntcolor":
				case "cntdeltacolor":
				case "cntcolorlow":
				case "cntdeltacolorlow":
				case "cntcolormed":
				case "cntdeltacolormed":
				case "cntcolorhid":
				case "cntdeltacolorhid":
				case "cntduplex":
				case "cntdeltaduplex":
				case "cntsmall":
				case "cntdeltasmall":
				case "cntlarge":
				case "cntdeltalarge":
				case "cntprint":
				case "cntdeltaprint":
				case "cntcopy":
				case "cntdeltacopy":
				case "cntscan":
				case "cntdeltascan":
				case "cntfax":
				case "cntdeltafax":
				case "cntblackprint":
				case "cntdeltablackprint":
				case "cntcolorprint":
				case "cntdeltacolorprint":
				case "cntblackcopy":
				case "cntdeltablackcopy":
				case "cntcolorcopy":
				case "cntdeltacolorcopy":
				case "dltstatus":
				case "statusunreachable":
				case "statusoffline":
				case "statuspaused":
				case "statuserror":
				case "statuspowersave":
				case "statusready":
				case "statuswarminup":
				case "statusprocessing":
				case "inktoners":
				case "inktonerb":
				case "inktonerc":
				case "inktonerm":
				case "inktonery":
				case "inkdrums":
				case "inkdrumb":
				case "inkdrumc":
				case "inkdrumm":
				case "inkdrumy":
				case "inkfuser":
				case "inktransf":
				case "inktransfer":
				case "inkwaste":
				case "inkstaple":
				case "tray1":
				case "tray2":
				case "tray3":
				case "tray4":
				case "traym":
				case "trayo":
				case "bin1":
				case "bin2":
				case "bino":
				case "coveravg":
				case "coverb":
				case "coverc":
				case "coverm":
				case "covery":

				// Infos fields
				case "ping":
				case "pktloss":
				case "uptime":
				case "inbound":
				case "outbound":
				case "inoutbound":
				case "qjobs":
				case "qpages":
				case "snmp":
				case "mac":
				case "ipaddress":
					// A known field leaves both switches and goes on to the view check.
					break;
				default:
					return base.InvalidParameter("field", "Invalid field specified: '" + field + "'");
				}
				break;

			default:
				return base.InvalidParameter("type", $"Invalid type specified: '{type}'");
			}

			switch (view)
			{
			case "hour":
			case "2h":
			case "4h":
			case "8h":
			case "12h":
			case "24h":
			case "oneday":
			case "day":
			case "dayx":
			case "48h":
			case "twodays":
			case "threedays":
			case "72h":
			case "sevendays":
			case "168h":
			case "168hx":
			case "7d":
			case "7dx":
			case "week":
			case "weekx":
			case "31d":
			case "31dx":
			case "month":
			case "quarter":
			case "year":

				// Filters, dates, style, background and culture go to the renderer unchecked. The
				// type passed on keeps the caller's original casing.
				var image = this.Watchdoc.Crystal.StatsGraphCounters("0", type, field, filter_server, filter_queue, filter_queuegroup, view, style, date_from, date_to, width, height, background, culture);
				return DspResult.AsBinary(image, "image/png");

			default:
				return base.InvalidParameter("view", "Invalid view specified: '" + view + "'");
			}
		}

	}
}
