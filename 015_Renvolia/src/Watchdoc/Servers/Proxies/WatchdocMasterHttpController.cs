/*
 * Serves the HTTP endpoints that slave servers and remote tools call on the master server. The
 * endpoints cover pings, server and domain descriptors, choosing domain members, configuration,
 * queue and driver-store sync, the membership join, key and leave exchanges, domain deletion and
 * child certificate issuing. Each action reads query parameters or a JSON body and checks the
 * required fields. It then delegates to the MasterServer given to the constructor and wraps the
 * answer as JSON, XML or content. OnBeforeAction answers 503 to every action while the master is
 * not ready. When the master's LogReplicationRequestsToDisk is on, the BodyAsJsonObject override
 * keeps the parsed body in m_loggedRequest, and OnAfterAction writes that body and the response to
 * the debug log.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Networking;
using Renvolia.IO.Hashing;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.Web.Hosting;
using Renvolia.Diagnostics;
using Renvolia.Web;
using Renvolia.Web.Mvc;

namespace Renvolia.Watchdoc.Servers.Proxies
{

	/// <summary>MASTER-SLAVE HTTPS interface for the Watchdoc MasterServer instance, allowing communications with Slaves servers or remote monitorin/administration tools</summary>
	/// <remarks>This interface is dedicated to MASTER-SLAVE communication, and has nothing to do with the regular user interface</remarks>
	public class WatchdocMasterHttpController : MvcController
	{

		/// <summary>
		/// Static sink shared by every controller instance; its IsDebug and IsWarning flags gate
		/// the log formatting below, so nothing is built when those levels are off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("MASTER", "WatchdocMasterHttpController");

		public WatchdocMasterHttpController(MasterServer server)
		{
			// Every action delegates to this master; it is set once here and the property has no
			// setter.
			this.Master = server;
		}

		// Propriété pratique renvoyant le serveur
		private MasterServer Master { get; }

		#region Event Handlers...

		/// <summary>
		/// Runs before each action; a non-null result replaces the action, so returning null lets
		/// the action run.
		/// </summary>
		protected override DspResult OnBeforeAction(object[] args)
		{
			// Ping also gets this 503, so a caller can tell a master that is still starting from
			// one that answers normally.
			if (!this.Master.IsReady) return DspResult.AsHttp(HttpStatusCode.ServiceUnavailable, "Server not ready");
			return null;
		}

		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			// Logs only when BodyAsJsonObject captured a body, the action produced a result and
			// debug is enabled; actions that never call BodyAsJsonObject, such as GET infos, are
			// never logged here.
			if (m_loggedRequest != null && result != null && Sioux.IsDebug)
			{ // debug request log
				var buf = new StringBuilder();
				// With no connection the null-conditional yields null and the line holds only the
				// label.
				buf.Append("From: ").AppendLine(this.HttpContext.Connection?.Id);
				buf.AppendLine("==== REQUEST =====");
				buf.Append(this.Request.HttpMethod).Append(' ').AppendLine(this.Request.UriWithQueryString);
				foreach (var hdr in this.Request.Headers)
				{
					buf.Append(hdr.Name).Append(": ").AppendLine(hdr.Value);
				}
				buf.AppendLine();
				buf.AppendLine(m_loggedRequest.ToJsonIndented());
				buf.AppendLine();
				buf.AppendLine("==== RESPONSE =====");
				buf.Append(result.IsError ? "ERROR: " : "SUCCESS: ").AppendLine(result.GetType().Name);
				// Falls back to the enum name when no description is set, giving for example "404
				// NotFound".
				buf.Append((int) result.StatusCode).Append(' ').AppendLine(result.StatusDescription ?? result.StatusCode.ToString());
				// The response body is dumped by result type: JSON is serialized again in indented
				// form, XML and string results print their text, and any other result uses
				// ToString.
				if (result is DspJsonResult r)
				{
					buf.Append("Content-Type: ").AppendLine(r.ContentType);
					buf.AppendLine(r.Serialize(CrystalJsonSettings.JavaScriptIndented));
				}
				else if (result is DspXmlResult x)
				{
					buf.Append("Content-Type: ").AppendLine(x.ContentType);
					buf.AppendLine(x.Text);
				}
				else if (result is DspStringResult s)
				{
					buf.Append("Content-Type: ").AppendLine(s.ContentType);
					buf.AppendLine(s.Text);
				}
				else
				{
					buf.AppendLine(result.ToString());
				}

				Sioux.Debug(buf.ToString());
			}

			return result;
		}

		/// <summary>
		/// Body captured for OnAfterAction; it is written only when the master has replication
		/// logging on and the parsed body is not null.
		/// </summary>
		private JsonObject m_loggedRequest;

		/// <summary>
		/// Only actions that call this method have their body captured; BodyAs and BodyAsJson calls
		/// in this controller bypass it.
		/// </summary>
		protected override JsonObject BodyAsJsonObject(bool required = false)
		{
			var json = base.BodyAsJsonObject(required);
			if (json != null && this.Master.LogReplicationRequestsToDisk)
			{ // keep a reference to the last body so that we can log what we process...
				m_loggedRequest = json;
			}

			return json;
		}

		#endregion

		/// <summary>
		/// A GET with no body is a probe answered from local state. A body makes it a real ping
		/// handled by Master.OnPing. A POST with no body is rejected.
		/// </summary>
		[HttpGetOrPost("~/ping")]
		public DspResult Ping()
		{
			// Body optional here, so a missing body yields null and no error.
			var json = this.BodyAsJsonObject(false);
			bool isProbe = false;
			if (json == null)
			{
				if (this.Request.IsGet)
				{ // Ping sans body, c'est OK aussi
					isProbe = true;
				}
				else
				{ // Ping with bad request
					return MissingBody();
				}
			}

			string id, guid, version;
			DateTimeOffset now;
			// For a real ping, From and Date are mandatory while Version and Uptime may be absent;
			// Master.OnPing returns the id, version, guid and time to answer with.
			if (!isProbe)
			{
				var from = json.Get<string>("From", isMandatory: true);
				var time = json.Get<DateTime>("Date", isMandatory: true);
				version = json.Get<string>("Version");
				var uptime = json.Get<TimeSpan?>("Uptime");

				(id, version, guid, now) = this.Master.OnPing(from, time, version, uptime);
			}
			else
			{
				id = this.Master.Id;
				// A probe reports the controller's own Version, not one computed by the master.
				version = base.Version;
				now = DateTimeOffset.Now; // local time, since this is only a ping probe!
				guid = this.Master.Guid;
			}

			// Probe and real ping return the same shape; DomainId is always read from the master.
			var msg = new
			{
				From = id,
				Date = now,
				Version = version,
				Guid = guid,
				DomainId = this.Master.DomainId,
			};
			return Json(msg);
		}

		[HttpGet("~/infos")]
		public DspResult GetServerDescriptor()
		{
			var retour = this.Master.GetServerDescriptor(true);
			return Json(retour);
		}

		/// <summary>Reçoit demande connexion d'un Slave</summary>
		[HttpPost("~/hello")]
		public DspResult SlaveHello()
		{
			// From, Domain and Descriptor are checked in that order, so the first missing one is
			// the one reported.
			var msg = this.BodyAs<SlaveHelloRequest>();
			if (msg == null) return MissingBody();
			if (string.IsNullOrEmpty(msg.From)) return MissingParameter(nameof(msg.From));
			if (string.IsNullOrEmpty(msg.Domain)) return MissingParameter(nameof(msg.Domain));
			if (msg.Descriptor == null) return MissingParameter(nameof(msg.Descriptor));

			// The caller's remote address is passed along with the hello message.
			var resp = this.Master.OnSlaveHello(msg, this.Request.RemoteAddress);
			return Json(resp);
		}

		[HttpGet("~/domain/choose")]
		public DspResult Choose(int count = 1, string? orderBy = null, string? tags = null, string? seed = null, long maxAge = 0)
		{
			// The master context's clock, as a UTC DateTime, serves both as the base of the
			// freshness cutoff and for each result's LastSeen age.
			var now = this.Master.Context.Clock.GetCurrentInstant().ToDateTimeUtc();
			var domainId = this.Master.DomainId;

			// maxAge is in seconds; zero or negative passes no cutoff. Example: maxAge=300 at
			// 12:00:00 UTC passes 11:55:00 as the cutoff.
			var active = this.Master.GetActiveMembers(maxAge <= 0 ? null : now.AddSeconds(-maxAge), tags);
			var results = this.Master.ChooseServer(active, count, orderBy, seed);

			// Members falls back to 0 without a domain controller; Candidates and Available show
			// how many passed the filter and how many were chosen. LastSeen is the age in whole
			// seconds, clamped to 0 when LastSeenUtc lies ahead of the clock.
			return Json(new
			{
				Domain = domainId,
				Master = this.Master.Id,
				Members = this.Master.DomainController?.MemberCount ?? 0,
				Tags = !string.IsNullOrWhiteSpace(tags) ? tags : null,
				Candidates = active.Count,
				Available = results.Count,
				Results = results.Select(x => new
				{
					Id = x.Server.Id,
					Guid = x.Server.Guid,
					Name = x.Server.Name,
					Uri = x.Server.Uri,
					Version = x.Server.Version,
					LastSeenUtc = x.Server.LastSeenUtc,
					LastSeen = Math.Max((long)(now.Subtract(x.Server.LastSeenUtc).TotalSeconds), 0),
					Dns = x.Server.Dns,
					DnsAlias = x.Server.DnsAlias,
					PublicAddress = x.Server.PublicAddress,
					Tags = x.Server.Tags,
					Score = x.Score
				}),
			});
		}

		/// <summary>
		/// Derives a subnet tag from the caller's address, puts it in front of any given tags,
		/// calls Choose, and then rebuilds its response with RemoteAddress added.
		/// </summary>
		[HttpGet("~/domain/choosenearest")]
		public DspResult ChooseNearest(int count = 1, string? orderBy = null, string? tags = null, string? seed = null, long maxAge = 0)
		{
			// On extrait l'IP du client qui fait la requête
			var lRemoteAddressIP = this.Request.RemoteAddress;
			// Stays null when the address is neither IPv4 nor IPv6, which ends in NoContent below.
			DspResult? objResult = null;
			if (IPAddressHelpers.IsValidIPv4(lRemoteAddressIP))
			{ // On extrait les 3 premiers octets qui vont donner le masque du subnet IP
				var lRemoteAddressIPSubnet = lRemoteAddressIP.Substring(0, lRemoteAddressIP.LastIndexOf('.'));

				if (string.IsNullOrEmpty(tags))
				{ // Si le parametre des tags n'est pas présent, on ajoute celui du subnet, sinon on met le subnet au début.
					tags = lRemoteAddressIPSubnet;
				}
				else
				{
					// Subnet goes first, separated by a space: tags "gpu" becomes "192.168.10
					// gpu".
					tags = lRemoteAddressIPSubnet + " " + tags;
				}

				objResult = Choose(count, orderBy, tags, seed, maxAge);
			}
			else if (IPAddressHelpers.IsValidIPv6(lRemoteAddressIP))
			{ // On retire le dernier groupe de l'adresse pour obtenir le préfixe du subnet IP
				// Keeps everything before the last colon: 2001:db8::1 becomes "2001:db8:".
				var lRemoteAddressIPSubnet = lRemoteAddressIP.Substring(0, lRemoteAddressIP.LastIndexOf(':'));

				if (string.IsNullOrEmpty(tags))
				{ // Si le parametre des tags n'est pas présent, on ajoute celui du subnet, sinon on met le subnet au début.
					tags = lRemoteAddressIPSubnet;
				}
				else
				{
					tags = lRemoteAddressIPSubnet + " " + tags;
				}

				objResult = Choose(count, orderBy, tags, seed, maxAge);
			}

			// Choose answers through Json, so its result is read back from the JSON result's Data.
			if (objResult is DspJsonResult rr)
			{ // On load un json existant
				// Dynamic binding reads the anonymous object's properties that Choose built.
				dynamic data = rr.Data;
				if (data == null)
				{ // On renvoie du vide...
					return DspResult.NoContent;
				}

				// Same fields as Choose plus RemoteAddress, so the client can see which address
				// the subnet tag came from.
				return Json(new
				{
					data.Domain,
					data.Master,
					data.Members,
					data.Tags,
					data.Candidates,
					data.Available,
					data.Results,
					RemoteAddress = lRemoteAddressIP,
				});
			}

			// Reached when the address type was not recognized or Choose gave no JSON result.
			return DspResult.NoContent;
		}

		[HttpGet("~/domain/infos")]
		public DspResult GetDomainMetadata()
		{
			var metadata = this.Master.GetDomainInfos();
			return Json(metadata);
		}

		[HttpGet("~/domain/public-certs")]
		public DspResult GetPublicCerts()
		{
			// The names change on output: the membership certificate is sent as PrintApiSalt and
			// the master certificate as DomainCertificate.
			var (membershipCert, masterCert) = this.Master.GetPublicCerts();
			return Json(new { PrintApiSalt = membershipCert, DomainCertificate = masterCert });
		}

		[HttpPost("~/sync/compare-config")]
		public DspResult ConfigSyncRequest()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			// Sections is optional and passed to the master unchanged.
			var sections = json.Get<string>("Sections");

			// List is mandatory and is converted to a SyncOperationList; a conversion yielding
			// null raises ArgumentException.
			var clientList = json.GetObject("List", isMandatory: true).As<SyncOperationList>();
			if (clientList == null) throw new ArgumentException("Missing 'List' property");
			// Any RemoteHost sent by the client is overwritten with the address the request came
			// from.
			clientList.RemoteHost = this.Request.RemoteAddress;

			var resultList = this.Master.OnConfigSyncRequest(sections, clientList);
			return Json(resultList);
		}

		[HttpPost("~/sync/check-config")]
		public DspResult ConfigSyncCheck()
		{
			var json = this.BodyAsJsonObject(false);
			if (json.IsNullOrMissing()) return MissingBody();

			// The master alone decides validity from Server and Serial; the reply carries only
			// that flag.
			var server = json.Get<string>("Server");
			var serial = json.Get<string>("Serial");

			var valid = this.Master.OnConfigSyncCheck(server, serial);
			var resultList = new { Valid = valid };

			return Json(resultList);
		}

		[HttpPost("~/sync/queues-external-sync")]
		public DspResult QueuesSyncExterna()
		{
			var json = this.BodyAsJsonObject(false);
			if (json.IsNullOrMissing()) return MissingBody();

			var server = json.Get<string>("Server");

			var resultList = this.Master.OnQueuesSyncExternal(server);
			return Json(resultList);
		}

		[HttpPost("~/sync/driverstore")]
		public async Task<DspResult> DriverStoreSync()
		{
			// BodyAsJson takes any JSON value, here expected as a list of server names, and does
			// not capture it for the debug log.
			var request = this.BodyAsJson();
			if (request.IsNullOrMissing()) return MissingBody();

			// At least one of Repository or SQLProxy must exist; with both null the action throws.
			if (this.Master.Context.WmpsOperationService.Repository == null && this.Master.Context.WmpsOperationService.SQLProxy == null)
			{
				throw new InvalidOperationException("Cannot proceed 'DriverStoreSync' invalid configuration.");
			}

			var servers = request.As<System.Collections.Generic.List<string>>();

			// Awaits the driver-store sync with the request's cancellation token and returns the
			// session id it yields.
			var sessionIdToCheck = await this.Master.Context.DriverStore.SynchronizeServersMasterCommand(false, servers, "auto-sync", this.Cancellation);

			return Json(new { Session = sessionIdToCheck });
		}

		[HttpPost("~/sync/queues-external-update")]
		public DspResult QueuesUpdateExternal()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			// Same List handling as compare-config, but the master returns nothing and the caller
			// gets a plain success.
			var clientList = json.GetObject("List", isMandatory: true).As<SyncOperationList>();
			if (clientList == null) throw new ArgumentException("Missing 'List' property");
			clientList.RemoteHost = this.Request.RemoteAddress;

			this.Master.OnQueuesUpdateExternal(clientList);
			return Success();
		}

		[HttpPost("~/sync/domain-map")]
		public DspResult SyncDomainMap()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			// From and Format are mandatory; Etag may be absent.
			var from = json.Get<string>("From", isMandatory: true);
			var etag = json.Get<string>("Etag");
			var format = json.Get<string>("Format", isMandatory: true);

			var result = this.Master.OnDomainMapRequest(from, etag, format);

			// Compares exactly and case-sensitively: only "xml" gets an XML result, and every
			// other format is returned as content.
			if (format == "xml")
			{ // Ancien format XML
				return Xml(result);
			}
			else
			{ // Nouvean format JSON
				return base.Content(result);
			}
		}

		#region membership management...

		/// <summary>
		/// First step of joining: this reply marks the slave Candidate with JoinRequested,
		/// download-credentials answers JoinPending, and complete-join answers Member.
		/// </summary>
		[HttpPost("~/domain/membership/request-join")]
		public DspResult RequestJoinDomainAsSlave()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			var type = json.Get<string>("Type", isMandatory: true);
			// Type must be exactly "Slave"; any other value, including another casing, throws.
			if (type != "Slave") throw new InvalidOperationException("Invalid 'Type' property: Only 'Slave' members are supported");

			var id = json.Get<string>("Id", isMandatory: true);
			var guid = json.Get<string>("Guid", isMandatory: true);
			var uri = json.Get<string>("Uri", isMandatory: true);
			// SynchMode is not read from the body; each join is registered as Bidi.
			var mode = ServerSynchMode.Bidi; // default value is assumed as "Bidi"
			// Force is true only when the body holds true; missing, null or false all give false.
			var force = json.Get<bool?>("Force") == true;

			// The mandatory Get calls reject absent values; these checks also reject empty
			// strings.
			if (string.IsNullOrEmpty(id)) throw new ArgumentException("Missing 'Id' property");
			if (string.IsNullOrEmpty(guid)) throw new ArgumentException("Missing 'Guid' property");
			if (string.IsNullOrEmpty(uri)) throw new ArgumentException("Missing 'Uri' property");
			if (mode == ServerSynchMode.None) throw new ArgumentException("Missing 'SynchMode' property");

			// new Uri throws on a string that is not a well-formed absolute URI.
			this.Master.OnRequestJoinDomainAsSlave(id, guid, new Uri(uri), mode, force);

			var result = new
				{
					Id = id,
					Guid = guid,
					State = DomainMembershipState.Candidate,
					Operation = DomainMembershipOperation.JoinRequested
				};
			return Json(result);
		}

		[HttpPost("~/domain/membership/download-credentials")]
		public DspResult DownloadNewSlaveCredentials()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			var id = json.Get<string>("Id", isMandatory: true);
			var guid = json.Get<string>("Guid", isMandatory: true);
			// CRC is optional; a missing or zero value skips the challenge checksum check.
			var crc = json.Get<long>("CRC");
			var challenge = json.Get<byte[]>("Challenge", isMandatory: true);
			// Algorithm defaults to "rijndael"; only "rijndael" and "aes" are accepted.
			var algorithm = json.Get<string>("Algorithm") ?? "rijndael";

			if (string.IsNullOrEmpty(id)) throw new ArgumentException("Missing 'Id' property");
			if (string.IsNullOrEmpty(guid)) throw new ArgumentException("Missing 'Guid' property");
			if (challenge == null || challenge.Length == 0) throw new ArgumentException("Missing 'Challenge' property");
			if (algorithm != "rijndael" && algorithm != "aes") throw new ArgumentException("Unsupported 'Algorithm' property");

			if (crc != 0)
			{
				// The FNV-1 32-bit hash of the challenge bytes must equal the CRC the client sent.
				long challengeCrc = Fnv1Hash32.FromBytes(challenge);
				if (challengeCrc != crc) throw new ArgumentException("Invalid CRC");
			}

			var seed = this.Master.OnDownloadNewSlaveCredentials(id, guid, challenge, algorithm);

			// The CRC variable is reused to send the hash of the returned seed, so the slave can
			// check the seed it received.
			crc = Fnv1Hash32.FromBytes(seed);

			var result = new
				{
					Id = id,
					Guid = guid,
					State = DomainMembershipState.Candidate,
					Operation = DomainMembershipOperation.JoinPending,
					CRC = crc,
					Seed = seed
				};
			return Json(result);
		}

		[HttpPost("~/domain/membership/complete-join")]
		public DspResult CompleteAddingSlaveToDomain()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			var id = json.Get<string>("Id", isMandatory: true);
			var guid = json.Get<string>("Guid", isMandatory: true);
			var proof = json.Get<byte[]>("Proof", isMandatory: true);

			if (string.IsNullOrEmpty(id)) throw new ArgumentException("Missing 'Id' property");
			if (string.IsNullOrEmpty(guid)) throw new ArgumentException("Missing 'Guid' property");
			// Proof must be present and non-empty before the master is asked to finish the join.
			if (proof == null || proof.Length == 0) throw new ArgumentException("Missing 'Proof' property");

			this.Master.OnCompleteAddingSlaveToDomain(id, guid, proof);

			var result = new
				{
					Id = id,
					Guid = guid,
					Domain = this.Master.DomainId,
					State = DomainMembershipState.Member,
					Operation = DomainMembershipOperation.None
				};
			return Json(result);
		}

		/// <summary>
		/// Authenticated by an X-WD-Auth header carrying the KeyId, Challenge and Hash token
		/// attributes; any missing piece returns 401 with a warning.
		/// </summary>
		[HttpPost("~/domain/membership/request-key")]
		public DspResult RequestPrintApiKey()
		{
			const string BAD_HEADER_MISSING = "Received request to get printApiKey that is missing auth header, perhaps an outdated slave...";
			const string BAD_HEADER_INVALID = "Recieved request to getPrintApiKey that did not contain a properly formated auth header";

			var authHeader = this.Request.Headers.Get("X-WD-Auth");
			if (string.IsNullOrEmpty(authHeader))
			{
				if (Sioux.IsWarning) Sioux.Warning(BAD_HEADER_MISSING);
				return DspResult.Unauthorized;
			}

			// A null default makes a missing attribute show up as null, which the emptiness check
			// below catches.
			var keyId = HttpHeader.GetTokenAttribute(authHeader, "KeyId", null);
			var challenge = HttpHeader.GetTokenAttribute(authHeader, "Challenge", null);
			var hash = HttpHeader.GetTokenAttribute(authHeader, "Hash", null);
			if (string.IsNullOrEmpty(keyId) || string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(hash))
			{
				if (Sioux.IsWarning) Sioux.Warning(BAD_HEADER_INVALID + " (value=" + authHeader + ")");
				return DspResult.Unauthorized;
			}

			var json = this.BodyAsJsonObject();
			// The signature is checked against the parsed body with the header values before Id or
			// Guid is read.
			if (!this.Master.MessageVerifier.VerifySignature(json, hash, keyId, challenge))
			{ // Les header d'authentification sont faux (ou pas la bonne clef ou pas le bon challenge ?)
				if (Sioux.IsWarning) Sioux.Warning("Cannot authentify request to get PrintApiKey...");
				return DspResult.Unauthorized;
			}

			var id = json.Get<string>("Id", isMandatory: true);
			var guid = json.Get<string>("Guid", isMandatory: true);

			if (string.IsNullOrEmpty(id)) throw new ArgumentException("Missing 'Id' property");
			if (string.IsNullOrEmpty(guid)) throw new ArgumentException("Missing 'Guid' property");

			// The master supplies the certificate id and the key as base64, returned as Cert and
			// Key.
			var (certificateId, base64Key) = this.Master.GetPrintApiKeyElements();

			var result = new
				{
					Id = id,
					Guid = guid,
					Domain = this.Master.DomainId,
					Cert = certificateId,
					Key = base64Key,
					Operation = DomainMembershipOperation.None
				};
			return Json(result);
		}

		[HttpPost("~/domain/membership/request-leave")]
		public DspResult RequestLeaveDomain()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			var type = json.Get<string>("Type", isMandatory: true);
			if (type != "Slave") throw new InvalidOperationException("Invalid 'Type' property: Only 'Slave' members are supported");

			var id = json.Get<string>("Id", isMandatory: true);
			// Unlike the join steps, Guid is optional here; Id and a non-empty Proof are required.
			var guid = json.Get<string>("Guid");
			var proof = json.Get<byte[]>("Proof", isMandatory: true);

			if (string.IsNullOrEmpty(id)) throw new ArgumentException("Missing 'Id' property");
			if (proof == null || proof.Length == 0) throw new ArgumentException("Missing 'Proof' property");

			this.Master.OnRequestLeaveDomainAsSlave(id, guid, proof);

			var result = new
				{
					Id = id,
					Guid = guid,
					Domain = this.Master.DomainId,
					State = DomainMembershipState.Single,
					Operation = DomainMembershipOperation.None
				};
			// The reply reports the slave as Single with no pending operation.
			return Json(result);
		}

		#endregion

		#region Load Balancing

		/// <summary>Endpoint appelé avant la suppression définitive d'un Domaine</summary>
		[HttpPost("~/control/delete-domain")]
		public DspResult DeleteDomain()
		{
			var json = this.BodyAsJsonObject();
			if (json.IsNullOrMissing()) return MissingBody();

			var operation = json.Get<string>("Operation");
			// Domain object and its Id are mandatory; Guid may be absent and is passed on as null.
			var domainObject = json.GetObject("Domain", true);
			var domainId = domainObject.Get<string>("Id", true);
			var domainGuid = domainObject.Get<string>("Guid");

			this.Master.OnDeleteDomain(domainId, domainGuid);

			return DspResult.Success;
		}
		#endregion

		#region Extension Token Service

		/// <summary>Endpoint appelé pour demander le cert X509 signé par le Master et celle d'un token pour l'auth JWT pour le slave. (Sert pour l'API Web Rest du Master)</summary>
		[HttpPost("~/domain/request-child-certificate")]
		public DspResult CreateSlaveCertificate()
		{
			var json = this.BodyAsJsonObject();

			var name = json.Get<string>("Name");

			var key = System.Security.Cryptography.RSA.Create();

			var certificateKey = json.Get<string>("CertificateKey");

			// CertificateKey is RSA key XML; absence or the literal string "null" leads to a
			// freshly created key instead.
			if (certificateKey != null && certificateKey != "null")
			{
				// Imports the supplied key parameters into the RSA instance.
				key.FromXmlString(certificateKey);
			}
			else
			{
				key = System.Security.Cryptography.RSA.Create();
			}

			var password = json.Get<string>("Password");

			// The Attributes object is passed to the certificate creation as its claims.
			var claims = json.GetObject("Attributes");

			// ExpirationPeriod is read as a TimeSpan and passed as the certificate's expiration
			// delay.
			var expirationDelay = json.Get<TimeSpan>("ExpirationPeriod");

			// The proxy returns the certificate and a string; the response sends them as P12 and
			// Password.
			var (cert, certString) = this.Master.Proxy.CreateSlaveCertificate(name, key, claims, expirationDelay, password);

			return Json(new { P12 = cert, Password = certString });
		}

		#endregion

		#region Client info...

		[HttpGet("~/sync/default-directory")]
		public DspResult GetDefaultDirectory()
		{
			// Returns the context's default directory wrapped in a DefaultDirectory property.
			var defaultDirectory = this.Master.Context.Directories.DefaultDirectory;
			return Json(new { DefaultDirectory = defaultDirectory });
		}

		#endregion

	}

}
