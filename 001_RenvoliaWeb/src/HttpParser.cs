using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using System.Text;

namespace Renvolia.Web
{
	/// <summary>Utilitaires de parsing et de construction de messages HTTP / Http</summary>
	[SuppressMessage("ReSharper", "InvertIf")]
	[SuppressMessage("ReSharper", "HeapView.BoxingAllocation")]
	[SuppressMessage("ReSharper", "RedundantLogicalConditionalExpressionOperand")]
	[SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery")]
	[SuppressMessage("ReSharper", "SuggestVarOrType_BuiltInTypes")]
	[SuppressMessage("ReSharper", "RedundantLambdaParameterType")]
	[SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
	[SuppressMessage("ReSharper", "HeapView.CanAvoidClosure")]
	[SuppressMessage("ReSharper", "ConvertIfToOrExpression")]
	[SuppressMessage("ReSharper", "MergeSequentialChecks")]
	[SuppressMessage("ReSharper", "ExceptionNotDocumentedOptional")]
	[SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
	[SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
	[SuppressMessage("ReSharper", "SwitchStatementHandlesSomeKnownEnumValuesWithDefault")]
	public static class HttpParser
	{

		/// <summary>GET</summary>
		public const string MethodGet = "GET";
		/// <summary>POST</summary>
		public const string MethodPost = "POST";
		/// <summary>PATCH</summary>
		public const string MethodPatch = "PATCH";
		/// <summary>HEAD</summary>
		public const string MethodHead = "HEAD";
		/// <summary>PUT</summary>
		public const string MethodPut = "PUT";
		/// <summary>DELETE</summary>
		public const string MethodDelete = "DELETE";
		/// <summary>OPTIONS</summary>
		public const string MethodOptions = "OPTIONS";
		/// <summary>TRACE</summary>
		public const string MethodTrace = "TRACE";
		/// <summary>SOAP</summary>
		public const string MethodSoap = "SOAP";

		/// <summary>HTTP/1.0</summary>
		public const string HttpVersion10 = "HTTP/1.0";
		/// <summary>HTTP/1.1</summary>
		public const string HttpVersion11 = "HTTP/1.1";

		/// <summary>"https"</summary>
		public const string SchemeHttps = "https";
		/// <summary>"http"</summary>
		public const string SchemeHttp = "http";

		/// <summary>Format de compression Gzip</summary>
		public const string EncodingGzip = "gzip";

		/// <summary>Format de compression DEFLATE</summary>
		public const string EncodingDeflate = "deflate";

		/// <summary>Format de compression Zstd</summary>
		public const string EncodingZstd = "zstd";

		/// <summary>Format de transfert chunked</summary>
		public const string EncodingChunked = "chunked";

		/// <summary>Taille maximale de l'URI (Uniform Resource Identifier)</summary>
		public const int MaxUriLineSize = 8192;

		#region Parsing...

		/// <summary>Parse le verb d'une requête HTTP</summary>
		/// <param name="httpMethod">Méthode HTTP (ex "GET", "SOAP", ...)</param>
		/// <returns>Verb associé à cette méthode, ou Invalid</returns>
		public static HttpVerb DecodeHttpVerb(string httpMethod)
		{
			// Matching is case-sensitive. "get" or a null method gives Invalid, and so do SOAP and
			// TRACE, which have constants here but no case.
			switch (httpMethod)
			{
				case MethodGet: return HttpVerb.GET;
				case MethodPost: return HttpVerb.POST;
				case MethodPut: return HttpVerb.PUT;
				case MethodPatch: return HttpVerb.PATCH;
				case MethodDelete: return HttpVerb.DELETE;
				case MethodHead: return HttpVerb.HEAD;
				case MethodOptions: return HttpVerb.OPTIONS;
				case "PROPFIND": return HttpVerb.PROPFIND;
				case "PROPPATCH": return HttpVerb.PROPPATCH;
				case "MKCOL": return HttpVerb.MKCOL;
				case "COPY": return HttpVerb.COPY;
				case "MOVE": return HttpVerb.MOVE;
				default: return HttpVerb.Invalid;
			}
		}

		/// <summary>Reconstitue une chaîne ASCII à partir d'octets</summary>
		/// <param name="bytes">Buffer de source</param>
		/// <param name="offset">Position de départ</param>
		/// <param name="count">Nombre de bytes à extraire</param>
		/// <returns>Chaîne encodée</returns>
		public static unsafe string GetHeaderString(byte[] bytes, int offset, int count)
		{
			// This runs before the argument checks, so a zero or negative count returns an empty
			// string even when bytes is null.
			if (count <= 0) return String.Empty;

			Contract.NotNull(bytes, nameof(bytes));
			if (offset < 0) throw new ArgumentException("Start index smaller than zero", nameof(offset));
			if (offset + count > bytes.Length) throw new ArgumentException("Source buffer is too small", nameof(count));

			// Each byte becomes the char with the same code, 0 to 255; bytes above the ASCII range
			// are not rejected.
			int n = count;
			var s = new String('\0', count);

			fixed (byte* pb = bytes)
			fixed (char* dst = s)
			{
				// super optimized
				byte* src = pb + offset;
				char* ptr = dst;

				while (n >= 8)
				{
					unsafe
					{
						// Spreads four bytes into four 16-bit chars on a little-endian machine.
						// Bytes 41 42 43 44 (hex) are read as 0x44434241, become
						// 0x0044004300420041, and are stored as "ABCD".
						ulong value = *(uint*) src;
						value = (value & 0x000000ff)
								 | (value & 0x0000ff00) << 8
								 | (value & 0x00ff0000) << 16
								 | (value & 0xff000000) << 24;
						*(ulong*) ptr = value;
					}

					unsafe
					{
						ulong value = *(uint*) (src + 4);
						value = (value & 0x000000ff)
								 | (value & 0x0000ff00) << 8
								 | (value & 0x00ff0000) << 16
								 | (value & 0xff000000) << 24;
						*(ulong*) (ptr + 4) = value;
					}

					ptr += 8;
					src += 8;
					n -= 8; // we decoding by two 4 bytes as UInt32
				}

				// After the 8-byte loop, at most one 4-byte step and three single bytes remain.
				if (n >= 4)
				{
					unsafe
					{
						ulong value = *(uint*) src;
						value = (value & 0x000000ff)
								 | (value & 0x0000ff00) << 8
								 | (value & 0x00ff0000) << 16
								 | (value & 0xff000000) << 24;
						*(ulong*) ptr = value;
					}

					ptr += 4;
					src += 4;
					n -= 4;
				}

				// super lente mais correcte !
				while (n-- > 0) *ptr++ = (char) (*src++);
			}

			return s;
		}

		/// <summary>Parse une date écrite au format Http/1.1 RFC 1123 (ex: Sun, 06 Nov 1994 08:49:37 GMT)</summary>
		/// <param name="value">valeur à parser</param>
		/// <returns>Valeur encodée sous forme de DateTime UTC, ou Nullable.Empty si le format est incorrect</returns>
		/// <remarks>Utilise tryToParseExact avec la culture InvariantCulture</remarks>
		public static DateTimeOffset? ParseRfc1123Date(string value)
		{
			// Accepts only the "r" pattern, with extra white space allowed. Null or any other form
			// yields null instead of an exception.
			if (!DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out var x)) return default(DateTimeOffset?);
			return x;
		}

		/// <summary>Encode une date au format Http/1.1 RFC 1123 (ex: Sun, 06 Nov 1994 08:49:37 GMT)</summary>
		/// <param name="value">valeur à encoder</param>
		/// <returns>Valeur encodée sous forme de chaîne</returns>
		/// <remarks>Utilise DateTime.ToString() avec les formats InvariantCulture et le patern RFC1123</remarks>
		public static string ToRfc1123Date(DateTimeOffset value)
		{
			// RFC 1123 is "r" standard date
			return value.ToUniversalTime().ToString(CultureInfo.InvariantCulture.DateTimeFormat.RFC1123Pattern, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// ToUniversalTime treats a DateTime of Unspecified kind as local time.
		/// </summary>
		public static string ToRfc1123Date(DateTime value)
		{
			// RFC 1123 is "r" standard date
			return value.ToUniversalTime().ToString(CultureInfo.InvariantCulture.DateTimeFormat.RFC1123Pattern, CultureInfo.InvariantCulture);
		}

		/// <summary>Compare deux dates exprimées en UTC, sans la frange des millisecondes</summary>
		/// <param name="left">date de gauche</param>
		/// <param name="right">date de droite</param>
		/// <returns>-1 si gauche est plus petit que droite; 0 si égal; 1 si gauche est plus grand que droite</returns>
		public static int CompareRfc1123Date(DateTimeOffset? left, DateTimeOffset? right)
		{
			// A null date sorts before any date, and two nulls are equal.
			if (left == null)
			{
				if (right != null) return -1;
				return 0; // both null => equal to
			}
			if (right == null) return 1;

			// Integer division drops fractions of a second, so 08:49:37.900 and 08:49:37.100
			// compare equal, matching the one-second resolution of the date format.
			long t1 = left.Value.UtcTicks / TimeSpan.TicksPerSecond;
			long t2 = right.Value.UtcTicks / TimeSpan.TicksPerSecond;
			if (t1 < t2) return -1;
			if (t1 > t2) return 1;
			return 0;
		}

		/// <summary>Encode dan sun format Content-Range</summary>
		/// <param name="unit">Unité utilisée pour le Content Range (e.g. "bytes")</param>
		/// <param name="from">Début du range, ou null</param>
		/// <param name="to">Fin du range, ou null</param>
		/// <param name="length">Taille totale (en byte), ou null si inconnue</param>
		/// <returns>Valeur encodée; ou chaîne vide</returns>
		public static string EncodingContentRange(string unit, long? from, long? to, long? length)
		{
			var sb = new StringBuilder(unit).Append(' ');
			if (from != null)
			{
				sb.Append(from.Value.ToString(CultureInfo.InvariantCulture)).Append('-').Append(to.Value.ToString(CultureInfo.InvariantCulture));
			}
			else
			{
				sb.Append('*');
			}
			sb.Append('/');
			if (length != null)
			{
				sb.Append(length.Value.ToString(CultureInfo.InvariantCulture));
			}
			else
			{
				sb.Append('*');
			}
			return sb.ToString();
		}

		/// <summary>Extrait la ligne suivante dans un buffer</summary>
		/// <param name="buffer">Message brut</param>
		/// <param name="index">Index courant dans le buffer (initialiser à 0 au départ)</param>
		/// <param name="size">Taille du buffer</param>
		/// <returns>Prochaine ligne (sans les caractères CrLf), ou null s'il n'y en a plus</returns>
		public static string ReadNextLine(byte[] buffer, ref int index, int size)
		{
			Contract.NotNull(buffer, nameof(buffer));
			if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
			// A size beyond the array is clamped to its length.
			if (size > buffer.Length) size = buffer.Length;
			// si l'index est en fin de buffer alors on a pas de nouvelle ligne a lire
			if (index >= size)
				return null;
			// pour chercher la prochaine ligne on positionne
			// une sous position qui va servire '@j'
			int j = index;
			bool eng = false;

			// Only a CR directly followed by LF ends a line; a lone CR or LF stays in the line
			// text.
			while (j < size)
			{
				// on cherche character par character
				if (eng)
				{
					if (buffer[j++] == 10)
						break;
					eng = false;
				}
				else
				{
					if (buffer[j++] == 13)
						eng = true;
				}
			}
			// quand on a trouve la position de '@j', celle ci indique la fin de
			// la ligne sans comopter les charactere de fin de ligne "<CR><LF>"
			// on recupere la ligne entre l'index de depart et la position '@j'
			// on doit enlever deux charactere soit <CR><LF>, s'ils sont presents.
			string data = HttpParser.GetHeaderString(buffer, index, j - index - ((j - index >= 2 && buffer[j - 2] == 13 && buffer[j - 1] == 10) ? 2 : 0));
			// et on indique que l'index voudra passer a la position courrante 
			// de '@j' soit passe apres la fin de ligne.
			index = j;

			return data;
		}
		/// <summary>Parse une requête HTTP de type 'METHOD URI [HTTP-VERSION]'</summary>
		/// <param name="requestLine">Ligne de texte à parser</param>
		/// <param name="method">Méthode HTTP (ex: "GET" ou "POST")</param>
		/// <param name="requestUri">URI de la requête</param>
		/// <param name="httpVersion">Version du protocole HTTP (ex: "HTTP/1.0" ou "HTTP/1.1")</param>
		/// <returns>True si la requête est valide, False dans le cas contraire</returns>
		/// <exception cref="System.ArgumentNullException"><IwwParam name="requestLine"/> has un <IwwKeyword word="null"/>value</exception>
		public static bool ParseRequestLine(string requestLine, out string method, out string requestUri, out string httpVersion)
		{
			Contract.NotNull(requestLine, nameof(requestLine));

			// The outputs are empty, not null, when false is returned.
			method = httpVersion = requestUri = String.Empty;

			int ptr = requestLine.IndexOf(' ');
			if (ptr < 0) return false;

			char c = requestLine[0];
			// Known method names of the matching length are replaced by the shared constants. Any
			// other name is taken as written from the text before the first space.
			switch (ptr)
			{
				case 3:
				{
					if (c == 'G')
					{
						if (requestLine[1] == 'E' && requestLine[2] == 'T') method = MethodGet;
					}
					else if (c == 'P')
					{
						if (requestLine[1] == 'U' && requestLine[2] == 'U') method = MethodPut;
					}
					break;
				}

				case 4:
				{
					if (c == 'P')
					{
						if (requestLine[1] == 'O' && requestLine[2] == 'S' && requestLine[3] == 'T') method = MethodPost;
					}
					else if (c == 'H')
					{
						if (requestLine[1] == 'E' && requestLine[2] == 'A' && requestLine[3] == 'D') method = MethodHead;
					}
					break;
				}

				case 5:
				{
					if (c == 'T' && requestLine[1] == 'R' && requestLine[2] == 'A' && requestLine[3] == 'C' && requestLine[4] == 'E') method = MethodTrace;
					if (c == 'P' && requestLine[1] == 'A' && requestLine[2] == 'T' && requestLine[3] == 'C' && requestLine[4] == 'H') method = MethodPatch;
					break;
				}

				case 6:
				{
					if (c == 'D' && requestLine[1] == 'E' && requestLine[2] == 'L' && requestLine[3] == 'E' && requestLine[4] == 'T' && requestLine[5] == 'E')
						method = MethodDelete;
					break;
				}

				case 7:
				{
					if (c == 'O')
					{
						if (requestLine[1] == 'P' && requestLine[2] == 'T' && requestLine[3] == 'I' && requestLine[4] == 'O' && requestLine[5] == 'N' && requestLine[5] == 'S')
							method = MethodOptions;
					}
					else
					{
						if (c == 'C' && requestLine[1] == 'O' && requestLine[2] == 'N' && requestLine[3] == 'N' && requestLine[4] == 'E' && requestLine[5] == 'C' && requestLine[5] == 'T')
							method = MethodOptions;
					}
					break;
				}
			}

			if (String.IsNullOrEmpty(method))
				method = requestLine.Substring(0, ptr);

			// Only the first and last spaces split the line, so "GET /a b HTTP/1.1" gives the URI
			// "/a b". With a single space the version defaults to HTTP/1.1. Any line containing a
			// space returns true.
			int end = requestLine.LastIndexOf(' ');
			if (ptr == end)
			{
				// pas de version => 'METHOD URI'
				requestUri = requestLine.Substring(ptr + 1);
				httpVersion = HttpVersion11;
			}
			else
			{
				requestUri = requestLine.Substring(ptr + 1, end - ptr - 1);
				httpVersion = requestLine.Substring(end + 1);
			}

			return true;
		}

		/// <summary>Parse une réponse HTTP de type 'VERSION STATUS_CODE REASON_PHRASE'</summary>
		/// <param name="statusLine">Ligne de texte à parser</param>
		/// <param name="httpVersion">Version du protocole HTTP (ex: "HTTP/1.0" ou "HTTP/1.1")</param>
		/// <param name="statusCode">Code de status de la réponse</param>
		/// <param name="reasonPhrase">Message de répsonse (ex: "OK")</param>
		/// <returns>True si la réponse est valide, False dans le cas contraire</returns>
		public static bool ParseStatusLine(string statusLine, out string httpVersion, out int statusCode, out string reasonPhrase)
		{
			statusCode = 0;
			httpVersion = reasonPhrase = null;

			if (statusLine == null) return false;

			int c = statusLine.Length;
			int end = statusLine.IndexOf(' ', 0, c);
			// A line with no space, or one starting with a space, is rejected.
			if (end <= 0) return false;
			// "HTTP/1.1" and "HTTP/1.0" reuse the constants; other versions are cut from the line.
			if (end == 8 && statusLine[0] == 'H' && statusLine[1] == 'T' && statusLine[2] == 'T' && statusLine[3] == 'P' &&
			    statusLine[4] == '/' && statusLine[5] == '1' && statusLine[6] == '.')
			{
				if (statusLine[7] == '1') httpVersion = HttpVersion11;
				else if (statusLine[7] == '0') httpVersion = HttpVersion10;
				else httpVersion = statusLine.Substring(0, end);
			}
			else
			{
				httpVersion = statusLine.Substring(0, end);
			}

			int sep = statusLine.IndexOf(' ', end + 1);
			// A second space is required, so a status line with no reason phrase returns false.
			if (sep < 0) return false;
			// Three characters between the spaces are parsed inline. In "HTTP/1.1 404 Not Found",
			// end is 8 and sep is 12, giving 404.
			if (sep - end == 4)
			{
				// most common condition: status is three digits '200'
				if (Char.IsDigit(statusLine[sep - 3])
				    && Char.IsDigit(statusLine[sep - 2])
				    && Char.IsDigit(statusLine[sep - 1]))
				{
					statusCode = (statusLine[sep - 3] - '0') * 100 + (statusLine[sep - 2] - '0') * 10 +
					             (statusLine[sep - 1] - '0');
				}
				else
				{
					// -1 makes the method return false.
					statusCode = -1;
				}
			}
			else
			{
				// less common case are special / custom status codes
				statusCode = Serialization.StringConverters.ToInt32(statusLine.Substring(end + 1, sep - end - 1), -1);
			}

			if (sep + 2 == statusLine.Length && statusLine[sep + 1] == 'O' && statusLine[sep + 2] == 'K') reasonPhrase = "OK";
			else reasonPhrase = statusLine.Substring(sep + 1);
			// The outputs are still set when false is returned for a code of zero or below.
			return statusCode > 0;
		}

		/// <summary>Parse un entête HTTP de type 'NAME: VALUE'</summary>
		/// <param name="messageHeader">Ligne de texte à parser</param>
		/// <param name="fieldName">Nom du champ spécifié</param>
		/// <param name="fieldValue">Valeur du champ</param>
		/// <returns>True si l'entête est bien formée, False dans le cas contraire</returns>
		public static bool ParseHeader(string messageHeader, out string fieldName, out string fieldValue)
		{
			Contract.NotNull(messageHeader, nameof(messageHeader));

			int ptr = messageHeader.IndexOf(':');

			// No colon, or a colon in first position, means there is no field name.
			if (ptr <= 0)
			{
				fieldName = fieldValue = null;
				return false;
			}

			// The name is not trimmed, and only blanks before the value are skipped: "Host:  a "
			// gives "Host" and "a ".
			fieldName = messageHeader.Substring(0, ptr);
			ptr++;

			// delete blanks
			while (ptr < messageHeader.Length && (messageHeader[ptr] == ' ' || messageHeader[ptr] == '\t'))
				ptr++;

			fieldValue = ptr < messageHeader.Length ? messageHeader.Substring(ptr) : string.Empty;
			return true;
		}

		/// <summary>Combine le content-type et l'encoding pour produire un content-type</summary>
		public static string CombineContentTypeAndEncoding(string contentType, Encoding encoding)
		{
			// A null encoding is treated as UTF-8.
			if (encoding == null || encoding.Equals(Encoding.UTF8))
			{
				// Encoding.UTF8 est le plus courant
				return contentType + "; charset=utf-8";
			}

			if (encoding.Equals(Encoding.ASCII))
			{
				// NOTE: aucun charset n'est requis pour ascii.
				return contentType;
			}

			// WebName gives the registered charset name, e.g. "iso-8859-1". A UTF-8 instance that
			// is not equal to Encoding.UTF8 still gets "utf-8" here.
			return contentType + "; charset=" + encoding.WebName;
		}

		#endregion Parsing...

	}

}
