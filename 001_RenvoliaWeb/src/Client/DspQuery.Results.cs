using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Serialization;
using Renvolia.Tools;

namespace Renvolia.Web.Client;

/// <summary>Represents a HTTP Request/Response interaction</summary>
[DebuggerDisplay("Id={Id}, State={State}, {Request.Method.ToString(),nq} {Scheme,nq}://{Request.Host,nq}{Request.Url,nq} => {Response.StatusCode} {Response.ReasonPhrase ?? \"-\"}")]
public partial class DspQuery
{
	/// <summary>
	/// Incremented with Interlocked for each new query, so Ids are unique within the process and
	/// the first one is 1.
	/// </summary>
	private static long s_idCounter;

	private DspQueryState m_state;
	private long m_tsTotal;
	private long m_tsConnection;
	private long m_tsSend;
	private long m_tsWait;
	private long m_tsDownload;
	/// <summary>
	/// Filled on first access to Uri. Later changes to Request.Url or Request.Host are not
	/// reflected.
	/// </summary>
	private Uri? m_cachedUri;

	internal DspQuery(DspWebClient client, HttpMethod method, string hostHeader, string requestUri, HttpHeaderCollection headers)
	{
		// Requests are always created as HTTP/1.1, and the response is linked back to its request
		// from the start.
		var req = new HttpRequestMessage(HttpVersion.Version11, method, requestUri, hostHeader, headers);
		var resp = new HttpResponseMessage(){ RequestMessage = req };

		this.Client = client;
		this.Request = req;
		this.Response = resp;
		// Follows the client's mode unless that is Never. It can still be changed per query before
		// PackHeaders runs.
		this.AllowContentCompression = client.ResponseCompressionMode != DspDynamicCompressionMode.None;
	}

	public DspQueryState State
	{
		get => m_state;
		internal set => m_state = value;
	}

	public DspWebClient Client { get; }

	public Uri Uri => m_cachedUri ??= this.ComputeUri();

	private Uri ComputeUri()
	{
		// A CONNECT target is just the host and port, so the path is left out.
		if (this.Request.Method == HttpMethod.Connect)
		{ // CONNECT URI: "host:port"
			return new Uri(this.Scheme + "://" + this.Request.Host, UriKind.Absolute);
		}

		// A Url containing "://" is used as is and Host is ignored; anything else is appended to
		// scheme and host.
		if (this.Request.Url.IndexOf("://", StringComparison.Ordinal) >= 0)
		{ // absolute URL
			return new Uri(this.Request.Url, UriKind.Absolute);
		}

		// relative path      
		return new Uri(this.Scheme + "://" + this.Request.Host + this.Request.Url, UriKind.Absolute);
	}

	/// <summary>
	/// Comes only from the client's Secure flag, never from the Url text.
	/// </summary>
	public string Scheme => this.Client.Secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

	/// <summary>URL of the proxy server used to send this query (or <c>null</c>).</summary>
	public Uri? ProxyUri { get; internal set; }

	/// <summary>Indique si cette requête a été envoyée par un proxy</summary>
	public bool HasProxy => this.ProxyUri != null;

	/// <summary>Message HTTP envoyé par le client</summary>
	public HttpRequestMessage Request { get; }

	/// <summary>Messages HTTP envoyé par le serveur</summary>
	public HttpResponseMessage Response { get; }

	public bool AllowContentCompression { get; set; }

	/// <summary>True si la requête/réponse peut être closed sans reset de la connexion</summary>
	public bool StillConnected { get; internal set; }

	/// <summary>Index de la requête sur la conneixon (commence à 0, augmente de 1 à chaque nouvelle requête)</summary>
	public long Index { get; internal set; }

	#region Timings...

	/// <summary>Nombre de ticks utilisé par la requête (envoi + attente + téléchargement)</summary>
	public long TotalTicks { get => m_tsTotal; internal set => m_tsTotal = value; }

	/// <summary>Temps utilisé par la requête (envoi + attente + téléchargement)</summary>
	public TimeSpan TotalDuration => HiPerfTimer.GetDuration(m_tsTotal);

	/// <summary>Nombre de ticks utilisé pour ouvrir la connexion vers le serveur</summary>
	public long ConnectionTicks { get => m_tsConnection; internal set => m_tsConnection = value; }

	/// <summary>Temps utilisé pour ouvrir la connexion vers le serveur</summary>
	public TimeSpan ConnectionDuration => HiPerfTimer.GetDuration(m_tsConnection);

	/// <summary>Nombre de ticks utilisé pour envoyer la requête</summary>
	public long SendTicks { get => m_tsSend; internal set => m_tsSend = value; }

	/// <summary>Temps utilisé pour envoyer la requête</summary>
	public TimeSpan SendDuration => HiPerfTimer.GetDuration(m_tsSend);

	/// <summary>Nombre de ticks utilisé pour attendre la réponse</summary>
	public long WaitTicks { get => m_tsWait; internal set => m_tsWait = value; }

	/// <summary>Temps utilisé pour attendre la réponse</summary>
	public TimeSpan WaitDuration => HiPerfTimer.GetDuration(m_tsWait);

	/// <summary>Nombre de ticks utilisées pour télécharger la réponse</summary>
	public long DownloadTicks { get => m_tsDownload; internal set => m_tsDownload = value; }

	/// <summary>Temps utilisé pour télécharger la réponse</summary>
	public TimeSpan DownloadDuration => HiPerfTimer.GetDuration(m_tsDownload);

	#endregion

	#region Exceptions...

	/// <summary>
	/// Only checks the state: a completed query with a 500 status still counts as completed.
	/// </summary>
	public bool HasCompleted => m_state == DspQueryState.Completed;

	/// <summary>
	/// True for any state other than Completed, or for a status below 200 or at least 400.
	/// </summary>
	public bool HasFailed => m_state != DspQueryState.Completed || this.Response.HasFailed;

	/// <summary>Throw a WebException if the query has failed</summary>
	/// <seealso cref="GetWebException"/>
	public DspQuery ThrowIfFailed()
	{
		var ex = this.GetWebException();
		if (ex != null) throw ex;
		return this;
	}

	/// <summary>Generate a WebException if the query has failed</summary>
	/// <returns>null if the query was succesfull</returns>
	[SuppressMessage("ReSharper", "MemberCanBeMadeStatic.Global", Justification = "Empêche l'inlining de la méthode; ne sert pas à WebClient uniquement; peut être override...")]
	public DspWebException? GetWebException()
	{
		// The state when the query stopped tells which step failed, and that step picks the
		// WebExceptionStatus.
		switch (m_state)
		{
			case DspQueryState.Completed:
			{
				if (this.Response.HasFailed)
				{
					// A 1xx status is outside 200–399, so it also ends up as a ProtocolError.
					return new DspWebException(this, WebExceptionStatus.ProtocolError);
				}
				return null;
			}

			case DspQueryState.Connecting:
			{
				return new DspWebException(this, WebExceptionStatus.ConnectFailure, "Could not connect to the server");
			}

			case DspQueryState.WaitingForReply:
			{
				// Stopping here is always reported as Timeout, whatever actually interrupted the
				// wait.
				return new DspWebException(this, WebExceptionStatus.Timeout, "The server did not respond in time to the request");
			}

			case DspQueryState.ReadingResponse:
			{
				return new DspWebException(this, WebExceptionStatus.ReceiveFailure, "A timeout occurred before receiving a complete response from the server");
			}

			case DspQueryState.ReadingBody:
			{
				return new DspWebException(this, WebExceptionStatus.ReceiveFailure, "A timeout occurred while downloading the response body from the server");
			}

			case DspQueryState.SendingHeaders:
			{
				return new DspWebException(this, WebExceptionStatus.SendFailure, "Could not send the request to the server");
			}

			case DspQueryState.SendingBody:
			{
				return new DspWebException(this, WebExceptionStatus.SendFailure, "Could not send the request body to the server");
			}

			case DspQueryState.ProxyConnect:
			{
				return new DspWebException(this, WebExceptionStatus.RequestProhibitedByProxy, "Request was denied by the proxy");
			}

			default:
			{
				// Any other state, including ones before connecting, reports the state name in the
				// message.
				return new DspWebException(this, WebExceptionStatus.UnknownError, $"The request failed at step {m_state}");
			}
		}
	}

	#endregion

	#region Status

	/// <summary>Assert that the query as successfull (200 OK)</summary>
	public DspQuery ExpectSuccess()
	{
		// Only exactly 200 passes, so 201 or 204 will throw.
		return this.ExpectStatus(HttpStatusCode.OK);
	}

	public DspQuery ExpectStatus(HttpStatusCode status)
	{
		var resp = this.Response;
		if (resp.StatusCode != status)
		{ // didn't got the expected status code
			// => +/- try to throw a detailled Exception
			this.ThrowIfFailed();
			// => if no exception thrown, ThrowIfFailed() lost track of that error...
			throw new DspWebException(this, WebExceptionStatus.ProtocolError);
		}
		// Returns the query so calls can be chained.
		return this;
	}

	#endregion

	#region JSON...

	private void EnsureHasCompleted()
	{
		if (!this.HasCompleted)
		{
			// Every result reader checks this first, so a query that stopped mid-way throws
			// instead of reading a partial body.
			throw ThrowHelper.InvalidOperationException("HTTP Query did not complete successfully.");
		}
	}

	/// <summary>Lit le contenu de la réponse en tant que valeur JSON</summary>
	/// <param name="required">Si <c>true</c> et que la réponse n'a pas de contenu, une exception est lancée.</param>
	public JsonValue ResultAsJson(bool required = false)
	{
		EnsureHasCompleted();

		// A missing body is JsonNull unless the caller requires content.
		if (!this.Response.HasBody)
		{
			if (required)
			{
				throw FailJsonBodyRequired();
			}
			return JsonNull.Null;
		}

		// A body that is present but not recognized as JSON throws instead of returning null.
		if (!this.Response.IsJsonBody)
		{
			throw FailBodyIsNotJson();
		}

		var json = this.Response.GetBodyAsJson();
		// A body whose value is JSON null is treated like a missing body when required.
		if (required && json.IsNull)
		{
			throw FailJsonBodyRequired();
		}
		return json;
	}

	/// <summary>Lit le contenu de la réponse en tant qu'objet JSON</summary>
	public JsonObject? ResultAsJsonObject(bool required = false)
	{
		var json = ResultAsJson(required);
		// Both a missing body and a JSON null come back as null.
		if (json.Type == JsonType.Null)
		{
			return null;
		}
		if (!json.IsMap)
		{
			throw FailJsonObjectRequired();
		}
		return (JsonObject) json;
	}

	/// <summary>Lit le contenu de la réponse en tant qu'array JSON</summary>
	public JsonArray? ResultAsJsonArray(bool required = false)
	{
		var json = ResultAsJson(required);
		if (json.Type == JsonType.Null)
		{
			return null;
		}
		if (!json.IsArray)
		{
			throw FailJsonArrayRequired();
		}
		return (JsonArray) json;
	}

	/// <summary>Retourne un objet JSON typé dynamique à partir du résultat</summary>
	[Obsolete("Please try to use JSON or XML directly!")]
	public object? ResultAsDynamic(ICrystalTypeResolver? resolver = null)
	{
		EnsureHasCompleted();

		if (!this.Response.HasBody)
		{
			return null;
		}

		if (this.Response.IsJsonBody)
		{
			var dyn = this.Response.GetBodyAsJson();
			// A null resolver is allowed, but a non-null one must implement the JSON resolver
			// interface.
			if (resolver != null && resolver is not ICrystalJsonTypeResolver)
			{
				throw new InvalidOperationException($"Specified resolver of type {resolver.GetType()} cannot resolve JSON data because it does not implement ICrystalJsonTypeResolver");
			}
			return dyn.ToDynamic(resolver as ICrystalJsonTypeResolver);
		}

		if (this.Response.IsXmlBody)
		{ // deserialize xml ?
			throw new NotImplementedException("XML deserialization to dynamic is not implemented");
		}

		throw new FormatException("The body format could not be recognized");
	}

	/// <summary>
	/// Kept out of line so callers carry only the call, not the exception construction.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static Exception FailJsonBodyRequired()
	{
		return new ArgumentException("Required JSON body is missing or is null.");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static Exception FailBodyIsNotJson()
	{
		return new JsonSyntaxException("The body does not seem to be a JSON document.");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static Exception FailJsonObjectRequired()
	{
		return new JsonSyntaxException("The body contains a JSON value, but it is not an Object.");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static Exception FailJsonArrayRequired()
	{
		return new JsonSyntaxException("The body contains a JSON value, but it is not an Array.");
	}

	/// <summary>Lit le contenu de la réponse en tant qu'instance de <typeparamref name="T"/></summary>
	/// <param name="required">Si <c>true</c> et que la réponse n'a pas de contenu, une exception est lancée. Sinon, la valeur <c>default</c> sera retourné.</param>
	/// <param name="customResolver">Resolver spécifique utilisé lors du binding (optionnel)</param>
	/// <returns>
	/// Le résultat de la désérialization; ou <c>default</c> si la réponse est vide et que required vaut <c>false</c>.
	/// </returns>
	[return: MaybeNull]
	public T ResultAs<T>(bool required = false, CrystalJsonTypeResolver? customResolver = null)
	{
		EnsureHasCompleted();

		if (!this.Response.HasBody)
		{
			if (required)
			{
				throw FailJsonBodyRequired();
			}
			return default;
		}

		if (this.Response.IsJsonBody)
		{
			var json = this.Response.GetBodyAsJson();

			if (required && json.IsNullOrMissing())
			{
				throw FailJsonBodyRequired();
			}

			// The default resolver and null both go through the parameterless overload.
			if (customResolver is null || customResolver == CrystalJson.DefaultResolver)
			{
				return json.As<T>();
			}

			return json.As<T>(customResolver);
		}

		if (this.Response.IsXmlBody)
		{
			throw new NotImplementedException("XML deserialization is not implemented.");
		}

		throw new FormatException("The body format could not be recognized.");
	}

	/// <summary>Décode un résultat Json (array) dynamique en un tableau d'objets typés</summary>
	[Obsolete("Use ResultAsJsonArray() instead!")]
	[return: MaybeNull]
	public T[] ResultAsArray<T>(bool required = false, CrystalJsonTypeResolver? customResolver = null)
	{
		EnsureHasCompleted();

		var response = this.Response;
		if (!response.HasBody)
		{
			if (required)
			{
				throw FailJsonBodyRequired();
			}

			return null;
		}

		if (response.IsJsonBody)
		{
			var json = response.GetBodyAsJson();

			if (required && json.IsNullOrMissing())
			{
				throw FailJsonBodyRequired();
			}
			return JsonArray.BindArray<T>(json, customResolver, false);
		}

		if (response.IsXmlBody)
		{
			throw new NotImplementedException("XML deserialization is not implemented");
		}

		throw new FormatException("The body format could not be recognized");

	}

	/// <summary>Décode un résultat Json (array) dynamique en un tableau d'objets typés</summary>
	[Obsolete("Use ResultAsJsonArray() instead!")]
	[return: MaybeNull]
	public List<T> ResultAsList<T>(bool required = false, CrystalJsonTypeResolver? customResolver = null)
	{
		EnsureHasCompleted();

		var response = this.Response;
		if (!response.HasBody)
		{
			if (required)
			{
				throw FailJsonBodyRequired();
			}
			return null;
		}

		if (response.IsJsonBody)
		{
			var json = response.GetBodyAsJson();

			if (required && json.IsNullOrMissing())
			{
				throw FailJsonBodyRequired();
			}
			return JsonArray.BindList<T>(json, customResolver, false);
		}

		if (response.IsXmlBody)
		{
			throw new NotImplementedException("XML deserialization is not implemented");
		}

		throw new FormatException("The body format could not be recognized");
	}

	/// <summary>Alloue le message envoyé par le client</summary>
	/// <remarks>Doit être appellé avant d'écrire les headers</remarks>
	internal void PackHeaders(HttpHeadersBuilder builder, long? contentLength = null)
	{

		// Order of the block: request line, Host, Content-Length, Accept-Encoding, the request's
		// own headers, then the blank line ending the header block. A null Host falls back to the
		// connection's host and port.
		var req = this.Request;

		// Request-Line = Method Url HTTP-Version CRLF
		// Method = Command (GET, POST, ...)

		builder.AppendHttpRequestLine(req.Method.Method, req.Url, HeaderTokens.Http11Suffix);

		/*
		Header Line:
			name: value
			name: value1, value2, value3
			name: value [space] + more value
		*/

		builder.AppendHeaderName(HeaderTokens.Host).AppendHeaderValue(req.Host ?? this.Client.Connection.HostAndPort);

		// A non-null body array, even a zero-length one, produces Content-Length. An explicit
		// contentLength wins over Body.Count.
		if (req.Body.Array != null || contentLength.HasValue)
		{
			builder.AppendHeaderName(HeaderTokens.ContentLength).AppendHeaderValue(contentLength.HasValue ? contentLength.Value :  req.Body.Count);
		}

		if (this.AllowContentCompression)
		{
			// Appended as a raw pre-built line, since the token already holds its name, value and
			// CRLF.
			builder.Append(HeaderTokens.AcceptEncodingGzip);
		}

		// The request's own headers come after the generated ones.
		if (req.Headers.Count > 0)
		{
			req.Headers.AppendTo(builder);
		}

		// falling an empty line at the end
		builder.NewLine();

		// HEADER ONLY (no body)
	}

	/// <summary>
	/// Tokens are converted to ASCII once and reused for every request.
	/// </summary>
	internal static class HeaderTokens
	{
		public static readonly string CrLf = "\r\n";
		public static readonly string Http10Protocol = "HTTP/1.0";
		public static readonly string Http11Protocol = "HTTP/1.1";
		public static readonly AsciiString Http10Suffix = AsciiString.FromString(Http10Protocol, false);
		public static readonly AsciiString Http11Suffix = AsciiString.FromString(Http11Protocol, false);
		public static readonly AsciiString ContentLength = AsciiString.FromString("Content-Length", false);
		public static readonly AsciiString Host = AsciiString.FromString("Host", false);
		/// <summary>
		/// Unlike the other tokens, this one is a complete header line ending in CRLF, because
		/// PackHeaders appends it raw.
		/// </summary>
		public static readonly AsciiString AcceptEncodingGzip = AsciiString.FromString("Accept-Encoding: gzip\r\n", false);
	}

	#endregion

}
