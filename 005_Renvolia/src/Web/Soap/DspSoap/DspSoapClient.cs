namespace Renvolia.Web.Soap.DspSoap
{
	using System;
	using System.Collections.Generic;
	using System.Security.Authentication;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Client;

	/// <summary>
	/// Wraps one DspWebClient bound to a base address. Each SendAsync builds its headers from
	/// per-call, per-message and client-wide values and returns a parsed DspSoapMessage. Disposing
	/// this also disposes the web client.
	/// </summary>
	public class DspSoapClient : IDisposable
	{

		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", "DspSoapClient");

		/// <summary>Underlying HTTP Client</summary>
		private DspWebClient Client { get; }

		/// <summary>Relative path of the endpoint on the server</summary>
		public string Path { get; set; }

		/// <summary>If enabled, will add "Action" and "To" values in the header of the SOAP message, as well as the correct SOAPAction HTTP header</summary>
		public bool IncludeWsaHeaders { get; set; }

		/// <summary>Expected version for the SOAP protocol used</summary>
		public SoapProtocolVersion ProtocolVersion { get; set; }

		/// <summary>Default value for the SOAP Action header for all requests (can be overriden and/or augmeted during query). May not be null but can be empty</summary>
		public string SoapAction { get; set; }

		/// <summary>If enabled, removes the default "SOAPAction" HTTP Header for all requests</summary>
		public bool DisableDefaultSoapAction { get; set; }

		/// <summary>Default Content-Type HTTP header for all requests (can be overriden)</summary>
		public string ContentType { get; set; }

		/// <summary>Default Headers for all requests (can be overriden and/or augmeted during query)</summary>
		public Dictionary<string, string> RequestHeaders { get; set; }

		/// <summary>Default User-Agent (can be overriden on a per-request basis)</summary>
		public string UserAgent { get; set; }

		/// <summary>Keep-Alive / Persistent connection mode (default: disabled)</summary>
		public bool KeepAlive { get; set; }

		/// <summary>Encoding used for the SOAP messages (default is UTF-8)</summary>
		public Encoding Encoding { get; set; } = Encoding.UTF8;

		/// <summary>Timeout for requests (default is 10.5 seconds)</summary>
		public TimeSpan Timeout { get; set; } = TimeSpan.FromMilliseconds(10500);

		/// <summary>Callback that will be called before the SOAP message is to be sent</summary>
		public Func<SoapMessageBuilder, SoapMessageBuilder> MessageFilter { get; set; }

		/// <summary>Callback that will be called before the SOAP message is to be sent (about to be serialized to XML)</summary>
		public Func<DspSettings.Post, SoapMessageBuilder, Task> OnBeforeRequest { get; set; }

		/// <summary>Callback that will be called after the request has completed (including if it failed)</summary>
		public Func<DspQuery, Exception, Task> OnAfterRequest { get; set; }

		/// <summary>Callback that will be called after the response has been parsed</summary>
		public Action<DspQuery, DspSoapMessage> OnAfterParsing { get; set; }

		public DspSoapClient(string baseAddress, string relativePath, SslProtocols secureProtocols, bool keepAlive = false)
		{
			Contract.NotNull(baseAddress, nameof(baseAddress));

			this.Path = relativePath;
			this.DisableDefaultSoapAction = false;
			this.ProtocolVersion = SoapProtocolVersion.Soap11;
			this.KeepAlive = keepAlive;

			// The web client takes the KeepAlive value as it is at this point, since the bool is
			// copied by value.
			this.Client = new DspWebClient(baseAddress)
			{
				SecureProtocols = secureProtocols,
				KeepAlive = this.KeepAlive
			};
		}

		/// <summary>Send a message to the SOAP server</summary>
		/// <param name="msg">Message to send</param>
		public Task<DspSoapMessage> SendAsync(SoapMessageBuilder msg, CancellationToken ct, bool tryParseFailedReqs = false, string soapAction = null, IDictionary<string, string> additionalHeaders = null, Func<string, bool> recognizeSoapPart = null)
		{
			Contract.NotNull(msg, nameof(msg));

			ct.ThrowIfCancellationRequested();

			// A filter may return a replacement builder. A null result keeps the original message.
			if (this.MessageFilter != null) msg = this.MessageFilter(msg) ?? msg;

			// SOAPAction
			if (string.IsNullOrEmpty(soapAction))
			{ // no soap action specified for this request
				// Precedence is the per-call action, then the message's own action, then the
				// client default unless DisableDefaultSoapAction is set. An empty message action
				// is not null, so it stops the fallback and no SOAPAction header is sent.
				soapAction = msg.SoapAction ?? (!this.DisableDefaultSoapAction ? this.SoapAction : null);
			}

			var settings = this.PrepareSettings(soapAction, additionalHeaders);

			// do the actual request, with the final message
			return this.PostAsync(settings, msg, ct, tryParseFailedReqs, recognizeSoapPart);
		}

		private DspSettings.Post PrepareSettings(string soapAction, IDictionary<string, string> additionalHeaders)
		{
			// Headers are added in this order: SOAPAction, then client defaults, then per-call
			// extras.
			var headers = new HttpHeaderCollection();

			if (!String.IsNullOrEmpty(soapAction))
			{
				headers.Add("SOAPAction", soapAction);
			}
			if (this.RequestHeaders != null)
			{
				foreach (var kvp in this.RequestHeaders)
				{
					headers.Add(kvp.Key, kvp.Value);
				}
			}
			if (additionalHeaders != null)
			{
				foreach (var kvp in additionalHeaders)
				{
					headers.Add(kvp.Key, kvp.Value);
				}
			}

			return new DspSettings.Post
			{
				Headers = headers,
				ContentType = this.ContentType ?? "text/xml; charset=utf-8",
				UserAgent = this.UserAgent
			};
		}

		/// <summary>
		/// Callback order is OnBeforeRequest before serialization, then OnAfterRequest once the
		/// transport finishes (success or failure), then OnAfterParsing with the parsed result.
		/// </summary>
		private async Task<DspSoapMessage> PostAsync(DspSettings.Post settings, SoapMessageBuilder message, CancellationToken ct, bool tryParseFailedReqs = false, Func<string, bool> recognizeSoapPart = null)
		{
			if (this.OnBeforeRequest != null)
			{
				await this.OnBeforeRequest(settings, message);
			}

			DspQuery reply = null;
			DspSoapMessage soapReply;
			try
			{
				// inject WSA headers
				message.IncludeWsaHeaders = this.IncludeWsaHeaders;
				// The envelope is serialized only here, after OnBeforeRequest, so changes made by
				// that callback are included. The WSA flag set just above replaces any value
				// already on the message.
				reply = await this.Client.PostAsync(this.Path, message.ToSoapEnvelope(this.ProtocolVersion), settings, ct);
			}
			catch (Exception e)
			{
				// Here reply is still null, so both callbacks get a null query and OnAfterParsing
				// gets a null message. "throw;" rethrows with the original stack.
				if (Sioux.IsWarning) Sioux.Warning($"Error while performing SOAP request on {this.Path}: {e.Message}");

				if (this.OnAfterRequest != null)
				{
					await this.OnAfterRequest(null, e);
				}

				if (this.OnAfterParsing != null)
				{
					this.OnAfterParsing(reply, null);
				}

				throw;
			}

			if (this.OnAfterRequest != null)
			{
				await this.OnAfterRequest(reply, null);
			}

			soapReply = null;
			// Unless tryParseFailedReqs is set, a failed request is reported without reading the
			// body. A status of 0 (no HTTP response) becomes -1, so a 500 gives Code 500 and a
			// missing response gives -1.
			if (!tryParseFailedReqs && reply.HasFailed)
			{ // in the case of a fault, the error message usually has the message, so we still try to parse it, but if ParseResponse() fails, we have enough information here
				soapReply = DspSoapMessage.Failed((reply.Response.StatusCode != 0 ? (int) reply.Response.StatusCode : -1), reply.GetWebException(), "request has failed");

				// if there is a callback, call it!
				if (this.OnAfterParsing != null)
				{
					this.OnAfterParsing(reply, soapReply);
				}

				return soapReply;
			}

			soapReply = ParseResponse(reply, recognizeSoapPart);

			// if there is a callback, call it!
			if (this.OnAfterParsing != null)
			{
				this.OnAfterParsing(reply, soapReply);
			}

			return soapReply;
		}

		private DspSoapMessage ParseResponse(DspQuery q, Func<string, bool> recognizeSoapPart = null)
		{
			// An empty or missing body yields code -6 before the content type is examined.
			string response = q.Response.GetBodyAsText(Encoding.UTF8);

			if (String.IsNullOrEmpty(response))
			{ // no content in the reply
				return DspSoapMessage.Failed(-6, new InvalidOperationException("no content in response..."), null);
			}

			// Case-insensitive substring match, so "Multipart/Related; boundary=..." qualifies.
			// Multipart replies skip the HTTP status check below.
			if (q.Response.ContentType.IndexOf("multipart", StringComparison.OrdinalIgnoreCase) >= 0)
			{ // multipart reply
				return this.ParseMultipartResponse(q, recognizeSoapPart);
			}

			// An HTML error page is reported as -6, with the page text kept in MessageText.
			if (!q.Response.IsXmlBody && response.StartsWith("<!DOCTYPE HTML ", StringComparison.OrdinalIgnoreCase))
			{ // Should be a SOAP packet, it is not !
				return DspSoapMessage.Failed(
					-6,
					new InvalidOperationException("The remote Web service return an empty HTTP body, instead of an expected SOAP envelope"),
					response
				);
			}

			// Parse may already return a failure (-5 unreadable XML, -6 not SOAP). A non-success
			// status also marks it failed but keeps its Code and any parsed fault.
			var reply = DspSoapMessage.Parse(response, q.Response.ContentType);
			reply.StatusCode = q.Response.StatusCode;
			if (!q.Response.IsSuccessStatusCode)
			{ // the HTTP code sent by the server tells us there was a problem
				reply.HasFailed = true;
			}
			return reply;
		}

		private DspSoapMessage ParseMultipartResponse(DspQuery q, System.Func<string, bool> recognizeSoapPart = null)
		{
			byte[] response = q.Response.Body.GetBytes();
			var contentType = q.Response.Headers.GetHeader("Content-Type");
			// A missing MIME-Version header defaults to 1.0.
			var mimeVersion = q.Response.Headers.GetHeader("MIME-Version") ?? new HttpHeader("MIME-Version", "1.0");
			// Returns null rather than a failed message, so SendAsync and OnAfterParsing see null
			// in this case.
			if (response == null || contentType is null)
			{ // no content in the reply
				if (Sioux.IsWarning) Sioux.Warning($"Cannot parse multipart response from {this.Client.Host}, missing required headers or body is null");
				return null;
			}

			// wrap into a MIME multipart message
			var mime = new HttpMimeMultipartMessage(response, contentType, mimeVersion);

			int? soapPart = null;
			recognizeSoapPart ??= CouldBeSoapPart;
			// The first section whose content type is accepted wins. If none is accepted, Parse
			// reports code -7.
			for (int i = 0; i < mime.Count; i++)
			{
				var sectionType = mime.GetSectionContentType(i);
				if (recognizeSoapPart(sectionType))
				{
					soapPart = i;
					break;
				}
			}

			return DspSoapMessage.Parse(mime, soapPart);
		}

		/// <summary>Determine if a MIME part with this content-type should be parsed as a SOAP message</summary>
		private bool CouldBeSoapPart(string contentType)
		{
			// "application/soap+xml" matches "soap" at index 12, and "text/xml" matches "xml" at
			// index 5.
			if (String.IsNullOrEmpty(contentType)) return false;
			// We expect something like 'text/soap+xml'  but the server sometimes don't send us the SOAP subtype and just return 'text/xml'...
			return contentType.IndexOf("soap", StringComparison.OrdinalIgnoreCase) > 0 || contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) > 0;
		}

		public void Dispose()
		{
			this.Client?.Dispose();
		}

	}

}
