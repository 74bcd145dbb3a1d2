/*
 * Answers the Xerox EIP smart-authorization SOAP exchange for one device queue. Before each
 * action, the uuid argument is used to look up the device's session handler, the caller's IP is
 * checked against the queue, a language pack is loaded, and the device's own SOAP address is
 * worked out. After each action the response is logged and success is reported; on an unhandled
 * error, failure is reported instead. InitAuthenticationSessionRequest screens out repeated
 * swipes, can force out a connected user, stores a fresh session id and card number, replies at
 * once and calls InitiateLogin back on the device in the background. ValidateAndContinueRequest
 * then steps through prompts until it sends AccessAllowed or an AbortException, and
 * CloseSessionRequest tears the session down. The auth payload kept by the session handler carries
 * state between these requests, so they have to arrive in that order with the matching session id.
 */
namespace Renvolia.WES.Xerox.EIP
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Networking;
	using Renvolia.Security;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using Renvolia.WES.Models;
	using Renvolia.Watchdoc.Authentication;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Soap;
	using Renvolia.Web.Soap;
	using Renvolia.Web.Soap.DspSoap;
	using Renvolia.Web.Views;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.WES.Scan.Xerox;
	using NodaTime;

	/// <summary>DSP SOAP Controller for Xerox SmartAuthorization requests</summary>
	/// <example>POST http://ip_serveur/dsp/Xerox/EIP/EipAuthController/{queueId}</example>
	[WebService("~/EipAuthController/*")]
	public class EipAuthController : SoapWebService
	{
		/// <summary>
		/// One logger sink shared by every controller instance. Each call is guarded by its Is*
		/// level check, so message strings are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "EipAuthController");

		/// <summary>
		/// Trace level given to the SOAP client's logging for outbound calls to the device in
		/// ExecuteEipRequestAsync.
		/// </summary>
		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		/// <summary>
		/// Device endpoint built in OnBeforeActionAsync and read later by the background
		/// InitiateLogin call and by ForceLogout's log line. It stays null until
		/// OnBeforeActionAsync has reached its end.
		/// </summary>
		private XeroxEipAddress m_address;

		/// <summary>
		/// Timeout for each outbound SOAP request to the device. The constructor always sets it to
		/// 10 seconds.
		/// </summary>
		private readonly TimeSpan m_timeout;

		/// <summary>
		/// Built once per process. It can be declared above XrxOfficeSmartAuth because a const is a
		/// compile-time constant, so its value is already there when this static initializer runs.
		/// </summary>
		internal static readonly XmlNamespaceManager NS = CreateNamespaceManager();

		/// <summary>
		/// Namespace URI written as the default xmlns on every reply body and on the outgoing
		/// InitiateLogin request.
		/// </summary>
		internal const string XrxOfficeSmartAuth = "http://www.xerox.com/webservices/office/smart_auth/1";

		/// <summary>
		/// Ready-made empty reply that uses the xrx prefix. VoidResponse writes its own unprefixed
		/// element with the same namespace.
		/// </summary>
		internal const string XrxVoidResponse = "<xrx:VoidResponse xmlns:xrx=\"http://www.xerox.com/webservices/office/smart_auth/1\" />";

		internal const string XrxUnauthorizedException = "<xrx:UnauthorizedException xmlns:xrx=\"http://www.xerox.com/webservices/office/smart_auth/1\" />";

		/// <summary>
		/// Creates a manager over a new NameTable and binds the single prefix "xrx" to the
		/// smart-auth namespace.
		/// </summary>
		private static XmlNamespaceManager CreateNamespaceManager()
		{
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("xrx", XrxOfficeSmartAuth);
			return ns;
		}

		/// <summary>
		/// Assigned in OnBeforeActionAsync by casting the looked-up handler. The web methods assume
		/// it is set; OnAfterAction and OnUnhandledError use null checks because they can run after
		/// OnBeforeActionAsync returned early with a fault.
		/// </summary>
		protected XeroxEipSessionHandler EipSession
		{
			get;
			private set;
		}

		/// <summary>Context data about the current task</summary>
		protected WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Device uuid taken from the first action argument. It is the key used to look up the
		/// session handler.
		/// </summary>
		protected string DeviceId { get; set; }

		/// <summary>
		/// Instance settings read by the actions: card delay, card logout, keyboard mode,
		/// self-registration mode, second-authentication mode and forced e-mail.
		/// </summary>
		protected EipWesInstance Instance
		{
			get;
			private set;
		}

		/// <summary>
		/// Queue of the session handler. It is assigned together with EipSession and Instance.
		/// </summary>
		protected JobQueue Queue
		{
			get;
			private set;
		}

		/// <summary>
		/// Dereferences Queue, so it throws NullReferenceException if read before
		/// OnBeforeActionAsync has assigned Queue.
		/// </summary>
		protected string QueueId => this.Queue.Id;

		/// <summary>
		/// Localized message helper, rebuilt on each request from the instance's lang-code.
		/// </summary>
		protected WmlHelper Wml
		{
			get;
			private set;
		}

		/// <summary>Main clock to use for time-dependant operations</summary>
		protected IClock Clock { get; }

		/// <summary>
		/// Requires a non-null context. When no clock is passed, the system clock is used for all
		/// card-delay arithmetic.
		/// </summary>
		public EipAuthController(WatchdocContext watchdoc, IClock? clock = null)
		{
			Contract.NotNull(watchdoc);
			this.Watchdoc = watchdoc;
			this.m_timeout = TimeSpan.FromSeconds(10D);
			this.Clock = clock ?? SystemClock.Instance;
		}

		/// <summary>
		/// Runs before every web method. Returning a fault here stops the action from running;
		/// otherwise it fills in the session fields and the device address, then hands over to the
		/// base class.
		/// </summary>
		protected override async ValueTask<DspResult?> OnBeforeActionAsync(object?[]? args)
		{
			using (this.Profiler.Step("GetSessionHandler"))
			{
				// A null argument array is treated the same way as a missing uuid: a fault naming
				// device-info/@uuid.
				if (args == null)
				{
					return this.MissingParameter("device-info/@uuid");
				}
				// Only args[0] is used. With an empty array, DeviceId keeps its current value,
				// which is null on a fresh controller, so the next check returns the fault.
				if (args.Length != 0)
				{
					this.DeviceId = (string?) args[0];
				}
				if (string.IsNullOrEmpty(this.DeviceId))
				{
					return this.MissingParameter("device-info/@uuid");
				}

				// Caller's address, used both for the activity notice and for the IP comparison
				// below.
				string? deviceIp = this.Request.RemoteAddress;

				// The handler is looked up by device id and told which action is running and from
				// which IP before any IP check, so activity is recorded even when the IPs differ.
				var wesSessionHandler = await XeroxEipHelper.GetSessionHandler(this.Watchdoc, this.DeviceId, this.Cancellation);
				wesSessionHandler.NotifyDeviceActivity(this.ControllerContext.Action.FullName, deviceIp, null, null, null);

				// The currently resolved queue IP is preferred, with the configured IP as
				// fallback. The comparison ignores case, and null against a value counts as a
				// mismatch.
				string? queueIpAddress = wesSessionHandler.Queue.GetCurrentIPAddress() ?? wesSessionHandler.Queue.IpAddress;
				if (!String.Equals(queueIpAddress, deviceIp, StringComparison.OrdinalIgnoreCase))
				{ // the request does not match the IP of the device for that queue !?
					// Either branch only logs, and both messages need debug level. A mismatch
					// never rejects the request.
					if (IPAddressHelpers.IsValidIP(queueIpAddress))
					{ // but the queue has a valid configured IP >> WARNING
						if (Sioux.IsDebug) Sioux.Warning($"The Xerox device IP address ({deviceIp}) is different from the {Oem.Watchdoc.Name} queue IP ({queueIpAddress}). Please check your configuration.");
					}
					else
					{ // the queue option is not active or DNS lookup is not working -> DEBUG or INFO
						if (Sioux.IsDebug) Sioux.Debug($"The Xerox device IP address seems to be {deviceIp}), with the {Oem.Watchdoc.Name} queue is configured to use ({queueIpAddress}). Either the monitoring is disabled, or there may be some problems with DNS resolution.");
					}
				}

				// Direct cast: a handler that is not an XeroxEipSessionHandler throws
				// InvalidCastException, which goes to OnUnhandledError.
				this.EipSession = (XeroxEipSessionHandler) wesSessionHandler;
				this.Instance = this.EipSession.WesInstance;
				this.Queue = this.EipSession.Queue;
				WmlResolver langPackStore = WmlMessages.GetResolver("wes");
				ConfigNode instanceCfg = this.Instance.ConfigNode!;
				// The default is "AUTO", so a missing lang-code and an explicit "AUTO" both
				// resolve to WmlMessages.DefaultCultureCode. Any other value is passed straight to
				// the language-pack lookup.
				string? culture = instanceCfg.GetString("lang-code", "AUTO");
				if (culture == "AUTO")
				{
					culture = WmlMessages.DefaultCultureCode;
				}
				this.Wml = new WmlHelper(culture, langPackStore.GetLanguagePack(culture, false));
			}

			// The host is the configured Queue.IpAddress, not the resolved IP. The port comes from
			// the queue's netpod/xerox/eip/soap-port only when
			// netpod/xerox/eip/overrides/@soap-port is true; otherwise it comes from the
			// instance's device/soap-port. Both fall back to MfpServiceSecurePort, so with no
			// override and no instance setting the secure default is used.
			this.m_address = new XeroxEipAddress(this.Queue.IpAddress,
				true,
				(this.EipSession.Queue.ConfigNode.GetBoolean("netpod/xerox/eip/overrides/@soap-port", false)) ? this.EipSession.Queue.ConfigNode.GetInt("netpod/xerox/eip/soap-port", XeroxEipHelper.MfpServiceSecurePort)! : this.EipSession.WesInstance.ConfigNode.GetInt("device/soap-port", XeroxEipHelper.MfpServiceSecurePort)!,
				XeroxEipHelper.MfpServicePath);

			// The request is dumped only after every check above has passed; requests that return
			// a fault earlier are not dumped here.
			this.EipSession.Logger.DumpSoapRequest(WesTraceLevel.API, this.Request, true, Renvolia.Watchdoc.HAL.InstanceType.WesXeroxEIP);
			return await base.OnBeforeActionAsync(args);
		}

		/// <summary>
		/// NotifyDeviceSuccess runs whenever a session exists, even if the result is a fault. SOAP
		/// results are logged with the caller's address as source; any other result is logged
		/// together with the HTTP response.
		/// </summary>
		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			this.EipSession?.NotifyDeviceSuccess();
			if (this.EipSession != null)
			{// log response with this.Request.RemoteAddress as source
				if (result is DspSoapResult soapResult)
				{
					this.EipSession.Logger.DumpSoapResponse(WesTraceLevel.API, soapResult, this.Request.RemoteAddress!);
				}
				else
				{
					this.EipSession.Logger.DumpDspResponse(WesTraceLevel.API, result, this.Response);
				}
			}
			return base.OnAfterAction(result, wasAborted);
		}

		/// <summary>
		/// Reports the error message to the session handler, then lets the base class build the
		/// result and decide whether the error was handled.
		/// </summary>
		protected override DspResult? OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			this.EipSession?.NotifyDeviceError(error.Message);
			return base.OnUnhandledError(error, actionHasExecuted, out handled);
		}

		/// <summary>
		/// Writes an empty VoidResponse element in the smart-auth namespace into the reply body.
		/// Callers still have to return this.Soap() to send it.
		/// </summary>
		private void VoidResponse()
		{
			if (Sioux.IsDebug) Sioux.Debug($"Sending void response to the device {this.QueueId} at {this.Request.RemoteAddress}");
			this.SoapResponse.Body
				.Write("<VoidResponse xmlns=\"")
				.Write(XrxOfficeSmartAuth)
				.Write("\" />");
		}

		/// <summary>
		/// Checks for cancellation first, then opens one SOAP client per call using the device's
		/// base address, path, the instance's SSL protocols and the given timeout. Logging is
		/// attached before sending the body under the method name. The client is disposed once the
		/// response has been awaited.
		/// </summary>
		private static async Task<DspSoapMessage> ExecuteEipRequestAsync(XeroxEipSessionHandler session, XeroxEipAddress address, SoapMessageBuilder builder, string methodName, IClock clock, TimeSpan timeout, bool throwIfError, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			if (Sioux.IsDebug) Sioux.Debug(String.Format("ExecuteXeroxEipRequestAsync({0}) on {1} : {2}", methodName, address.Host, builder.Body.ToString()));

			using (var client = new DspSoapClient(address.BaseAddress, address.Path, session.WesInstance.SslProtocols, false) { Timeout = timeout })
			{
				client.WithLogging(session.Logger, TRACE_LEVEL);
				return await client.SendAsync(builder, ct, false, methodName, null, null);
			}
		}

		/// <summary>
		/// Starts a new authentication on the device, either from a card swipe (the card data is in
		/// the body) or from the keyboard (the body is empty).
		/// </summary>
		[WebMethod(RequestName = "InitAuthenticationSessionRequest", Template = "~/EipAuthController/{queueId}")]
		public async Task<DspResult> InitAuthSessionAsync(string queueId)
		{
			// queueId is ignored: we already have a session (contexts are keys...)

			if (Sioux.IsProfile) Sioux.Profile($"Received an InitAuthenticationSessionRequest from EIP device {this.QueueId} ({this.Request.RemoteAddress})");

			// Without a valid license a localized fault is returned, and neither the payload nor
			// the card stamp is touched.
			if (!this.EipSession.CheckLicenseValidity())
			{
				return this.Fault(this.EipSession.WMLMessage("license/noweslicenseshort"), this.EipSession.WMLMessage("license/noweslicensedesc"));
			}

			// The first child of the method element carries the card data as text, which
			// GetCardNumber parses as XML. It is null or empty for keyboard logins.
			XmlNode? cardDataPayload = this.SoapRequest.MethodNode?.ChildNodes[0];

			// With no stored payload, an empty one is used, so all fields start out null.
			var authPayload = await this.EipSession.GetAuthPayloadAsync(this.Cancellation) ?? new EipAuthPayload();
			var  (lastDelayCard, lastDelayCardUpdate) = await this.EipSession.GetCurrentCardNumber(this.Cancellation);

			// CardDelay is in seconds. A value of zero makes the duration zero, which is not above
			// Epsilon, so the duplicate-swipe filter is skipped.
			var cardDelay = Duration.FromSeconds(this.Instance.CardDelay);

			// CAS PARTICULIER : si double self déclenché par une seconde carte dans le délai, on renvoie une réponse nulle sans rien faire d'autre pour le second
			if (cardDelay > Duration.Epsilon && !string.IsNullOrEmpty(authPayload.LastCardNumber))
			{// delay activé
				// Example: with CardDelay 3 and the last stamp 2 s ago, the elapsed time is 2 s,
				// which is within 3 s, so a card request gets a void reply and nothing is stored.
				// With no stamp the elapsed time is null, and the lifted <= comparison is false,
				// so processing carries on.
				var sinceLastDelayCard = lastDelayCardUpdate != null ? this.Clock.GetCurrentInstant() - lastDelayCardUpdate.Value : default(Duration?);

				if (!string.IsNullOrEmpty(cardDataPayload?.InnerText) && sinceLastDelayCard <= cardDelay)
				{// second card swipe detected within the delay >> we are processing the first one, do nothing for the second
					if (Sioux.IsInfo) Sioux.Info($"Two card events in less than {cardDelay} seconds, doing nothing for {this.QueueId}, FirstCard={authPayload.LastCardNumber},SecondCard={GetCardNumber(cardDataPayload)}");
					this.VoidResponse();
					return this.Soap();
				}
			}

			// reserve the card for the duration of the delay
			await this.EipSession.StoreCurrentCardNumberAsync("reserve_for_delay", this.Clock.GetCurrentInstant(), this.Cancellation);

			// CAS PARTICULIER : une session est déjà utilisée sur qq un, on la kill avant (et on ignore les passages du badge suivants)
			if (this.Instance.CardLogout && !String.IsNullOrEmpty(authPayload.SessionId))
			{ // la session est populé du coup on clear si y'a un code à l'autre lecteur
				// est-ce vraiment un geste volontaire de l'utilisateur ?
				if (!string.IsNullOrEmpty(cardDataPayload?.InnerText))
				{
					// Reached only when CardLogout is on, a session id is already stored and this
					// request carries card data. A keyboard request skips this block and simply
					// starts a new session.
					if (Sioux.IsInfo) Sioux.Info("InitAuthSession called while sessionId (" + authPayload.SessionId + ") is already present, forcing Logout on EIP device " + this.QueueId + " (" + this.Request.RemoteAddress + "). Previous connected user was '" + (this.EipSession.UserToken?.Account ?? "<nobody>") + "'");

					try
					{
						// stop_pending_scan
						if (this.EipSession.WesScanHandler != null)
						{
							// Pending scans of the connected user are ended without cancellation
							// before the device is asked to log that user out.
							var eipScanHandler = (XeroxEipScanHandler) this.EipSession.WesScanHandler;
							eipScanHandler.EndPendingScans(this.EipSession.UserToken, CancellationToken.None);
						}
 
						// On success the stored session id is cleared and saved. Whether or not
						// the logout succeeds, the swipe only ends the other user's session: a
						// void reply is returned and no new login is started.
						if (await ForceLogout(true, authPayload.SessionId!, this.Cancellation))
						{ // set sessionId to null
							authPayload.SessionId = null;
							await this.EipSession.SetAuthPayloadAsync(authPayload, this.Cancellation);
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] received card swipe while user is connected but could not perform force logout...");
						}

						this.VoidResponse();
						return this.Soap();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// After an exception, control leaves the catch and carries on below,
						// starting a new session for this request.
						if (Sioux.IsError) Sioux.Error("ForceLogout failed on " + this.QueueId, e);
						// and continue ???
					}
				}
			}

			// The new GUID is the id the device must send back in every
			// ValidateAndContinueRequest; any other id ends the exchange.
			authPayload.SessionId = Guid.NewGuid().ToString();
			if (Sioux.IsInfo) Sioux.Info("Starting auth process with SessionId " + authPayload.SessionId + " on EIP device " + this.QueueId + " (" + this.Request.RemoteAddress + ")");

			// Cleared so that a keyboard session does not reuse the card from an earlier swipe. It
			// is set again below only when card data is present.
			authPayload.LastCardNumber = null;

			// InitAuthenticationSession request body is empty in case of keyboard auth
			if (cardDataPayload != null && !string.IsNullOrEmpty(cardDataPayload.InnerText))
			{
				// The card number is parsed before the AuthCardEnabled check. When that check
				// fails, the fault is returned before this payload is saved, so the stored payload
				// stays as it was.
				authPayload.LastCardNumber = GetCardNumber(cardDataPayload);
				if (!this.Instance.AuthCardEnabled)
				{
					if (Sioux.IsWarning) Sioux.Warning("Trying to login by card when card authentication is disabled on WesInstance " + this.Instance.Id + " for EIP device " + this.QueueId + " (" + this.Request.RemoteAddress + ")");
					return this.Fault("Invalid Method", "login by card is disabled");
				}

				if (Sioux.IsInfo) Sioux.Info("Card authentication request : card=" + authPayload.LastCardNumber + " from EIP device " + this.QueueId + " (" + this.Queue.IpAddress + ")");
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info("Keyboard authentication request from EIP device " + this.QueueId + " (" + this.Queue.IpAddress + ")");
			}

			// Saved before replying, so the ValidateAndContinueRequest that InitiateLogin triggers
			// finds the new session id.
			await this.EipSession.SetAuthPayloadAsync(authPayload, this.Cancellation).ConfigureAwait(false);

			this.VoidResponse();

			//note: don't await InitiateLoginAsync right now, or the device will wait until it's completed and we want to respond asap.
			var session = this.EipSession;
			// The background call uses the server-wide token rather than this request's
			// Cancellation, and the session is captured into a local before the lambda.
			var gct = this.HttpContext.Server.GlobalCancellationToken;
			// Not awaited: the reply is returned while InitiateLoginAsync waits and calls the
			// device. Its own non-fatal errors are caught and logged inside that method.
			TaskHelpers.Observed(
				Task.Run(() => InitiateLoginAsync(session, this.m_address, authPayload.SessionId, this.Clock, this.m_timeout, gct), gct)
			);

			return this.Soap();
		}

		/// <summary>
		/// Handles each step of the prompt sequence. The device sends back the id of the last field
		/// shown together with the value the user typed.
		/// </summary>
		[WebMethod(RequestName = "ValidateAndContinueRequest", Template = "~/EipAuthController/{queueId}")]
		public async Task<DspResult> ValidateAndContinue(string queueId)
		{
			// queueId is ignored: we already have a session (contexts are keys...)
			if (Sioux.IsDebug) Sioux.Debug("Received ValidateAndContinueRequest from EIP Device " + this.QueueId);

			// A mismatch, including the case of a fresh payload whose id is null, clears the
			// stored payload and aborts, so the device has to start over with
			// InitAuthenticationSession.
			string sessionId = this.SoapRequest.Method.SessionID;

			var authPayload = await this.EipSession.GetAuthPayloadAsync(this.Cancellation) ?? new EipAuthPayload();
			if (sessionId != authPayload.SessionId)
			{
				if (Sioux.IsWarning) Sioux.Warning("Invalid Session ID " + sessionId + " for EIP Device " + this.QueueId + ", aborting!");
				await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
				return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/invalidsessionid"), "InvalidSessionId");
			}
			string lastFieldId = this.SoapRequest.Method.LastFieldID;
			string lastFieldValue = this.SoapRequest.Method.LastFieldValue;

			if (Sioux.IsProfile) Sioux.Profile("Last field id for EIP Device " + this.QueueId + ": " + lastFieldId);

			// An empty LastFieldID means no prompt has been answered yet: this is the first step
			// after InitiateLogin.
			if (string.IsNullOrEmpty(lastFieldId))
			{
				// When a card was stored by InitAuthSessionAsync and card login is enabled, login
				// goes ahead with the card number and no prompt is shown.
				if (!string.IsNullOrEmpty(authPayload.LastCardNumber) && this.Instance.AuthCardEnabled)
				{
					return await this.ProcessLogin(authPayload.LastCardNumber!, authPayload, true);
				}

				// Example: KeyboardMode "LoginPin" becomes "loginpin" and then "login", so the
				// first prompt asks for the login; the "login" case below then asks for the PIN. A
				// mode with no matching prompt in DisplayKeyboardPrompt throws ArgumentException.
				string loginMode = this.Instance.KeyboardMode.ToLowerInvariant();
				// handle backward compatibility
				if (loginMode == "loginpwd" || loginMode == "loginpin" || loginMode == "loginprintpass") { loginMode = "login"; }
				// The numeric PUK prompt is used only when keyboard mode is puk, self-registration
				// mode is PUK and the queue sets netpod/wes/numericpromptsupported. Otherwise the
				// regular keyboard prompt is shown.
				if (loginMode == "puk" && this.Instance.SelfRegMode == "PUK")
				{
					var devicecfg = this.Queue.ConfigNode!;
					if (devicecfg.GetBoolean("netpod/wes/numericpromptsupported", false))
					{// self reg puk + numeric prompt force
						return this.DisplayNumericKeyboardPrompt(loginMode);
					}
				}

				return this.DisplayKeyboardPrompt(loginMode);
			}
			else
			{
				// The value checked is the cptFieldID sent with the previous prompt, lowercased,
				// so shared ids such as "selfreg" and "secondauth" arrive here.
				string fieldId = lastFieldId.ToLowerInvariant();
				switch (fieldId)
				{
					case "login":
					{
							// The login is saved in the payload before asking for the second
							// field. The secret's prompt is chosen from the keyboard mode; a mode
							// with no second field throws InvalidOperationException.
							authPayload.LastLoginFieldContent = lastFieldValue;
							if (Sioux.IsDebug) Sioux.Debug("We have the login '" + lastFieldValue + "' on EIP device " + this.QueueId + ", now asking for password!");
							await this.EipSession.SetAuthPayloadAsync(authPayload, this.Cancellation);
						string kbMode = this.Instance.KeyboardMode.ToLowerInvariant();
						if (kbMode == "loginpwd") { return this.DisplayKeyboardPrompt("password"); }

						if (kbMode == "loginpin") { return this.DisplayKeyboardPrompt("pin"); }
						if (kbMode == "loginprintpass") { return this.DisplayKeyboardPrompt("printpass"); }

						throw new InvalidOperationException("received login field value when authentication mode is " + kbMode);
					}
					case "selfreglogin":
					{
						if (Sioux.IsDebug) Sioux.Debug("We have the login '" + lastFieldValue + "' on EIP device " + this.QueueId + ", now asking for password!");
						// The login is stored for ProcessSelfReg. The prompt follows SelfRegMode;
						// any mode other than LOGINPWD or LOGINPRINTPASS is asked for a PIN.
						authPayload.LastLoginFieldContent = lastFieldValue;
						await this.EipSession.SetAuthPayloadAsync(authPayload, this.Cancellation);
						if (this.Instance.SelfRegMode == "LOGINPWD") { return this.DisplayKeyboardPrompt("selfregpassword"); }
						if (this.Instance.SelfRegMode == "LOGINPRINTPASS") { return this.DisplayKeyboardPrompt("selfregprintpass"); }
						return this.DisplayKeyboardPrompt("selfregpin");
					}
					// "selfreg" is the id echoed by the selfregpassword and selfregpuk prompts.
					// All three ids pass the typed secret to ProcessSelfReg.
					case "selfreg":
					case "selfregpin":
					case "selfregprintpass":
						{
							return await this.ProcessSelfReg(lastFieldValue, authPayload);
						}
					case "secondauth":
						{ // in this case, the authPayload.LastLoginFieldContent is already populated with our username during previous steps
							// The typed value is the second code, checked against the login stored
							// in SecondAuthLogin.
							return await this.ProcessSecondAuth(lastFieldValue, authPayload);
						}
					default: // password, pin, login + pin
						{
							// Covers pin, puk, password and printpass. In the two-field modes,
							// ProcessLogin pairs this value with the login stored earlier.
							return await this.ProcessLogin(lastFieldValue, authPayload);
						}
				}
			}
		}

		/// <summary>
		/// Maps a prompt id to its label, masking, message, title and the field id the device
		/// echoes back. Self-registration and second-authentication variants echo the shared ids
		/// "selfreg" or "secondauth" so ValidateAndContinue can route them. An unknown id throws
		/// ArgumentException.
		/// </summary>
		private DspResult DisplayKeyboardPrompt(string fieldId)
		{
			string cptFieldID;
			string fieldName;
			string message;
			string windowTitle;
			bool? maskInput;

			switch (fieldId.ToLowerInvariant())
			{
				case "pin":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PINCode");
						// Masked input is used for every secret; only the two login prompts show
						// their input.
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pinmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						break;
					}
				case "puk":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PUKCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pukmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						break;
					}
				case "login":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/login");
						maskInput = false;
						message = this.Wml.GetMessageRaw("xerox/login/loginmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						break;
					}
				case "password":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/password");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/passmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						break;
					}
				case "printpass":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/printpassword");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/printpassmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						break;
					}
				case "selfreglogin":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/login");
						maskInput = false;
						message = this.Wml.GetMessageRaw("xerox/login/loginmsg");
						windowTitle = this.Wml.GetMessageRaw("selfregview/info");
						cptFieldID = fieldId;
						break;
					}
				case "selfregpassword":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/password");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/passmsg");
						windowTitle = this.Wml.GetMessageRaw("selfregview/info");
						// Echoes "selfreg" rather than its own id, so the password answer reaches
						// ProcessSelfReg.
						cptFieldID = "selfreg";
						break;
					}
				case "selfregpuk":
					{
						fieldName = this.Wml.GetMessageRaw("selfregview/PUKCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("selfregview/message/puk");
						windowTitle = this.Wml.GetMessageRaw("selfregview/info");
						cptFieldID = "selfreg";
						break;
					}
				case "selfregpin":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PINCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pinmsg");
						windowTitle = this.Wml.GetMessageRaw("selfregview/info");
						cptFieldID = fieldId;
						break;
					}
				case "selfregprintpass":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/printpassword");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/printpassmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						break;
					}
				case "secondauthpuk":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PUKCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pukmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						// Echoes "secondauth", so the answer reaches ProcessSecondAuth.
						cptFieldID = "secondauth";
						break;
					}
				case "secondauthpin":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PINCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pinmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = "secondauth";
						break;
					}
				case "secondauthprintpass":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/printpassword");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/printpassmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = "secondauth";
						break;
					}
				default:
					{
						throw new ArgumentException("FieldId");
					}
			}

			// The prompt object serializes its own Prompt body, which is wrapped in a
			// ValidateAndContinueResponse in the smart-auth namespace.
			var promptType = new XeroxPromptType { FieldId = cptFieldID, FieldName = fieldName, MaskInput = maskInput, ShortMessage = message, WindowTitle = windowTitle };

			this.SoapResponse.Body
				.Write("<ValidateAndContinueResponse xmlns=\"")
				.Write(XrxOfficeSmartAuth)
				.Write("\">");

			this.SoapResponse.Body.Write(promptType.Prompt.Body.ToString());
			this.SoapResponse.Body.Write("</ValidateAndContinueResponse>");

			if (Sioux.IsDebug) Sioux.Debug($"Sending prompt on {this.QueueId}: {this.SoapResponse.Body}");
			return this.Soap();
		}

		/// <summary>
		/// Same mapping as DisplayKeyboardPrompt, restricted to five numeric-capable ids, for
		/// queues with netpod/wes/numericpromptsupported. Text repeats the short message. Any other
		/// id throws ArgumentException.
		/// </summary>
		private DspResult DisplayNumericKeyboardPrompt(string fieldId)
		{
			string cptFieldID;
			string fieldName;
			string message;
			string windowTitle;
			bool? maskInput;
			string sendedMessage;
			switch (fieldId.ToLowerInvariant())
			{
				case "pin":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PINCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pinmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						sendedMessage = message;
						break;
					}
				case "puk":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PUKCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pukmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = fieldId;
						sendedMessage = message;
						break;
					}
				case "selfregpuk":
					{
						fieldName = this.Wml.GetMessageRaw("selfregview/PUKCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("selfregview/message/puk");
						windowTitle = this.Wml.GetMessageRaw("selfregview/info");
						cptFieldID = "selfreg";
						sendedMessage = message;
						break;
					}
				case "secondauthpuk":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PUKCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pukmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = "secondauth";
						sendedMessage = message;
						break;
					}
				case "secondauthpin":
					{
						fieldName = this.Wml.GetMessageRaw("loginview/PINCode");
						maskInput = true;
						message = this.Wml.GetMessageRaw("xerox/login/pinmsg");
						windowTitle = this.Wml.GetMessageRaw("common/connexion");
						cptFieldID = "secondauth";
						sendedMessage = message;
						break;
					}
				default:
					{
						throw new ArgumentException("FieldId");
					}
			}

			// Fills the numeric prompt with the same fields as the regular prompt, plus Text.
			var promptType = new XeroxNumericPromptType
			{
				FieldId = cptFieldID,
				FieldName = fieldName,
				MaskInput = maskInput,
				ShortMessage = message,
				WindowTitle = windowTitle,
				Text = sendedMessage
			};

			this.SoapResponse.Body
				.Write("<ValidateAndContinueResponse xmlns=\"")
				.Write(XrxOfficeSmartAuth)
				.Write("\">")
				;
			this.SoapResponse.Body.Write(promptType.Prompt.Body.ToString());
			this.SoapResponse.Body.Write("</ValidateAndContinueResponse>");

			if (Sioux.IsDebug) Sioux.Debug($"Sending prompt on {this.QueueId} : {this.SoapResponse.Body}");
			return this.Soap();
		}

		/// <summary>
		/// Works out the login mode, calls the session login, then turns the result into a further
		/// prompt, an abort or AccessAllowed. A card login uses LoginMode.card, a login after
		/// self-registration (modeLogin) uses LoginMode.login, and any other call parses the
		/// instance's KeyboardMode.
		/// </summary>
		private async Task<DspResult> ProcessLogin(string lastFieldValue, EipAuthPayload authPayload, bool card = false, bool modeLogin = false, string? aliasDir = null)
		{
			Contract.NotNullOrEmpty(lastFieldValue);
			Contract.NotNull(authPayload);

			LoginMode loginMode = LoginMode.card;

			if (!card && !modeLogin)
			{ // global login, parse the keyboard config
				// The keyboard switch is checked only on the keyboard path; card and
				// post-self-registration logins skip it.
				if (!this.Instance.AuthKeybEnabled)
				{
					return this.Fault("Access Denied", "keyboard access is disabled");
				}

				// The parse ignores case. A value that fails to parse throws, and the error goes
				// through OnUnhandledError.
				if (!Enum.TryParse(this.Instance.KeyboardMode, true, out loginMode))
				{
					if (Sioux.IsWarning) Sioux.Warning("Config Error, could not parse login mode [" + this.Instance.KeyboardMode + "] for queue " + this.QueueId);
					throw new InvalidOperationException("Config Error : invalid keyboard login mode for queue " + this.QueueId);
				}
			}
			else if (modeLogin)
			{
				loginMode = LoginMode.login;
			}

			string loginContent = lastFieldValue;
			string? pinContent = null;


			// In the two-field modes the login comes from the stored payload and the typed value
			// becomes the secret. Otherwise the typed value alone is the login or card.
			if (loginMode == LoginMode.loginpwd || loginMode == LoginMode.loginpin || loginMode == LoginMode.loginprintpass)
			{
				loginContent = authPayload.LastLoginFieldContent;
				pinContent = lastFieldValue;
			}

			// The alias directory is non-null only after PUK self-registration. The caller's IP is
			// passed along with it.
			var (res, error) = await this.EipSession.Login(loginMode, loginContent!, pinContent, aliasDir, this.Request.RemoteAddress!, this.Cancellation);
			if (error != null)
			{
				// The payload is not cleared here, so LastCardNumber is still there for
				// ProcessSelfReg. PUK mode gets a PUK prompt; every other self-registration mode
				// starts with the login prompt.
				if (error.Code == WesErrorCode.AuthenticationError && error.Reason == "SelfRegistrationRequired")
				{
					if (Sioux.IsInfo) Sioux.Info("selfreg needed on queue " + this.QueueId);
					if (this.Instance.SelfRegMode == "PUK")
					{
						var devicecfg = this.Queue.ConfigNode!;
						if (devicecfg.GetBoolean("netpod/wes/numericpromptsupported", false))
						{// self reg puk + numeric prompt force
							return this.DisplayNumericKeyboardPrompt("selfregpuk");
						}

						return this.DisplayKeyboardPrompt("selfregpuk");
					}

					return this.DisplayKeyboardPrompt("selfreglogin");
				}

				// Applies only when the instance enables second authentication. The login resolved
				// by this first step is saved for ProcessSecondAuth, then a code prompt is shown
				// for the configured mode.
				if (this.EipSession.WesInstance.SecondAuthenticationEnabled && error.Code == WesErrorCode.AuthenticationError && error.Reason == "SecondAuthenticationRequired")
				{
					authPayload.SecondAuthLogin = res.User.Login; // override a potential aliased user name
					await this.EipSession.SetAuthPayloadAsync(authPayload, this.Cancellation);

					var devicecfg = this.Queue.ConfigNode!;
					if (this.Instance.SecondAuthenticationMode == "PUK")
					{
						if (devicecfg.GetBoolean("netpod/wes/numericpromptsupported", false)) return this.DisplayNumericKeyboardPrompt("secondauthpuk");
						return this.DisplayKeyboardPrompt("secondauthpuk");
					}
					else if (this.Instance.SecondAuthenticationMode == "PIN")
					{
						if (devicecfg.GetBoolean("netpod/wes/numericpromptsupported", false)) return this.DisplayNumericKeyboardPrompt("secondauthpin");
						return this.DisplayKeyboardPrompt("secondauthpin");
					}
					else if (this.Instance.SecondAuthenticationMode == "PRINTPASS")
					{
						return this.DisplayKeyboardPrompt("secondauthprintpass");
					}
					else
					{
						return this.AbortException("Invalid second auth mode", this.Instance.SecondAuthenticationMode);
					}

				}

				if (Sioux.IsWarning) Sioux.Warning($"failed to login on queue {this.QueueId} due to [{error.Code}|{error.Reason}]");

				// Any other failure clears the stored payload, so the session id no longer matches
				// and the device has to restart.
				await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
				return this.AbortException(this.GetWmlForReason(error.Reason), error.Reason);
			}

			if (res == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("failed to login on queue " + this.QueueId + " due to unknown reason");
				await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
				return this.AbortException(this.GetWmlForReason("UnknownReason"), string.Empty);
			}

			// Success: the resolved login is used as both the network and the accounting user,
			// with LDAP as the authentication type and Watchdoc as the server. ForceUserEmail,
			// when set, replaces the user's own e-mail.
			var accessAllowed = new XeroxAccessAllowedType
			{
				NetworkUserName = res.User.Login,
				AuthenticationType = XrxAuthenticationType.xeLDAP,
				AuthenticationServer = "Watchdoc",
				AcctUserId = res.User.Login,
				AcctAcctId = string.Empty,
			};

			if (!string.IsNullOrEmpty(this.EipSession.WesInstance.ForceUserEmail))
			{
				accessAllowed.EmailAddress = this.EipSession.WesInstance.ForceUserEmail;
			}
			else
			{
				accessAllowed.EmailAddress = res.User.Email;
			}

			// The AccessAllowed body is wrapped in a ValidateAndContinueResponse, which ends the
			// prompt sequence on the device.
			this.SoapResponse.Body
				.Write("<ValidateAndContinueResponse xmlns=\"")
				.Write(XrxOfficeSmartAuth)
				.Write("\">");
			this.SoapResponse.Body.Write(accessAllowed.AccessAllowed.Body.ToString());
			this.SoapResponse.Body.Write("</ValidateAndContinueResponse>");

			if (Sioux.IsDebug) Sioux.Debug($"Sending user information on {this.QueueId} : {this.SoapResponse.Body}");
			return this.Soap();
		}

		/// <summary>
		/// Second step of a two-factor login. It needs no connected user, plus a stored
		/// SecondAuthLogin and LastCardNumber. It logs in by login name alone, then checks the
		/// typed code. Every code failure calls EndCurrentSessionAsync, undoing that login before
		/// the abort.
		/// </summary>
		private async Task<DspResult> ProcessSecondAuth(string lastFieldValue, EipAuthPayload authPayload)
		{
			if (this.EipSession.IsUserConnected)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Cannot process second auth, user is altready connected...");
				return this.AbortException("UserConnected");
			}

			if (string.IsNullOrEmpty(authPayload.SecondAuthLogin))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Cannot process second auth, user no user login provided");
				return this.AbortException("Unknwown");
			}

			if (string.IsNullOrEmpty(authPayload.LastCardNumber))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Cannot process second auth, last card number is missing");
				return this.AbortException("Unknown");
			}

			// The final false argument is passed to the session's Login, and the call uses only
			// the stored login with no secret.
			var (res, error) = await this.EipSession.Login(LoginMode.login, authPayload.SecondAuthLogin, null, null, this.Request.RemoteAddress!, this.Cancellation, false);
			if (error != null || res == null)
			{
				if (Sioux.IsInfo) Sioux.Info($"Queue[{this.QueueId}] Second auth failed, invalid login...");
				return this.AbortException(this.GetWmlForReason(error?.Reason ?? "InvalidCredentials"), error?.Reason);
			}

			if (this.Instance.SecondAuthenticationMode == "PUK")
			{
				// The PUK is checked by plain string equality with the PukCode of the token
				// produced by the login above. A missing PUK is treated as a configuration abort.
				string? puk = this.EipSession?.UserToken?.PukCode;
				if (string.IsNullOrEmpty(puk))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] could not retreive second auth code for user {authPayload.SecondAuthLogin}, aborting authentication...");
					await this.EipSession.EndCurrentSessionAsync(this.Cancellation);
					return this.AbortException("InvalidConfiguration", "Unknown second auth mode...");
				}

				if (lastFieldValue != puk)
				{
					await this.EipSession.EndCurrentSessionAsync(this.Cancellation);
					return this.AbortException(this.GetWmlForReason("InvalidUserCredentials"), "InvalidUserCredentials");
				}
			}
			else if (this.Instance.SecondAuthenticationMode == "PIN")
			{
				// PIN check is delegated to the directories. BypassSecondauthIfDbOffline is passed
				// along, and each non-valid result becomes its own abort reason.
				var result = await this.Watchdoc.Directories.ValidatePinCodeAsync(this.EipSession.UserToken!, lastFieldValue, this.EipSession.WesInstance.BypassSecondauthIfDbOffline, this.Cancellation);
				if (result != CodeValidationResult.Valid)
				{// invalid pin code >> continue until the user gives us the correct pin code...
					await this.EipSession.EndCurrentSessionAsync(this.Cancellation);
					switch (result)
					{
						case CodeValidationResult.MissingCode: return this.AbortException(this.GetWmlForReason("missing_pincode"), "missing_pincode");
						case CodeValidationResult.ConfigError: return this.AbortException(this.GetWmlForReason("ConfigError"), "ConfigError");
						default: return this.AbortException(this.GetWmlForReason("InvalidUserCredentials"), "InvalidUserCredentials");
					}
				}
			}
			else if (this.Instance.SecondAuthenticationMode == "PRINTPASS")
			{
				// Same as the PIN branch, but the typed value is checked as a print pass.
				var result = await this.Watchdoc.Directories.ValidatePrintPassAsync(this.EipSession.UserToken!, lastFieldValue, this.EipSession.WesInstance.BypassSecondauthIfDbOffline, this.Cancellation);
				if (result != CodeValidationResult.Valid)
				{// invalid print pass >> continue until the user gives us the correct pin code...
					await this.EipSession.EndCurrentSessionAsync(this.Cancellation);
					switch (result)
					{
						case CodeValidationResult.MissingCode: return this.AbortException(this.GetWmlForReason("missing_pincode"), "missing_pincode");
						case CodeValidationResult.ConfigError: return this.AbortException(this.GetWmlForReason("ConfigError"), "ConfigError");
						default: return this.AbortException(this.GetWmlForReason("InvalidUserCredentials"), "InvalidUserCredentials");
					}
				}
			}
			else
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] unknown second authentication mode {this.Instance.SecondAuthenticationMode}...");
				await this.EipSession.EndCurrentSessionAsync(this.Cancellation);
				return this.AbortException("InvalidConfiguration", "Unknown second auth mode...");
			}

			//OK!
			var accessAllowed = new XeroxAccessAllowedType
			{
				NetworkUserName = res.User.Login,
				AuthenticationType = XrxAuthenticationType.xeLDAP,
				AuthenticationServer = "Watchdoc",
				AcctUserId = res.User.Login,
				AcctAcctId = string.Empty,
			};

			// Builds the same AccessAllowed answer as ProcessLogin, using the user returned by the
			// login-only call.
			if (!string.IsNullOrEmpty(this.EipSession.WesInstance.ForceUserEmail))
			{
				accessAllowed.EmailAddress = this.EipSession.WesInstance.ForceUserEmail;
			}
			else
			{
				accessAllowed.EmailAddress = res.User.Email;
			}

			this.SoapResponse.Body
				.Write("<ValidateAndContinueResponse xmlns=\"")
				.Write(XrxOfficeSmartAuth)
				.Write("\">");
			this.SoapResponse.Body.Write(accessAllowed.AccessAllowed.Body.ToString());
			this.SoapResponse.Body.Write("</ValidateAndContinueResponse>");

			if (Sioux.IsDebug) Sioux.Debug($"Sending user information on {this.QueueId} : {this.SoapResponse.Body}");
			return this.Soap();
		}

		/// <summary>
		/// Example: "AccountDisabled" reads the key xerox/login/error/accountdisabled. An unmapped
		/// reason such as "ConfigError" gives the systemError text followed by " (ConfigError)".
		/// </summary>
		private string GetWmlForReason(string reason)
		{
			switch (reason)
			{
				case "InvalidUserCredentials":
				case "AccessDenied":
				case "AccountDisabled":
				case "AccountExpired":
					{
						return this.Wml.GetMessageRaw("xerox/login/error/" + reason.ToLowerInvariant());
					}
				case "missing_pincode":
					{
						return this.Wml.GetMessageRaw("common/login/error/nopin");
					}
				case "database_unavailable":
					{
						return this.Wml.GetMessageRaw("common/login/error/database_unavailable");
					}
				default:
					{
						return this.Wml.GetMessageRaw("xerox/login/error/systemError") + " (" + reason + ")";
					}
			}
		}

		/// <summary>
		/// Returns a server fault whose fault string is reason. Residual text and logged reason are
		/// concatenated into the AbortException detail, and a null becomes an empty element under
		/// string concatenation.
		/// </summary>
		private DspResult AbortException(string reason, string? residualText = null, string? loggedReason = null)
		{
			return this.ServerFault(
				reason,
				"<AbortException xmlns=\"" + XrxOfficeSmartAuth + "\"><ResidualText>" + residualText + "</ResidualText><LoggedReason>" + loggedReason + "</LoggedReason></AbortException>"
			);
		}

		/// <summary>
		/// Client fault carrying an empty NoSuchSessionIDException in the smart-auth namespace,
		/// along with the external URL of /dsp/Xerox/EIP.
		/// </summary>
		private DspResult NoSuchSessionException()
		{
			return this.ClientFault("Invalid session ID", "<NoSuchSessionIDException xmlns=\"" + XrxOfficeSmartAuth + "\" />", this.HttpContext.GetExternalUrl("/dsp/Xerox/EIP"));
		}

		/// <summary>
		/// Links the stored card to a user according to SelfRegMode, then logs that user in through
		/// ProcessLogin with modeLogin set. PUK mode returns the aliased user and directory from
		/// the handler; the login-based modes use the typed login as the user.
		/// </summary>
		private async Task<DspResult> ProcessSelfReg(string lastFieldValue, EipAuthPayload authPayload)
		{
			Contract.NotNullOrEmpty(lastFieldValue);
			Contract.NotNull(authPayload);

			if (!this.Instance.SelfRegEnabled)
			{
				if (Sioux.IsError) Sioux.Error("Self Registration is disabled on queue " + this.QueueId);
				return this.Fault("Access Denied", "SelfReg Disabled");
			}

			if (Sioux.IsInfo) Sioux.Info($"Queue[{this.QueueId}] processing SelfReg (mode={this.Instance.SelfRegMode}, instance version={this.Instance.ConfigNode.GetInt("@wesversion", -1)})");
			string? aliasedUser = null;
			string? aliasDir = null;
			string? err;

			// PUK mode: the typed value is the PUK. A failure clears the payload before aborting.
			if (this.Instance.SelfRegMode == "PUK")
			{
				if (!this.EipSession.SelfReg(authPayload.LastCardNumber!, lastFieldValue, out aliasedUser, out aliasDir))
				{
					if (Sioux.IsError) Sioux.Error("Failed to selfReg cardId=" + authPayload.LastCardNumber + " with puk code");
					await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}
			}
			else if (this.Instance.SelfRegMode == "LOGINPWD")
			{
				// A missing card or login aborts without clearing the payload. Only a failed
				// SelfReg call clears it.
				if (string.IsNullOrEmpty(authPayload.LastCardNumber))
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pwd on EIP Device " + this.QueueId + ": CardNumber field is missing");
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				if (string.IsNullOrEmpty(authPayload.LastLoginFieldContent))
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pwd on EIP Device " + this.QueueId + ": Login field is missing");
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				if (!this.EipSession.SelfReg(authPayload.LastCardNumber, authPayload.LastLoginFieldContent, lastFieldValue, out err))
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pwd on EIP Device " + this.DeviceId + ": " + err);
					await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				aliasedUser = authPayload.LastLoginFieldContent;
			}
			else if (this.Instance.SelfRegMode == "LOGINPIN")
			{
				if (string.IsNullOrEmpty(authPayload.LastCardNumber))
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pin on EIP Device " + this.QueueId + ": CardNumber field is missing");
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				if (string.IsNullOrEmpty(authPayload.LastLoginFieldContent))
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pin on EIP Device " + this.QueueId + ": Login field is missing");
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				// Asynchronous login-plus-PIN registration. An error of "MissingCode" gets the
				// no-PIN message; any other failure gets the generic self-registration message.
				var (success, error) = await this.EipSession.SelfRegLoginPIN(authPayload.LastCardNumber, authPayload.LastLoginFieldContent, lastFieldValue, this.Cancellation);

				if (!success)
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pin on EIP Device " + this.DeviceId + ": " + error);
					await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
					if (error == "MissingCode") { return this.AbortException(this.GetWmlForReason("missing_pincode")); }
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				aliasedUser = authPayload.LastLoginFieldContent;
			}
			else if (this.Instance.SelfRegMode == "LOGINPRINTPASS")
			{
				if (string.IsNullOrEmpty(authPayload.LastCardNumber))
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pin on EIP Device " + this.QueueId + ": CardNumber field is missing");
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				if (string.IsNullOrEmpty(authPayload.LastLoginFieldContent))
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pin on EIP Device " + this.QueueId + ": Login field is missing");
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				// Same flow as LOGINPIN, using the print pass as the secret.
				var (success, error) = await this.EipSession.SelfRegLoginPrintPass(authPayload.LastCardNumber, authPayload.LastLoginFieldContent, lastFieldValue, this.Cancellation);

				if (!success)
				{
					if (Sioux.IsError) Sioux.Error("Failed to SelfReg cardId=" + authPayload.LastCardNumber + " with login+pin on EIP Device " + this.DeviceId + ": " + error);
					await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
					if (error == "MissingCode") { return this.AbortException(this.GetWmlForReason("missing_pincode")); }
					return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
				}

				aliasedUser = authPayload.LastLoginFieldContent;
			}
			else
			{
				// An unknown mode throws, and the error goes through OnUnhandledError.
				throw new InvalidOperationException("Queue[" + this.QueueId + "] Invalid selfreg mode : " + this.Instance.SelfRegMode);
			}

			if (Sioux.IsInfo) Sioux.Info("Card " + authPayload.LastCardNumber + " successfully associated to " + aliasedUser + " on " + this.QueueId);

			// This guard mainly matters in PUK mode, where the alias comes from the handler. The
			// login-based modes have already required a non-empty login.
			if (string.IsNullOrEmpty(aliasedUser))
			{
				if (Sioux.IsError) Sioux.Error("Failed to selfReg cardId=" + authPayload.LastCardNumber + " with puk code, aliasedUser is null");
				await this.EipSession.SetAuthPayloadAsync(null, this.Cancellation);
				return this.AbortException(this.Wml.GetMessageRaw("xerox/login/error/selfreg_failed"), "SelfRegFailed");
			}

			// on continue le process de login normalement mais avec le bon user !!!
			return await this.ProcessLogin(aliasedUser, authPayload, false, true, aliasDir);
		}

		/// <summary>
		/// Ends the device session. Pending scans of the current user are ended first, then the
		/// session is closed, then accounting runs. The reply is void, and no session id is
		/// checked.
		/// </summary>
		[WebMethod(RequestName = "CloseSessionRequest", Template = "~/EipAuthController/{queueId}")]
		public async Task<DspResult> CloseSession(string queueId)
		{
			// queueId is ignored: we already have a session (contexts are keys...)

			if (Sioux.IsInfo) Sioux.Info("CloseSession request from " + this.QueueId);

			if (this.EipSession.WesScanHandler != null)
			{
				var eipScanHandler = (XeroxEipScanHandler)this.EipSession.WesScanHandler;
				eipScanHandler.EndPendingScans(this.EipSession.UserToken, CancellationToken.None);
			}

			// Awaited before accounting starts, so accounting runs against a closed session.
			await this.EipSession.CloseSessionAsync(this.Cancellation);

			this.EipSession.ProcessAccountingFromJba(CancellationToken.None);

			this.VoidResponse();
			return this.Soap();
		}

		#region SOAP calls to EIP Device

		/// <summary>
		/// Runs in the background after InitAuthSessionAsync has replied. It asks the device to
		/// start the login dialog for this session id, which leads the device to send
		/// ValidateAndContinueRequest.
		/// </summary>
		private static async Task InitiateLoginAsync(XeroxEipSessionHandler session, XeroxEipAddress address, string sessionId, IClock clock, TimeSpan timeout, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(sessionId);
			ct.ThrowIfCancellationRequested();

			var builder = new SoapMessageBuilder();
			builder.Body
				.Write("<InitiateLoginRequest xmlns=\"")
				.Write(XrxOfficeSmartAuth)
				.Write("\">");
			builder.Body
				.Write("<SessionID>")
				.Write(sessionId)
				.Write("</SessionID>");

			builder.Body.Write("</InitiateLoginRequest>");

			int delayMs = 100; /* For WE3250 */
			// The short wait honours the cancellation token, so a server-wide cancellation stops
			// the call before it is sent.
			await Task.Delay(TimeSpan.FromMilliseconds(delayMs), ct);

			if (Sioux.IsDebug) Sioux.Debug("Calling InitiateLogin on Xerox EIP Device " + session.QueueId + " at " + address.Host + " for SessionId '" + sessionId + "'...");
			try
			{
				// Non-fatal errors are logged and swallowed here, since no caller awaits this
				// task.
				await ExecuteEipRequestAsync(session, address, builder, "InitiateLogin", clock, timeout, true, ct);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("InitiateLogin failed for Xerox EIP Device " + session.QueueId, e);
			}
		}

		/// <summary>
		/// Asks the device to log out the given session. On success the session is closed and
		/// accounting is started. The result tells InitAuthSessionAsync whether to clear the stored
		/// session id.
		/// </summary>
		private async Task<bool> ForceLogout(bool completeJobs, string sessionId, CancellationToken ct, string? userMessage = null, string? residualText = null, string? reason = null)
		{
			Contract.NotNullOrEmpty(sessionId);

			if (Sioux.IsVerbose) Sioux.Verbose("Calling ForceLogout on Xerox EIP Device " + this.QueueId + " at " + this.m_address.Host + " width SessionID '" + sessionId + "'");

			using (var device = new XeroxEIPDevice(this.EipSession))
			{
				// Optional message texts and the completeJobs flag are passed unchanged to the
				// device call.
				var loggedOut = await device.ForceLogoutAsync(sessionId, ct, completeJobs, userMessage, residualText, reason);
				if (loggedOut)
				{
					await this.EipSession.CloseSessionAsync(this.Cancellation);
					// don't observe, this can take a few seconds, and we don't care about the result
					Task t = Task.Run(() => this.EipSession.ProcessAccountingFromJba(CancellationToken.None));
				}

				return loggedOut;
			}
		}

		#endregion

		#region Helpers

		/// <summary>
		/// The card payload's inner text is itself an XML document. LoadXml throws XmlException on
		/// anything else, and that error goes through OnUnhandledError.
		/// </summary>
		private string GetCardNumber(XmlNode payload)
		{
			var msgXml = new XmlDocument();
			msgXml.LoadXml(payload.InnerText);

			// The reader type is read with an empty default. Every branch of the switch below
			// selects the proxData path.
			string xn = KTL.GetTag(msgXml, "cardReaderType", string.Empty);
			string cardNumber;
			switch (xn.ToLowerInvariant())
			{
				case "proximity":
					cardNumber = "cardData/proximityCardData/proxData";
					break;
				default:
					cardNumber = "cardData/proximityCardData/proxData";
					break;
			}

			// ---
			string lastCardNumber = KTL.GetTag(msgXml, cardNumber, string.Empty);

			return lastCardNumber;
		}

		#endregion
	}
}
