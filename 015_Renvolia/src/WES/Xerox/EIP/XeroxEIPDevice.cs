/*
 * Drives one multifunction device through its SOAP web services. It registers, updates and deletes
 * custom services, locks or opens device features, writes access and accounting configuration,
 * reads device information and scan capabilities, starts scan jobs, fetches scanned images, and
 * lists or cancels jobs. The constructors resolve host, port, TLS and admin credentials, then
 * build one DspSoapClient per web service. Every request is assembled with SoapMessageBuilder or
 * CrystalXmlBuilder and goes through SendRequest, which turns any exception into a null reply.
 * Interface versions, the registration list and the device-information document are cached in
 * fields; Refresh clears three of the cached versions and the registration list so the next call
 * queries the device again. ParseSupportedValues turns capabilities XML into per-setting value
 * sets and constraints using the shared static namespace manager, and Dispose releases the
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Renvolia.Monitoring;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.WES.Scan;
using Renvolia.WES.Xerox.Scan.Models;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.WES.Xerox;
using Renvolia.Web.Soap;
using Renvolia.Web.Soap.DspSoap;
using NodaTime;

namespace Renvolia.WES.Xerox.EIP
{
	/// <summary>
	/// One instance stands for one device on one queue. It owns six SOAP clients, all created in
	/// SetupEverything, so it must be disposed. It is not synchronized: the cached fields are read
	/// and written by async methods without locking.
	/// </summary>
	[DebuggerDisplay("Host={m_host}, AdminLogin={AdminLogin}")]
	public sealed class XeroxEIPDevice : IDisposable
	{

		/// <summary>
		/// Shared diagnostic sink for every instance. Each call site tests IsInfo, IsWarning,
		/// IsError or IsDebug before logging, so the interpolated message strings are only built
		/// when that level is enabled.
		/// </summary>
		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("WES", "XeroxEIPDevice");

		/// <summary>
		/// Default namespace of the registration document written by
		/// CustomServiceInfo.SerializeToXeroxRegClientXml, which differs from the SOAP registration
		/// payload.
		/// </summary>
		public const string XrxEipRegSchema = "http://tempuri.org/XMLSchema_EIP_Reg.xsd";

		/// <summary>
		/// Bound to the "reg" prefix in NS by the static constructor. It is the default namespace
		/// of the entry element built by SerializeToXml, and it is written literally into every
		/// registration request body.
		/// </summary>
		public const string XrxOfficeCuiRegistration = "http://www.xerox.com/webservices/office/cuiregistration/1";
		public const string XrxOfficeAccessConfig = "http://www.xerox.com/webservices/office/accessconfig/1";
		public const string XrxOfficeDeviceConfig = "http://www.xerox.com/webservices/office/device_configuration/1";
		/// <summary>
		/// Holds the same URI as XrxDeviceInfo below, so either constant can be used for the
		/// device-information namespace.
		/// </summary>
		public const string XrxOfficeDeviceInformation = "http://schemas.xerox.com/office/cui/deviceinformation/1";
		public const string XrxOfficeSmartAuth = "http://www.xerox.com/webservices/office/smart_auth/1";
		/// <summary>
		/// Passed to GetInterfaceVersionAsync for the scan service and used as the default
		/// namespace of the scan, image and external-process requests.
		/// </summary>
		public const string XrxScanServiceV2 = "http://www.xerox.com/webservices/scanservice/2";

		public const string XrxJobManagementService = "http://xml.namespaces.xerox.com/enterprise/JobManagement/1";
		public const string XrxDeviceInfo = "http://schemas.xerox.com/office/cui/deviceinformation/1";

		/// <summary>
		/// Fallback admin credentials. They are used both when configuration selects the device
		/// defaults and as the default values of the login and password lookups when no configured
		/// value is found.
		/// </summary>
		public const string DefaultXeroxAdminLogin = "admin";
		public const string DefaultXeroxAdminPassword = "1111";

		/// <summary>
		/// Static namespace manager shared by every instance and by the static parsing helpers. The
		/// static constructor binds "reg"; ParseSupportedValues adds the "eipjobcap" and
		/// "eipjobmodel" prefixes on each call. Because of that, the capabilities helpers only
		/// resolve their XPath prefixes once ParseSupportedValues has run at least once.
		/// </summary>
		internal static readonly XmlNamespaceManager NS = new XmlNamespaceManager(new NameTable());
		/// <summary>
		/// Runs once per type before first use, so "reg:" XPath queries in RegistrationItem and
		/// CustomServiceInfo always find their prefix.
		/// </summary>
		static XeroxEIPDevice()
		{
			NS.AddNamespace("reg", XrxOfficeCuiRegistration);
		}

		/// <summary>
		/// Builds the device from a session by resolving every connection setting from two
		/// configuration nodes. A queue node value wins only when its matching "overrides/@..."
		/// flag is true; otherwise the WES instance node is read. Both lookups fall back to the
		/// same defaults, so an absent override and an absent instance value give the same result.
		/// </summary>
		public XeroxEIPDevice(XeroxEipSessionHandler session)
		{
			Contract.NotNull(session, nameof(session));
			var queue = session.Queue;

			var queueNode = queue.ConfigNode;
			var wesNode = session.WesInstance.ConfigNode;

			// TLS for SOAP comes only from the instance node; there is no per-queue override for
			// it. It also picks the default port below.
			bool secureSoap = wesNode.GetBoolean("device/ssl-soap", defaultValue: false);
			int devicePort = secureSoap ? XeroxEipHelper.MfpServiceSecurePort : XeroxEipHelper.MfpServiceUnsecurePort;
			// Example: ssl-soap is true, the queue has no soap-port override, and the instance has
			// no device/soap-port, so the secure MFP port from XeroxEipHelper is used. If the
			// queue override flag is true, its own soap-port is read instead, still defaulting to
			// that same port.
			int port = queueNode.GetBoolean("netpod/xerox/eip/overrides/@soap-port", false) ? queueNode.GetInt("netpod/xerox/eip/soap-port", devicePort) : wesNode.GetInt("device/soap-port", devicePort);

			string login, password;
			// Decides whether to use the device default admin pair. A queue override of
			// default-credentials settles it alone. Otherwise the instance flag applies only if
			// the queue overrides neither login nor password. Example: the instance flag is true
			// but the queue overrides device-login, so the result is false. The login then comes
			// from the queue and the password from the instance node.
			bool useXeroxDefaultCredentials = queueNode.GetBoolean("netpod/xerox/eip/overrides/@default-credentials", false) ? queueNode.GetBoolean("netpod/xerox/eip/default-credentials", false) : wesNode.GetBoolean("device/default-credentials", false) && !queueNode.GetBoolean("netpod/xerox/eip/overrides/@device-login", false) && !queueNode.GetBoolean("netpod/xerox/eip/overrides/@device-password", false);
			if (useXeroxDefaultCredentials)
			{
				login = XeroxEIPDevice.DefaultXeroxAdminLogin;
				password = XeroxEIPDevice.DefaultXeroxAdminPassword;
			}
			else
			{
				login = queueNode.GetBoolean("netpod/xerox/eip/overrides/@device-login", false) ? queueNode.GetString("netpod/xerox/eip/device-login", XeroxEIPDevice.DefaultXeroxAdminLogin) : wesNode.GetString("device/login", XeroxEIPDevice.DefaultXeroxAdminLogin);
				// The password is stored encrypted and decrypted with the session's SecureConfig.
				// The plain default password is the fallback when the key is absent.
				password = queueNode.GetBoolean("netpod/xerox/eip/overrides/@device-password", false) ? queueNode.GetEncryptedString(session.Context.SecureConfig, "netpod/xerox/eip/device-password", DefaultXeroxAdminPassword) : wesNode.GetEncryptedString(session.Context.SecureConfig, "device/password", DefaultXeroxAdminPassword);
			}

			// The queue's IP address becomes the host for every SOAP endpoint.
			SetupEverything(session.Queue.IpAddress, port, secureSoap, login, password, session.QueueId, session.Logger, session.WesInstance.SslProtocols);

		}

		/// <summary>
		/// Direct construction for callers that already hold the connection values. It skips all
		/// configuration lookups and applies no defaults to the arguments.
		/// </summary>
		public XeroxEIPDevice(string host, int port, bool sslEnabled, string adminLogin, string adminPassword, string queue, WesLogger logger, SslProtocols secureProtocols)
		{
			SetupEverything(host, port, sslEnabled, adminLogin, adminPassword, queue, logger, secureProtocols);
		}

		/// <summary>
		/// Shared initialization for both constructors. All six clients target the same scheme,
		/// host and port, except the smart-auth client. Only the registration and access-config
		/// clients add WS-Addressing headers and run AddHeadersToMessage as a message filter to
		/// inject the digest credentials. Device configuration explicitly turns WS-Addressing off.
		/// </summary>
		private void SetupEverything(string host, int port, bool sslEnabled, string adminLogin, string adminPassword, string queue, WesLogger logger, SslProtocols secureProtocols)
		{
			m_host = host;
			m_queue = queue;
			m_logger = logger;
			// Single credential object reused for the header token, the AdminLogin and
			// AdminPassword properties, and the body credentials sent to job management.
			m_credentials = new SoapUserNameTokenDigest(adminLogin, adminPassword);

			// Job management and scan service are pinned to SOAP 1.1. The other clients keep
			// DspSoapClient's default protocol version.
			m_soapJobManagement = new DspSoapClient(KTL.FormatHttpUrl(m_host, sslEnabled, port, "/"), "/webservices/JobManagement/1", secureProtocols) { ProtocolVersion = SoapProtocolVersion.Soap11 };
			m_soapJobManagement.WithLogging(m_logger, WesTraceLevel.API);

			m_soapScanServiceV2 = new DspSoapClient(KTL.FormatHttpUrl(m_host, sslEnabled, port, "/"), "/webservices/ScanService/2", secureProtocols) { ProtocolVersion = SoapProtocolVersion.Soap11 };
			m_soapScanServiceV2.WithLogging(m_logger, WesTraceLevel.API);

			m_soapRegClient = new DspSoapClient(KTL.FormatHttpUrl(m_host, sslEnabled, port, "/"), "/webservices/office/cuiregistration/1/", secureProtocols);
			m_soapRegClient.IncludeWsaHeaders = true;
			// The lambda captures this, so the header written on each send reflects m_credentials
			// at that moment, not at construction.
			m_soapRegClient.MessageFilter = (message) => this.AddHeadersToMessage(message);
			m_soapRegClient.WithLogging(m_logger, WesTraceLevel.API);

			m_soapAccessConfigClient = new DspSoapClient(KTL.FormatHttpUrl(m_host, sslEnabled, port, "/"), "/webservices/office/accessconfig/1", secureProtocols);
			m_soapAccessConfigClient.IncludeWsaHeaders = true;
			m_soapAccessConfigClient.MessageFilter = (message) => this.AddHeadersToMessage(message);
			m_soapAccessConfigClient.WithLogging(m_logger, WesTraceLevel.API);

			m_soapDevCfgClient = new DspSoapClient(KTL.FormatHttpUrl(m_host, sslEnabled, port, "/"), "/webservices/office/device_configuration/1", secureProtocols);
			m_soapDevCfgClient.IncludeWsaHeaders = false;
			m_soapDevCfgClient.WithLogging(m_logger, WesTraceLevel.API);

			// The smart-auth client always gets the secure-scheme flag. It reuses the configured
			// port only when SSL is enabled and passes 0 otherwise, so its URL can differ from the
			// other five.
			m_soapAuthClient = new DspSoapClient(KTL.FormatHttpUrl(m_host, true, sslEnabled ? port : 0, "/"), "/webservices/office/smart_auth/1", secureProtocols);
			m_soapAuthClient.WithLogging(m_logger, WesTraceLevel.API);

			// System clock read by SendRequest at the start of each request.
			m_clock = SystemClock.Instance;
		}

		public string HostAddress
		{
			get { return m_host; }
		}

		public string AdminLogin
		{
			// Null-conditional so the property reads as null rather than throwing if no
			// credentials were set.
			get { return m_credentials?.UserName; }
		}

		public string AdminPassword
		{
			get { return m_credentials?.Password; }
		}

		public SoapUserNameTokenDigest AdminToken
		{
			get { return m_credentials; }
		}

		[AllowNull]
		public string RegistrationUrl => m_regUrl;

		/// <summary>
		/// Clears the cached registration, access-config and scan-service versions and the
		/// registration list. The job-management version and the device-information document stay
		/// cached; GetDeviceConfigurationAsync has its own force flag for the latter.
		/// </summary>
		public void Refresh()
		{
			m_registrationInterfaceVersion = null;
			m_accessConfigInterfaceVersion = null;
			m_scanServiceV2Version = null;
			m_services = null;
		}

		/// <summary>
		/// Lazily queries the interface version and caches it. A null result, from a failed request
		/// or a 503, is not remembered: the field stays null, so every later call asks the device
		/// again.
		/// </summary>
		public async Task<Version> GetRegistrationVersionAsync(CancellationToken ct)
		{
			if (m_registrationInterfaceVersion == default)
			{
				m_registrationInterfaceVersion = await GetInterfaceVersionAsync(m_soapRegClient, XrxOfficeCuiRegistration, ct);
			}
			return m_registrationInterfaceVersion;
		}

		/// <summary>
		/// Returns the cached registration array if present. Otherwise it lists from the device and
		/// stores the result. A failed listing stores null, so the next call retries instead of
		/// reusing a failure.
		/// </summary>
		public async Task<RegistrationItem[]> ListRegisteredServicesAsync(CancellationToken ct)
		{
			if (m_services != null) return m_services;

			m_services = await ListRegistrationsAsync(ct);
			return m_services;
		}

		public async Task<bool> HasServiceAsync(string name, CancellationToken ct)
		{
			var service = await FindServiceRegistrationAsync(name, ct);
			return service != null;
		}

		/// <summary>
		/// Matches names case-insensitively and returns the first hit. It returns null both when no
		/// service matches and when the listing itself failed; callers cannot tell these apart.
		/// </summary>
		public async Task<RegistrationItem> FindServiceRegistrationAsync(string name, CancellationToken ct)
		{
			Contract.NotNull(name, nameof(name));
			var services = await ListRegisteredServicesAsync(ct);
			if (services == null) return null;
			return services.FirstOrDefault((srv) => string.Equals(srv.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Fetches the full registration entry straight from the device, bypassing the cached list.
		/// It returns null when the device reports the name as not registered.
		/// </summary>
		public Task<CustomServiceInfo> GetCustomServiceInfoAsync(string name, CancellationToken ct)
		{
			Contract.NotNull(name, nameof(name));
			return GetRegistrationAsync(name, ct);
		}

		/// <summary>
		/// The lookup supplies the checksum the device requires to delete an entry. The cache is
		/// cleared before the delete request, so the next listing is fetched fresh whether or not
		/// the delete succeeds.
		/// </summary>
		public async Task<bool> DeleteCustomServiceAsync(string name, CancellationToken ct)
		{
			var reg = await FindServiceRegistrationAsync(name, ct);
			if (reg == null) return false;
			// force clear the cache
			Refresh();

			bool success = await DeleteRegistrationAsync(reg.Name, reg.Checksum, ct);
			return success;
		}

		/// <summary>
		/// Returns true when a new registration was created and false when an existing one was
		/// updated. Native services are refused before any request is sent. The existing checksum
		/// from the lookup is passed to the update, and any failure to get a valid checksum back
		/// surfaces as a ProtocolViolationException.
		/// </summary>
		public async Task<bool> CreateOrUpdateCustomServiceAsync(CustomServiceInfo serviceInfo, CancellationToken ct, string browserType = null)
		{
			Contract.NotNull(serviceInfo, nameof(serviceInfo));
			if (serviceInfo.IsNative) throw new InvalidOperationException("Cannot create or update native services!");

			var reg = await FindServiceRegistrationAsync(serviceInfo.Name, ct);
			// force clear the cache
			Refresh();

			if (reg == null)
			{
				await PutRegistrationAsync(serviceInfo.Name, serviceInfo.SerializeToXml(), browserType, ct);
				return true;
			}
			else
			{
				await UpdateRegistrationAsync(reg.Name, reg.Checksum, serviceInfo.SerializeToXml(), browserType, ct);
				return false;
			}
		}

		/// <summary>
		/// Asks the smart-auth service to end a session. The request is written as text: SessionID
		/// and AllowCurrentJobToComplete always appear, and the three optional elements appear only
		/// when their strings are neither null nor empty.
		/// </summary>
		public async Task<bool> ForceLogoutAsync(string sessionId, CancellationToken ct, bool completeJobs = true, string userMessage = null, string residualText = null, string reason = null)
		{
			Contract.NotNull(sessionId, nameof(sessionId));

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Calling ForceLogout on EIP Device '{m_queue}' at {m_host} for SessionID '{sessionId}': completeJobs={completeJobs}, userMessage={userMessage}, residualText={residualText}, reason={reason}");
			}

			var builder = new SoapMessageBuilder();
			builder.Body.Write("<ForceLogoutRequest xmlns=\"", null).Write(XrxOfficeSmartAuth, 0).Write("\">");

			builder.Body.Write("<SessionID>").Write(sessionId, 0).Write("</SessionID>", 0);
			// bool.ToString gives "True" or "False"; lowercasing yields the "true"/"false" form
			// used for XML booleans.
			builder.Body.Write("<AllowCurrentJobToComplete>").Write(completeJobs.ToString().ToLowerInvariant(), 0).Write("</AllowCurrentJobToComplete>", 0);

			if (!string.IsNullOrEmpty(userMessage))
			{
				builder.Body.Write("<MessageToUser>").Write(userMessage, 0).Write("</MessageToUser>", 0);
			}
			if (!string.IsNullOrEmpty(residualText))
			{
				builder.Body.Write($"<ResidualText>").Write(residualText, 0).Write("</ResidualText>", 0);
			}
			if (!string.IsNullOrEmpty(reason))
			{
				builder.Body.Write($"<LoggedReason>").Write(reason, 0).Write("</LoggedReason>", 0);
			}

			builder.Body.Write("</ForceLogoutRequest>");

			// True only when a reply arrived and it is not marked failed. A swallowed exception in
			// SendRequest yields null, so it reads as false.
			var msg = await SendRequest(m_soapAuthClient, builder, "ForceLogout", ct);
			return msg != null && !msg.HasFailed;
		}

		/// <summary>
		/// Each child node of the response method element becomes one RegistrationItem read through
		/// the "reg" prefix. Returns null on no reply or a failed reply, which
		/// ListRegisteredServicesAsync then leaves uncached.
		/// </summary>
		private async Task<RegistrationItem[]> ListRegistrationsAsync(CancellationToken ct)
		{
			// Cancellation is checked before building the request. SendRequest itself turns a
			// later cancellation into a null reply.
			ct.ThrowIfCancellationRequested();

			const string REQ = "<reg:ListRegistrationsRequest xmlns:reg=\"http://www.xerox.com/webservices/office/cuiregistration/1\" />";

			var builder = SoapMessageBuilder.Create(REQ);
			var msg = await SendRequest(m_soapRegClient, builder, "ListRegistrationsRequest", ct);
			if (msg == null || msg.HasFailed) return null;

			IList<XmlNode> list = msg.Method.Element.ToNodeList();

			return list.Select((node) => new RegistrationItem(node)).ToArray();
		}

		/// <summary>
		/// Builds the GetRegistration request with an explicit SOAP action. A not-found fault maps
		/// to null. Any other reply that carries no reg:entry node raises
		/// ProtocolViolationException rather than returning null.
		/// </summary>
		private async Task<CustomServiceInfo> GetRegistrationAsync(string name, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var builder = SoapMessageBuilder.EmptyNotIndented();
			builder.Body.Write("<reg:GetRegistrationRequest xmlns:reg=\"http://www.xerox.com/webservices/office/cuiregistration/1\">")
				.Write("<reg:name>").Write(name, 0).Write("</reg:name>", 0)
				.Write("</reg:GetRegistrationRequest>");
			builder.SoapAction = "http://xml.namespaces.xerox.com/enterprise/CUIRegistration/1/GetRegistration";

			var msg = await SendRequest(m_soapRegClient, builder, "GetRegistrationRequest", ct);
			if (msg == null) return null;
			if (msg.IsSoapFault && msg.ResultFault?.Detail.RegistrationNotFoundException != null)
			{
				return null;
			}

			var result = msg.GetNode("reg:entry", NS);
			if (result == null) throw new ProtocolViolationException("Expected node 'entry' missing from GetRegistrationResponse");

			// The checksum is read from the reply before LoadFromXml. LoadFromXml never touches
			// Checksum, so the value survives.
			var info = new CustomServiceInfo
			{
				Checksum = msg.GetInt("reg:checksum", 0, NS)
			};
			info.LoadFromXml(result);

			return info;
		}

		/// <summary>
		/// Deletes by name and checksum. The first request writes the children as reg:name and
		/// reg:checksum.
		/// </summary>
		private async Task<bool> DeleteRegistrationAsync(string name, int checksum, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();


			var builder = SoapMessageBuilder.EmptyNotIndented();
			builder.Body.Write("<reg:DeleteRegistrationRequest xmlns:reg=\"http://www.xerox.com/webservices/office/cuiregistration/1\">")
				.WriteField("reg:name", name)
				.WriteField("reg:checksum", checksum)
				.Write("</reg:DeleteRegistrationRequest>");

			var msg = await SendRequest(m_soapRegClient, builder, "DeleteRegistrationRequest", ct);
			if (msg == null) return false;
			// An HTTP 500 failure triggers exactly one retry whose child elements carry no
			// namespace prefix. The retry's reply then replaces msg and goes through the same
			// checks below.
			if (msg.HasFailed && msg.StatusCode == System.Net.HttpStatusCode.InternalServerError)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"DeleteRegistrationRequest on EIP Device '{m_queue}' at {m_host}: First attempt failed ({msg.StatusCode}) : {msg.Error?.Message}");
				}
				builder = SoapMessageBuilder.EmptyNotIndented();
				builder.Body.Write("<reg:DeleteRegistrationRequest xmlns:reg=\"http://www.xerox.com/webservices/office/cuiregistration/1\">")
					.WriteField("name", name)
					.WriteField("checksum", checksum)
					.Write("</reg:DeleteRegistrationRequest>");

				msg = await SendRequest(m_soapRegClient, builder, "DeleteRegistrationRequest", ct);
				if (msg == null) return false;
			}

			// Returns false when the device reports the registration as not found. A missing reply
			// also returns false, through the checks above.
			if (msg.IsSoapFault && msg.ResultFault?.Detail.RegistrationNotFoundException != null)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The entry XML from SerializeToXml is concatenated as is after the opening element. An
		/// optional BrowserType is placed after the entry, and "nativeBrowser" is refused with
		/// NotSupportedException before anything is sent.
		/// </summary>
		private async Task<RegistrationItem> PutRegistrationAsync(string name, string entry, string browserType, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var message = "<reg:PutRegistrationRequest xmlns:reg=\"http://www.xerox.com/webservices/office/cuiregistration/1\">" + entry;
			if (!string.IsNullOrEmpty(browserType))
			{
				if (browserType == "nativeBrowser")
				{
					throw new NotSupportedException("Native browser can't be used in put / update registrations");
				}
				else
				{
					message = message + "<reg:BrowserType>" + browserType + "</reg:BrowserType>";
				}
			}
			message += "</reg:PutRegistrationRequest>";

			var builder = SoapMessageBuilder.Create(message);
			var msg = await SendRequest(m_soapRegClient, builder, "PutRegistrationRequest", ct);

			// msg may be null after a transport error. The null-conditional makes that case fall
			// into the missing-checksum exception below.
			string checksumResult = msg?.GetString("reg:Checksum", null, NS);
			if (string.IsNullOrEmpty(checksumResult))
			{
				throw new ProtocolViolationException("Did not receive a valid checksum after service '" + name + "' registration");
			}
			// int.MinValue is the parse-failure sentinel. Example: a reply of "abc" converts to
			// int.MinValue and raises ProtocolViolationException, while "1234" becomes 1234.
			var checksum = StringConverters.ToInt32(checksumResult, int.MinValue);
			if (checksum == int.MinValue)
			{
				throw new ProtocolViolationException("Received an invalid checksum '" + checksumResult + "' after service '" + name + "' registration");
			}
			return new RegistrationItem(name, checksum);
		}

		/// <summary>
		/// Same shape as the put request, but the current checksum follows the entry so the device
		/// can match the version being replaced. The returned checksum is validated with the same
		/// sentinel rule as PutRegistrationAsync.
		/// </summary>
		private async Task<RegistrationItem> UpdateRegistrationAsync(string name, int checksum, string entry, string browserType, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var builder = SoapMessageBuilder.EmptyNotIndented();
			builder.Body.Write("<reg:UpdateRegistrationRequest xmlns:reg=\"http://www.xerox.com/webservices/office/cuiregistration/1\">")
				.Write(entry, 0)
				.WriteField("reg:checksum", checksum);
			if (!string.IsNullOrEmpty(browserType))
			{
				if (browserType == "nativeBrowser")
				{
					throw new NotSupportedException("Native browser can't be used in put / update registrations");
				}
				else
				{
					// BrowserType is written raw after the checksum and before the closing
					// element; this request is assembled in the builder rather than as one string.
					builder.Body.Write("<reg:BrowserType>" + browserType + "</reg:BrowserType>");
				}
			}

			builder.Body.Write("</reg:UpdateRegistrationRequest>");

			var msg = await SendRequest(m_soapRegClient, builder, "UpdateRegistrationRequest", ct);
			var checksumResult = msg?.GetString("reg:Checksum", null, NS);
			if (string.IsNullOrEmpty(checksumResult))
			{
				throw new ProtocolViolationException("Did not receive a valid checksum after service '" + name + "' update");
			}
			var gizmoChecksum = StringConverters.ToInt32(checksumResult, int.MinValue);
			if (gizmoChecksum == int.MinValue)
			{
				throw new ProtocolViolationException("Received an invalid checksum '" + checksumResult + "' after service '" + name + "' registration");
			}

			return new RegistrationItem(name, gizmoChecksum);
		}

		/// <summary>
		/// Lazily cached like the registration version. A null result is retried on every call
		/// until the device answers.
		/// </summary>
		public async Task<Version> GetAccessConfigVersionAsync(CancellationToken ct)
		{
			if (m_accessConfigInterfaceVersion == default)
			{
				m_accessConfigInterfaceVersion = await GetInterfaceVersionAsync(m_soapAccessConfigClient, XrxOfficeAccessConfig, ct);
			}
			return m_accessConfigInterfaceVersion;
		}

		/// <summary>
		/// Reads the current access-control state of every application, then locks or opens each
		/// recognised one according to the matching flag in config. Applications are processed one
		/// at a time, in reply order, each adding one subreport. A null version returns a
		/// NotSupported report without calling the device further.
		/// </summary>
		public async Task<WesTaskReport> FeaturesAccessConfigAsync(EipSecurityConfig config, CancellationToken ct)
		{
			var version = await GetAccessConfigVersionAsync(ct);
			if (version == null)
			{
				if (Sioux.IsError) Sioux.Error("Xerox on EIP Device '" + m_queue + "' does not support AccessConfig web service");
				return new WesTaskReport { TaskName = "ServicesConfig", IsSuccess = false, Message = "NotSupported" };
			}

			if (Sioux.IsInfo) Sioux.Info($"Configuring security on on EIP Device '{m_queue}' at {m_host} with version {version} ...");

			var builder = SoapMessageBuilder.Create("<GetAccessConfigInfoRequest xmlns=\"" + XrxOfficeAccessConfig + "\" />");

			var msg = await SendRequest(m_soapAccessConfigClient, builder, "GetAccessConfigInfoRequest", ct);
			if (msg == null || msg.HasFailed)
			{
				return new WesTaskReport { TaskName = "ServicesConfig", IsSuccess = false, Message = msg?.ResultFault != null ? (msg.ResultFault.ReasonText + " (" + msg.ResultFault.FaultCode + ")") : string.Empty };
			}

			// The overall report starts successful and is not changed by failed subreports, so
			// callers must inspect Subreports for per-feature results.
			var report = new WesTaskReport { TaskName = "ServicesConfig", IsSuccess = true, Subreports = new List<WesTaskReport>() };

			var list = msg.MethodNode;

			// Local prefix for this reply only; the shared NS manager binds no "xrx" prefix.
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("xrx", XrxOfficeAccessConfig);

			foreach (XmlNode el in list.SelectNodes("xrx:element", ns))
			{
				// Each of these is null when its element is absent; a null access value never
				// matches a state and so always leads to a set request.
				var name = el.SelectSingleNode("xrx:ApplicationName", ns)?.InnerText;
				var access = el.SelectSingleNode("xrx:AccessInfo/xrx:AccessDisplay", ns)?.InnerText;
				var users = el.SelectSingleNode("xrx:AccessInfo/xrx:AllowUserList", ns)?.InnerText;

				switch (name)
				{
					case "Copy":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.Copy, access, users, ct));
						break;
					}
					case "ID Card Copy":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.IDCardCopy, access, users, ct));
						break;
					}
					// Several device application names share one config flag. Example: "Fax" and
					// "EmbeddedFax" both follow config.EmbeddedFax, and "ScanToPC" follows
					// config.ScanToFile.
					case "Fax":
					case "EmbeddedFax":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.EmbeddedFax, access, users, ct));
						break;
					}
					case "InternetFax":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.InetFax, access, users, ct));
						break;
					}
					case "ServerFax":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.ServerFax, access, users, ct));
						break;
					}
					case "NetworkScanning":
					case "ScanToFolder":
					case "ScanToPC":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.ScanToFile, access, users, ct));
						break;
					}
					case "ScanToUSB":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.ScanToUsb, access, users, ct));
						break;
					}
					case "Email":
					case "EMail":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.ScanToMail, access, users, ct));
						break;
					}
					case "MediaPrintText":
					case "MediaPrintPhotos":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.MediaPrint, access, users, ct));
						break;
					}
					case "ScanTo":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.ScanTo, access, users, ct));
						break;
					}

					case "Print From":
					case "PrintFrom":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.PrintFrom, access, users, ct));
						break;
					}


					case "Device":
					{
						report.Subreports.Add(await FeatureAccessConfigAsync(name, config.Device, access, users, ct));
						break;
					}
					default:
					{
						// Any name containing "scancare" in any case, plus the OEM pull-print and
						// scan application names, is always asked to be locked, regardless of
						// config. Other unknown names are left untouched and only logged at debug
						// level.
						if (!string.IsNullOrEmpty(name) && name.IndexOf("scancare", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							report.Subreports.Add(await FeatureAccessConfigAsync(name, true, access, users, ct));
						}
						else if (Renvolia.Oem.Wes.Xerox.PullPrintAppName == name || Renvolia.Oem.Wes.Xerox.ScanAppName == name)
						{
							report.Subreports.Add(await FeatureAccessConfigAsync(name, true, access, users, ct));
						}
						else if (Sioux.IsDebug)
						{
							Sioux.Debug("Doing nothing for service " + name + " (" + access + ") on EIP Device '" + m_queue + "'");
						}
						break;
					}
				}
			}

			return report;
		}

		/// <summary>
		/// Sets one application's access to locked or open unless the reported status already
		/// matches. Example: shouldBeLocked is false and status is "xeLOCKED", so the request sends
		/// "xeOPEN". If status is already "xeOPEN", the method returns "Already configured" without
		/// a request. The existing allow-user list is sent back unchanged.
		/// </summary>
		private async Task<WesTaskReport> FeatureAccessConfigAsync(string name, bool shouldBeLocked, string status, string userList, CancellationToken ct)
		{
			var report = new WesTaskReport { TaskName = name, IsSuccess = true };

			if ((shouldBeLocked && string.Equals(status, "xeLOCKED")) || (!shouldBeLocked && string.Equals(status, "xeOPEN")))
			{
				if (Sioux.IsDebug) Sioux.Debug("Service " + name + " (" + status + ") is already configured on EIP Device '" + m_queue + "', skipping...");
				report.Message = "Already configured";
				return report;
			}

			var builder = new SoapMessageBuilder();
			builder.Body
				.BeginElementWithAttribute("SetAccessConfigInfoRequest", "xmlns", XrxOfficeAccessConfig)
				.WriteField("ApplicationName", name)
				.BeginElement("AccessInfo")
				.WriteField("AccessDisplay", shouldBeLocked ? "xeLOCKED" : "xeOPEN")
				.WriteField("AllowUserList", userList)
				.EndElement("AccessInfo")
				.EndElement("SetAccessConfigInfoRequest")
			;

			if (Sioux.IsDebug) Sioux.Debug((shouldBeLocked ? "locking " : "unlocking ") + "service " + name);
			var msg = await SendRequest(m_soapAccessConfigClient, builder, "SetAccessConfigInfoRequest", ct);
			// A failed or missing reply produces a failed subreport carrying the fault reason and
			// code when a fault was parsed, and an empty message otherwise.
			if (msg == null || msg.HasFailed)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to {(shouldBeLocked ? "lock" : "unlock")}{name} on EIP Device '{m_queue}' ({msg?.Code ?? -666})");
				report.IsSuccess = false;
				report.Message = msg?.ResultFault != null ? (msg.ResultFault.ReasonText + " (" + msg.ResultFault.FaultCode + ")") : string.Empty;
			}
			else
			report.Message = shouldBeLocked ? "locked" : "unlocked";

			return report;
		}

		// Services config :
		public async Task<WesTaskReport> SetAccessConfigurationNoScannerAsync(CancellationToken ct, string pathwayAccessType = "Open", string pathwayName = "Services",
			string jobHoldTimeout = "4320", string webletsInstallAndUpdateAllowed = "AllUsers")
		{
			// Builds the access-configuration payload as a complete XML document and sends it as
			// the text of one SOAP field. This variant leaves out the Scanning section entirely.
			// The string parameters are appended without encoding, so they must already be valid
			// XML text.
			var configBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			configBuilder.Append("<AccessConfigurationPayload xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
			configBuilder.Append(" xmlns=\"http://www.xerox.com/webservices/office/accessconfig/1\">");
			//Scanning not supported in the case of Scan license not entered
			configBuilder.Append("<Timers><JobHoldTimeout>").Append(jobHoldTimeout).Append("</JobHoldTimeout></Timers>");
			configBuilder.Append("<Weblets><InstallAndUpdateAllowed>").Append(webletsInstallAndUpdateAllowed).Append("</InstallAndUpdateAllowed></Weblets>");
			configBuilder.Append("<Pathways><Pathway>");
			configBuilder.Append("<PathwayName>").Append(pathwayName).Append("</PathwayName>");
			configBuilder.Append("<AccessType>").Append(pathwayAccessType).Append("</AccessType>");
			configBuilder.Append("</Pathway></Pathways></AccessConfigurationPayload>");

			var builder = new SoapMessageBuilder();
			var body = builder.Body;
			body.BeginElementWithAttribute("SetAccessConfigurationRequest", "xmlns", XrxOfficeAccessConfig);
			// The payload is a whole XML document carried as the value of
			// AccessConfig_AccessConfigurationPayload, not as child elements of the request.
			body.WriteField("AccessConfig_AccessConfigurationPayload", configBuilder.ToString());
			body.EndElement("SetAccessConfigurationRequest");

			var msg = await SendRequest(m_soapAccessConfigClient, builder, "SetAccessConfigurationRequest", ct);
			if (msg == null || msg.HasFailed)
			{
				if (Sioux.IsError) Sioux.Error("Error on SetAccessConfigurationRequest on EIP Device '" + m_queue + "' at " + HostAddress + ": " + msg?.ResultFault?.ReasonText + " " + msg?.ResultFault?.FaultCode);
				return new WesTaskReport { TaskName = "set access config", IsSuccess = false, Message = msg?.ResultFault != null ? (msg.ResultFault.ReasonText + " (" + msg.ResultFault.FaultCode + ")") : string.Empty };
			}
			// On success the report message is the pathway access type that was applied, for
			// example "Open".
			return new WesTaskReport { TaskName = "set access config", IsSuccess = true, Message = pathwayAccessType };
		}

		// Services config :
		public async Task<WesTaskReport> SetAccessConfigurationAsync(int jobHoldTimeout, CancellationToken ct, string pathwayAccessType = "Open", string pathwayName = "Services",
			string remoteStartAllowed = "true", string webletsInstallAndUpdateAllowed = "AllUsers")
		{
			// Same payload as the no-scanner variant plus a Scanning section with
			// RemoteStartEnabled. The job hold timeout here is an int, appended in its
			// current-culture text form.
			var configBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			configBuilder.Append("<AccessConfigurationPayload xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
			configBuilder.Append(" xmlns=\"http://www.xerox.com/webservices/office/accessconfig/1\">");
			configBuilder.Append("<Scanning><RemoteStartEnabled>").Append(remoteStartAllowed).Append("</RemoteStartEnabled></Scanning>");
			configBuilder.Append("<Timers><JobHoldTimeout>").Append(jobHoldTimeout).Append("</JobHoldTimeout></Timers>");
			configBuilder.Append("<Weblets><InstallAndUpdateAllowed>").Append(webletsInstallAndUpdateAllowed).Append("</InstallAndUpdateAllowed></Weblets>");
			configBuilder.Append("<Pathways><Pathway>");
			configBuilder.Append("<PathwayName>").Append(pathwayName).Append("</PathwayName>");
			configBuilder.Append("<AccessType>").Append(pathwayAccessType).Append("</AccessType>");
			configBuilder.Append("</Pathway></Pathways></AccessConfigurationPayload>");

			var builder = new SoapMessageBuilder();
			var body = builder.Body;
			body.BeginElementWithAttribute("SetAccessConfigurationRequest", "xmlns", XrxOfficeAccessConfig);
			body.WriteField("AccessConfig_AccessConfigurationPayload", configBuilder.ToString());
			body.EndElement("SetAccessConfigurationRequest");

			var msg = await SendRequest(m_soapAccessConfigClient, builder, "SetAccessConfigurationRequest", ct);
			if (msg == null || msg.HasFailed)
			{
				if (Sioux.IsError) Sioux.Error("Error on SetAccessConfigurationRequest on EIP Device '" + m_queue + "' at " + HostAddress + ": " + msg?.ResultFault?.ReasonText + " " + msg?.ResultFault?.FaultCode);
				return new WesTaskReport { TaskName = "set access config", IsSuccess = false, Message = msg?.ResultFault != null ? (msg.ResultFault.ReasonText + " (" + msg.ResultFault.FaultCode + ")") : string.Empty };
			}
			return new WesTaskReport { TaskName = "set access config", IsSuccess = true, Message = pathwayAccessType };
		}

		/// <summary>
		/// Returns the method node of the reply. A reply that is a SOAP fault counts as failure
		/// here even if it is not marked failed, and null is returned after logging.
		/// </summary>
		public async Task<XmlNode> GetAccessConfigurationAsync(CancellationToken ct)
		{
			var builder = SoapMessageBuilder.Create("<GetAccessConfigurationRequest xmlns=\"" + XrxOfficeAccessConfig + "\" />");
			var msg = await SendRequest(m_soapAccessConfigClient, builder, "GetAccessConfigurationRequest", ct);
			if (msg == null || msg.HasFailed || msg.IsSoapFault)
			{
				if (Sioux.IsError) Sioux.Error("Error while getting AccessConfiguration on EIP Device '" + m_queue + "' at " + HostAddress + ": " + msg?.ResultFault?.ReasonText + " " + msg?.ResultFault?.FaultCode);
				return null;
			}

			return msg.MethodNode;
		}

		// Enable / Disable JBA
		public void ChangeJBAStatus(bool enabling)
		{
			// Blocking wrapper over ChangeJBAStatusAsync with no cancellation and default options.
			// The returned report is discarded, so callers learn nothing about failure.
			TaskHelpers.AwaitCompletion(ChangeJBAStatusAsync(enabling, CancellationToken.None));
		}

		/// <summary>
		/// Member names are written into the payload with ToString, giving the literal "None" and
		/// "PreAuth" values.
		/// </summary>
		private enum AuthorizationType { None, PreAuth };

		// Enable / Disable JBA
		public async Task<WesTaskReport> ChangeJBAStatusAsync(bool enabling, CancellationToken ct,
			bool usbPrint = true, bool usbScan = true,
			bool printPreAuth = false, bool copyPreAuth = false, bool scanJobPreAuth = false, bool emailJobPreAuth = false,
			string preAuthUrl = null, int preAuthTimeout = 30)
		{
			// Turns job-based accounting on or off by sending a full accounting payload. Schema
			// version 1.0.4 is declared, the standard-accounting method is always disabled, and
			// JobBasedAccounting is selected for job limits. A device whose access-config version
			// cannot be read gets a NotSupported report without any write.
			var version = await GetAccessConfigVersionAsync(ct);
			if (version == null)
			{
				if (Sioux.IsError) Sioux.Error("Device doesn't support AccessConfig web service");
				return new WesTaskReport { TaskName = "jba", IsSuccess = false, Message = "NotSupported" };
			}

			if (Sioux.IsInfo) Sioux.Info($"{(enabling ? "Enabling" : "Disabling")} Network Accounting on EIP Device '{m_queue}' at {m_host} with version {version} ...");

			var builder = new SoapMessageBuilder();
			var body = builder.Body;

			body.BeginElementWithAttribute("SetAccountingMethodConfigurationRequest", "xmlns", XrxOfficeAccessConfig);
			var config = new System.Text.StringBuilder();
			config.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><AccountingMethodConfigurationPayload xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
			config.Append(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.xerox.com/webservices/office/accessconfig/1\">");
			config.Append("<schemaVersion><MajorVersion>1</MajorVersion><MinorVersion>0</MinorVersion><Revision>4</Revision></schemaVersion>");
			config.Append("<AccountingMethods><JBA><AccountingMethodEnabled>").Append(enabling ? "true" : "false").Append("</AccountingMethodEnabled><AccountingMethodInfoReadOnly><AccountingName>JobBasedAccounting</AccountingName><isNative>true</isNative><supportsJobLimits>true</supportsJobLimits></AccountingMethodInfoReadOnly><Validation>false</Validation><JBAPromptDetails><DisplayPrompt>false</DisplayPrompt><Label>User ID</Label><DefaultValue/><MaskEntries>false</MaskEntries><PromptIndex>0</PromptIndex></JBAPromptDetails><JBAPromptDetails><DisplayPrompt>false</DisplayPrompt><Label>Account ID</Label><DefaultValue/><MaskEntries>false</MaskEntries><PromptIndex>1</PromptIndex></JBAPromptDetails></JBA>");
			config.Append("<XSA><AccountingMethodEnabled>false</AccountingMethodEnabled><AccountingMethodInfoReadOnly><AccountingName>XeroxStandardAccounting</AccountingName><isNative>true</isNative><supportsJobLimits>false</supportsJobLimits></AccountingMethodInfoReadOnly></XSA></AccountingMethods>");
			config.Append("<JobLimitsSettings><JobLimitsMethodSelected>JobBasedAccounting</JobLimitsMethodSelected><AuthorizationType>");
			config.Append("<CopyJob>").Append(copyPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString()).Append("</CopyJob>");
			config.Append("<PrintJob>").Append(printPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString()).Append("</PrintJob>");
			config.Append("</AuthorizationType>");

			// The extra authorization block is written only when scan or email pre-authorization
			// is requested, and then both entries appear. Example: scanJobPreAuth true and
			// emailJobPreAuth false write ScanJob as PreAuth and EMailJob as None.
			if (scanJobPreAuth || emailJobPreAuth)
			{
				config.Append("<AdditionalAuthorizationTypes>");
				config.Append("<AdditionalAuthorizationType><AuthorizationName>ScanJob</AuthorizationName><AuthorizationValue>").Append(scanJobPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString()).Append("</AuthorizationValue></AdditionalAuthorizationType>");
				config.Append("<AdditionalAuthorizationType><AuthorizationName>EMailJob</AuthorizationName><AuthorizationValue>").Append(emailJobPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString()).Append("</AuthorizationValue></AdditionalAuthorizationType>");
				config.Append("</AdditionalAuthorizationTypes>");
			}

			// StringBuilder.Append of a null string appends nothing, so the default preAuthUrl
			// produces an empty ServerURL element. The timeout defaults to 30.
			config.Append("<ServerURL>").Append(preAuthUrl).Append("</ServerURL><Timeout>").Append(preAuthTimeout.ToString()).Append("</Timeout><PrintErrorHandling>Print</PrintErrorHandling></JobLimitsSettings>");
			config.Append("<USBAccess><PrintFromUSB>").Append(usbPrint ? "true" : "false").Append("</PrintFromUSB><ScanToUSB>").Append(usbScan ? "true" : "false").Append("</ScanToUSB></USBAccess></AccountingMethodConfigurationPayload>");

			body.WriteField("AccessConfig_AccountingMethodConfigurationPayload", config.ToString());

			body.EndElement("SetAccountingMethodConfigurationRequest");

			var msg = await SendRequest(m_soapAccessConfigClient, builder, "SetAccountingMethodConfigurationRequest", ct);
			if (msg == null || msg.HasFailed)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to {(enabling ? "enable" : "disable")} Network Accounting ({msg?.Code})");
				return new WesTaskReport { TaskName = "jba", IsSuccess = false, Message = msg?.ResultFault != null ? (msg.ResultFault.ReasonText + " (" + msg.ResultFault.FaultCode + ")") : string.Empty };
			}

			// The success message lists every pre-authorization and USB flag only when enabling;
			// disabling always reports the same fixed text.
			var message = enabling ? $"Network accounting enabled, PreAuth enabled for copy:{copyPreAuth}, scan:{scanJobPreAuth}, email:{emailJobPreAuth}, print:{printPreAuth}. USBAccess: scan:{usbScan}, print:{usbPrint}" : "Network accounting and preauth disabled.";

			return new WesTaskReport { TaskName = "jba", IsSuccess = true, Message = message };
		}

		/// <summary>
		/// Reduced accounting payload for devices without scanning. It carries only the PrintJob
		/// authorization and PrintFromUSB, with no CopyJob, additional authorizations or ScanToUSB.
		/// Otherwise it matches ChangeJBAStatusAsync, including the NotSupported early return.
		/// </summary>
		public async Task<WesTaskReport> ChangeJBAStatusNoScannerAsync(bool enabling, CancellationToken ct,
			bool usbPrint = true,
			bool printPreAuth = false,
			string preAuthUrl = null, int preAuthTimeout = 30)
		{
			var version = await GetAccessConfigVersionAsync(ct);
			if (version == null)
			{
				if (Sioux.IsError) Sioux.Error("EIP Device '" + m_queue + "' at " + m_host + " does not support AccessConfig web service");
				return new WesTaskReport { TaskName = "jba", IsSuccess = false, Message = "NotSupported" };
			}

			if (Sioux.IsInfo) Sioux.Info($"{(enabling ? "Enabling" : "Disabling")} Network Accounting on EIP Device '{m_queue}' at {m_host} with version {version} ...");

			var builder = new SoapMessageBuilder();
			var body = builder.Body;

			body.BeginElementWithAttribute("SetAccountingMethodConfigurationRequest", "xmlns", XrxOfficeAccessConfig);
			var config = new System.Text.StringBuilder();
			config.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><AccountingMethodConfigurationPayload xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
			config.Append(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.xerox.com/webservices/office/accessconfig/1\">");
			config.Append("<schemaVersion><MajorVersion>1</MajorVersion><MinorVersion>0</MinorVersion><Revision>4</Revision></schemaVersion>");
			config.Append("<AccountingMethods><JBA><AccountingMethodEnabled>").Append(enabling ? "true" : "false").Append("</AccountingMethodEnabled><AccountingMethodInfoReadOnly><AccountingName>JobBasedAccounting</AccountingName><isNative>true</isNative><supportsJobLimits>true</supportsJobLimits></AccountingMethodInfoReadOnly><Validation>false</Validation><JBAPromptDetails><DisplayPrompt>false</DisplayPrompt><Label>User ID</Label><DefaultValue/><MaskEntries>false</MaskEntries><PromptIndex>0</PromptIndex></JBAPromptDetails><JBAPromptDetails><DisplayPrompt>false</DisplayPrompt><Label>Account ID</Label><DefaultValue/><MaskEntries>false</MaskEntries><PromptIndex>1</PromptIndex></JBAPromptDetails></JBA>");
			config.Append("<XSA><AccountingMethodEnabled>false</AccountingMethodEnabled><AccountingMethodInfoReadOnly><AccountingName>XeroxStandardAccounting</AccountingName><isNative>true</isNative><supportsJobLimits>false</supportsJobLimits></AccountingMethodInfoReadOnly></XSA></AccountingMethods>");
			config.Append("<JobLimitsSettings><JobLimitsMethodSelected>JobBasedAccounting</JobLimitsMethodSelected><AuthorizationType>");
			config.Append("<PrintJob>").Append(printPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString()).Append("</PrintJob>");
			config.Append("</AuthorizationType>");
			config.Append("<ServerURL>").Append(preAuthUrl).Append("</ServerURL><Timeout>").Append(preAuthTimeout.ToString()).Append("</Timeout><PrintErrorHandling>Print</PrintErrorHandling></JobLimitsSettings>");
			config.Append("<USBAccess><PrintFromUSB>").Append(usbPrint ? "true" : "false").Append("</PrintFromUSB></USBAccess></AccountingMethodConfigurationPayload>");

			body.WriteField("AccessConfig_AccountingMethodConfigurationPayload", config.ToString());

			body.EndElement("SetAccountingMethodConfigurationRequest");

			var msg = await SendRequest(m_soapAccessConfigClient, builder, "SetAccountingMethodConfigurationRequest", ct);
			if (msg == null || msg.HasFailed)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to {(enabling ? "enable" : "disable")} Network Accounting on EIP Device '{m_queue}' at {m_host} ({msg?.Code})");
				return new WesTaskReport { TaskName = "jba", IsSuccess = false, Message = msg?.ResultFault != null ? (msg.ResultFault.ReasonText + " (" + msg.ResultFault.FaultCode + ")") : string.Empty };
			}

			var message = enabling ? $"Network accounting enabled, PreAuth enabled for print:{printPreAuth}. USBAccess: print:{usbPrint}" : "Network accounting and preauth disabled.";

			return new WesTaskReport { TaskName = "jba", IsSuccess = true, Message = message };
		}

		// Enable / Disable JBA for VersaLink device
		public async Task<WesTaskReport> ChangeJBAStatusVersalinkAsync(bool enabling, CancellationToken ct,
			bool usbPrint = true, bool usbScan = true,
			bool printPreAuth = false, bool copyPreAuth = false, bool scanJobPreAuth = false, bool emailJobPreAuth = false,
			string preAuthUrl = null, int preAuthTimeout = 30)
		{
			// Variant payload written directly into the body as pre-escaped text, so the entities
			// appear as the element's text content without a separate encoding step. It adds
			// per-service NoPrompt options and a disabled FDI method and omits schemaVersion.
			// PrintJob, Timeout and PrintErrorHandling are written as constants here, so
			// printPreAuth and preAuthTimeout do not change this payload.
			var version = await GetAccessConfigVersionAsync(ct);
			if (version == null)
			{
				if (Sioux.IsError) Sioux.Error("Device doesn't support AccessConfig web service");
				return new WesTaskReport { TaskName = "Configuration", IsSuccess = false, Message = "NotSupported" };
			}

			if (Sioux.IsInfo) Sioux.Info($"{(enabling ? "Enabling" : "Disabling")} Network Accounting on EIP Device '{m_queue}' at {m_host} with version {version} ...");

			var builder = new SoapMessageBuilder();
			var body = builder.Body;

			body.BeginElementWithAttribute("SetAccountingMethodConfigurationRequest", "xmlns", XrxOfficeAccessConfig);

			body.Write("<AccessConfig_AccountingMethodConfigurationPayload>&lt;?xml version=\"1.0\" encoding=\"utf-8\"?&gt;&lt;AccountingMethodConfigurationPayload xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.xerox.com/webservices/office/accessconfig/1\"&gt;");
			body.Write("&lt;AccountingMethods&gt;&lt;JBA&gt;&lt;AccountingMethodEnabled&gt;", 0).Write(enabling ? "true" : "false", 0).Write("&lt;/AccountingMethodEnabled&gt;&lt;Validation&gt;false&lt;/Validation&gt;&lt;JBAPromptDetails&gt;&lt;DisplayPrompt&gt;false&lt;/DisplayPrompt&gt;&lt;Label&gt;UserID&lt;/Label&gt;&lt;DefaultValue /&gt;&lt;MaskEntries&gt;false&lt;/MaskEntries&gt;&lt;PromptIndex&gt;0&lt;/PromptIndex&gt;&lt;/JBAPromptDetails&gt;&lt;JBAPromptDetails&gt;&lt;DisplayPrompt&gt;false&lt;/DisplayPrompt&gt;&lt;Label&gt;AccountID&lt;/Label&gt;&lt;DefaultValue /&gt;&lt;MaskEntries&gt;false&lt;/MaskEntries&gt;&lt;PromptIndex&gt;1&lt;/PromptIndex&gt;&lt;/JBAPromptDetails&gt;&lt;JBAByService&gt;&lt;JBAPromptsByService&gt;&lt;JBAPromptByService&gt;&lt;PromptOptionName&gt;CopyServicePrompt&lt;/PromptOptionName&gt;&lt;PromptOptionValue&gt;NoPrompt&lt;/PromptOptionValue&gt;&lt;/JBAPromptByService&gt;&lt;JBAPromptByService&gt;&lt;PromptOptionName&gt;PrintServicePrompt&lt;/PromptOptionName&gt;&lt;PromptOptionValue&gt;NoPrompt&lt;/PromptOptionValue&gt;&lt;/JBAPromptByService&gt;&lt;JBAPromptByService&gt;&lt;PromptOptionName&gt;ScanServicePrompt&lt;/PromptOptionName&gt;&lt;PromptOptionValue&gt;NoPrompt&lt;/PromptOptionValue&gt;&lt;/JBAPromptByService&gt;&lt;JBAPromptByService&gt;&lt;PromptOptionName&gt;FaxServicePrompt&lt;/PromptOptionName&gt;&lt;PromptOptionValue&gt;NoPrompt&lt;/PromptOptionValue&gt;&lt;/JBAPromptByService&gt;&lt;/JBAPromptsByService&gt;&lt;/JBAByService&gt;&lt;/JBA&gt;&lt;XSA&gt;&lt;AccountingMethodEnabled&gt;false&lt;/AccountingMethodEnabled&gt;&lt;ShowCustomerAccountNumber&gt;false&lt;/ShowCustomerAccountNumber&gt;&lt;/XSA&gt;&lt;FDI&gt;&lt;AccountingMethodEnabled&gt;false&lt;/AccountingMethodEnabled&gt;&lt;/FDI&gt;&lt;/AccountingMethods&gt;");
			body.Write("&lt;JobLimitsSettings&gt;&lt;JobLimitsMethodSelected&gt;JobBasedAccounting&lt;/JobLimitsMethodSelected&gt;&lt;AuthorizationType&gt;", 0).Write("&lt;CopyJob&gt;", 0).Write(copyPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString(), 0).Write("&lt;/CopyJob&gt;&lt;PrintJob&gt;None&lt;/PrintJob&gt;&lt;/AuthorizationType&gt;", 0)
				.Write("&lt;AdditionalAuthorizationTypes&gt;&lt;AdditionalAuthorizationType&gt;&lt;AuthorizationName&gt;ScanJob&lt;/AuthorizationName&gt;&lt;AuthorizationValue&gt;", 0).Write(scanJobPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString(), 0).Write("&lt;/AuthorizationValue&gt;&lt;/AdditionalAuthorizationType&gt;", 0)
				.Write("&lt;AdditionalAuthorizationType&gt;&lt;AuthorizationName&gt;EMailJob&lt;/AuthorizationName&gt;&lt;AuthorizationValue&gt;").Write(emailJobPreAuth ? AuthorizationType.PreAuth.ToString() : AuthorizationType.None.ToString(), 0).Write("&lt;/AuthorizationValue&gt;&lt;/AdditionalAuthorizationType&gt;&lt;/AdditionalAuthorizationTypes&gt;", 0)
				.Write("&lt;ServerURL&gt;", 0).Write(preAuthUrl).Write("&lt;/ServerURL&gt;&lt;Timeout&gt;30&lt;/Timeout&gt;&lt;PrintErrorHandling&gt;Screen&lt;/PrintErrorHandling&gt;&lt;/JobLimitsSettings&gt;", 0);
			body.Write("&lt;USBAccess&gt;&lt;PrintFromUSB&gt;", 0).Write(usbPrint ? "true" : "false", 0).Write("&lt;/PrintFromUSB&gt;&lt;ScanToUSB&gt;", 0).Write(usbScan ? "true" : "false", 0).Write("&lt;/ScanToUSB&gt;&lt;/USBAccess&gt;&lt;/AccountingMethodConfigurationPayload&gt;", 0);

			body.Write("</AccessConfig_AccountingMethodConfigurationPayload>", 0);

			body.EndElement("SetAccountingMethodConfigurationRequest");

			// The SOAP action is set on the shared access-config client itself and stays set after
			// this call returns.
			m_soapAccessConfigClient.SoapAction = "http://www.xerox.com/webservices/office/accessconfig/1/SetAccountingMethodConfiguration";
			var msg = await SendRequest(m_soapAccessConfigClient, builder, "SetAccountingMethodConfigurationRequest", ct);
			if (msg == null || msg.HasFailed)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to {(enabling ? "enable" : "disable")} Network Accounting on EIP Device '{m_queue}' at {m_host} ({msg?.Code})");
				return new WesTaskReport { TaskName = "Configuration", IsSuccess = false, Message = msg?.ResultFault != null ? (msg.ResultFault.ReasonText + " (" + msg.ResultFault.FaultCode + ")") : string.Empty };
			}

			// Reports use the task name "Configuration" and a plain "enabled" or "disabled"
			// message, unlike the "jba" reports of the other two variants.
			return new WesTaskReport { TaskName = "Configuration", IsSuccess = true, Message = enabling ? "enabled" : "disabled" };
		}

		/// <summary>
		/// Returns the cached device-information root unless force is true. The reply's first child
		/// carries an XML document as text, which is parsed into m_xmlInfos. Failed replies, 503
		/// replies and empty text return null without changing the cache.
		/// </summary>
		public async Task<XmlNode> GetDeviceConfigurationAsync(CancellationToken ct, bool force = false)
		{
			if (m_xmlInfos != null && !force) return m_xmlInfos.DocumentElement;

			var builder = SoapMessageBuilder.Create("<GetDeviceInformationRequest xmlns=\"" + XrxOfficeDeviceConfig + "\" />");
			var msg = await SendRequest(m_soapDevCfgClient, builder, "GetDeviceInformationRequest", ct);
			if (msg == null || msg.HasFailed || msg.Code == 503) return null;

			// The information arrives as escaped text inside the SOAP reply, so InnerText yields
			// the document source to parse.
			var node = msg.MethodNode?.FirstChild.InnerText;
			if (string.IsNullOrEmpty(node)) return null;

			ct.ThrowIfCancellationRequested();

			m_xmlInfos = new XmlDocument();
			try
			{
				m_xmlInfos.LoadXml(node);
				return m_xmlInfos.DocumentElement;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error loading device information for EIP Device '" + m_queue + "' at " + m_host + ": " + node + " (" + e.Message + ")");
				return null;
			}
		}

		/// <summary>
		/// Prefixes registered on NS by ParseSupportedValues and used in every capabilities XPath.
		/// </summary>
		const string EIPJOBCAP = "eipjobcap";
		const string EIPJOBMODEL = "eipjobmodel";

		/// <summary>
		/// Sends an empty request to the device-configuration client and parses the capabilities
		/// document carried as text in the reply. Unlike device information, the result is never
		/// cached, so each call queries the device. The name string only labels logs.
		/// </summary>
		private async Task<XmlNode> GetDeviceCapabilitiesAsync(CancellationToken ct)
		{
			var builder = SoapMessageBuilder.Create("<VoidRequest xmlns=\"" + XrxOfficeDeviceConfig + "\" />");

			var msg = await SendRequest(m_soapDevCfgClient, builder, "GetDeviceCapabilitie", ct);
			if (msg == null || msg.HasFailed || msg.Code == 503) return null;

			var node = msg.MethodNode?.FirstChild.InnerText;
			if (string.IsNullOrEmpty(node)) return null;

			ct.ThrowIfCancellationRequested();

			XmlDocument xmlInfos;
			xmlInfos = new XmlDocument();
			try
			{
				xmlInfos.LoadXml(node);
				return xmlInfos.DocumentElement;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error loading device capabilities for EIP Device '" + m_queue + "' at " + m_host + ": " + node + " (" + e.Message + ")");
				return null;
			}
		}

		/// <summary>
		/// Fetches capabilities and parses them. A failed fetch passes null to the parser, which
		/// yields an empty dictionary and no constraints.
		/// </summary>
		public async Task<(Dictionary<string, ScanSettingValues> SettingValues, IEnumerable<Constraint> Constraints)> GetDeviceSupportedValues(CancellationToken ct)
		{
			var node = await GetDeviceCapabilitiesAsync(ct);
			return ParseSupportedValues(node);
		}

		/// <summary>
		/// Registers the capability prefixes on the shared NS, then parses the general Input node
		/// followed by the Input of each WorkflowScanning service. The value helpers replace
		/// existing keys, so service-specific values override general ones. Example: general
		/// resolutions 200 and 300 with a scanning input allowing 300 and 600 end as 300 and 600.
		/// Constraints are added only once per Id, so the first input that defines both bounds
		/// wins.
		/// </summary>
		public static (Dictionary<string, ScanSettingValues> SettingValues, IEnumerable<Constraint> Constraints) ParseSupportedValues(XmlNode deviceCapabilities)
		{
			NS.AddNamespace(EIPJOBCAP, @"http://schemas.xerox.com/enterprise/eipjobcap/1");
			NS.AddNamespace(EIPJOBMODEL, @"http://schemas.xerox.com/enterprise/eipjobmodel/1");

			var result = new Dictionary<string, ScanSettingValues>();
			var constraints = new List<Constraint>();

			if (deviceCapabilities == null) return (result, constraints);

			var inputNode = deviceCapabilities.SelectSingleNode($"{EIPJOBCAP}:Input", NS);
			ParseInputNode(inputNode, ref result, ref constraints);

			//Scan / ScanToEmail / ScanToFax can have different available values than the ones contained by general input node
			var deviceJobProcessingCapabilitiesByServices = deviceCapabilities.SelectSingleNode($"{EIPJOBCAP}:DeviceJobProcessingCapabilitiesByServices", NS);
			if (deviceJobProcessingCapabilitiesByServices != null)
			{
				var capsByService = deviceJobProcessingCapabilitiesByServices.SelectNodes($"{EIPJOBCAP}:CapabilitiesByService", NS);
				if (capsByService != null && capsByService.Count > 0)
				{
					foreach (var capByService in capsByService.AsNodes())
					{
						//Only parse inputs for Workflow Scanning services (scan to)
						var serviceTypeNode = capByService.SelectSingleNode($"{EIPJOBCAP}:ServiceType", NS);
						// The service type is read from the first child's Value, which is the text
						// node of ServiceType.
						string type = serviceTypeNode?.FirstChild?.Value;
						XmlNode input;
						switch (type)
						{
							case "WorkflowScanning":
							{
								var jobProcessing = capByService.SelectSingleNode($"{EIPJOBCAP}:DeviceJobProcessingCapabilities", NS);
								input = jobProcessing?.SelectSingleNode($"{EIPJOBCAP}:Input", NS);
								break;
							}
							case "Print":
							case "Copy":
							default:
							{
								// Inside the foreach, continue skips to the next
								// CapabilitiesByService, so Print, Copy and unknown types never
								// reach the parse below.
								continue;
							}
						}
						if (input != null)
						{
							ParseInputNode(input, ref result, ref constraints);
						}
					}
				}
			}
			return (result, constraints);
		}

		/// <summary>
		/// Fills result and constraints from one Input node. The order matters: for Darkness, the
		/// discrete list is written first and a later range replaces it. The ref parameters are the
		/// same objects passed in by ParseSupportedValues, so repeated calls accumulate into them.
		/// </summary>
		private static void ParseInputNode(XmlNode input, ref Dictionary<string, ScanSettingValues> result, ref List<Constraint> constraints)
		{
			//Sides
			var sidesNodes = GetAllowedValues(input, "Sides", true);
			AddEnumAvailableValuesToResult<Sides>(sidesNodes, Tokens.Sides, ref result);

			// Extremes taken from the minimum and maximum scanner media sizes. Any missing value
			// suppresses the constraint pair that needs it.
			var availableDimensions = GetAllowedDimensions(input);

			// A single JSON template is mutated and deserialized for each constraint. The second
			// constraint of each pair changes only Id and Check, so it inherits Setting and When
			// from the first.
			var template = new JsonObject
			{
				{ "Id", null },
				{ "Setting", null },
				{ "Check", null },
				{ "When", null }
			};
			//Constraint for portrait and imposeonly - XDimension
			if (constraints.All(c => c.Id != "PortraitImposeXDimGTE" && c.Id != "PortraitImposeXDimLTE") && availableDimensions.PollXDimMin.HasValue && availableDimensions.PollXDimMax.HasValue)
			{
				template["Id"] = "PortraitImposeXDimGTE";
				template["Setting"] = Tokens.XDimension;
				template["When"] = "@" + Tokens.InputOrientation + " 'Portrait' EQ";
				template["Check"] = $"@{Tokens.XDimension} null EQ @{Tokens.XDimension} {availableDimensions.PollXDimMin.Value} GTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));

				template["Id"] = "PortraitImposeXDimLTE";
				template["Check"] = $"@{Tokens.XDimension} null EQ @{Tokens.XDimension} {availableDimensions.PollXDimMax.Value} LTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));
			}

			//Constraint for portrait and imposeonly - YDimension
			if (constraints.All(c => c.Id != "PortraitImposeYDimGTE" && c.Id != "PortraitImposeYDimLTE") && availableDimensions.PollYDimMin.HasValue && availableDimensions.PollYDimMax.HasValue)
			{
				template["Id"] = "PortraitImposeYDimGTE";
				template["Setting"] = Tokens.YDimension;
				template["When"] = "@" + Tokens.InputOrientation + " 'Portrait' EQ";
				template["Check"] = $"@{Tokens.YDimension} null EQ @{Tokens.YDimension} {availableDimensions.PollYDimMin.Value} GTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));

				template["Id"] = "PortraitImposeYDimLTE";
				template["Check"] = $"@{Tokens.YDimension} null EQ @{Tokens.YDimension} {availableDimensions.PollYDimMax.Value} LTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));

			}

			//Constraint for longedge and imposeonly - XDimension
			if (constraints.All(c => c.Id != "LongEdgeFirstImposeXDimGTE" && c.Id != "LongEdgeFirstImposeXDimLTE") && availableDimensions.PollXDimLandscapeMin.HasValue && availableDimensions.PollXDimLandscapeMax.HasValue)
			{
				template["Id"] = "LongEdgeFirstImposeXDimGTE";
				template["Setting"] = Tokens.XDimension;
				// Long-edge-first limits apply when the orientation setting is any of the three
				// listed values, rather than a single value as in the portrait case.
				template["When"] = "@" + Tokens.InputOrientation + " ['Landscape' 'HeadToTop' 'HeadToFeed'] IN";
				template["Check"] = $"@{Tokens.XDimension} null EQ @{Tokens.XDimension} {availableDimensions.PollXDimLandscapeMin.Value} GTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));

				template["Id"] = "LongEdgeFirstImposeXDimLTE";
				template["Check"] = $"@{Tokens.XDimension} null EQ @{Tokens.XDimension} {availableDimensions.PollXDimLandscapeMax.Value} LTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));
			}

			//Constraints for longedge and imposeonly - YDimension
			if (constraints.All(c => c.Id != "LongEdgeFirstImposeYDimGTE" && c.Id != "LongEdgeFirstImposeYDimLTE") && availableDimensions.PollYDimLandscapeMin.HasValue && availableDimensions.PollYDimLandscapeMax.HasValue)
			{
				template["Id"] = "LongEdgeFirstImposeYDimGTE";
				template["Setting"] = Tokens.YDimension;
				template["When"] = "@" + Tokens.InputOrientation + " ['Landscape' 'HeadToTop' 'HeadToFeed'] IN";
				template["Check"] = $"@{Tokens.YDimension} null EQ @{Tokens.YDimension} {availableDimensions.PollYDimLandscapeMin.Value} GTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));

				template["Id"] = "LongEdgeFirstImposeYDimLTE";
				template["Check"] = $"@{Tokens.YDimension} null EQ @{Tokens.YDimension} {availableDimensions.PollYDimLandscapeMax.Value} LTE OR";

				constraints.Add(Constraint.JsonDeserialize(template));
			}


			//ColorMode
			var colorModeNodes = GetAllowedValues(input, "ScannerColorMode", true);
			AddEnumAvailableValuesToResult<ColorMode>(colorModeNodes, Tokens.ColorMode, ref result);

			//Resolution
			var resolutionNodes = GetAllowedValues(input, "ScannerResolution");
			// Resolutions that FromString cannot parse are dropped. FromValuesAllowingNull builds
			// the list, and an existing entry is replaced rather than merged.
			if (resolutionNodes != null && resolutionNodes.Count > 0)
			{
				if (result.ContainsKey(Tokens.Resolution))
					result[Tokens.Resolution] = ScanSettingValues.FromValuesAllowingNull<Resolution>(resolutionNodes.AsNodes().Select(n => SerializableResolution.FromString(n.InnerText)).Where(v => v != null).Select(v => v.Value).ToList());
				else
					result.Add(Tokens.Resolution, ScanSettingValues.FromValuesAllowingNull<Resolution>(resolutionNodes.AsNodes().Select(n => SerializableResolution.FromString(n.InnerText)).Where(v => v != null).Select(v => v.Value).ToList()));
			}

			//BitsPerPixel (ScannerBitDepth)
			var bitDepthNodes = GetAllowedValues(input, "ScannerBitDepth");
			// Bit depths are parsed as integers. Unparseable entries are dropped, and an existing
			// token is replaced.
			AddIntegerAvailableValuesToResult(bitDepthNodes, Tokens.BitsPerPixel, ref result);

			//Darkness
			var darknessNodes = GetAllowedValues(input, "Darkness", true);
			// First pass for Darkness writes the discrete allowed values. The range pass further
			// down replaces them when the input also carries a min and max.
			AddIntegerAvailableValuesToResult(darknessNodes, Tokens.Darkness, ref result);

			//Contrast (ContrastManualValue)
			var contrastMinMaxNode = GetRangeMinMaxNode(input, "Contrast");
			AddRangeMinMaxToResult(contrastMinMaxNode, Tokens.ContrastManualValue, ref result);

			//Saturation
			var saturationMinMaxNode = GetRangeMinMaxNode(input, "Saturation");
			AddRangeMinMaxToResult(saturationMinMaxNode, Tokens.Saturation, ref result);

			//Sharpness
			var sharpnessMinMaxNode = GetRangeMinMaxNode(input, "Sharpness");
			AddRangeMinMaxToResult(sharpnessMinMaxNode, Tokens.Sharpness, ref result);

			//Darkness (additional parsing to get ranges details)
			var darknessMinMaxNode = GetRangeMinMaxNode(input, "Darkness");
			AddRangeMinMaxToResult(darknessMinMaxNode, Tokens.Darkness, ref result);

			//OriginalSubType / DocumentImageMode
			var originalTypeSupportedNode = input.SelectSingleNode($"{EIPJOBCAP}:OriginalTypeSupported", NS);
			if (originalTypeSupportedNode != null)
			{
				var originalSubType = GetAllowedValues(originalTypeSupportedNode, "OriginalSubType");
				AddEnumAvailableValuesToResult<OriginalSubType>(originalSubType, Tokens.OriginalSubType, ref result);

				var documentImageMode = GetAllowedValues(originalTypeSupportedNode, "DocumentImageMode");
				AddEnumAvailableValuesToResult<DocumentImageMode>(documentImageMode, Tokens.DocumentImageMode, ref result);
			}

			//EdgeErase
			var edgeEraseCapabilitiesNode = input.SelectSingleNode($"{EIPJOBCAP}:EdgeEraseCapabilities", NS);
			if (edgeEraseCapabilitiesNode != null)
			{
				var edgeEraseUnits = GetAllowedValues(edgeEraseCapabilitiesNode, "EdgeEraseUnits", true);
				AddEnumAvailableValuesToResult<SideEdgeEraseUnits>(edgeEraseUnits, Tokens.SideEdgeEraseUnits, ref result);

				var afterFirstSelectNode = edgeEraseCapabilitiesNode.SelectSingleNode($"{EIPJOBCAP}:ManualValueCapabilities", NS);
				var documentImageModeSupported = afterFirstSelectNode?.SelectSingleNode($"{EIPJOBCAP}:EdgeEraseValuesSupported", NS);

				if (documentImageModeSupported != null)
				{
					var minimumNode = documentImageModeSupported.SelectSingleNode($"{EIPJOBCAP}:MinimumAllowedValue", NS);
					var maximumNode = documentImageModeSupported.SelectSingleNode($"{EIPJOBCAP}:MaximumAllowedValue", NS);

					if (minimumNode != null && maximumNode != null)
					{
						var minimumTop = minimumNode.SelectSingleNode($"{EIPJOBCAP}:Top", NS)?.InnerText;
						var minimumBottom = minimumNode.SelectSingleNode($"{EIPJOBCAP}:Bottom", NS)?.InnerText;
						var minimumLeft = minimumNode.SelectSingleNode($"{EIPJOBCAP}:Left", NS)?.InnerText;
						var minimumRight = minimumNode.SelectSingleNode($"{EIPJOBCAP}:Right", NS)?.InnerText;

						var maximumTop = maximumNode.SelectSingleNode($"{EIPJOBCAP}:Top", NS)?.InnerText;
						var maximumBottom = maximumNode.SelectSingleNode($"{EIPJOBCAP}:Bottom", NS)?.InnerText;
						var maximumLeft = maximumNode.SelectSingleNode($"{EIPJOBCAP}:Left", NS)?.InnerText;
						var maximumRight = maximumNode.SelectSingleNode($"{EIPJOBCAP}:Right", NS)?.InnerText;

						// Each side is added independently and only when both its minimum and
						// maximum parse as integers; a side with one bound missing is left out.
						if (int.TryParse(minimumTop, out int minTop) && int.TryParse(maximumTop, out int maxTop))
							AddRangeToResult(Tokens.EdgeEraseTop, minTop, maxTop, ref result);

						if (int.TryParse(minimumBottom, out int minBottom) && int.TryParse(maximumBottom, out int maxBottom))
							AddRangeToResult(Tokens.EdgeEraseBottom, minBottom, maxBottom, ref result);

						if (int.TryParse(minimumLeft, out int minLeft) && int.TryParse(maximumLeft, out int maxLeft))
							AddRangeToResult(Tokens.EdgeEraseLeft, minLeft, maxLeft, ref result);

						if (int.TryParse(minimumRight, out int minRight) && int.TryParse(maximumRight, out int maxRight))
							AddRangeToResult(Tokens.EdgeEraseRight, minRight, maxRight, ref result);
					}
				}
			}
		}

		/// <summary>
		/// Resolves "{property}[Capabilities]/{property}Supported/AllowedValue" under eipjobcap.
		/// Example: ("Sides", true) selects SidesCapabilities/SidesSupported/AllowedValue. Any
		/// missing step yields null, which the Add helpers treat as nothing to add.
		/// </summary>
		private static XmlNodeList GetAllowedValues(XmlNode node, string property, bool firstNodeSuffixedWithCapabilities = false)
		{
			var afterFirstSelectNode = node.SelectSingleNode($"{EIPJOBCAP}:{property}{(firstNodeSuffixedWithCapabilities ? "Capabilities" : "")}", NS);
			var targetNode = afterFirstSelectNode?.SelectSingleNode($"{EIPJOBCAP}:{property}Supported", NS);
			return targetNode?.SelectNodes($"{EIPJOBCAP}:AllowedValue", NS);
		}

		/// <summary>
		/// Example: "Contrast" selects ContrastSupported/ContrastValueSupported. It returns null
		/// when input or either level is missing.
		/// </summary>
		private static XmlNode GetRangeMinMaxNode(XmlNode input, string property)
		{
			var targetNode = input?.SelectSingleNode($"{EIPJOBCAP}:{property}Supported", NS);
			return targetNode?.SelectSingleNode($"{EIPJOBCAP}:{property}ValueSupported", NS);
		}

		/// <summary>
		/// Adds a range only when both MinimumAllowedValue and MaximumAllowedValue parse as int;
		/// otherwise the result is left unchanged.
		/// </summary>
		private static void AddRangeMinMaxToResult(XmlNode minMaxNode, string token, ref Dictionary<string, ScanSettingValues> result)
		{
			if (minMaxNode == null) return;

			var minimum = minMaxNode.SelectSingleNode($"{EIPJOBCAP}:MinimumAllowedValue", NS)?.InnerText;
			var maximum = minMaxNode.SelectSingleNode($"{EIPJOBCAP}:MaximumAllowedValue", NS)?.InnerText;

			if (int.TryParse(minimum, out int min) && int.TryParse(maximum, out int max))
				AddRangeToResult(token, min, max, ref result);
		}

		/// <summary>
		/// Converts each allowed value's text to T and drops names that do not convert. An existing
		/// token is replaced. If every value is dropped, the token still gets a set built from an
		/// empty list.
		/// </summary>
		private static void AddEnumAvailableValuesToResult<T>(XmlNodeList availableValues, string token, ref Dictionary<string, ScanSettingValues> result) where T : struct, Enum
		{
			if (availableValues == null || availableValues.Count == 0) return;

			if (result.ContainsKey(token))
				result[token] = ScanSettingValues.FromValues<T>(availableValues.AsNodes().Select(n => StringConverters.ToEnum<T>(n.InnerText)).Where(v => v != null).Select(v => v.Value).ToList());
			else
				result.Add(token, ScanSettingValues.FromValues<T>(availableValues.AsNodes().Select(n => StringConverters.ToEnum<T>(n.InnerText)).Where(v => v != null).Select(v => v.Value).ToList()));
		}

		/// <summary>
		/// Integer counterpart of the enum helper, with the same drop-and-replace rules.
		/// </summary>
		private static void AddIntegerAvailableValuesToResult(XmlNodeList availableValues, string token, ref Dictionary<string, ScanSettingValues> result)
		{
			if (availableValues == null || availableValues.Count == 0) return;

			if (result.ContainsKey(token))
				result[token] = ScanSettingValues.FromValues(availableValues.AsNodes().Select(n => StringConverters.ToInt32(n.InnerText)).Where(v => v != null).Select(v => v.Value).ToList());
			else
				result.Add(token, ScanSettingValues.FromValues(availableValues.AsNodes().Select(n => StringConverters.ToInt32(n.InnerText)).Where(v => v != null).Select(v => v.Value).ToList()));
		}

		/// <summary>
		/// Always replaces an existing entry, so the last range written for a token wins.
		/// </summary>
		private static void AddRangeToResult(string token, int min, int max, ref Dictionary<string, ScanSettingValues> result)
		{
			if (result.ContainsKey(token))
				result[token] = ScanSettingValues.FromRange(min, max);
			else
				result.Add(token, ScanSettingValues.FromRange(min, max));
		}


		/// <summary>
		/// Scans the MediaSizeCol entries under MinMediaSize and MaxMediaSize. ShortEdgeFirst
		/// entries fill the plain X and Y bounds, and LongEdgeFirst entries fill the landscape
		/// bounds. Several entries with the same orientation overwrite each other, so the last one
		/// counts. Other orientations are only logged, and anything not found stays null.
		/// </summary>
		private static (int? PollXDimMin, int? PollXDimMax, int? PollYDimMin, int? PollYDimMax, int? PollXDimLandscapeMin, int? PollXDimLandscapeMax, int? PollYDimLandscapeMin, int? PollYDimLandscapeMax) GetAllowedDimensions(XmlNode inputNode)
		{
			int? pollXDimMin = null;
			int? pollXDimMax = null;
			int? pollYDimMin = null;
			int? pollYDimMax = null;
			int? pollXDimLandscapeMin = null;
			int? pollXDimLandscapeMax = null;
			int? pollYDimLandscapeMin = null;
			int? pollYDimLandscapeMax = null;
			var scannerMediaSizeNode = inputNode.SelectSingleNode($"{EIPJOBCAP}:ScannerMediaSize", NS);
			if (scannerMediaSizeNode != null)
			{
				var minMediaSizeNode = scannerMediaSizeNode.SelectSingleNode($"{EIPJOBCAP}:MinMediaSize", NS);
				var mediaSizeCols = minMediaSizeNode?.SelectNodes($"{EIPJOBCAP}:MediaSizeCol", NS);
				if (mediaSizeCols != null)
				{
					foreach (var mediaSizeCol in mediaSizeCols.AsNodes())
					{
						(int? XDimension, int? YDimension, string orientation) = GetDimensionsAndOrientation(mediaSizeCol);

						switch (orientation)
						{
							case "ShortEdgeFirst":
								pollXDimMin = XDimension;
								pollYDimMin = YDimension;
								break;
							case "LongEdgeFirst":
								pollXDimLandscapeMin = XDimension;
								pollYDimLandscapeMin = YDimension;
								break;
							default:
								if (Sioux.IsWarning) Sioux.Warning($"Unexpect orientation. Expected 'ShortEdgeFirst' or 'LongEdgeFirst' but got: '{orientation}'");
								break;
						}
					}
				}

				var maxMediaSizeNode = scannerMediaSizeNode.SelectSingleNode($"{EIPJOBCAP}:MaxMediaSize", NS);
				var maxMediaSizeCols = maxMediaSizeNode?.SelectNodes($"{EIPJOBCAP}:MediaSizeCol", NS);
				if (maxMediaSizeCols != null)
				{
					foreach (var mediaSizeCol in maxMediaSizeCols.AsNodes())
					{
						(int? XDimension, int? YDimension, string orientation) = GetDimensionsAndOrientation(mediaSizeCol);

						switch (orientation)
						{
							case "ShortEdgeFirst":
								pollXDimMax = XDimension;
								pollYDimMax = YDimension;
								break;
							case "LongEdgeFirst":
								pollXDimLandscapeMax = XDimension;
								pollYDimLandscapeMax = YDimension;
								break;
							default:
								if (Sioux.IsWarning) Sioux.Warning($"Unexpect orientation. Expected 'ShortEdgeFirst' or 'LongEdgeFirst' but got: '{orientation}'");
								break;
						}
					}
				}
			}

			return (PollXDimMin: pollXDimMin, PollXDimMax: pollXDimMax, PollYDimMin: pollYDimMin, PollYDimMax: pollYDimMax, PollXDimLandscapeMin: pollXDimLandscapeMin, PollXDimLandscapeMax: pollXDimLandscapeMax, PollYDimLandscapeMin: pollYDimLandscapeMin, PollYDimLandscapeMax: pollYDimLandscapeMax);
		}

		/// <summary>
		/// Reads FeedOrientation and the eipjobmodel X and Y dimensions of one media-size entry.
		/// Both parses share one try block, so a bad Y after a good X keeps X. Example: X "2100"
		/// and Y "abc" give (2100, null, orientation). A bad X stops before Y, leaving both null.
		/// </summary>
		private static (int? XDimension, int? YDimension, string orientation) GetDimensionsAndOrientation(XmlNode mediaSizeCol)
		{
			int? xDimension = null;
			int? yDimension = null;
			var orientationNode = mediaSizeCol.SelectSingleNode($"{EIPJOBCAP}:FeedOrientation", NS);
			var orientation = orientationNode != null ? orientationNode.InnerText : null;

			var dimensionsNode = mediaSizeCol.SelectSingleNode($"{EIPJOBCAP}:MediaSize", NS);
			var xDimensionNode = dimensionsNode?.SelectSingleNode($"{EIPJOBMODEL}:XDimension", NS);
			var yDimensionNode = dimensionsNode?.SelectSingleNode($"{EIPJOBMODEL}:YDimension", NS);
			try
			{
				if (xDimensionNode != null) xDimension = int.Parse(xDimensionNode.InnerText);
				if (yDimensionNode != null) yDimension = int.Parse(yDimensionNode.InnerText);
			}
			catch
			{
				if (Sioux.IsWarning) Sioux.Warning($"Unexpected Dimension node inner text. Expected (number, number), but got:(X,Y) = ('{xDimensionNode?.InnerText}', '{yDimensionNode?.InnerText}')");
			}


			return (XDimension: xDimension, YDimension: yDimension, orientation: orientation);
		}

		/// <summary>
		/// Cached lazily like the other interface versions, and reset by Refresh. A null result is
		/// queried again next time.
		/// </summary>
		public async Task<Version> GetScanServiceV2Version(CancellationToken ct)
		{
			if (m_scanServiceV2Version == default)
			{
				m_scanServiceV2Version = await GetInterfaceVersionAsync(m_soapScanServiceV2, XrxScanServiceV2, ct);
			}
			return m_scanServiceV2Version;
		}

		//http://www.xerox.com/webservices/scanservice/2/InitiateScanWithTicketRequest
		public Task<DspSoapMessage> InitiateScanJobAsync(ScanJobTicket jobTicket, string token, int? externalProcessTimeout, CancellationToken ct)
		{
			// Serializes the ticket under the root name ScanJobTicket and writes it unindented as
			// one field of the request. The raw reply, or null when SendRequest caught an
			// exception, is handed to the caller, who must check failure and fault flags itself.
			var builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			builder.BeginElementWithAttribute("InitiateScanWithTicketRequest", "xmlns", XrxScanServiceV2);

			string ticket = jobTicket.Serialize("ScanJobTicket");

			//Do not indent the ScanJobTicketXmlDocument node. The device doesn't seem to like it
			builder.WriteField("ScanJobTicketXmlDocument", ticket, 1);

			builder.Write("<Token>muchsecuresuchwow</Token>");
			builder.WriteFieldMaybe("ExternalProcessTimeout", externalProcessTimeout, 1);

			builder.EndElement("InitiateScanWithTicketRequest");

			var msgBuilder = SoapMessageBuilder.Create(builder.ToString());

			return SendRequest(m_soapScanServiceV2, msgBuilder, "InitiateScanWithTicketRequest", ct);
		}

		// Scan with user template
		// http://www.xerox.com/webservices/scanservice/2/InitiateScanWithTemplateRequest
		[Obsolete("This service exists, but we don't plan to use it. This method is a draft and will need proper implementation if needed.")]
		public async Task<XmlNode> InitiateScanWithTemplateAsync(string scanTemplateId, bool isFromTemplatePool, CancellationToken ct)
		{
			// Sends a template scan request built with CrystalXmlBuilder. It parses the document
			// carried as text in the reply's first child, returning null on failure, a 503, empty
			// text or unparseable XML.
			var stb = new StringBuilder("<InitiateScanWithTemplateRequest xmlns=\"http://www.xerox.com/webservices/scanservice/2\" >");

			stb.Append("<ScanTemplateID>" + scanTemplateId + "</ScanTemplateId>");
			stb.Append($"<IsFromTemplatePool>{isFromTemplatePool}</IsFromTemplatePool>");
			stb.Append("</InitiateScanWithTemplateRequest>");

			var builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			builder.BeginElementWithAttribute("InitiateScanWithTemplateRequest", "xmlns", XrxScanServiceV2);
			builder.WriteField("ScanTemplateID", scanTemplateId, 1);
			builder.WriteField("IsFromTemplatePool", isFromTemplatePool, 1);
			builder.EndElement("InitiateScanWithTemplateRequest");

			var msgBuilder = SoapMessageBuilder.Create(builder.ToString());

			var msg = await SendRequest(m_soapScanServiceV2, msgBuilder, "InitiateScanWithTemplateRequest", ct);
			if (msg == null || msg.HasFailed || msg.Code == 503) return null;

			var node = msg.MethodNode?.FirstChild.InnerText;
			if (string.IsNullOrEmpty(node)) return null;

			ct.ThrowIfCancellationRequested();

			var xmlInfos = new XmlDocument();
			try
			{
				xmlInfos.LoadXml(node);
				return xmlInfos.DocumentElement;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error while initiating scan job with template for EIP Device '" + m_queue + "' at " + m_host + ": " + node + " (" + e.Message + ")");
				return null;
			}
		}

		//http://www.xerox.com/webservices/scanservice/2/ExternalProcessStatus
		public async Task<XmlElement> ExternalProcessStatusAsync(string token, string jobId, string externalProcessState, string externalProcessStateReason, CancellationToken ct)
		{
			// Reports the outcome of external processing for a job. The token, job id and state
			// must be non-empty, while the reason is optional. The indent arguments 1 and 2 follow
			// the nesting of the ExternalProcessState wrapper around its inner fields.
			Contract.NotNullOrEmpty(token, nameof(token));
			Contract.NotNullOrEmpty(jobId, nameof(jobId));
			Contract.NotNullOrEmpty(externalProcessState, nameof(externalProcessState));

			var builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			builder.BeginElementWithAttribute("ExternalProcessStatusRequest", "xmlns", XrxScanServiceV2);
			builder.WriteField("JobId", jobId, 1);
			builder.WriteField("Token", token, 1);

			builder.WriteElement("ExternalProcessState", 1);
			builder.WriteField("ExternalProcessState", externalProcessState, 2);
			//Optional: 'See
			//Doc - Xerox External Scanning v2.4 April 16, 2019
			//Page 21 http://www.xerox.com/webservices/scanservice/2/ExternalProcessStatus'
			builder.WriteFieldMaybe("ExternalProcessStateReason", externalProcessStateReason, 2);
			builder.EndElement("ExternalProcessState", 1);

			builder.EndElement("ExternalProcessStatusRequest");
			var msgBuilder = SoapMessageBuilder.Create(builder.ToString());

			var msg = await SendRequest(m_soapScanServiceV2, msgBuilder, "ExternalProcessStatusRequest", ct);
			// A 503 status is treated like a failure even when the reply is not flagged failed.
			if (msg == null || msg.HasFailed || msg.Code == 503)
			{
				if (Sioux.IsError) Sioux.Error($"Error while setting external process status for EIP Device '{m_queue}' at {m_host}: Error code: '{msg?.Code}'");
				return null;
			}

			var node = msg.MethodNode?.FirstChild.InnerText;
			if (string.IsNullOrEmpty(node)) return null;

			ct.ThrowIfCancellationRequested();

			var xmlInfos = new XmlDocument();
			try
			{
				xmlInfos.LoadXml(node);
				return xmlInfos.DocumentElement;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error while setting external process status for EIP Device '" + m_queue + "' at " + m_host + ": " + node + " (" + e.Message + ")");
				return null;
			}
		}

		//http://www.xerox.com/webservices/scanservice/2/GetImageFileRequest.
		public async Task<(byte[] ImageContent, string Status, string Format, string Extension)> GetImageFileAsync(string jobId, string token, CancellationToken ct)
		{
			// Downloads a scanned image. A SOAP fault returns only its subcode as Status. On
			// success, Format is the image name and Extension its extension, for example
			// "scan.pdf" gives ".pdf". ImageContent is null unless the reply is multipart.
			Contract.NotNullOrEmpty(jobId, nameof(jobId));

			var builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			builder.BeginElementWithAttribute("GetImageFileRequest", "xmlns", XrxScanServiceV2);
			builder.WriteField("JobID", jobId, 1);

			builder.EndElement("GetImageFileRequest");
			var msgBuilder = SoapMessageBuilder.Create(builder.ToString());

			var msg = await SendRequest(m_soapScanServiceV2, msgBuilder, "ExternalProcessStatusRequest", ct);
			if (msg == null || msg.HasFailed || msg.Code == 503) return (null, null, null, null);

			// Attention : If status is not "ok", we receive an error as follows
			//InnerXml={<faultstring xmlns="http://schemas.xmlsoap.org/soap/envelope/">Image Not Available</faultstring>}

			if (msg.IsSoapFault)
			{
				return (null, msg.ResultFault.Subcode, null, null);
			}

			// Method is a dynamic view of the reply body, so member names like Image and
			// ImageFileStatus are resolved at run time against the XML.
			var method = msg.Method;
			string name = method.Image.Name;
			string status = method.ImageFileStatus;
			if (string.IsNullOrEmpty(name))
				return (null, null, null, null);

			string href = method.Image.Bytes.Include._href;
			string contentId = "File";
			// The content reference is split on colons. Example: "cid:part1" gives "part1", and a
			// value without a colon is used whole. Two or more colons keep the default "File" and
			// log a warning.
			var hrefParts = href.Split(':');
			switch (hrefParts.Length)
			{
				case 1:
					contentId = hrefParts[0];
					break;
				case 2:
					contentId = hrefParts[1];
					break;
				default:
					if (Sioux.IsWarning) Sioux.Warning("Could not find file content Id in Soap response to GetImageFileRequest.");
					break;
			}
			ct.ThrowIfCancellationRequested();

			byte[] data = null;
			if (msg.IsMultipart)
			{
				// Multipart section ids are looked up with angle brackets around the content id,
				// for example "<part1>".
				data = msg.MultipartMessage.GetSectionBody($"<{contentId}>");
			}

			return (ImageContent: data, Status: status, Format: name, Extension: Path.GetExtension(name));
		}

		/// <summary>
		/// Cached lazily but, unlike the other versions, not cleared by Refresh.
		/// </summary>
		public async Task<Version> GetJobManagementVersion(CancellationToken ct)
		{
			if (m_jobManagementVersion == default)
			{
				m_jobManagementVersion = await GetInterfaceVersionAsync(m_soapJobManagement, XrxJobManagementService, ct);
			}
			return m_jobManagementVersion;
		}

		//Return the list of active jobs
		//http://xml.namespaces.xerox.com/enterprise/JobManagement/1/ListActiveJobQueue
		public async Task<List<EipJob>> ListActiveJobs(CancellationToken ct)
		{
			// Lists active jobs, sending the admin login and password as plain body fields.
			// Returns null when no reply arrives or the reply is not multipart. The job list is
			// taken from section 1 of the multipart reply.
			var builder = new SoapMessageBuilder();
			var body = builder.Body;

			body.OpenElement("ListActiveJobQueueSecureRequest")
				.WriteAttribute("xmlns", XrxJobManagementService)
				.EndAttributes()
				.BeginElement("UserAuthCredentials")
				.WriteField("Username", AdminLogin)
				.WriteField("Password", AdminPassword)
				.EndElement("UserAuthCredentials")
				.EndElement("ListActiveJobQueueSecureRequest");

			var msg = await SendRequest(m_soapJobManagement, builder, "ListActiveJobQueueSecureRequest", ct);

			if (msg == null || !msg.IsMultipart) return null;

			//Xerox is not always strict using xml
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("job", @"http://schemas.xerox.com/enterprise/eipjobmodel/1");
			var xml = new XmlDocument();
			try
			{
				// A parse failure is only logged; xml stays an empty document, so the query below
				// finds nothing and an empty list is returned instead of null.
				xml.LoadXml(msg.MultipartMessage.GetSectionText(1));
			}
			catch (Exception e1)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{m_queue}] could not list active jobs, error while parsing jobs, {e1.Message}");
			}
			var list = xml.SelectNodes("job:JobQueue/job:JobInfo", ns);

			var jobs = new List<EipJob>();

			if (list != null)
			{
				foreach (XmlNode vnode in list)
				{
					if (vnode == null) continue;

					// JobState.Pending is passed as fallback for the state and the local current
					// time for the creation date, so missing tags still produce a job.
					var vjob = new EipJob
					{
						JobId = vnode.GetTag("JobId"),
						ClientId = vnode.GetTag("ClientId"),
						JobName = vnode.GetTag("JobName"),
						JobType = vnode.GetTag("JobType"),
						State = vnode.GetTagEnum("JobState", JobState.Pending),
						UserName = vnode.GetTag("JobOriginatingUserName"),
						StateReason = vnode.GetTag("JobStateReasons"),
						CreationDate = vnode.GetTagDate("DateTimeAtCreation", DateTime.Now),
					};

					jobs.Add(vjob);
				}
			}

			return jobs;
		}

		// Cancel scan job
		//http://xml.namespaces.xerox.com/enterprise/JobManagement/1/CancelJob
		public Task<bool> CancelScanJobAsync(string jobId, CancellationToken ct)
		{
			// Fixes the job type to WorkflowScanning; see CancelJobAsync.
			return CancelJobAsync(jobId, "WorkflowScanning", ct);
		}

		//http://xml.namespaces.xerox.com/enterprise/JobManagement/1/CancelJob
		public async Task<bool> CancelJobAsync(string jobId, string jobType, CancellationToken ct)
		{
			// Cancels a job by id and type with body credentials. It returns true whenever a reply
			// arrives that is not a SOAP fault; HasFailed is not consulted here.
			var builder = new SoapMessageBuilder();
			var body = builder.Body;

			body.OpenElement("CancelJobSecureRequest")
				.WriteAttribute("xmlns", XrxJobManagementService)
				.EndAttributes()
				.BeginElement("JobData")
				.WriteField("JobIdentifierType", "JobId")
				.WriteField("JobIdentifierString", jobId)
				.EndElement("JobData")
				.WriteField("JobType", jobType)
				.BeginElement("UserAuthCredentials")
				.WriteField("Username", AdminLogin)
				.WriteField("Password", AdminPassword)
				.EndElement("UserAuthCredentials")
				.EndElement("CancelJobSecureRequest");

			var msg = await SendRequest(m_soapJobManagement, builder, "CancelJobSecureRequest", ct);
			return msg != null && !msg.IsSoapFault;
		}

		public async Task<XmlNode> GetJobDetails(string jobId, CancellationToken ct)
		{
			// The job id is concatenated as is, and the job type is fixed to WorkflowScanning. The
			// reply's first child carries the details document as text, which is parsed and
			// returned. A missing reply, failure, 503, empty text or a parse error all give null.
			var message = new StringBuilder("<GetJobDetailsSecureRequest xmlns=\"http://xml.namespaces.xerox.com/enterprise/JobManagement/1\">");

			message.Append("<JobData>");
			message.Append("<JobIdentifierType>JobId</JobIdentifierType>");
			message.Append("<JobIdentifierString>" + jobId + "</JobIdentifierString>");
			message.Append("</JobData>");
			message.Append("<JobType>WorkflowScanning</JobType>");

			// Credentials are interpolated directly into the XML text, without the field helpers
			// used by the other job-management requests.
			message.Append($"<UserAuthCredentials><Username>{AdminLogin}</Username><Password>{AdminPassword}</Password></UserAuthCredentials>");
			message.Append("</GetJobDetailsSecureRequest>");

			var builder = Renvolia.Web.Soap.SoapMessageBuilder.Create(message.ToString());
			var msg = await SendRequest(m_soapJobManagement, builder, "GetJobDetailsRequest", ct);
			if (msg == null || msg.HasFailed || msg.Code == 503) return null;

			var node = msg?.MethodNode?.FirstChild?.InnerText;
			if (string.IsNullOrEmpty(node)) return null;

			ct.ThrowIfCancellationRequested();

			var xmlInfos = new XmlDocument();
			try
			{
				xmlInfos.LoadXml(node);
				return xmlInfos.DocumentElement;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error while initiating scan job with template for EIP Device '" + m_queue + "' at " + m_host + ": " + node + " (" + e.Message + ")");
				return null;
			}
		}

		/// <summary>
		/// Numeric values run 0 to 8. Value 0 is a local marker that GetJobStatus returns when the
		/// details request yields nothing; the device states start at 1.
		/// </summary>
		public enum JobState
		{
			JobDetailsServiceFailed = 0,			// Informal		(Add an arbitrary extra enum)
			Pending,								// 1 – the job is waiting to be processed
			PendingHeld,							// 2 - a pending (pre-processing) or queued job is on hold by the administrator
			Processing,								// 3 – the job is being processed (may or may not have a direct influence in ListActiveJobQueue)
			Paused,									// 4 – from a processing state by injecting PJL commands
			ProcessingStopped,						// 5 – from a processing state due to hardware condition (Tray empty, cover open, paper jam, etc.)
			Canceled,								// 6 – on user demand before processing (any query to the SMart eSolution Client for a canceled job returns its state as canceled when the SOAP exception is reported).
			Aborted,								// 7 – generally by error but prior to completion
			Completed								// 8 – normal completion after processing
		}

		// Status : pending, pendingheld, processing, paused, processingstopped, canceled, aborted, completed
		public async Task<(JobState? JobState, string JobStateReasons)> GetJobStatus(string jobId, CancellationToken ct)
		{
			// Null details map to (JobDetailsServiceFailed, "None"). Otherwise the JobState text
			// is converted through StringConverters.ToEnum, which gives null for unknown names,
			// and JobStateReasons is read through the dynamic XML view.
			var xmlDetails = await GetJobDetails(jobId, ct);
			if (xmlDetails == null) return (JobState: JobState.JobDetailsServiceFailed, JobStateReasons: "None");

			dynamic xmlDetailsDynamic = xmlDetails.ToDynamic();
			return (StringConverters.ToEnum<JobState>(xmlDetailsDynamic.JobState?.ToString()), xmlDetailsDynamic.JobStateReasons.ToString());
		}


		/// <summary>
		/// Plain data holder filled by ListActiveJobs, one per JobInfo node.
		/// </summary>
		public class EipJob
		{
			public string JobId { get; set; }
			public string ClientId { get; set; }
			public string JobName { get; set; }
			public string JobType { get; set; }
			public JobState State { get; set; }
			public string UserName { get; set; }
			public string StateReason { get; set; }
			public DateTime CreationDate { get; set; }
		}

		/// <summary>
		/// Name and checksum pair for one registered service. The checksum is what the update and
		/// delete requests must echo back.
		/// </summary>
		[DebuggerDisplay("Name={Name}, Checksum={Checksum}")]
		public sealed class RegistrationItem
		{
			public string Name;
			public int Checksum;

			public RegistrationItem(string name, int checksum)
			{
				Name = name;
				Checksum = checksum;
			}

			/// <summary>
			/// Reads lowercase reg:name and reg:checksum through the shared NS. A null node gives a
			/// null name and checksum 0.
			/// </summary>
			public RegistrationItem([AllowNull] XmlNode node)
			{
				if (node == null)
				{
					Name = null;
					Checksum = 0;
					return;
				}
				Name = node.GetTag(NS, "reg:name");
				Checksum = node.GetTagInt(NS, "reg:checksum");
			}

			public override string ToString()
			{
				return Name + ":" + Checksum;
			}

			/// <summary>
			/// Combines the name's hash with the checksum by XOR.
			/// </summary>
			public override int GetHashCode()
			{
				return Name.GetHashCode() ^ Checksum;
			}
		}

		/// <summary>
		/// Full description of a custom service registration, loaded from a device entry or
		/// serialized for put and update requests. Checksum is set by GetRegistrationAsync, not by
		/// the XML loader.
		/// </summary>
		[DebuggerDisplay("Name={Name}, Description={Description}, VendorName={VendorName}, Url={Url}")]
		public sealed class CustomServiceInfo
		{
			public string Name;
			public int Checksum;
			public string Description;
			public string VendorName;
			public string Url;
			public string DescriptionUrl;
			public string SmallIconUrl;
			public string LargeIconUrl;
			public string ToolsIconUrl;
			public bool IsNative = false;
			public bool IsDisabled = false;

			/// <summary>
			/// Requires an element whose local name is "entry" and reads capitalized reg: child
			/// tags, unlike RegistrationItem's lowercase ones. IsDisabled and IsNative default to
			/// false when absent or unparseable.
			/// </summary>
			public void LoadFromXml(XmlNode result)
			{
				Contract.NotNull(result, nameof(result));

				if (result.LocalName != "entry") throw new ArgumentException("Unexpected '" + result.Name + "' node ('entry' expected). Check that the service version is compatible", nameof(result));


				var ns = NS;
				this.Name = result.GetTag(ns, "reg:Name");
				this.Description = result.GetTag(ns, "reg:Description");
				this.VendorName = result.GetTag(ns, "reg:VendorName");
				this.SmallIconUrl = result.GetTag(ns, "reg:SmallIconUrl");
				this.LargeIconUrl = result.GetTag(ns, "reg:LargeIconUrl");
				this.ToolsIconUrl = result.GetTag(ns, "reg:ToolsIconUrl");
				this.Url = result.GetTag(ns, "reg:Url");
				this.DescriptionUrl = result.GetTag(ns, "reg:DescriptionUrl");
				this.IsDisabled = StringConverters.ToBoolean(result.GetTag(ns, "reg:IsDisabled"), false);
				this.IsNative = StringConverters.ToBoolean(result.GetTag(ns, "reg:IsNative"), false);
			}

			/// <summary>
			/// Writes the entry in a fixed element order with text values XML-encoded and booleans
			/// in lowercase. Every service is declared as providing xeSERVICE with MustProvide
			/// true. The cached builder is always released through GetStringAndRelease.
			/// </summary>
			public string SerializeToXml()
			{
				var sb = Text.StringBuilderCache.Acquire(256);

				sb.Append($"<entry xmlns=\"{XrxOfficeCuiRegistration}\">");

				sb.Append("<Name>").AppendXmlEncoded(this.Name).Append("</Name>");
				sb.Append("<Description>").AppendXmlEncoded(this.Description).Append("</Description>");
				sb.Append("<VendorName>").AppendXmlEncoded(this.VendorName).Append("</VendorName>");

				//in registration request, IsNative must come before icons
				sb.Append("<IsNative>").Append(this.IsNative ? "true" : "false").Append("</IsNative>");

				sb.Append("<SmallIconUrl>").AppendXmlEncoded(this.SmallIconUrl).Append("</SmallIconUrl>");
				sb.Append("<LargeIconUrl>").AppendXmlEncoded(this.LargeIconUrl).Append("</LargeIconUrl>");
				sb.Append("<ToolsIconUrl>").AppendXmlEncoded(this.ToolsIconUrl).Append("</ToolsIconUrl>");

				sb.Append("<Url>").AppendXmlEncoded(this.Url).Append("</Url>");
				sb.Append("<DescriptionUrl>").AppendXmlEncoded(this.DescriptionUrl).Append("</DescriptionUrl>");
				sb.Append("<IsDisabled>").Append(this.IsDisabled ? "true" : "false").Append("</IsDisabled>");
				sb.Append("<Provides>");//don't allow indent here... for some read Xerox reasons
				sb.Append("<Type>xeSERVICE</Type>");
				sb.Append("<MustProvide>true</MustProvide>");
				sb.Append("</Provides>");
				sb.Append("</entry>");

				return Text.StringBuilderCache.GetStringAndRelease(sb);
			}

			/// <summary>
			/// Produces a standalone registration document in a different schema. URLs are grouped
			/// under Urls, and the lines end in CRLF with two-space indentation. IsNative,
			/// IsDisabled and Provides are not included.
			/// </summary>
			public string SerializeToXeroxRegClientXml()
			{
				var sb = Text.StringBuilderCache.Acquire(256);

				sb.Append("<?xml version=\"1.0\"?>\r\n");
				sb.Append($"<Eip_Reg xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"{XrxEipRegSchema}\">\r\n");
				sb.Append("  <ApplicationName>").AppendXmlEncoded(this.Name).Append("</ApplicationName>\r\n");
				sb.Append("  <Description>").AppendXmlEncoded(this.Description).Append("</Description>\r\n");
				sb.Append("  <VendorName>").AppendXmlEncoded(this.VendorName).Append("</VendorName>\r\n");

				sb.Append("  <Urls>\r\n");
				sb.Append("    <ApplicationUrl>").AppendXmlEncoded(this.Url).Append("</ApplicationUrl>\r\n");
				sb.Append("    <LargeIconUrl>").AppendXmlEncoded(this.LargeIconUrl).Append("</LargeIconUrl>\r\n");
				sb.Append("    <ToolsIconUrl>").AppendXmlEncoded(this.ToolsIconUrl).Append("</ToolsIconUrl>\r\n");
				sb.Append("    <SmallIconUrl>").AppendXmlEncoded(this.SmallIconUrl).Append("</SmallIconUrl>\r\n");
				sb.Append("    <DescriptionUrl>").AppendXmlEncoded(this.DescriptionUrl).Append("</DescriptionUrl>\r\n");
				sb.Append("  </Urls>\r\n");

				sb.Append("</Eip_Reg>");

				return Text.StringBuilderCache.GetStringAndRelease(sb);
			}
		}

		[AllowNull]
		private string m_host;
		private string m_queue;
		/// <summary>
		/// Created once in SetupEverything; it feeds both the header token and the plain body
		/// credentials.
		/// </summary>
		private SoapUserNameTokenDigest m_credentials;
		private WesLogger m_logger;
		/// <summary>
		/// Injected as the system clock in SetupEverything and read in SendRequest.
		/// </summary>
		private IClock m_clock;

		#region XeroxRegistration

		private string m_regUrl;
		private DspSoapClient m_soapRegClient;
		/// <summary>
		/// Null means unknown, so GetRegistrationVersionAsync queries the device again.
		/// </summary>
		private Version m_registrationInterfaceVersion;
		/// <summary>
		/// Cached by ListRegisteredServicesAsync and cleared by Refresh, DeleteCustomServiceAsync
		/// and CreateOrUpdateCustomServiceAsync.
		/// </summary>
		private RegistrationItem[] m_services;

		#endregion

		#region AccessConfig

		private DspSoapClient m_soapAuthClient;

		private Version m_accessConfigInterfaceVersion;
		private string m_accessConfigUrl;
		private DspSoapClient m_soapAccessConfigClient;

		#endregion

		#region Device Configuration

		private DspSoapClient m_soapDevCfgClient;
		/// <summary>
		/// Cached device-information document reused by GetDeviceConfigurationAsync until force is
		/// passed.
		/// </summary>
		private XmlDocument m_xmlInfos;

		#endregion

		#region Scan

		// http://www.xerox.com/webservices/scanservice/2
		private DspSoapClient m_soapScanServiceV2;
		private Version m_scanServiceV2Version;

		#endregion

		#region JobManagement

		private DspSoapClient m_soapJobManagement;
		private Version m_jobManagementVersion;

		#endregion

		/// <summary>
		/// Sends GetInterfaceVersionRequest in the given namespace. A failed reply or a 503 gives
		/// null. The numbers are read either from a Version child or directly from the method node.
		/// System.Version's three-argument constructor maps them to major, minor and build, so 1,
		/// 0, 4 becomes 1.0.4.
		/// </summary>
		private async Task<Version> GetInterfaceVersionAsync(DspSoapClient client, string interfaceNS, CancellationToken ct)
		{
			var builder = SoapMessageBuilder.Create("<GetInterfaceVersionRequest xmlns=\"" + interfaceNS + "\" />");
			var msg = await SendRequest(client, builder, "GetInterfaceVersionRequest", ct);
			if (msg == null || msg.HasFailed || msg.Code == 503) return null;


			// A missing Version element reads as the Null node, which only == null detects.
			var versionNode = msg.Method.Version == null ? msg.Method : msg.Method.Version;

			return new Version(versionNode.MajorVersion, versionNode.MinorVersion, versionNode.Revision);
		}

		/// <summary>
		/// Message filter for the registration and access-config clients. It writes the digest
		/// credential token into the SOAP header in the requested protocol form, defaulting to SOAP
		/// 1.1, and leaves the header untouched when no credentials exist.
		/// </summary>
		private SoapMessageBuilder AddHeadersToMessage(SoapMessageBuilder message, SoapProtocolVersion version = SoapProtocolVersion.Soap11)
		{
			if (m_credentials != null)
			{
				message.Header.Write(m_credentials.SerializeToXml(version));
			}
			return message;
		}

		/// <summary>
		/// Single path for every request. Any exception, including cancellation, is logged to both
		/// the sink and the WES logger and turned into a null reply, so callers treat null as
		/// failure and never see the exception.
		/// </summary>
		private async Task<DspSoapMessage> SendRequest(DspSoapClient soapClient, SoapMessageBuilder builder, string name, CancellationToken ct)
		{
			try
			{
				var start = m_clock.GetCurrentInstant();
				var msg = await soapClient.SendAsync(builder, ct);
				
				return msg;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error during " + name + " request to EIP Device '" + m_queue + "' at " + m_host, e);
				m_logger.Logger.Error("Request " + name + " failed", e);
				return null;
			}
		}

		/// <summary>
		/// Disposes each of the six clients. The null-conditional calls tolerate clients that were
		/// never created.
		/// </summary>
		public void Dispose()
		{
			m_soapRegClient?.Dispose();
			m_soapAuthClient?.Dispose();
			m_soapAccessConfigClient?.Dispose();
			m_soapDevCfgClient?.Dispose();
			m_soapScanServiceV2?.Dispose();
			m_soapJobManagement?.Dispose();
		}
	}
}
