/*
 * Builds HTTP results whose ExecuteAsync first calls PrepareHeaders and then hands a body to one
 * of the DspWebResponse send methods. The types differ only in how that body is produced: a
 * string, XML, JSON serialized into a pooled buffer, JSONP text, raw bytes, a file, a stream, or a
 * multipart message. Some PrepareHeaders overrides set headers before calling the base version and
 * others after, so each type can place its own values around the shared header setup.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using JetBrains.Annotations;

	#region HttpStringResult //////////////////////////////////

	public class DspStringResult : DspContentResult
	{
		private readonly string m_text;

		/// <summary>
		/// The body may be null. Content type defaults to text/plain when none is given. Subclasses
		/// pass their own default first, so it takes precedence over this one.
		/// </summary>
		public DspStringResult([CanBeNull] string body, string contentType = null, Encoding encoding = null, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(contentType ?? "text/plain", encoding, statusCode, statusMessage)
		{
			m_text = body;
		}

		public string Text => m_text;

		/// <summary>
		/// A null body counts as length 0, matching IsEmpty.
		/// </summary>
		public int Length => m_text?.Length ?? 0;

		public bool IsEmpty => string.IsNullOrEmpty(m_text);

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			// When the response has no body encoding, the text is encoded as UTF-8.
			return response.SendTextAsync(m_text, response.BodyEncoding ?? Encoding.UTF8);
		}

		public override string ToString()
		{
			return m_text ?? String.Empty;
		}

	}

	#endregion

	#region HtmlResult /////////////////////////////////////////

	/// <summary>HTTP Result for a chunk of HTML</summary>
	public class DspHtmlResult : DspStringResult
	{
		/// <summary>
		/// Both the content type and the encoding are defaulted here, before the string base would
		/// apply text/plain.
		/// </summary>
		public DspHtmlResult(string html, string contentType = null, Encoding encoding = null, HttpStatusCode status = HttpStatusCode.OK, string statusMessage = null)
			: base(html, contentType ?? "text/html", encoding ?? Encoding.UTF8, status, statusMessage)
		{ }
	}

	#endregion

	#region XmlResult //////////////////////////////////////////

	/// <summary>HTTP Result for a chunk of XML</summary>
	public class DspXmlResult : DspStringResult
	{
		public DspXmlResult(string xmlText, string contentType = null, Encoding encoding = null, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(xmlText, contentType ?? "text/xml", encoding ?? Encoding.UTF8, statusCode, statusMessage)
		{ }

		/// <summary>
		/// The optional name table lets the parsed document share atomized names with other
		/// documents. Parse errors from LoadXml propagate to the caller.
		/// </summary>
		public System.Xml.XmlDocument ToXmlDocument(System.Xml.XmlNameTable nameTable = null)
		{
			// A null or empty body cannot be parsed, so it is rejected up front.
			if (string.IsNullOrEmpty(this.Text)) throw new InvalidOperationException("No XML body defined");

			var doc = nameTable == null ? new System.Xml.XmlDocument() : new System.Xml.XmlDocument(nameTable);
			doc.LoadXml(this.Text);
			return doc;
		}
	}

	#endregion

	#region XmlResult //////////////////////////////////////////

	public class DspXmlDocumentResult : DspContentResult
	{
		public DspXmlDocumentResult(System.Xml.XmlDocument document, string contentType = null, Encoding encoding = null, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(contentType ?? "text/xml", encoding ?? Encoding.UTF8, statusCode, statusMessage)
		{
			Contract.NotNull(document, nameof(document));
			this.XmlDocument = document;
		}

		public System.Xml.XmlDocument XmlDocument { get; }

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			//HINT: "document.ToString()" can return a wrong encoding (like UTF-16) which could be a problem
			// => make sure we use the document.Save(XmlWriter) version !

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			byte[] data;
			// The writer is disposed inside the stream's scope, before ToArray, so all buffered
			// output is flushed into the array. Writing with the response body encoding keeps the
			// XML declaration consistent with the bytes sent.
			using (var ms = new MemoryStream(4096))
			{
				using (response.Context.Profiler.Step("XmlDocument.Save(XmlWriter)", Profiling.ProfiledAction.Serialization))
				{
					var xmlWriterSettings = new System.Xml.XmlWriterSettings { Encoding = response.BodyEncoding };
					using (var writer = System.Xml.XmlWriter.Create(ms, xmlWriterSettings))
					{
						this.XmlDocument.Save(writer);
					}
				}
				data = ms.ToArray();
			}
			return response.SendResultAsync(data);
		}

		public override string ToString()
		{
			return "<" + (this.XmlDocument.DocumentElement?.Name ?? "???") + " />";
		}

	}

	#endregion

	#region JsonSignedResult /////////////////////////////////////

	/// <summary>
	/// Serializes like DspJsonResult but also adds a signature header computed over the exact bytes
	/// being sent. It can add any extra headers too.
	/// </summary>
	public class DspSignedJsonResult : DspJsonResult
	{
		public Func<Slice, HttpHeader> MakeSignature { get; }

		public List<HttpHeader> AdditionnalHeaders { get; }

		/// <summary>
		/// The signature callback is stored without a null check. It is first invoked during
		/// ExecuteAsync.
		/// </summary>
		public DspSignedJsonResult(
			object data,
			Func<Slice,HttpHeader> makeSignature,
			List<HttpHeader> additionnalHeaders = null,
			CrystalJsonSettings settings = null,
			ICrystalJsonTypeResolver customResolver = null,
			string contentType = null,
			HttpStatusCode statusCode = HttpStatusCode.OK,
			string statusMessage = null
		)
			: base(data, settings, customResolver, contentType, statusCode, statusMessage)
		{
			this.MakeSignature = makeSignature!;
			this.AdditionnalHeaders = additionnalHeaders;
		}

		public override async Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			var pool = System.Buffers.ArrayPool<byte>.Shared;
			Slice bytes;
			using (response.Context.Profiler.Step("CrystalJson.Serialize", Profiling.ProfiledAction.Serialization))
			{
				// The buffer comes from the shared pool and must be handed back after sending.
				bytes = CrystalJson.ToBuffer(this.Data, this.Settings, this.Resolver, pool);
			}
			// The signature is built from the serialized bytes and added before the body is sent,
			// because headers cannot change once sending starts.
			response.Headers.Add(this.MakeSignature(bytes));
			if (this.AdditionnalHeaders != null && this.AdditionnalHeaders.Count > 0)
			{
				foreach (var h in this.AdditionnalHeaders)
				{
					response.Headers.Add(h);
				}
			}
			try
			{
				await response.SendResultAsync(bytes);
			}
			finally
			{
				// The backing array goes back to the pool even if sending fails. The return is
				// skipped when the slice is empty.
				if (!bytes.IsEmpty) pool.Return(bytes.Array!);
			}
		}

	}

	#endregion

	#region JsonResult //////////////////////////////////////////

	[DebuggerDisplay("Data={" + nameof(Data) + "}, Status={" + nameof(m_statusCode) + ",d}, ContentType={" + nameof(ContentType) + "}")]
	public class DspJsonResult : DspContentResult
	{

		/// <summary>
		/// A static default read at construction time. Changing it affects only results created
		/// afterwards.
		/// </summary>
		public static CrystalJsonSettings DefaultJsonSettings = CrystalJsonSettings.JsonCompact;

		/// <summary>
		/// The content type defaults to application/json and the encoding is always UTF-8. Null
		/// settings and null resolvers fall back to the shared defaults.
		/// </summary>
		public DspJsonResult(
			object data,
			CrystalJsonSettings settings = null,
			ICrystalJsonTypeResolver customResolver = null,
			string contentType = null,
			HttpStatusCode statusCode = HttpStatusCode.OK,
			string statusMessage = null
		)
			: base(contentType ?? "application/json", Encoding.UTF8, statusCode, statusMessage)
		{
			this.Data = data;
			this.Settings = settings ?? DefaultJsonSettings;
			this.Resolver = customResolver ?? CrystalJson.DefaultResolver;
		}

		public object Data { get; }

		public CrystalJsonSettings Settings { get; }

		public ICrystalJsonTypeResolver Resolver { get; }

		/// <summary>
		/// Produces the same JSON as ExecuteAsync, unless other settings are supplied. The stored
		/// resolver is always used.
		/// </summary>
		public string Serialize(CrystalJsonSettings settings = null)
		{
			return CrystalJson.Serialize(this.Data, settings ?? this.Settings, this.Resolver);
		}

		public override async Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			// Serializing into a pooled buffer avoids an intermediate string. The finally block
			// returns the array once the send completes.
			var pool = System.Buffers.ArrayPool<byte>.Shared;
			Slice bytes;
			using (response.Context.Profiler.Step("CrystalJson.Serialize", Profiling.ProfiledAction.Serialization))
			{
				bytes = CrystalJson.ToBuffer(this.Data, this.Settings, this.Resolver, pool);
			}
			try
			{
				await response.SendResultAsync(bytes);
			}
			finally
			{
				if (!bytes.IsEmpty) pool.Return(bytes.Array!);
			}
		}

		public object ToDynamic()
		{
			// Wraps Data for dynamic member access, e.g. from a Razor template.
			return Templating.Razor.AnonymousTypeDynamicHelper.WrapObject(this.Data);
		}

	}

	#endregion

	#region JsonPResult /////////////////////////////////////////

	[DebuggerDisplay("Code={" + nameof(m_statusCode) + ",d}, Callback={Callback}, Data={m_data}, ContentType={" + nameof(ContentType) + "}")]
	public class DspJsonPResult : DspJsonResult
	{

		/// <summary>
		/// Content type defaults to text/javascript. JSON defaults are then resolved by the base
		/// constructor.
		/// </summary>
		public DspJsonPResult(string callback,
			object data,
			CrystalJsonSettings settings = null,
			ICrystalJsonTypeResolver customResolver = null,
			string contentType = null,
			HttpStatusCode statusCode = HttpStatusCode.OK,
			string statusMessage = null
		)
			: base(data, settings, customResolver, contentType ?? "text/javascript", statusCode, statusMessage)
		{
			this.Callback = callback;
		}

		public string Callback { get; }

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			// Output has the form callback(json); followed by a line break. For example, callback
			// "cb" and data {a:1} give cb({"a":1});. The callback text is written as given.
			var sb = new StringBuilder(512);
			using (var sw = new StringWriter(sb))
			{
				sw.Write(this.Callback);
				sw.Write('(');
				using (response.Context.Profiler.Step("CrystalJson.Serialize", Profiling.ProfiledAction.Serialization))
				{
					CrystalJson.SerializeTo(sw, this.Data, this.Settings, this.Resolver);
				}
				sw.WriteLine(");");
			}

			// The text is sent with this result's own Encoding, which the JSON base fixes to
			// UTF-8.
			return response.SendTextAsync(sb.ToString(), this.Encoding);
		}
	}

	#endregion

	#region JsonTextResult //////////////////////////////////////////

	public class DspJsonTextResult : DspStringResult
	{
		/// <summary>
		/// The text is sent as is, with no serialization. The caller must supply JSON that is
		/// already valid.
		/// </summary>
		public DspJsonTextResult(string jsonText, string contentType = null, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(jsonText, contentType ?? "application/json", Encoding.UTF8, statusCode, statusMessage)
		{ }

	}

	#endregion

	#region BinaryResult ////////////////////////////////////////

	/// <summary>
	/// Sends raw bytes with no body encoding. The content type defaults to
	/// application/octet-stream.
	/// </summary>
	[DebuggerDisplay("Code={" + nameof(m_statusCode) + ",d}, Data=[{" + nameof(m_data) + ".Count}], ContentType={" + nameof(ContentType) + "}")]
	public class DspBinaryResult : DspContentResult
	{
		private readonly Slice m_data;

		public DspBinaryResult([NotNull] byte[] data, string contentType = null, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(contentType ?? "application/octet-stream", null, statusCode, statusMessage)
		{
			Contract.NotNull(data);
			// Wraps the array as a slice over its whole length.
			m_data = data.AsSlice();
		}

		public DspBinaryResult(Slice data, string contentType = null, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(contentType ?? "application/octet-stream", null, statusCode, statusMessage)
		{
			m_data = data;
		}

		public Slice Data => m_data;

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			return response.SendResultAsync(m_data);
		}

		public override string ToString()
		{
			// Shows only the byte count, e.g. "{ 42 }".
			return "{ " + m_data.Count + " }";
		}

	}

	#endregion

	#region FileResult /////////////////////////////////////////

	[DebuggerDisplay("Code={" + nameof(m_statusCode) + ",d}, Path={Path}, DspStreamResult={" + nameof(ContentType) + "}")]
	public class DspFileResult : DspContentResult
	{
		/// <summary>
		/// When no content type is given, it is guessed from the path's extension, falling back to
		/// application/octet-stream.
		/// </summary>
		public DspFileResult(
			string path,
			string contentType = null,
			HttpStatusCode statusCode = HttpStatusCode.OK,
			string statusMessage = null
		)
			: base(contentType ?? MimeType.GuessFromUri(path) ?? "application/octet-stream", null, statusCode, statusMessage)
		{
			Contract.NotNull(path);
			this.Path = path;
		}

		public DspFileResult(
			FileInfo file,
			string contentType = null,
			HttpStatusCode statusCode = HttpStatusCode.OK,
			string statusMessage = null
		)
			: base(contentType ?? MimeType.GuessFromUri(file.FullName) ?? "application/octet-stream", null, statusCode, statusMessage)
		{
			Contract.NotNull(file);
			this.Info = file;
			this.Path = file.FullName;
		}

		public string Path { get; }

		/// <summary>
		/// Set only by the FileInfo constructor. When present, ExecuteAsync sends it in preference
		/// to Path.
		/// </summary>
		public FileInfo Info { get; }

		/// <summary>
		/// When set, this value is used verbatim and overrides FileName.
		/// </summary>
		public string ContentDisposition { get; set; }

		/// <summary>
		/// When ContentDisposition is empty, a non-blank FileName produces an "attachment;
		/// filename=..." header.
		/// </summary>
		public string FileName { get; set; }

		/// <summary>Return True if the specified content-type correspond to a format that is already compressed</summary>
		/// <param name="contentType">MIME content-type</param>
		/// <returns>True if the content-type is considered compressed (no need to compressed the response)</returns>
		public static bool IsProbablyAlreadyCompressedContentType(string contentType)
		{
			if (string.IsNullOrEmpty(contentType)) return false;
			// The decision rests on the MIME top-level type. Images count as compressed except
			// icons and BMP, and so do audio and video. Among application types only zip and gzip
			// count, and anything else counts as uncompressed.
			switch (MimeType.GetType(contentType))
			{
				case "image":
				{ // "image/bmp" can be compressed
					if (contentType == "image/x-icon")
					{ // icons are very small, so compression is not very useful...
						return false;
					}
					// Images other than icons continue below. For example, "image/png" returns
					// true and "image/bmp" returns false.
					break;
				}
				case "application":
				{
					if (contentType == "application/zip")
						return true;
					return contentType == "application/x-gzip";
				}
				case "audio":
				case "video":
				{
					return true;
				}
				default:
				{ // so far all other text-based formats can be efficiently compressed
					return false;
				}
			}
			if (contentType == "image/bmp") return false;

			return true;
		}

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			if (this.Info != null)
			{
				return response.SendFileAsync(this.Info);
			}
			else
			{
				return response.SendFileAsync(this.Path);
			}
		}

		protected override void PrepareHeaders(DspWebResponse response)
		{
			base.PrepareHeaders(response);

			// Content-Disposition is added at most once: the explicit value wins, otherwise a
			// header is built from FileName.
			if (!String.IsNullOrWhiteSpace(this.ContentDisposition))
			{ // custom declaration of Content-Disposition
				response.Headers.Add("Content-Disposition", this.ContentDisposition);
			}
			else if (!string.IsNullOrWhiteSpace(this.FileName))
			{
				// The file name is encoded for safe use inside the header value.
				response.Headers.Add("Content-Disposition", "attachment; filename=" + HttpHeader.EncodeValue(this.FileName, true));
			}
			// The hint is set only in Auto mode, so an explicit compression setting is left
			// as configured.
			if (response.DynamicCompression == DspDynamicCompressionMode.Auto
				&& IsProbablyAlreadyCompressedContentType(response.ContentType))
			{ // we don't expect any gain from compressing those kinds of content
				response.HintBodyAlreadyCompressed = true;
			}
		}

		public override string ToString()
		{
			return "file://" + this.Path;
		}
	}

	#endregion

	#region StreamResult //////////////////////////////////////////

	[DebuggerDisplay("Code={" + nameof(m_statusCode) + ",d}, ContentType={" + nameof(ContentType) + "}")]
	public abstract class DspStreamResult : DspResult
	{
		protected DspStreamResult(string contentType, HttpStatusCode statusCode, string statusMessage)
			: base(statusCode, statusMessage)
		{
			this.ContentType = contentType;
		}

		public string ContentType { get; set; }

		/// <summary>
		/// Called once per ExecuteAsync. The caller takes ownership and disposes the returned
		/// stream.
		/// </summary>
		public abstract Task<Stream> OpenStreamAsync(CancellationToken cancellationToken);

		public override async Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			// The stream is disposed after sending, even when sending fails.
			using (var stream = await OpenStreamAsync(cancellationToken))
			{
				await response.SendStreamAsync(stream).ConfigureAwait(false);
			}
		}

		protected override void PrepareHeaders(DspWebResponse response)
		{
			base.PrepareHeaders(response);
			// No encoding is given, so only the content type is applied.
			response.SetContentTypeAndEncoding(this.ContentType, null);
		}

	}

	#endregion

	#region Content Helpers

	[DebuggerDisplay("Code={" + nameof(m_statusCode) + ",d}, Name={Metadata.Name}, Size={Metadata.Size}, ContentType={" + nameof(ContentType) + "}")]
	public class DspMetadataResult : DspStreamResult
	{
		/// <summary>
		/// Content type precedence is the explicit argument, then the metadata's own type, then
		/// application/octet-stream.
		/// </summary>
		public DspMetadataResult(IDspContentMetadata content, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null, string contentType = null)
			: base(contentType ?? content.ContentType ?? "application/octet-stream", statusCode, statusMessage)
		{
			Contract.NotNull(content, nameof(content));
			this.Metadata = content;
		}

		public IDspContentMetadata Metadata { get; }

		public override Task<Stream> OpenStreamAsync(CancellationToken cancellationToken)
		{
			return this.Metadata.OpenAsync(cancellationToken);
		}

		/// <summary>
		/// ETag, Last-Modified and expiration are set only when the metadata provides them. The
		/// base is called last, so the stream content type is applied after these cache headers.
		/// </summary>
		protected override void PrepareHeaders(DspWebResponse response)
		{
			string eTag = this.Metadata.ETag;
			if (eTag != null) response.ETag = eTag;
			var m = this.Metadata.LastModifiedUtc;
			if (m != null) response.LastModified = m.Value;
			var e = this.Metadata.Expiration;
			if (e != null) response.SetExpiration(e);
			base.PrepareHeaders(response);
		}
	}

	public class DspStreamContentResult : DspStreamResult
	{
		/// <summary>
		/// A factory rather than a stream, so each execution gets a fresh stream that the base
		/// disposes.
		/// </summary>
		private Func<Stream> GetStream { get; }

		public DspStreamContentResult(Func<Stream> getStream, string contentType, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(contentType, statusCode, statusMessage)
		{
			Contract.NotNull(getStream, nameof(getStream));
			this.GetStream = getStream;
		}

		public override Task<Stream> OpenStreamAsync(CancellationToken cancellationToken)
		{
			// The factory runs synchronously. Any exception it throws escapes before a task is
			// returned.
			return Task.FromResult(this.GetStream());
		}
	}

	#endregion

	#region MultipartResult ////////////////////////////////////

	public class DspMultipartResult : DspResult
	{
		private HttpMimeMultipartMessage m_multipartMessage;

		public DspMultipartResult(HttpMimeMultipartMessage multipartMessage, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(statusCode, statusMessage)
		{
			Contract.NotNull(multipartMessage, nameof(multipartMessage));
			m_multipartMessage = multipartMessage;
		}

		/// <summary>
		/// The message supplies both the content type and the MIME-Version header. These are set
		/// before the base header setup.
		/// </summary>
		protected override void PrepareHeaders(DspWebResponse response)
		{
			response.ContentType = m_multipartMessage.ContentType.Value;
			response.Headers.Add(m_multipartMessage.MimeVersion);
			base.PrepareHeaders(response);
		}

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			// Code and Message are defaulted (200 OK)
			PrepareHeaders(response);

			// The whole multipart message is rendered to one byte array before sending.
			return response.SendResultAsync(m_multipartMessage.ToBytes());
		}
	}

	#endregion

}
