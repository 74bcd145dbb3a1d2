/*
 * Exposes a set of HTTP GET actions under ~/2.0/SoapManager. Each action drives one SOAP operation
 * against the device session chosen by the queueId request parameter and returns a small HTML page
 * reporting the outcome. Before every action, OnBeforeActionAsync resolves that session through
 * HPHelper and stores it in WesSession, which the actions then read for the device, queue id, UI
 * version and culture. The usual path is: build a request body with HPSoapMessageBuilder, send it
 * through WesSession.HPDevice.SendSoapCommand, map HasResult and HasFailed to "Succeed" or
 * "Failed", and fill a template with HenriFormatter. A few actions instead go through
 * HPSoapMessageParser, HPDeviceConfigurator, HPAccountingLogParser or an XML file cached in the
 * content directory.
 */
namespace Renvolia.WES.HP.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.PdfConverter;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES.HP.SoapManagement;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Soap;
	using Renvolia.Web.Templating.Henri;
	using System.Xml;

	/// <summary>
	/// Registers the controller at the ~/2.0/SoapManager virtual path, and each action name is
	/// appended to it. Methods builds its links from HPHelper.DefaultApplicationPath plus the same
	/// "/2.0/SoapManager" literal, so the two strings must change together or the index page links
	/// break.
	/// </summary>
	[MvcController(ControllerName = "HPSoapManagerController", VirtualPath = "~/2.0/SoapManager")]
	public class HPSoapManagerController : MvcController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", nameof(HPSoapManagerController));

		/// <summary>
		/// Resolved once when the type is initialised, relative to the current project through
		/// PathEnv. ReadIconFile looks for icons in its Images subfolder, and JobAccountingTable
		/// reads and writes its cached JobAccountingTable.xml in this folder.
		/// </summary>
		private static readonly string ContentDirectoryLocalPath = PathEnv.MapPathRelativeToCurrentVsProject("../Renvolia.Watchdoc.SpoolMonitor/WES/HP/SiteRoot/Content");

		public HPSoapManagerController([NotNull] WatchdocContext watchdoc)
		{
			// Rejects a null context at construction rather than later, when
			// HPHelper.GetSessionHandler or HPAccountingLogParser would first receive it.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		#region Session Handling

		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			// The session must be resolved before the base hook and the action body run, because
			// every action dereferences WesSession. The explicit cast throws InvalidCastException
			// if the resolved handler is not an HPSessionHandler. A null handler passes the cast
			// and only fails later, when an action reads a member of WesSession.
			this.WesSession = (HPSessionHandler) await this.GetSessionHandler();

			// Runs the base pre-action logic only after WesSession is set, and returns its result
			// unchanged, so the base class still decides whether the action proceeds.
			return await base.OnBeforeActionAsync(args);
		}

		/// <summary>
		/// Per-request state set only by OnBeforeActionAsync. It carries the HPDevice used to send
		/// SOAP commands, the queue id, the WesInstance UI flags and the culture used for guest
		/// permissions.
		/// </summary>
		private HPSessionHandler WesSession { get; set; }

		/// <summary>
		/// Injected context, kept for the session lookup in GetSessionHandler and for the
		/// accounting log parser in JobAccountingTable.
		/// </summary>
		private WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Forwards the session's queue id. Methods uses it to build links, and
		/// RegisterAuthenticationAgent uses it to build action URLs.
		/// </summary>
		protected string QueueId
		{
			get { return this.WesSession.QueueId; }
		}

		#endregion


		#region WES Session Handling

		protected ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The queue id is read from the request parameters without a default value. It is the
			// only input that selects which device session the rest of the request talks to.
			var queueId = this.Request.Params.AsString("queueId");
			// Delegates the lookup to HPHelper and passes the request's cancellation token, so an
			// aborted request can stop the lookup.
			return HPHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation);
		}
		#endregion

		#region Soap GetRequest Method
		[HttpGet]
		public DspResult Methods()
		{
			// The format has five fractional-second digits, so a clock reading of 14:03:07.1234567
			// is shown as 14:03:07.12345. Every action stamps its page with this same format.
			var soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			// Supplies the values for the {{=...}} placeholders in the template below.
			// PathToController repeats the route from the controller attribute, and QueueId is
			// echoed into every link so each target action resolves the same session.
			var requestInfos = new { QueueId = this.QueueId, CommandDate = soapCommandDate, PathToController = HPHelper.DefaultApplicationPath + "/2.0/SoapManager" };
			// Some links preset a query parameter that selects a branch in the target action.
			// withInitialPostQueryFormatString=false and clearMessage=false pick the simple paths.
			// noproxy=false overrides SetConfiguration's default of true, so that link builds a
			// full proxy configuration. refreshXmlFile=true makes JobAccountingTable fetch from
			// the device instead of reading its cached file.
			var html =
				"<h1>Soap Methods ({{=CommandDate}})</h1>" +
				"<h2>UIConfiguration Service</h2>" +
				"<ul>" +
					"<li><h3>UI Profile</h3>" +
						"<ul>" +
							"<li><a href=\"{{=PathToController}}/GetUIProfile?queueId={{=QueueId}}\">GetUIProfile</a></li>" + 
							"<li><a href=\"{{=PathToController}}/GetUIAttributes?queueId={{=QueueId}}\">GetUiAttributes</a></li>" +
						"</ul>" +
					"</li>" +
					"<li><h3>Top Level Buttons</h3>" +
						"<ul>" +
							"<li><a href=\"{{=PathToController}}/GetTopLevelButtonRecords?queueId={{=QueueId}}\">GetTopLevelButtonRecords</a></li>" +
							"<li><a href=\"{{=PathToController}}/GetTopLevelButtonRecord?queueId={{=QueueId}}\">GetTopLevelButtonRecord</a></li>" +
							"<li><a href=\"{{=PathToController}}/RegisterTopLevelButton?queueId={{=QueueId}}&withInitialPostQueryFormatString=false\">RegisterTopLevelButton</a></li>" +
							"<li><a href=\"{{=PathToController}}/UnregisterTopLevelButton?queueId={{=QueueId}}\">UnregisterTopLevelButton</a></li>" +
						"</ul>" +
					"</li>" +
					"<li><h3>Homescreen Message</h3>" +
						"<ul>" +
							"<li><a href=\"{{=PathToController}}/GetHomescreenMessage?queueId={{=QueueId}}\">GetHomescreenMessage</a></li>" +
							"<li><a href=\"{{=PathToController}}/SetHomescreenMessage?queueId={{=QueueId}}&clearMessage=false\">SetHomescreenMessage</a></li>" +
						"</ul>" +
					"</li>" +
					"<li><h3>Custom Message</h3>" +
						"<ul>" +
							"<li><a href=\"{{=PathToController}}/GetCustomMessage?queueId={{=QueueId}}\">GetCustomMessage</a></li>" +
							"<li><a href=\"{{=PathToController}}/SetCustomMessage?queueId={{=QueueId}}&clearMessage=false\">SetCustomMessage</a></li>" +
						"</ul>" +
					"</li>" +
					"<li><h3>Others</h3>" +
						"<ul>" +
							"<li><a href=\"{{=PathToController}}/GetApplicationAccessPoints?queueId={{=QueueId}}\">GetApplicationAccessPoints</a></li>" +
							"<li><a href=\"{{=PathToController}}/EndUserSession?queueId={{=QueueId}}\">EndUserSession</a></li>" +
						"</ul>" +
					"</li>" +
				"</ul>" +

				"<h2>Authorization</h2>" +
					"<ul>" +
						"<li><a href=\"{{=PathToController}}/GetConfiguration?queueId={{=QueueId}}\">GetConfiguration</a></li>" +
						"<li><a href=\"{{=PathToController}}/SetConfiguration?queueId={{=QueueId}}&noproxy=false\">SetConfiguration</a></li>" +
						"<li><a href=\"{{=PathToController}}/GetPermissions?queueId={{=QueueId}}\">GetPermissions</a></li>" +
						"<li><a href=\"{{=PathToController}}/GetSignInMethods?queueId={{=QueueId}}\">GetSignInMethods</a></li>" +
					"</ul>" +
				"<h2>Authentication</h2>" +
					"<ul>" +
						"<li><a href=\"{{=PathToController}}/GetAuthenticationAgentRecords?queueId={{=QueueId}}\">GetAuthenticationAgentRecords</a></li>" +
						"<li><a href=\"{{=PathToController}}/RegisterAuthenticationAgent?queueId={{=QueueId}}\">RegisterAuthenticationAgent</a></li>" +
						"<li><a href=\"{{=PathToController}}/UnregisterAuthenticationAgent?queueId={{=QueueId}}&agentId=\">UnregisterAuthenticationAgent</a></li>" +
					"</ul>" +
				"<h2>Accessories</h2>" +
					"<ul>" +
						"<li><a href=\"{{=PathToController}}/GetSupportedAccessoryClasses?queueId={{=QueueId}}\">GetSupportedAccessoryClasses</a></li>" +
						"<li><a href=\"{{=PathToController}}/GetSharedAccessoryRecords?queueId={{=QueueId}}\">GetSharedAccessoryRecords</a></li>" +
						"<li><a href=\"{{=PathToController}}/GetOwnedAccessoryRecords?queueId={{=QueueId}}\">GetOwnedAccessoryRecords</a></li>" +
						"<li><a href=\"{{=PathToController}}/EnumerateAccessories?queueId={{=QueueId}}\">EnumerateAccessories</a></li>" +
						"<li><a href=\"{{=PathToController}}/RegisterOwnedAccessory?queueId={{=QueueId}}\">RegisterOwnedAccessory</a></li>" +
						"<li><a href=\"{{=PathToController}}/ResendOwnedAccessoryEvent?queueId={{=QueueId}}\">ResendOwnedAccessoryEvent</a></li>" +
						"<li><a href=\"{{=PathToController}}/UnregisterAccessory?queueId={{=QueueId}}\">UnregisterAccessory</a></li>" +
						"<li><a href=\"{{=PathToController}}/HidOpen?queueId={{=QueueId}}\">HidOpen</a></li>" +
						"<li><a href=\"{{=PathToController}}/HidClose?queueId={{=QueueId}}\">HidClose</a></li>" +
						"<li><a href=\"{{=PathToController}}/HidGetInfo?queueId={{=QueueId}}\">HidGetInfo</a></li>" +
						"<li><a href=\"{{=PathToController}}/HidReadReport?queueId={{=QueueId}}\">HidReadReport</a></li>" +
						"<li><a href=\"{{=PathToController}}/HidStartReading?queueId={{=QueueId}}\">HidStartReading</a></li>" +
						"<li><a href=\"{{=PathToController}}/HidStopReading?queueId={{=QueueId}}\">HidStopReading</a></li>" +
						"<li><a href=\"{{=PathToController}}/OXPdCurrentCardReaderStartReading?queueId={{=QueueId}}\">OXPdCurrentCardReaderStartReading</a></li>" +
						"<li><a href=\"{{=PathToController}}/OXPdCurrentCardReaderStopReading?queueId={{=QueueId}}\">OXPdCurrentCardReaderStopReading</a></li>" +
					"</ul>" +
				"<h2>JobAccounting</h2>" +
					"<ul>" +
						"<li><a href=\"{{=PathToController}}/JobAccountingSubscriptionList?queueId={{=QueueId}}\">JobAccountingSubscriptionList</a></li>" +
						"<li><a href=\"{{=PathToController}}/JobAccountingSubscribe?queueId={{=QueueId}}\">JobAccountingSubscribe</a></li>" +
						"<li><a href=\"{{=PathToController}}/JobAccountingUnsubscribe?queueId={{=QueueId}}&identifier\">JobAccountingUnsubscribe</a></li>" +
						"<li><a href=\"{{=PathToController}}/JobAccountingUnsubscribeAll?queueId={{=QueueId}}\">JobAccountingUnsubscribeAll</a></li>" +
						"<li><a href=\"{{=PathToController}}/JobAccountingTable?queueId={{=QueueId}}&refreshXmlFile=true\">JobAccountingTable</a></li>" +
						"<li><a href=\"{{=PathToController}}/JobAccountingGetServiceDefaults?queueId={{=QueueId}}\">JobAccountingGetServiceDefaults</a></li>" +
						"<li><a href=\"{{=PathToController}}/JobAccountingSetServiceDefaults?queueId={{=QueueId}}\">JobAccountingSetServiceDefaults</a></li>" +
					"</ul>" +
				"<h2>DeviceConfiguration</h2>" +
					"<ul>" +
						"<li><a href=\"{{=PathToController}}/DeviceConfigure?queueId={{=QueueId}}\">DeviceConfigure</a></li>" +
						"<li><a href=\"{{=PathToController}}/DeviceInstallApplication?queueId={{=QueueId}}\">DeviceInstallApplication</a></li>" +
						"<li><a href=\"{{=PathToController}}/DeviceUninstallApplication?queueId={{=QueueId}}\">DeviceUninstallApplication</a></li>" +
					"</ul>";

			// HenriFormatter replaces each {{=Name}} with the matching property of the anonymous
			// object. The result is returned as an HTML page.
			return Content(HenriFormatter.Format(html, requestInfos), "text/html");
		}

		#region UIConfiguration Service

		#region GetUIAttributes

		[HttpGet]
		public async Task<DspResult> GetUIAttributes()
		{
			// The timestamp is taken before the SOAP call, so the page shows when the command was
			// issued rather than when the device answered.
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// The builder is passed as a method group, so SendSoapCommand receives a delegate and
			// produces the message itself, rather than receiving a message built beforehand.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(HPSoapMessageBuilder.GetUIAttributes, this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			// Success needs both a result and no failure flag. A request that produced no result
			// is reported as "Failed" even when HasFailed is false.
			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetUIAttributes), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetUIAttributes), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			// Every action shares this two-heading template. Only CommandName, CommandDate and
			// StatusResult differ, and anything else in the SOAP response is not rendered.
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetTopLevelButtonRecords

		[HttpGet]
		public async Task<DspResult> GetTopLevelButtonRecords()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// The device's button records end up in soapRequest, but the page only reports whether
			// the call succeeded; the records themselves are not listed.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(HPSoapMessageBuilder.GetTopLevelButtonRecords, this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			// Uses the same success rule as the other actions: HasResult must be true and
			// HasFailed false.
			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetTopLevelButtonRecords), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetTopLevelButtonRecords), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetTopLevelButtonRecord

		[HttpGet]
		public async Task<DspResult> GetTopLevelButtonRecord()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			// When topLevelButtonId is not supplied, this falls back to the fixed pull-print
			// button id. That is the same id RegisterTopLevelButton uses when newId is false, so
			// looking up the default button needs no parameters.
			var topLevelButtonId = this.Request.Params.AsGuid("topLevelButtonId", HPConstantes.WatchdocPullPrintTopLevelButtonId);

			SoapRequest soapRequest;

			// The lambda captures topLevelButtonId, so the message is built inside SendSoapCommand
			// with the id chosen above.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetTopLevelButtonRecord(topLevelButtonId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetTopLevelButtonRecord), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetTopLevelButtonRecord), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region RegisterTopLevelButton

		[HttpGet]
		public async Task<DspResult> RegisterTopLevelButton()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Every localized property below stores the same text under both cultures. Only the
			// language code differs between the two entries.
			CultureInfo frenchFrance = CultureInfo.GetCultureInfo("fr-FR");
			CultureInfo englishUS = CultureInfo.GetCultureInfo("en-US");
			// With newId false, the button gets the fixed pull-print id, so repeating the call
			// targets the same record. With newId true, a fresh Guid is generated each time, and
			// each call adds a separate button that UnregisterTopLevelButton can only remove if
			// that Guid is passed explicitly.
			var newId = this.Request.Params.AsBoolean("newId", false);
			// The default title is "WD" followed by 14 digits of the current local date and time
			// (year, month, day, hour, minute, second). The same kind of value is the default
			// description on the next line.
			var title = this.Request.Params.AsString("title", "WD" + DateTime.Now.ToString("yyyyMMddHHmmss"));
			var description = this.Request.Params.AsString("description", "WD" + DateTime.Now.ToString("yyyyMMddHHmmss"));
			// This flag decides whether the button's browser target carries the long
			// InitialPostQueryFormatString defined in the record below, or null.
			var hasWithInitialPostQueryFormatString = this.Request.Params.AsBoolean("withInitialPostQueryFormatString", false);

			// The icon name defaults to toplevelbutton_logo140.png. ReadIconFile returns null for
			// a name that resolves outside the Images folder or cannot be read, and the button is
			// then registered with a null Icon.
			var iconlogopng = ReadIconFile(this.Request.Params.AsString("iconFilename", "toplevelbutton_logo140.png"));

			var webApplicationUriPath = hasWithInitialPostQueryFormatString
				? HPHelper.App.GenerateActionUrl("Authenticate", "HPAuthenticate20", new { queueId = this.WesSession.QueueId })
				: this.WesSession.WesInstance.IsUiV3
					? HPHelper.App.GenerateActionUrl("Jobs", "HpWeb30", new { queueId = this.WesSession.QueueId })
					: HPHelper.App.GenerateActionUrl("Jobs", "HpWeb20", new { queueId = this.WesSession.QueueId });

			// Assembles the record sent to the device. RequestedPosition defaults to 1. When the
			// flag is set, InitialPostQueryFormatString is a query string of name=$TOKEN$ pairs
			// covering device identity fields and the signed-in user's fields; otherwise it is
			// null. The web application URI comes from HPDevice.BuildUriForJobs with the Plain
			// binding.
			HPSoapMessageBuilder.TopLevelButton addedTopLevelButton = new HPSoapMessageBuilder.TopLevelButton
			{
				Id = newId ? Guid.NewGuid() : HPConstantes.WatchdocPullPrintTopLevelButtonId,
				Title = new HPSoapMessageBuilder.LocalizedProperty
				{
					Values = new List<HPSoapMessageBuilder.LocalizedString>
					{
						new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = title},
						new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = title}
					}
				},
				Description = new HPSoapMessageBuilder.LocalizedProperty
				{
					Values = new List<HPSoapMessageBuilder.LocalizedString>
					{
						new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = description},
						new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = description}
					}
				},
				RequestedPosition = this.Request.Params.AsInt("requestedPosition", 1),
				BrowserTarget = new HPSoapMessageBuilder.BrowserTarget
				{
					InitialPostQueryFormatString = hasWithInitialPostQueryFormatString
						? "deviceIpAddress=$DEVICE_IP_ADDRESS$" +
							 "&deviceHostname=$DEVICE_HOSTNAME$" + "&deviceModelName=$DEVICE_MODELNAME$" +
							 "&deviceDate=$DEVICE_DATE$" + "&deviceTime=$DEVICE_TIME$" + "&deviceFormatterSerialNum=$DEVICE_FORMATTER_SERIAL_NUM$" +
							 "&deviceFirmwareVersion=$DEVICE_FW_VERSION$" +
							 "&deviceSerialNum=$DEVICE_SERIAL_NUM$" +
							 "&authuserUsername=$AUTHUSER_USERNAME$" +
							 "&authuserDomain=$AUTHUSER_DOMAIN$" +
							 "&authuserPassword=$AUTHUSER_PASSWORD$" +
							 "&authuserEmail=$AUTHUSER_EMAIL$" +
							 "&authuserAlias=$AUTHUSER_ALIAS$" +
							 "&authuserAuthType=$AUTHUSER_AUTHTYPE$" +
							 "&authuserNdsServer=$AUTHUSER_NDSSERVER$" +
							 "&authuserTree=$AUTHUSER_TREE$" +
							 "&authuserContext=$AUTHUSER_CONTEXT$" +
							 "&authuserBinderyServer=$AUTHUSER_BINDERYSERVER$" +
							 "&authuserDepartment=$AUTHUSER_DEPARTMENT$" +
							 "&authuserDepartmentAccessCode=$AUTHUSER_DEPARTMENTACCESSCODE$" +
							 "&authuserJobAcct13=$AUTHUSER_JOBACCT13$" +
							 "&authuserJobAcct14=$AUTHUSER_JOBACCT14$" +
							 "&authuserJobAcct15=$AUTHUSER_JOBACCT15$" +
							 "&authuserJobAcct16=$AUTHUSER_JOBACCT16$"
						: null,
					WebApplication = new HPSoapMessageBuilder.WebResource
					{
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Plain,
						Uri = new Uri(this.WesSession.HPDevice.BuildUriForJobs())
					}
				},
				Icon = iconlogopng
			};
		
			SoapRequest soapRequest;

			// The lambda captures the completed record, so it must be fully built before this
			// call; it is not changed afterwards.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.RegisterTopLevelButton(addedTopLevelButton), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			// Registration counts as successful on the same HasResult and not-HasFailed rule as
			// the read-only actions.
			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.RegisterTopLevelButton), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.RegisterTopLevelButton), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region UnregisterTopLevelButton

		[HttpGet]
		public async Task<DspResult> UnregisterTopLevelButton()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Defaults to the fixed pull-print button id, so register-then-unregister with no
			// parameters is a round trip. A button registered with newId=true must have its Guid
			// passed here.
			var topLevelButtonId = this.Request.Params.AsGuid("topLevelButtonId", HPConstantes.WatchdocPullPrintTopLevelButtonId);

			SoapRequest soapRequest;

			// Sends the unregister message built for the chosen id.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.UnregisterTopLevelButton(topLevelButtonId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.UnregisterTopLevelButton), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.UnregisterTopLevelButton), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetApplicationAccessPoints

		[HttpGet]
		public async Task<DspResult> GetApplicationAccessPoints()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// The language code defaults to "en-US". CultureInfo.GetCultureInfo throws
			// CultureNotFoundException for a name it does not recognise, so a bad languageCode
			// fails the request before any SOAP command is sent.
			string TargetLanguageCode = this.Request.Params.AsString("languageCode", "en-US");
			CultureInfo targetLanguageCulture = CultureInfo.GetCultureInfo(TargetLanguageCode);

			SoapRequest soapRequest;

			// The resolved culture is passed to the builder, so the access points are requested in
			// that language.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetApplicationAccessPoints(targetLanguageCulture), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetApplicationAccessPoints), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetApplicationAccessPoints), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}

		#endregion
		#region GetHomescreenMessage

		[HttpGet]
		public async Task<DspResult> GetHomescreenMessage()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// Wrapping the parameterless builder in a lambda has the same effect as passing the
			// method group, as GetUIAttributes does.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetHomescreenMessage(), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetHomescreenMessage), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetHomescreenMessage), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region SetHomescreenMessage

		[HttpGet]
		public async Task<DspResult> SetHomescreenMessage()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			CultureInfo frenchFrance = CultureInfo.GetCultureInfo("fr-FR");
			CultureInfo englishUS = CultureInfo.GetCultureInfo("en-US");

			// When clearMessage is true, no message object is built and homescreenMessage stays
			// null. In that case the message parameter below is read but not used.
			bool clearMessage = this.Request.Params.AsBoolean("clearMessage", false);
			// The default text is "WD" plus a 14-digit local timestamp, followed by " - Homescreen
			// message", which makes successive test messages distinguishable on the device.
			var message = this.Request.Params.AsString("message", "WD" + DateTime.Now.ToString("yyyyMMddHHmmss") + " - Homescreen message");

			// Starts as null so that the clear path sends a null message to the builder instead of
			// an empty one.
			HPSoapMessageBuilder.HomescreenMessage homescreenMessage = null;
			if (!clearMessage)
			{
				homescreenMessage = new HPSoapMessageBuilder.HomescreenMessage
				{
					Message = new HPSoapMessageBuilder.LocalizedProperty
					{
						Values = new List<HPSoapMessageBuilder.LocalizedString>
						{
							new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = message},
							new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = message }
						}
					}
				};
			}
		
			SoapRequest soapRequest;

			// The lambda captures homescreenMessage, which is either the localized wrapper or null
			// when clearing.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.SetHomescreenMessage(homescreenMessage), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.SetHomescreenMessage), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.SetHomescreenMessage), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetCustomMessage

		[HttpGet]
		public async Task<DspResult> GetCustomMessage()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// Sends the parameterless GetCustomMessage request. As elsewhere, only the outcome is
			// shown on the page.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetCustomMessage(), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetCustomMessage), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetCustomMessage), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region SetCustomMessage

		[HttpGet]
		public async Task<DspResult> SetCustomMessage()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			CultureInfo frenchFrance = CultureInfo.GetCultureInfo("fr-FR");
			CultureInfo englishUS = CultureInfo.GetCultureInfo("en-US");

			// Works like SetHomescreenMessage: clearMessage=true sends null instead of a message.
			bool clearMessage = this.Request.Params.AsBoolean("clearMessage", false);
			var message = this.Request.Params.AsString("message", "WD" + DateTime.Now.ToString("yyyyMMddHHmmss") + " - Custom message");

			// Unlike the homescreen message, the custom message is a bare LocalizedProperty and
			// has no wrapper object around it.
			HPSoapMessageBuilder.LocalizedProperty customMessage = null;
			if (!clearMessage)
			{
				customMessage = new HPSoapMessageBuilder.LocalizedProperty
				{
					Values = new List<HPSoapMessageBuilder.LocalizedString>
					{
						new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = message},
						new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = message}
					}
				};
			}
		
			SoapRequest soapRequest;

			// Sends the custom message built above, or null when clearing.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.SetCustomMessage(customMessage), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.SetCustomMessage), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.SetCustomMessage), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region EndUserSession

		[HttpGet]
		public async Task<DspResult> EndUserSession()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// The UI context id has to be fetched from the device's context store before the
			// message can be built, so this await must come before SendSoapCommand.
			var uiContextId = await this.WesSession.HPDevice.ContextStore.GetUiContextId(this.Cancellation);

			// The captured uiContextId identifies which user session the device should end.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.EndUserSession(uiContextId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.EndUserSession), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.EndUserSession), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion

		#endregion

		#region Authorization Service
		#region GetConfiguration

		[HttpGet]
		public async Task<DspResult> GetConfiguration()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;
			
			// Passes the builder as a method group, as GetUIAttributes does.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(HPSoapMessageBuilder.GetConfiguration, this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetConfiguration), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetConfiguration), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region SetConfiguration

		[HttpGet]
		public async Task<DspResult> SetConfiguration()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// noproxy defaults to true, so calling this action without the parameter sends a null
			// configuration. Only noproxy=false, which the index page link passes, builds the
			// proxy configuration below.
			var noproxy = this.Request.Params.AsBoolean("noproxy", true);

			HPSoapMessageBuilder.ProxyConfiguration proxyConfiguration = null;
			if (!noproxy)
			{
				CultureInfo frenchFrance = CultureInfo.GetCultureInfo("fr-FR");
				CultureInfo englishUS = CultureInfo.GetCultureInfo("en-US");

				// Chooses the configuration id the same way RegisterTopLevelButton does: false
				// keeps the fixed proxy configuration id, and true makes a new Guid on every call.
				var newId = this.Request.Params.AsBoolean("newId", false);
				var name = this.Request.Params.AsString("name", "WD-AUTHORIZATION-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
				var description = this.Request.Params.AsString("description", "WD-AUTHORIZATION-" + DateTime.Now.ToString("yyyyMMddHHmmss"));

				// The default sign-in method is the fixed authentication agent id, which is also
				// the id RegisterAuthenticationAgent assigns when newId is false. The two defaults
				// therefore refer to the same agent.
				var defaultSignInMethod = this.Request.Params.AsGuid("defaultSignInMethod", HPConstantes.WatchdocAuthenticationAgentId);

				// The agent URI can be overridden by the authorizationAgentUri parameter;
				// otherwise it is built by the device. The Uri constructor throws
				// UriFormatException for a string it cannot parse as an absolute URI, which ends
				// the request here.
				var sAuthorizationAgentUri = this.Request.Params.AsString("authorizationAgentUri", this.WesSession.HPDevice.BuildUriForAuthorizationAgent());
				var authorizationAgentUri = new Uri(sAuthorizationAgentUri);

				// The guest permission set is computed from the device and the session culture and
				// awaited before the record is built, because the record holds it by value.
				var guestPermissionSet = await HPPermissionSetBuilder.ComputeGuestPermissionSet(this.WesSession.HPDevice, this.WesSession.Culture, this.Cancellation);

				// Uses the Soap12 binding with connection and response timeouts of 10. New
				// permissions are not added to the guest set, sign-in choice is enabled, change
				// notification is disabled, and its retry settings are 1 retry with an interval of
				// 10.
				proxyConfiguration = new HPSoapMessageBuilder.ProxyConfiguration
				{
					Id = newId ? Guid.NewGuid() : HPConstantes.WatchdocProxyConfigurationId,
					Name = name,
					NameLocalized = new HPSoapMessageBuilder.LocalizedProperty
					{
						Values = new List<HPSoapMessageBuilder.LocalizedString>
						{
							new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = name},
							new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = name}
						}
					},
					Description = new HPSoapMessageBuilder.LocalizedProperty
					{
						Values = new List<HPSoapMessageBuilder.LocalizedString>
						{
							new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = description},
							new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = description}
						}
					},
					AuthorizationAgent = new HPSoapMessageBuilder.WebResourceWithTimeout
					{
						Uri = authorizationAgentUri,
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
						ConnectionTimeout = 10,
						ResponseTimeout = 10
					},
					GuestPermissionSet = guestPermissionSet,
					AddNewPermissionToGuestPermissionSet = false,
					DefaultSignInMethod = defaultSignInMethod,
					EnableSignInChoice = true,
					EnableChangeNotification = false,
					ChangeNotificationMaxRetries = 1,
					ChangeNotificationRetryInterval = 10
				};
			}

			SoapRequest soapRequest;

			// The lambda captures proxyConfiguration, which is null on the noproxy path, so the
			// same call either clears or sets the configuration.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.SetConfiguration(proxyConfiguration), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.SetConfiguration), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.SetConfiguration), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetPermissions

		[HttpGet]
		public async Task<DspResult> GetPermissions()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Same language handling as GetApplicationAccessPoints: the default is "en-US", and an
			// unknown name throws before the device is contacted.
			string targetLanguageCode = this.Request.Params.AsString("languageCode", "en-US");
			CultureInfo targetLanguageCulture = CultureInfo.GetCultureInfo(targetLanguageCode);

			// Unlike most actions, this goes through HPSoapMessageParser, which sends the request
			// and returns parsed permissions. The culture's Name, for example "en-US", is passed
			// rather than the CultureInfo object.
			List<HPSoapMessageBuilder.Permission> permissions = await HPSoapMessageParser.GetPermissions(this.WesSession.HPDevice, targetLanguageCulture.Name, this.Cancellation);

			// 2048 is only the initial capacity. The builder grows as needed for devices with many
			// permissions.
			StringBuilder builder = new StringBuilder(2048);
			// Writes one line per permission in the form "Id / Name / FirstLocalizedName". For
			// example, a permission whose Name is Copy and whose first localized value is Copier
			// gives "{id} / Copy / Copier".
			foreach (var permission in permissions)
			{
				builder
					.Append(permission.Id)
					.Append(" / ")
					.Append(permission.Name);
				// Only the first localized value is shown. When Values is null or empty, the line
				// ends after the name.
				if (permission.NameLocalized.Values != null && permission.NameLocalized.Values.Count > 0)
					builder
						.Append(" / ")
						.Append(permission.NameLocalized.Values[0].Value);
				builder.AppendLine();
			}

			// StatusResult is fixed to "Succeed" because there is no SoapRequest to inspect here.
			// An empty permission list produces an empty text area.
			object extraResponseCustomParameters = new { CommandName = nameof(this.GetPermissions), CommandDate = soapCommandDate, StatusResult = "Succeed", Permissions = builder.ToString() };

			// The permissions are placed in a large text area so that the line breaks added by
			// AppendLine are kept.
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>" +
				"<textarea rows=\"80\" cols=\"160\">" +
				"{{=Permissions}}" +
				"</textarea>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetSignInMethods

		[HttpGet]
		public async Task<DspResult> GetSignInMethods()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// The language code defaults to "en-US" and is turned into a CultureInfo for the
			// builder.
			string targetLanguageCode = this.Request.Params.AsString("languageCode", "en-US");
			CultureInfo targetLanguageCulture = CultureInfo.GetCultureInfo(targetLanguageCode);

			SoapRequest soapRequest;
			
			// The lambda captures the culture, so the sign-in methods are requested in that
			// language.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetSignInMethods(targetLanguageCulture), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetSignInMethods), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetSignInMethods), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion

		#endregion

		#region Authentication Service

		#region GetAuthenticationAgentRecords

		[HttpGet]
		public async Task<DspResult> GetAuthenticationAgentRecords()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// Lists the authentication agents registered on the device. The page only reports
			// whether the call succeeded.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(HPSoapMessageBuilder.GetAuthenticationAgentRecords, this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetAuthenticationAgentRecords), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetAuthenticationAgentRecords), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region RegisterAuthenticationAgent

		[HttpGet]
		public async Task<DspResult> RegisterAuthenticationAgent()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			CultureInfo frenchFrance = CultureInfo.GetCultureInfo("fr-FR");
			CultureInfo englishUS = CultureInfo.GetCultureInfo("en-US");

			// false keeps the fixed authentication agent id, which SetConfiguration's
			// defaultSignInMethod also uses. true registers a new agent under a fresh Guid on
			// every call.
			var newId = this.Request.Params.AsBoolean("newId", false);
			var name = this.Request.Params.AsString("name", "WD-AUTHENTICATION-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
			var description = this.Request.Params.AsString("description", "WD-AUTHENTICATION-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
			// "WATCHDOC" is also the default server context id in RegisterOwnedAccessory and
			// HidStartReading. The caller can change it with the serverContextId parameter.
			var serverContextId = this.Request.Params.AsString("serverContextId", "WATCHDOC");
			// The agent service URI can be overridden; otherwise it is built by the device. new
			// Uri throws on a string it cannot parse.
			var sAuthenticationAgentUri = this.Request.Params.AsString("authenticationAgentUri", this.WesSession.HPDevice.BuildUriForAuthAgentService());
			var authenticationAgentUri = new Uri(sAuthenticationAgentUri);
			var webApplicationUriPath = this.WesSession.WesInstance.IsUiV3
				? HPHelper.App.GenerateActionUrl("LandingBeforeLogin", "HPWeb30", new { queueId = this.QueueId })
				: HPHelper.App.GenerateActionUrl("LandingBeforeLogin", "HPWeb20", new { queueId = this.QueueId });

			// Uses the Soap12 agent endpoint with timeouts of 10 and enables the pre-prompt check.
			// The user prompt opens the device's login landing URI with the Plain binding and no
			// post query string. Sign-out notification is enabled with 1 retry at an interval of
			// 4. The server context id is the one chosen above.
			HPSoapMessageBuilder.AuthenticationAgentRecord authenticationAgentRecord = new HPSoapMessageBuilder.AuthenticationAgentRecord
			{
				Id = newId ? Guid.NewGuid() : HPConstantes.WatchdocAuthenticationAgentId,
				Name = name,
				NameLocalized = new HPSoapMessageBuilder.LocalizedProperty
				{
					Values = new List<HPSoapMessageBuilder.LocalizedString>
					{
						new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = name},
						new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = name}
					}
				},
				Description = new HPSoapMessageBuilder.LocalizedProperty
				{
					Values = new List<HPSoapMessageBuilder.LocalizedString>
					{
						new HPSoapMessageBuilder.LocalizedString {Code = frenchFrance, Value = description},
						new HPSoapMessageBuilder.LocalizedString {Code = englishUS, Value = description}
					}
				},
				AuthenticationAgent = new HPSoapMessageBuilder.WebResourceWithTimeout
				{
					Uri = authenticationAgentUri,
					Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
					ConnectionTimeout = 10,
					ResponseTimeout = 10
				},
				EnablePrePromptCheck = true,
				UserPromptTarget = new HPSoapMessageBuilder.BrowserTarget
				{
					InitialPostQueryFormatString = null,
					WebApplication = new HPSoapMessageBuilder.WebResource
					{
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Plain,
						Uri = new Uri(this.WesSession.HPDevice.BuildUriForLoginLanding())
					}
				},
				EnableSignoutNotification = true,
				SignoutNotificationMaxRetries = 1,
				SignoutNotificationRetryInterval = 4,
				ServerContextId = serverContextId
			};

			SoapRequest soapRequest;

			// The lambda captures the completed record, so every field must be set before this
			// call.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.RegisterAuthenticationAgent(authenticationAgentRecord), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.RegisterAuthenticationAgent), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.RegisterAuthenticationAgent), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region UnregisterAuthenticationAgent

		[HttpGet]
		public async Task<DspResult> UnregisterAuthenticationAgent()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Defaults to the fixed authentication agent id, matching
			// RegisterAuthenticationAgent's default, so an agent registered with newId=true needs
			// its Guid passed in authenticationAgentId.
			var authenticationAgentId = this.Request.Params.AsGuid("authenticationAgentId", HPConstantes.WatchdocAuthenticationAgentId);

			SoapRequest soapRequest;

			// Sends the unregister message for the chosen agent id.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.UnregisterAuthenticationAgent(authenticationAgentId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.UnregisterAuthenticationAgent), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.UnregisterAuthenticationAgent), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion

		#endregion

		#region Accessories Service
		#region GetSupportedAccessoryClasses

		[HttpGet]
		public async Task<DspResult> GetSupportedAccessoryClasses()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// Queries which accessory classes the device supports. Only the success flag is
			// rendered.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetSupportedAccessoryClasses(), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetSupportedAccessoryClasses), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetSupportedAccessoryClasses), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetSharedAccessoryRecords

		[HttpGet]
		public async Task<DspResult> GetSharedAccessoryRecords()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// The request is assigned directly rather than through a separate result variable,
			// with the same effect.
			SoapRequest soapRequest = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetSharedAccessoryRecords(), this.Cancellation);

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetSharedAccessoryRecords), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetSharedAccessoryRecords), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region GetOwnedAccessoryRecords

		[HttpGet]
		public async Task<DspResult> GetOwnedAccessoryRecords()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Asks for the accessory records this client owns, as opposed to the shared records
			// listed by the previous action.
			SoapRequest soapRequest = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.GetOwnedAccessoryRecords(), this.Cancellation);

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetOwnedAccessoryRecords), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.GetOwnedAccessoryRecords), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region EnumerateAccessories

		[HttpGet]
		public async Task<DspResult> EnumerateAccessories()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Enumerates the accessories attached to the device. As elsewhere, only the outcome is
			// shown.
			SoapRequest soapRequest = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.EnumerateAccessories(), this.Cancellation);

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.EnumerateAccessories), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.EnumerateAccessories), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region RegisterOwnedAccessory

		[HttpGet]
		public async Task<DspResult> RegisterOwnedAccessory()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// These are compile-time defaults for the vendorId and productId parameters.
			// UnregisterAccessory declares the same pair, so registering and unregistering without
			// parameters address the same accessory.
			const int defaultHuscardVendorId = 2520;
			const int defaultHuscardProductId = 1040;

			// AsInt returns the default above when the parameter is absent.
			var vendorId = this.Request.Params.AsInt("vendorId", defaultHuscardVendorId);
			var productId = this.Request.Params.AsInt("productId", defaultHuscardProductId);

			var serverContextId = this.Request.Params.AsString("serverContextId", "WATCHDOC");

			// The serial number is left null, so the record is identified by vendor and product id
			// alone. Its callback is the device's event-notification URI with the Soap12 binding
			// and timeouts of 10, which is the same endpoint HidStartReading and
			// JobAccountingSubscribe register.
			HPSoapMessageBuilder.OwnedAccessoryRecord ownedAccessoryRecord = new HPSoapMessageBuilder.OwnedAccessoryRecord
			{
				VendorId = vendorId,
				ProductId = productId,
				SerialNumber = null,
				ServerContextId = serverContextId,
				Callback = new HPSoapMessageBuilder.WebResourceWithTimeout
				{
					Uri = new Uri(this.WesSession.HPDevice.BuildUriForEventNotification()),
					Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
					ConnectionTimeout = 10,
					ResponseTimeout = 10,
				}
			};

			SoapRequest soapRequest;
			
			// The lambda captures the completed record.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.RegisterOwnedAccessory(ownedAccessoryRecord), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.RegisterOwnedAccessory), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.RegisterOwnedAccessory), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region ResendOwnedAccessoryEvent

		[HttpGet]
		public async Task<DspResult> ResendOwnedAccessoryEvent()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// The current card reader is fetched first because its vendor and product ids are the
			// defaults for the next two parameters. The device is queried even when the caller
			// supplies both ids.
			HPSoapMessageBuilder.Accessory cardReader = await this.WesSession.HPDevice.GetCurrentCardReader(this.Cancellation);

			// The parameter overrides the vendor id of the reader that was found; otherwise that
			// reader's id is used.
			var vendorId = this.Request.Params.AsInt("vendorId", cardReader.VendorId);
			var productId = this.Request.Params.AsInt("productId", cardReader.ProductId);
			var serverContextId = this.Request.Params.AsString("serverContextId", cardReader.SerialNumber);

			// Only the vendor and product ids go into the accessory. The serial number is null, as
			// in UnregisterAccessory.
			HPSoapMessageBuilder.Accessory ownedAccessoryRecord = new HPSoapMessageBuilder.Accessory
			{
				VendorId = vendorId,
				ProductId = productId,
				SerialNumber = null
			};
			
			// Asks the device to resend the owned-accessory event for that vendor and product
			// pair.
			SoapRequest soapRequest = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.ResendOwnedAccessoryEvent(ownedAccessoryRecord), this.Cancellation);

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.ResendOwnedAccessoryEvent), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.ResendOwnedAccessoryEvent), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region UnregisterAccessory

		[HttpGet]
		public async Task<DspResult> UnregisterAccessory()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			const int defaultHuscardVendorId = 2520;
			const int defaultHuscardProductId = 1040;

			// Uses the same defaults as RegisterOwnedAccessory, so the pair of actions round-trips
			// without parameters.
			var vendorId = this.Request.Params.AsInt("vendorId", defaultHuscardVendorId);
			var productId = this.Request.Params.AsInt("productId", defaultHuscardProductId);

			HPSoapMessageBuilder.Accessory accessory = new HPSoapMessageBuilder.Accessory
			{
				VendorId = vendorId,
				ProductId = productId,
				SerialNumber = null
			};

			SoapRequest soapRequest;
		
			// Sends the unregister message built for this vendor and product pair.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.UnregisterAccessory(accessory), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.UnregisterAccessory), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.UnregisterAccessory), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region HidOpen

		/// <summary>
		/// The hidopen request is used to open a HID device for accessing its IO.
		/// This command affects all users of the same HID device since there is no client ID.Hence, a device should not be held open for extended periods of time.
		/// If a device is already opened by another user a timeout exceed exception is received.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> HidOpen()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			var queryString = this.Request.Params;
			// Every HID action first reads the current card reader's context id and uses it as the
			// default. Because it is the default argument, this await runs even when
			// accessoryContextId is supplied.
			var cardReaderId = await this.WesSession.HPDevice.GetCurrentCardreaderContextId(this.Cancellation);
			// An explicit accessoryContextId parameter overrides the current card reader.
			var accessoryContextId = queryString.AsString("accessoryContextId", cardReaderId);

			SoapRequest soapRequest;
			
			// Sends the open request. Per the summary, it fails with a timeout if another user
			// already holds the device open.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.HidOpen(accessoryContextId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidOpen), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidOpen), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region HidClose

		/// <summary>
		/// The Hidclose request is used to close an opened HID device when it is no longer needed.
		/// Once the device is closed, the device must be reopened through the invocation of the HidOpen operation before it can be used again.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> HidClose()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			var queryString = this.Request.Params;
			// Resolves the target accessory the same way HidOpen does, so closing with no
			// parameters targets the reader that HidOpen targeted.
			var cardReaderId = await this.WesSession.HPDevice.GetCurrentCardreaderContextId(this.Cancellation);
			var accessoryContextId = queryString.AsString("accessoryContextId", cardReaderId);

			SoapRequest soapRequest;

			// Closes the accessory. A later read requires HidOpen again.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.HidClose(accessoryContextId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidClose), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidClose), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region HidGetInfo

		/// <summary>
		/// The hidgetinfo request is used to retrieve information about a HID device and its capabilities.
		/// The HID device must be open prior to using this request
		/// </summary>
		[HttpGet]
		public async Task<DspResult> HidGetInfo()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			var queryString = this.Request.Params;
			// The same default card reader is used here. As the summary says, HidOpen must have
			// succeeded on it first.
			var cardReaderId = await this.WesSession.HPDevice.GetCurrentCardreaderContextId(this.Cancellation);
			var accessoryContextId = queryString.AsString("accessoryContextId", cardReaderId);

			SoapRequest soapRequest;

			// Requests the HID information for that accessory.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.HidGetInfo(accessoryContextId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidGetInfo), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidGetInfo), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region HidReadReport

		/// <summary>
		/// The hidreadreport call is used to read an Input or Feature report from a HID device.
		/// To perform a report read, the device must have been previously opened using the hidopen request.
		/// A response will be sent to the caller when the report has been read.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> HidReadReport()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			var queryString = this.Request.Params;
			var cardReaderId = await this.WesSession.HPDevice.GetCurrentCardreaderContextId(this.Cancellation);
			var accessoryContextId = queryString.AsString("accessoryContextId", cardReaderId);

			// The default is the string form of HidReportType.Input, so a request without
			// hidReportType reads an Input report.
			string sHidReportType = this.Request.Params.AsString("hidReportType", HPSoapMessageBuilder.HidReportType.Input.ToString());
			HPSoapMessageBuilder.HidReportType hidReportType;
			// An unrecognised value does not fail the request. TryParse returns false and the type
			// falls back to Input.
			if (!HPSoapMessageBuilder.TryParse(sHidReportType, out hidReportType))
				hidReportType = HPSoapMessageBuilder.HidReportType.Input;

			SoapRequest soapRequest;

			// The lambda captures both the accessory id and the parsed report type.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.HidReadReport(accessoryContextId, hidReportType), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidReadReport), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidReadReport), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion

		#region HidStartReading

		/// <summary>
		/// The hidstartreading call is used to open a HID device for reading and specifying an event callback.
		/// Once started, the hidread event is fired any time new data is available from the device
		/// </summary>
		[HttpGet]
		public async Task<DspResult> HidStartReading()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			var queryString = this.Request.Params;
			var cardReaderId = await this.WesSession.HPDevice.GetCurrentCardreaderContextId(this.Cancellation);
			var accessoryContextId = queryString.AsString("accessoryContextId", cardReaderId);

			// The default "WATCHDOC" matches the server context id used when registering owned
			// accessories and authentication agents.
			var serverContextId = this.Request.Params.AsString("serverContextId", "WATCHDOC");

			// Read events are delivered to the device's event-notification URI with the Soap12
			// binding and timeouts of 10.
			HPSoapMessageBuilder.WebResourceWithTimeout callback = new HPSoapMessageBuilder.WebResourceWithTimeout
			{
				Uri = new Uri(this.WesSession.HPDevice.BuildUriForEventNotification()),
				Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
				ConnectionTimeout = 10,
				ResponseTimeout = 10,
			};

			SoapRequest soapRequest;

			// Starts reading with the accessory, server context and callback captured by the
			// lambda.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.HidStartReading(accessoryContextId, serverContextId, callback), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidStartReading), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidStartReading), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region HidStopReading

		/// <summary>
		/// The hidstopreading call is used to stop reading a HID device.
		/// The application should no longer expect to receive elements from the hidread event after a successful response to this request.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> HidStopReading()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			var queryString = this.Request.Params;
			var cardReaderId = await this.WesSession.HPDevice.GetCurrentCardreaderContextId(this.Cancellation);
			// Targets the same default card reader as HidStartReading, so stop pairs with start
			// when no parameters are given.
			var accessoryContextId = queryString.AsString("accessoryContextId", cardReaderId);
			
			SoapRequest soapRequest;

			// After a successful stop, no more read events are expected on the callback.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.HidStopReading(accessoryContextId), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidStopReading), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.HidStopReading), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion

		#region OXPdCurrentCardReaderStartReading

		[HttpGet]
		public async Task<DspResult> OXPdCurrentCardReaderStartReading()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Uses a device-level helper instead of a SoapRequest. There are no flags to inspect,
			// so the page says "Succeed" once the await completes, and an exception from the
			// helper ends the request instead.
			await this.WesSession.HPDevice.CurrentCardReaderStartReading(this.Cancellation);
			object extraResponseCustomParameters = new { CommandName = nameof(this.OXPdCurrentCardReaderStartReading), CommandDate = soapCommandDate, StatusResult = "Succeed" };

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region OXPdCurrentCardReaderStopReading

		[HttpGet]
		public async Task<DspResult> OXPdCurrentCardReaderStopReading()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// Counterpart of the start action, with the same success rule: reaching the next line
			// means the stop call completed.
			await this.WesSession.HPDevice.CurrentCardReaderStopReading(this.Cancellation);
			object extraResponseCustomParameters = new { CommandName = nameof(this.OXPdCurrentCardReaderStopReading), CommandDate = soapCommandDate, StatusResult = "Succeed" };

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion

		#endregion

		#region JobAccounting Service

		#region JobAccountingSubscriptionList

		[HttpGet]
		public async Task<DspResult> JobAccountingSubscriptionList()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;

			// Lists the current job accounting subscriptions. Only the outcome is rendered;
			// JobAccountingUnsubscribeAll reads the same list through the parser.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingSubscriptionList(), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingSubscriptionList), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingSubscriptionList), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region JobAccountingSubscribe

		[HttpGet]
		public async Task<DspResult> JobAccountingSubscribe()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			// The template is kept in a variable because the success branch appends a
			// subscription-details section to it before formatting.
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				 "<h2>{{=StatusResult}}</h2>";

			// The event cookie and the callback URI are sent with the subscription, using the same
			// event-notification endpoint as the accessory callbacks.
			var eventCookie = "WATCHDOC";
			var callback = this.WesSession.HPDevice.BuildUriForEventNotification();
			// Push mode is chosen, so the subscription is created with the Push delivery mode.
			var deliveryMode = HPSoapMessageBuilder.WseDeliveryMode.Push;
			HPSoapMessageBuilder.JobAccountingSubscription jobAccountingSubscription = new HPSoapMessageBuilder.JobAccountingSubscription
			{
				EventCookie = eventCookie,
				Callback = new Uri(callback),
				DeliveryMode = deliveryMode
			};
			
			SoapRequest soapRequest;

			// The lambda captures the completed subscription.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingSubscribe(jobAccountingSubscription), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				// This section is added only on success, because its placeholders need values that
				// exist only in a successful response.
				henriFormat += "<h3>Subscription Details</h3>" +
					"<ul>" +
					"<li>Identifier={{=Identifier}}</li>" +
					"<li>Expires={{=Expires}} (at {{=ExpiresDate}})</li>" +
					"</ul>";

				// Follows the parsed response from Body to SubscribeResponse, SubscriptionManager,
				// ReferenceParameters and Identifier. This identifier is the value
				// JobAccountingUnsubscribe expects in its identifier parameter.
				string identifier = soapRequest.ResultMessage.Body.SubscribeResponse.SubscriptionManager.ReferenceParameters.Identifier;
				// Expires is kept as the raw string and shown next to the date derived from it.
				string expires = soapRequest.ResultMessage.Body.SubscribeResponse.Expires;
				DateTime expiresDate;
				// HPHelper turns the expiry duration into a DateTime. If it cannot be parsed,
				// DateTime.MinValue is shown instead of failing the page.
				if (!HPHelper.TryParseISO8601Duration(expires, out expiresDate))
					expiresDate = DateTime.MinValue;

				// ExpiresDate is formatted with DateTime.ToString, so its appearance follows the
				// current culture.
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingSubscribe), CommandDate = soapCommandDate, StatusResult = "Succeed", Identifier = identifier, Expires = expires, ExpiresDate = expiresDate.ToString() };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingSubscribe), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			return Content(HenriFormatter.Format(henriFormat, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region JobAccountingUnsubscribe

		[HttpGet]
		public async Task<DspResult> JobAccountingUnsubscribe()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// The identifier should be the value that JobAccountingSubscribe displayed. It is
			// passed to the builder as received.
			var identifier = this.Request.Params.AsString("identifier", string.Empty);

			SoapRequest soapRequest;

			// Sends a single unsubscribe request for that identifier.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingUnsubscribe(identifier), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingUnsubscribe), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingUnsubscribe), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region JobAccountingUnsubscribeAll

		[HttpGet]
		public async Task<DspResult> JobAccountingUnsubscribeAll()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;
			// The parser fetches and parses the subscription list and returns null on failure,
			// which the next check handles.
			List<HPSoapMessageBuilder.JobAccountingSubscription> jobAccountingSubscriptionList = await HPSoapMessageParser.JobAccountingSubscriptionList(this.WesSession.HPDevice, this.Cancellation);

			object extraResponseCustomParameters;

			// With no list there is nothing to unsubscribe, so the action returns a "Failed" page
			// at once.
			if (jobAccountingSubscriptionList == null)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingSubscriptionList), CommandDate = soapCommandDate, StatusResult = "Failed" };

				var errorhtml =
					"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
					"<h2>{{=StatusResult}}</h2>";

				return Content(HenriFormatter.Format(errorhtml, extraResponseCustomParameters), "text/html");
			}
			
			// These counters make up the final status. A list with three subscriptions where one
			// request fails yields "Succeeded=2;failed=1", and an empty list yields
			// "Succeeded=0;failed=0".
			int succeeded = 0;
			int failed = 0;

			foreach (var jobAccountingSubscription in jobAccountingSubscriptionList)
			{
				var identifier = jobAccountingSubscription.Identifier;

				// Subscriptions are removed one at a time, each awaited before the next, with one
				// request per identifier.
				SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingUnsubscribe(identifier), this.Cancellation);
				soapRequest = result;

				// Counting relies on HasFailed alone. A request without a result but not flagged
				// as failed is counted as succeeded, which differs from the rule used by the
				// single-command actions.
				if (soapRequest.HasFailed)
					failed++;
				else
					succeeded++;
			}

			extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingUnsubscribeAll), CommandDate = soapCommandDate, StatusResult = "Succeeded=" + succeeded + ";failed=" + failed };

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region JobAccountingTable

		[HttpGet]
		public async Task<DspResult> JobAccountingTable()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			// The cached table sits directly in the content directory, next to the Images folder.
			var jobAccountingLocalFilename = ContentDirectoryLocalPath + Path.DirectorySeparatorChar + "JobAccountingTable.xml";
			var refreshXmlFile = this.Request.Params.AsBoolean("refreshXmlFile", false);

			// Without a cached file there is nothing to parse, so the device is always queried in
			// that case.
			if (!File.Exists(jobAccountingLocalFilename))
			{
				refreshXmlFile = true;
			}

			// The request stays null on the cached path; the condition below only reads it when
			// refreshXmlFile is true.
			SoapRequest soapRequest = null;
			if (refreshXmlFile)
			{
				SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingTable(), this.Cancellation);
				soapRequest = result;
			}

			object extraResponseCustomParameters;

			// && binds tighter than ||, so this reads (refresh and success) or not refresh. On the
			// cached path the right operand is true and the null request is never touched. On the
			// refresh path, both HasResult and not HasFailed are required.
			if (refreshXmlFile && soapRequest.HasResult && !soapRequest.HasFailed || !refreshXmlFile)
			{
				SoapMessage soapMessage;

				if (refreshXmlFile)
				{
					// The fresh response is parsed directly and is also written to disk below for
					// later cached requests.
					soapMessage = soapRequest.ResultMessage;

					// Produces indented UTF-8 output with one space per level and platform
					// newlines, so the cached file stays readable.
					XmlWriterSettings writerSettings = new XmlWriterSettings
					{
						Indent = true,
						IndentChars = " ",
						NewLineChars = Environment.NewLine,
						Encoding = Encoding.UTF8
					};

					// append is false, so each refresh overwrites the previous file. The 2048
					// value is the StreamWriter's buffer size.
					using (StreamWriter writer = new StreamWriter(jobAccountingLocalFilename, false, Encoding.UTF8, 2048))
					using (XmlWriter xmlTextWriter = XmlWriter.Create(writer, writerSettings))
					{
						// Writes the whole SOAP envelope, not just the body, so the cached file
						// can be wrapped back into a SoapMessage later.
						soapMessage.Enveloppe.WriteTo(xmlTextWriter);
						// The XmlWriter is flushed first so its buffered output reaches the
						// StreamWriter, and then the StreamWriter is flushed to the file. The
						// reverse order could leave XML in the writer's buffer.
						xmlTextWriter.Flush();
						await writer.FlushAsync();
					}
				}
				else
				{
					// Loads the previously written envelope and wraps it as a SoapMessage, so the
					// parser receives the same kind of object on both paths.
					XmlDocument document = new XmlDocument();
					document.Load(jobAccountingLocalFilename);
					soapMessage = new SoapMessage(document);
				}

				// ToList forces the parser's sequence to be evaluated now, so parsing runs inside
				// this request and any parse exception surfaces here.
				var logEntries = HPAccountingLogParser.ParseJobAccountingTable(this.Watchdoc, soapMessage).ToList();

				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingTable), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingTable), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region JobAccountingGetServiceDefaults

		[HttpGet]
		public async Task<DspResult> JobAccountingGetServiceDefaults()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			SoapRequest soapRequest;
		
			// Reads the job accounting service defaults. Only the outcome is shown.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingGetServiceDefaults(), this.Cancellation);
			soapRequest = result;

			object extraResponseCustomParameters;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingGetServiceDefaults), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingGetServiceDefaults), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region JobAccountingSetServiceDefaults

		[HttpGet]
		public async Task<DspResult> JobAccountingSetServiceDefaults()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			object extraResponseCustomParameters;
		
			// The default is the string form of Level3, so omitting jobAccountingLevel requests
			// that level.
			string sLevel = this.Request.Params.AsString("jobAccountingLevel", HPSoapMessageBuilder.JobAccountingLevel.Level3.ToString());
			HPSoapMessageBuilder.JobAccountingLevel level;
			// An unrecognised level becomes Unknown rather than the Level3 default. This differs
			// from HidReadReport, which falls back to its default type.
			if (!HPSoapMessageBuilder.TryParse(sLevel, out level))
				level = HPSoapMessageBuilder.JobAccountingLevel.Unknown;

			// The integrity level defaults to Job, and an unrecognised value becomes Unknown in
			// the same way.
			string sDataIntegrityLevel = this.Request.Params.AsString("jobAccountingDataIntegrityLevel", HPSoapMessageBuilder.JobAccountingDataIntegrityLevel.Job.ToString());
			HPSoapMessageBuilder.JobAccountingDataIntegrityLevel dataIntegrityLevel;
			if (!HPSoapMessageBuilder.TryParse(sDataIntegrityLevel, out dataIntegrityLevel))
				dataIntegrityLevel = HPSoapMessageBuilder.JobAccountingDataIntegrityLevel.Unknown;

			HPSoapMessageBuilder.JobAccountingServiceDefaults jobAccountingServiceDefaults = new HPSoapMessageBuilder.JobAccountingServiceDefaults
			{
				Level = level,
				DataIntegrityLevel = dataIntegrityLevel
			};
			
			SoapRequest soapRequest;

			// Sends the two parsed levels as the new service defaults.
			SoapRequest result = await this.WesSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingSetServiceDefaults(jobAccountingServiceDefaults), this.Cancellation);
			soapRequest = result;

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingSetServiceDefaults), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.JobAccountingSetServiceDefaults), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#endregion

		#region DeviceConfiguration Service
		#region DeviceConfigure

		[HttpGet]
		public async Task<DspResult> DeviceConfigure()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			// The template starts with the heading only. Report fragments are appended to it
			// before it is finally formatted.
			var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>";
			var deviceConfigurator = new HPDeviceConfigurator(this.WesSession);
			List<HPDeviceConfigurator.HPConfigurationReport> configurationReports = new List<HPDeviceConfigurator.HPConfigurationReport>();
		
			foreach (var report in configurationReports)
			{
				var reportFormat = "<h2>{{=Module}}:{{=Status}}</h2>" +
					"<h3>{{=ErrorMessage}}</h3>" +
					"<textarea>{{=Details}}</textarea>";

				// A null ErrorMessage is shown as empty text, and Details uses the report's
				// ToString.
				var reportCustomParameters = new
				{
					Module = report.Module,
					Status = report.Success ? "Success" : "Failed",
					ErrorMessage = report.ErrorMessage ?? string.Empty,
					Details = report.ConfigurationDetails.ToString()
				};
				// Each fragment is formatted with its own values before being appended, so the
				// final Format only needs CommandName and CommandDate.
				henriFormat += HenriFormatter.Format(reportFormat, reportCustomParameters);
			}

			var endReportCustomParameters = new { CommandName = nameof(this.DeviceConfigure), CommandDate = soapCommandDate };
			// Fills the heading placeholders in the accumulated template and returns it.
			return Content(HenriFormatter.Format(henriFormat, endReportCustomParameters), "text/html");
		}
		#endregion
		#region DeviceInstallApplication

		/// <summary>
		/// The installapplication request is used to add applications to the printer.
		/// An install application request can be sent in multiple packets by including the X-HP-OffsetBytes or X-HP-TotalFileBytes HTTP headers.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> DeviceInstallApplication()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			object extraResponseCustomParameters;

			// A new configurator is built from the current session for each request. The session
			// is also passed again to InstallAsync.
			HPDeviceConfigurator deviceConfigurator = new HPDeviceConfigurator(this.WesSession);

			// InstallAsync returns a bool instead of a SoapRequest, and that bool alone decides
			// the status shown.
			var installSucceed = await deviceConfigurator.InstallAsync(this.WesSession, this.Cancellation);
		
			if (installSucceed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.DeviceInstallApplication), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.DeviceInstallApplication), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}
			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#region DeviceUninstallApplication

		[HttpGet]
		public async Task<DspResult> DeviceUninstallApplication()
		{
			string soapCommandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			object extraResponseCustomParameters;

			// Built the same way as in DeviceInstallApplication, with a new configurator per
			// request based on the current session.
			HPDeviceConfigurator deviceConfigurator = new HPDeviceConfigurator(this.WesSession);

			// The returned bool alone decides between "Succeed" and "Failed".
			var uninstallSucceed = await deviceConfigurator.UninstallAsync(this.WesSession, this.Cancellation);

			if (uninstallSucceed)
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.DeviceUninstallApplication), CommandDate = soapCommandDate, StatusResult = "Succeed" };
			}
			else
			{
				extraResponseCustomParameters = new { CommandName = nameof(this.DeviceUninstallApplication), CommandDate = soapCommandDate, StatusResult = "Failed" };
			}

			var html =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
				"<h2>{{=StatusResult}}</h2>";

			return Content(HenriFormatter.Format(html, extraResponseCustomParameters), "text/html");
		}
		#endregion
		#endregion

		#region Tools Methods

		private byte[] ReadIconFile(string filename)
		{
			try
			{
				// Both paths go through GetFullPath so that "." and ".." segments are collapsed
				// before they are compared.
				var imagesDirectory = Path.GetFullPath(ContentDirectoryLocalPath + "/Images/");
				// The caller's filename is appended to the Images folder. A name such as
				// "../x.png" resolves to a file in the content folder itself, outside Images.
				var filenamePath = Path.GetFullPath(ContentDirectoryLocalPath + "/Images/" + filename);
				// The case-insensitive prefix check rejects any resolved path that is not inside
				// the Images folder. In the example above, the path does not start with the Images
				// prefix, so null is returned.
				if (!filenamePath.StartsWith(imagesDirectory, StringComparison.OrdinalIgnoreCase))
					return null;
				// Reads the whole file into memory. This is the byte array RegisterTopLevelButton
				// sends as the button icon.
				return File.ReadAllBytes(filenamePath);
			}
			catch
			{
				// Any exception, such as a missing file or an invalid name, is turned into null,
				// so RegisterTopLevelButton still sends its request with no icon.
				return null;
			}
		}

		#endregion

		#endregion
	}
}
