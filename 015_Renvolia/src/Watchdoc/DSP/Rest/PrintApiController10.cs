namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Security.Principal;
	using System.Threading.Tasks;
	using System.Web;
	using NodaTime;
	using Renvolia.Authentication;
	using Renvolia.Collections.Caching;
	using Renvolia.Crypto;
	using Renvolia.Crypto.AuthTickets;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.IO.Compression;
	using Renvolia.Memory;
	using Renvolia.Monitoring;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10.Protocol;
	using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;

	/// <summary>Controleur pour les fonctions de l'API Cloud qui sont liée à l'API de Google Cloud Print</summary>
	public partial class PrintApiController10 : MvcPerformanceController
	{

		/// <summary>
		/// These are ticket and device format identifiers. GCP is the default format for
		/// devicesInfo and jobStart.
		/// </summary>
		public const string TYPE_NONE = "NONE";
		public const string TYPE_GOOGLE_CLOUD_PRINT = "GCP";
		public const string TYPE_RENVOLIA_PRINT = "DXP";

		/// <summary>Maximum number of printer that can be listed in one request</summary>
		private const int MAX_DEVICES_PER_GEOSITE = 10000;
		/// <summary>
		/// This is the largest number of ids accepted by one devicesInfo request.
		/// </summary>
		private const int MAX_DEVICE_BATCH_SIZE = 100;

		/// <summary>Algorithm used to sign the json messages, if none specified</summary>
		public const string HASH_ALGO = "SHA256";

		/// <summary>KeyId utilisé pour l'API</summary>
		public const string KEY_ID = "printApi";

		[HttpPost("~/print/1.0/devicesRedirections")]
		public async Task<DspResult> DevicesRedirections()
		{
			// Headers are added before any check, so the error responses returned below also carry
			// them.
			AddCorsHeaders();

			if (Sioux.IsDebug)
			{
				Sioux.Debug("PrintAPI['devicesRedirections']() called by client at " + this.Request.RemoteAddress);
			}

			// parse request
			if (!TryParseRequest("devicesRedirections", out DevicesRedirectionsRequest? request, out var failure, out string error, out string protocolVersion))
			{
				return failure;
			}

			// feature not supported
			if (this.Watchdoc.UserSettings == null)
			{
				return MakeError(protocolVersion, "unsupported", "User Settings feature is disabled on this server");
			}

			// validate refresh token
			var now = Clock.GetCurrentInstant();
			if (!TryVerifyUserRefreshToken(request.Token, now, out var ticket, out var token, out failure, out _))
			{
				return failure;
			}

			if (string.IsNullOrWhiteSpace(request.UserLocation))
			{
				return MissingParameter("map.userLocation");
			}

			var userSite = this.Watchdoc.GeoSitesManager.GetGeoSite(request.UserLocation, false);
			if (userSite == null)
			{
				return MakeError(protocolVersion, "invalid_location", "The specified location does not exist.", new() { ["userLocation"] = request.UserLocation, ["reason"] = "not_found" }, HttpStatusCode.BadRequest);
			}

			GeoSite? clientSite = null;
			string clientLocation = request.ClientLocation;
			// The client location defaults to the user location. When both are equal, the same
			// GeoSite is reused; a distinct unknown client location fails with invalid_location
			// naming clientLocation.
			if (string.IsNullOrWhiteSpace(clientLocation)) clientLocation = request.UserLocation;
			if (clientLocation == request.UserLocation)
			{
				clientSite = userSite;
			}
			else
			{
				clientSite = this.Watchdoc.GeoSitesManager.GetGeoSite(clientLocation, false);
				if (clientSite == null)
				{
					return MakeError(protocolVersion, "invalid_location", "The specified location does not exist.", new() { ["clientLocation"] = clientLocation, ["reason"] = "not_found" }, HttpStatusCode.BadRequest);
				}
			}

			// redirect to ourselves if we could not retrieve the usage data
			var usage = await (this.Watchdoc.UserSettings?.GetQueueUsageFromOrigin(this.CurrentUser ?? token, "WES", this.Cancellation) ?? Task.FromResult<JsonObject>(null));
			// Usage is read for the current user when there is one, otherwise for the refresh
			// token's identity. A null result covers both a disabled feature and a failed lookup.
			if (usage == null)
			{ // errors ?...
				return this.Success("devicesRedirections", new DevicesRedirectionsResponse()
				{
					Devices = null,
					Redirections = request.SourceDevicesId.Distinct().ToDictionary((id) => id, (id) => (List<string>)null), // redirect to ourselves
					TimeToLive = null, // do not use the cache
					Origin = this.Watchdoc.ServerId, // mark the fact that the response came from 'us'
				}, protocolVersion);
			}

			// find the favorites, sorted by last used date
			var favorites = usage
				.Get<JsonObject>("Queues")?
				.OrderByDescending((kvp) => kvp.Value.AsObject()?.Get<Instant>("LastUsed") ?? Instant.MinValue)
				.Select((kvp) => kvp.Key)
				.Take(10)
				.ToList();

			// This is null only when usage has no "Queues" object. An empty object gives an empty
			// list and falls through, so each source device maps to an empty list instead of null.
			if (favorites == null)
			{ // no data, or errors ?...
				return this.Success("devicesRedirections", new DevicesRedirectionsResponse()
				{
					Devices = null,
					Redirections = request.SourceDevicesId.Distinct().ToDictionary((id) => id, (id) => (List<string>)null), // redirect to ourselves
					TimeToLive = null, // do not use the cache
					Origin = this.Watchdoc.ServerId, // mark the fact that the response came from 'us'
				}, protocolVersion);
			}

			// for each favorite, find the spooling connector
			var devices = new Dictionary<string, DeviceRedirectionDescriptor>();
			// At most 10 favourites are kept, with entries lacking LastUsed sorted last. Ids that
			// resolve neither locally nor in the cluster are dropped, so Devices can hold fewer
			// entries.
			foreach (var id in favorites)
			{
				SpoolingQueueConfig config = null;
				string name = null;
				var queue = this.Watchdoc.GetQueue(id);
				if (queue != null)
				{
					config = queue.ExtractSpoolingQueueConfig();
					name = queue.Name;
				}
				// The cluster is asked only when no local spooling config was found. A null
				// ProxyQueueManager yields (null, null, null), and the id is skipped.
				if (this.Watchdoc.ClusterEnabled && config == null)
				{ // if we have a cluster, maybe that printer belongs to another server?
					(config, name, _) = await (this.Watchdoc.ClusterManager.ProxyQueueManager?.GetSpoolingQueueConfig(id, this.Cancellation) ?? new ValueTask<(SpoolingQueueConfig, string, string)>((null, null, null)));
				}
				if (config != null)
				{
					devices[id] = DeviceRedirectionDescriptor.FromSpoolingQueueConfig(config, name);
				}
			}

			// Distinct() is required because ToDictionary throws on duplicate keys. Every source
			// device gets the same list: all favourite ids that resolved to a spooling config.
			var redirections = request.SourceDevicesId
				.Distinct()
				.ToDictionary((id) => id, (id) => devices.Keys.ToList());

			return this.Success("devicesRedirections", new DevicesRedirectionsResponse()
			{
				Devices = devices,
				TimeToLive = null, // do not use the cache
				Origin = this.Watchdoc.ServerId, // mark the fact that the response came from 'us'
				Redirections = redirections
			}, protocolVersion);

		}

		[HttpPost("~/print/1.0/deviceFavorites")]
		public async Task<DspResult> DeviceFavorites()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug)
			{
				Sioux.Debug("PrintAPI['deviceFavorites']() called by client at " + this.Request.RemoteAddress);
			}

			// parse request
			if (!TryParseRequest("deviceFavorites", out DeviceFavoritesRequest? request, out var failure, out string error, out string protocolVersion))
			{
				return failure;
			}

			// feature not supported
			if (this.Watchdoc.UserSettings == null)
			{
				return MakeError(protocolVersion, "unsupported", "User Settings feature is disabled on this server");
			}

			// validate refresh token
			var now = Clock.GetCurrentInstant();
			if (!TryVerifyUserRefreshToken(request.Token, now, out var ticket, out var token, out failure, out _))
			{
				return failure;
			}

			// check operation type 
			if (string.IsNullOrWhiteSpace(request.Operation))
			{
				return MissingParameter("deviceFavorites.operation");
			}
			// changed stays null for "query". For "add" and "remove" it becomes true if any single
			// call reported a change. For "use" it is true as soon as one device is recorded, and
			// false for an empty list.
			bool? changed = null;
			switch (request.Operation)
			{
				case "add":
				{ // add to favorites
					if (request.Devices == null)
					{
						return MissingParameter("deviceFavorites.devices");
					}
					if (Sioux.IsInfo) Sioux.Info($"Adding queue(s) {String.Join(", ", request.Devices)} to the favorite devices for account '{token.Account}' ({token.EMail ?? "<no-email>"})");

					changed = false;
					foreach (var queueId in request.Devices)
					{
						// Ids are validated one at a time inside the loop. Ids before an empty one
						// have already been saved when this error is returned.
						if (string.IsNullOrWhiteSpace(queueId)) return InvalidParameter("deviceFavorites.devices", "Id cannot be null or empty");
						bool added = await this.Watchdoc.UserSettings.AddToFavoriteQueueAsync(token.Domain, token.Name, queueId, this.Cancellation);
						changed = added ? true : changed;
					}
					break;
				}

				case "remove":
				{ // remove from favorite
					if (request.Devices == null)
					{
						return MissingParameter("deviceFavorites.devices");
					}
					if (Sioux.IsInfo) Sioux.Info($"Removing queue(s) {String.Join(", ", request.Devices)} to the favorite devices for account '{token.Account}' ({token.EMail ?? "<no-email>"})");

					changed = false;
					foreach (var queueId in request.Devices)
					{
						if (string.IsNullOrWhiteSpace(queueId)) return InvalidParameter("deviceFavorites.devices", "Id cannot be null or empty");
						bool chg = await this.Watchdoc.UserSettings.RemoveFromFavoriteQueueAsync(token.Domain, token.Name, queueId, this.Cancellation);
						changed = chg ? true : changed;
					}
					break;
				}

				case "query":
				{ // only get the list of favorites
					break;
				}

				case "use":
				{ // register queue usage, add to favorites if not present already

					if (request.Devices == null)
					{
						return MissingParameter("deviceFavorites.devices");
					}
					if (Sioux.IsInfo) Sioux.Info($"Record usage of queue(s) {String.Join(", ", request.Devices)} for account '{token.Account}' ({token.EMail ?? "<no-email>"})" + (request.Origin != null ? $" from origin '{request.Origin}'" : ""));

					changed = false;
					foreach (var queueId in request.Devices)
					{
						if (string.IsNullOrWhiteSpace(queueId)) return InvalidParameter("deviceFavorites.devices", "Id cannot be null or empty");
						// Each device counts as one use (Delta 1), and all devices in the request
						// share the same timestamp.
						await this.Watchdoc.UserSettings.RegisterQueueUsage(token, new()
						{
							Date = now,
							QueueId = queueId,
							Origin = request.Origin,
							Application = null,
							Delta = 1,
						}, this.Cancellation);
						changed = true;
					}
					break;
				}

				default:
				{
					if (Sioux.IsError) Sioux.Error($"Invalid operation type '{request.Operation}' requested from {this.Request.RemoteAddress} for account '{token.Account}' ({token.EMail ?? "<no-email>"})");
					return InvalidParameter("deviceFavorites.operation", "Unsupported operation type.");
				}

			}

			// Make sure that we return the final state. Sending back an Etag in the response (like for DeviceInfo) could save some bandwidth
			string[] favoriteQueues = await this.Watchdoc.UserSettings.GetFavoriteQueuesAsync(token, this.Cancellation);
			// for now, we can just generate a new etag each time we retrieve the contents of the map
			string etag = Guid.NewGuid().ToString();

			return this.Success("deviceFavorites", new DeviceFavoritesResponse()
			{
				Etag = etag,
				Updated = now,
				TimeToLive = null,
				Origin = this.Watchdoc.ServerId,
				Devices = favoriteQueues,
				Changed = changed,
			}, protocolVersion);
		}

		[HttpPost("~/print/1.0/deviceLookup")]
		public async Task<DspResult> DeviceLookup()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug)
			{
				Sioux.Debug("PrintAPI['deviceFavorites']() called by client at " + this.Request.RemoteAddress);
			}

			// parse request
			if (!TryParseRequest("deviceLookup", out DeviceLookupRequest? request, out var failure, out string error, out string protocolVersion))
			{
				return failure;
			}

			// feature not supported
			if (this.Watchdoc.UserSettings == null)
			{
				return MakeError(protocolVersion, "unsupported", "User Settings feature is disabled on this server");
			}

			// validate refresh token
			var now = Clock.GetCurrentInstant();
			if (!TryVerifyUserRefreshToken(request.Token, now, out var ticket, out var token, out failure, out _))
			{
				return failure;
			}

			PrinterQueue queue;
			// DeviceId takes precedence over DeviceCode, and both are resolved through GetQueue.
			// If neither is given, deviceLookup.deviceId is reported as missing.
			if (!string.IsNullOrWhiteSpace(request.DeviceId))
			{
				queue = this.Watchdoc.GetQueue(request.DeviceId);
			}
			else if (!string.IsNullOrWhiteSpace(request.DeviceCode))
			{
				queue = this.Watchdoc.GetQueue(request.DeviceCode);
			}
			else
			{
				return MissingParameter("deviceLookup.deviceId");
			}

			// An unknown device is a success with a null Result, not an error.
			if (queue == null)
			{
				return this.Success("deviceLookup", new DeviceLookupResponse()
				{
					Result = null,
					Origin = this.Watchdoc.ServerId,
				}, protocolVersion);
			}

			return this.Success("deviceLookup", new DeviceLookupResponse()
			{
				Result = queue.Id,
				Origin = this.Watchdoc.ServerId,
			}, protocolVersion);

		}

		[HttpPost("~/print/1.0/devicesInfo")]
		public async Task<DspResult> DevicesInfo()
		{
			AddCorsHeaders();
			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['devicesInfo']() called by client at " + this.Request.RemoteAddress);

			// parse request
			if (!TryParseRequest("devicesInfo", out DevicesInfoRequest? request, out var failure, out string error, out string protocolVersion))
			{
				return failure;
			}

			// feature not supported
			if (this.Watchdoc.UserSettings == null)
			{
				return MakeError(protocolVersion, "unsupported", "User Settings feature is disabled on this server");
			}

			// validate parameters
			if (request.Ids == null || request.Ids.Length == 0)
			{
				return MissingParameter("devicesInfo.ids");
			}
			// The batch cap is checked before the token, so oversized requests are rejected
			// without verifying the token.
			if (request.Ids.Length > MAX_DEVICE_BATCH_SIZE)
			{
				return InvalidParameter("devicesInfo.ids", $"Number of ids exceed the maximum allowed of {MAX_DEVICE_BATCH_SIZE} on this server");
			}

			// validate refresh token
			var now = Clock.GetCurrentInstant();
			// This endpoint takes a client refresh token, not a user token. The ticket's DeviceId
			// scopes the query.
			if (!TryVerifyClientRefreshToken(request.Token, now, out var ticket, out failure, out _))
			{
				return failure;
			}

			// query the matching devices
			var query = new MapQuery(this.Watchdoc)
			{
				DeviceId = ticket.DeviceId,
				Channel = request.Channel,
				ExpectedFormat = !string.IsNullOrEmpty(request.Format) ? request.Format : TYPE_GOOGLE_CLOUD_PRINT,
				Platform = !string.IsNullOrEmpty(request.Platform) ? request.Platform : "CHROME_EXT",
				Culture = FindBestCulture(this.Request.AcceptLanguage, request.Culture),
				Fields = DecodeDeviceFields(request.DeviceFields, DeviceFields.All)
			};

			if (string.IsNullOrWhiteSpace(request.UserLocation))
			{
				return MissingParameter("devicesInfo.userLocation");
			}

			query.UserGeoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(request.UserLocation!, false);
			if (query.UserGeoSite == null)
			{
				return MakeError(protocolVersion, "invalid_location", "The specified location does not exist.", new() { ["userLocation"] = request.UserLocation, ["reason"] = "not_found" }, HttpStatusCode.BadRequest);
			}
			query.GeoSiteMode = GeoSiteFilterMode.SelfAndAncestorsAndDescendants;  // When we are asking about a printer, we can see under, above or around the location

			string clientLocation = request.ClientLocation;
			if (string.IsNullOrWhiteSpace(clientLocation)) clientLocation = request.UserLocation;
			if (clientLocation == request.UserLocation)
			{
				query.ClientGeoSite = query.UserGeoSite;
			}
			else
			{
				query.ClientGeoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(clientLocation!, false);
				if (query.ClientGeoSite == null)
				{
					return MakeError(protocolVersion, "invalid_location", "The specified location does not exist.", new() { ["clientLocation"] = clientLocation, ["reason"] = "not_found" }, HttpStatusCode.BadRequest);
				}
			}

			var res = new List<DeviceEntry>(request.Ids.Length);
			// There is one entry per requested id, in request order. Unknown ids get a null
			// placeholder so positions still match Ids and Etags.
			for (int i = 0; i < request.Ids.Length; i++)
			{
				var queue = this.Watchdoc.GetQueue(request.Ids[i]);
				if (queue == null)
				{
					res.Add(null);
					continue;
				}

				var descriptor = await query.GetDeviceDescriptor(queue, null, this.Cancellation);
				// Etags is matched to Ids by index. A matching etag returns an entry carrying only
				// the Etag, so the client keeps its cached copy.
				var etag = request.Etags?[i];
				if (etag != null && etag == descriptor.Etag)
				{ // no changes
					res.Add(new DeviceEntry()
					{
						Etag = descriptor.Etag
					});
					continue;
				}

				// return the new version
				res.Add(descriptor);
			}

			return this.Success("devicesInfo", new DevicesInfoResponse()
			{
				Updated = now,
				TimeToLive = null, // server-defined
				Origin = this.Watchdoc.ServerId,
				Devices = res,
			}, protocolVersion);
		}

		[HttpPost("~/print/1.0/jobStart")]
		public async Task<DspResult> JobStart()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug)
			{
				Sioux.Debug("PrintAPI['jobStart'] called by " + (this.CurrentUser?.Account ?? "<unknown>") + " at " + this.Request.RemoteAddress);
			}

			// Unauthenticated callers are rejected before the body is parsed.
			if (this.CurrentUser == null)
			{
				return this.Unauthorized();
			}

			// parse request
			if (!TryParseRequest("jobStart", out Renvolia.Watchdoc.Abstractions.PrintApi.V10.JobStartRequest? request, out var failure, out string error, out string protocolVersion))
			{
				return failure;
			}

			// Usurpation d'identité : le compte 'Watchdoc - API cloud' doit avoir le droit spécial appelé 'Droit devant'. Ce droit permet d'envoyer
			// un nom de compte au travers de la requête. Le controlleur va utiliser le nom de compte. Ce droit est prévu par
			// l'interface YAPP pour pouvoir simuler l'utilisateur.
			Token userToken = this.CurrentUser;
			// Impersonation needs all three conditions: a non-empty UserId, the "$ROLE_SKYPRINT"
			// role on the caller, and a UserId different from the caller's own name. Otherwise the
			// job runs as the caller, and UserId is only recorded below as ApplicationUser.
			if (!string.IsNullOrEmpty(request.UserId) && this.Watchdoc.Filters.CheckRole(this.CurrentUser, "$ROLE_SKYPRINT") && request.UserId != this.CurrentUser.Name)
			{
				userToken = Token.Create(null);
				// A fresh token is logged in against the default directory. If that login fails,
				// the request is refused; it does not fall back to the caller's own identity.
				if (!this.Watchdoc.Authentication.Login(userToken, LoginOptions.None, request.UserId, this.Watchdoc.Authentication.DefaultDirectory, null))
				{// le nom d'utilisateur passé dans la requête n'existe pas : accès exceptionnel non autorisé.
					return this.Unauthorized();
				}
			}

			if (string.IsNullOrWhiteSpace(request.Id))
			{
				return MissingParameter("jobStart.Id");
			}

			if (string.IsNullOrWhiteSpace(request.ContentType))
			{
				return MissingParameter("jobStart.ContentType");
			}

			// check the queue
			PrinterQueue queue = this.Watchdoc.GetQueue(request.PrinterId);
			// Queues of type cloudp___ are handled like missing ones and resolved through the
			// cluster. When ProxyQueueManager is null, queue keeps its local value, possibly null
			// or the cloudp___ queue itself.
			if (queue == null || queue.Type == QueueType.cloudp___)
			{ // not a local queue, maybe in the cluster?
				if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
				{
					(var _, queue) = await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(request.PrinterId, this.Cancellation);
					if (queue == null) //NOTE: I don't know if returning a NotFound is fully correct, because we don't know if the requested printer actually does NOT exist, or just is in another cluster or something...
					{ // queue does not exist
						return MakeError(protocolVersion, "device_not_found", "The specified device id does not exist on this server.", new() { ["printerId"] = request.PrinterId });
					}
				}
			}
			// The pattern is also true for a null queue. So an unknown printer with no proxy queue
			// manager ends here as invalid_device_type, not device_not_found.
			if (queue is not JobQueue jq)
			{
				return MakeError(protocolVersion, "invalid_device_type", "The specified device does not support this type of operation.");
			}

			// check security
			var profiles = queue.GetSecurityProfileChain("PT_QUEUE_USAGE");
			// Rights are computed for userToken. This is the impersonated user when one was logged
			// in, not the API account that called.
			var persona = profiles.ComputeUserRights(this.Watchdoc, userToken, queue);
			if (!persona.HasRight(Rights.Access))
			{ // user cannot use that queue
				return MakeError(protocolVersion, "unauthorized", "you don't have the right to access this queue");
			}

			// extract google ticket from format
			DesiredJobConfiguration desiredJobConfiguration = null;

			// Only GCP and DXP tickets are parsed. With any other format the ticket is ignored and
			// an empty configuration is used.
			string RequestFormat = request.Format != null ? request.Format : PrintApiController10.TYPE_GOOGLE_CLOUD_PRINT;

			if (RequestFormat == PrintApiController10.TYPE_GOOGLE_CLOUD_PRINT)
			{
				desiredJobConfiguration = ParseGoogleTicket(request.Ticket);
			}
			else if (RequestFormat == PrintApiController10.TYPE_RENVOLIA_PRINT)
			{
				desiredJobConfiguration = ParseRenvoliaTicket(request.Ticket);
			}

			if (desiredJobConfiguration == null)
			{
				desiredJobConfiguration = new DesiredJobConfiguration();
			}

			// let's prepare the DesiredJobConfiguration object with information from the specification
			if (!string.IsNullOrWhiteSpace(request.Origin))
			{
				desiredJobConfiguration.Origin = request.Origin.Trim();
			}

			// OriginFqdn is only taken together with an explicit OriginAddress. Without one, the
			// address comes from the connection and OriginFqdn keeps whatever the ticket parser
			// set.
			if (!string.IsNullOrWhiteSpace(request.OriginAddress))
			{
				desiredJobConfiguration.OriginAddress = request.OriginAddress.Trim();
				desiredJobConfiguration.OriginFqdn = request.OriginFqdn;
			}
			else
			{
				desiredJobConfiguration.OriginAddress = this.Request.RemoteAddress;
			}

			if (!string.IsNullOrWhiteSpace(request.ClientAddress))
			{
				desiredJobConfiguration.ClientAddress = request.ClientAddress.Trim();
			}
			else
			{ //"The IP address of the client which is issuing this request to initiate the upload. If not specified, defaults to the origin IP address (i.e. equals the parameter origin_address)."
				desiredJobConfiguration.ClientAddress = this.Request.RemoteAddress;
			}

			TryGetPrintApiPerformanceTracker(out PrintApiPerformanceTracker? perfsTracker);
			desiredJobConfiguration.Application = request.Application;
			desiredJobConfiguration.ApplicationVersion = perfsTracker != null ? perfsTracker.DeviceVersion : null;
			desiredJobConfiguration.ApplicationUser = request.UserId;
			// Owner is the account the job is filed under, possibly the impersonated one.
			// ApplicationUser keeps the raw UserId from the request even when impersonation was
			// not granted.
			desiredJobConfiguration.Owner = userToken.Account;

			if (Sioux.IsVerbose) Sioux.Verbose($"Starting new job upload for user '{userToken}'{((request.Origin != null) ? $" at '{request.Origin}'" : null)} from {this.Request.RemoteAddress} ...");

			// create the new job
			Job job = await jq.CreateNewJob(null,
									  request.Date?.LocalDateTime ?? DateTime.Now,
									  "PAPI",
									  request.Id,
									  userToken.Account, // on enregistre le userToken du compte ayant permis de faire le transfert de ce job. <> de applicationUser (qui n'est utiliser que pour la désérialisation des resources_tail json car ce compte est déjà enregistré en DB)
									  request.Title,
									  request.ContentSize,
									  desiredJobConfiguration,
									  this.Cancellation);

			if (Sioux.IsInfo) Sioux.Info($"Started new job upload for user '{userToken}'{((request.Origin != null) ? $" at '{request.Origin}'" : "")} as {job} from {this.Request.RemoteAddress}");

			// The job key is the token embedded in the status, upload and abort URLs, so anyone
			// holding these URLs can act on the job. The upload URL always starts at offset 0.
			var jobToken = job.Key;

			var maxTransferSize = GetMaxTransferSize(jq);
			return this.Success("jobStart", new JobStartResponse()
			{
				Id = job.JobId,
				Token = jobToken,
				StatusUri = ActionUrl("JobStatus", new
				{
					id = job.JobId,
					token = jobToken,
				}),
				UploadUri = ActionUrl("JobUpload", new
				{
					id = job.JobId,
					token = jobToken,
					offset = 0,
				}),
				AbortUri = ActionUrl("JobAbort", new
				{
					id = job.JobId,
					token = jobToken,
				}),
				MaxTransferSize = maxTransferSize,
			}, protocolVersion);
		}

		private int? GetMaxTransferSize(JobQueue queue)
		{
			if (this.Server.MaxRequestContentLength == 0) return null; // no limit

			// 0 means no limit, on IIS this is the content length limit for the uploaded file
			return (int)this.Server.MaxRequestContentLength;
		}

	}

}
