/*
 * Hosts an IPP server behind an HTTP path. ProcessRequestAsync filters verbs and passes
 * application/ipp bodies to HandleIppRequest, which parses the frame, wraps it in an IppContext,
 * validates it, runs IIppServer.ExecuteAsync and writes the serialized response frame. Failures
 * become IPP error frames, except some not-authenticated errors, which become HTTP 401 replies
 * with WWW-Authenticate challenges. Callbacks from IppServerMiddlewareOptions run at fixed points,
 * and packet dumps go to files or to the log. The context classes at the end carry per-request
 * state between the middleware and the server.
 */
namespace Renvolia.Printing.Ipp.Server
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Text;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Authentication;

	/// <summary>Middleware qui gère les requêtes HTTP sur le endpoint IPP</summary>
	public class IppServerMiddleware : IDspWebApplication
	{
		/// <summary>Options du middleware</summary>
		public IppServerMiddlewareOptions Options { get; }

		/// <summary>Le server IPP utilisé pour gérer les requêtes reçues sur ce endopint HTTP</summary>
		public IIppServer Server { get; }

		/// <inheritdoc />
		public IServiceProvider Services { get; } = new ServiceCollection().BuildServiceProvider();

		/// <summary>
		/// The constructor requires a non-empty AppId and Path; Path becomes ApplicationPath, and
		/// WillHandleRequest claims every request under it.
		/// </summary>
		public IppServerMiddleware(IppServerMiddlewareOptions options, IIppServer server)
		{
			Contract.NotNull(options);
			Contract.NotNull(server);
			Contract.NotNullOrEmpty(options.AppId);
			Contract.NotNullOrEmpty(options.Path);

			this.Options = options;
			this.Server = server;
			this.ApplicationPath = options.Path;
			this.Authentication = new AuthenticationManager();
		}

		public string Id => Options.AppId;

		public string ApplicationPath { get; }

		public IDspContentProvider ContentProvider => NullContentProvider.Instance;

		/// <inheritdoc />
		public AuthenticationManager Authentication { get; set; }

		/// <inheritdoc />
		public DspDebugMode DebugMode { get; set; }

		/// <inheritdoc />
		public string Version
			=> null;

		/// <inheritdoc />
		public bool WillHandleRequest(DspWebRequest request)
		{
			return request.IsChildOf(ApplicationPath);
		}

		/// <inheritdoc />
		public Task<DspResult> ProcessRequestAsync(IDspWebContext context)
		{
			var req = context.Request;
			var res = context.Response;

			context.Cancellation.ThrowIfCancellationRequested();

			// GET and POST go on to dispatch. OPTIONS is answered at once with an application/ipp
			// content type. Any other verb gets 405 with an Allow header.
			switch (req.HttpVerb)
			{
				case HttpVerb.GET:
				case HttpVerb.POST:
					break;
				case HttpVerb.OPTIONS:
				{
					res.ContentType = "application/ipp";
					return Task.FromResult<DspResult>(DspResult.Success);
				}
				default:
				{
					res.Headers.Add("Allow", "GET POST");
					return Task.FromResult<DspResult>(DspResult.MethodNotAllowed);
				}
			}

			// The content type is compared as an exact string with "application/ipp"; anything
			// else, such as a plain browser GET, receives the fixed text reply.
			if (req.ContentType == "application/ipp")
			{
				return HandleIppRequest(context);
			}
			else
			{
				return HandleWebRequest(context);
			}
		}

		private Task<DspResult> HandleWebRequest(IDspWebContext context)
		{
			return Task.FromResult<DspResult>(DspResult.AsString("Hello IPP World!", "text/plain", Encoding.UTF8));
		}

		/// <summary>
		/// Each call builds a new IppConnection from the host connection's id and endpoints;
		/// Request and Version are filled in later by HandleIppRequest.
		/// </summary>
		private IppContext CreateContext(IDspWebContext context, IppRequestFrame reqFrame, Slice data)
		{
			var cnx = context.Connection;
			return new IppContext(
				this,
				new IppConnection(cnx.Id, cnx.LocalEndPoint, cnx.RemoteEndPoint),
				reqFrame,
				data,
				context.Request.Authorization,
				context.Cancellation
			);
		}

		/// <summary>
		/// Adds one WWW-Authenticate header per supported mode, but only for Basic and OAuth (sent
		/// as "Bearer"); other modes add nothing, and a null list adds no header at all.
		/// </summary>
		private void AddAuthenticationChallenges(IDspWebContext context, IppContext ippContext)
		{
			var modes = ippContext.SupportedAuthModes ?? Array.Empty<IppAuthenticationMode>();
			foreach (var mode in modes)
			{
				if (mode == IppAuthenticationMode.Basic)
				{
					AddBasicAuthenticationChallenge(context);
				}
				else if (mode == IppAuthenticationMode.OAuth)
				{
					context.Response.Headers.Add("WWW-Authenticate", "Bearer");
				}
			}
		}

		private void AddBasicAuthenticationChallenge(IDspWebContext context)
		{
			// A null or blank realm yields a bare "Basic" challenge.
			string realm = this.Options.AuthenticationRealm;
			if (string.IsNullOrWhiteSpace(realm))
			{
				context.Response.Headers.Add("WWW-Authenticate", "Basic");
			}
			else
			{
				context.Response.Headers.Add("WWW-Authenticate", "Basic Realm=" + HttpHeader.EncodeValue(realm, true));
			}
		}

		/// <summary>
		/// Versions other than these three fall back to the enum's ToString; the result is used
		/// only in log text.
		/// </summary>
		private static string GetIppVersionLiteral(IppVersion version) =>
			version switch
			{
				IppVersion.Ipp10 => "1.0",
				IppVersion.Ipp11 => "1.1",
				IppVersion.Ipp20 => "2.0",
				_ => version.ToString()
			};

		private async Task<DspResult> HandleIppRequest(IDspWebContext context)
		{
			var reqFrame = new IppRequestFrame();
			// data holds the bytes ParseFrame returns alongside the frame; when it IsNull, the
			// request dump prints no additional-data length.
			var data = IppFrameReader.ParseFrame(context.Request.GetBodyBufferUnsafe(), reqFrame, context.Cancellation);

			var ippContext = CreateContext(context, reqFrame, data);

			// The label is set from the operation id before validation, so rejected requests are
			// labelled too.
			context.Response.Label = reqFrame.OperationId.GetName();

			if (this.Options.DumpPackets)
			{
				await DumpRequestFrame(context, reqFrame, data.IsNull ? null : data.Count, context.Cancellation);
			}

			var firstAttrs = reqFrame.OperationAttributes;
			var requestingUserName = firstAttrs?["requesting-user-name"].TryDecodeAsString();

			IppResponseFrame? resFrame = null;

			//replying in the same version as the request
			var ippVersion = reqFrame.Version;
			// ippVersion starts as the request's version and is passed by ref, so a rejected
			// unsupported version is replaced by the nearest supported one before the error frame
			// is built; every reply is stamped with it at the end.
			try
			{
				// request valide?
				var req = ParseAndVerifyRequest(reqFrame, ref ippVersion);

				ippContext.Request = req;
				ippContext.Version = ippVersion;

				if (req != null)
				{
					if (this.Options.OnRequestReceived != null)
					{
						// OnRequestReceived runs only for requests that passed validation, and
						// before the server executes them.
						await this.Options.OnRequestReceived(ippContext);
					}

					// exécuter
					if (resFrame == null)
					{
						if (Sioux.IsInfo)
						{
							Sioux.Info($"Processing IPP {GetIppVersionLiteral(ippVersion)} request {req.GetOperationName()} from {ippContext.Connection.RemotePeer}");
						}

						var res = await this.Server.ExecuteAsync(ippContext, context.Cancellation).ConfigureAwait(false);

						if (this.Options.OnMessageCompleted != null)
						{
							await this.Options.OnMessageCompleted(ippContext, res);
						}

						// The status is set after serializing, so it replaces whatever status the
						// serialized message carried.
						resFrame = (IppResponseFrame)res.Serialize();
						resFrame.StatusCode = IppStatusCode.SuccessfulOk;
					}
				}
			}
			catch (IppException x)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"IPP exception while processing IPP {GetIppVersionLiteral(ippVersion)} request {reqFrame.OperationId.GetName()} from {context.Connection.RemoteAddress}: [{x.StatusCode}] {x.StatusMessage} ({x.StatusDetails})");
				}

				// Under Auto, Basic or any unlisted mode, a not-authenticated error ends in HTTP
				// 401 with challenges, with no IPP frame, no response dump and no
				// OnFrameCompleted; under None, RequestingUserName and Certificate it falls
				// through and becomes an IPP status frame.
				if (x.StatusCode == IppStatusCode.ClientErrorNotAuthenticated)
				{
					switch (ippContext.SelectedAuthMode)
					{
						case IppAuthenticationMode.None:
						case IppAuthenticationMode.RequestingUserName:
						case IppAuthenticationMode.Certificate:
							break;
						case IppAuthenticationMode.Auto:
							AddAuthenticationChallenges(context, ippContext);
							return DspResult.Unauthorized;
						case IppAuthenticationMode.Basic:
							AddBasicAuthenticationChallenge(context);
							return DspResult.Unauthorized;
						default:
							AddAuthenticationChallenges(context, ippContext);
							return DspResult.Unauthorized;
					}
				}

				// Error frames put the charset and natural-language attributes first, in the order
				// validation demands of requests, followed by the exception's message and details.
				resFrame = new IppResponseFrame(x.StatusCode)
				{
					OperationAttributes = new()
					{
						["attributes-charset"] = IppCharset.Utf8,
						["attributes-natural-language"] = IppNaturalLanguage.English,
						["status-message"] = IppText.Return(x.StatusMessage),
						["detailed-status-message"] = IppText.Return(x.StatusDetails)
					}
				};
			}
			catch (Exception x)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Error while processing IPP {GetIppVersionLiteral(ippVersion)} request {reqFrame.OperationId.GetName()} from {ippContext.Connection.RemotePeer}", x);
				}

				// Any non-IPP exception becomes an internal-error frame. Its detailed message
				// is generic; the exception itself is only written to the log.
				resFrame = new IppResponseFrame(IppStatusCode.ServerErrorInternalError)
				{
					OperationAttributes = new()
					{
						["attributes-charset"] = IppCharset.Utf8,
						["attributes-natural-language"] = IppNaturalLanguage.English,
						["status-message"] = IppText.Return("Processing of IPP request failed"),
						["detailed-status-message"] = IppText.Return("An internal error occurred while processing the request")
					}
				};
			}

			// resFrame can still be null here only when validation returned no message without
			// throwing; a generic bad-request frame covers that case.
			if (resFrame == null)
			{
				resFrame = new IppResponseFrame(IppStatusCode.ClientErrorBadRequest)
				{
					OperationAttributes = new()
					{
						["attributes-charset"] = IppCharset.Utf8,
						["attributes-natural-language"] = IppNaturalLanguage.English,
						["status-message"] = IppText.Return("You shall not pass!"),
					}
				};
			}

			// Version and request id are copied onto every reply so the client can match it to its
			// request.
			resFrame.Version = ippVersion;
			resFrame.RequestId = reqFrame.RequestId;

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Replying '{resFrame.StatusCode}' to request {reqFrame.OperationId.GetName()}:#{reqFrame.RequestId} ({ippVersion}) from {context.Connection.RemoteAddress}");
			}

			// The response is sent before OnFrameCompleted and the response dump run;
			// DspResult.None is returned because SendResponse has already written the body.
			await SendResponse(context, resFrame, context.Cancellation).ConfigureAwait(false);

			if (this.Options.OnFrameCompleted != null)
			{
				await this.Options.OnFrameCompleted(reqFrame, resFrame);
			}

			if (this.Options.DumpPackets)
			{
				await DumpResponseFrame(context, resFrame, reqFrame.OperationId, context.Cancellation);
			}

			return DspResult.None;
		}

		private string GetLogPrefix(IDspWebContext context)
		{
			// Builds a relative path of address, date and time plus serial, so the request and
			// response dumps of one connection share a folder; for example, the IPv6 text
			// "fe80::1%3" becomes "fe80--1s3".
			var addr = context.Connection.RemoteEndPoint.Address;
			var prefix = addr.ToString();
			if (addr.AddressFamily == AddressFamily.InterNetworkV6)
			{ // remplacer les ':' et '%' pour pouvoir être utilisable comme nom de dossier valide
				prefix = prefix.Replace(':', '-').Replace('%', 's');
			}

			return Path.Combine(prefix, context.Connection.Date.ToDateString(), context.Connection.Date.ToTimeString() + "_" + context.Connection.SerialId.ToString());
		}

		private async Task DumpRequestFrame(IDspWebContext context, IppRequestFrame reqFrame, long? dataLength, CancellationToken ct)
		{
			using var sw = new StringWriter();
			// dump ce qui se passe, pour debugging
			try
			{
				// HTTP
				sw.WriteLine($"# {context.Connection.Date:O}: {context.Connection.RemoteAddress} => {context.Connection.LocalEndPoint}");
				sw.WriteLine("# " + context.Request.HttpMethod + " " + context.Request.UriWithQueryString + " " + context.Request.Protocol);
				foreach (var hdr in context.Request.Headers)
				{
					// Authorization values are cut at the first space, keeping the scheme word and
					// replacing the rest with a marker.
					if (string.Equals(hdr.Name, "Authorization", StringComparison.InvariantCultureIgnoreCase))
					{
						var type = hdr.Value.SubstringBefore(' ') ?? hdr.Value;
						sw.WriteLine("# - " + hdr.Name + ": " + type + " [***CENSORED***]");
					}
					else
					{
						sw.WriteLine("# - " + hdr.Name + ": " + hdr.Value);
					}
				}

				// IPP
				reqFrame.Explain(sw);
				if (dataLength != null)
					sw.WriteLine($"# Additional data: {dataLength.Value:N0} bytes");

				// With no DumpFolder, the dump goes to the log at Info level instead of to a file.
				if (this.Options.DumpFolder != null)
				{
					ct.ThrowIfCancellationRequested();
					// The file name joins the prefix, the raw version in hex, the request id and
					// the operation. The folder is created here, so the response dump, which runs
					// later and creates no folder, can write into it.
					string path = Path.Combine(this.Options.DumpFolder, $"{GetLogPrefix(context)}_IPP{(ushort)reqFrame.Version:X}_{reqFrame.RequestId}_req_{reqFrame.OperationId.ToString()}.log");
					var folderPath = Path.GetDirectoryName(path)!;
					if (!Directory.Exists(folderPath))
					{
						Directory.CreateDirectory(folderPath);
					}

					using (var fs = File.CreateText(path))
					{
						await fs.WriteAsync(sw.ToString());
					}
				}
				else if (Sioux.IsInfo)
				{
					Sioux.Info($"Received request #{reqFrame.RequestId}: {reqFrame.OperationId}");
					Sioux.Info(sw.ToString());
				}
			}
			catch (Exception)
			{ // on ignore si ça fail
			}
		}

		private async Task DumpResponseFrame(IDspWebContext context, IppResponseFrame resFrame, IppOperationId op, CancellationToken ct)
		{
			using var sw = new StringWriter();
			// dump ce qui se passe, pour debugging
			try
			{
				// HTTP
				sw.WriteLine($"# {context.Connection.Date:O}: {context.Connection.RemoteAddress} => {context.Connection.LocalEndPoint}");
				// Runs after SendResponse, so the status line and synthesized headers show the
				// response as sent; WWW-Authenticate values are cut at the first space, as
				// Authorization is in the request dump.
				sw.WriteLine($"# {(int)context.Response.StatusCode} {(context.Response.StatusDescription ?? context.Response.StatusCode.ToString())}");
				foreach (var hdr in context.Response.GetSynthesizedHeaders())
				{
					if (string.Equals(hdr.Name, "WWW-Authenticate", StringComparison.InvariantCultureIgnoreCase))
					{
						var type = hdr.Value.SubstringBefore(' ') ?? hdr.Value;
						sw.WriteLine("# - " + hdr.Name + ": " + type + " [CENSORED]");
					}
					else
					{
						sw.WriteLine("# - " + hdr.Name + ": " + hdr.Value);
					}
				}

				// IPP
				resFrame.Explain(sw);

				if (this.Options.DumpFolder != null)
				{
					ct.ThrowIfCancellationRequested(); 
					string path = Path.Combine(this.Options.DumpFolder, $"{GetLogPrefix(context)}_IPP{(ushort)resFrame.Version:X}_{resFrame.RequestId}_res_{op.ToString()}_{resFrame.StatusCode}.log");
					using (var fs = File.CreateText(path))
					{
						await fs.WriteAsync(sw.ToString());
					}
				}
				else if (Sioux.IsInfo)
				{
					Sioux.Info($"Sent response #{resFrame.RequestId}: {resFrame.StatusCode}");
					Sioux.Info(sw.ToString());
				}
			}
			catch (Exception)
			{ // on ignore si ça fail
			}
		}

		/// <summary>Valide que la requête est correcte</summary>
		/// <exception cref="IppException">Si la requête ne peut pas être traitée pour des raisons techniques ou opérationnelles.</exception>
		private IppRequestMessage ParseAndVerifyRequest(IppRequestFrame request, ref IppVersion ippVersion)
		{
			// Accepts only 1.0, 1.1 and 2.0, encoded as IPP major/minor bytes. Any other version
			// is mapped by range for the reply: below 0x0100 to 1.0, above 0x0200 to 2.0 (0x0201
			// gives 2.0), and otherwise to 1.1 (0x0102 gives 1.1). It then fails with
			// version-not-supported.
			if (request.Version != IppVersion.Ipp10 && request.Version != IppVersion.Ipp11 && request.Version != IppVersion.Ipp20)
			{
				ippVersion = request.Version switch
				{
					< (IppVersion) 0x0100 => IppVersion.Ipp10,
					> (IppVersion) 0x0200 => IppVersion.Ipp20,
					_ => IppVersion.Ipp11
				};
				throw new IppException(IppStatusCode.ServerErrorVersionNotSupported, "IPP version not supported", "The server does not support this version of the IPP protocol.");
			}

			// The checks run in this order and the first failure throws: request id, attribute
			// count, charset at index 0, natural language at index 1, and then the operation
			// itself.
			if (request.RequestId == 0)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid request id", "Bad request-id value 0");
			}

			if (request.OperationAttributes == null || request.OperationAttributes.Count < 2)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Missing required attributes", "Operation group must have at least 2 attributes");
			}

			if (request.IndexOfAttributesCharset == null)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Missing attribute", "Attribute 'attributes-charset' is required and must be in first position in the operation group");
			}
			else if (request.IndexOfAttributesCharset != 0)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "Attribute 'attributes-charset' must be in first position in the operation group");
			}

			if (request.IndexOfAttributesNaturalLanguage == null)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "Attribute 'attributes-natural-language' is required and must be in second position in the operation group");
			}
			else if (request.IndexOfAttributesNaturalLanguage != 1)
			{
				throw new IppException(IppStatusCode.ClientErrorBadRequest, "Invalid attribute", "Attribute 'attributes-natural-language' must be in second position in the operation group");
			}

			// check operation
			if (!IppMessageParser.TryParseRequest(request, out var msg))
			{
				// A failed TryParseRequest is reported as operation-not-supported rather than as a
				// bad request.
				throw new IppException(IppStatusCode.ServerErrorOperationNotSupported, "Unsupported operation", "Operation of type " + request.OperationId.GetName() + " is not supported by this server");
			}

			return msg;
		}

		private async Task SendResponse(IDspWebContext context, IppResponseFrame response, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			// The using declaration keeps the pooled buffer alive until SendResultAsync has
			// completed, and disposes it when the method ends.
			using var pbw = new PooledBufferWriter();
			IppFrameWriter.Serialize(pbw, response);
			context.Response.ContentType = "application/ipp";
			await context.Response.SendResultAsync(pbw.WrittenSlice);
		}

		/// <summary>
		/// Shared static log sink; every log call in this class is guarded by its Is* level check,
		/// so message strings are built only when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("IPP", "IppServerMiddleware");
	}

	/// <summary>
	/// Settings read by the middleware on each request; AppId and Path are checked for being
	/// non-empty only when the middleware is constructed.
	/// </summary>
	public class IppServerMiddlewareOptions
	{

		/// <summary>App ID par défaut</summary>
		public const string DefaultAppId = "IppServer";

		/// <summary>Chemin par défaut</summary>
		public const string DefaultPath = "/ipp";

		/// <summary>ID de la web app qui héberge ce middleware (par défaut "IppServer")</summary>
		public string AppId { get; set; } = DefaultAppId;

		/// <summary>Chemin d'hébergement (par défaut "/ipp")</summary>
		public string Path { get; set; } = DefaultPath;

		/// <summary>Nom du realm pour l'authentification HTTP (null si pas d'authentification)</summary>
		public string? AuthenticationRealm { get; set; }

		/// <summary>Si true, les paquets IPP seront également dumpés</summary>
		public bool DumpPackets { get; set; }
		
		/// <summary>Dossier dans lequel dumper les paquets IPP</summary>
		public string? DumpFolder { get; set; }

		/// <summary>Callback qui est appelé dès qu'une requête IPP est décodée</summary>
		public Func<IppContext, ValueTask>? OnRequestReceived { get; set; }

		/// <summary>Callback qui est appelé une fois que la requête est traitée, mais avant d'envoyer la réponse</summary>
		public Func<IppContext, IppResponseMessage, ValueTask>? OnMessageCompleted { get; set; }

		/// <summary>Callback qui est appelé une fois que la réponse est écrite</summary>
		public Func<IppRequestFrame, IppResponseFrame, ValueTask>? OnFrameCompleted { get; set; }
	}

	/// <summary>
	/// Per-request state. The middleware sets Request and Version after validation, so Request
	/// stays null when validation threw. SelectedAuthMode and SupportedAuthModes are read when a
	/// not-authenticated error is handled.
	/// </summary>
	[DebuggerDisplay("Peer={Connection.RemotePeer}, Request={Request.Operation}")]
	public sealed class IppContext
	{

		public IppContext(IppServerMiddleware server, IppConnection cnx, IppRequestFrame frame, Slice data, string? authorizationHeader, CancellationToken ct)
		{
			this.Server = server;
			this.Connection = cnx;
			this.Frame = frame;
			this.Data = data;
			this.AuthorizationHeader = authorizationHeader;
			this.Cancellation = ct;
		}

		/// <summary>Server IPP qui traitera cette requête</summary>
		public IppServerMiddleware Server { get; }

		/// <summary>Connexion</summary>
		public IppConnection Connection { get; }

		/// <summary>Message requête IPP</summary>
		public IppRequestMessage? Request { get; internal set; }

		/// <summary>Token d'annulation</summary>
		public CancellationToken Cancellation { get; }

		/// <summary>Version de contexte IPP de la connexion</summary>
		public IppVersion Version { get; internal set; }

		/// <summary>Paquet IPP reçu sur la connexion</summary>
		public IppRequestFrame Frame { get; }

		/// <summary>Contenu de la requête IPP (peut être vide)</summary>
		public Slice Data { get; }

		/// <summary>Nom de l'utiliteur qui fait la requête</summary>
		public string? RequestingUserName => this.Frame.OperationAttributes?["requesting-user-name"].TryDecodeAsString();

		/// <summary>Header Authorization reçu dans la requête</summary>
		public string? AuthorizationHeader { get; }

		/// <summary>Methode d'authentification qui as été sélectionnée pour cette requête</summary>
		public IppAuthenticationMode SelectedAuthMode { get; internal set; }

		/// <summary>Liste des methodes d'authentification acceptées pour cette requête</summary>
		public IReadOnlyList<IppAuthenticationMode>? SupportedAuthModes { get; internal set; }
	}

	/// <summary>
	/// Wraps an IppContext with endpoint, auth mode, token and user fields, all settable after
	/// construction; the printer and job subclasses add Device and Job targets.
	/// </summary>
	public class IppQueryContext
	{

		public IppQueryContext(IppContext context)
		{
			this.Context = context;
		}

		/// <summary>Contexte de la requête IPP</summary>
		public IppContext Context { get; }

		public IIppServerEndpoint? Endpoint { get; set; }

		/// <summary>Methode d'authentification qui as été sélectionnée pour l'authentification du client</summary>
		public IppAuthenticationMode AuthMode { get; set; }

		/// <summary>Jeton d'authentification utilisé pour accéder à l'opération courante</summary>
		public string? AuthToken { get; set; }

		/// <summary>Utilisateur qui as demandé la requête</summary>
		public IIppIdentity? User { get; set; }

	}

	public class IppPrinterQueryContext : IppQueryContext
	{
		/// <summary>Périphérique cible de la requête</summary>
		public IppDevice? Device { get; set; }

		public IppPrinterQueryContext(IppContext context) : base(context)
		{
		}
	}

	public class IppJobQueryContext : IppQueryContext
	{
		
		public IppDevice? Device { get; set; }
		
		public IppJob? Job { get; set; }

		public IppJobQueryContext(IppContext context) : base(context)
		{
		}
	}
}
