/*
 * Handles an HP device's authentication POST on the 2.0 Authenticate path and redirects the device
 * to a page of the HPWeb20 controller. It first resolves the device session for the queue named by
 * the queueId request parameter, and answers Forbidden if that fails. It then logs the user in
 * through that session. A login error leads to UnknownUser, and success leads to Choice; both
 * redirects carry the queue id and are dumped to the session logger before being returned.
 */
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Monitoring;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Spooling;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.Web.Soap;
using Renvolia.WES.HP.Controllers;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.WES.Models;
using NodaTime;
using NodaTime.TimeZones;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Serialization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Renvolia.WES.HP.Controllers
{
	[MvcController(ControllerName = "HPAuthenticate20", VirtualPath = "~/2.0/Authenticate")]
	public class HPAuthenticateController : MvcWebController
	{
		/// <summary> Tracing level to use when logging Dsp calls and responses</summary>
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		/// <summary>
		/// Static and shared by every controller instance; it is used only for the verbose trace,
		/// where the password is always written as asterisks.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(HPAuthenticateController));

		/// <summary> HPAuthenticateController Constructor </summary>
		/// <param name="watchdoc"> Watchdoc context.<see cref="WatchdocContext"/></param>
		public HPAuthenticateController(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
		}

		/// <summary> Gets the Watchdoc context </summary>
		protected WatchdocContext Watchdoc { get; }

		[HttpPost]
		public async Task<DspResult> Authenticate(string deviceSerialNum, string authuserUsername, string authuserPassword)
		{
			if (Sioux.IsVerbose) Sioux.Verbose($"*** HP *** Initial Post -> deviceSerialNum='{deviceSerialNum}' / authuserUsername='{authuserUsername}' / authuserPassword='***'");

			// Missing parameter yields null, which is passed on unchanged to GetSessionHandler.
			var idQueue = this.Request.Params.AsString("queueId", null, false);

			WesDeviceSessionHandler sessionHandler;
			// Any exception while resolving the session becomes a plain Forbidden, so the device
			// sees no error detail.
			try
			{
				sessionHandler = await HPHelper.GetSessionHandler(this.Watchdoc, idQueue, this.Cancellation);
			}
			catch (Exception)
			{
				return DspResult.Forbidden;
			}
			if (sessionHandler == null) return DspResult.Forbidden;

			// The request can only be dumped once a session exists, because the logger belongs to
			// the session handler.
			sessionHandler.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			//Utilisateur existe déjà dans le dossier Users du _QP Manager, on le connecte
			var (result, errLogin) = await sessionHandler.Login(LoginMode.login, authuserUsername, null, null, this.Request.RemoteAddress, this.Cancellation, true, false);

			// Only the error element decides the outcome; the result element is not inspected
			// here.
			if (errLogin != null)
			{
				var resultUnknown = this.RedirectToAction("UnknownUser", "HPWeb20", new { QueueId = sessionHandler.Queue.Id });

				sessionHandler.Logger.DumpDspResponse(TRACE_LEVEL, resultUnknown, this.Response);
				return resultUnknown;
			}

			var resultChoice = this.RedirectToAction("Choice", "HPWeb20", new { QueueId = sessionHandler.Queue.Id });

			sessionHandler.Logger.DumpDspResponse(TRACE_LEVEL, resultChoice, this.Response);
			return resultChoice;
		}
	}
}
