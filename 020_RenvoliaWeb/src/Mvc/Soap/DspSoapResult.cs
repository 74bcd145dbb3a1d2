/*
 * Sends a SOAP envelope as an XML response. DspSoapResult keeps the body, header, WS-Addressing
 * flag, extra namespaces, SOAPAction, RelatesTo and protocol version as settable properties.
 * SoapEnvelope wraps them with SoapHelper.WrapInSoapBubble each time it is read, so changes made
 * after construction still reach ExecuteAsync, which prepares the headers and then sends that
 * text. The ToResult extension copies a SoapMessageBuilder into a new result with HTTP 200.
 */
namespace Renvolia.Web.Mvc.Soap
{
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Soap;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>MVC Dsp result which sends an XML file as response</summary>
	public class DspSoapResult : DspContentResult
	{
		/// <summary>Uses empty text and HTTP status 200</summary>
		public DspSoapResult()
			: base("text/xml", Encoding.UTF8, HttpStatusCode.OK, null)
		{ }

		/// <summary>Initialize a new result with a SOAP-bubbled response</summary>
		public DspSoapResult(string body, string header = null, bool includeWsa = false, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null, string customNamespaces = null, string soapAction = null, string relatesTo = null, SoapProtocolVersion soapProtocolVersion = SoapProtocolVersion.Soap11)
			: base("text/xml", Encoding.UTF8, statusCode, statusMessage)
		{
			this.SoapBody = body;
			this.SoapHeader = header;
			this.IncludeWsaHeaders = includeWsa;
			this.CustomNamespaces = customNamespaces;
			this.SoapAction = soapAction;
			this.RelatesTo = relatesTo;
			this.SoapProtocolVersion = soapProtocolVersion;
			// SOAP 1.2 switches to application/soap+xml, while 1.1 keeps the text/xml set by the
			// base. This runs only here, so setting SoapProtocolVersion later does not change
			// ContentType.
			if (this.SoapProtocolVersion == SoapProtocolVersion.Soap12)
			{
				this.ContentType = "application/soap+xml";
			}
		}

		public string SoapBody { get; set; }

		public string SoapHeader { get; set; }

		public bool IncludeWsaHeaders { get; set; }

		public string CustomNamespaces { get; set; }

		public string SoapAction { get; set; }

		public string RelatesTo { get; set; }

		public SoapProtocolVersion SoapProtocolVersion { get; set; }

		/// <summary>
		/// This is recomputed on every read rather than cached, so two reads can differ if
		/// properties change in between.
		/// </summary>
		public string SoapEnvelope => SoapHelper.WrapInSoapBubble(this.SoapProtocolVersion, this.SoapBody, this.SoapHeader, this.IncludeWsaHeaders, this.CustomNamespaces, this.SoapAction, this.RelatesTo);

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			this.PrepareHeaders(response);
			return response.SendTextAsync(this.SoapEnvelope, null);
		}

	}

	public static class DspSoapResultExtensions
	{

		public static DspSoapResult ToResult(this SoapMessageBuilder builder, SoapProtocolVersion soapProtocolVersion)
		{
			// The status is always 200 with no status message, and the protocol version comes from
			// the caller, not from the builder.
			return new DspSoapResult(builder.GetBody(), builder.GetHeaders(), builder.IncludeWsaHeaders, HttpStatusCode.OK, null, builder.CustomNamespaces, builder.SoapAction, builder.RelatesTo, soapProtocolVersion);
		}
	}
}
