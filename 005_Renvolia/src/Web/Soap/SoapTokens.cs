/*
 * Holds the prefixes, namespace URIs and XPath expressions for SOAP 1.1 and 1.2 envelopes. The
 * XPath strings use the prefixes SOAP-ENV and SOAP-ENV2, so they resolve only against a namespace
 * manager that binds each prefix to its envelope URI. Because the two versions use distinct
 * prefixes, both can be bound in one manager.
 */
namespace Renvolia.Web.Soap
{
	public enum SoapProtocolVersion
	{
		/// <summary>
		/// Zero is the enum default, so an unset version reads as Invalid; DspSoapMessage also
		/// assigns it when an envelope matches neither version.
		/// </summary>
		Invalid = 0,
		Soap11 = 1,
		Soap12 = 2
	}

	public static class SoapTokens
	{

		public const string Xsi = "xsi";
		public const string Xsd = "xsd";
		public const string Wsa = "wsa";

		public const string Soap11Env = "SOAP-ENV";
		public const string Soap11Enc = "SOAP-ENC";
		/// <summary>
		/// Fault code values qualified with the SOAP 1.1 envelope prefix.
		/// </summary>
		public const string Soap11EnvClient = "SOAP-ENV:Client";
		public const string Soap11EnvServer = "SOAP-ENV:Server";
		public const string Soap11EnvelopeUri = "http://schemas.xmlsoap.org/soap/envelope/";
		public const string Soap11EncodingUri = "http://schemas.xmlsoap.org/soap/encoding/";

		public const string Soap12Env = "SOAP-ENV2";
		public const string Soap12Enc = "SOAP-ENC2";
		public const string Soap12EnvClient = "SOAP-ENV2:Client";
		public const string Soap12EnvServer = "SOAP-ENV2:Server";
		public const string Soap12EnvelopeUri = "http://www.w3.org/2003/05/soap-envelope";
		public const string Soap12EncodingUri = "http://www.w3.org/2003/05/soap-encoding";

		public const string Fault = "Fault";

		public const string XPathSoap11Body  = "/SOAP-ENV:Envelope/SOAP-ENV:Body";
		public const string XPathSoap11BodyStar = "/SOAP-ENV:Envelope/SOAP-ENV:Body/*";
		public const string XPathSoap11Header = "/SOAP-ENV:Envelope/SOAP-ENV:Header";
		public const string XPathSoap11HeaderStar = "/SOAP-ENV:Envelope/SOAP-ENV:Header/*";

		public const string XPathSoap12Body = "/SOAP-ENV2:Envelope/SOAP-ENV2:Body";
		public const string XPathSoap12BodyStar = "/SOAP-ENV2:Envelope/SOAP-ENV2:Body/*";
		public const string XPathSoap12Header = "/SOAP-ENV2:Envelope/SOAP-ENV2:Header";
		public const string XPathSoap12HeaderStar = "/SOAP-ENV2:Envelope/SOAP-ENV2:Header/*";

	}

}
