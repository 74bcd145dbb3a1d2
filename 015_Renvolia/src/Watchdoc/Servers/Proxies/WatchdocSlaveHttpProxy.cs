/*
 * Talks HTTP to one remote slave server for the proxy base class. Setting Uri records the address,
 * drops the current client and rebuilds the base path. The first request after that lazily creates
 * a single shared DspWebClient under a lock. Each operation builds a versioned URL with
 * ComputeUrl, sends a GET or JSON POST, and passes the query to CheckSuccess, which throws on
 * anything but 200 OK. It then reads the JSON reply, throwing when a typed result comes back null.
 * InternalDisconnect disposes the client so the next call reconnects.
 */
using System;
using System.Net;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.HAL;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web;
using Renvolia.Web.Client;

namespace Renvolia.Watchdoc.Servers.Proxies
{
	/// <summary>Proxy vers un serveur distant d'un groupe de domaine, par l'intermediaire du protocole HTTP</summary>
	public class WatchdocSlaveHttpProxy : WatchdocSlaveProxyBase
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SRV", "WatchdocSlaveHttpProxy");

		public WatchdocSlaveHttpProxy(IDomainSlaveView slaveView)
			: base(slaveView)
		{
			this.Uri = slaveView.Uri;
		}

		private DspWebClient m_client;

		private Uri m_uri;

		/// <summary>
		/// The setter also runs from the constructor, so m_basePath is set before any request.
		/// Example: an AbsolutePath of "/api" becomes "/api/", and "/" stays "/".
		/// </summary>
		public sealed override Uri Uri
		{
			get { return m_uri; }
			set {
				Contract.NotNull(value, "value");
				lock (this)
				{
					this.m_uri = value;
					// Clearing the client makes the next Client access call Connect against the
					// new address.
					this.m_client = null;
					string path = value.AbsolutePath;
					// ensure path always ends in /
					if (path != "/" && !path.EndsWith("/", StringComparison.Ordinal)) path += "/";
					this.m_basePath = path;
				}
			}
		}

		private string m_basePath;

		private DspWebClient Client
		{
			// Reads without the lock; Connect takes the lock and checks again, so concurrent first
			// callers end up sharing one client.
			get { return m_client ?? Connect(); }
		}


		private DspWebClient Connect()
		{
			System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
			lock(this)
			{
				if (m_client == null)
				{
					DspWebClient cln = null;
					try
					{
						// Requests to the slave use a 30 s connect timeout and a 60 s request
						// timeout, and keep the connection alive.
						cln = new DspWebClient(this.m_uri)
						{
							ConnectionTimeout = TimeSpan.FromSeconds(30),
							RequestTimeout = TimeSpan.FromSeconds(60),
							UserAgent = AWDSpoolMonitor.MakeHttpUserAgent(null),
							KeepAlive = true,
							ResponseCompressionMode = DspDynamicCompressionMode.PreferGZip
						};
						m_client = cln;
					}
					catch (Exception)
					{
						// If the client fails partway through creation, it is disposed and
						// m_client stays null, so a later call can retry.
						if (cln != null) cln.Dispose();
						m_client = null;
						throw;
					}
				}
				return m_client;
			}
		}

		/// <summary>
		/// Returns only a path plus query; the host comes from the client built on m_uri. Example:
		/// base path "/api/" and action "ping" give "/api/ping" with "v=" plus the local server
		/// version as the query.
		/// </summary>
		private string ComputeUrl(string action)
		{
			string url = m_basePath;
			if (url.EndsWith("/", StringComparison.Ordinal))
				url = url + action;
			else
				url = url + "/" + action;
			return UrlUtility.PackQuery(url, UrlUtility.FormatQuery("v={0}", AWDSpoolMonitor.ServerVersion));
		}


		/// <summary>
		/// Turns a finished query into an exception, or into nothing when the reply is 200 OK.
		/// </summary>
		private void CheckSuccess(DspQuery query)
		{
			var ex = query.GetWebException();
			// A web exception with status code 0 means no HTTP response arrived at all; the
			// exception is wrapped as the inner exception.
			if (ex != null && query.Response.StatusCode == 0)
			{
				if (Sioux.IsWarning) Sioux.Error($"HTTP Request {m_client}{query.Request.Url} failed after {query.TotalDuration.TotalMilliseconds:N1} ms: {ex.Message}");
				throw new InvalidOperationException("Remote HTTP call to " + query.Request.Url + " failed", ex);
			}
			// Any status other than 200 is rejected, including other 2xx codes such as 204.
			if (query.Response.StatusCode != HttpStatusCode.OK)
			{
				if (Sioux.IsWarning) Sioux.Warning($"HTTP Request {m_client}{query.Request.Url} completed in {query.TotalDuration.TotalMilliseconds:N1} ms with status {query.Response.StatusCode}: {(int)query.Response.StatusCode} {query.Response.ReasonPhrase}");
				throw new InvalidOperationException($"Remote HTTP call to {query.Request.Url} returned unexpected {query.Response.StatusCode} status code: {(int)query.Response.StatusCode} {query.Response.ReasonPhrase}", ex);
			}
			if (Sioux.IsProfile) Sioux.Profile($"HTTP Request to {query.Request.Url} completed with status {query.Response.StatusCode} in {query.TotalDuration.TotalMilliseconds:N1} ms");
		}


		protected override void InternalDisconnect()
		{
			// The first null check avoids taking the lock when there is nothing to close; the
			// second one guards against another thread that disconnected in the meantime.
			if (m_client != null)
			{
				lock(this)
				{
					if (m_client != null)
					{
						try
						{
							m_client.Dispose();
						}
						catch (Exception e)
						{
							// Fatal errors propagate; other dispose failures are only logged, and
							// finally still clears m_client.
							if (e.IsFatalError()) throw;
							if (Sioux.IsWarning) Sioux.Warning("Failed to disconnect from remote HTTP slave: " + e.Message);
						}
						finally
						{
							m_client = null;
						}
					}
				}
			}
		}

		public override bool IsAvailable
		{
			get
			{
				// DateTime.MaxValue is excluded explicitly. Example: last seen 30 minutes ago
				// gives true, 61 minutes ago gives false.
				return LastSeen != null && LastSeen != DateTime.MaxValue && DateTime.Now.Subtract(LastSeen.Value).TotalHours < 1;
			}
		}

		public override bool IsSecure
		{
			// System.Uri reports the scheme in lower case, so an exact "https" comparison is
			// enough.
			get { return this.Uri.Scheme == "https"; }
		}

		protected override (string Id, string Version, string Guid, DateTimeOffset Time) InternalPing(string id, DateTimeOffset time, string version, TimeSpan? uptime)
		{

			string url = ComputeUrl("ping");
			if (Sioux.IsProfile) Sioux.Profile($"SlaveHttpProxy.Ping({id}, {time:O}, {version}) => {url}");

			var obj = new
			{
				ID = id,
				Date = time,
				Version =  version,
				Uptime = uptime
			};

			// The JSON body carries ID, Date, Version and Uptime.
			DspQuery q = Client.PostJson(url, obj);
			CheckSuccess(q);

			JsonObject res = q.ResultAsJsonObject();
			if (res == null) throw new InvalidOperationException("Remote slave server returned an empty result");

			string from = res.Get<string>("From");
			DateTimeOffset date = res.Get<DateTimeOffset>("Date");
			string remoteVersion = res.Get<string>("Version");
			string remoteId = res.Get<string>("UID");

			if (Sioux.IsProfile) Sioux.Profile($"SlaveHttpProxy.Ping() result from {from} ({remoteId}), remote time {date}, version = {remoteVersion ?? "unknown"}");

			// Est-ce que on se connecte bien au bon serveur ...
			if (!String.IsNullOrEmpty(from) && !String.Equals(from, this.Id, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Sent a ping to {this.Id} at {this.Uri}, but got a reply from {from} instead ({remoteId}, remote time {date}, version = {remoteVersion ?? "unknown"}). Please check the Domain configuration of this server!");
			}

			// The tuple's Id is the remote "From" value and its Guid is the remote "UID".
			return (from, remoteVersion, remoteId, date);
		}

		protected override ServerDescriptor InternalGetServerDescriptor()
		{
			string url = ComputeUrl("infos");

			if (Sioux.IsVerbose) Sioux.Verbose("SlaveHttpProxy.GetServerDescriptor() => " + url);

			DspQuery q = this.Client.GetJson(url);
			CheckSuccess(q);

			var uri = q.ResultAs<ServerDescriptor>();
			if (uri == null) throw new InvalidOperationException("Remote slave server returned an empty result");

			return uri;
		}

		protected override void InternalUpdateMasterConfig()
		{
			if (Sioux.IsProfile) Sioux.Profile("SlaveHttpProxy.UpdateMasterConfig()");

			// No request is sent; this operation always throws over HTTP.
			throw new NotSupportedException();
		}

		protected override void InternalConfigSyncNotification()
		{
			string url = ComputeUrl("sync/notify");

			if (Sioux.IsVerbose) Sioux.Verbose("SlaveProxy.ConfigSyncNotification() => " + url);

			DspQuery q = this.Client.Post(url);
			CheckSuccess(q);
		}

		protected override void InternalDomainMapNotification(string etag)
		{
			string url = ComputeUrl("sync/domain-map-changed");

			if (Sioux.IsVerbose) Sioux.Verbose("SlaveProxy.DomainMapNotification('" + etag + "') => " + url);

			var body = new
			{
				ETag = etag
			};
			DspQuery q = this.Client.PostJson(url, body);

			// Logs a likely unsupported endpoint, but CheckSuccess below still throws for the 404.
			if (q.Response.StatusCode == HttpStatusCode.NotFound && Sioux.IsProfile)
			{
				Sioux.Profile($"Remote slave {m_uri} does not seem to support domain map changes notification! Either the URI is invalid, or the slave is not up to date?");
			}

			CheckSuccess(q);
		}

		protected override ServerDescriptor InternalLeaveDomain(string domainId, string domainGuid)
		{
			string url = ComputeUrl("control/leave-domain");

			if (Sioux.IsVerbose) Sioux.Verbose("SlaveHttpProxy.LeaveDomain(" + domainId + ", " + domainGuid + ") => " + url);

			// The domain identity is nested under a "Domain" object with ID and GUID fields.
			var body = new
			{
				Domain = new
				{
					ID = domainId,
					GUID = domainGuid
				}
			};
			DspQuery q = this.Client.PostJson(url, body);
			CheckSuccess(q);

			var res = q.ResultAs<ServerDescriptor>();
			if (res == null) throw new InvalidOperationException("Remote slave server returned an empty result");
			return res;
		}

	}
}
