/*
 * Turns a KmOpenApiRequest that was built as a reply into the HTTP response sent back to the
 * device. When the request holds an attachment, the reply is a MIME multipart message: the SOAP
 * envelope is its first section and the file is its second. Otherwise the request's body and
 * header are wrapped in a SOAP result, and that result writes the response. Response and
 * SoapResult report which path ran, and only once ExecuteAsync has been called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	/// <summary>Represent the XML response of a Konica-Minolta OpenAPI call</summary>
	public sealed class DspOpenApiResult : DspResult
	{

		/// <summary>
		/// Instances are built by KmOpenApiRequest.AsResult, which passes the request itself.
		/// </summary>
		internal DspOpenApiResult(KmOpenApiRequest request)
		{
			this.m_request = request;
		}

		private readonly KmOpenApiRequest m_request;
		private DspWebResponse m_response;
        private Renvolia.Web.Mvc.Soap.DspSoapResult m_soapResult;

        /// <summary>Request associated with this response</summary>
		public KmOpenApiRequest Request
		{
			get { return m_request; }
		}

		/// <summary>Web Response associated with this response (if any)</summary>
		public DspWebResponse Response
		{
			get { return m_response; }
		}

        /// <summary>Raw XML Result object</summary>
        public Renvolia.Web.Mvc.Soap.DspSoapResult SoapResult
		{
			get { return m_soapResult; }
		}

        // Send to response
        public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
        {
            if (m_request == null) throw new InvalidOperationException("Request member has disappeared");
            cancellationToken.ThrowIfCancellationRequested();

            if (m_request.MethodName != null) // execution en cours
                response.Label = m_request.MethodName;

            if (m_request.HasAttachement)
            {
                // Only the multipart path records the response, so Response stays null when the
                // plain SOAP path is taken.
                m_response = response;
                var mm = m_request.GetMultipartMessage();
                
                // Status is OK unless AddSoapClientFault or AddSoapServerFault switched it to
                // InternalServerError.
                response.StatusCode = m_request.Status;
                response.ContentType = mm.ContentType.Value;
                response.Headers.Set(mm.MimeVersion);
                return response.SendResultAsync(mm.ToBytes());
            }
            else
            {
                // GetSoapResult calls GetBody, which appends the closing method tag and marks the
                // request closed for good.
                var result = m_request.GetSoapResult();
                // Only this path sets SoapResult, so it stays null for attachment replies.
                m_soapResult = result;
                return result.ExecuteAsync(response, cancellationToken);
            }
        }

	}

}
