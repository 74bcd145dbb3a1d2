using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Soap;
using Renvolia.Web.Soap.DspSoap;
using NodaTime;

namespace Renvolia.WES.Xerox.EIP.Configurators
{
	/// <summary>Class used to configure device</summary>
	[PublicAPI]
	[SuppressMessage("ReSharper", "AccessToDisposedClosure")]
	internal class XeroxEipSecurityConfigurator : Renvolia.Web.Mvc.Soap.SoapWebService
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(XeroxEipSecurityConfigurator));
		/// <summary>Namespace to build XML config files</summary>
		public const string XrxSecurityConfig = "http://xml.namespaces.xerox.com/enterprise/XConfig-Security/1";

		/// <summary>NameSpace for XmlNode</summary>
		internal static readonly XmlNamespaceManager NS = new XmlNamespaceManager(new NameTable());
	

		/// <summary>Whether or not to log exchanges</summary>
		private bool m_logging;
		/// <summary>Path to directory where logs are written</summary>
		private string m_logPath;

		static XeroxEipSecurityConfigurator()
		{
			// Registers the "ns" prefix for the security namespace once for the whole type, so
			// XPath lookups through NS can use "ns:".
			NS.AddNamespace("ns", XrxSecurityConfig);
		}

		/// <summary>Build an EIP Configurator</summary>
		/// <param name="context">Context from monitoring service</param>
		/// <param name="host">Device's host (IP or name)</param>
		/// <param name="queueId">Device's name</param>
		/// <param name="adminLogin">Admin login for the device</param>
		/// <param name="adminPassword">Admin password for the device</param>
		/// <param name="secure"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="port"></param>
		public XeroxEipSecurityConfigurator(WatchdocContext context, string host, string queueId, string adminLogin, string adminPassword, bool secure, SslProtocols secureProtocols, int port = 0)
		{
			// Without a queue id there is no per-device logger; the clients and SendRequest then
			// run with a null logger.
			m_clock = SystemClock.Instance;
			m_logger = !String.IsNullOrEmpty(queueId) ? new WesLogger(context, queueId, WesTraceLevel.All, null, m_clock) : null;
			this.DeviceHost = host;
			m_timeout = TimeSpan.FromSeconds(10);

			m_queueId = queueId;
			m_credentials = new SoapUserNameTokenDigest(adminLogin, adminPassword);

			var baseUrl = KTL.FormatHttpUrl(host, secure, port, "/");

			// The security service is called with SOAP 1.2. The header filter serializes the
			// credentials for the same version so the security header matches the envelope.
			m_securitySoapClient = new DspSoapClient(baseUrl, "/webservices/XConfig-Security", secureProtocols)
			{
				ProtocolVersion = SoapProtocolVersion.Soap12,
				IncludeWsaHeaders = true,
				ContentType = @"application/soap+xml",
				MessageFilter = (message) => AddHeadersToMessage(message, SoapProtocolVersion.Soap12)
			};
			m_securitySoapClient.WithLogging(m_logger, WesTraceLevel.API);

			// The UI client keeps its default protocol version, and its filter serializes the
			// credentials for the client's current protocol version.
			m_uiSoapClient = new DspSoapClient(baseUrl, "/webservices/XConfig-UI/01", secureProtocols)
			{
				IncludeWsaHeaders = true,
				MessageFilter = (message) => AddHeadersToMessage(message, m_uiSoapClient.ProtocolVersion)
			};
			m_uiSoapClient.WithLogging(m_logger, WesTraceLevel.API);


			return;
		}


		[SuppressMessage("ReSharper", "UseObjectOrCollectionInitializer")]
		private SoapMessageBuilder AddHeadersToMessage(SoapMessageBuilder message, SoapProtocolVersion version = SoapProtocolVersion.Soap11)
		{
			if (m_credentials != null)
			{
				// The credential header is written into every outgoing message through the
				// MessageFilter, so each request carries its own authentication.
				var header = m_credentials.SerializeToXml(version);
				message.Header.Write(header);
			}

			return message;
		}

		/// <summary>Create a certificate for the XIP server on a device</summary>
		/// <param name="countryCode">2-AN</param>
		/// <param name="daysOfValidity">Days of the validity of the certificate {2,4}</param>
		/// <param name="stateName">0-63AS</param>
		/// <param name="locationName">1-64AS, city for example.</param>
		/// <param name="organisationName">1-64AS</param>
		/// <param name="organisationUnit">1-64AS</param>
		/// <param name="emailAddress">7-256S</param>
		/// <param name="ct"></param>
		public async Task CreateSelfSignedCerificateAsync(string countryCode, int daysOfValidity, string stateName, string locationName, string organisationName, string organisationUnit, string emailAddress, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(countryCode, nameof(countryCode));

			// Only 2 to 9998 days are accepted; 1 and 9999 are rejected along with everything
			// outside that range.
			if (daysOfValidity <= 1 || daysOfValidity >= 9999)
			{
				throw new ArgumentException(nameof(daysOfValidity));
			}

			var v = new SoapMessageBuilder();

			v.Body.Write($"<ns:CreateSelfSignedCertificateRequest xmlns:ns=\"{XrxSecurityConfig}\">");
			v.Body.Write("<ns:CountryCode>").Write(SecurityElement.Escape(countryCode)).Write("</ns:CountryCode>");
			v.Body.Write("<ns:DaysOfValidity>").Write(daysOfValidity.ToString()).Write("</ns:DaysOfValidity>");
			v.Body.Write("<ns:StateName>").Write(SecurityElement.Escape(stateName)).Write("</ns:StateName>");
			v.Body.Write("<ns:LocationName>").Write(SecurityElement.Escape(locationName)).Write("</ns:LocationName>");
			v.Body.Write("<ns:OrganizationName>").Write(SecurityElement.Escape(organisationName)).Write("</ns:OrganizationName>");
			v.Body.Write("<ns:OrganizationUnit>").Write(SecurityElement.Escape(organisationUnit)).Write("</ns:OrganizationUnit>");
			v.Body.Write("<ns:EmailAddress>").Write(SecurityElement.Escape(emailAddress)).Write("</ns:EmailAddress></ns:CreateSelfSignedCertificateRequest>");

			var response = await m_securitySoapClient.SendAsync(v, ct).ConfigureAwait(false);


			// A transport failure is checked before a SOAP fault. The client's own exception is
			// rethrown so the caller sees the original error.
			if (response.HasFailed)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Request to create self-signed certificate on EIP Device '{m_queueId}' at {this.DeviceHost} has failed", response.Error);
				}
				throw response.Error;
			}

			if (response.IsSoapFault)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Request to create self-signed certificate on EIP Device '{m_queueId}' at {this.DeviceHost} has faulted with {response.ResultFault.FaultCode}");
				}
				// The fault code becomes the exception message, so callers can only tell faults
				// apart by that text.
				throw new InvalidOperationException(response.ResultFault.FaultCode);
			}

			if (Sioux.IsInfo)
				Sioux.Info($"Self-signed certificate installed successfully on EIP Device '{m_queueId}' at {this.DeviceHost}");

		}

		/// <summary>Tells whether or not HTTPS mode is activated on the device</summary>
		/// <returns>
		///   - Null in case the device don't support the feature
		///   - True if HTTPS mode is activated. Otherwise, false (http mode)
		/// </returns>
		public async Task<(bool? status, string? subcode)> GetSslStatusAsync(CancellationToken ct)
		{
			var v = SoapMessageBuilder.Create("<GetSSLStatusRequest xmlns=\"http://xml.namespaces.xerox.com/enterprise/XConfig-Security/1\" />");

			/// Required by some device
			v.SoapAction = "http://xml.namespaces.xerox.com/enterprise/XConfig-Security/1/GetSSLStatus";

			var response = await this.SendRequest(m_securitySoapClient, v, "GetSSLStatusRequest", ct);

			// Three cases mean the device gives no usable SSL answer: a null response (the send
			// threw), a failed response, and HTTP 503, which the device uses for "not
			// implemented". All of them yield a null status so callers can tell "unknown" apart
			// from "disabled".
			if (response == null || response.HasFailed || response.Code == 503)
			{
				// device does not handle SSL, or the request has failed
				if (response is { HasFailed: true })
				{
					// some device might not support SSL and will fail with "xcsec:FailedAuthentication" when EIP queries GetSSLStatus() before SetSSLStatus() 
					if (response.ResultFault?.Subcode is "xcsec:FailedAuthentication") 
					{
						// The prefixed subcode is reduced to "FailedAuthentication" so callers can
						// match it without the namespace prefix.
						return (null, "FailedAuthentication");
					}
				}

				// When the send threw, response is null and the subcode is null as well.
				return (null, response?.ResultFault?.Subcode);
			}

			// The status text is carried by the first child of the response method element.
			var node = response.MethodNode?.FirstChild;
			var result = node?.InnerText;

			// https://developerdocumentation.xerox.com/SecurityWebServices_WorkFlowSecuritySuite/webservicePortLayer.html#GetSSLStatus
			//NOTE: Device that don't support SSL might send an empty return value
			// For example, the VersaLink C405
			if (String.IsNullOrEmpty(result))
			{
				return (null, "NotSupported");
			}

			// Any non-empty value other than "true" (case-insensitive) counts as disabled, so
			// "false", "0" and unexpected text all return false.
			return (String.Equals("true", result, StringComparison.OrdinalIgnoreCase), null);
		}

		/// <summary>Tells to enable or not the HTTPS mode on the device</summary>
		/// <param name="enable"></param>
		/// <param name="ct"></param>
		/// <returns>True if it has succeeded. Otherwise, it has failed.</returns>
		public async Task<bool> SetSslStatusAsync(bool enable, CancellationToken ct)
		{
			// bool.ToString() gives "True" or "False"; lowering it produces the "true"/"false"
			// literals used for xsd:boolean.
			var v = SoapMessageBuilder.Create("<SetSSLStatusRequest xmlns=\"http://xml.namespaces.xerox.com/enterprise/XConfig-Security/1\"><ProvidedData>" + enable.ToString().ToLowerInvariant() + "</ProvidedData></SetSSLStatusRequest>");

			/// Required by some device
			v.SoapAction = "http://xml.namespaces.xerox.com/enterprise/XConfig-Security/1/SetSSLStatus";

			// The response content is not read; any non-failed reply other than 503 counts as
			// success.
			var response = await this.SendRequest(m_securitySoapClient, v, "SetSSLStatusRequest", ct);

			// documentation says: HTTP_STATUS_CODE_NOT_IMPLEMENTED(503)
			if (response == null || response.HasFailed || response.Code == 503)
			{
				// device does not handle SSL, or the request has failed
				return false;
			}
			
			// Success only means the device accepted the request; the new mode is not read back
			// here.
			return true;
		}

		/// <summary>Get list of all pathways in the device</summary>
		/// <param name="ct"></param>
		/// <returns>Pathways list</returns>
		public async Task<IList<string>> EnumeratePathways(CancellationToken ct)
		{
			const string REQUEST = "<ns:EnumeratePathwayListRequest xmlns:ns=\"http://xml.namespaces.xerox.com/enterprise/XConfig-UI/1\"/>";

			var v = SoapMessageBuilder.Create(REQUEST);

			var response = await m_uiSoapClient.SendAsync(v, ct).ConfigureAwait(false);

			if (response.HasFailed)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Could not enumerate pathways on EIP Device '{m_queueId}' at {this.DeviceHost}: request has failed", response.Error);
				}
				throw response.Error;
			}

			if (response.IsSoapFault)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Request to enumerate pathways EIP Device '{m_queueId}' at {this.DeviceHost} has faulted with: {response.ResultFault.FaultCode}");
				}
				throw new InvalidOperationException(response.ResultFault.FaultCode);
			}

			// Each child of the response method element is one pathway, taken by its inner text. A
			// response with no children yields an empty list.
			var nameAttibutesNodes = response.MethodNode.ChildNodes;

			var output = new List<string>();

			foreach (XmlNode element in nameAttibutesNodes)
			{
				output.Add(element.InnerText);
			}

			return output;
		}

		/// <summary>Sets the default application of a pathway.</summary>
		/// <param name="pathway">Name of the pathway</param>
		/// <param name="application">Name of the application</param>
		/// <param name="vendor">Vendor</param>
		/// <param name="native"><see langword="true" /> the application is a native application.</param>
		/// <param name="ct"></param>
		public async Task<WesTaskReport> SetApplicationPathway(string pathway, string application, string vendor, bool native, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(pathway, nameof(pathway));
			Contract.NotNullOrEmpty(application, nameof(application));
			Contract.NotNullOrEmpty(vendor, nameof(vendor));

			var v = new SoapMessageBuilder();

			/// <xsd:element name="SetPathwayDefaultApplicationRequest">
			/// 	<xsd:complexType>
			/// 		<xsd:sequence>
			/// 			<xsd:element name="Pathway" type="tns:EnumerationEntry" minOccurs="0"/>
			/// 				<xsd:element name="Application" type="tns:ApplicationEntry" minOccurs="0"/>
			/// 		</xsd:sequence>
			/// 	</xsd:complexType>
			/// </xsd:element>
			
			v.Body.Write("<SetPathwayDefaultApplicationRequest xmlns=\"http://xml.namespaces.xerox.com/enterprise/XConfig-UI/1\">");
				v.Body.Write("<Pathway><Name>").Write(pathway).Write("</Name></Pathway>");
				v.Body.Write("<Application><Name>").Write(application).Write("</Name>");
				v.Body.Write("<Vendor>").Write(vendor).Write("</Vendor>");
				// Lowered for the same reason, so IsNative reads "true" or "false".
				v.Body.Write("<IsNative>").Write(native.ToString().ToLowerInvariant()).Write("</IsNative>");
			v.Body.Write("</Application>");
			v.Body.Write("</SetPathwayDefaultApplicationRequest>");

			// Sample request:
			//<SetPathwayDefaultApplicationRequest xmlns = "http://xml.namespaces.xerox.com/enterprise/XConfig-UI/1">
			//	<Pathway>
			//		<Name>
			//			Scan to
			//		</Name>
			//	</Pathway>
			//	<Application>
			//
			//		<Name>Xerox.Brisque.ScanHN</Name>
			//		<Vendor>Xerox</Vendor>
			//		<IsNative>true</IsNative>
			//	</Application>
			//</SetPathwayDefaultApplicationRequest>


			var previousVersion = m_uiSoapClient.ProtocolVersion;
			m_uiSoapClient.ProtocolVersion = SoapProtocolVersion.Soap12;

			// The protocol switch just above applies to this request only; the shared UI client
			// gets its previous version back once the request completes.
			v.SoapAction = "http://xml.namespaces.xerox.com/enterprise/XConfig-UI/1/SetPathwayDefaultApplication";

			DspSoapMessage response;
			try
			{
				response = await m_uiSoapClient.SendAsync(v, ct).ConfigureAwait(false);
			}
			finally
			{
				m_uiSoapClient.ProtocolVersion = previousVersion;
			}

			//
			// Sample response:
			//
			// <s:Body xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:saapurr="http://xml.namespaces.xerox.com/enterprise/XConfig-UI/1" xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
			//	<saapurr:SetPathwayDefaultApplicationResponse/>
			// </s:Body>

			if (response.IsSoapFault)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Request to set Application pathway on EIP Device '{m_queueId}' at {this.DeviceHost} has faulted with "
					              + $"{response.ResultFault?.FaultCode} | {response.ResultFault?.ReasonText}");
				}

				// The report carries the fault code and reason text, so the caller can show why
				// the device refused.
				return new WesTaskReport {
						TaskName = "ApplicationPathway",
						IsSuccess = false,
						Message = $"req to set Application pathway on device at {this.DeviceHost} has faulted with "
						          + $"{response.ResultFault?.FaultCode} | {response.ResultFault?.ReasonText}"
				};
			}

			if (response.HasFailed)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Could not set Application pathway from EIP Device '{m_queueId}' at {this.DeviceHost}: request has failed", response.Error);
				}
				// On a transport failure the message is the exception text, or null when the
				// response holds no error.
				return new WesTaskReport()
				{
					TaskName = "ApplicationPathway",
					IsSuccess = false,
					Message = response.Error?.Message
				};
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Application with name {application} has been set to pathway {pathway} on device at {this.DeviceHost}");
			}

			return new WesTaskReport
			{
				TaskName = "ApplicationPathway",
				IsSuccess = true,
				Message = $"Application with name {application} has been set to pathway {pathway} on device at {this.DeviceHost}"
			};
		}

		/// <summary>Set the default pathway on the device</summary>
		/// <param name="pathway">Name of the pathway</param>
		/// <param name="ct"></param>
		public async Task SetDefaultPathway(string pathway, CancellationToken ct)
		{
			// Both null and empty names are rejected, and both are reported with
			// ArgumentNullException.
			if (String.IsNullOrEmpty(pathway))
			{
				throw new ArgumentNullException(nameof(pathway));
			}

			var v = new SoapMessageBuilder();
			v.Body.Write("<ns:SetDefaultPathwayRequest xmlns:ns=\"http://xml.namespaces.xerox.com/enterprise/XConfig-UI/1\"><ns:Pathway><ns:Name>");
			v.Body.Write(pathway).Write("</ns:Name></ns:Pathway></ns:SetDefaultPathwayRequest>");

			var response = await m_uiSoapClient.SendAsync(v, ct).ConfigureAwait(false);

			if (response.HasFailed)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Could not set default pathway on EIP Device '{m_queueId}' at {this.DeviceHost}: request has failed", response.Error);
				}
				throw response.Error;
			}

			if (response.IsSoapFault)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Request to set default pathway on EIP Device '{m_queueId}' at {this.DeviceHost} has faulted with {response.ResultFault.FaultCode}");
				}
				throw new InvalidOperationException(response.ResultFault.FaultCode);
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Default pathway has been set to '{pathway}' on EIP Device '{m_queueId}' at {this.DeviceHost}");
			}

		}

		/// <summary>
		/// Every exception from the send, cancellation included, is logged here and turned into a
		/// null result, so callers must treat null as a failed request rather than expecting an
		/// exception.
		/// </summary>
		private async Task<DspSoapMessage?> SendRequest(DspSoapClient soapClient, SoapMessageBuilder builder, string name, CancellationToken ct)
		{
			try
			{
				var start = m_clock.GetCurrentInstant();

				return await soapClient.SendAsync(builder, ct).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
					Sioux.Error($"Error during {name} request on EIP Device {m_queueId} at {this.DeviceHost}", e);
				m_logger?.Logger.Error($"Request {builder.GetBody()} failed", e);
			}
	
			return null;
		}

		/// <summary>Host of the device</summary>
		public string DeviceHost { get; set; }

		/// <summary>Is logging enabled ?</summary>
		public bool IsLogEnabled => m_logging;

		private readonly DspSoapClient m_securitySoapClient;
		private readonly DspSoapClient m_uiSoapClient;
		private readonly SoapUserNameTokenDigest m_credentials;
		private TimeSpan m_timeout;
		private readonly WesLogger? m_logger;

		private readonly IClock m_clock;
		private readonly string m_queueId;

	}
}
