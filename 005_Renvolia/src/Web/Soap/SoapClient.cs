/*
 * Wraps one SOAP endpoint. The constructors fix the target address and connection-pool name, the
 * properties hold per-client defaults, and each SendAsync copies those into a fresh SoapRequest,
 * posts it and returns that request once the post completes. Three hooks can intervene on every
 * send: OnBeforeMessage may replace the message, OnBeforeRequest may replace the request
 * CreateRequest has just built, and OnAfterRequest runs only after the post task finishes without
 * fault. Properties are read again on each call, so changing them affects later sends only.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;

namespace Renvolia.Web.Soap
{

	public class SoapClient
	{
        /// <summary>
        /// Shared by the public constructors. It sets defaults before Uri is assigned, giving an
        /// empty case-insensitive header map and leaving DisableDefaultSoapAction false.
        /// </summary>
        private SoapClient()
        {
            this.DisableDefaultSoapAction = false;
            this.ProtocolVersion = SoapProtocolVersion.Soap11; // the safest default
            this.RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

		public SoapClient(Uri uri) : this()
		{
            Contract.NotNull(uri, nameof(uri));

            this.Uri = uri;
            // Here the pool name comes from the Uri's own text form, whereas the string
            // constructor keeps the caller's text, so the two constructors can give different pool
            // names for the same address.
            this.HttpPoolName = uri.ToString();
		}

		public SoapClient(string uri) : this()
		{
            Contract.NotNullOrEmpty(uri, nameof(uri));

            // The Uri constructor throws UriFormatException for text that is not a valid absolute
            // URI.
            this.Uri = new Uri(uri);
            this.HttpPoolName = uri;
		}

        /// <summary>
        /// Builds the URL from its parts and passes it through the string constructor, so the same
        /// validation and pool naming apply.
        /// </summary>
        [Obsolete]
        public SoapClient(string host, bool ssl, int port, string path)
            : this(KTL.FormatHttpUrl(host, ssl, port, path))
        {
        }

        public Uri Uri { get; set; }

        public SoapProtocolVersion ProtocolVersion { get; set; }

        public string SoapAction { get; set; }

        public bool DisableDefaultSoapAction { get; set; }

        public string ContentType { get; set; }

        [Obsolete("Set this property on the SoapMessageBuilder message itself!")]
        public bool IncludeWsaHeaders { get; set; }


        /// <summary>
        /// Can be replaced or set to null; CreateRequest reads it on every call and skips a null
        /// map.
        /// </summary>
        public Dictionary<string, string> RequestHeaders { get; set; }

        public string UserAgent { get; set; }

        public bool KeepAlive { get; set; }

        public string HttpPoolName { get; set; }

        public TimeSpan Timeout { get; set; }

        public Func<SoapMessageBuilder, SoapMessageBuilder> OnBeforeMessage { get; set; }

        public Func<SoapRequest, SoapRequest> OnBeforeRequest { get; set; }
        public Func<SoapRequest, SoapRequest> OnAfterRequest { get; set; }

        public SoapRequest CreateRequest(IDictionary<string, string> additionalHeaders = null, string contentType = null)
        {
            var headers = new System.Net.WebHeaderCollection();
            // A new header collection on each call keeps per-call headers out of RequestHeaders.
            // Set replaces an existing value, so a name present in both maps takes the additional
            // value: client X-Id: 1 plus additional X-Id: 2 sends 2.
            if (this.RequestHeaders != null && this.RequestHeaders.Count > 0)
            {
                foreach (var kv in this.RequestHeaders)
                {
                    headers.Set(kv.Key, kv.Value);
                }
            }

            if (additionalHeaders != null)
            {
                foreach (var kv in additionalHeaders)
                {
                    headers.Set(kv.Key, kv.Value);
                }
            }

            // A per-call contentType overrides ContentType, a null HttpPoolName falls back to the
            // Uri text, and a null UserAgent falls back to the shared SOAP default.
            var request = new SoapRequest(this.Uri)
            {
                ProtocolVersion = this.ProtocolVersion,
                ContentType = contentType ?? this.ContentType,
                Timeout = this.Timeout,
                HttpPoolName = this.HttpPoolName ?? this.Uri.ToString(),
                RequestHeaders = headers,
                UserAgent = this.UserAgent ?? SoapHelper.UserAgent,
                SoapAction = this.SoapAction,
                DisableDefaultSoapAction = this.DisableDefaultSoapAction,
                IncludeWsaHeaders = this.IncludeWsaHeaders,
            };

            // A hook that returns null keeps the original request instead of replacing it with
            // null.
            request = this.OnBeforeRequest?.Invoke(request) ?? request;

            return request;
        }

        private SoapRequest CompleteRequest(SoapRequest request)
        {
            return this.OnAfterRequest?.Invoke(request) ?? request;
        }

        private async Task<SoapRequest> CompleteRequestAsync(Task post, SoapRequest request)
        {
            // If the post faults or is cancelled, the await rethrows and OnAfterRequest is
            // skipped. ConfigureAwait(false) means the hook may run outside the caller's
            // synchronization context.
            await post.ConfigureAwait(false);
            return CompleteRequest(request);
        }

        public Task<SoapRequest> SendAsync(SoapMessageBuilder message, string soapAction = null, IDictionary<string, string> additionalHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Contract.NotNull(message, nameof(message));
            cancellationToken.ThrowIfCancellationRequested();

            var request = this.CreateRequest(additionalHeaders, contentType: null);

            // In this overload the request, and so OnBeforeRequest, is built before
            // OnBeforeMessage runs; the attachment overload runs them in the opposite order.
            message = this.OnBeforeMessage?.Invoke(message) ?? message;

            return CompleteRequestAsync(request.PostAsync(message, soapAction, cancellationToken), request);
        }

        public Task<SoapRequest> SendAsync(SoapMessageBuilder message, string attachementId, byte[] attachement, string attachementContentType, bool attachmentIsB64 = false, string soapAction = null, IDictionary<string, string> additionalHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Contract.NotNull(message, nameof(message));
            Contract.NotNull(attachementId, nameof(attachementId));
            Contract.NotNull(attachementContentType, nameof(attachementContentType));
            Contract.NotNull(attachement, nameof(attachement));
            cancellationToken.ThrowIfCancellationRequested();

            message = this.OnBeforeMessage?.Invoke(message) ?? message;

            // Builds a two-part multipart body. The first part is the envelope, serialized with
            // the client's ProtocolVersion as a UTF-8 XOP root part under the identifier also
            // named as the multipart start; the second part is the attachment.
            var mime = HttpMimeMultipartMessage.CreateNewMultipartMessage("http://tempuri.org/0", "application/xop+xml");
            mime.AddSection("http://tempuri.org/0", null, "application/xop+xml;charset=utf-8;type=\"text/xml\"", Encoding.UTF8.GetBytes(message.ToSoapEnvelope(this.ProtocolVersion)), isBase64: false);
            mime.AddSection(attachementId, null, attachementContentType, attachement, isBase64: attachmentIsB64);

            // The multipart content type replaces ContentType for this request only.
            var request = this.CreateRequest(additionalHeaders, mime.ContentType.Value);

            return CompleteRequestAsync(request.PostAsync(mime.ToBytes(), soapAction, cancellationToken), request);
        }

        [Obsolete("Use SendAsync(SoapMessageBuilder, ...) instead")]
        public Task<SoapRequest> SendAsync(byte[] data, string soapAction = null, IDictionary<string, string> additionalHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Raw bytes bypass OnBeforeMessage and the null and cancellation checks, but still
            // pass through both request hooks.
            var request = this.CreateRequest(additionalHeaders, contentType: null);
            return CompleteRequestAsync(request.PostAsync(data, soapAction, cancellationToken), request);
        }
	}

}
