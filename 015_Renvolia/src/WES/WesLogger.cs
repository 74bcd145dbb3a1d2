/*
 * Formats trace dumps of HTTP, SOAP, XML, JSON, multipart and binary traffic for a printer queue's
 * WES endpoints and hands each finished text block to a LegacyLogger. The trace level and optional
 * path come either from the queue's netpod/wes/traces configuration or from constructor arguments.
 * Every dump method that builds output first checks that tracing is on and that the logger accepts
 * the requested level. Most methods fill a StringBuilder with a framed banner (>>> for sent, <<<
 * for received), a start line and headers, then pretty-print the body as XML or indented JSON,
 * falling back to raw text when parsing fails. DumpRequest picks a request dumper by content type,
 * while the Km methods write tab-separated one-line records to the OpenApiReqs raw trace.
 */
using Renvolia.Watchdoc.SpoolMonitor;
using System;
using System.Text;
using System.Xml;
using Renvolia.Web.Hosting;
using NodaTime;
using Renvolia.Watchdoc.HAL;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web;
using Renvolia.WES.Xerox.EIP;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.Serialization.Json;
using Renvolia.Web.Soap;
using Renvolia.Web.Client;
using Renvolia.Web.Mvc.Views;
using Renvolia.Tools;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Mvc.Soap;

namespace Renvolia.WES
{
	/// <summary>
	/// Holds the level, clock, zone and context shared by every dump method; all properties are
	/// get-only, so they are fixed once a constructor has run.
	/// </summary>
	public class WesLogger
	{
		/// <summary>
		/// Receives every finished dump. Each call casts its WesTraceLevel to SiouxLevel, which
		/// keeps the underlying number, so a WesTraceLevel maps to the SiouxLevel with the same
		/// numeric value.
		/// </summary>
		public LegacyLogger Logger { get; }
		public IClock Clock { get; }
		/// <summary>
		/// System default zone from the BCL provider; most banners print Clock's current instant as
		/// a zoned time in it, while DumpSoapRequestResponse prints raw instants.
		/// </summary>
		public DateTimeZone Zone { get; }

		/// <summary>
		/// False only when Level is None; each dump method tests this before asking the logger, so
		/// a disabled instance never builds any text.
		/// </summary>
		public bool LogEnabled
		{
			get
			{
				return Level != WesTraceLevel.None;
			}
		}

		public WesTraceLevel Level { get; }

		public WatchdocContext Context { get; }

		/// <summary>
		/// Shared by every pretty-printing step: one-space indentation and the platform newline
		/// keep the XML bodies readable inside the log.
		/// </summary>
		private static readonly XmlWriterSettings s_xmlWriterSettings = new XmlWriterSettings { Indent = true, IndentChars = " ", NewLineChars = Environment.NewLine, Encoding = Encoding.UTF8 };

		/// <summary>
		/// Reads the queue configuration; when traces are not enabled the level stays None and the
		/// path null, so LogEnabled is false and every dump returns at once.
		/// </summary>
		public WesLogger(WatchdocContext ctx, PrinterQueue queue, IClock clock = null)
		{
			Contract.NotNull(ctx, "ctx");

			var level = WesTraceLevel.None;
			string path = null;
			bool enabled = queue.ConfigNode.GetBoolean("netpod/wes/traces/enabled", false);
			if (enabled)
			{
				// Once traces are enabled, a missing level setting means All, so enabling alone
				// turns on full tracing.
				level = queue.ConfigNode.GetEnum<WesTraceLevel>("netpod/wes/traces/level", WesTraceLevel.All);
				path = queue.ConfigNode.GetString("netpod/wes/traces/path", null);
			}
			this.Level = level;
			// The clock argument is passed to the logger as given, possibly null; only this
			// class's own Clock falls back to the system clock on the next line.
			this.Logger = LegacyLogger.GetLogger(queue.Id, (SiouxLevel)level, path, clock);
			this.Clock = clock ?? SystemClock.Instance;
			this.Zone = DateTimeZoneProviders.Bcl.GetSystemDefault();
			this.Context = ctx;

		}

		/// <summary>
		/// Builds the logger from an id and level without reading configuration; because the
		/// default level is All, tracing is on unless None is passed explicitly.
		/// </summary>
		public WesLogger(WatchdocContext ctx, string id, WesTraceLevel level = WesTraceLevel.All, string path = null, IClock clock = null)
		{
			Contract.NotNull(ctx, "ctx");
			this.Clock = clock ?? SystemClock.Instance;
			this.Logger = LegacyLogger.GetLogger(id, (SiouxLevel)level, path, clock);
			this.Level = level;
			this.Zone = DateTimeZoneProviders.Bcl.GetSystemDefault();
			this.Context = ctx;
		}

		#region SOAP stuff...

		/// <summary>
		/// Writes one block covering an outgoing SOAP call and its reply: URI and request headers,
		/// the envelope, then the status and the reply envelope.
		/// </summary>
		public void DumpSoapRequestResponse(WesTraceLevel level, string commandName, SoapMessageBuilder message, SoapRequest request, Instant? requestTime, Instant? responseTime)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			// A null time is replaced by the current instant, so a caller that tracked neither
			// still gets two timestamps, taken a moment apart.
			requestTime = requestTime ?? Clock.GetCurrentInstant();
			responseTime = responseTime ?? Clock.GetCurrentInstant();
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			// The second argument is a single space left-aligned in a 69-character field, which
			// pads the banner line with trailing spaces before the closing asterisks; the other
			// banners use the same trick with other widths.
			sb.AppendFormat("*** SENDING SOAP REQUEST {0}{1,-69} ***", requestTime, " ");
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendFormat("POST {0}", request.Uri);
			sb.AppendLine();
			foreach (string h in request.RequestHeaders.AllKeys)
			{
				string v = request.RequestHeaders[h];
				sb.AppendLine();
				sb.AppendFormat("{0}: {1}", h, v);
			}
			sb.AppendLine();
			// The envelope is serialized as SOAP 1.1 text and then parsed back only so it can be
			// re-emitted with indentation.
			string xmlDocument = message.ToSoapEnvelope(SoapProtocolVersion.Soap11);
			XmlDocument document = new XmlDocument();
			try
			{
				document.LoadXml(xmlDocument);

				using (XmlWriter xw = XmlWriter.Create(sb, s_xmlWriterSettings))
				{
					document.WriteTo(xw);
					xw.Flush();
				}
			}
			catch (XmlException)
			{
				// If the envelope text does not parse as XML it is logged unformatted instead of
				// losing the request.
				sb.Append(xmlDocument);
			}

			sb.AppendLine();
			sb.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			sb.AppendFormat("*** RECEIVED RESPONSE {0}{1,-72} ***", responseTime, " ");
			sb.AppendLine();
			sb.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			sb.AppendFormat("{0} {1}", request.Code, request.Status);
			sb.AppendLine();
			// With no parsed reply message, only the status line follows the response banner.
			if (request.ResultMessage != null)
			{
				using (XmlWriter xw = XmlWriter.Create(sb, s_xmlWriterSettings))
				{
					request.ResultMessage.Enveloppe.WriteTo(xw);
					xw.Flush();
				}
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}
		#endregion

		#region "Dsp*" based methods ...

		/// <summary>
		/// Logs an outgoing XML result: banner with the local time, the target URI, then the result
		/// converted to an XmlDocument and indented.
		/// </summary>
		public void DumpXmlResponse(WesTraceLevel level, DspXmlResult result, string uri)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendFormat("*** SENDING XML RESPONSE {0}{1,-70} ***", now, " ");
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendFormat("POST {0}", uri);
			sb.AppendLine();

			try
			{
				var doc = result.ToXmlDocument();

				using (XmlWriter xw = XmlWriter.Create(sb, s_xmlWriterSettings))
				{
					doc.WriteTo(xw);
					xw.Flush();
				}
			}
			catch (XmlException)
			{
				// A conversion that throws XmlException is replaced by the result's raw text, so
				// the body still appears.
				sb.AppendLine(result.Text);
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Logs an outgoing SOAP result whose header and envelope are held as two separate strings.
		/// </summary>
		public void DumpSoapResponse(WesTraceLevel level, DspSoapResult response, string uri)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendFormat("*** SENDING SOAP RESPONSE {0}{1,-68} ***", now, " ");
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendFormat("POST {0}", uri);
			sb.AppendLine();

			XmlDocument doc = new XmlDocument();
			try
			{
				// The two strings are joined and parsed as one document, so pretty-printing
				// succeeds only when the joined text forms a single well-formed XML document.
				doc.LoadXml(response.SoapHeader + response.SoapEnvelope);

				using (XmlWriter xw = XmlWriter.Create(sb, s_xmlWriterSettings))
				{
					doc.WriteTo(xw);
					xw.Flush();
				}
			}
			catch (XmlException)
			{
				// On a parse failure both parts are logged raw, each on its own line.
				sb.AppendLine(response.SoapHeader);
				sb.AppendLine(response.SoapEnvelope);
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Logs an incoming SOAP or XML request: banner and headers via AppendReqHeaders, then the
		/// body indented as XML when it parses, otherwise as text.
		/// </summary>
		public void DumpSoapRequest(WesTraceLevel level, DspWebRequest req, bool couldBeAuthRequest = false, InstanceType type = InstanceType.Unknown)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var sb = new StringBuilder();
			AppendReqHeaders(sb, req, "SOAP");

			try
			{
				// Request seems to be a soap request with an xml body.
				if (req.IsXmlBody || req.IsSoapRequest)
				{
					// content is supposed to be an xml document
					var doc = req.GetBodyAsXml();
					// Only requests flagged as possible authentication requests go through secret
					// removal, and RemoveSecretsFromRequest changes only Xerox EIP documents.
					if (couldBeAuthRequest) doc = RemoveSecretsFromRequest(doc, type);
					// A body that yields no document, for example after secret removal returned
					// null, is written as plain text.
					if (doc != null)
					{
						using (XmlWriter xw = XmlWriter.Create(sb, s_xmlWriterSettings))
						{
							doc.WriteTo(xw);
							xw.Flush();
						}
					}
					else
					{
						sb.Append(req.GetBodyAsText());
					}
				}
				else
				{
					sb.Append(req.GetBodyAsText());
				}
			}
			catch (XmlException ex) when (!ex.IsFatalError())
			{
				// The exception filter lets fatal errors propagate; any other XmlException falls
				// back to the raw body text.
				sb.Append(req.GetBodyAsText());
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Entry point for incoming requests: chooses one dumper by content type, checked in order
		/// multipart, JSON, XML, binary, text. The order matters because a multipart body may also
		/// carry an XML or JSON content type.
		/// </summary>
		public void DumpRequest(WesTraceLevel level, DspWebRequest req)
		{
			// The request is checked before the tracing guards, so a null request fails even when
			// tracing is disabled.
			Contract.NotNull(req, "req");

			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			// dispatch based on content-type

			if (req.IsMultiPart)
			{
				DumpMultipartRequest(level, req);
				return;
			}

			if (req.IsJsonBody)
			{
				DumpJsonRequest(level, req);
				return;
			}
			if (req.IsXmlBody)
			{
				DumpDspXmlRequest(level, req);
				return;
			}
			// Uses the configured Level, not the per-call level: at WithBinary large non-text
			// bodies skip the hex dump and go to DumpTextRequest in full.
			if (Level != WesTraceLevel.WithBinary)
			{
				if (SeemsBinary(req.ContentType, req.ContentLength))
				{
					DumpBinaryRequest(level, req);
					return;
				}
			}
			DumpTextRequest(level, req);
		}

		/// <summary>
		/// Logs a multipart request section by section; a request that is not multipart is passed
		/// to DumpTextRequest instead.
		/// </summary>
		public void DumpMultipartRequest(WesTraceLevel level, DspWebRequest req)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			if (!req.IsMultiPart)
			{
				DumpTextRequest(level, req);
				return;
			}

			var sb = new StringBuilder();
			AppendReqHeaders(sb, req, "MULIPART");

			try
			{
				// Any exception while splitting or dumping the parts replaces the section output
				// with the whole body as text.
				var parts = req.GetAsMultiPartMessage();
				DumpMultipartMessage(sb, parts);
			}
			catch (Exception)
			{
				sb.Append(req.GetBodyAsText());
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Decides whether a body should be hex-dumped instead of logged as text: it must be at
		/// least 15360 bytes and have a content type naming none of text, xml or json. For example,
		/// application/pdf at 20000 bytes is binary, text/plain at 20000 is not, and anything under
		/// 15360 bytes is never binary.
		/// </summary>
		private bool SeemsBinary(string contentType, long? contentLength)
		{
			// A null length makes this lifted comparison false, so an unknown length is judged by
			// content type alone.
			if (contentLength < (15 * 1024)) return false;
			if (string.IsNullOrEmpty(contentType)) return false;
			return contentType.IndexOf("text", StringComparison.OrdinalIgnoreCase) < 0
				&& contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) < 0
				&& contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) < 0;
		}

		/// <summary>
		/// Appends the size line and a hex dump of at most the first 1024 bytes; returns false and
		/// writes nothing for a null or empty buffer, which callers use to fall back to another
		/// dump.
		/// </summary>
		private bool DumpBinary(StringBuilder sb, Slice content)
		{
			if (content.IsNullOrEmpty) return false;

			// The size is printed in decimal and hex, for example 2048 becomes "2048 | 0x800".
			sb.AppendLine(string.Format("Binary part size = {0} | 0x{1:X}", content.Count, content.Count));
			sb.AppendLine("Dumping first K");
			// Longer content is cut to its first 1024 bytes before dumping, so a 2048-byte part
			// shows only its first half.
			if (content.Count > 1024)
			{
				content = content.Substring(0, 1024);
			}
			sb.AppendLine(HexaDump.Format(content));
			return true;
		}

		/// <summary>
		/// For each section writes name, disposition, content type and id, then the body as a hex
		/// dump, indented XML or UTF-8 text, in that order of preference.
		/// </summary>
		private bool DumpMultipartMessage(StringBuilder sb, HttpMimeMultipartMessage msg)
		{
			Contract.NotNull(sb, "sb");
			Contract.NotNull(msg, "msg");

			for (int i = 0; i < msg.Count; i++)
			{
				var ctype = msg.GetSectionContentType(i);
				sb.AppendLine();
				sb.AppendLine("PartName : " + msg.GetSectionName(i));
				sb.AppendLine("ContentDisposition : " + msg.GetSectionContentDisposition(i));
				sb.AppendLine("ContentType : " + ctype);
				sb.AppendLine("ContentId : " + msg.GetSectionContentId(i));
				var body = msg.GetSectionBuffer(i);
				// The hex dump is used only below the WithBinary level; at WithBinary every
				// section is decoded as text.
				if ((Level != WesTraceLevel.WithBinary) && SeemsBinary(ctype, body.Count))
				{
					DumpBinary(sb, body);
					continue;
				}
				string str = null;
				try
				{
					str = body.ToStringUtf8();
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					// A decoding failure puts the exception message in place of the body, so the
					// loop goes on to the next section.
					str = "Could not serialize body in UTF-8, exception caught " + ex.Message;
				}
				XmlDocument xdoc = new XmlDocument();
				try
				{
					// Text that does not parse as XML, including the decoding-failure message, is
					// caught below and written as is.
					xdoc.LoadXml(str);
					using (var xw = XmlWriter.Create(sb, s_xmlWriterSettings))
					{
						xdoc.WriteTo(xw);
						xw.Flush();
					}
					sb.AppendLine();
				}
				catch (Exception)
				{
					sb.AppendLine(str);
				}
			}
			// Always true; DumpDspSoapQuery uses the result to mark the response content as
			// already written.
			return true;
		}

		/// <summary>
		/// Logs a request judged binary: headers, then the hex dump of at most 1024 bytes of the
		/// body; at WithBinary the text body is traced as well.
		/// </summary>
		public void DumpBinaryRequest(WesTraceLevel level, DspWebRequest req)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var sb = new StringBuilder();
			AppendReqHeaders(sb, req, "BINARY");
			if (Level == WesTraceLevel.WithBinary)
			{
				sb.Append(req.GetBodyAsText());
				Logger.Trace((SiouxLevel)level, sb.ToString());
			}
			DumpBinary(sb, req.GetBodyBufferUnsafe());
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Logs an incoming JSON request re-serialized as indented JSON with enums as strings.
		/// </summary>
		public void DumpJsonRequest(WesTraceLevel level, DspWebRequest req)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var sb = new StringBuilder();
			AppendReqHeaders(sb, req, "JSON");

			try
			{
				if (req.IsJsonBody)
				{
					var doc = req.GetBodyAsJson();
					// A JSON null body adds nothing after the headers.
					if (!doc.IsNull)
					{
						sb.Append(CrystalJson.Serialize(doc, CrystalJsonSettings.JsonIndented.WithEnumAsStrings()));
					}
				}
				else
				{
					sb.Append(req.GetBodyAsText());
				}
			}
			catch (FormatException)
			{
				// A FormatException from parsing means the body is not valid JSON, so it is logged
				// as raw text.
				sb.Append(req.GetBodyAsText());
			}

			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Plain fallback dumper: headers and the body text exactly as received, with nothing
		/// appended when the body is null.
		/// </summary>
		public void DumpTextRequest(WesTraceLevel level, DspWebRequest req)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var sb = new StringBuilder();
			AppendReqHeaders(sb, req, "TEXT");
			string body = req.GetBodyAsText();
			if (body != null)
			{
				sb.Append(body);
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Logs an outgoing redirect as a banner plus the status code and target location; there is
		/// no body to show.
		/// </summary>
		public void DumpRedirectRequest(WesTraceLevel level, DspRedirectResult result)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(String.Format("*** SENDING Redirect RESPONSE {0}{1,-68} ***", now, " "));
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(string.Format("{0} {1}", result.StatusCode, result.Location));
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}
		/// <summary>
		/// Logs an outgoing JSON result: status, remote address, response headers, then the data as
		/// indented JSON when it is not null.
		/// </summary>
		public void DumpDspJsonResult(WesTraceLevel level, DspJsonResult result, DspWebResponse resp)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(String.Format("*** SENDING JSON RESPONSE {0}{1,-68} ***", now, " "));
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(string.Format("{0} {1}", result.StatusCode, resp.RemoteAddress));

			foreach (var header in resp.Headers)
			{
				sb.Append(header.Name).Append(": ").AppendLine(header.Value);
			}
			if (result.Data != null)
			{
				sb.AppendLine(CrystalJson.Serialize(result.Data, CrystalJsonSettings.JsonIndented.WithEnumAsStrings()));
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Same banner and headers as DumpDspJsonResult but without any body.
		/// </summary>
		public void DumpDspResponse(WesTraceLevel level, DspResult res, DspWebResponse resp)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(String.Format("*** SENDING RESPONSE {0}{1,-73} ***", now, " "));
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(string.Format("{0} {1}", res.StatusCode, resp.RemoteAddress));
			foreach (var header in resp.Headers)
			{
				sb.Append(header.Name).Append(": ").AppendLine(header.Value);
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Logs an outbound HTTP exchange that has already completed, with the request part framed
		/// by &gt;&gt;&gt; and the response part by &lt;&lt;&lt;.
		/// </summary>
		public void DumpDspQuery(WesTraceLevel level, DspQuery query)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			// Taken once after the exchange, so both banners show the same time rather than the
			// send and receive times.
			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sbs = new StringBuilder();
			sbs.AppendLine();
			sbs.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sbs.AppendFormat("*** SENT HTTP REQUEST {0}{1,-71} ***", now, " ");
			sbs.AppendLine();
			sbs.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sbs.AppendFormat("{0} {1}", query.Request.Method, query.Request.Url);
			foreach (var header in query.Request.Headers)
			{
				sbs.AppendLine();
				sbs.AppendFormat("{0}: {1}", header.Name, header.Value);
			}
			sbs.AppendLine();
			if (query.Request.HasBody)
			{
				string ctype = query.Request.ContentType;

				// try to dump a multipart request intelligently
				if (!string.IsNullOrEmpty(ctype) && ctype.IndexOf("multipart", StringComparison.OrdinalIgnoreCase) > 0)
				{
					// The body is re-parsed as a MIME multipart message using the request's own
					// Content-Type and MIME-Version headers, so sections can be listed separately.
					var msg = new HttpMimeMultipartMessage(query.Request.Body.GetBytes(), query.Request.Headers.GetHeader("Content-Type"), query.Request.Headers.GetHeader("MIME-Version"));
					DumpMultipartMessage(sbs, msg);
				}
				if (SeemsBinary(ctype, query.Request.ContentLength))
				{
					DumpBinary(sbs, query.Request.Body);
				}
				else
				{
					var content = query.Request.Body;
					// Non-binary bodies are decoded as UTF-8 straight from the underlying array
					// segment, honouring its offset and count.
					sbs.AppendLine(Encoding.UTF8.GetString(content.Array, content.Offset, content.Count));
				};
			}
			sbs.AppendLine();
			sbs.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			sbs.AppendFormat("*** RECEIVED HTTP RESPONSE {0}{1,-70} ***", now, " ");
			sbs.AppendLine();
			sbs.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			sbs.AppendFormat("{0} {1}", query.Response.StatusCode, query.Response.ReasonPhrase);
			foreach (var header in query.Response.Headers)
			{
				sbs.AppendLine();
				sbs.AppendFormat("{0}: {1}", header.Name, header.Value);
			}
			sbs.AppendLine();
			if (query.Response.HasBody)
			{
				// Response bodies get the same binary test as requests; everything else goes
				// through the response's own text decoding.
				if (SeemsBinary(query.Response.ContentType, query.Response.ContentLength))
				{
					DumpBinary(sbs, query.Response.Body);
				}
				else
				{
					sbs.AppendLine(query.Response.GetBodyAsText());
				}
			}
			Logger.Trace((SiouxLevel)level, sbs.ToString());
		}

		/// <summary>
		/// Logs an outbound SOAP exchange; the separately parsed response message is used only to
		/// detect and dump a multipart reply and may be null.
		/// </summary>
		public void DumpDspSoapQuery(WesTraceLevel level, DspQuery query, Renvolia.Web.Soap.DspSoap.DspSoapMessage response)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sbs = new StringBuilder();
			sbs.AppendLine();
			sbs.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sbs.AppendFormat("*** SENT SOAP REQUEST {0}{1,-71} ***", now, " ");
			sbs.AppendLine();
			sbs.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sbs.AppendFormat("{0} {1}", query.Request.Method, query.Request.Url);
			foreach (var header in query.Request.Headers)
			{
				sbs.AppendLine();
				sbs.AppendFormat("{0}: {1}", header.Name, header.Value);
			}
			sbs.AppendLine();
			if (query.Request.HasBody)
			{
				var content = query.Request.Body;
				var txt = Encoding.UTF8.GetString(content.Array, content.Offset, content.Count);
				var doc = new XmlDocument();
				try
				{
					// Any parse failure, not only XmlException, sets the document to null so the
					// request text is written unformatted.
					doc.LoadXml(txt);
				}
				catch (Exception)
				{
					doc = null;
				}
				if (doc != null)
				{
					using (var xw = XmlWriter.Create(sbs, s_xmlWriterSettings))
					{
						doc.WriteTo(xw);
						xw.Flush();
					}
				}
				else
				{
					sbs.Append(txt);
				}
				sbs.AppendLine();
			}
			sbs.AppendLine();
			sbs.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			sbs.AppendFormat("*** RECEIVED SOAP RESPONSE {0}{1,-70} ***", now, " ");
			sbs.AppendLine();
			sbs.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			sbs.AppendFormat("{0} {1}", query.Response.StatusCode, query.Response.ReasonPhrase);
			foreach (var header in query.Response.Headers)
			{
				sbs.AppendLine();
				sbs.AppendFormat("{0}: {1}", header.Name, header.Value);
			}
			sbs.AppendLine();
			// Tracks whether the response body has been written, so the XML and text fallback
			// below does not dump it a second time.
			bool isContentHandled = false;
			if (Level != WesTraceLevel.WithBinary)
			{
				// The null-conditional test makes a null response message count as not multipart.
				if (response?.IsMultipart == true)
				{
					isContentHandled = DumpMultipartMessage(sbs, response.MultipartMessage);
				}
				else if (SeemsBinary(query.Response.ContentType, query.Response.ContentLength))
				{
					// An empty body makes DumpBinary return false, leaving the flag unset so the
					// fallback below still runs its HasBody check.
					isContentHandled = DumpBinary(sbs, query.Response.Body);
				}
			}
			// Reached at WithBinary or when neither special case applied; the body is indented as
			// XML when it parses, else written as text.
			if (!isContentHandled && query.Response.HasBody)
			{
				var doc = (XmlDocument)null;
				try
				{
					doc = query.Response.GetBodyAsXml();
				}
				catch (Exception)
				{
					doc = null;
				}
				if (doc != null)
				{
					using (var xw = XmlWriter.Create(sbs, s_xmlWriterSettings))
					{
						doc.WriteTo(xw);
						xw.Flush();
					}
				}
				else
				{
					sbs.AppendLine(query.Response.GetBodyAsText());
				}
			}
			Logger.Trace((SiouxLevel)level, sbs.ToString());
		}

		/// <summary>
		/// Logs the model of an outgoing view result as indented JSON under a banner giving the
		/// remote address and time.
		/// </summary>
		public void DumpViewResult(WesTraceLevel level, MvcViewResult result, DspWebResponse resp)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			// Here the timestamp, not a space, fills the left-aligned 80-character field after the
			// remote address.
			sb.AppendFormat("*** SENDING VIEW RESULT {0}{1,-80} ***", resp.RemoteAddress, now);
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(CrystalJson.Serialize(result.Model, CrystalJsonSettings.JsonIndented.WithEnumAsStrings()));
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Same output as DumpViewResult under a different banner title.
		/// </summary>
		public void DumpViewModel(WesTraceLevel level, MvcViewResult result, DspWebResponse resp)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendFormat("*** MODEL VIEW WILL SEND {0}{1,-80} ***", resp.RemoteAddress, now);
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine(CrystalJson.Serialize(result.Model, CrystalJsonSettings.JsonIndented.WithEnumAsStrings()));
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		#endregion



		#region Dumping Open API requests and responses

		/// <summary>
		/// Writes an incoming Open API request to the OpenApiReqs raw trace as one tab-separated
		/// line: local time, the letter M, component, IP, method name, then the envelope.
		/// </summary>
		public void DumpKmRequest(WesTraceLevel level, string component, string ip, DspWebRequest request)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			if (request.IsMultiPart)
			{
				// Multipart requests are first logged one line per section, with no method name.
				DumpKmMultipart(level, component, ip, null, request.GetAsMultiPartMessage());
			}

			var sb = new StringBuilder();
			if (request.IsSoapRequest)
			{
				var msg = request.GetSoapMessage();
				// The timestamp comes from DateTime.Now, not from Clock, so it is local machine
				// time with four fractional-second digits.
				sb.Append(DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss:ffff")).Append("\t")
				  .Append("M").Append("\t")
				  .Append(component).Append("\t")
				  .Append(ip).Append("\t")
				  .Append(msg.MethodName).Append("\t");

				// An XML declaration is prepended to the envelope's outer XML.
				sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>")
				  .Append(msg.Enveloppe.OuterXml);
			}

			Logger.RawTrace((SiouxLevel)level, sb.ToString(), "OpenApiReqs");
		}

		/// <summary>
		/// Logs an outgoing Open API request through the response formatter without a declaration;
		/// a request that gives no SOAP builder logs nothing.
		/// </summary>
		public void DumpKmRequest(WesTraceLevel level, string component, string ip, KmOpenApiRequest request)
		{
			SoapMessageBuilder soapMessage = request.AsSoapMessageBuilder();
			if (soapMessage != null)
			{
				this.DumpKmResponse(level, component, ip, request.MethodName, soapMessage.ToSoap11Envelope(), false);
			}
		}

		/// <summary>
		/// Logs a received SOAP response, asking the formatter to prepend the XML declaration to
		/// the envelope's outer XML.
		/// </summary>
		public void DumpKmResponse(WesTraceLevel level, string component, string ip, SoapMessage response)
		{
			DumpKmResponse(level, component, ip, response.MethodName, response.Enveloppe.OuterXml, true);
		}

		/// <summary>
		/// Formats one OpenApiReqs record; methodName must not be null here because Replace is
		/// called on it directly.
		/// </summary>
		public void DumpKmResponse(WesTraceLevel level, string component, string ip, string methodName, string txt, bool appendXmlHeader = false)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var sb = new StringBuilder();
			// Every "m:" in the method name is removed, so "m:Login" is written as "Login".
			sb.Append(DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss:ffff")).Append("\t")
			  .Append("M").Append("\t")
			  .Append(component).Append("\t")
			  .Append(ip).Append("\t")
			  .Append(methodName.Replace("m:", "")).Append("\t");
			// Callers pass true when the text lacks its own XML declaration.
			if (appendXmlHeader)
			{
				sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			}
			sb.Append(txt);
			Logger.RawTrace((SiouxLevel)level, sb.ToString(), "OpenApiReqs");
		}

		/// <summary>
		/// Writes one OpenApiReqs record per section, with the method name suffixed by ":part_" and
		/// the section name; "m:Send" with section "data" gives "Send:part_data".
		/// </summary>
		public void DumpKmMultipart(WesTraceLevel level, string component, string ip, string methodName, HttpMimeMultipartMessage message)
		{

			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var sb = new StringBuilder();
			for (int i = 0; i < message.Count; i++)
			{
				sb.Append(DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss:ffff")).Append("\t")
				  .Append("M").Append("\t")
				  .Append(component).Append("\t")
				  .Append(ip).Append("\t")
				  .Append(String.IsNullOrEmpty(methodName) ? "" : methodName.Replace("m:", ""))
				  .Append(":part_").Append(message.GetSectionName(i)).Append("\t");
				sb.Append(message.GetSectionText(i));
				// Each section is traced separately and the builder cleared, so every section
				// lands as its own record with a fresh timestamp.
				Logger.RawTrace((SiouxLevel)level, sb.ToString(), "OpenApiReqs");
				sb.Clear();
			}
		}

		#endregion


		#region Non Dsp based methods ...

		/// <summary>
		/// Logs an outgoing XML result with remote address, headers and the document text.
		/// </summary>
		public void DumpDspXmlResponse(WesTraceLevel level, DspXmlResult result, DspWebResponse resp)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var now = Clock.GetCurrentInstant().InZone(Zone);
			var sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendFormat("*** SENDING XML RESULT {0}{1,-80} ***", resp.RemoteAddress, now);
			sb.AppendLine();
			sb.AppendLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
			sb.AppendLine();
			foreach (var header in resp.Headers)
			{
				sb.AppendLine();
				sb.AppendFormat("{0}: {1}", header.Name, header.Value);
			}
			sb.AppendLine();
			using (var xw = XmlWriter.Create(sb, s_xmlWriterSettings))
			{
				// WriteRaw passes the text through untouched, so this body keeps its own
				// formatting and is not re-indented like the other dumps.
				xw.WriteRaw(result.ToXmlDocument().OuterXml);
				xw.Flush();
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}

		/// <summary>
		/// Logs an incoming request with an XML body like DumpSoapRequest, but with no secret
		/// removal.
		/// </summary>
		public void DumpDspXmlRequest(WesTraceLevel level, DspWebRequest req)
		{
			if (!LogEnabled) return;
			if (!Logger.CanTrace((SiouxLevel)level)) return;

			var sb = new StringBuilder();
			AppendReqHeaders(sb, req, "XML");

			try
			{
				// Request seems to be a http with an xml body
				if (req.IsXmlBody)
				{
					// content is supposed to be an xml document
					var doc = req.GetBodyAsXml();
					if (doc != null)
					{
						using (XmlWriter xw = XmlWriter.Create(sb, s_xmlWriterSettings))
						{
							doc.WriteTo(xw);
							xw.Flush();
						}
					}
					else
					{
						sb.Append(req.GetBodyAsText());
					}
				}
				else
				{
					sb.Append(req.GetBodyAsText());
				}
			}
			catch (XmlException ex) when (!ex.IsFatalError())
			{
				sb.Append(req.GetBodyAsText());
			}
			Logger.Trace((SiouxLevel)level, sb.ToString());
		}
		#endregion


		/// <summary>
		/// Shared header block for incoming requests: a &lt;&lt;&lt; banner naming the request
		/// type, the verb and URI, then each header on its own line.
		/// </summary>
		private void AppendReqHeaders(StringBuilder sb, DspWebRequest req, string reqType)
		{
			var now = Clock.GetCurrentInstant().InZone(Zone);
			sb.AppendLine();
			sb.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			// The request type label is inserted before the time, and a single space padded to 68
			// characters ends the banner line.
			sb.AppendFormat("*** RECEIVED {0} REQUEST {1}{2,-68} ***", reqType, now, " ");
			sb.AppendLine();
			sb.AppendLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
			sb.AppendFormat("{0} {1}", req.HttpVerb, req.Uri);
			sb.AppendLine();
			foreach (var header in req.Headers)
			{
				sb.AppendLine();
				sb.AppendFormat("{0}: {1}", header.Name, header.Value);
			}
			sb.AppendLine();
		}

		/// <summary>
		/// Returns the document unchanged for every instance type except Xerox EIP, whose helper
		/// produces the document that is logged.
		/// </summary>
		private XmlDocument RemoveSecretsFromRequest(XmlDocument doc, InstanceType wesType)
		{
			if (wesType == InstanceType.WesXeroxEIP)
			{
				return XeroxEipHelper.RemoveSecretsFromRequest(doc);
			}
			return doc;
		}
	}
}
