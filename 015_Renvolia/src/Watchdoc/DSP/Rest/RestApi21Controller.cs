// ReSharper disable RedundantAssignment
namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Drawing.Imaging;
	using System.Linq;
	using System.Web;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.DSP;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.PDL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES;
	using Renvolia.WES.Models;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using NodaTime;

    /// <summary>Rest API for Watchdoc 21.0</summary>
	public sealed partial class RestApi21Controller : ApiController
	{

		/// <summary>
		/// Log sink for this controller, used by every partial file for debug, info and warning
		/// messages.
		/// </summary>
		private SiouxSink Sioux { get; } = new SiouxSink("WES", "RestApi21Controller");

		private WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Declared nullable, but the constructor always assigns it.
		/// </summary>
		private WesLogger? Logger { get; }

		/// <summary>
		/// Set per request in OnBeforeAction, and null before that, which is why callers read it
		/// with ?. and fall back to English text.
		/// </summary>
		private WmlLanguagePack? Wml { get; set; }

		public RestApi21Controller(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc);
			this.Watchdoc = watchdoc;

			// The cluster setting "proxy/enable_logs" raises the trace level from API to All; it
			// is off by default.
			bool enableLogs = watchdoc.ConfigCluster.GetBoolean("proxy/enable_logs", defaultValue: false);
			this.Logger = new WesLogger(watchdoc, "WESRestApi", enableLogs ? WesTraceLevel.All : WesTraceLevel.API);
		}

		/// <summary>Dump and log the request payload, if available</summary>
		public void DumpRequest()
		{
			this.Logger?.DumpJsonRequest(WesTraceLevel.API, this.Request);
		}

		/// <summary>Convert a DSP object into JSON, while logging the request and the response</summary>
		public DspJsonResult JsonResponse(object data, CrystalJsonSettings? settings = default, ICrystalJsonTypeResolver? customResolver = default, string? contentType = default)
		{
			// The result is serialized first, so the logger can dump the exact response that will
			// be sent.
			var res = this.Json(data, settings, customResolver, contentType);

			this.Logger?.DumpDspJsonResult(WesTraceLevel.API, res, this.Response);

			return res;
		}

		/// <summary>Log request response before returning from a successful call</summary>
		/// <remarks>Helper method to make call sites uniform</remarks>
		public DspResult DumpAndReturn(DspResult res)
		{
			this.Logger?.DumpDspResponse(WesTraceLevel.API, res, this.Response);

			return res;
		}

		/// <inheritdoc />
		protected override DspResult OnBeforeAction(object?[] args)
		{
			// The ! is safe to rely on because the constructor always creates Logger.
			if (this.Logger!.LogEnabled)
			{
				this.DumpRequest();
			}
			// Chooses the closest match to the Accept-Language header among eight supported
			// language tags.
			var requestCulture = HttpLanguageTag.FindBestMatch(this.Request.AcceptLanguage, [ HttpLanguageTag.EnUs, HttpLanguageTag.EnGb, HttpLanguageTag.FrFr, HttpLanguageTag.EsEs, HttpLanguageTag.DeDe, HttpLanguageTag.ZhCn, HttpLanguageTag.PtPt, HttpLanguageTag.BgBg ]);
			// Loads the "service" message pack for that culture; the localized error messages in
			// the action methods depend on it.
			this.Wml = WmlMessages.GetResolver("service").GetLanguagePack(requestCulture.ToString(), true);

			return base.OnBeforeAction(args);
		}

	}
}
