namespace Renvolia.Web.Hosting
{
	using System;
	using System.Diagnostics;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// Base type for every response. ExecuteAsync writes the status, headers and body to the given
	/// response.
	/// </summary>
	public abstract class DspResult
	{
		/// <summary>
		/// A cached completed task, so methods that return "no result" do not allocate a new task
		/// on each call.
		/// </summary>
		public static readonly Task<DspResult?> NullTask = Task.FromResult<DspResult?>(null);

		public static readonly DspNoResult None = new DspNoResult();

		/// <summary>
		/// These instances are shared. DspHttpResult setters throw, so callers cannot mutate them
		/// for everyone.
		/// </summary>
		public static readonly DspHttpResult Success = new DspHttpResult(HttpStatusCode.OK, null);
		public static readonly DspHttpResult NoContent = new DspHttpResult(HttpStatusCode.NoContent, "No Content");
		public static readonly DspHttpResult NotModified = new DspHttpResult(HttpStatusCode.NotModified, "Not Modified");
		public static readonly DspHttpResult NotFound = new DspHttpResult(HttpStatusCode.NotFound, "Not Found");
		public static readonly DspHttpResult BadRequest = new DspHttpResult(HttpStatusCode.BadRequest, "Bad Request");
		public static readonly DspHttpResult Forbidden = new DspHttpResult(HttpStatusCode.Forbidden, "Access denied");
		public static readonly DspHttpResult Unauthorized = new DspHttpResult(HttpStatusCode.Unauthorized, "Unauthorized");
		public static readonly DspHttpResult MethodNotAllowed = new DspHttpResult(HttpStatusCode.MethodNotAllowed, "Method Not Allowed");
		public static readonly DspHttpResult PreconditionFailed = new DspHttpResult(HttpStatusCode.PreconditionFailed, "Precondition Failed");
		public static readonly DspHttpResult UnsupportedMediaType = new DspHttpResult(HttpStatusCode.UnsupportedMediaType, "Unsupported Media Type");
		public static readonly DspHttpResult NotImplemented = new DspHttpResult(HttpStatusCode.NotImplemented, "Not Implemented");

		protected HttpStatusCode m_statusCode;
		protected string? m_statusDescription;
		protected HttpHeaderCollection? m_customHeaders;

		public abstract Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default);

		/// <summary>
		/// Leaves the status code at 0.
		/// </summary>
		protected DspResult()
		{ }

		protected DspResult(HttpStatusCode statusCode, string? statusDescription)
		{
			m_statusCode = statusCode;
			m_statusDescription = statusDescription;
		}

		public virtual HttpStatusCode StatusCode
		{
			get => m_statusCode;
			set { m_statusCode = value; }
		}

		public virtual string? StatusDescription
		{
			get => m_statusDescription;
			set { m_statusDescription = value; }
		}

		/// <summary>
		/// Negative codes and codes of 400 or above are errors. For example, 404 is an error, while
		/// 304 and 0 are not.
		/// </summary>
		public virtual bool IsError
		{
			get => m_statusCode < 0 || m_statusCode >= HttpStatusCode.BadRequest;
		}

		/// <summary>
		/// The description is passed as null, so the status text is not taken from
		/// StatusDescription here.
		/// </summary>
		protected virtual void PrepareHeaders(DspWebResponse response)
		{
			// only configure the status code & description of the response
			// must sub-class to add headers or cookies
			response.SetStatus(m_statusCode, null);
		}

		/// <summary>Convert an instance of <see cref="object"/> to an equivalent <see cref="DspResult"/></summary>
		/// <returns>Returns <see cref="DspStringResult"/> for strings, <see cref="DspBinaryResult"/> for binary blobs, or <see cref="DspJsonResult"/> for objects.</returns>
		public static DspResult? FromObject(object? result)
		{
			// Null maps to null, not None, and an existing DspResult is returned unchanged.
			if (result is null)
			{
				return default;
			}
			if (result is DspResult dr)
			{
				return dr;
			}
			if (result is string s)
			{
				// Only an exact ordinal "<?xml " prefix counts as XML. "<?XML" or leading
				// whitespace falls through to plain text.
				if (s.StartsWith("<?xml ", StringComparison.Ordinal))
				{ // XML
					return new DspXmlResult(s);
				}
				return new DspStringResult(s, contentType: "text/plain", encoding: Encoding.UTF8);
			}
			if (result is byte[] bytes)
			{
				return new DspBinaryResult(bytes);
			}
			if (result is Slice slice)
			{
				return new DspBinaryResult(slice);
			}
			if (result is ArraySegment<byte> bytes2)
			{
				return new DspBinaryResult((Slice) bytes2);
			}
			// Only JsonValue instances become JSON. Any other object falls through to ToString
			// below.
			if (result is JsonValue)
			{ // this is cool, we have a JSON!
				return new DspJsonResult(result, CrystalJsonSettings.Json, null);
			}
			if (result is XmlDocument doc)
			{ // XML ?
				return new DspXmlDocumentResult(doc);
			}

			// by default, use ToString()
			return AsString(result.ToString(), "text/plain", Encoding.UTF8);
		}

		/// <summary>Return an empty HTTP response with the specified status code</summary>
		public static DspHttpResult AsHttp(HttpStatusCode code, string? description = null)
		{
			return new DspHttpResult(code, description);
		}

		/// <summary>Return an empty HTTP response with the specified status code</summary>
		public static DspHttpResult AsHttp(int code, string? description = null)
		{
			// The int is cast without a range check, so codes outside the enum, such as 599, are
			// accepted.
			return new DspHttpResult((HttpStatusCode) code, description);
		}

		/// <summary>Return an HTTP response initialized with an exception</summary>
		public static DspExceptionResult AsError(Exception exception, HttpStatusCode code = 0, string? description = null)
		{
			return new DspExceptionResult(exception, DspExceptionResult.ErrorFormat.Auto, code, description);
		}

		/// <summary>Redirect the client to another URL</summary>
		public static DspRedirectResult AsRedirect(string url)
		{
			return new DspRedirectResult(url);
		}

		/// <summary>Return a binary response</summary>
		public static DspBinaryResult AsBinary(byte[] data, string? contentType = null)
		{
			return new DspBinaryResult(data, contentType);
		}

		/// <summary>Return a binary response</summary>
		public static DspBinaryResult AsBinary(Slice data, string? contentType = null)
		{
			return new DspBinaryResult(data, contentType);
		}

		/// <summary>Return a text response</summary>
		public static DspStringResult AsString(string text)
		{
			// The content type is left null, and the encoding is UTF-8.
			return new DspStringResult(text, null, Encoding.UTF8);
		}

		/// <summary>Return a text response with a specific Content-Type</summary>
		public static DspStringResult AsString(string text, string? contentType, Encoding? encoding = null)
		{
			return new DspStringResult(text, contentType, encoding);
		}

		/// <summary>Return a html response with a specific Content-Type containing an HTML payload</summary>
		public static DspHtmlResult AsHtml(string html, string? contentType = null, Encoding? encoding = null)
		{
			return new DspHtmlResult(html, contentType, encoding);
		}

		/// <summary>Return a xml response with XML payload</summary>
		public static DspXmlResult AsXml(string xml)
		{
			return new DspXmlResult(xml);
		}

		/// <summary>Return a xml response with XML payload</summary>
		public static DspXmlDocumentResult AsXml(XmlDocument document)
		{
			return new DspXmlDocumentResult(document);
		}

	}

	[PublicAPI]
	public sealed class DspNoResult : DspResult
	{

		/// <summary>
		/// Writes nothing at all, not even a status, so the response is left as the caller prepared
		/// it.
		/// </summary>
		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			// Do nothing
			return Task.CompletedTask;
		}

	}

	/// <summary>Response that simply contains an HTTP status code or error result</summary>
	[DebuggerDisplay("Code={m_statusCode,d} ({m_statusCode}), Description={m_statusDescription}")]
	[PublicAPI]
	public class DspHttpResult : DspResult
	{

		public DspHttpResult(HttpStatusCode status, string? message = null)
			: base(status, message)
		{}

		/// <summary>
		/// Setters throw because shared statics such as NotFound are instances of this type. Use
		/// AsHttp to get a different status.
		/// </summary>
		public override HttpStatusCode StatusCode
		{
			get => m_statusCode;
			set => throw new InvalidOperationException();
		}

		public override string? StatusDescription
		{
			get => m_statusDescription;
			set => throw new InvalidOperationException();
		}

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response);

			PrepareHeaders(response);

			// should already be empty
			return response.SendSimpleResultAsync();
		}

		/// <summary>
		/// Prints "404 Not Found" when there is a description, or the enum name (for example "OK"
		/// for Success) when there is none.
		/// </summary>
		public override string ToString()
		{
			if (m_statusDescription == null)
				return m_statusCode.ToString();
			else
				return ((int) m_statusCode) + " " + m_statusDescription;
		}
	}

	/// <summary>Response that contains a block of content (text, HTML, XML, JSON, ...)</summary>
	[DebuggerDisplay("Status={m_statusCode,d}, ContentType={ContentType}, Encoding={Encoding}")]
	[PublicAPI]
	public abstract class DspContentResult : DspResult
	{
		protected DspContentResult(string? contentType, Encoding? encoding, HttpStatusCode statusCode, string? statusMessage)
			: base(statusCode, statusMessage)
		{
			this.ContentType = contentType;
			this.Encoding = encoding;
		}

		/// <summary>HTTP Content-Type</summary>
		public string? ContentType { get; set; }

		/// <summary>Encoding of the content</summary>
		public Encoding? Encoding { get; set; }

		/// <summary>
		/// The status is set first, then the content type and encoding.
		/// </summary>
		protected override void PrepareHeaders(DspWebResponse response)
		{
			base.PrepareHeaders(response);
			response.SetContentTypeAndEncoding(this.ContentType, this.Encoding);
		}

	}


}
