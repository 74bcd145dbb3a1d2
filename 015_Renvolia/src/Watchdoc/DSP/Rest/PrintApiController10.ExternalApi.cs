/*
 * Serves part of the print API over HTTP. It exchanges a refresh token for an access token, stores
 * job records sent by print clients into a known queue or as external statistics, and returns a
 * user's profile and print volumetry. It also renders identicon avatars, serves the Chrome
 * extension update manifest and packages, and maps geo sites to location descriptions. The JSON
 * actions follow one sequence: add CORS headers, parse the body with TryParseRequest, verify the
 * caller's token, then answer through Success with the request's correlation id echoed back. The
 * shared static state is the logging sink, the supported language tags and the supported protocol
 * versions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Crypto.AuthTickets;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using NodaTime;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public partial class PrintApiController10 : Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance.MvcPerformanceController
	{

		/// <summary>
		/// Fixed list of the nine language tags the API declares as supported.
		/// </summary>
		private static readonly HttpLanguageTag[] SupportedLanguageTags = {
			HttpLanguageTag.EnUs,
			HttpLanguageTag.EnGb,
			HttpLanguageTag.FrFr,
			HttpLanguageTag.EsEs,
			HttpLanguageTag.DeDe,
			HttpLanguageTag.ZhCn,
			HttpLanguageTag.PtPt,
			HttpLanguageTag.ItIt,
			HttpLanguageTag.BgBg,
		};

		/// <summary>
		/// One logging sink shared by every request of this controller. Each log call is guarded by
		/// the matching Is* level check, so the message string is only built when that level is
		/// enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("API", nameof(PrintApiController10));

		/// <summary>
		/// Ordinal comparison, so a version string must match "1.0" or "1.1" exactly, character for
		/// character.
		/// </summary>
		public static readonly HashSet<string> SupportedProtocolVersions = new HashSet<string>(StringComparer.Ordinal) { "1.0", "1.1" };

		#region External API

		/// <summary>
		/// Given a Refresh Token, returns a new Access Token
		/// HTTP POST to this action with mime/type 'application/json'
		/// &lt;- [JSON] {
		///		"token": string,
		///	}
		/// -&gt; [JSON] {
		///		"status": "OK",
		///		"parameters": {
		///			"version": "1.0",
		///			"authorize": {
		///				"token": string,
		///				"exp": number,
		///				"services": { ... },
		///			}
		///		}
		///	} or:
		///	{
		///		"status": "Unauthorized",
		///		"request": "GET 'http://hostname:80/print/1.0/authorize'
		///	}
		/// </summary>
		[Renvolia.Web.Mvc.HttpPostAttribute("~/print/1.0/authorize")]
		public async Task<DspResult> Authorize()
		{
			// CORS headers are added before any check, so every early failure response returned
			// below still carries them.
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['authorize']() called by client at " + this.Request.RemoteAddress);

			// On a parse failure, `failed` already holds the complete error response and is
			// returned unchanged. The correlationId produced here is echoed in the success
			// response.
			if (!this.TryParseRequest<AuthorizeRequest>("authorize", out var request, out var failed, out var version, out var correlationId))
			{
				return failed;
			}

			// The refresh token comes from the body's token field. A null or empty result ends in
			// Unauthorized without any log line.
			string refreshToken = GetBearerToken(request.Token);
			if (String.IsNullOrEmpty(refreshToken))
			{ // no jwt token
				return this.Unauthorized();
			}

			// `now` is read once and used both to validate the refresh token and to issue the new
			// ticket. The remaining lifetime in the response reads the clock again.
			var now = Clock.GetCurrentInstant();

			// decode et verifier ce refreshToken
			if (!TryDecodeRefreshToken(refreshToken, now, out var refresh, out var err))
			{
				// `err` separates an exception thrown while decoding from a token that decoded but
				// was rejected. Both cases end in Unauthorized; only the warning text differs.
				if (err != null)
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to decode Refresh Token from " + (this.Request.RemoteAddress ?? "<unknown>") + ": [" + err.GetType().GetFriendlyName() + "] " + err.Message);
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to decode Refresh Token from " + (this.Request.RemoteAddress ?? "<unknown>") + ": token is invalid.");
				}
				return this.Unauthorized();
			}

			// Both ids are required because the new access ticket is bound to this user and this
			// device.
			if (String.IsNullOrWhiteSpace(refresh.DeviceId) || String.IsNullOrWhiteSpace(refresh.UserId))
			{
				return this.Unauthorized();
			}

			// The stored user id is split into domain and account and logged in again through the
			// authentication module. A refresh token for an account that can no longer log in
			// therefore yields Unauthorized, not a new access token.
			Token.ParseAccount(refresh.UserId, out var domain, out var account);
			var token = Token.Create();
			try
			{
				if (!this.Watchdoc.Authentication.Login(token, LoginOptions.None, account, domain))
				{
					return this.Unauthorized();
				}
			}
			catch (Exception err2)
			{
				// Exceptions from Login are logged and mapped to Unauthorized instead of
				// propagating to the client.
				if (Sioux.IsWarning) Sioux.Warning("Failed to validate Refresh Token of user '" + refresh.UserId + "' for device " + refresh.DeviceId + " at " + this.Request.RemoteAddress + " login failed: [" + err2.GetType().Name + "] " + err2.Message);
				return this.Unauthorized();
			}

			// generate a new Access token
			var ticket = CreateAccessTicket(now, refresh.UserId, refresh.DeviceId);
			if (Sioux.IsVerbose) Sioux.Verbose($"Created new Access Token '{ticket.Serial}' for user {ticket.UserId} from device {ticket.DeviceId} (exp={ticket.ExpiresAt})");

			// encode
			var jwt = EncodeAccessToken(ticket);

			// return dynamic root
			var root = new Dictionary<string, string[]>();
			// ReSharper disable once UseObjectOrCollectionInitializer
			root["devicesRedirections"] = new[] { this.ActionUrl(nameof(DevicesRedirections)) };

			// RemaningLifetime is expiry minus the current clock. For example, ExpiresAt 10:30:00
			// read at 10:00:00 gives 30 minutes, and a ticket without expiry gives a zero
			// TimeSpan. Services maps "devicesRedirections" to the URL of the DevicesRedirections
			// action.
			return this.Success("authorize", new AuthorizeResponse
			{
				Token = jwt,
				ExpiresAt = ticket.ExpiresAt,
				RemaningLifetime = ticket.ExpiresAt.HasValue ? (ticket.ExpiresAt.Value - Clock.GetCurrentInstant()).ToTimeSpan() : default(TimeSpan),
				Services = root,
			}, correlationId);
		}

		/// <summary>
		/// Builds the X-PRINTAPI-AUTH header from three tokens appended in the order KEY, HASH_ALGO
		/// and CHALLENGE. The challenge is the server's signature of the payload slice.
		/// </summary>
		private HttpHeader GetSignatureHeader(Slice s)
		{
			var spoolMonitorService = Watchdoc.Server;
			// signer la payload
			var payloadSignature = spoolMonitorService?.MessageSigner.GetSignatureFromPayload(s, HASH_ALGO, KEY_ID);

			// When Watchdoc.Server is null, the null-conditional call above yields null, and that
			// null is what gets appended as the CHALLENGE value.
			var sb = HttpHeader.AppendTokenValue("", "KEY", KEY_ID);
			sb = HttpHeader.AppendTokenValue(sb, "HASH_ALGO", HASH_ALGO);
			sb = HttpHeader.AppendTokenValue(sb, "CHALLENGE", payloadSignature);

			return new HttpHeader("X-PRINTAPI-AUTH", sb);
		}

		/// <summary>Point d'entree de log des clients (aucun traitement, renvoie toujours un succes)</summary>
		[Renvolia.Web.Mvc.HttpPostAttribute("~/print/1.0/log")]
		public DspResult Log()
		{
			this.AddCorsHeaders();
			// The request body is never parsed here; any POST receives the same empty success
			// object.
			return this.Success("log", JsonObject.Empty, "1.0");
		}

		/// <summary>
		/// Enregistre des JobRecords envoyés depuis la driver (pour distinguer les impressions directes du reste des monitoring)
		/// </summary>
		/// <returns>Map (index->message d'erreur) des entrees en echec, null si aucune erreur</returns>
		[Renvolia.Web.Mvc.HttpPostAttribute("~/print/1.0/jobRecord")]
		public DspResult JobRecord()
		{
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['jobRecord'] called by client at " + this.Request.RemoteAddress);

			// On a parse failure, `failed` is already the error response to return.
			if (!this.TryParseRequest<JobRecordRequest>("jobRecord", out var request, out var failed, out var version, out var correlationId))
			{
				return failed;
			}

			var now = Clock.GetCurrentInstant();
			// The token must verify as a client refresh token; otherwise the response prepared by
			// TryVerifyClientRefreshToken is returned.
			if (!TryVerifyClientRefreshToken(request.Token, now, out var refresh, out failed)) return failed;

			// A null or empty entries list is rejected with 400 before any entry is processed.
			if ((request.Entries?.Count ?? 0) == 0)
			{ // la liste est vide!?
				return this.Failed(HttpStatusCode.BadRequest, "the entries attribute is missing or empty");
			}

			// The actor type and version computed here are later written over whatever each entry
			// itself carried.
			if (!ValidateClientInfos(request.Client, "jobRecord", out var actorType, out var actorVersion, out failed)) return failed;

			// les résultats
			Dictionary<int, string> resultMap = null;

			// resultMap is created only on the first exception, so Errors stays null when no entry
			// threw. Keys are indexes into request.Entries, each added at most once. Entries
			// skipped with `continue` are dropped without appearing in the map.
			for(int i=0; i< request.Entries.Count;i++)
			{
				var entry = request.Entries[i];
				// recuperer le jobID, pour l'ecrire en entete!
				var jobId = entry?.Data?.JobId ?? "<n/a>";

				try
				{
					var data = entry.Data;

					// Station tries, in order: entry FQDN, request FQDN, entry origin, the data's
					// ActorOrigin, request origin, client id. StationIP and PrintServerIP fall
					// back to the connection's remote address.
					data.Station = entry.OriginFqdn ?? request.OriginFqdn ?? entry.Origin ?? entry.Data?.ActorOrigin ?? request.Origin ?? request.Client?.Id;
					data.StationIP = entry.OriginAddress ?? request.OriginAddress ?? this.Request.RemoteAddress;
					data.PrintServerIP = request.ClientAddress ?? this.Request.RemoteAddress;
					// When a full user account is sent, its account part replaces User. The domain
					// is applied only if non-empty, so a domain already present in the data
					// survives.
					if (!String.IsNullOrEmpty(entry.UserAccount))
					{ // Login complet!
						Token.ParseAccount(entry.UserAccount, out var domain, out var account);

						data.User = account; // le login
						if (!String.IsNullOrEmpty(domain))
						{
							data.Domain = domain;
						}
					}
					// If no domain is known yet, the domain of the authenticated caller is used.
					if (String.IsNullOrEmpty(data.Domain) && this.CurrentUser != null)
					{ // on prend celui de l'utilisateur demandeur des opérations
						data.Domain = this.CurrentUser.Domain;
						if (Sioux.IsDebug) Sioux.Debug("Setting '" + data.Domain + "' as domain for JobRecord [" + data.JobId + "] for '" + data.User + "' from the request token");
					}
					// If the domain or full name is still missing, a login is attempted with
					// UserAccount, or else User. A failed login leaves both fields as they were,
					// and an exception from Login is caught below and recorded for this index.
					if (String.IsNullOrEmpty(data.Domain) || String.IsNullOrEmpty(data.FullName))
					{ // appel du module authentication pour completer
						string loginToken = entry.UserAccount ?? data.User;
						if (String.IsNullOrEmpty(loginToken))
						{ // plus rien a quoi se raccrocher!
							if (Sioux.IsWarning) Sioux.Warning("Discarding JobRecord entry [" + jobId + "] for " + this.Request.RemoteAddress + " client because we are unable to retrieve the user and the domain...");
							// Skipped silently: nothing is added to the error map for this entry.
							continue;
						}

						// appel du module authentication
						string domain, account;
						Token.ParseAccount(loginToken, out domain, out account);
						var token = Token.Create();
						if (this.Watchdoc.Authentication.Login(token, LoginOptions.None, name: account, domain: domain))
						{
							data.Domain = token.Domain;
							data.FullName = token.FullName;
							if (Sioux.IsDebug) Sioux.Debug("Setting '" + data.Domain + "' as domain and FullName for JobRecord [" + data.JobId + "] for '" + data.User + "' (" + data.FullName + ") from the authentication module");
						}
					}

					// An entry still without a domain after all fallbacks is discarded, again
					// without an error entry.
					if (String.IsNullOrEmpty(data.Domain))
					{ // toujours pas de Domain!?
						if (Sioux.IsWarning) Sioux.Warning("Discarding JobRecord [" + data.JobId + "] for '" + data.User + "' because the Domain is missing...");
						continue;
					}

					// force actor informations
					data.ActorType = actorType;
					// The actor fields are forced from the validated client info. ActorOrigin is
					// recomputed from the request alone, ignoring the entry's own ActorOrigin and
					// the client id.
					data.ActorVersion = actorVersion;
					data.ActorOrigin = entry.OriginFqdn ?? request.OriginFqdn ?? entry.Origin ?? request.Origin;

					// le JobRecord va dans la queue qu'il indique
					var pq = this.Watchdoc.GetQueue(data.Queue, false);
					// A record for a queue that exists goes to that queue's external log.
					// Otherwise the record is normalised below and handed to
					// PrinterQueue.AddExternalStat.
					if (pq != null)
					{
						if (Sioux.IsDebug) Sioux.Debug($"Adding JobRecord [{data.JobId}] as ({data.Status}) for queue [{pq.Id}] from station [{data.Station}@{data.StationIP}]");

						// ajoute dans la queue pour que ca passe aussi dans le WCDLog
						pq.AddExternalLog(data);
					}
					else
					{
						// combler ce qui manque!
						if (String.IsNullOrEmpty(data.Queue)) data.Queue = data.Printer;
						// The queue name falls back to Printer, then Station or StationIP. If all
						// are null, the StartsWith call below throws, and the error is recorded
						// for this index.
						if (String.IsNullOrEmpty(data.Queue)) data.Queue = data.Station ?? data.StationIP;
						// Prefixer par "WPC." si il ne l'ai pas deja (Les HALs l'ajoutent, pas les driver et autres)
						if (!data.Queue.StartsWith("WPC.", StringComparison.OrdinalIgnoreCase))
						{
							// Prefixing happens before the 64-character cut, so the prefix always
							// survives. For example "HP-2F" becomes "WPC.HP-2F", and "wpc.HP" is
							// kept as is because the check ignores case.
							data.Queue = "WPC." + data.Queue;
						}
						// ne doit pas depasser 64 caracteres, un peu experimental
						if (data.Queue.Length > 64) data.Queue = data.Queue.Substring(0, 64);
						// A missing key is generated from station|jobId|title|date, with the date
						// in round-trip "O" format. For example station "pc1" and job "42" give
						// "pc1|42|" followed by the title, "|" and the date.
						if (String.IsNullOrEmpty(data.Key)) data.Key = Job.GenerateJobKey((data.Station ?? "") + "|" + data.JobId + "|" + data.Title + "|" + data.Date.ToString("O"));

						// Takes the first printer group of type Remote in dictionary enumeration
						// order, or the literal "remote" when there is none.
						if (String.IsNullOrEmpty(data.QueueGroup))
						{ // pas de groupe?
							// prendre le premier groupe de queues qui est de type distant
							data.QueueGroup = this.Watchdoc.PrinterGroups.Values.FirstOrDefault((qg) => qg.Type == QueueType.Remote)?.Id ?? "remote";
						}

						if (Sioux.IsDebug) Sioux.Debug($"Adding JobRecord [{data.JobId}][{data.Key}] as ({data.Status}) for non existing queue [{data.Queue}] from station [{data.Station}@{data.StationIP}]");

						PrinterQueue.AddExternalStat(this.Watchdoc, data);
					}
				}
				catch (Exception e)
				{
					if (resultMap == null) resultMap = new Dictionary<int, string>();
					if (Sioux.IsError) Sioux.Error("Failed to add JobRecord [" + jobId + "] from " + this.Request.RemoteAddress + " client", e);
					// The exception message is returned to the client, keyed by the entry's index.
					resultMap.Add(i, e.Message);
				}

			}



			// Entries that were discarded or that failed do not stop the call; the response is
			// always a success carrying the error map.
			return this.Success("jobRecord", new JobRecordResponse
			{
				Errors = resultMap,
			}, correlationId);
		}

		public sealed partial record SuccessResult<T> : IJsonSerializable
		{
			/// <summary>
			/// The callback is invoked during serialization with the writer and the field value, so
			/// extra fields can be appended inside the same JSON object.
			/// </summary>
			public SuccessResult(Action<CrystalJsonWriter, T> SignRequest)
			{
				this.SignRequest = SignRequest;
			}

			public string Version { get; set; }

			public string FieldName { get; set; }

			public T FieldValue { get; set; }

			public string CorrelationId { get; set; }

			public Action<CrystalJsonWriter, T> SignRequest { get; set; }

			/// <summary>Serialize cet object en JSON</summary>
			public void JsonSerialize(CrystalJsonWriter writer)
			{
				// Fields are written in the order version, the named field, then "cid" only when
				// non-null. The callback runs last, before the object is closed.
				var __scope__ = writer.BeginObject();
				writer.WriteField("version", this.Version);
				writer.WriteField(this.FieldName, this.FieldValue);
				if (this.CorrelationId != null) writer.WriteField("cid", this.CorrelationId);
				this.SignRequest?.Invoke(writer, this.FieldValue);
				writer.EndObject(__scope__);
			}

			/// <summary>
			/// One-way type: any attempt to deserialize it throws NotSupportedException.
			/// </summary>
			void IJsonSerializable.JsonDeserialize(JsonObject value, Type declaredType, ICrystalJsonTypeResolver resolver)
			{
				throw new NotSupportedException("This object is only intended for serialization!");
			}
		}
		
		#endregion External API


		[Renvolia.Web.Mvc.HttpPostAttribute("~/print/1.0/userProfile")]
		public async Task<DspResult> UserProfile()
		{
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['userProfile']() called by client at " + this.Request.RemoteAddress);

			if (!this.TryParseRequest<UserProfileRequest>("userProfile", out var request, out var failed, out var version, out var correlationId))
			{
				return failed;
			}

			var now = Clock.GetCurrentInstant();
			// Only the profile is used. When verification fails, the prepared `failed` response is
			// returned.
			if (!TryVerifyUserRefreshToken(request.Token, now, out _, out var profile, out failed, out _)) return failed;

			// AvatarUrl points to the Identicon action with usage "printApi", which is one of the
			// usage values Identicon accepts.
			return this.Success("userProfile", new UserProfileResponse
			{
				Account = profile.Account,
				Name = profile.Name,
				FullName = profile.FullName,
				NickName = profile.NickName,
				Email = profile.EMail,
				Puk = profile.PukCode,
				Pin = profile.PinCode,
				AvatarUrl = this.GetCurrentServerEndpoint(this.ActionUrl(nameof(Identicon), new { account = profile.Account, fullName = profile.FullName, usage = "printApi" })),
			}, correlationId);
		}

		[Renvolia.Web.Mvc.HttpPostAttribute("~/print/1.0/userStats")]
		public async Task<DspResult> UserStats()
		{
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['userStats']() called by client at " + this.Request.RemoteAddress);

			if (!this.TryParseRequest<UserStatsRequest>("userStats", out var request, out var failed, out var version, out var correlationId))
			{
				return failed;
			}

			var now = Clock.GetCurrentInstant();
			if (!TryVerifyUserRefreshToken(request.Token, now, out _, out var profile, out failed, out _)) return failed;

			string period = request.Period;
			// An empty or missing period defaults to "month".
			if (String.IsNullOrEmpty(period)) period = "month";

			// The period name is turned into a from/to range relative to the local time. Unknown
			// names are answered with 400.
			if (!Tools.KTL.DatePeriod2FromTo(period, DateTime.Now, true, out DateTime df, out DateTime dt))
			{
				return this.Failed(HttpStatusCode.BadRequest, "Invalid date period '" + period + "'");
			}

			// Except for "realtime", both bounds are passed through Time0000 and Time2359;
			// realtime keeps the exact instants.
			bool isRealtime = period == "realtime";
			if (!isRealtime)
			{ // cool le blanchissage complet ;)
				df = Tools.KTL.Time0000(df);
				dt = Tools.KTL.Time2359(dt);
			}

			// When statistics are not ready, or the query throws, rows stays null and StatsReady
			// is false. The computed bounds are still returned either way.
			bool ready = this.Watchdoc.Statistics.IsReady;
			List<StatCollector.QueueVolumetry> rows = null;
			if (ready)
			{
				try
				{
					var criteria = new SearchFiltersQuery();

					criteria
						.WhereUserIs(profile)
						.WhereDateInRange(df, dt);

					if (!String.IsNullOrEmpty(request.Queue))	 criteria.Queue = request.Queue;
					if (!String.IsNullOrEmpty(request.Station)) criteria.Station = request.Station;
					if (!String.IsNullOrEmpty(request.JobType)) criteria.Type = request.JobType;


					// period2 reduces the name by substring to week, month, year, or else day. For
					// example "lastmonth" gives "month" and "realtime" gives "day".
					string period2 = period.Contains("week") ? "week" : (period.Contains("month") ? "month" : (period.Contains("year") ? "year" : "day"));
					// A range ending after now is cached 2 minutes, and one ending more than a day
					// ago is cached 4 hours. Any other range is cached 15 minutes; for example, a
					// month ending at 23:59 today is cached 2 minutes.
					criteria.CachingLifeTime = (period2 == "today" || period2 == "realtime") ? TimeSpan.FromSeconds(30) :
						dt > DateTime.Now ? TimeSpan.FromMinutes(2) :
						dt < DateTime.Now.AddDays(-1) ? TimeSpan.FromHours(4) :
						TimeSpan.FromMinutes(15);
					rows = this.Watchdoc.Statistics.VolumetryGetByQueuesAsObject(criteria, decomposed: false);

				}
				catch (Exception x)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to execute VolumetryByQueueAsObject from '{profile.Account}' ({df}-{dt})");
					ready = false;
				}
			}

			return this.Success("userStats", new UserStatsResponse
			{
				StatsReady = ready,
				From = df,
				To = dt,
				VolumetryByQueue = rows
			}, correlationId);
		}

		/// <summary>[Version 10] WARNING SLOW Generates an Identicon picture according to the content of account field and according to the fullName</summary>
		/// <returns>Image containing the identicon with transparent background ('image/svg+xml')</returns>
		[Renvolia.Web.Mvc.HttpGetAttribute("~/print/1.0/identicon")]
		public virtual DspResult Identicon(string account, string fullName, string usage)
		{
			// All three parameters are required; the first empty one is reported by name.
			if (String.IsNullOrEmpty(account)) return this.InvalidParameter(nameof(account));
			if (String.IsNullOrEmpty(fullName)) return this.InvalidParameter(nameof(fullName));
			if (String.IsNullOrEmpty(usage)) return this.InvalidParameter(nameof(usage));

			// The switch is case-sensitive and accepts exactly thirteen usage names. Any other
			// value gets an InvalidParameter response quoting it.
			switch (usage)
			{
				case "chromeExtension":
				case "gallerySmall":
				case "galleryLarge":
				case "pullprintSmall":
				case "pullprintExtraSmall":
				case "large":
				case "printApi":
				case "identicones":
				case "usageAccount":
				case "sharpGallerySmall":
				case "sharpGalleryLarge":
				case "sharpPullprintSmall":
				case "sharpPullprintExtraSmall":
				{
					var content = Watchdoc.IdenticonGenerator.GenerateIdenticon(fullName, account, usage);
					// The generator returns SVG text, which is sent as UTF-8 bytes.
					return DspResult.AsBinary(Encoding.UTF8.GetBytes(content), "image/svg+xml");
				}
			}
			return this.InvalidParameter(nameof(usage), "The value: '" + usage + "' for parameter: usage is not supported.");
		}


		/// <summary>Vérifie si il y a une mise a jour pour l'extension chrome du watchdoc</summary>
		[Renvolia.Web.Mvc.HttpGetAttribute("~/1.0/chrome")]
		public DspResult ChromeExtensionUpdate()
		{
			this.AddCorsHeaders();

			// Extensions are read from the configuration node keyed by KEY_ID. No matching
			// extension element gives a 500.
			var doc = this.Watchdoc.GetConfigNode(KEY_ID);
			XmlNodeList nodes = doc.SelectNodes("environments/chrome/extensions/extension");
			if (nodes.Count == 0)
			{
				return DspResult.AsHttp(HttpStatusCode.InternalServerError, "Chrome extensions not configured");
			}

			CrystalXmlBuilder xml = new CrystalXmlBuilder();
			xml.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			// Builds a Chrome autoupdate response: one app element per extension, each holding one
			// updatecheck with the codebase URL and version.
			xml.BeginElementWithAttributes("gupdate", new { xmlns = "http://www.google.com/update2/response", protocol = "2.0" });
			// exemple:
			// <app appid="flnagbepnnfjdcknjhodlnlnccmdlgbh">
			//   <updatecheck codebase="http://127.0.0.1:7001/ext-blocksite/install/com.google.chrome.extensions.blocksite-0.0.0-1.2.1-i386.pkg" version="0.0.0-1.2.1" />
			// </app>
			foreach (XmlNode node in nodes)
			{
				// chaque extension peut avoir une version différente
				string id = node.GetAttribute("id");
				string version = node.GetAttribute("version");
				// Entries lacking an id or version are skipped, so the manifest can end up with no
				// app elements.
				if (String.IsNullOrWhiteSpace(id) || String.IsNullOrWhiteSpace(version)) continue;

				string url = node.GetAttribute("url");
				// Without a configured URL, the codebase becomes the external URL of
				// ChromeExtensionDownload for this id and version, which is where that action gets
				// its two parameters.
				if (String.IsNullOrWhiteSpace(url))
				{
					// construire l'url
					url = this.Server.GetExternalUrl(this.ActionUrl(nameof(ChromeExtensionDownload), new { id, version }));
				}

				xml.BeginElementWithAttribute("app", "appid", id);
				xml.OpenElement("updatecheck").WriteAttribute("codebase", url).WriteAttribute("version", version).EndElement();
				xml.EndElement("app");
			}
			xml.EndElement("gupdate");

			return this.Xml(xml.ToString());
		}

		/// <summary>Télécharger le binaire d'une extension Chrome</summary>
		[Renvolia.Web.Mvc.HttpGetAttribute("~/1.0/chrome/extensions/{id}/{version}/download")]
		public DspResult ChromeExtensionDownload(string id, string version)
		{
			this.AddCorsHeaders();

			id.CheckIsValidXmlId(null);

			var doc = this.Watchdoc.GetConfigNode(KEY_ID);
			XmlNode node = doc.SelectSingleNode("environments/chrome/extensions/extension[@id=\"" + id + "\"]");
			if (node == null)
			{
				return DspResult.NotFound;
			}

			// Only the version currently configured is served. A manifest URL for an older version
			// returns 404 once the configuration changes.
			string current = node.GetAttribute("version");
			if (version != current)
			{
				return DspResult.NotFound;
			}

			// chercher le fichier à télécharger
			string variant = node.GetAttribute("variant");
			string path = node.GetAttribute("path");
			// With no local path, the action redirects to the configured URL. A URL containing
			// this action's own route prefix is refused with 500 because it would lead back here.
			// With neither a path nor a URL, the answer is 404.
			if (String.IsNullOrWhiteSpace(path))
			{
				// peut être une redirection (composer avec un serveur de fichiers existant ?)
				string url = node.GetAttribute("url");
				if (!String.IsNullOrWhiteSpace(url))
				{
					if (url.Contains("/1.0/chrome/extensions/"))
					{
						return DspResult.AsHttp(HttpStatusCode.InternalServerError, "Infinite url redirection loop detected");
					}
					return this.Redirect(url);
				}
				return DspResult.NotFound;
			}

			// Il peut contenir des variables d'environnement non dispo dans le process du watchdoc.
			path = Renvolia.Tools.PathEnv.ExpandPath(path);
			var result = new DspFileResult(path, "application/x-chrome-extension", HttpStatusCode.OK);
			// For example, variant "x64" and version "1.2" give
			// "WatchdocUniversalPrinting-x64-1.2.pkg". The id is used only when variant is null.
			result.FileName = "WatchdocUniversalPrinting-" + (variant ?? id) + "-" + current + ".pkg";

			return result;
		}

		/// <summary>
		/// Holds only a device id; the attribute shows that id in the debugger.
		/// </summary>
		[DebuggerDisplay("Id={Id}")]
		public sealed class DeviceIdentity
		{
			public string Id { get; set; }
		}

		/// <summary>
		/// Maps a geo site to a LocationInfo. Name and description are translated through the pack
		/// when one is given, and fall back to the raw text when the pack is null or its
		/// translation is null. Counts taken with the flag true fill the *Node fields, counts with
		/// false fill the plain ones. Zero counts and false flags become null.
		/// </summary>
		internal static LocationInfo GetLocationInfo(GeoSite site, WmlLanguagePack pack)
		{
			string name = pack?.Translate(site.Name) ?? site.Name;
			string description = pack?.Translate(site.Description) ?? site.Description;

			int devices = site.GetDeviceCount(true);
			int directDevices = site.GetDeviceCount(false);
			int servers = site.GetServerCount(true);
			int directServers = site.GetServerCount(false);

			// For example, a user-selectable site with 3 devices and a limit above 3 is
			// selectable. Selectable is then set to true only when the site has no children;
			// otherwise it is null.
			bool selectable = site.IsUserSelectable && directDevices < MAX_DEVICES_PER_GEOSITE;

			return new LocationInfo
			{
				Id = site.Id,
				Parent = site.ParentId,
				Path = site.PathKey,
				Depth = site.Depth,
				Name = name,
				Label = site.Label ?? site.Name,
				LabelLocalized = site.LabelLocal,
				Description = description,
				Type = site.Type.ToString(),
				Selectable = site.ChildrenCount == 0 && selectable ? true : default(bool?), // override si child count == 0 (et droit d'acces)
				Physical = site.AllowDevices,
				Devices = directDevices > 0 ? directDevices : default(int?),
				DevicesNode = devices > 0 ? devices : default(int?),
				Servers = directServers > 0 ? directServers : default(int?),
				ServersNode = servers > 0 ? servers : default(int?),
				Zone = site.Zone?.Id,
				CountryCode = site.CountryCode,
				ParentSite = site.ParentSite?.Id,
				ParentCity = site.ParentCity?.Id,
				ParentCountry = site.ParentCountry?.Id,
				Children = (site.ChildrenCount > 0) ? site.ChildrenCount : default(int?),
				HasSiteChild = site.HasSiteChild ? true : default(bool?),
			};
		}

	}

}
