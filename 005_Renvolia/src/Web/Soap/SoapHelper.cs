namespace Renvolia.Web.Soap
{
	using System;
	using System.Net;
	using System.Text;
	using System.Xml;
	using Renvolia.Serialization.Xml;

	/// <summary>Reads and writes SOAP 1.1 and 1.2 envelopes</summary>
	public static class SoapHelper
	{
		/// <summary>User-Agent of the SOAP requests</summary>
		public static string UserAgent = "Renvolia-SOAP/1.0";

		private const string WsaUri = "http://www.w3.org/2005/08/addressing";

		/// <summary>Namespace manager that binds the prefixes of <see cref="SoapTokens"/> (SOAP-ENV, SOAP-ENV2, xsi, xsd, wsa)</summary>
		public static XmlNamespaceManager NS { get; } = CreateNamespaceManager();

		private static XmlNamespaceManager CreateNamespaceManager()
		{
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace(SoapTokens.Soap11Env, SoapTokens.Soap11EnvelopeUri);
			ns.AddNamespace(SoapTokens.Soap11Enc, SoapTokens.Soap11EncodingUri);
			ns.AddNamespace(SoapTokens.Soap12Env, SoapTokens.Soap12EnvelopeUri);
			ns.AddNamespace(SoapTokens.Soap12Enc, SoapTokens.Soap12EncodingUri);
			ns.AddNamespace(SoapTokens.Xsi, "http://www.w3.org/2001/XMLSchema-instance");
			ns.AddNamespace(SoapTokens.Xsd, "http://www.w3.org/2001/XMLSchema");
			ns.AddNamespace(SoapTokens.Wsa, WsaUri);
			return ns;
		}

		private static bool IsValidPacket(XmlDocument envelope, string uri)
		{
			var root = envelope?.DocumentElement;
			return root != null && root.LocalName == "Envelope" && root.NamespaceURI == uri && root[ "Body", uri] != null;
		}

		private static XmlNode? FirstElement(XmlNode? node)
		{
			if (node == null) return null;
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element) return child;
			}
			return null;
		}

		/// <summary>True if the document is a SOAP 1.1 envelope with a body</summary>
		public static bool IsValidSoap11Packet(XmlDocument envelope) => IsValidPacket(envelope, SoapTokens.Soap11EnvelopeUri);

		/// <summary>True if the document is a SOAP 1.2 envelope with a body</summary>
		public static bool IsValidSoap12Packet(XmlDocument envelope) => IsValidPacket(envelope, SoapTokens.Soap12EnvelopeUri);

		public static XmlNode? GetSoapBody11(XmlDocument envelope) => envelope.SelectSingleNode(SoapTokens.XPathSoap11Body, NS);

		public static XmlNode? GetSoapHeader11(XmlDocument envelope) => envelope.SelectSingleNode(SoapTokens.XPathSoap11Header, NS);

		/// <summary>First element of the body: the method called, its response, or a fault</summary>
		public static XmlNode? GetSoapMethod11(XmlDocument envelope) => FirstElement(GetSoapBody11(envelope));

		public static XmlNode? GetSoapHeaderFirstEntry11(XmlDocument envelope) => FirstElement(GetSoapHeader11(envelope));

		public static XmlNode? GetSoapBody12(XmlDocument envelope) => envelope.SelectSingleNode(SoapTokens.XPathSoap12Body, NS);

		public static XmlNode? GetSoapHeader12(XmlDocument envelope) => envelope.SelectSingleNode(SoapTokens.XPathSoap12Header, NS);

		/// <summary>First element of the body: the method called, its response, or a fault</summary>
		public static XmlNode? GetSoapMethod12(XmlDocument envelope) => FirstElement(GetSoapBody12(envelope));

		public static XmlNode? GetSoapHeaderFirstEntry12(XmlDocument envelope) => FirstElement(GetSoapHeader12(envelope));

		/// <summary>True if the method element is the Fault of its SOAP version</summary>
		public static bool IsSoapFault(XmlNode? method, SoapProtocolVersion version)
		{
			if (method == null || method.LocalName != SoapTokens.Fault) return false;
			return version switch
			{
				SoapProtocolVersion.Soap11 => method.NamespaceURI == SoapTokens.Soap11EnvelopeUri,
				SoapProtocolVersion.Soap12 => method.NamespaceURI == SoapTokens.Soap12EnvelopeUri,
				_ => false,
			};
		}

		/// <summary>Wraps a body and a header in a SOAP envelope</summary>
		/// <param name="version">SOAP version of the envelope</param>
		/// <param name="body">XML of the body</param>
		/// <param name="header">XML of the header, or null</param>
		/// <param name="includeWsaHeaders">If true, the WS-Addressing Action and RelatesTo headers are added</param>
		/// <param name="customNamespaces">Extra namespace declarations of the envelope ("xmlns:x='...'"), or null</param>
		/// <param name="soapAction">WS-Addressing Action, or null</param>
		/// <param name="relatesTo">WS-Addressing RelatesTo, or null</param>
		public static string WrapInSoapBubble(SoapProtocolVersion version, string? body, string? header, bool includeWsaHeaders, string? customNamespaces, string? soapAction, string? relatesTo)
		{
			string uri = version == SoapProtocolVersion.Soap12 ? SoapTokens.Soap12EnvelopeUri : SoapTokens.Soap11EnvelopeUri;
			var sb = new StringBuilder(256 + (body?.Length ?? 0) + (header?.Length ?? 0));
			sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			sb.Append("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"").Append(uri).Append("\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"");
			if (includeWsaHeaders) sb.Append(" xmlns:wsa=\"").Append(WsaUri).Append('"');
			if (!string.IsNullOrEmpty(customNamespaces)) sb.Append(' ').Append(customNamespaces);
			sb.Append('>');

			bool wsa = includeWsaHeaders && (!string.IsNullOrEmpty(soapAction) || !string.IsNullOrEmpty(relatesTo));
			if (!string.IsNullOrEmpty(header) || wsa)
			{
				sb.Append("<SOAP-ENV:Header>");
				if (wsa)
				{
					if (!string.IsNullOrEmpty(soapAction)) sb.Append("<wsa:Action>").AppendXmlEncoded(soapAction).Append("</wsa:Action>");
					if (!string.IsNullOrEmpty(relatesTo)) sb.Append("<wsa:RelatesTo>").AppendXmlEncoded(relatesTo).Append("</wsa:RelatesTo>");
				}
				sb.Append(header);
				sb.Append("</SOAP-ENV:Header>");
			}
			sb.Append("<SOAP-ENV:Body>").Append(body).Append("</SOAP-ENV:Body></SOAP-ENV:Envelope>");
			return sb.ToString();
		}

		/// <summary>Wraps a body and a header in a SOAP 1.1 envelope</summary>
		public static string WrapInSoap11Bubble(string? body, string? header, bool includeWsaHeaders, string? customNamespaces, string? soapAction, string? relatesTo)
		{
			return WrapInSoapBubble(SoapProtocolVersion.Soap11, body, header, includeWsaHeaders, customNamespaces, soapAction, relatesTo);
		}

		/// <summary>Writes the SOAP 1.1 Fault element of a body</summary>
		/// <param name="faultCode">Code of the fault ("Client", "Server", or a qualified name)</param>
		/// <param name="faultString">Message of the fault</param>
		/// <param name="faultDetails">Details of the fault (XML, written as it is), or null</param>
		/// <param name="faultActor">URI of the endpoint that failed, or null</param>
		public static string MakeSoapFaultResponse(string faultCode, string faultString, string? faultDetails, string? faultActor)
		{
			var sb = new StringBuilder(128);
			sb.Append("<SOAP-ENV:Fault><faultcode>");
			if (faultCode != null && faultCode.IndexOf(':') < 0) sb.Append(SoapTokens.Soap11Env).Append(':');
			sb.AppendXmlEncoded(faultCode).Append("</faultcode><faultstring>").AppendXmlEncoded(faultString).Append("</faultstring>");
			if (!string.IsNullOrEmpty(faultActor)) sb.Append("<faultactor>").AppendXmlEncoded(faultActor).Append("</faultactor>");
			if (!string.IsNullOrEmpty(faultDetails)) sb.Append("<detail>").Append(faultDetails).Append("</detail>");
			return sb.Append("</SOAP-ENV:Fault>").ToString();
		}

		/// <summary>Returns the exception that tells why a SOAP call failed</summary>
		/// <param name="action">Action called</param>
		/// <param name="httpCode">HTTP status of the reply (or a negative code if there was none)</param>
		/// <param name="method">Method element of the reply (a Fault), or null</param>
		public static Exception TranslateSoapException(string action, int httpCode, XmlNode? method)
		{
			if (method != null && method.LocalName == SoapTokens.Fault)
			{
				var version = method.NamespaceURI == SoapTokens.Soap12EnvelopeUri ? SoapProtocolVersion.Soap12 : SoapProtocolVersion.Soap11;
				var fault = new SoapFaultMessage(method, version);
				return new ProtocolViolationException($"The SOAP call '{action}' failed with fault {fault.FaultCode}{(fault.Subcode != null ? "/" + fault.Subcode : "")}: {fault.ReasonText}");
			}
			return new WebException($"The SOAP call '{action}' failed with HTTP status {httpCode}");
		}
	}
}
