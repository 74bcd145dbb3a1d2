/*
 * Represents one HP device queue and handles all SOAP traffic to it. The constructor resolves
 * login, password, SSL, port and path from queue or instance configuration. It then builds the
 * device root URL and a Basic authorization value, which every request sent through
 * SendSoapCommand reuses. Card reader state, permission caches and authentication or UI context
 * ids are stored in an OXPdContextStore keyed by the queue id. TryStartReading runs StartReading
 * in the background: it retries hid.open with growing delays, then sends hid.start_reading with a
 * callback URL built by the URI helpers on the server's public endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Soap;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.Watchdoc.Queues;
using Renvolia.IO;
using JetBrains.Annotations;
using NodaTime;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web;

namespace Renvolia.WES.HP
{
	using static System.String;

	public class HPDevice
	{
		/// <summary>
		/// Static sink shared by every instance; SendSoapCommand uses it only for a debug message
		/// before each request.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", "HPDevice");

		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;
		/// <summary>
		/// Token source for the background hid.open retry loop started by TryStartReading; each
		/// call cancels and replaces it, so only the most recent loop keeps running.
		/// </summary>
		private CancellationTokenSource m_currentStartReadingCts;

		#region Properties

		/// <summary>
		/// Timestamps each SOAP request and response for the session logger; an injected clock
		/// replaces the system clock.
		/// </summary>
		public IClock Clock { [UsedImplicitly] get; }

		public string QueueId { [UsedImplicitly] get; }

		public HPSessionHandler HPSession { [UsedImplicitly] get; }

		public string RootUrl { [UsedImplicitly] get; }

		public bool UseSsl { [UsedImplicitly] get; }

		public int SoapPort { [UsedImplicitly] get; }

		public string AdminLogin { [UsedImplicitly] get; }

		/// <summary>
		/// Base64 of "login:password" encoded as UTF-8, sent by SendSoapCommand as the HTTP Basic
		/// Authorization value on every request.
		/// </summary>
		public string AuthHash { [UsedImplicitly] get; }

		public WatchdocContext Context { [UsedImplicitly] get; }

		/// <summary>
		/// Per-queue store that holds the known accessories, the current accessory and its context
		/// id, the permission cache, and the reserved authentication and UI context ids.
		/// </summary>
		public OXPdContextStore ContextStore { [UsedImplicitly] get; }

		/// <summary>Cache of card reader decoders (by Id)</summary>
		private readonly ConcurrentDictionary<string, CardReaderDecoder> m_cardReaderDecoders = new ConcurrentDictionary<string, CardReaderDecoder>(StringComparer.Ordinal);

		#endregion

		#region Constructors

		/// <summary>
		/// For login, password and SSL, the queue's netpod/wes value is used only when its matching
		/// override flag is true; otherwise the instance's device/soap value is used. Port and path
		/// always come from instance configuration.
		/// </summary>
		[UsedImplicitly]
		public HPDevice([JetBrains.Annotations.NotNull] HPSessionHandler session, [CanBeNull] IClock clock = null)
		{
			Contract.NotNull(session, nameof(session));

			// Device communication hard structures
			this.Clock = clock ?? SystemClock.Instance;

			// device information
			this.QueueId = session.QueueId;

			// session information
			this.HPSession = session;

			// Thrown before any other setting is read, because RootUrl cannot be built without the
			// device address.
			if (IsNullOrEmpty(session.Queue.IpAddress))
			{
				throw new InvalidOperationException("No IP Address configured for device[" + this.QueueId + "]");
			}

			var queue = session.Queue;
			var instance = session.WesInstance;

			// Login
			var login = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-login", false)
				? queue.ConfigNode.GetString("netpod/wes/device-login", null)
				: instance.ConfigNode.GetString("device/soap/login", null);
			// Only a missing value falls back to "admin"; an empty string from configuration is
			// kept as the login.
			if (login == null) login = "admin";
			this.AdminLogin = login;

			// Password
			var secureContext = session.Context.SecureConfig;
			var password = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-password", false)
				? queue.ConfigNode.GetEncryptedString(secureContext, "netpod/wes/device-password", null)
				: instance.ConfigNode.GetEncryptedString(secureContext, "device/soap/password", null);
			// A missing password falls back to a built-in default; as with the login, an empty
			// configured value is kept.
			if (password == null) password = "123456";

			// Protocol
			this.UseSsl = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false)
				? queue.ConfigNode.GetBoolean("netpod/wes/use-ssl", true)
				: instance.ConfigNode.GetBoolean("device/soap/usessl", true);

			// Port
			this.SoapPort = instance.ConfigNode.GetInt("device/soap/mfpport", 0);
			var path = instance.ConfigNode.GetString("device/soap/mfppath", "");
			// Zero or a negative port picks a default by protocol. For example, mfpport unset
			// gives 0; with UseSsl true the port becomes 7627, and with UseSsl false it becomes
			// 57627.
			if (this.SoapPort <= 0)
				this.SoapPort = this.UseSsl ? 7627 : 57627;

			// URL
			this.RootUrl = KTL.FormatHttpUrl(session.Queue.IpAddress, this.UseSsl, this.SoapPort, path);

			// Authorization
			this.AuthHash = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{this.AdminLogin}:{password}"));

			// Context
			this.Context = session.Queue.Context;
			// The store is keyed by QueueId in the queues JSON database, so accessory and context
			// state is read and written under this queue's entries.
			this.ContextStore = new OXPdContextStore(this.Context.JsonDbQueues, this.QueueId);

		}

		#endregion

		#region Card Reader

		/// <summary>
		/// Registers the accessory and makes it current only when its unique id differs from the
		/// stored one. It then schedules reading and returns without waiting for hid.open to
		/// succeed.
		/// </summary>
		[UsedImplicitly]
		public async Task UseAccessory(int vendorId, int productId, string serialNumber, string accessoryContextId, CancellationToken ct)
		{
			var accessory = new Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.Accessory
			{
				VendorId = vendorId,
				ProductId = productId,
				SerialNumber = serialNumber
			};

			await this.ContextStore.AddAccessory(accessory, ct);

			var currentAccessory = await this.ContextStore.GetCurrentAccessory(ct);
			// A missing current accessory gives null here, which never equals the new unique id,
			// so the new accessory becomes current.
			if (accessory.UniqueId != currentAccessory?.UniqueId)
			{
				await this.ContextStore.SetCurrentAccessory(accessory, ct);
			}

			this.TryStartReading(accessory, accessoryContextId);
		}

		/// <summary>
		/// The nested finally blocks make sure the current accessory is cleared even if
		/// stop-reading throws, and that the accessory is removed from the list in every case.
		/// </summary>
		[UsedImplicitly]
		public async Task StopUsingAccessory(int vendorId, int productId, string serialNumber, string accessoryContextId, CancellationToken ct)
		{
			var accessory = new Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.Accessory
			{
				VendorId = vendorId,
				ProductId = productId,
				SerialNumber = serialNumber
			};
			var currentAccessory = await this.ContextStore.GetCurrentAccessory(ct);
			try
			{
				// Reading is stopped only when the unplugged reader is the current one; any other
				// reader is just removed from the list.
				if (accessory.UniqueId == currentAccessory?.UniqueId)
				{
					try
					{
						await this.CurrentCardReaderStopReading(ct);
					}
					finally
					{
						await this.ContextStore.RemoveCurrentAccesory(ct);
					}
				}
			}
			finally
			{
				await this.ContextStore.RemoveAccessory(accessory, ct);
			}
		}

		/// <summary>
		/// The accessory object is built only to compute its UniqueId from vendor, product and
		/// serial.
		/// </summary>
		public Task RemoveAccessoryContextId(int vendorId, int productId, string serial, CancellationToken ct)
		{
			var accessory = new Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.Accessory
			{
				VendorId = vendorId,
				ProductId = productId,
				SerialNumber = serial
			};
			return this.ContextStore.RemoveContextId(accessory.UniqueId, ct);
		}

		/// <summary>
		/// Returns at once. Cancelling the previous source makes an older loop stop at its next
		/// delay or cancellation check, so two loops do not keep sending hid.open together.
		/// </summary>
		public void TryStartReading(Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.Accessory accessory, string accessoryContextId)
		{
			// previous retry loop must be aborted if exits
			if (this.m_currentStartReadingCts != null)
			{
				this.m_currentStartReadingCts.SafeCancelAndDispose();
			}
			// create a new token
			this.m_currentStartReadingCts = new CancellationTokenSource();
			var token = this.m_currentStartReadingCts.Token;

			// The task is passed to TaskHelpers.Observed instead of being awaited, so errors from
			// StartReading do not reach the caller.
			TaskHelpers.Observed(Task.Run(() => StartReading(accessory, accessoryContextId, token)));
		}

		/// <summary>Ask the device to start reading card inserted into the <b>current</b> card reader</summary>
		[UsedImplicitly]
		public async Task CurrentCardReaderStartReading(CancellationToken ct)
		{
			// Current accessory and context id are read in two separate store calls, then passed
			// to the same start sequence used by TryStartReading.
			var accessory = await this.ContextStore.GetCurrentAccessory(ct);
			var accessoryContextId = await this.ContextStore.GetCurrentAccessoryContextId(ct);
			await StartReading(accessory, accessoryContextId, ct);
		}

		/// <summary>Ask the device to start reading card inserted into the specified card reader</summary>
		[UsedImplicitly]
		public async Task StartReading(Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.Accessory accessory, string accessoryContextId, CancellationToken ct)
		{
			// Traced backoff: after each failed hid.open the wait is 1, 2, 4, 8, 16, 32 and then
			// 64 seconds. Because 64000 is not below 60000, every later wait is 60 seconds.
			int currentDelayMs = 1000;
			SoapRequest soapResponse;

			// Send hid.open until success
			soapResponse = await SendSoapCommand(() => HPSoapMessageBuilder.HidOpen(accessoryContextId), ct)
				.ConfigureAwait(false);
			// The loop ends on success or cancellation. Task.Delay with a cancelled token throws
			// instead of returning, so cancellation during a wait ends the method with an
			// exception.
			while (soapResponse.HasFailed && !ct.IsCancellationRequested)
			{
				await Task.Delay(currentDelayMs, ct)
					.ConfigureAwait(false);
				currentDelayMs = currentDelayMs < 60 * 1000 ? currentDelayMs * 2 : 60 * 1000; // retry delay is in [2, 4, 8, ... , 60]
				soapResponse = await SendSoapCommand(() => HPSoapMessageBuilder.HidOpen(accessoryContextId), ct)
					.ConfigureAwait(false);
			}
			// canceled or success
			if (soapResponse.HasFailed || ct.IsCancellationRequested)
			{
				return;
			}

			// Send hid.start_reading
			var webResource = new HPSoapMessageBuilder.WebResourceWithTimeout()
			{
				Uri = new Uri(this.BuildUriForEventNotification()),
				Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
				ConnectionTimeout = 10,
				ResponseTimeout = 10,
			};
			soapResponse = await SendSoapCommand(() => HPSoapMessageBuilder.HidStartReading(accessoryContextId, "WATCHDOC", webResource), ct)
				.ConfigureAwait(false);

			// Unlike hid.open, start_reading is sent once; a failure throws.
			soapResponse.ThrowIfFailed();
		}

		/// <summary>Ask the device to stop reading currently inserted card</summary>
		[UsedImplicitly]
		public async Task CurrentCardReaderStopReading(CancellationToken ct)
		{
			// With no stored context id there is nothing to stop. Otherwise hid.close is sent only
			// if hid.stop_reading succeeded, because ThrowIfFailed throws first.
			var currentContextId = await this.ContextStore.GetCurrentAccessoryContextId(ct);
			if (string.IsNullOrEmpty(currentContextId))
			{
				return;
			}

			// Send hid.stop_reading
			var soapResponse = await SendSoapCommand(() => HPSoapMessageBuilder.HidStopReading(currentContextId), ct)
				.ConfigureAwait(false);

			soapResponse.ThrowIfFailed();

			// Send hid.close
			soapResponse = await SendSoapCommand(() => HPSoapMessageBuilder.HidClose(currentContextId), ct)
				.ConfigureAwait(false);

			soapResponse.ThrowIfFailed();
		}

		/// <summary>Sends OwnedAccessoryEvent if the accessory context id is invalid (reinitialises the accessory context id). It should be called before hid.start_reading and after user hid.get_info fail.</summary>
		/// <returns>True if there was no error, otherwise false</returns>
		public async Task<bool> InitCardReaderIfNecessary(CancellationToken ct)
		{
			// Returns true when nothing is needed: there is no context id, hid.get_info returns no
			// fault, or there is no current accessory. Returns false after resending
			// OwnedAccessoryEvent successfully. A failed resend throws.
			var currentContextId = await this.ContextStore.GetCurrentAccessoryContextId(ct);
			if (string.IsNullOrEmpty(currentContextId))
			{
				return true;
			}

			// send hid.get_info
			var soapResponse = await SendSoapCommand(() => HPSoapMessageBuilder.HidGetInfo(currentContextId), ct)
				.ConfigureAwait(false);

			// The Soap fault contains lots of informations (for example the version of the device) but we do not parse it. The important is if the Soap fault exists.
			if (soapResponse.ResultFault == null)
			{
				return true;
			}

			// send ownedAccessoryEvent
			var accessory = await this.ContextStore.GetCurrentAccessory(ct);
			if (accessory == null)
			{
				return true;
			}
			soapResponse = await SendSoapCommand(() => HPSoapMessageBuilder.ResendOwnedAccessoryEvent(accessory), ct)
				.ConfigureAwait(false);

			if (soapResponse.HasFailed || soapResponse.HasFaulted)
			{
				// Rethrows the captured transport error when there is one; otherwise reports the
				// fault's reason text.
				soapResponse.ErrorBox?.Throw();
				throw new InvalidOperationException("Error while sending OwnedAccessoryEvent... " + soapResponse.ResultFault?.ReasonText);
			}

			return false;
		}

		/// <summary>Gets or creates a card reader decoder</summary>
		public CardReaderDecoder GetCardReaderDecoder(int vendorId, int productId, string serialNumber, out string accessoryId)
		{
			// Decoders are cached by accessory unique id; vendor 0x3f0 gets the HP decoder and any
			// other vendor gets the standard one. Under contention ConcurrentDictionary may run
			// the factory twice, but only one decoder is stored.
			accessoryId = HPSoapMessageBuilder.Accessory.ComputeUniqueId(vendorId, productId, serialNumber);
			return this.m_cardReaderDecoders.GetOrAdd(accessoryId, (id) =>
			{
				// check vendor id to use specific decoder
				if (vendorId == 0x3f0)
				{
					// vendor = HP
					return new HPCardReaderDecoder(this.HPSession.QueueId, id);
				}
				// vendor = default
				return new StandardCardReaderDecoder(this.HPSession.QueueId, id);
			});
		}

		/// <summary>Gets the current card reader</summary>
		public Task<HPSoapMessageBuilder.Accessory> GetCurrentCardReader(CancellationToken ct) 
			=> this.ContextStore.GetCurrentAccessory(ct);

		/// <summary>Gets the context-id of the current card reader</summary>
		public Task<string> GetCurrentCardreaderContextId(CancellationToken ct)
		{
			return ContextStore.GetCurrentAccessoryContextId(ct);
		}

		#endregion

		#region Properties

		/// <summary>Ask the device for its list of available permission sets</summary>
		/// <param name="culture">Culture of permissions names</param>
		/// <param name="ct">Cancelation </param>
		/// <returns>List of available permissions</returns>
		public async Task<List<Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.Permission>> GetPermissions(string culture, CancellationToken ct)
		{
			// The cache is not keyed by culture: once filled, later calls return those names for
			// any requested culture until ClearPermissions deletes them.
			Contract.NotNullOrEmpty(culture, nameof(culture));

			// If we have it in cache, just send it
			var cachedPermissions = await this.ContextStore.GetAvailablePermissions(ct);
			if (cachedPermissions != null)
			{
				return cachedPermissions.Select(kvp => new Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.Permission() { Id = kvp.Key, Name = kvp.Value }).ToList();
			}


			// otherwise, we must fetch from device
			var perms = await HPSoapMessageParser.GetPermissions(this, culture, ct)
				.ConfigureAwait(false);

			// cache the list for next time
			await this.ContextStore.SetAvailablePermissions(perms.ToDictionary(p => p.Id, p => p.Name), ct);

			return perms;
		}

		/// <summary>Clean all informations about device permissions</summary>
		public Task ClearPermissions(CancellationToken ct)
		{
			return this.ContextStore.DeleteAvailablePermissions(ct);
		}

		/// <summary>
		/// Maps failures to a status. A non-WebException error gives Unknown, ConnectFailure gives
		/// WrongPort, and an HTTP error response gives a credentials status. A SOAP 1.1 fault with
		/// the exact reason text also gives a credentials status, and any other fault gives
		/// Unknown.
		/// </summary>
		public async Task<(Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder.UiAttributes Attributes, HPSoapCommunicationStatus Status)> TryGetUiAttributes(CancellationToken ct)
		{
			// Send GetUIAttributes
			var soapResponse = await this.SendSoapCommand(HPSoapMessageBuilder.GetUIAttributes, ct);

			if (soapResponse.HasFailed)
			{
				if (!(soapResponse.Error is WebException httpError))
				{
					return (null, HPSoapCommunicationStatus.Unknown);
				}

				switch (httpError.Status)
				{
					case WebExceptionStatus.ConnectFailure: //"Unable to connect to the remote server"
						return (null, HPSoapCommunicationStatus.WrongPort);
					case WebExceptionStatus.ProtocolError: //"The remote server returned an error"
						return (null, HPSoapCommunicationStatus.WrongAdminLoginAndOrAdminPassword);
					default:
						return (null, HPSoapCommunicationStatus.Unknown);
				}
			}

			if (soapResponse.ResultFault != null)
			{
				// WS Authentication is activated (wrong login or pass)?
				if(soapResponse.ProtocolVersion == SoapProtocolVersion.Soap11
				   && string.Equals(soapResponse.ResultFault.ReasonText, "Invalid user name/password combination"))
				{
					return (null, HPSoapCommunicationStatus.WrongAdminLoginAndOrAdminPassword);
				}
				return (null, HPSoapCommunicationStatus.Unknown);
			}

			var ui = HPSoapMessageParser.GetUIAttributes(soapResponse);
			return (ui, HPSoapCommunicationStatus.Ok);
		}

		#endregion

		#region SOAP Request

		/// <summary>Async method for soap request to device</summary>
		public async Task<SoapRequest> SendSoapCommand(Func<HPSoapCommand> getSoapCommand, CancellationToken ct, int? timeoutMs = null)
		{
			Contract.NotNull(getSoapCommand, nameof(getSoapCommand));
			// The factory is called once per send, so each retry in StartReading gets a new
			// command and message.
			var soapCommand = getSoapCommand();
			var url = this.RootUrl + soapCommand.UrlPath;
			var client = new SoapClient(url)
			{
				ProtocolVersion = Renvolia.Web.Soap.SoapProtocolVersion.Soap12,
				IncludeWsaHeaders = true,
				ContentType = "application/soap+xml",
				Timeout = timeoutMs != null ? TimeSpan.FromMilliseconds(timeoutMs.Value) : TimeSpan.Zero
			};

			// The debug check avoids formatting the message when debug output is off.
			if (Sioux.IsDebug) Sioux.Debug($"Sending OXPd Soap request '{soapCommand.CommandName}' to device[{this.QueueId}]");

			// With no SoapAction on the builder, the client's default action is turned off.
			if (IsNullOrEmpty(soapCommand.SoapMessageBuilder.SoapAction) == true)
			{
				client.DisableDefaultSoapAction = true;
			}

			var headers = new Dictionary<string, string> { { "Authorization", $"Basic {this.AuthHash}" } };

			// Writes the full endpoint URL into the WS-Addressing To header of this command's
			// message before sending.
			soapCommand.SoapMessageBuilder.Header.WriteField("wsa:To", url);

			// Begin and end instants frame only the SendAsync call; if SendAsync throws, nothing
			// is logged.
			var beginTime = this.Clock.GetCurrentInstant();
			var response = await client.SendAsync(soapCommand.SoapMessageBuilder, soapCommand.SoapMessageBuilder.SoapAction, headers, ct);
			this.HPSession.Logger.DumpSoapRequestResponse(WesTraceLevel.API, soapCommand.CommandName, soapCommand.SoapMessageBuilder, response, beginTime, this.Clock.GetCurrentInstant());

			// The response is returned without checking it; callers test HasFailed, ResultFault or
			// call ThrowIfFailed themselves.
			return response;
		}

		#endregion

		#region Manage headers

		/// <summary>
		/// Copies the OXPd authentication and UI context ids from an incoming device request into
		/// the store. A header that is missing or empty leaves the stored state unchanged.
		/// </summary>
		public async Task StoreHttpHeaders(DspWebRequest request, CancellationToken ct)
		{
			//WATCHD-9920 - [WES-HP] Store the OXPd.AuthenticationContextId sent in HTTP headers for authenticating
			var authContextId = request.Headers.GetAsString("OXPd.AuthenticationContextId");
			if (!IsNullOrEmpty(authContextId))
			{
				await this.ContextStore.ReserveAuthContextId(authContextId, ct);
			}

			var uiContextId = request.Headers.GetAsString("OXPd.UIContextId");
			if (!IsNullOrEmpty(uiContextId))
			{
				await this.ContextStore.SetUiContextId(uiContextId, ct);
			}
		}

		#endregion

		#region Manage Auth Context Ids

		/// <summary>
		/// Unlike StoreHttpHeaders, which skips empty ids, this wrapper and SetUiContextId reject
		/// empty ids through the contract check.
		/// </summary>
		public Task ReserveAuthContextId(string authContextId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(authContextId, nameof(authContextId));
			return this.ContextStore.ReserveAuthContextId(authContextId, ct);
		}

		/// <summary>Stores a new shared id UI context id</summary>
		/// <param name="contextId">the context id of the UI being opened</param>
		/// <param name="ct">Cancelation</param>
		public Task SetUiContextId(string contextId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(contextId, nameof(contextId));
			return this.ContextStore.SetUiContextId(contextId, ct);
		}

		/// <summary>Deletes the shared UI context id</summary>
		/// <param name="ct">Cancelation</param>
		public Task DeleteUiContextId(CancellationToken ct)
		{
			return ContextStore.DeleteUiContextId(ct);
		}

		public Task<List<string>> GetCurrentlyReservedAuthContextes(CancellationToken ct)
		{
			return this.ContextStore.GetCurrentlyReservedAuthContextes(ct);
		}

		public Task<bool> IsAuthContextReserved(string authContext, CancellationToken ct)
		{
			return ContextStore.IsAuthContextIdReserved(authContext, ct);
		}

		public Task ReleaseAuthContext(string authContext, CancellationToken ct)
		{
			return ContextStore.ReleaseAuthContextId(authContext, ct);
		}

		#endregion

		#region URIs Building

		/// <summary>
		/// Chooses the HPWeb30 or HPWeb20 controller by IsUiV3; the accessoryContextId route value
		/// is the queue id.
		/// </summary>
		public string BuildUriForJobs()
		{
			//HACK: Hp10x/13x jobs fetching does not work with default HTTPS URL; we have to build it manually
			var path = this.HPSession.WesInstance.IsUiV3 
				? HPHelper.App.GenerateActionUrl("Jobs", "HPWeb30", new { accessoryContextId = this.QueueId }) 
				: HPHelper.App.GenerateActionUrl("Jobs", "HPWeb20", new { accessoryContextId = this.QueueId });
			return FormatUri(path, this.UseSsl);
		}

		public string BuildUriForScan()
		{
			var path = HPHelper.App.GenerateActionUrl("Scan", "HPWeb30", new { accessoryContextId = this.QueueId });
			return FormatUri(path, this.UseSsl);
		}

		public string BuildUriForAuth(bool isDefaultPage)
		{
			var path = HPHelper.App.GenerateActionUrl("LandingBeforeLogin", "HPWeb30", new { accessoryContextId = this.QueueId, isDefaultPage });
			return FormatUri(path, this.UseSsl);
		}

		/// <summary>Get the HTTP endpoints to send OwnedAccessoryEvents to.
		/// <para>Note: P2PScan does NOT send events except for jobs</para> </summary>
		public string BuildUriForEventNotification()
		{
			var path = HPHelper.App.GenerateActionUrl("OwnedAccessoryEventDispatch", "HPEvtCtrl21", new { accessoryContextId = this.QueueId });
			return FormatUri(path, this.UseSsl);
		}

		public string BuildUriForAuthAgentService()
		{
			var path = HPHelper.App.GenerateActionUrl("GetPrePromptResult", "HpAuthentication21", new { accessoryContextId = this.QueueId });
			return FormatUri(path, this.UseSsl);
		}

		public string BuildUriForLoginLanding()
		{
			var path = this.HPSession.WesInstance.IsUiV3
				? HPHelper.App.GenerateActionUrl("LandingBeforeLogin", "HPWeb30", new { accessoryContextId = this.QueueId })
				: HPHelper.App.GenerateActionUrl("LandingBeforeLogin", "HPWeb20", new { accessoryContextId = this.QueueId });
			return FormatUri(path, this.UseSsl);
		}

		public string BuildUriForAuthorizationAgent()
		{
			var path = HPHelper.App.GenerateActionUrl("AuthorizeUser", "HPAuthorization21", new { accessoryContextId = this.QueueId });
			return FormatUri(path, this.UseSsl);
		}

		/// <summary>
		/// Takes the first HTTP endpoint whose Secure flag matches ssl; First throws if there is
		/// none. For example, with ssl true and public ports 80 (plain) and 443 (secure), the port
		/// is 443.
		/// </summary>
		public string FormatUri(string path, bool ssl)
		{
			// need to find the public port number
			int publicHttpsPort = this.Context.HttpServer.EndPoints.First(ep => ep.Secure == ssl).PublicPort;

			// The host is the WES instance's server address, not the device address, because the
			// device calls back into this server.
			var ip = this.HPSession.WesInstance.ServerAddress;

			return KTL.FormatHttpUrl(ip, ssl, publicHttpsPort, path);
		}

		#endregion

	}

}
