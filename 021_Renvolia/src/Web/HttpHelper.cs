using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;
using Renvolia.Serialization;
using Renvolia.Tools;

namespace Renvolia.Web
{

	/// <summary>Helper class for doing HTTP calls</summary>
	[PublicAPI]
	[Obsolete("Utilisez le DspWebClient à la place!")]
	public static class HttpHelper
	{
		/// <summary>User-Agent que nous utilisons part défaut lors des appels sortant</summary>
		private static string s_httpUserAgent = String.Concat("RenvoliaHttpHelper/", KTL.GetAssemblyVersion(typeof(HttpHelper)));

		/// <summary>User-Agent que nous utilisons part défaut lors des appels sortant</summary>
		public static string HttpUserAgent
		{
			[DebuggerNonUserCode]
			get { return HttpHelper.s_httpUserAgent; }
			[DebuggerNonUserCode]
			set { HttpHelper.s_httpUserAgent = value; }
		}

		public const string WwwFormUrlEncodedContentType = "application/x-www-form-urlencoded";

		/// <summary>Effectue une requête de type GET sur une URL, en utilisant un timeout et un timeout défaut</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <returns></returns>
		public static string Get(string url)
		{
			// Defaults are a 5-second timeout and Encoding.Default, which on .NET Framework is the
			// system ANSI code page, not UTF-8.
			return HttpHelper.Get(url, null, HttpHelper.s_httpUserAgent, Encoding.Default, TimeSpan.FromSeconds(5));
		}

		/// <summary>Effectue une requête de type GET sur une URL, en utilisant un timeout, un referrer et un timeout défaut</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <param name="referrer">Referrer que l'on indique lors de la requête</param>
		/// <returns></returns>
		public static string Get(string url, string referrer)
		{
			return HttpHelper.Get(url, referrer, HttpHelper.s_httpUserAgent, Encoding.Default, TimeSpan.FromSeconds(5));
		}

		/// <summary>Effectue une requête de type GET sur une URL, en utilisant un timeout donné</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <param name="timeout">Timeout des opérations</param>
		/// <returns></returns>
		public static string Get(string url, TimeSpan timeout)
		{
			return HttpHelper.Get(url, null, HttpHelper.s_httpUserAgent, Encoding.Default, timeout);
		}

		/// <summary>Effectue une requête de type GET sur une URL, en utilisant un timeout donné et un referrer donné</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <param name="referrer">Referrer que l'on indique lors de la requête</param>
		/// <param name="timeout">Timeout des opérations</param>
		/// <returns></returns>
		public static string Get(string url, string referrer, TimeSpan timeout)
		{
			return HttpHelper.Get(url, referrer, HttpHelper.s_httpUserAgent, Encoding.Default, timeout);
		}

		/// <summary>Effectue une requête de type GET sur une URL</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <param name="referrer">Referrer que l'on indique lors de la requête</param>
		/// <param name="useragent">User-Agent que l'on envoie dans la requête</param>
		/// <param name="encoding">Encoding utilisé pour interpréter la réponse (si null, Encoding.Default est utilisé)</param>
		/// <param name="timeout">Timeout des opérations</param>
		/// <returns></returns>
		public static string Get(string url, string referrer, string useragent, Encoding encoding, TimeSpan timeout)
		{
			// No cookies, keep-alive off, and the default connection group.
			return HttpHelper.Get(
				url,
				referrer,
				useragent,
				encoding,
				null,
				timeout,
				false,
				null
			);
		}

		/// <summary>Effectue une requête de type GET sur une URL</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <param name="referrer">Referrer que l'on indique lors de la requête</param>
		/// <param name="userAgent">User-Agent que l'on envoie dans la requête</param>
		/// <param name="encoding">Encoding utilisé pour interpréter la réponse (si null, Encoding.Default est utilisé)</param>
		/// <param name="cookies">Collection de cookies</param>
		/// <param name="timeout">Timeout des opérations</param>
		/// <returns></returns>
		public static string Get(string url, string referrer, string userAgent, Encoding encoding, CookieContainer cookies, TimeSpan timeout, bool keepAlive, string connectionGroupName)
		{
			// CreateHttp throws for malformed URLs and for schemes other than http/https.
			var req = WebRequest.CreateHttp(url);
			if (!String.IsNullOrEmpty(userAgent)) req.UserAgent = userAgent;
			if (cookies != null) req.CookieContainer = cookies;
			if (!String.IsNullOrEmpty(referrer)) req.Referer = referrer;
			// Zero keeps the framework's default timeout. Otherwise milliseconds are used, e.g. 5
			// s gives 5000.
			if (timeout != TimeSpan.Zero) req.Timeout = (int)timeout.TotalMilliseconds;
			// With keep-alive off, the connection is closed after each response.
			req.KeepAlive = keepAlive;
			if (!String.IsNullOrEmpty(connectionGroupName)) req.ConnectionGroupName = connectionGroupName;
			// The encoding only decodes the response body; the charset in the response headers is
			// not consulted.
			if (encoding == null) encoding = Encoding.Default;

			// get the response

			using var resp = (HttpWebResponse)req.GetResponse();
			// GetResponse throws WebException on non-success status codes; GetErrorBody can read
			// the body from that exception.
			using var sr = new StreamReader(resp.GetResponseStream(), encoding);
			return sr.ReadToEnd();
		}

		/// <summary>Effectue une requête de type POST sur une URL, avec un certain timeout</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <param name="postdata">Contenu à transmettre (peut être vide ou null)</param>
		/// <param name="referrer">Referrer que l'on indique lors de la requête (peut être null)</param>
		/// <param name="useragent">User-Agent que l'on envoie dans la requête (peut être null)</param>
		/// <param name="encoding">Encoding utilisé pour interpréter la réponse (si null, Encoding.Default est utilisé)</param>
		/// <param name="timeout">Timeout des opérations</param>
		/// <returns></returns>
		public static string Post(string url, string postdata, string referrer, string useragent, Encoding encoding, TimeSpan timeout)
		{
			return HttpHelper.Post(
				url,
				postdata,
				referrer,
				useragent,
				null,
				encoding,
				null,
				timeout,
				false,
				null
			);
		}

		/// <summary>Effectue une requête de type POST sur une URL, avec un certain timeout</summary>
		/// <param name="url">URL du serveur à contacter</param>
		/// <param name="postData">Contenu à transmettre (peut être vide ou null)</param>
		/// <param name="referrer">Referrer que l'on indique lors de la requête (peut être null)</param>
		/// <param name="userAgent">User-Agent que l'on envoie dans la requête (peut être null)</param>
		/// <param name="encoding">Encoding utilisé pour interpréter la réponse (si null, Encoding.Default est utilisé)</param>
		/// <param name="cookies">Collection de cookies</param>
		/// <param name="timeout">Timeout des opérations</param>
		/// <returns></returns>
		public static string Post(string url, string postData, string referrer, string userAgent, string contentType, Encoding encoding, CookieContainer cookies, TimeSpan timeout, bool keepAlive, string connectionGroupName)
		{
			var req = WebRequest.CreateHttp(url);
			req.Method = "POST";
			if (!String.IsNullOrEmpty(userAgent)) req.UserAgent = userAgent;
			if (!String.IsNullOrEmpty(referrer)) req.Referer = referrer;
			if (cookies != null) req.CookieContainer = cookies;
			if (timeout != TimeSpan.Zero) req.Timeout = (int)timeout.TotalMilliseconds;
			req.KeepAlive = keepAlive;
			if (!String.IsNullOrEmpty(connectionGroupName)) req.ConnectionGroupName = connectionGroupName;
			if (encoding == null) encoding = Encoding.Default;

			// encode data with the selected encoding
			if (postData == null) postData = String.Empty;
			// A null body is sent as an empty body with Content-Length 0.
			var buffer = encoding.GetBytes(postData);

			// set content length & type
			if (String.IsNullOrEmpty(contentType)) contentType = WwwFormUrlEncodedContentType;
			req.ContentType = contentType;
			// Content-Length is the encoded byte count, not the char count. For example, "é" in
			// UTF-8 counts as 2.
			req.ContentLength = buffer.Length;

			// write the buffer to the request stream
			using (var s = req.GetRequestStream())
			{
				// Headers, including length and type, must be set before the request stream is
				// opened. The stream is closed before GetResponse so the body is complete.
				s.Write(buffer, 0, buffer.Length);
			}

			// get the response

			using var resp = (HttpWebResponse) req.GetResponse();
			using var sr = new StreamReader(resp.GetResponseStream(), encoding);
			return sr.ReadToEnd();
		}

		/// <summary>Déteère le corps d'une réponse retournée sous la forme d'une WebException</summary>
		/// <param name="e">Exception retournée par une WebResponse</param>
		/// <returns></returns>
		/// <remarks>Retourne null si il n'y a rien dans la réponse</remarks>
		public static string GetErrorBody(WebException e)
		{
			// Returns null when there is no response at all, as with a timeout or a failed name
			// lookup.
			if (e == null) return null;
			var resp = e.Response;
			if (resp == null) return null;

			string errorBody;
			// Decoded with StreamReader's default UTF-8 (with BOM detection), not with the
			// encoding used for the request.
			using (var sr = new StreamReader(resp.GetResponseStream()))
			{
				errorBody = sr.ReadToEnd();
			}
			return errorBody;
		}
	}

}
