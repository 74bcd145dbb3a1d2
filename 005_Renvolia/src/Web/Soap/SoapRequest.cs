using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking;
using Renvolia.Threading;
using Renvolia.Tools;

namespace Renvolia.Web.Soap
{
	/// <summary>
	/// One request runs at a time per instance; each PostAsync resets the result properties, and
	/// the outcome of the last call is read from them afterwards.
	/// </summary>
	public class SoapRequest
	{

		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", "SoapRequest");

		/// <summary>Default Content Type (HTTP Header "Content-Type") used for SOAP 1.1 requests</summary>
		public const string DefaultContentType = "text/xml; charset=utf-8";
		/// <summary>HTTP Header "SOAPAction"</summary>
		public const string SoapActionHeader = "SOAPAction";

		// Error codes:
		// -1 : WebException
		// -2 : InvalidOperationException (des URl vu ne ThreadPool peuvent pas passer, car le ThreadPool est full)
		// -3 : Exception méchante
		// -4: TreadAbortException

		public const int ErrorUnknownWebException = -1;
		public const int ErrorInvalidOperation = -2;
		/// <summary>On a planté à cause d'une autre exception que WebException ou ThreadAbort ou InvalidOperation</summary>
		public const int ErrorLocalException = -3;
		public const int ErrorThreadAborted = -4;
		public const int ErrorInvalidXml = -5;
		public const int ErrorInvalidReply = -6;
		public const int ErrorCouldNotFindSoapPart = -7;

		/// <summary>
		/// Encoding is left null on purpose: the envelope is then encoded as UTF-8, which matches
		/// the charset in DefaultContentType.
		/// </summary>
		private SoapRequest()
		{
			this.ProtocolVersion = SoapProtocolVersion.Soap11;
			this.UserAgent = SoapHelper.UserAgent;
			this.ContentType = DefaultContentType;
			this.RequestHeaders = new WebHeaderCollection();
		}

		/// <summary>Create a new SoapRequest</summary>
		/// <param name="uri">Uri of the remote SOAP web service</param>
		public SoapRequest(Uri uri)
			: this()
		{
			Contract.NotNull(uri, nameof(uri));
			this.Uri = uri;
			// The connection group defaults to the full URI, so requests to the same service URI
			// share pooled connections.
			this.HttpPoolName = uri.ToString();
		}

		/// <summary>Create a new SoapRequest</summary>
		/// <param name="uri">Uri of the remote SOAP web service</param>
		public SoapRequest(string uri)
			: this()
		{
			Contract.NotNullOrEmpty(uri, nameof(uri));
			this.Uri = new Uri(uri);
			this.HttpPoolName = uri;
		}

		/// <summary>Vrai si cette instance est déjà occupée à traiter une requête</summary>
		private bool m_busy;

		/// <summary>Indique si ce service web est en cours de traitement d'une requête.</summary>
		/// <value>Vrai si une requête est déjà en cours sur ce service web (maximum une requête à la fois), et faux sinon</value>
		/// <remarks>On ne peut exécuter qu'une seule requête a la fois sur la même instance de SoapService.</remarks>
		public bool IsBusy { get { return m_busy; } }

		/// <summary>Service Uri</summary>
		public Uri Uri { get; set; }

		/// <summary>Desired Protocol Version</summary>
		public SoapProtocolVersion ProtocolVersion { get; set; }

		/// <summary>Set the value of the "SOAPAction" HTTP header for this request.</summary>
		/// <remarks>
		/// <para>The SOAP specification mandates that all SOAP over HTTP request must contain a "SOAPAction" HTTP header, that can be used to identity the SOAP method to invoke. This is mostly used by .NET webservices that rely on the URI of the web service method, rather than the content of the body.</para>
		/// </remarks>
		public string SoapAction { get; set; }

		/// <summary>Indique si cette requête doit exclure le header SOAPAction du protocole</summary>
		public bool DisableDefaultSoapAction { get; set; }

		/// <summary>Setup the value of the "Content-Type" HTTP Header</summary>
		public string ContentType { get; set; }

		/// <summary>Enable or Disable inclusion of default WSA headers</summary>
		public bool IncludeWsaHeaders { get; internal set; }

		/// <summary>Get or Set the Encoding used when serializing the body of the request</summary>
		public Encoding Encoding { get; set; }

		/// <summary>Get a reference to the HTTP Headers that should be included in the HTTP Envelope</summary>
		public System.Net.WebHeaderCollection RequestHeaders { get; set; }

		/// <summary>Aggent utilisateur</summary>
		public string UserAgent { get; set; }

		/// <summary>Get or set the KeepAlive property of the HttpWebRequest object</summary>
		public bool KeepAlive { get; set; }

		/// <summary>Name of the HTTP Connection Pool (by default: the URL of the service itself)</summary>
		public string HttpPoolName { get; set; }

		/// <summary>Timeout to apply. If zero or negative, a default timeout of 100 seconds is used.</summary>
		public TimeSpan Timeout { get; set; }

		/// <summary>Code retour de la dernière requête (ou -1 en cas d'erreur inconnue, ou -2 si erreur interne)</summary>
		public int Code { get; private set; }

		/// <summary>Code retour de la dernière requête</summary>
		public HttpStatusCode Status { get; private set; }

		/// <summary>Returns the last captured exception (or null if the request succeeded)</summary>
		public Exception Error
		{
			get { return this.ErrorBox?.SourceException; }
		}

		/// <summary>Returns the last captured exception (or null if the request succeeded)</summary>
		public ExceptionDispatchInfo ErrorBox { get; private set; }

		/// <summary>Indique si la requête a déjà été exécutée, quelle que soit l'état de l'exécution (succés ou erreur)</summary>
		public bool HasRun { get; private set; }

		/// <summary>Indique si la requête a échoué (exception ou erreur)</summary>
		public bool HasFailed { get; private set; }

		/// <summary>Indique si le serveur a répondu à la requête</summary>
		public bool HasResult => this.ResultMessage?.IsValid ?? false;

		/// <summary>Indique si le serveur à répondu à la requête par un code d'erreur (SOAP ou HTTP)</summary>
		public bool HasFaulted => this.Status == HttpStatusCode.InternalServerError || this.ResultFault != null;

		/// <summary>Arbre de résultat en cas de succés (ou null si pas encore de résultat, ou en cas d'erreur)</summary>
		/// <remarks>Le message SOAP reçu en réponse à la dernière requête (ou null si la requête n'a pas encore été effectuée, ou a échouée)</remarks>
		public SoapMessage ResultMessage { get; private set; }

		/// <summary>Arbre de résultat en cas d'erreur SOAP Fault (ou null si pas encore de résultat, ou en cas d'échec).</summary>
		public SoapFaultMessage ResultFault { get; private set; }

		/// <summary>Message MIME reçu en réponse</summary>
		public HttpMimeMultipartMessage MultipartMessage { get; private set; }

		/// <summary>Message MIME reçu en réponse</summary>
		public bool IsMultipartMessage { get { return this.MultipartMessage != null; } }

		/// <summary>Response message body (as text), including the SOAP envelope (or null if no response has been received yet)</summary>
		public string ResultText { get; private set; }

		/// <summary>Arbre de résultat en cas de succés (ou null si pas encore de résultat, ou en cas d'erreur)</summary>
		[Obsolete("Use ResultMessage.HeaderNode instead")]
		public XmlNode ResultBodyFirstEntry { get { return this.ResultMessage?.MethodNode; } }

		/// <summary>Exécute la requête SOAP de manière asynchrone</summary>
		/// <param name="body">Corps du message (dans l'enveloppe SOAP Body)</param>
		/// <param name="header">Ajouter au header du message (si different de null, seront mit dans l'enveloppe SOAP Header)</param>
		/// <param name="soapAction">Valeur du header "SOAPAction" (ou null si pas de header, ou en utilise la valeur par défaut)</param>
		/// <param name="cancellationToken"></param>
		/// <remarks>Si une autre requête est déjà en cours, une exception InvalidOperation est retournée (car on ne peut émettre qu'une seule requête a la fois sur la même instance du service</remarks>
		[Obsolete("Use PostAsync(SoapMessageBuilder, ...) instead")]
		public Task<bool> PostAsync(string body, string header, string soapAction = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			Contract.NotNull(body, nameof(body));
			cancellationToken.ThrowIfCancellationRequested();

			string envelope = SoapHelper.WrapInSoap11Bubble(
				body,
				header,
				this.IncludeWsaHeaders,
				null,
				null,
				null
			);
			// This overload always encodes as UTF-8 and ignores the Encoding property.
			byte[] data = Encoding.UTF8.GetBytes(envelope);

			return this.PostAsync(data, soapAction, cancellationToken);
		}

		/// <summary>Exécute la requête SOAP de manière asynchrone</summary>
		/// <param name="message">Message SOAP formaté (avec header et body)</param>
		/// <param name="soapAction">Valeur du header "SOAPAction" (ou null pour utiliser la valeur du message, ou une valeur par défaut)</param>
		/// <param name="cancellationToken"></param>
		/// <remarks>Si une autre requête est déjà en cours, une exception InvalidOperation est retournée (car on ne peut émettre qu'une seule requête a la fois sur la même instance du service</remarks>
		public Task<bool> PostAsync(SoapMessageBuilder message, string soapAction = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			Contract.NotNull(message, nameof(message));
			cancellationToken.ThrowIfCancellationRequested();

			// This only ever switches WSA headers on; when the property is false, the message
			// keeps its own setting.
			if (this.IncludeWsaHeaders)
			{
				message.IncludeWsaHeaders = true;
			}

			string envelope = message.ToSoapEnvelope(this.ProtocolVersion);
			Contract.Debug.Assert(envelope != null);
			// If Encoding is set to something other than UTF-8, ContentType needs a matching
			// charset, because the default one announces utf-8.
			byte[] data = (this.Encoding ?? Encoding.UTF8).GetBytes(envelope);

			// An explicit soapAction wins over the message's own. If both are null, PrepareRequest
			// falls back to the SoapAction property.
			return this.PostAsync(data, soapAction ?? message.SoapAction, cancellationToken);
		}

		/// <summary>Execute a POST at the service's URI and return the response</summary>
		/// <param name="data">Encoded body of the request (including the SOAP envelope)</param>
		/// <param name="soapAction">Value of the "SOAPAction" HTTP header</param>
		/// <param name="cancellationToken">Token used to cancel this opereation</param>
		/// <returns>True if there were no error (but the body may contain a SOAP fault!). False in case of errors (HTTP 5xx, timeout, cancel, form error,...) </returns>
		public async Task<bool> PostAsync(byte[] data, string soapAction = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			Contract.NotNull(data, nameof(data));
			cancellationToken.ThrowIfCancellationRequested();

			if (this.Uri == null) throw new InvalidOperationException("No request Uri was specified");

			// reset state
			this.HasRun = false;
			this.HasFailed = false;
			this.ResultMessage = null;
			this.ResultFault = null;
			this.MultipartMessage = null;
			this.ResultText = null;
			this.ErrorBox = null;
			// Code starts at -1, so a failure path that never assigns Code still reports an
			// unknown web error. Status 0 means no HTTP status was received.
			this.Code = ErrorUnknownWebException;
			this.Status = 0;

			var request = PrepareRequest(soapAction);
			if (request == null) throw new InvalidOperationException("Internal error: Prepare() returned null");

			// copy headers
			var headers = this.RequestHeaders;
			if (headers != null && headers.Count > 0)
			{
				request.Headers.Add(headers);
			}

			// A zero or negative Timeout gives 100 s. For example, TimeSpan.Zero or -5 s both
			// become 100 s.
			var timeout = this.Timeout > TimeSpan.Zero ? this.Timeout : TimeSpan.FromSeconds(100);
			// The token source combines the timeout with the caller's token. It stays alive until
			// the body is parsed, so the timeout also covers reading the response.
			using (var timeoutSource = new TimeoutTokenSource(TimeoutManager.GetGlobalQueue(timeout), cancellationToken))
			{
				//note: on catch toute les exceptions, donc process => bool
				this.HasRun = true;
				// ExecuteRequestAsync reports most failures through the tuple and the state
				// properties. A null response means no HTTP response is available to parse.
				var (response, error) = await ExecuteRequestAsync(request, data, timeoutSource).ConfigureAwait(false);
				if (response == null)
				{ // unrecoverable http failure
					this.HasFailed = true;

					// A timeout and a caller cancel both abort the request, and both surface as
					// RequestCanceled. Only the caller's own token tells them apart.
					if (error == WebExceptionStatus.RequestCanceled)
					{ // Timeout or cancelled
						if (cancellationToken.IsCancellationRequested)
						{
							this.ErrorBox = ExceptionDispatchInfo.Capture(
								new WebException("SOAP Request to " + this.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped) + " was cancelled by the caller.", error)
							);
						}
						else
						{
							this.ErrorBox = ExceptionDispatchInfo.Capture(
								new WebException("SOAP Request to " + this.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped) + " timed out.", error)
							);
						}
					}
					else if (error == WebExceptionStatus.NameResolutionFailure)
					{
						this.ErrorBox = ExceptionDispatchInfo.Capture(
							new WebException("Failed to resolve the address of remote SOAP server at " + this.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped), error)
						);
					}
					else
					{
						this.ErrorBox = ExceptionDispatchInfo.Capture(
							new WebException("SOAP Request to " + this.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped) + " failed.", error)
						);
					}
					return false;
				}
				// An HTTP error response (for example a 500 carrying a SOAP Fault) is parsed too.
				// HasFailed is already true for any status other than 200.
				using (response)
				{
					//note: ici, on s'attends à lire une SoapResponse bien formé.
					await ParseResponseAsync(response, timeoutSource).ConfigureAwait(false);
					// When the HTTP call failed but the body parsed as SOAP, the captured
					// WebException is replaced by one built from the returned method node.
					if (this.HasFailed && this.HasResult)
					{
						this.ErrorBox = ExceptionDispatchInfo.Capture(SoapHelper.TranslateSoapException(soapAction, this.Code, this.ResultMessage?.MethodNode));
					}
				}

				return !this.HasFailed;
			}
		}

		/// <summary>Rethrow the captured exception from the last sever call</summary>
		public void ThrowIfFailed()
		{
			if (this.HasFailed)
			{
				// Throw rethrows with the original stack trace. The line after it only runs if a
				// failure was recorded without a captured exception.
				this.ErrorBox?.Throw();
				throw new InvalidOperationException("Unexpected error occurred while processing SOAP request");
			}
		}

		/// <summary>Rethrow the captured exception from the last sever call</summary>
		public void ThrowIfNoResult()
		{
			ThrowIfFailed();
			if (!this.HasResult) throw new InvalidOperationException("The server responded with an empty result to the SOAP request");
		}

		/// <summary>Prepare an HTTP request to contact this SOAP service</summary>
		private HttpWebRequest PrepareRequest(string soapAction)
		{
			var request = WebRequest.CreateHttp(this.Uri);

			request.UserAgent = this.UserAgent;
			request.Method = "POST";
			request.ContentType = this.ContentType ?? DefaultContentType;

			// Resolution order is the argument, then the property, then empty. The header is sent
			// when there is an action, or when the default is not disabled; an empty action is
			// then sent as "".
			soapAction = soapAction ?? this.SoapAction ?? string.Empty;
			if (!String.IsNullOrEmpty(soapAction) || !this.DisableDefaultSoapAction)
			{ // non-standard header
				  // SOAP 1.1 carries the action as a quoted string.
				  request.Headers.Add(SoapActionHeader, @"""" + (soapAction ?? this.SoapAction ?? string.Empty) + @"""");
			}

			// Setting Proxy to null sends the request directly, bypassing the system proxy
			// settings.
			if (Config.IsValid && Config.GetBoolean("general/disable-proxy-settings", false))
			{ // force add missing configuration
				request.Proxy = null;
			}
			return request;
		}

		/// <summary>Execute the configured request asynchronously</summary>
		private async Task<(HttpWebResponse Response, WebExceptionStatus Status)> ExecuteRequestAsync(HttpWebRequest request, byte[] data, TimeoutTokenSource timeoutSource)
		{
			timeoutSource.ThrowIfCancellationRequested();
			if (Sioux.IsDebug) Sioux.Debug($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") Starting new request with timeout {this.Timeout} ...");

			// This check sits outside the try, so the finally cannot clear the flag of the request
			// that is already running. The exception propagates to the caller.
			if (m_busy) throw new InvalidOperationException("There is already a request pending on this SoapRequest instance");

			CancellationTokenRegistration ctr = default(CancellationTokenRegistration);
			// pending is true only between starting the connection and receiving the response. The
			// abort callback uses it so that a request which has already finished is never
			// aborted.
			bool pending = false;
			HttpWebResponse response = null;
			var now = DateTime.UtcNow;
			var state = "Init";
			try
			{
				m_busy = true;
				request.KeepAlive = this.KeepAlive;
				if (this.HttpPoolName != null) request.ConnectionGroupName = this.HttpPoolName;

				byte[] reqData = data;
				request.ContentLength = reqData.Length;
				// Token callbacks run synchronously on the thread that cancels, so Abort is queued
				// to the thread pool instead. pending is checked again there because the request
				// may have completed in the meantime. Abort makes the pending operation fail with
				// a WebException whose status is RequestCanceled.
				ctr = timeoutSource.Token.Register(() =>
				{
					if (pending)
					{
						if (Sioux.IsDebug) Sioux.Debug($"ExecuteSoapRequest({this.Uri}) will be aborted because it timed out in state {state}");
						ThreadPool.UnsafeQueueUserWorkItem((_) => { if (pending) request.Abort(); }, this);
					}
				});

				// If the token fired before or during Register, the callback saw pending as false
				// and did nothing. This check makes that case throw here instead.
				timeoutSource.ThrowIfCancellationRequested();

				pending = true;
				state = "GetRequestStream";
				using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
				{
					state = "WriteRequestBody";
					await stream.WriteAsync(reqData, 0, reqData.Length, timeoutSource.Token).ConfigureAwait(false);
				}

				state = "GetResponse";
				// GetResponseAsync has no token; only Abort can interrupt it. HTTP error statuses
				// arrive as a WebException with ProtocolError, not here.
				var webResponse = await request.GetResponseAsync().ConfigureAwait(false);
				response = (HttpWebResponse)webResponse;

				state = "Completed";
				pending = false;

				this.Status = response.StatusCode;
				this.Code = (int)this.Status;
				// Any status other than 200 counts as failed here, for example 202 Accepted.
				this.HasFailed = this.Status != HttpStatusCode.OK;

				return (response, WebExceptionStatus.Success);
			}
			catch (ThreadAbortException)
			{ // the request was aborted (timeout, manual request to stop, unload) and the Thread.Abort already has been cleared
				pending = false;

				this.HasFailed = true;
				this.Code = ErrorThreadAborted;

				throw;
			}
			catch (WebException ex)
			{ // http status code < 100 || >= 400 || Network / DNS error
				pending = false;
				var failedAt = DateTime.UtcNow;

				this.ErrorBox = ExceptionDispatchInfo.Capture(ex);
				this.HasFailed = true;

				if (ex.Status == WebExceptionStatus.ProtocolError)
				{
					// A ProtocolError carries the server's response. It is returned so the caller
					// can parse and dispose it; its body may hold a SOAP Fault.
					this.Status = ((HttpWebResponse)ex.Response).StatusCode;
					this.Code = (int)this.Status;

					// A 403 that came through a proxy the URI does not bypass gets a hint to check
					// the proxy configuration.
					if (this.Code == 403 && response == null && request.Proxy != null && !request.Proxy.IsBypassed(this.Uri))
					{
						Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") via proxy {request.Proxy.GetProxy(this.Uri)} returned an HTTP code {this.Code} after {(failedAt - now).TotalSeconds:N3} sec: {((HttpWebResponse)ex.Response).StatusDescription}. Check the proxy configuration!");
					}
					else
					{
						Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") returned HTTP code {this.Code} after {(failedAt - now).TotalSeconds:N3} sec: {((HttpWebResponse)ex.Response).StatusDescription}");
					}

					return ((HttpWebResponse)ex.Response, WebExceptionStatus.ProtocolError);
				}
				else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
				{ // souvent d'origine DNS !
					// A literal IP host needs no DNS lookup, so the name that failed to resolve is
					// most likely the proxy's.
					if (IPAddressHelpers.IsValidIP(this.Uri.Host))
						Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") {ex.Status} error after {(failedAt - now).TotalSeconds:N3} sec: {ex.Message}. Please check your Proxy settings!");
					else
						Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") {ex.Status} error after {(failedAt - now).TotalSeconds:N3} sec: {ex.Message}. Please check your DNS settings!");

					this.Code = ErrorUnknownWebException; // Internal Error
					return (null, WebExceptionStatus.NameResolutionFailure);

				}
				else if (ex.Status == WebExceptionStatus.RequestCanceled)
				{ // Timeout !
					// state records which phase was running when the abort hit. The log uses it to
					// say where the time was spent.
					var where = state == "GetRequestStream" ? "connecting to the remote host" : state == "WriteRequestBody" ? "sending the request body to the remote host" : state == "GetResponse" ? "awaiting the response from the remote host" : "in state " + state;
					Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") was cancelled after {(failedAt - now).TotalSeconds:N3} secs, while {where}.");

					// Timeouts and cancels both report code -4 (ErrorThreadAborted).
					this.Code = ErrorThreadAborted;
					return (null, WebExceptionStatus.RequestCanceled);
				}
				else
				{
					Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") {ex.Status} error after {(failedAt - now).TotalSeconds:N3} sec: {ex.Message}");

					this.Code = ErrorUnknownWebException;
					return (null, ex.Status);
				}
			}
			catch (InvalidOperationException ex)
			{ // There is already a pending request !?
				pending = false;
				this.HasFailed = true;
				this.Code = ErrorInvalidOperation;
				this.ErrorBox = ExceptionDispatchInfo.Capture(ex);
				// Je crois que c'est ca qui bug : si on a 6 URLS pour le meme serveur, on sature le pool à 2 connections par machine, et tout
				// meurt si on essaye une 7eme connection alors que le thread pool est complet (i.e: les 6 thread qui acquiror les connections
				// sont bloqués en train d'attendre après une réponse... Il faut mettre la recupération du stream dans un autre thread si possible
				// en attendant, j'ajoute un sleep 5 sec.
				Sioux.Error("ThreadPool exhausted!!! Waiting 5 seconds to recover... " + ex.Message);
				try
				{
					// The pause is bounded by the same timeout token as the request.
					await Task.Delay(TimeSpan.FromSeconds(5), timeoutSource.Token);
				}
				catch (ThreadInterruptedException)
				{
					// shutdown ou abort
				}
				return (null, WebExceptionStatus.UnknownError);
			}
			catch (Exception ex)
			{ // Unexpected failure !?!
				pending = false;
				this.HasFailed = true;
				this.Code = ErrorLocalException;
				this.ErrorBox = ExceptionDispatchInfo.Capture(ex);

				// +ou-> on sait jamais !
				if (ex.IsFatalError()) throw;

				return (null, WebExceptionStatus.UnknownError);
			}
			finally
			{
				// Disposing the registration stops the abort callback from firing once this method
				// has returned. Clearing m_busy lets the instance accept the next request.
				ctr.Dispose();
				m_busy = false;
			}
		}

		/// <summary>Lit et analyse la réponse faite à une requête</summary>
		private async Task ParseResponseAsync(HttpWebResponse response, TimeoutTokenSource timeoutSource)
		{
			timeoutSource.ThrowIfCancellationRequested();

			this.ResultMessage = null;
			this.ResultText = null;

			string responseBody;
			// A content type containing "multipart" (for example multipart/related) is read as
			// MIME, and the SOAP envelope is taken from its root part.
			if (!response.ContentType.Contains("multipart"))
			{
				// With no encoding, the reader detects a byte-order mark and otherwise defaults to
				// UTF-8. The charset in the Content-Type header is not used.
				responseBody = await ReadResponseBodyAsTextAsync(response, encoding: null, ct: timeoutSource.Token).ConfigureAwait(false);
			}
			else
			{
				var mime = await ReadResponseBodyAsHttpMimeMultipartMessageAsync(response, encoding: null, ct: timeoutSource.Token).ConfigureAwait(false);
				this.MultipartMessage = mime;
				responseBody = this.MultipartMessage.GetSectionText(this.MultipartMessage.RootId);
			}

			this.ResultText = responseBody;

			if (String.IsNullOrWhiteSpace(responseBody))
			{
				if (Sioux.IsDebug) Sioux.Debug($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") No body in response (HTTP {this.Status})");
				// If the call had already failed, the HTTP error and its code are kept instead of
				// being replaced by "empty body".
				if (!this.HasFailed)
				{
					this.HasFailed = true;
					this.ErrorBox = ExceptionDispatchInfo.Capture(new InvalidOperationException("The remote Web service return an empty HTTP body, instead of an expected SOAP envelope"));
					this.Code = ErrorInvalidReply;
				}

				return;
			}

			// Only a body starting with "<!DOCTYPE HTML " (any case) counts as HTML. A bare
			// "<html>" page goes on to the XML parser.
			if (responseBody.StartsWith("<!DOCTYPE HTML ", StringComparison.OrdinalIgnoreCase))
			{ // HTML !?
				Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") Response body is HTML (HTTP {this.Status})");

				this.HasFailed = true;
				if (this.Status == HttpStatusCode.OK)
				{
					this.ErrorBox = ExceptionDispatchInfo.Capture(new InvalidOperationException("The remote Web service return an HTML document instead of an expected SOAP envelope"));
				}
				else
				{
					this.ErrorBox = ExceptionDispatchInfo.Capture(new InvalidOperationException("The remote Web service return an HTML error page instead of an expected SOAP envelope."));
				}
				this.Code = ErrorInvalidReply;

				return;
			}

			timeoutSource.ThrowIfCancellationRequested();

			// parse the XML to obtain a tree.
			var xmlDocument = new XmlDocument();
			try
			{
				xmlDocument.LoadXml(responseBody);
			}
			catch (XmlException ex)
			{
				Sioux.Warning($"ExecuteSoapRequest({this.Uri}) XML parsing error (HTTP {response.StatusCode}): {ex.Message}");

				// For a non-200 response, the HTTP failure recorded earlier stays as the error
				// instead of the XML parse error.
				if (response.StatusCode != HttpStatusCode.OK) return;

				this.HasFailed = true;
				this.ErrorBox = ExceptionDispatchInfo.Capture(ex);
				this.Code = ErrorInvalidXml;
				return;
			}

			// the response should be a SOAPResponse, containing a header and a body.
			var soapResponse = new SoapMessage(xmlDocument);
			// ResultMessage is set for faults as well. HasResult then depends only on
			// SoapMessage.IsValid.
			this.ResultMessage = soapResponse;

			if (soapResponse.IsSoapFault)
			{
				// A set ResultFault makes HasFaulted true whatever the HTTP status was, including
				// 200.
				this.ResultFault = new SoapFaultMessage(soapResponse.MethodNode, this.ProtocolVersion);
			}

			// check for empty body
			if (soapResponse.MethodNode == null)
			{ // empty reply :(
				Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") Server did not return a SOAP Result (HTTP {response.StatusCode})");
			}
			else
			{ // analyse la reponse
				if (soapResponse.IsSoapFault)
				{
					Sioux.Warning($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") Server responded with a '{soapResponse.MethodNode.Name}' (HTTP {(int)response.StatusCode} {response.StatusCode}): {soapResponse.MethodNode.OuterXml}");
				}
				else if (Sioux.IsProfile)
				{
					Sioux.Info($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") Server responded with a '{soapResponse.MethodNode.Name}' (HTTP {(int)response.StatusCode} {response.StatusCode}) <= {soapResponse.MethodNode.OuterXml}");
				}
				else
				{
					Sioux.Info($"ExecuteSoapRequest({this.Uri}, \"{this.SoapAction}\") Server responded with a '{soapResponse.MethodNode.Name}' (HTTP {(int)response.StatusCode} {response.StatusCode})");
				}
			}

		}

		/// <summary>Read a Web response body, assuming the body should contain TEXT (default is UTF-8, but can be overriden using an explicit encoding)</summary>
		private static async Task<string> ReadResponseBodyAsTextAsync(WebResponse response, Encoding encoding, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			Contract.NotNull(response, nameof(response));

			using (var sr = encoding == null ? new StreamReader(response.GetResponseStream(), detectEncodingFromByteOrderMarks: true) : new StreamReader(response.GetResponseStream(), encoding))
			{
				return await sr.ReadToEndAsync().ConfigureAwait(false);
			}
		}

		/// <summary>Read a Web response body, assuming the body should contain MIME-encoded data</summary>
		private static async Task<HttpMimeMultipartMessage> ReadResponseBodyAsHttpMimeMultipartMessageAsync(WebResponse response, Encoding encoding, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			Contract.NotNull(response, nameof(response));

			using (var ms = new MemoryStream())
			{
				// The whole body is buffered in memory before the MIME parts are split.
				await response.GetResponseStream().CopyToAsync(ms, 81920, ct);
				var contentType = new HttpHeader("Content-Type", response.ContentType);
				// MIME-Version is supplied as 1.0 rather than read from the response.
				var mimeVersion = new HttpHeader("MIME-Version", "1.0");
				return new HttpMimeMultipartMessage(ms.ToArray(), contentType, mimeVersion);
			}
		}

	}

}
