/*
 * Performs one synchronous HTTP exchange through HttpWebRequest. The caller sets the method, URL,
 * headers, cookies, body and conditional-request values through properties, calls Run, and then
 * reads status, headers, body and timing from the same instance. Run clears every result field
 * first, so an instance can be run again but keeps only the latest outcome, while cookies in its
 * container carry over between runs. HTTP error statuses become a normal return with Status and
 * Error set; transport failures are recorded in Error and rethrown. Response bodies are
 * decompressed by hand and decoded on demand, using the charset parsed from Content-Type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Renvolia.Tools;
using Renvolia.Diagnostics;

namespace Renvolia.Web
{
    /// <remarks>This class is not thread-safe, and instances should not be shared between threads.</remarks>
    [DebuggerNonUserCode]
    public sealed class WebConnector
    {
        /// <summary>
        /// A static profiling sink shared by all instances; Run writes to it only when profiling is
        /// enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("HTTP", "WebConnector");

        public WebConnector(string method, string url, string[] headers, string referrer = null, string userAgent = null)
        {
            m_method = method;
            m_url = url;
            m_reqHeaders = headers;
            m_referrer = referrer;
            // A null userAgent falls back to the default, the same value the shorter constructor
            // gets from the field initializer.
            m_agent = userAgent ?? DefaultUserAgent;
        }

        public WebConnector(string method, string url)
        {
            m_method = method;
            m_url = url;
        }

        public static readonly string DefaultUserAgent;

        /// <summary>
        /// Runs before the first instance is created, so DefaultUserAgent is already set when
        /// m_agent's initializer reads it. The Expect100Continue setting is process-wide and
        /// affects every HttpWebRequest, not just this class.
        /// </summary>
        static WebConnector()
        {
            DefaultUserAgent = "RenvoliaWebConnector/" + KTL.GetAssemblyVersion(typeof(WebConnector)).ToString();
            ServicePointManager.Expect100Continue = false; // this http header choke bash httpd, but even IIS is said to sometimes ignore it
        }

        #region Public Properties...

        public string Method
        {
            get { return m_method; }
            set { m_method = value; }
        }

        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public CookieContainer Cookies
        {
            get { return m_cookies; }
            set { m_cookies = value; }
        }

        public string UserAgent
        {
            get { return m_agent; }
            set { m_agent = value; }
        }

        public string Referrer
        {
            get { return m_referrer; }
            set { m_referrer = value; }
        }

        public bool UseCompression
        {
            get { return m_useCompression; }
            set { m_useCompression = value; }
        }

        public bool KeepAlive
        {
            get { return m_keepAlive; }
            set { m_keepAlive = value; }
        }

        public string ConnectionGroupName
        {
            get { return m_connectionGroupName; }
            set { m_connectionGroupName = value; }
        }

        public string[] RequestHeaders
        {
            get { return m_reqHeaders; }
            set { m_reqHeaders = value; }
        }

        public string RequestContentType
        {
            get { return m_reqContentType; }
            set { m_reqContentType = value; }
        }

        public byte[] RequestBody
        {
            get { return m_reqBody; }
            set { m_reqBody = value; }
        }

        public string RequestBodyText
        {
            // The body is stored as bytes and converted with UTF-8 in both directions. A null body
            // reads back as an empty string, and assigning null clears it.
            get { return m_reqBody != null ? Encoding.UTF8.GetString(m_reqBody) : ""; }
            set { m_reqBody = value != null ? Encoding.UTF8.GetBytes(value) : null; }
        }

        public string IfNoneMatch
        {
            get { return m_ifNoneMatch; }
            set { m_ifNoneMatch = value; }
        }

        public DateTimeOffset? IfModifiedSince
        {
            get { return m_ifModifiedSince; }
            set { m_ifModifiedSince = value; }
        }

        public bool HasFailed
        {
            // Any status other than 200 counts as failure, including 201, 204 and 304. Before the
            // first Run the status is 0, so this is true then as well.
            get { return m_resCode != HttpStatusCode.OK; }
        }

        public HttpStatusCode Status
        {
            get { return m_resCode; }
        }

        public string Error
        {
            get { return m_errDesc; }
        }

        public WebHeaderCollection ResponseHeaders
        {
            // Never null: when no response has been read, a new empty collection is returned on
            // each call.
            get { return m_resHeaders ?? new WebHeaderCollection(); }
        }

        public long ResponseContentLength
        {
            get { return m_resContentLength; }
        }

        public byte[] ResponseBody
        {
            get { return m_resBody; }
        }

        public string ResponseBodyText
        {
            get
            {
                var body = m_resBody;
                if (body == null || body.Length == 0) return "";
                
                // The charset comes from the Content-Type parameters. When it is absent or utf-8,
                // the default StreamReader decodes as UTF-8; otherwise Encoding.GetEncoding looks
                // up the name (for example iso-8859-1) and throws ArgumentException for an unknown
                // one.
                string cs = WebConnector.GetHeaderParameter(m_resContentType, "charset");
                Encoding encoding = !string.IsNullOrEmpty(cs) && !string.Equals("utf-8", cs, StringComparison.OrdinalIgnoreCase) ? Encoding.GetEncoding(cs) : null;

                using (var ms = new MemoryStream(body))
                using (var sr = encoding != null ? new StreamReader(ms, encoding) : new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public string ResponseContentType
        {
            get { return m_resContentType; }
        }

		/// <summary>Elapsed time without units (useful for logging)</summary>
		public long DurationTicks
		{
			get { return m_duration; }
		}

		/// <summary>Elapsed time</summary>
		public TimeSpan Duration
		{
			get { return HiPerfTimer.GetDuration(m_duration); }
		}

        #endregion

        #region Private Members...

        private string m_method;
        private string m_url;
        private string m_agent = DefaultUserAgent;
        /// <summary>
        /// Each instance starts with its own container, so cookies set during one Run are sent on
        /// the next. Setting Cookies to null turns cookie handling off.
        /// </summary>
        private CookieContainer m_cookies = new CookieContainer();

        private string[] m_reqHeaders;
        private string m_reqContentType;
        private byte[] m_reqBody;
        private string m_referrer;

        private HttpStatusCode m_resCode;
        private string m_errDesc;
        private WebHeaderCollection m_resHeaders;
        private long m_resContentLength;
        private byte[] m_resBody;
        private string m_resContentType;
        private long m_duration;

        private bool m_keepAlive;
        private string m_connectionGroupName;
        private bool m_useCompression;
        private string m_ifNoneMatch;
        private DateTimeOffset? m_ifModifiedSince;

        #endregion


        /// <summary>Returns true for HTTP status codes with no content body</summary>
        private static bool HasNoContentBody(HttpStatusCode status)
        {
            // 204 and 304 never carry a body, and the rest of the 1xx range also counts as
            // bodiless. Anything below 100, or 200 and above, may have a body: 200 gives false and
            // 101 gives true.
            switch((int) status)
            {
                case 204: // No Content
                case 304: // Not Modified
                {
                    return true;
                }
            }
            if (status < HttpStatusCode.Continue || status >= HttpStatusCode.OK)
            {
                return false;
            }

            return true;
        }

        /// <summary>Read the data sent by the server, decompressing it if it was compressed.</summary>
        private byte[] ReadResponseBody(HttpWebResponse response)
        {
            long len = response.ContentLength;
            // A positive length is always read and a length of 0 returns null. A length of -1
            // means unknown and is read unless the status rules out a body.
            if (len <= 0)
            {
                if (HasNoContentBody(response.StatusCode)) return null;
                if (len != -1) return null;
            }

            var dataStream = response.GetResponseStream();
            try
            {
                string enc = response.GetResponseHeader("Content-Encoding");
                // The match is ordinal and case-sensitive, with gzip checked first; a header
                // naming neither leaves the raw stream in place.
                if (enc.IndexOf("gzip", StringComparison.Ordinal) >= 0)
                {
                    dataStream = new GZipStream(dataStream, CompressionMode.Decompress);
                }
                else if (enc.IndexOf("deflate", StringComparison.Ordinal) >= 0)
                {
                    dataStream = new DeflateStream(dataStream, CompressionMode.Decompress);
                }

                // The capacity is only a hint. For compressed data, len is the compressed size,
                // and the stream grows past the 1024-byte start used for unknown lengths.
                using (var ms = new MemoryStream(len != -1 ? (int)len : 1024)) // try not to allocate too much
                {
                    dataStream.CopyTo(ms);
                    return ms.ToArray();
                }

            }
            finally
            {
                // Disposing the decompression wrapper also disposes the response stream it wraps.
                dataStream.Dispose();
            }
        }

        public HttpStatusCode Run(TimeSpan timeout)
        {
            // Results are reset first so nothing from an earlier Run survives. Status starts as
            // RequestTimeout, and that value remains if a non-HTTP failure is rethrown.
            m_resCode = HttpStatusCode.RequestTimeout;
            m_resHeaders = null;
            m_resBody = null;
            m_resContentLength = 0;
            m_resContentType = null;
            m_errDesc = null;
            m_duration = 0;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_url);

            // The method is upper-cased, so "post" is sent as POST.
            request.Method = m_method.ToUpperInvariant();
            if (m_referrer != null) request.Referer = m_referrer;
            // user-agent
            request.UserAgent = m_agent;

            // Zero keeps HttpWebRequest's own default timeout; otherwise 30 seconds, for example,
            // becomes 30000 ms.
            if (timeout != TimeSpan.Zero) request.Timeout = (int)timeout.TotalMilliseconds;

            // cookies
            if (m_cookies != null)
            {
				request.CookieContainer = m_cookies;
            }

            request.KeepAlive = m_keepAlive;
            if (!string.IsNullOrEmpty(m_connectionGroupName)) request.ConnectionGroupName = m_connectionGroupName;
            if (m_useCompression) request.Headers.Add("Accept-Encoding", "gzip");
            if (m_reqContentType != null) request.ContentType = m_reqContentType;

            // Converting to a UTC DateTime drops the offset, so the header names the same instant
            // whatever offset was supplied.
            if (m_ifModifiedSince != null) request.IfModifiedSince = m_ifModifiedSince.Value.UtcDateTime;
            if (!string.IsNullOrEmpty(m_ifNoneMatch)) request.Headers.Add("If-None-Match", m_ifNoneMatch);

            if (m_reqHeaders != null && m_reqHeaders.Length > 0)
            {
                foreach (var header in m_reqHeaders)
                {
                    // Each entry must be a single "Name: value" string; Headers.Add throws
                    // ArgumentException for malformed entries and restricted headers.
                    request.Headers.Add(header);
                }
            }

            if (Sioux.IsProfile)
            {
                Sioux.Profile("Sending " + m_method + " request to " + m_url + " ...");
            }

            // Timing starts before the body is uploaded, so Duration covers sending, waiting and
            // reading the response.
            long start = HiPerfTimer.Ticks;

            try
            {
                // A null or empty body writes nothing, and no request stream is opened.
                if (m_reqBody != null && m_reqBody.Length > 0)
                {
                    using (var s = request.GetRequestStream())
                    {
                        s.Write(m_reqBody, 0, m_reqBody.Length);
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    m_resCode = response.StatusCode;
                    m_resContentLength = response.ContentLength;
                    m_resBody = ReadResponseBody(response);
                    m_resHeaders = response.Headers;
                    m_resContentType = response.ContentType;
                }
            }
            catch (WebException e)
            {
                // HTTP error statuses arrive as a WebException with ProtocolError. The response is
                // read like a success, and Run returns its status instead of throwing.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var response = (HttpWebResponse)e.Response)
                    {
                        m_resCode = response.StatusCode;
                        m_resContentLength = response.ContentLength;
                        m_resBody = ReadResponseBody(response);
                        m_resHeaders = response.Headers;
                        m_resContentType = response.ContentType;
                        m_errDesc = response.StatusDescription;
                        return m_resCode;
                    }
                }
                else
                {
                    // Transport failures, such as timeouts or name resolution errors, leave no
                    // usable response. The message goes into Error and the exception propagates
                    // with Status still RequestTimeout.
                    m_errDesc = e.Message;
                    throw;
                }
            }
            catch (Exception e)
            {
                m_errDesc = e.Message;
                throw;
            }
            finally
            {
				// Runs on every exit, including the early return and the rethrows, so Duration is
				// recorded on all paths.
				m_duration = HiPerfTimer.Ticks - start;
                if (Sioux.IsProfile)
                {
                    Sioux.Profile("Processed " + m_method + " request to " + m_url + " in " + HiPerfTimer.FormatDurationMs(m_duration, 1));
                }
            }

            return m_resCode;
        }

        public static WebConnector CreateGet(string url)
        {
            return new WebConnector("GET", url);
        }

        public static WebConnector CreatePost(string url, string body)
        {
            // Only builds the connector; nothing is sent until Run is called.
            return new WebConnector("POST", url) { RequestBodyText = body };
        }

        public static WebConnector CreateSoap(string url, string soapAction, string soapMessage)
        {
            // The action is wrapped in double quotes inside a raw SOAPACTION header line, which
            // Run adds through Headers.Add.
            return new WebConnector("POST", url, new[] { "SOAPACTION: \"" + soapAction + "\"" }) { RequestBodyText = soapMessage };
        }

        public static WebConnector Get(string url, TimeSpan timeout)
        {
            var connector = CreateGet(url);
            // The result of Run is not used here. Callers check HasFailed or Status on the
            // returned connector, and non-HTTP errors still throw.
            connector.Run(timeout);
            return connector;
        }

        public static WebConnector Post(string url, string body, TimeSpan timeout)
        {
            var connector = CreatePost(url, body);
            connector.Run(timeout);
            return connector;
        }

        public static WebConnector Soap(string url, string soapAction, string soapBody, TimeSpan timeout)
        {
            var connector = CreateSoap(url, soapAction, soapBody);
            connector.Run(timeout);
            return connector;
        }

        #region Parsing Headers...

        private static IEnumerable<KeyValuePair<string, string>> ParseParameters(string header)
        {
            // parse all the following header parameters: 
            // text/html;charset=utf-8;extra thingies;fubar;cs


            int p = header.IndexOf(';');
            // Text before the first semicolon (the media type) is skipped. Each later segment
            // yields a pair only if it has an equals sign after at least one character:
            // "text/html; charset=utf-8; fubar" yields only (charset, utf-8).
            if (p >= 0)
            {
                var args = header.Substring(p + 1).Split(';');
                foreach (var arg in args)
                {
                    p = arg.IndexOf('=');
                    if (p > 0)
                    {
                        // Keys and values are trimmed, but quotes around a value are kept.
                        var key = arg.Substring(0, p).Trim();
                        var val = arg.Substring(p + 1).Trim();
                        yield return new KeyValuePair<string, string>(key, val);
                    }
                }
            }
        }

        private static string GetHeaderParameter(string header, string name, string defaultValue = null)
        {
            foreach (var kv in ParseParameters(header))
            {
                // The first case-insensitive key match wins; with no match, defaultValue is
                // returned, which is null unless one is given.
                if (string.Equals(name, kv.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }

            return defaultValue;
        }

        private static T FindHeaderParameter<T>(string header, Func<string, bool> match, Func<string, T> select)
        {
            foreach (var kv in ParseParameters(header))
            {
                // Returns the first parameter whose key satisfies match, mapped through select, or
                // default(T) when none matches.
                if (match(kv.Key))
                {
                    return select(kv.Value);
                }
            }

            return default(T);
        }

        #endregion
    }

}
