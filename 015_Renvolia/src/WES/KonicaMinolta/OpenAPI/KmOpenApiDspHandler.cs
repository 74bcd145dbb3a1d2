/*
 * Receives every request under /OpenAPI from these devices and turns it into an OpenAPI reply.
 * Checks run in order: POST, then SOAP 1.1, then XML parsing (from the multipart root section or
 * from the plain body), then SOAP packet validity, a method element and its namespace. Each failed
 * check returns a matching HTTP or SOAP error at once. The method element is wrapped in a
 * KmOpenApiMessage and sent to a sub-handler chosen by its application type. Non-fatal exceptions
 * thrown during dispatch are logged and turned into an OpenAPI error reply; static helpers build
 * those error and fault replies.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Tools;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Soap;
// ReSharper disable once CheckNamespace
namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
    /// <summary>Entry point for handling all incoming OpenAPI request sent by Konica Minolta devices</summary>
    public sealed class KmOpenApiDspHandler : DspWebApplicationHandlerBase
    {

        /// <summary>
        /// Log sink shared by all instances of this handler.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WESKM", nameof(KmOpenApiDspHandler));

        /// <summary>
        /// A method element must carry exactly this namespace URI, or the request is rejected with
        /// a 500 reply.
        /// </summary>
        private const string OPENAPI_NS = "http://www.konicaminolta.com/service/ExtOpenAPI";

        /// <summary>Create a new OpenAPI entry point</summary>
        /// <param name="context">Watchdoc context for new OpenAPI WES application</param>
        public KmOpenApiDspHandler(WatchdocContext context)
            : base("KmOpenAPI", null, null)
        {
            context.NotNull(nameof(context));
            Watchdoc = context;
        }

        /// <summary>Watchdoc context for new OpenAPI WES application</summary>
        public WatchdocContext Watchdoc { get; }

		/// <summary>Major request entry point.</summary>
		public override bool WillHandleRequest(DspWebRequest request)
		{
			// Here we check if we're the ones who must handle this request
			if (request.IsChildOf("/OpenAPI", false))
				return true;

            return false;
		}

        protected override Task<DspResult> InternalProcessRequestAsync(DspWebContext context)
        {
            // The header is added before any check, so rejected requests also carry it.
            context.Response.Headers.Add("X-Watchdoc-Module", "KmOpenApiWesSetup");

            if (!context.Request.IsPost)
            {
                return Task.FromResult<DspResult>(DspResult.MethodNotAllowed);
            }

            if (!context.Request.IsSoapRequest)
            {
                return Task.FromResult<DspResult>(DspResult.AsHttp(HttpStatusCode.BadRequest, "This does not seem to be a valid SOAP 1.1 request (no SOAPAction header and/or body is not a valid XML file)"));
            }

            // On charge le XML envoyé dans le corps de la requête
            XmlDocument requestXml;
            // For multipart requests the SOAP XML is read from the root section. An empty root
            // section throws instead of producing a 400 reply.
            if (context.Request.IsMultiPart)
            {
                var mm = context.Request.GetAsMultiPartMessage();
                var body = mm.GetSectionText(mm.RootId);
                if (string.IsNullOrEmpty(body))
                    throw new InvalidOperationException("The multipart request BODY is empty (root-id " + mm.RootId + ")");

                requestXml = new XmlDocument();
                try
                {
                    requestXml.LoadXml(body);
                }
                catch (XmlException x)
                {
                    return Task.FromResult<DspResult>(DspResult.AsHttp(HttpStatusCode.BadRequest, "Malformed XML request: " + x.Message));
                }
            }
            else
            {
                try
                {
                    requestXml = context.Request.GetBodyAsXml();
                }
                catch(XmlException x)
                {
                    return Task.FromResult<DspResult>(DspResult.AsHttp(HttpStatusCode.BadRequest, "Malformed XML request: " + x.Message));
                }
            }

            // Structural SOAP 1.1 check on the parsed document, separate from XML well-formedness.
            if (!SoapHelper.IsValidSoap11Packet(requestXml))
            {
                return Task.FromResult<DspResult>(DspResult.AsHttp(HttpStatusCode.BadRequest, "Invalid SOAP message"));
            }

            // lookup the actual method name
            XmlNode method = SoapHelper.GetSoapMethod11(requestXml);
            if (method == null)
            {
                return Task.FromResult<DspResult>(DspSoapFaultResult.AsClientFault("No SOAP method call found", null, null));
            }

            // From here on, the request reports the HTTP method as "SOAP" and carries a query
            // string built from the SOAP method name.
            context.Request.HttpMethod = "SOAP";
            context.Request.QueryString = new WebQueryString(method.Name);

            if (method.NamespaceURI != OPENAPI_NS)
            {
                return Task.FromResult<DspResult>(DspResult.AsHttp(System.Net.HttpStatusCode.InternalServerError, "This SOAP request (" + method.Name + ") is for another namespace: " + method.NamespaceURI));
            }
            
            // The message constructor reads the method name, FunctionVersion and the Result status
            // from the method element.
            KmOpenApiMessage request = new KmOpenApiMessage(method);

            string deviceId = request.DeviceNode;

            // The ApplicationRegistration/Node value is required, and its absence is answered with
            // an OpenAPI error reply rather than an HTTP error.
            if (deviceId == null)
            {
                return Task.FromResult<DspResult>(AsOpenAPIError(request, "Application Node is missing from request"));
            }

            // Only exceptions thrown before a sub-handler returns its task are caught here; a task
            // that faults later passes through unchanged.
            try
            {
                // delegate to sub-handler, acording to the message type
                switch (request.Version.Type)
                {
                    case KmApplicationType.Authentication:
                    case KmApplicationType.BrowserAuthentication:
                        return OpenAPI.Authentication.KmOpenApiAuthentication.ProcessOpenApiRequest(this, context, request);
                    case KmApplicationType.PullPrint:
                    case KmApplicationType.BrowserPullPrint:
                        return PullPrint.KmOpenApiPullPrint.ProcessOpenApiRequest(this, context, request);
                    case KmApplicationType.JobManagement:
                        return JobMgnt.KmOpenApiJobMgnt.ProcessOpenApiRequest(this, context, request);
                    case KmApplicationType.BrowserScan:
                        return KmOpenApiScan.ProcessOpenApiRequest(this, context, request);
                    default:
                        return Task.FromResult<DspResult>(AsOpenAPIError(request, "Unsupported module " + request.Version));
                }
            }
            catch (Exception err) when (!err.IsFatalError() && !(err is DspRequestAbortException))
            {
                // Log the exception and return a new error
                if (err is IOException || err is NotImplementedException || err is SecurityException)
                    Sioux.Error("DSP OpenAPI request '" + request.MethodName + "' failed for " + context.Connection.Id + " (" + request.DeviceNode + ") : " + err.Message);
                else
                    Sioux.Error("DSP OpenAPI request '" + request.MethodName + "' failed for " + context.Connection.Id + " (" + request.DeviceNode + ")", err);

                var sb = new StringBuilder();
                sb.Append("The server failed to processing this\nrequest (" + request.MethodName + ")\n");
                sb.Append("\nCode:").Append(err.GetType().Name);
                sb.Append("\nMessage: ").Append(err.Message);
                sb.Append("\nServer: ").Append(Watchdoc.ServerId);

                // On envoie que la partie avant le pipe
                int i = deviceId.IndexOf('|');
                if (i > 0) deviceId = deviceId.Substring(0, i);
                sb.Append("\nNode: ").Append(deviceId);
                sb.Append("\nClientIP: ").Append(context.Request.RemoteAddress);
                // Local time, formatted with the invariant culture.
                sb.Append("\nDate: ").Append(DateTime.Now.ToString(CultureInfo.InvariantCulture));
                return Task.FromResult<DspResult>(AsOpenAPIError(request, sb.ToString()));
            }
        }

        /// <summary>
        /// Builds a SOAP Server fault whose detail is a Result element in the OpenAPI-3-4
        /// namespace, with ResultInfo set to Nack. faultRequest and errorDetails are XML-encoded
        /// before they are inserted.
        /// </summary>
        internal static DspSoapFaultResult AsSoapServerFault(string message, string faultRequest, string errorDetails, string faultActor = null)
        {
            var sb = new StringBuilder();
            sb.Append("<m:Result xmlns:m=\"http://www.konicaminolta.com/service/OpenAPI-3-4\"><ResultInfo>Nack</ResultInfo><FaultRequest>");
            XmlEncoder.AppendXmlEncoded(sb, faultRequest);
            sb.Append("</FaultRequest><ErrorDetails>");
            XmlEncoder.AppendXmlEncoded(sb, errorDetails);
            sb.Append("</ErrorDetails><ErrorDescription/></m:Result>");
            return new DspSoapFaultResult("Server", message, sb.ToString(), faultActor);
        }

        /// <summary>
        /// Builds the reply name from the request name. For example, "m:AppReqGetJobList" loses
        /// everything up to the first ':' and becomes "AppReqGetJobList", then "AppResGetJobList".
        /// Names with other prefixes keep them as they are.
        /// </summary>
        internal static DspOpenApiResult AsOpenAPIError(KmOpenApiMessage request, string message)
        {
            string name = request.MethodName;
            int p = name.IndexOf(':');
            if (p > 0) name = name.Substring(p + 1);

            // On transforme les AppReq et DevReq en AppRes et DevRes!
            if (name.StartsWith("DevReq", StringComparison.Ordinal))
                name = "DevRes" + name.Substring(6);
            else if (name.StartsWith("AppReq", StringComparison.Ordinal))
                name = "AppRes" + name.Substring(6);

            return AsOpenAPIError(name, request.Version, message);
        }

        /// <summary>
        /// The name must start with AppReq, AppRes, DevReq, DevRes or DevRpt, because
        /// KmOpenApiRequest throws ArgumentException for any other prefix. The reply carries
        /// ResultInfo 2 with error code 1 and the message as its description.
        /// </summary>
        internal static DspOpenApiResult AsOpenAPIError(string name, KmFunctionVersion version, string message)
        {
            var response = new KmOpenApiRequest(name, version);
            response.AddResultError(1, message);
            return response.AsResult();
        }


    }

}
