/*
 * Turns an exception into an error response whose status code and body shape depend on the
 * exception type, the chosen format, and what the response or request already declares. The
 * constructor fixes the status code. ExecuteAsync then prepares headers and resolves Auto into a
 * concrete format. It sends an HTML error page, a small JSON object, a commented script or
 * stylesheet, or a bare status result.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Security;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;

	/// <summary>HttpAction for an unhandled error</summary>
	[DebuggerDisplay("Error={Error}, {ToString(),nq}")]
	public class DspExceptionResult : DspResult
	{

		public enum ErrorFormat
		{
			Auto,
			Simple,
			Html,
			Json,
			Script,
			Stylesheet,
		}

		public DspExceptionResult(Exception error, ErrorFormat format = ErrorFormat.Auto)
			: this(error, format, 0, null)
		{ }

		/// <summary>
		/// A code of 0 means "not given", so the status is derived from the exception instead. The
		/// two-argument constructor always takes this path.
		/// </summary>
		public DspExceptionResult(Exception error, ErrorFormat format, HttpStatusCode code, string description)
			: base(code == 0 ? GuessStatusCode(error) : code, description)
		{
			this.Error = error;
			this.Format = format;
		}

		public override bool IsError => true;

		public ErrorFormat Format { get; set; }

		public Exception Error { get; set; }

		/// <summary>
		/// The checks run in order and also match subclasses, so an ArgumentNullException yields
		/// 400. A null or unlisted exception yields 500.
		/// </summary>
		private static HttpStatusCode GuessStatusCode(Exception e)
		{
			if (e != null)
			{
				if (e is FileNotFoundException) return HttpStatusCode.NotFound;
				if (e is ArgumentException) return HttpStatusCode.BadRequest;
				if (e is SecurityException) return HttpStatusCode.Forbidden;
				if (e is NotImplementedException || e is NotSupportedException) return HttpStatusCode.NotImplemented;
			}

			return HttpStatusCode.InternalServerError;
		}

		/// <summary>
		/// Precedence is an explicit Format first, then the response content type, then the kind of
		/// request, with Simple as the last resort. Content types must match exactly after
		/// lowercasing, so "text/html; charset=utf-8" falls through to the request checks.
		/// </summary>
		private ErrorFormat DetectErrorFormat(DspWebResponse response)
		{
			var format = this.Format;
			if (format == ErrorFormat.Auto)
			{
				var request = response.Context.Request;
				if (!String.IsNullOrEmpty(response.ContentType))
				{
					// use informations from the response
					switch (response.ContentType.ToLowerInvariant())
					{
						case "text/css": format = ErrorFormat.Stylesheet; break;
						case "text/javascript": format = ErrorFormat.Script; break;
						case "text/html": format = ErrorFormat.Html; break;
						case "application/json": format = ErrorFormat.Json; break;
					}
				}

				if (format == ErrorFormat.Auto)
				{
					// use informations from the incoming request
					if (request.IsHtmlRequest) format = ErrorFormat.Html;
					else if (request.IsAjaxRequest || request.IsJsonBody) format = ErrorFormat.Json;
				}

				if (format == ErrorFormat.Auto) format = ErrorFormat.Simple;
			}
			return format;
		}

		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			Contract.NotNull(response, nameof(response));

			PrepareHeaders(response);

			var format = DetectErrorFormat(response);

			switch (format)
			{
				case ErrorFormat.Html:
				{
					response.SetContentTypeAndEncoding("text/html", Encoding.UTF8);
					return response.SendFormattedErrorAsync(this.StatusCode, this.StatusDescription, this.Error);
				}

				case ErrorFormat.Json:
				{
					// With no exception the body serializes to JSON null. Otherwise it is an
					// object whose error member holds the exception's type name and message.
					var payload = this.Error == null ? null : new { error = new { cls = this.Error.GetType().Name, msg = this.Error.Message } };
					response.SetContentTypeAndEncoding("application/json", Encoding.UTF8);
					return response.SendTextAsync(CrystalJson.Serialize(payload));
				}

				case ErrorFormat.Script:
				case ErrorFormat.Stylesheet:
				{
					response.SetContentTypeAndEncoding(format == ErrorFormat.Script ? "text/javascript" : "text/css", Encoding.UTF8);
					var sb = new StringBuilder();
					sb.AppendLine("// ERROR " + this.Error!.GetType().Name);
					// Carriage returns are dropped and each line feed becomes CRLF plus "// >". So
					// a message "a\r\nb" is written as "// a" then "// >b", and every line stays a
					// comment.
					sb.AppendLine("// " + this.Error.Message!.Replace("\r", "").Replace("\n", "\r\n// >"));
					return response.SendTextAsync(sb.ToString());
				}

				case ErrorFormat.Simple:
				default:
				{
					return response.SendSimpleResultAsync();
				}
			}
		}


		public override string ToString()
		{
			// Without a description this yields the enum name, such as "NotFound". With one it
			// yields the number and the text, e.g. "404 Missing".
			return m_statusDescription == null ? m_statusCode.ToString() : ((int) m_statusCode) + " " + m_statusDescription;
		}

	}

}
