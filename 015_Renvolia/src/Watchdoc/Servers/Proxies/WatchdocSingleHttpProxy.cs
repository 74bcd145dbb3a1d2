/*
 * Calls a remote single server's HTTP controller on behalf of the local process. Each Internal*
 * method builds a URL under the base path taken from Uri, sends a GET or JSON POST through a
 * shared, lazily created DspWebClient, validates the reply with CheckSuccess, and maps the
 * returned JSON. Changing Uri or disconnecting drops the client so the next call reconnects. The
 * instance lock serialises client creation, Uri changes and disposal.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Channels;

namespace Renvolia.Watchdoc.Servers.Proxies
{
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web;
	using Renvolia.Web.Client;

	public sealed class WatchdocSingleHttpProxy : WatchdocSingleProxyBase
	{
		private Uri? m_uri;
		private DspWebClient? m_client;
		private string? m_basePath;
		public WatchdocSingleHttpProxy(ISingleServerView singleView) : base(singleView)
		{
			// Assigning through the setter ensures m_basePath is computed at construction.
			Uri = singleView.Uri;
		}

		public override Uri Uri
		{
			get => m_uri!;
			set
			{
				Contract.NotNull(value);

				lock (this)
				{
					m_uri = value;

					// force a reconnect
					m_client = null;

					string path = value.AbsolutePath;
					if (path != "/" && !path.EndsWith("/", StringComparison.Ordinal)) path += "/";
					m_basePath = path;
				}
			}
		}

		private DspWebClient Client
		{
			get
			{
				// The fast path reads m_client without the lock; only when it is null does Connect
				// take the lock and re-check, so concurrent first calls still end up sharing one
				// client.
				var client = m_client;
				if (client != null) return client;
				client = Connect();
				return client;
			}
		}

		private static readonly SiouxSink Sioux = new SiouxSink("SRV", nameof(WatchdocSingleHttpProxy));

		private DspWebClient Connect()
		{
			Debugger.NotifyOfCrossThreadDependency();
			lock (this)
			{ // only one client at a time !

				var client = m_client;
				if (client == null)
				{
					DspWebClient? c = null;
					try
					{
						// Each call is bounded to 30 s to connect and 60 s per request; keep-alive
						// lets successive calls reuse the connection.
						c = new DspWebClient(m_uri!, null!)
						{
							ConnectionTimeout = TimeSpan.FromSeconds(30),
							RequestTimeout = TimeSpan.FromSeconds(60),
							UserAgent = AWDSpoolMonitor.MakeHttpUserAgent(),
							KeepAlive = true,
							ResponseCompressionMode = DspDynamicCompressionMode.Brotli, // will have no effect if the server does not support it
						};
						m_client = c;
					}
					catch (Exception)
					{
						c?.Dispose();
						// The field is cleared and the exception rethrown, so the next access to
						// Client tries to build a client again.
						m_client = null;
						throw;
					}
				}

				return m_client!;
			}
		}

		public override bool IsAvailable
		{
			get
			{
				var client = m_client;
				// Stays false until a first call has created the client, and becomes false again
				// after InternalDisconnect.
				return client != null && client.Connected;
			}
		}

		/// <summary>
		/// Uri.Scheme is lowercase in System.Uri, so a plain comparison with "https" suffices.
		/// </summary>
		public override bool IsSecure => Uri.Scheme == "https";

		/// <summary>Build the URL to a route on a remote controller</summary>
		private string ComputeUrl(string action)
		{
			// Example: base "/watchdoc/" and action "ping" give "/watchdoc/ping", then a v query
			// parameter carrying the server version is appended.
			string url = m_basePath!;
			// ensure that the path has a trailing /
			url = url.EndsWith("/", StringComparison.Ordinal) ? url + action : url + "/" + action;
			// ensure that we don't have any caching issue, specially during upgrades
			url = Web.UrlUtility.PackQuery(url, Web.UrlUtility.FormatQuery("v={0}", AWDSpoolMonitor.ServerVersion));
			return url;
		}

		private void CheckSuccess(DspQuery query)
		{
			var ex = query.GetWebException();
			// A web exception with status 0 means no HTTP response arrived at all, so it is
			// reported as a failed call and wrapped.
			if (ex != null && query.Response.StatusCode == 0)
			{
				if (Sioux.IsWarning) Sioux.Error($"HTTP Request {m_client}{query.Request.Url} failed after {query.TotalDuration.TotalMilliseconds:N1} ms: {ex.Message}");
				throw new InvalidOperationException("Remote HTTP call to " + query.Request.Url + " failed", ex);
			}

			// Any status other than 200, including other 2xx codes, is treated as a failure and
			// throws.
			if (query.Response.StatusCode != HttpStatusCode.OK)
			{
				if (Sioux.IsWarning) Sioux.Warning($"HTTP Request {m_client}{query.Request.Url} completed in {query.TotalDuration.TotalMilliseconds:N1} ms with status {query.Response.StatusCode}: {(int) query.Response.StatusCode} {query.Response.ReasonPhrase}");
				throw new InvalidOperationException($"Remote HTTP call to {query.Request.Url} returned unexpected {query.Response.StatusCode} status code: {(int) query.Response.StatusCode} {query.Response.ReasonPhrase}", ex);
			}

			if (Sioux.IsProfile) Sioux.Profile($"HTTP Request to {query.Request.Url} completed with status {query.Response.StatusCode} in {query.TotalDuration.TotalMilliseconds:N1} ms");
		}

		#region Server Handlers...

		protected override void InternalDisconnect()
		{
			if (Sioux.IsProfile) Sioux.Profile("SingleHttpProxy.Disconnect()");

			// Holding the lock keeps this from racing Connect; the finally block clears the field
			// even if Dispose throws, so a later call reconnects.
			lock (this)
			{
				try
				{
					var client = m_client;
					if (client == null) return;
					client.Dispose();
				}
				finally
				{
					m_client = null;
				}
			}
		}

		protected override (string Id, string Version, string Guid, DateTimeOffset Time) InternalPing(
			string id,
			DateTimeOffset time,
			string version,
			TimeSpan? uptime
		)
		{
			string url = ComputeUrl("ping");
			if (Sioux.IsProfile) Sioux.Profile($"SingleHttpProxy.Ping({id}, {time:O}, {version}, {uptime}) => {url}");
			// The body carries the fields the controller's Ping reads: From, Date, Version and
			// Uptime.
			var query = Client.PostJson(url, new
			{
				From = id,
				Date = time,
				Version = version,
				Uptime = uptime
			});

			CheckSuccess(query);
			var reply = query.ResultAsJsonObject();
			if (reply == null) throw new InvalidOperationException("Remote master server returned an empty result");
			string from = reply.Get<string>("From")!;
			DateTimeOffset date = reply.Get<DateTimeOffset>("Date");
			string? remoteVersion = reply.Get<string>("Version");
			string uid = reply.Get<string>("UID")!;

			if (Sioux.IsProfile) Sioux.Profile($"SingleHttpProxy.Ping() result from {from} ({uid}), remote time {date}, version = {remoteVersion ?? "unknown"}");
			// A reply from a different server id (compared case-insensitively) is only logged; its
			// values are still returned to the caller.
			if (!string.IsNullOrEmpty(from) && !string.Equals(from, this.Id, StringComparison.OrdinalIgnoreCase) && Sioux.IsWarning)
			{ // Ouch: we expected an answer from this server, but we got one from an entirely different server. Domain probably inconsistent!
				Sioux.Warning($"Sent a ping to {this.Id} at {this.Uri}, but got a reply from {from} instead ({uid}, remote time {date}, version = {remoteVersion ?? "unknown"}). Please check the Domain configuration of this server!");
			}

			return (from, remoteVersion!, uid, date);
		}

		protected override ServerDescriptor InternalGetServerDescriptor()
		{
			string url = ComputeUrl("infos");
			if (SiouxLog.IsVerbose) Sioux.Verbose("SingleHttpProxy.GetServerDescriptor() => " + url);
			var query = Client.GetJson(url);
			CheckSuccess(query);
			var descriptor = query.ResultAs<ServerDescriptor>();
			if (descriptor == null) throw new InvalidOperationException("Remote master server returned an empty result");
			return descriptor;
		}

		protected override ServerDescriptor InternalCreateDomainAsMaster(string domainId, string domainName, string domainDesc)
		{
			string url = ComputeUrl("control/create-domain");
			if (SiouxLog.IsVerbose) Sioux.Verbose("SingleHttpProxy.InternalCreateDomainAsMaster(" + domainId + ", " + domainName + ", ...) => " + url);
			var query = Client.PostJson(
				url,
				new
				{
					Domain = new
					{
						Id = domainId,
						Name = domainName,
						Description = domainDesc,
					}
				}
			);

			CheckSuccess(query);
			var descriptor = query.ResultAs<ServerDescriptor>();
			if (descriptor == null) throw new InvalidOperationException("Remote single server returned an empty result");
			return descriptor;
		}

		protected override ServerDescriptor InternalJoinDomainAsSlave(string domainId, string masterUri, bool force)
		{
			string url = ComputeUrl("control/join-domain");
			if (SiouxLog.IsVerbose) Sioux.Verbose($"SingleHttpProxy.InternalJoinDomainAsSlave({domainId}, {masterUri}, {force}) => {url}");
			// Force is always sent, so the controller always finds it in the body.
			var query = Client.PostJson(url, new
				{
					Domain = new
					{
						Id = domainId
					},
					MasterUri = masterUri,
					Force = force
				});

			CheckSuccess(query);
			var descriptor = query.ResultAs<ServerDescriptor>();
			if (descriptor == null) throw new InvalidOperationException("Remote single server returned an empty result");
			return descriptor;
		}

		#endregion
	}
}
