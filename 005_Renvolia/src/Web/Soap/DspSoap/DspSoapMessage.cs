namespace Renvolia.Web.Soap.DspSoap
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Web.Soap;

	/// <summary>
	/// Result of one SOAP call: either a parsed envelope with Body, Header and Method nodes, or a
	/// failure with Code and Error. Codes set here are -5 (XML not loadable), -6 (not a SOAP
	/// 1.1/1.2 envelope, empty or HTML reply) and -7 (multipart with no SOAP section). Other codes
	/// come from the HTTP status.
	/// </summary>
	[DebuggerDisplay("Method={" + nameof(MethodName) + "}, Failed={"+nameof(HasFailed)+"}, StatusCode={"+nameof(StatusCode)+"}")]

	public class DspSoapMessage
	{

		/// <summary>
		/// When null, the dynamic views fall back to SoapHelper.NS, while GetNode and GetNodes
		/// select without a namespace manager.
		/// </summary>
		public XmlNamespaceManager NamespaceManager { get; set; }

		/// <summary>Has the request failed (including failures at the transport layer, even if the remote service sent back an answer in the body)</summary>
		public bool HasFailed { get; set; }

		/// <summary>STatus Code received in the HTTP reply</summary>
		public HttpStatusCode StatusCode { get; set; }

		/// <summary>If the request has failed, this is the underlying exception</summary>
		public Exception Error { get; set; }

		/// <summary>If the request has failed, this code describes the failure (transport or protocol)</summary>
		public int? Code { get; set; }

		/// <summary>If the request has failed, this is the text received in the HTTP reply (that the client could not understand)</summary>
		public string MessageText { get; internal set; }

		/// <summary>Version of the SOAP protocol used for this request (1.1 or 1.2)</summary>
		public SoapProtocolVersion ProtocolVersion { get; set; }

		/// <summary>Raw reply received from the server</summary>
		public XmlDocument Enveloppe { get; set; }

		/// <summary>Node of the Body in the Enveloppe</summary>
		public XmlNode BodyNode { get; set; }

		/// <summary>Exposes the contents of the Body, as a dynamic tree nodes, that can be read without any conversion overhead</summary>
		public dynamic Body => m_body ?? (m_body = DynamicXmlNode.ToDynamicObject(this.BodyNode, this.NamespaceManager ?? SoapHelper.NS));
		/// <summary>
		/// Built on first access and cached, so later changes to BodyNode or NamespaceManager do
		/// not refresh it unless the cached value is null.
		/// </summary>
		private DynamicXmlNode m_body;

		/// <summary>Node of the Header in the Enveloppe</summary>
		public XmlNode HeaderNode { get; set; }

		/// <summary>Exposes the contents of the Header, as a dynamic tree nodes, that can be read without any conversion overhead</summary>
		public dynamic Header => m_header ?? (m_header = DynamicXmlNode.ToDynamicObject(this.HeaderNode, this.NamespaceManager ?? SoapHelper.NS));
		private DynamicXmlNode m_header;

		/// <summary>Node of the Method in the Body of the Enveloppe</summary>
		public XmlNode MethodNode { get; set; }

		/// <summary>Exposes the contents of the Method, as a dynamic tree nodes, that can be read without any conversion overhead</summary>
		public dynamic Method => m_method ?? (m_method = DynamicXmlNode.ToDynamicObject(this.MethodNode, this.NamespaceManager ?? SoapHelper.NS));
		private DynamicXmlNode m_method;

		/// <summary>Local name of the "Method" node, that can be used for polymorphic behaviors</summary>
		public string MethodName => this.MethodNode?.Name;

		/// <summary>
		/// Set only for envelopes recognized as SOAP 1.1 or 1.2.
		/// </summary>
		public XmlNode HeaderFirstEntryNode { get; set; }

		/// <summary>Special parsed message containing a SOAP fault (client or server)</summary>
		public SoapFaultMessage ResultFault { get; set; }

		/// <summary>Complete MIME message, if the reply was a MIME multipart</summary>
		public HttpMimeMultipartMessage MultipartMessage { get; set; }

		/// <summary>Returns true if the Content Type of the reply was a Mime Multipart</summary>
		public bool IsMultipart => this.MultipartMessage is not null;

		/// <summary>
		/// For multipart replies this is the chosen section's content type. It is null for failures
		/// created from a code.
		/// </summary>
		public string ContentType { get; }

		/// <summary>Returns true if the response is a SOAP fault</summary>
		public bool IsSoapFault => SoapHelper.IsSoapFault(this.MethodNode, this.ProtocolVersion);

		/// <summary>Returns true if the response is a valid SOAP message (with a Method element), as opposed to a bad request response</summary>
		public bool IsValid => this.ProtocolVersion != SoapProtocolVersion.Invalid && this.MethodNode != null;

		/// <summary>
		/// SOAP 1.1 is tested first, so an envelope passing both checks is treated as 1.1.
		/// </summary>
		internal DspSoapMessage(XmlDocument enveloppe, string contentType)
		{
			Contract.NotNull(enveloppe, nameof(enveloppe));

			this.Enveloppe = enveloppe;

			this.ContentType = contentType;

			if (SoapHelper.IsValidSoap11Packet(enveloppe))
			{ // reply is a SOAP11 message

				this.ProtocolVersion = SoapProtocolVersion.Soap11;

				// we have our 3 entries (body, header, method)
				this.BodyNode = SoapHelper.GetSoapBody11(enveloppe);
				this.HeaderNode = SoapHelper.GetSoapHeader11(enveloppe);
				this.MethodNode = SoapHelper.GetSoapMethod11(enveloppe);

				this.HeaderFirstEntryNode = SoapHelper.GetSoapHeaderFirstEntry11(enveloppe);
			}
			else if (SoapHelper.IsValidSoap12Packet(enveloppe))
			{ // reply WAS a SOAP 1.2 message

				this.ProtocolVersion = SoapProtocolVersion.Soap12;

				// we have our 3 entries (body, header, method)
				this.BodyNode = SoapHelper.GetSoapBody12(enveloppe);
				this.HeaderNode = SoapHelper.GetSoapHeader12(enveloppe);
				this.MethodNode = SoapHelper.GetSoapMethod12(enveloppe);

				this.HeaderFirstEntryNode = SoapHelper.GetSoapHeaderFirstEntry12(enveloppe);
			}
			else
			{ // not recognized as a valid SOAP message...
				// The document stays in Enveloppe, but Body, Header and Method remain null, so
				// IsValid is false.
				this.HasFailed = true;
				this.ProtocolVersion = SoapProtocolVersion.Invalid;
				this.Code = -6;
			}

			// This runs for every branch, including the invalid one where MethodNode is null and
			// the version is Invalid.
			if (this.IsSoapFault)
			{ // unwrap the fault message
				this.ResultFault = new SoapFaultMessage(this.MethodNode, this.ProtocolVersion);
			}
		}

		/// <summary>
		/// Failure-only constructor: ProtocolVersion stays at its default (Invalid), so IsValid is
		/// false.
		/// </summary>
		internal DspSoapMessage(int errorCode, Exception error)
		{
			this.HasFailed = true;
			this.Code = errorCode;
			this.Error = error;
		}

		public static DspSoapMessage Failed(int errorCode, Exception exception, string responseText)
		{
			return new DspSoapMessage(errorCode, exception) { MessageText = responseText };
		}

		public static DspSoapMessage Parse(string responseText, string contentType)
		{
			Contract.NotNull(responseText, nameof(responseText));

			var enveloppe = new XmlDocument();
			try
			{
				enveloppe.LoadXml(responseText);
			}
			catch (Exception e)
			{
				// XML errors never escape. They come back as code -5 with the raw text kept for
				// diagnostics.
				return Failed(-5, e, responseText);
			}

			// MessageText keeps the raw reply on success too.
			return new DspSoapMessage(enveloppe, contentType) { MessageText = responseText };
		}

		public static DspSoapMessage Parse(HttpMimeMultipartMessage multipart, int? soapSection)
		{
			DspSoapMessage msg = null;

			if (soapSection.HasValue)
			{
				XmlDocument enveloppe = new XmlDocument();
				string content = multipart.GetSectionText(soapSection.Value);
				try
				{
					enveloppe.LoadXml(content);
					// Records the section's own content type, not the multipart header.
					msg = new DspSoapMessage(enveloppe, multipart.GetSectionContentType(soapSection.Value));
					msg.MultipartMessage = multipart;
				}
				catch (Exception e)
				{
					// MultipartMessage is attached on every outcome so callers can still read the
					// other sections.
					msg = Failed(-5, e, content);
					msg.MultipartMessage = multipart;
				}
			}
			else
			{
				msg = Failed(-7, null, null);
				msg.MultipartMessage = multipart;
			}

			return msg;
		}

		public string GetString(string xpath, string defaultValue, XmlNamespaceManager ns = null)
		{
			// All typed getters resolve the XPath relative to MethodNode, the element under Body.
			return KTL.GetTag(this.MethodNode, ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public bool GetBool(string xpath, bool defaultValue, XmlNamespaceManager ns = null)
		{
			return KTL.GetTagBool(this.MethodNode, ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public int GetInt(string xpath, int defaultValue, XmlNamespaceManager ns = null)
		{
			return KTL.GetTagInt(this.MethodNode, ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public long GetLong(string xpath, long defaultValue, XmlNamespaceManager ns = null)
		{
			return KTL.GetTagLong(this.MethodNode, ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public double GetDouble(string xpath, double defaultValue, XmlNamespaceManager ns = null)
		{
			return KTL.GetTagDouble(this.MethodNode, ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public Guid GetGuid(string xpath, Guid defaultValue, XmlNamespaceManager ns = null)
		{
			return KTL.GetTagGuid(this.MethodNode, ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public TEnum GetEnum<TEnum>(string xpath, TEnum defaultValue, XmlNamespaceManager ns = null)
			where TEnum : struct, Enum
		{
			return KTL.GetTagEnum(this.MethodNode, ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public XmlNode GetNode(string xpath, XmlNamespaceManager ns = null)
		{
			var node = this.MethodNode;
			if (node == null) return null;
			ns = ns ?? this.NamespaceManager;
			// Returns null when there is no method node or nothing matches.
			return ns == null ? node.SelectSingleNode(xpath) : node.SelectSingleNode(xpath, ns);
		}

		/// <summary>
		/// Lazy iterator: the XPath runs on first enumeration, not at call time. It yields nothing
		/// when there is no method node or no match.
		/// </summary>
		public IEnumerable<XmlNode> GetNodes(string xpath, XmlNamespaceManager ns = null)
		{
			ns = ns ?? this.NamespaceManager;
			var node = this.MethodNode;
			if (node != null)
			{
				var list = ns == null ? node.SelectNodes(xpath) : node.SelectNodes(xpath, ns);
				if (list is { Count: > 0 })
				{
					foreach (XmlNode e in list) yield return e;
				}
			}
		}

	}

}
