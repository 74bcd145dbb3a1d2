/*
 * Talks to a remote master server over HTTP(S) on behalf of the local server. Each protected
 * Internal* override builds a relative URL with ComputeUrl, sends a JSON GET or POST through the
 * Client property, and passes the query to CheckSuccess so that any transport failure or non-200
 * status throws before the body is read. It then reads the result as a typed object, a JsonObject
 * or raw text. The fields m_uri, m_basePath and m_client are shared state changed under
 * lock(this). Setting Uri or calling InternalDisconnect drops the cached client, and the next
 * request lazily builds a new one through Connect.
 */
namespace Renvolia.Watchdoc.Servers.Proxies
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO.Hashing;
	using Renvolia.Security;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools.Security;
	using Renvolia.Web;
	using Renvolia.Web.Client;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using SecurityExtensions = Renvolia.Tools.Security.SecurityExtensions;

	/// <summary>Master Proxy that uses HTTP(S) to communicate</summary>
	[PublicAPI]
	public sealed class WatchdocMasterHttpProxy : WatchdocMasterProxyBase
	{
		/// <summary>
		/// One static sink is shared by every proxy instance. Each call site checks the level
		/// (IsVerbose, IsProfile, IsWarning) first, so the interpolated message is only built when
		/// that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SRV", "WatchdocMasterHttpProxy");

		/// <summary>Target server URI</summary>
		private Uri m_uri;

		/// <summary>Http client used to send the requests</summary>
		/// <remarks>Can be re-created if it gets disconnected from the remote server</remarks>
		private DspWebClient m_client;

		/// <summary>Cached "/" path</summary>
		private string m_basePath;

		/// <summary>Local HAL instance</summary>
		private readonly IWatchdocServer m_local;

		/// <summary>Create a new instance of a Master Proxy</summary>
		public WatchdocMasterHttpProxy(IDomainMasterView masterView, [CanBeNull] IWatchdocServer local = null)
			: base(masterView)
		{
			// Assigning through the property rather than the field also computes m_basePath and
			// clears the cached client, which ComputeUrl and Connect depend on.
			Uri = masterView.Uri;
			// This may be null: ComputeUrl then sends an empty srv value and falls back to
			// AWDSpoolMonitor.ServerVersion for v.
			m_local = local;
		}

		/// <summary>Address of the Master server (http://host:port/ or https://host:port/)</summary>
		public override Uri Uri
		{
			get { return m_uri; }
			set
			{
				Contract.NotNull(value, "value");
				lock(this)
				{
					m_uri = value;
					// Clearing the cached client here makes the next Client access run Connect,
					// which builds a DspWebClient for the new address.
					m_client = null;
					string path = value.AbsolutePath;
					// The base path is normalized to end with a slash so actions can be appended
					// directly: an AbsolutePath of "/watchdoc" becomes "/watchdoc/", while "/"
					// stays as it is.
					if (path != "/" && !path.EndsWith("/", StringComparison.Ordinal)) path += "/";
					m_basePath = path;
				}
			}
		}

		/// <summary>Underlying HTTP Client</summary>
		/// <remarks>Will be reset to null if it has been closed/reset by the remote.</remarks>
		private DspWebClient Client => m_client ?? Connect();

		/// <summary>
		/// Lazily creates the shared client. Client reads m_client without the lock, and this
		/// method re-checks it inside the lock, so threads racing on a null client end up sharing
		/// one instance. Connect timeout is 30 s, a whole request may take up to 5 minutes, and
		/// keep-alive and response compression are enabled.
		/// </summary>
		private DspWebClient Connect()
		{
			// Tells an attached debugger that this path may wait on another thread (the lock
			// below), so property evaluation in the debugger does not simply hang.
			System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
			lock (this)
			{
				if (m_client == null)
				{
					DspWebClient client = null;
					try
					{
						// create the client and cache it
						client = new DspWebClient(m_uri)
						{
							ConnectionTimeout = TimeSpan.FromSeconds(30),
							RequestTimeout = TimeSpan.FromMinutes(5),
							UserAgent = AWDSpoolMonitor.MakeHttpUserAgent(),
							KeepAlive = true,
							ResponseCompressionMode = DspDynamicCompressionMode.All,
						};

						// done, we can cache it!
						m_client = client;
					}
					catch(Exception)
					{
						// If building or configuring the client throws, the partly built instance
						// is disposed and m_client stays null, so the next call retries from
						// scratch instead of reusing a broken client.
						client?.Dispose();
						m_client = null;
						throw;
					}
				}
				// This is either the client built just now or one that another thread created
				// while this one waited for the lock.
				return m_client;
			}
		}

		/// <summary>Indique si ce Proxy est actif ou non</summary>
		public override bool IsAvailable => m_client != null && m_client.Connected;

		/// <summary>
		/// System.Uri stores the scheme in lower case, so an exact comparison with "https" is
		/// enough.
		/// </summary>
		public override bool IsSecure => Uri.Scheme == "https";

		/// <summary>
		/// Builds the request path from the cached base path and the action, then appends srv
		/// (local server id) and v (local version). For a base of "/wd/" and action "ping", the
		/// path is "/wd/ping" with the query packed onto it.
		/// </summary>
		private string ComputeUrl(string action)
		{
			// ensure we end by a /
			string path = m_basePath;
			// Adds a separator only when the base does not already end with one, so two slashes
			// never appear.
			path = path.EndsWith("/", StringComparison.Ordinal) ? path + action : path + "/" + action;

			// append any parameters...
			string query = Web.UrlUtility.FormatQuery("srv={0}&v={1}", m_local?.Id ?? String.Empty, m_local?.Version ?? AWDSpoolMonitor.ServerVersion);

			// .. and we are done
			return Web.UrlUtility.PackQuery(path, query);
		}

		/// <summary>
		/// Every Internal* method relies on this check to throw before it reads the response. A web
		/// exception with status code 0 means no HTTP response arrived, and it is rethrown wrapped.
		/// Any status other than 200, including other 2xx codes such as 204, is also turned into an
		/// InvalidOperationException. Only a 200 reaches the profiling log.
		/// </summary>
		private void CheckSuccess(DspQuery query)
		{
			var ex = query.GetWebException();
			if (ex != null && query.Response.StatusCode == 0)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Error($"HTTP Request {m_client}{query.Request.Url} failed after {query.TotalDuration.TotalMilliseconds:N1} ms: {ex.Message}");
				}
				throw new InvalidOperationException($"Remote HTTP call to {query.Request.Url} failed", ex);
			}

			if (query.Response.StatusCode != HttpStatusCode.OK)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"HTTP Request {m_client}{query.Request.Url} completed in {query.TotalDuration.TotalMilliseconds:N1} ms with status {query.Response.StatusCode}: {(int) query.Response.StatusCode} {query.Response.ReasonPhrase}");
				}
				throw new InvalidOperationException($"Remote HTTP call to {query.Request.Url} returned unexpected {query.Response.StatusCode} status code: {(int) query.Response.StatusCode} {query.Response.ReasonPhrase}", ex);
			}

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"HTTP Request to {query.Request.Url} completed with status {query.Response.StatusCode} in {query.TotalDuration.TotalMilliseconds:N1} ms");
			}

		}

		/// <summary>
		/// Runs under the same lock as Connect, so a disconnect cannot interleave with client
		/// creation. The finally block clears m_client even if Dispose throws, so IsAvailable
		/// reports false and the next request reconnects.
		/// </summary>
		protected override void InternalDisconnect()
		{
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"{nameof(WatchdocMasterProxyBase)}.Disconnect()");
			}

			lock (this)
			{
				try
				{
					m_client?.Dispose();
				}
				finally
				{
					m_client = null;
				}
			}
		}

		protected override SlaveHelloResponse InternalSlaveHello(SlaveHelloRequest hello)
		{
			Contract.NotNull(hello, "hello");
			string url = ComputeUrl("hello");

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.SlaveHello(...) => " + url);
			}

			// send the user/pass hash for validation
			var query = this.Client.PostJson(url, hello);
			this.CheckSuccess(query);

			// extract the Slave ID, and if everything OKs, extract the credentials
			var response = query.ResultAs<SlaveHelloResponse>();
			if (response == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}

			if (Sioux.IsProfile)
			{
				Sioux.Profile("MasterHttpProxy.SlaveHello() result from " + response.From + " (" + response.Descriptor?.Guid + ") (v" + response.Version + "): state=" + response.State);
			}

			return response;
		}

		/// <summary>
		/// Posts From/Date/Version/Uptime, the fields the slave controller's POST /ping reads. It
		/// returns the remote side's From, Version, UID and Date, not the values that were sent.
		/// </summary>
		protected override (string Id, string Version, string Guid, DateTimeOffset Time) InternalPing(string id, DateTimeOffset time, string version, TimeSpan? uptime)
		{
			string url = ComputeUrl("ping");

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"MasterHttpProxy.Ping({id}, {time:O}, {version}, {uptime}) => {url}");
			}

			var body = new
			{
				From = id,
				Date = time,
				Version = version,
				Uptime = uptime,
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			var response = query.ResultAsJsonObject();

			if (response == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}

			var otherId = response.Get<string>("From");
			var otherTime = response.Get<DateTimeOffset>("Date");
			var otherVersion = response.Get<string>("Version");
			var otherGuid = response.Get<string>("UID")!;

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"MasterHttpProxy.Ping() result from {otherId} ({otherGuid}), remote time {otherTime}, version = {otherVersion ?? "unknown"}");
			}

			// we pinged our ID, and got a response from someone else?
			if (!String.IsNullOrEmpty(otherId) && !String.Equals(otherId, this.Id, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Sent a ping to {this.Id} at {this.Uri}, but got a reply from {otherId} instead ({otherGuid}, remote time {otherTime}, version = {otherVersion ?? "unknown"}). Please check the Domain configuration of this server!");
				}
			}

			return (otherId!, otherVersion!, otherGuid, otherTime);
		}

		protected override ServerDescriptor InternalGetServerDescriptor()
		{

			string url = ComputeUrl("infos");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterProxy.GetServerDescriptor() => " + url);
			}

			var query = this.Client.GetJson(url);
			this.CheckSuccess(query);

			var metadata = query.ResultAs<ServerDescriptor>();
			if (metadata == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}
			return metadata;
		}

		protected override DomainGroupMetadata InternalGetDomainMetadata()
		{

			string url = ComputeUrl("domain/infos");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.GetDomainMetadata() => " + url);
			}

			var query = this.Client.GetJson(url);
			this.CheckSuccess(query);

			var metadata = query.ResultAs<DomainGroupMetadata>();
			if (metadata == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}
			return metadata;
		}

		protected override (string Salt, string Certificate) InternalGetPublicCerts()
		{
			string url = ComputeUrl("domain/public-certs");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.GetPublicCerts() => " + url);
			}

			var query = this.Client.GetJson(url);
			this.CheckSuccess(query);

			var result = query.ResultAsJsonObject(true);
			if (result == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}

			// Either field may come back null. Only the JSON object itself being absent is treated
			// as an error.
			string salt = result.Get<string>("PrintApiSalt");
			string cert = result.Get<string>("DomainCertificate");
			return (salt, cert);
		}

		protected override SyncOperationList InternalConfigSyncRequest(string section, SyncOperationList list)
		{
			string url = ComputeUrl("sync/compare-config");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.ConfigSyncRequest(" + section + ", ...) => " + url);
			}

			// Sections carries the single section name. The master compares the local operation
			// list against its own and returns the resulting list.
			var body = new
			{
				Sections = section,
				List = list,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			var result = query.ResultAs<SyncOperationList>();
			if (result == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}

			return result;
		}

		protected override void InternalDriverStoreSyncRequest(string slaveId)
		{
			string url = ComputeUrl("sync/driverstore");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.DriverStoreSyncRequest(" + slaveId + ") => " + url);
			}

			// The body is a JSON array holding just the one slave id, not an object.
			var body = new List<string>() { slaveId };

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);
		}

		protected override SyncOperationList InternalQueuesSyncExternal(string slaveId)
		{
			string url = ComputeUrl("sync/queues-external-sync");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.QueuesSyncExternal(" + slaveId + ") => " + url);
			}

			var body = new
			{
				Server = slaveId,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			// return the sync list
			var result = query.ResultAs<SyncOperationList>();
			if (result == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}
			return result;
		}

		protected override void InternalQueuesUpdateExternal(SyncOperationList list)
		{
			string url = ComputeUrl("sync/queues-external-update");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.QueuesUpdateExternal(...) => " + url);
			}

			var body = new
			{
				List = list,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);
		}

		protected override string InternalSyncDomainMap([NotNull] string slaveId, [CanBeNull] string etag, [CanBeNull]string format)
		{
			string url = ComputeUrl("sync/domain-map");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"MasterHttpProxy.SyncDomainMap(" + slaveId + ", " + etag + ", " + format + ") => " + url);
			}

			var body = new
			{
				From = slaveId,
				Etag = etag,
				Format = format,
				Time = DateTimeOffset.Now,
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			// The domain map is returned as raw response text, without parsing. Its format follows
			// the requested Format value, and the text is handed back to the caller unchanged.
			return query.Response.GetBodyAsText();
		}

		protected override bool InternalConfigSyncCheck(string slaveId, string serial)
		{
			string url = ComputeUrl("sync/check-config");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.ConfigSyncCheck(" + slaveId + ", " + serial + ") => " + url);
			}

			var body = new
			{
				Server = slaveId,
				Serial = serial,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			var result = query.ResultAsJsonObject();
			if (result == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}

			// The master's answer is reduced to its Valid flag, which says whether the given
			// serial is still current for that slave.
			return result.Get<bool>("Valid");
		}

		protected override void InternalRequestJoinDomainAsSlave(string id, string guid, Uri uri, ServerSynchMode mode, bool force)
		{
			string url = ComputeUrl("domain/membership/request-join");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"MasterHttpProxy.RequestJoinDomainAsSlave({id}, {guid}, {uri}, ...) => {url}");
			}

			var body = new
			{
				Type = "Slave",
				Id = id,
				Guid = guid,
				Uri = uri.ToString(),
				Mode = mode,
				Force = force,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);
		}

		protected override byte[] InternalDownloadNewSlaveCredentials(string id, string guid, byte[] challenge, string algorithm)
		{
			string url = ComputeUrl("domain/membership/download-credentials");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.DownloadNewSlaveCredentials(" + id + ", " + guid + ", ...) => " + url);
			}

			// The challenge is hashed with Fnv1Hash32 and sent as CRC alongside the raw challenge
			// bytes.
			long crc32 = Fnv1Hash32.FromBytes(challenge);

			var body = new
			{
				Role = "Slave",
				Id = id,
				Guid = guid,
				CRC = crc32,
				Challenge = challenge,
				Algorithm = algorithm,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			var result = query.ResultAsJsonObject();
			if (result == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}

			// Seed is mandatory. The optional CRC returned with it lets the received bytes be
			// checked against the master's own hash.
			byte[] credentials = result.Get<byte[]>("Seed", required: true);

			crc32 = result.Get<long>("CRC");
			// A CRC of 0 skips verification. Otherwise the Fnv1Hash32 of the received Seed must
			// equal the returned CRC, or an ArgumentException is thrown and no credentials are
			// returned.
			if (crc32 != 0)
			{
				long serverCrc32 = Fnv1Hash32.FromBytes(credentials);
				if (serverCrc32 != crc32)
				{ // Mismatch between both ends !?
					throw new ArgumentException("Invalid CRC", "challenge");
				}
			}

			return credentials;
		}

		protected override (string Salt, string Secret) InternalRequestPrintApiKey(string id, string guid, MessageSigner messageSigner)
		{
			string url = ComputeUrl("domain/membership/request-key");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.RequestPrintApiKey(" + id + ", " + guid + ", ...) => " + url);
			}

			string keyId = "server-" + id;
			string hashAlgo = "SHA256";
			// The body is built once and used both for the signature and as the posted payload, so
			// the signed Time value is the same one the master receives.
			var body = new
			{
				Id = id,
				Guid = guid,
				Time = DateTimeOffset.Now,
			};

			// compute the auth headers
			string challenge = messageSigner.GetSignature(body, hashAlgo, keyId);

			// Builds the X-WD-Auth value by appending three quoted tokens in turn, starting from
			// an empty string: KeyId ("server-" plus id), Hash ("SHA256") and Challenge (the
			// signature).
			string authz = HttpHeader.AppendTokenValue("", "KeyId", keyId, withQuotes: true);
			authz = HttpHeader.AppendTokenValue(authz, "Hash", hashAlgo, withQuotes: true);
			authz = HttpHeader.AppendTokenValue(authz, "Challenge", challenge, withQuotes: true);

			var headers = new HttpHeaderCollection()
			{
				{ "X-WD-Auth", authz },
			};

			var query = this.Client.PostJson(url, body, new DspSettings.PostJson()
			{
				Headers = headers,
			});
			this.CheckSuccess(query);

			var response = query.ResultAsJsonObject();
			if (response == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Master server was unable to transmit PrintAPIKey, probably Master needs to be updated...");
				}
				// Unlike most calls, an empty answer here is not an error: it logs a warning and
				// returns a (null, null) tuple that the caller must handle.
				return (null, null);
			}

			// The Cert field fills the Salt slot and the Key field fills the Secret slot.
			return (response.Get<string>("Cert"), response.Get<string>("Key"));
		}

		protected override void InternalCompleteAddingSlaveToDomain(string id, string guid, byte[] proof)
		{
			string url = ComputeUrl("domain/membership/complete-join");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.CompleteAddingSlaveToDomain(" + id + ", " + guid + ", ...) => " + url);
			}

			var body = new
			{
				Id = id,
				Guid = guid,
				Proof = proof,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);
		}

		protected override void InternalLeaveDomainAsSlave(string id, string guid, byte[] proof)
		{
			string url = ComputeUrl("domain/membership/request-leave");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.InternalLeaveDomainAsSlave(" + id + ", " + guid + ", ...) => " + url);
			}

			var body = new
			{
				Type = "Slave",
				Id = id,
				Guid = guid,
				Proof = proof,
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);
		}

		protected override ServerDescriptor InternalDeleteDomain(string id, string guid)
		{
			string url = ComputeUrl("control/delete-domain");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.DeleteDomain(" + id + ", " + guid + ") => " + url);
			}

			// Id and Guid are nested under a Master object instead of sitting at the top level of
			// the body.
			var body = new
			{
				Master = new
				{
					Id = id,
					Guid = guid,
					Time = DateTimeOffset.Now
				}
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			var response = query.ResultAs<ServerDescriptor>();
			if (response == null)
			{
				throw new InvalidOperationException("Remote master server returned an empty result");
			}

			return response;
		}


		protected override (byte[] P12, string Password) InternalCreateSlaveCertificate(string name, System.Security.Cryptography.AsymmetricAlgorithm key, JsonObject attributes, TimeSpan expiration, string p12Password = null)
		{
			Contract.Debug.Requires(!String.IsNullOrEmpty(name));

			string url = ComputeUrl("domain/request-child-certificate");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"MasterHttpProxy.RequestChildCertificate({name}, key {(key == null ? "is" : "not")} null, {attributes}, {expiration}) => {url}");
			}

			var body = new
			{
				Name = name,
				CertificateKey = key != null ? key.ToXmlString(true) : "null",
				Attributes = attributes,
				ExpirationPeriod = expiration, // Note: the master will output a PKCS#12 blob, which expire at the same date.
				Password = p12Password ?? SecurityExtensions.GeneratePassword(),
				Time = DateTimeOffset.Now
			};

			var query = this.Client.PostJson(url, body);
			this.CheckSuccess(query);

			var result = query.ResultAsJsonObject(true);

			// Both P12 and Password are requested as required fields of the response.
			byte[] p12 = result.Get<byte[]>("P12", true);
			string password = result.Get<string>("Password", true);
			return (p12, password);
		}

		protected override string InternalGetDefaultDirectoryRequest()
		{
			string url = ComputeUrl("sync/default-directory");
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("MasterHttpProxy.GetDefaultDirectoryRequest() => " + url);
			}

			var query = this.Client.GetJson(url);
			this.CheckSuccess(query);

			var result = query.ResultAsJsonObject();
			if (result == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Master server was unable to transmit the default directory.");
				}
				// A missing answer logs a warning and returns null instead of throwing. The same
				// null comes back when the response object has no DefaultDirectory value.
				return null;
			}

			return result.Get<string>("DefaultDirectory");
		}

	}

}
