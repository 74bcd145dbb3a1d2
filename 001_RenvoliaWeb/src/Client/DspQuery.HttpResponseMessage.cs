using System.Diagnostics.CodeAnalysis;
using System;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using System.Linq;
using Renvolia;
using Renvolia.Web.Client;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Client
{
	/// <summary>Represents a HTTP Request/Response interaction</summary>
	public partial class DspQuery
	{

		/// <summary>Response coming from the server (header, data, etc...)</summary>
		public sealed class HttpResponseMessage
		{
			// contains a copy of all the values received from the server
			// after the query has completed.

			internal HttpResponseMessage()
			{ }

			/// <summary>Request associé à cette réponse</summary>
			public HttpRequestMessage RequestMessage { get; internal set;  }

			/// <summary>Protocol version employée par le serveur</summary>
			[AllowNull]
			public string Protocol { get; internal set; }

			/// <summary>Code de status de la réponse</summary>
			public HttpStatusCode StatusCode { get; internal set; }

			/// <summary>Message de raison associé au code de status</summary>
			[AllowNull]
			public string ReasonPhrase { get; internal set; }

			/// <summary>Liste des headers renvoyés par le serveur</summary>
			public HttpHeaderCollection Headers { get; internal set; }

			/// <summary>True si le serveur a demandé de fermer la connexion</summary>
			public bool IsConnectionClose { get; internal set; }

			/// <summary>Bytes bruts du corps de la réponse</summary>
			public Slice Body { get; internal set; }

			/// <summary>Nombre de bytes dans le corps (peut être différent de Body.Count si le corps a été décompressé)</summary>
			public long? ContentLength { get; internal set; }

			/// <summary>Indique si le contenu a été compressé</summary>
			public bool WasCompressed { get; internal set; }

			/// <summary>Taille originale du contenu avant la compression</summary>
			public long? OriginalSize { get; internal set; }

			/// <summary>Encoding des caractères (si détecté)</summary>
			[AllowNull]
			private Encoding BodyEncoding { get; set; }

			#region Parsed Headers...

			/// <summary>Valeur du header "Content-Type" renvoyée par le serveur</summary>
			public string ContentType => this.Headers?.GetAsString("Content-Type") ?? string.Empty;

			/// <summary>Valeur du header "Content-Encoding" renvoyée par le serveur</summary>
			public string ContentEncoding => this.Headers?.GetAsString("Content-Encoding") ?? string.Empty;

			/// <summary>Valeur du header "Location" renvoyée par le serveur</summary>
			public string Location => this.Headers?.GetAsString("Location") ?? string.Empty;

			/// <summary>Value of the "Server" header</summary>
			public string Server => this.Headers?.GetAsString("Server") ?? string.Empty;

			/// <summary>Valeur du header "ETag" renvoyée par le serveur</summary>
			public string ETag => this.Headers?.GetAsString("ETag") ?? string.Empty;

			/// <summary>Valeur du header "Date" renvoyée par le serveur</summary>
			public DateTimeOffset? Date => this.Headers?.GetAsRfcDate("Date");

	
			#endregion

			#region Body Parsing...

			/// <summary>Indique si la réponse a un body (Content-Body > 0)</summary>
			public bool HasBody => this.ContentLength > 0;

			[return: NotNull]
			private Encoding DetectBodyEncoding()
			{
				// Falls back to UTF-8 and caches it in BodyEncoding, so later calls and CopyTo see
				// UTF-8 as the detected encoding.
				return this.BodyEncoding ??= Encoding.UTF8;
			}

			[Obsolete("Use GetBodyAsText instead", true)]
			public string BodyText => GetBodyAsText(null);

			/// <summary>Interprête le contenu comme un texte, en essayant de détecter l'encoding utilisé.</summary>
			/// <param name="encoding">Encodage à utiliser (si null, utilise l'encodage détecté automatiquement, ou UTF-8 en dernier recours)</param>
			/// <returns>Le body décodé en texte en utilisant l'encodage</returns>
			public string GetBodyAsText(Encoding? encoding = null)
			{
				// Goes by ContentLength, not Body.Count. A null or zero ContentLength yields an
				// empty string even if Body holds bytes.
				if (this.ContentLength.GetValueOrDefault() <= 0) return string.Empty;

				var body = this.Body;
				encoding ??= DetectBodyEncoding();

				// Only an encoding equal to Encoding.UTF8 gets its BOM stripped. A UTF8Encoding
				// built without the BOM flag is not equal, so it takes the generic path and keeps
				// any BOM as text.
				if (encoding.Equals(Encoding.UTF8))
				{ // optimized for UTF-8
					Slice s = Utf8String.RemoveBom(body);
					return Encoding.UTF8.GetString(s.Array, s.Offset, s.Count);
				}
				return encoding.GetString(body.Array, body.Offset, body.Count);
			}

			#endregion

			#region Common Status Codes...

			/// <summary>Has completed</summary>
			public bool HasCompleted => this.StatusCode != default;

			/// <summary>Has completed with a failure status code</summary>
			public bool HasFailed => this.StatusCode < HttpStatusCode.OK || this.StatusCode >= HttpStatusCode.BadRequest;

			/// <summary>Informational</summary>
			public bool IsInformationalStatusCode => ((int) this.StatusCode) / 100 == 1;

			/// <summary>Successful response</summary>
			public bool IsSuccessStatusCode => ((int) this.StatusCode) / 100 == 2;

			/// <summary>Redirection</summary>
			public bool IsRedirectionStatusCode => ((int) this.StatusCode) / 100 == 3;

			/// <summary>Client errors</summary>
			public bool IsClientErrorStatusCode => ((int) this.StatusCode) / 100 == 4;

			/// <summary>Server errors</summary>
			public bool IsServerErrorStatusCode => ((int) this.StatusCode) / 100 == 5;

			/// <summary>Unknown/Other status code</summary>
			public bool IsUnknownStatusCode => ((int) this.StatusCode) < 100 || ((int) this.StatusCode) >= 600;

			#endregion

			#region Xml...

			/// <summary>Indique le body semble être en Xml</summary>
			public bool IsXmlBody
			{
				get
				{
					// HasBody relies on ContentLength, so a null length means "not XML" here.
					if (!this.HasBody) return false;
					// Exact, case-sensitive match. A type with parameters such as "; charset=..."
					// skips this shortcut and falls through to byte sniffing.
					if (this.ContentType is "text/xml" or "application/xml") return true;

					var body = this.Body;
					// A cheap first-byte check before building the full signature.
					if (body[0] != '<') return false;

					// The signature is encoded with the detected encoding; in UTF-8 it is 5 bytes.
					// A body starting with a BOM fails the comparison.
					var xmlSignature = DetectBodyEncoding().GetBytes("<?xml");
					if (body.Count < xmlSignature.Length) return false;

					for (int i = 0; i < xmlSignature.Length; i++)
					{
						if (body[i] != xmlSignature[i]) return false;
					}
					return true;
				}
			}

			/// <summary>Charge le Body et tente de l'interpréter comme un Xml</summary>
			/// <returns>Un objet <see cref="XmlDocument"/>: peut être null.</returns>
			/// <exception cref="InvalidOperationException">Si le Body est vide.</exception>
			public XmlDocument GetBodyAsXml()
			{
				if (!this.HasBody) throw new InvalidOperationException("The request BODY is empty.");
				var xdo = new System.Xml.XmlDocument();
				// With no resolver, LoadXml fetches no external DTDs or entities.
				xdo.XmlResolver = null;
				// Parses the decoded text, so the encoding chosen by GetBodyAsText wins over any
				// encoding declared inside the XML.
				xdo.LoadXml(this.GetBodyAsText());
				return xdo;
			}

			#endregion

			public bool IsJsonBody
			{
				// json can be specified in the content-type header
				// The body may be a valid JSON document even if the content-type is not json!

				get
				{
					// Exact media type, ignoring case. This returns true even when the body is
					// empty. "application/json; charset=utf-8" does not match and falls to the
					// byte check.
					if (string.Compare(this.ContentType, "application/json", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return true;
					}

					if (!this.HasBody)
					{
						return false;
					}

					// When the header does not say JSON, the raw bytes decide.
					return CrystalJson.MaybeJsonDocument(this.Body);
				}
			}

			public JsonValue GetBodyAsJson(CrystalJsonSettings? settings = null)
			{
				if (!this.HasBody)
				{
					// An empty body gives JsonNull rather than an exception, unlike GetBodyAsXml.
					return JsonNull.Null;
				}

				return CrystalJson.Parse(this.Body, settings);
			}

			/// <summary>Copie les valeurs du message vers un autre message</summary>
			/// <param name="queryResponse"></param>
			internal void CopyTo(HttpResponseMessage queryResponse)
			{
				// RequestMessage is not copied; the target keeps its own request.
				queryResponse.Protocol = this.Protocol;
				queryResponse.Headers = this.Headers;
				queryResponse.StatusCode = this.StatusCode;
				queryResponse.ReasonPhrase = this.ReasonPhrase;
				queryResponse.IsConnectionClose = this.IsConnectionClose;
				queryResponse.Body = this.Body;
				queryResponse.ContentLength = this.ContentLength;
				queryResponse.WasCompressed = this.WasCompressed;
				queryResponse.OriginalSize = this.OriginalSize;
				// Carrying the encoding over makes the target decode text the same way as this
				// message.
				queryResponse.BodyEncoding = this.BodyEncoding;
			}
		}

	}
}
