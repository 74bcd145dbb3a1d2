using System;
using System.Net;
using Renvolia.Diagnostics;
using Renvolia.Web.Client;

namespace Renvolia.Watchdoc.Statistics.Replication
{

	/// <summary>Classe permettant d'interagir en HTTP avec un serveur watchdoc</summary>
	[System.Diagnostics.DebuggerDisplay("Client={m_client}, Url={m_urlBase}")]
	public sealed class RemoteHttp20TargetEndPoint : RemoteHttpTargetEndPoint
	{
		/// <summary>
		/// Response header that carries the server's session id. The same name is sent back on
		/// every request.
		/// </summary>
		private static readonly string SessionHeader = "X-WD-SessionId";

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "RemoteHttp20TargetEndPoint");

		private string m_sessionId;

		/// <summary>Constructeur</summary>
		/// <param name="urlBase">Base de l'URL de connexion (par exemple : http://monserveur:5476/)</param>
		/// <param name="localDbVersion">Version de la base qui utilise ce endpoint</param>
		public RemoteHttp20TargetEndPoint(DspWebClient client, string urlBase, StatDbVersion localDbVersion) : base(client, urlBase, localDbVersion)
		{ }

		/// <summary>
		/// Any status other than 200, even another 2xx code, throws after logging. So the session
		/// id is read only from 200 responses.
		/// </summary>
		protected override void CheckSuccess(DspQuery query)
		{
			query.ThrowIfFailed();
			// check for errors !
			if (query.Response.StatusCode != HttpStatusCode.OK)
			{
				if (Sioux.IsWarning)
					Sioux.Warning(string.Format("HTTP Request {0}{1} returned with status {2} {3}", m_client, query.Request.Url, query.Response.StatusCode, query.Response.ReasonPhrase));
				throw new InvalidOperationException($"Remote HTTP call to {query.Request.Url} returned unexpected status code {query.Response.StatusCode} : {query.Response.ReasonPhrase}");
			}
			if (Sioux.IsProfile)
				Sioux.Profile(string.Format("HTTP Request to {0} returned with status {1}: {2} {3}", query.Request.Url, query.Response.StatusCode, (int) query.Response.StatusCode, query.Response.ReasonPhrase));
			// search for session id !
			var sessionIdStr = query.Response.Headers[SessionHeader];
			// A response without the header keeps the previous session id rather than clearing it.
			if (!string.IsNullOrEmpty(sessionIdStr))
			{
				m_sessionId = sessionIdStr;
			}
		}

		protected override void PrepareSettings(DspSettings.Base settings)
		{
			if (settings.Headers == null)
			{
				settings.Headers = new Web.HttpHeaderCollection();
			}
			// Added on every request. m_sessionId is still null until a 200 response has carried
			// the header.
			settings.Headers.Add(SessionHeader, m_sessionId);
		}

		public override void Disconnect()
		{
			if (m_client == null)
				return;
			// don't dispose the client since it can be shared by other threads.
			var settings = new DspSettings.Post();
			PrepareSettings(settings);
			var path = ComputeUrl("sessionClear");
			// Ends the server session by posting an empty JSON body along with the current session
			// id.
			m_client.Post(path, "{}", settings);
		}

	}

}
