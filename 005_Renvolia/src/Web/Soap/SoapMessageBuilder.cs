/*
 * Builds a SOAP request text by collecting header and body XML fragments in two builders that use
 * a shared writer. ToSoapEnvelope then wraps them for the requested protocol version together with
 * the action, WS-Addressing flag, custom namespaces and RelatesTo value. The writer must be set
 * before Header or Body is first read, because each builder takes the writer when it is created.
 */
using System.Text;
using System.Xml.XPath;
using Renvolia.Serialization.Xml;
using Renvolia.Tools.Crystal;


namespace Renvolia.Web.Soap
{

	public class SoapMessageBuilder
	{
		private CrystalXmlWriter m_writer = CrystalXmlWriter.Default;
		private CrystalXmlBuilder m_header;
		private CrystalXmlBuilder m_body;

		public static SoapMessageBuilder Empty()
		{
			return new SoapMessageBuilder();
		}

		public static SoapMessageBuilder EmptyNotIndented()
		{
			return new SoapMessageBuilder() { XmlWriter = CrystalXmlWriter.DefaultNotIndented };
		}

		public static SoapMessageBuilder Create(string body, string? header = null, string? soapAction = null, CrystalXmlWriter? customWriter = null, string? customNamespaces = null)
		{
			var request = new SoapMessageBuilder();
			// The writer is assigned before the builders below are created, so they use the custom
			// writer.
			if (customWriter != null) request.m_writer = customWriter;
			// A whitespace-only body is dropped, but a whitespace-only header is kept: the header
			// is only skipped when null or empty.
			if (!string.IsNullOrWhiteSpace(body)) request.m_body = new CrystalXmlBuilder(request.m_writer, new StringBuilder(body));
			if (!string.IsNullOrEmpty(header)) request.m_header = new CrystalXmlBuilder(request.m_writer, new StringBuilder(header));
			if (soapAction != null) request.SoapAction = soapAction;
			if (!string.IsNullOrEmpty(customNamespaces)) request.CustomNamespaces = customNamespaces;
			return request;
		}

		public string? SoapAction { get; set; }

		public CrystalXmlBuilder Header
		{
			// A header that was never accessed stays null, so GetHeaders returns null rather than
			// an empty fragment.
			get => m_header ?? (m_header = new CrystalXmlBuilder(this.XmlWriter));
		}

		public CrystalXmlBuilder Body
		{
			get => m_body ?? (m_body = new CrystalXmlBuilder(this.XmlWriter));
		}

		public CrystalXmlWriter XmlWriter
		{
			// If the writer is set to null, reads fall back to the default writer.
			get => m_writer ?? CrystalXmlWriter.Default;
			set => m_writer = value;
		}

		public bool IncludeWsaHeaders { get; set; }

		public string? CustomNamespaces { get; set; }

		public string? RelatesTo { get; set; }

		public string? GetHeaders()
		{
			return m_header?.Close();
		}

		public string? GetBody()
		{
			return m_body?.Close();
		}

		public string ToSoap11Envelope()
		{
			return ToSoapEnvelope(SoapProtocolVersion.Soap11);
		}

		public string ToSoap12Envelope()
		{
			return ToSoapEnvelope(SoapProtocolVersion.Soap12);
		}

		public string ToSoapEnvelope(SoapProtocolVersion protocolVersion)
		{
			return SoapHelper.WrapInSoapBubble(protocolVersion, GetBody(), GetHeaders(), this.IncludeWsaHeaders, this.CustomNamespaces, this.SoapAction, this.RelatesTo);
		}

	}

}
