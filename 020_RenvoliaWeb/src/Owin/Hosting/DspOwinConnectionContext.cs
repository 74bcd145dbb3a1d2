/*
 * Builds the OWIN environment of one request. The constructor copies the method, scheme, path,
 * query string, protocol, headers and body of the request into the owin.* keys, and adds an empty
 * response header dictionary and an empty response body stream. The OWIN pipeline writes its
 * response into those keys. ToResult then reads them back: it builds a DspBinaryResult from the
 * status, reason phrase, Content-Type and body, and copies every other header onto the web
 * context's response. Keys are compared ordinally, and header names ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;

namespace Renvolia.Web.Owin.Hosting
{
	/// <summary>OWIN environment of a request of <see cref="DspWebServer"/>: the request keys are filled from the request, the response keys are read back by <see cref="ToResult"/></summary>
	/// <remarks>Keys and value types follow https://github.com/owin/owin/blob/master/spec/owin-1.0.0.md#31-request-data</remarks>
	public sealed class DspOwinConnectionContext : Dictionary<string, object>, IOwinConnectionContext
	{
		internal DspOwinConnectionContext(IDspWebContext context)
			: base(StringComparer.Ordinal)
		{
			Contract.NotNull(context, nameof(context));
			this.WebContext = context;

			var request = context.Request;
			// A null URI is read as "/". The URI is split at the first '?': "/a/b?x=1" gives path
			// "/a/b" and query "x=1". Without a '?', the whole URI is the path and the query is
			// empty.
			string uri = request.Uri ?? "/";
			int q = uri.IndexOf('?');

			var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			foreach (var name in request.Headers.Keys)
			{
				requestHeaders[name] = request.Headers.GetValues(name);
			}

			this["owin.Version"] = "1.0";
			this["owin.CallCancelled"] = context.Cancellation;
			this["owin.RequestMethod"] = request.HttpMethod;
			this["owin.RequestScheme"] = request.Scheme;
			// The path base stays empty, so the request path holds the whole path before the '?'.
			this["owin.RequestPathBase"] = string.Empty;
			this["owin.RequestPath"] = q < 0 ? uri : uri.Substring(0, q);
			this["owin.RequestQueryString"] = q < 0 ? string.Empty : uri.Substring(q + 1);
			this["owin.RequestProtocol"] = request.Protocol;
			this["owin.RequestHeaders"] = requestHeaders;
			// A null body becomes an empty, read-only stream, so middleware always finds a stream
			// to read.
			this["owin.RequestBody"] = new MemoryStream(request.Body ?? Array.Empty<byte>(), writable: false);
			this["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			// ToResult reads the body back with ToArray only while this key still holds a
			// MemoryStream; any other value gives an empty body.
			this["owin.ResponseBody"] = new MemoryStream();
		}

		public IDspWebContext WebContext { get; }

		/// <summary>Status, headers and body that the pipeline wrote in the response keys</summary>
		public DspResult ToResult()
		{
			// A missing or null status code means 200 OK. Convert.ToInt32 accepts any boxed
			// number, so an int or a long 404 both give NotFound.
			var status = TryGetValue("owin.ResponseStatusCode", out var code) && code != null ? (HttpStatusCode) Convert.ToInt32(code) : HttpStatusCode.OK;
			TryGetValue("owin.ResponseReasonPhrase", out var reason);

			string contentType = null;
			if (TryGetValue("owin.ResponseHeaders", out var obj) && obj is IDictionary<string, string[]> headers)
			{
				foreach (var kv in headers)
				{
					if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
					{ // set by the result
						// Content-Type goes to the result, not to the response headers. Only its
						// first value is used, and an empty or null array gives null.
						contentType = kv.Value?.Length > 0 ? kv.Value[0] : null;
						continue;
					}
					this.WebContext.Response.Headers.Set(kv.Key, kv.Value);
				}
			}

			var body = TryGetValue("owin.ResponseBody", out var stream) && stream is MemoryStream ms ? ms.ToArray() : Array.Empty<byte>();
			return new DspBinaryResult(body, contentType, status, reason as string);
		}
	}
}
