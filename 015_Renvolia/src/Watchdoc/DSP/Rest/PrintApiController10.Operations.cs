namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.FinishingEdition;
	using Renvolia.Networking;
	using Renvolia.Security.Cryptography;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
	using Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10;
	using Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10.Protocol;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.WES.Models;
	using NodaTime;
	using ServerDescriptor = Renvolia.Watchdoc.Abstractions.PrintApi.V10.ServerDescriptor;

	/// <summary>Contrôleur de l'API d'impression</summary>
	public partial class PrintApiController10 : MvcPerformanceController
	{

		#region Configuration & Discovery...

		[PrintApi("hello", ApiVersion.v10, AllowAnonymousAccess = true)]
		[ApiAction(ApiActionType.Function), ApiHttp(HttpVerb.GET, "/api/print/1.0/hello")]
		internal async Task<DspResult> ApiHello()
		{
			AddCorsHeaders();

			// note: on this function, "Access-Control-Allow-Origin" MUST be "*" or missing !

			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['hello']() called by client at {this.Request.RemoteAddress}");

			if (!TryParseRequest<HelloRequest>("hello", out var req, out var error, out var errorCode, out string? correlationId))
			{
				return error;
			}

			string respOrigin = this.Watchdoc.ServerId;
			string respVersion = this.Watchdoc.ServerVersion;

			string respName = this.Watchdoc.ServerId;
			var respIcon = default(ServerIconDescriptor);
			string? respUrl = null;
			string? respHint = null;

			TimeSpan? respTtl = null;
			string? respDevicePrefix = null;
			var respAuthModes = new List<string>();
			var respAzureDirectories = new List<LoginModeAzureConfiguration>();
			var respOidcDirectories = new List<LoginModeOIDCConfiguration>();
			string? respLdapHint = null;
			var respServers = new List<ServerDescriptor>();
			var respProviders = new Dictionary<string, ProviderDescriptor>();
			var respWebPrint = default(WebPrintOptionsDescriptor);
			var respGeoSites = default(Dictionary<string, GeoSiteDescriptor>);

			var respDirectories = new Dictionary<string, DirectoryDescriptor>();
			var respPushRegistration = default(PushRegistrationDescriptor);

#if DEBUG
			if (Sioux.IsDebug) Sioux.Debug($"Received PrintAPI/hello:\n{req.ToJsonCompact(UserSettingsExtensions.ExcludePassword)}");
#endif

			// Server description

			if (this.Watchdoc.Server != null)
			{
				respName = this.Watchdoc.Server.Name ?? this.Watchdoc.ServerId;
			}
			if (this.Watchdoc.ServerLogo != null)
			{
				respIcon = new ServerIconDescriptor()
				{
					Media = this.Watchdoc.ServerLogo,
					Data = this.Watchdoc.ServerLogoBytes
				};
			}
			respUrl = this.Watchdoc.HttpServer?.GetExternalUrl("/");
			respHint = this.Watchdoc.ServerHint;

			// Providers (SSO)

			// Device Favorites & RBD

			if (req.Origin != null && req.Origin == this.Watchdoc.ServerId)
			{ // an origin request from ourselves? May need to regenerate the key

				if (Sioux.IsWarning) Sioux.Warning($"Received hello from myself?");
				// we may need to regenerate a new key

				if (req.DeviceFavoritesKey != null && req.DeviceFavoritesKey != await this.Watchdoc.UserSettings!.GetFavoritesSecretAsync())
				{ // outdated à régénérer
					await this.Watchdoc.UserSettings.RegenerateFavoritesSecretAsync();
				}
			}

			// encode the device mapping in the favorites keys.

			if (req.DeviceFavoritesKey != null && this.Watchdoc.UserSettings != null)
			{
				respDevicePrefix = await this.Watchdoc.UserSettings.GetFavoritesSecretAsync() ?? "";
				if (respDevicePrefix.Length > 0) respTtl = this.Watchdoc.UserSettings.FavoritesSecretRecyclePeriod;
			}

			// Servers

			// on récupere la liste des serveurs avec leurs géolocalisation, et le bon calcul du nombre de secteurs
			// hypothèse: res.Origin != null ? all servers with same customer
			// sinon, besoin au minimum de res.clientIp
			if (this.Request.Headers.Get("X-DSP-Request-Origin") is { } requestOrigin)
			{ // cas "speciale" où on demande la liste des serveurs de dépots du point de vu du serveur demandé
				respServers = new List<ServerDescriptor>();
				var foundLocation = this.Watchdoc.Certificates.GetMemberLocation(requestOrigin);

				foreach (var server in this.Watchdoc.Certificates.ServersActive)
				{
					if (server.Type == WatchdocServerType.Agent) continue;

					var location = this.Watchdoc.GeoSitesManager.GetGeoSite(server.GeoSite, false);
					if (location == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Server [{server.Id}] doesn't have a location ({server.Location ?? "<null>"})");
						continue;
					}

					int? hops = req.UserGeoSite.ComputePrintingPath(server.GeoSite, location);
					if (hops == null) continue;

					string[] uris = server.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped).Split(';');

					if (uris.Length == 1 && uris[0].StartsWith("dummy", StringComparison.OrdinalIgnoreCase))
					{ // generate an url to ourself

						// On mute le serveur courant si le member n'est pas lu depuis la base "Members.manifest"
						if (server.Id != this.Watchdoc.ServerId) continue;


						var endPoint = this.Watchdoc.HttpServer.EndPoints.First(ep => ep.Secure);
						uris[0] = KTL.FormatUri(Uri.UriSchemeHttps, this.Watchdoc.ServerDns, endPoint.PublicPort);
					}

					var descriptor = new ServerDescriptor()
					{
						Id = server.Id,
						Name = server.Id,
						CustomerId = server.DomainId,
						Tags = server.Tags.ToArray(),
						Services = new()
						{
							["hello"] = [this.ActionUrl("Hello", null)]
						},
						Endpoints = uris.Select(uri => new ServerEndpointDescriptor()
						{
							Name = "Primary",
							Uri = uri,
						}).ToList(),
						ProductVersion = server.Version
					};

					respServers.Add(descriptor);
				}
			}
			else if (req.Origin != null && req.Origin == this.Watchdoc.ServerId)
			{ // I want my list of servers from myself

				if (Sioux.IsWarning) Sioux.Warning($"Received hello from myself?");

				respServers =
				[
					new ServerDescriptor()
					{
						Id = this.Watchdoc.ServerId,
						Name = this.Watchdoc.ServerId,
						CustomerId = this.Watchdoc.Server?.DomainId,
						Tags = [],
						Services = new()
						{
							["hello"] = [this.ActionUrl("Hello", null)]
						},
						Endpoints = this.Watchdoc.HttpServer.EndPoints
							.Select(ep => new ServerEndpointDescriptor()
							{
								Uri = KTL.FormatUri(ep.Secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, this.Watchdoc.ServerDns, ep.PublicPort),
								Name = ep.Secure ? "SecureEndpoint" : "UnsecureEndpoint",
							})
							.ToList(),
						ProductVersion = this.Watchdoc.ServerVersion
					}
				];
			}
			else
			{ // "normal" request

				// list all known Watchdoc servers

				respServers =
				[
					new ServerDescriptor()
					{
						Id = this.Watchdoc.ServerId,
						Name = this.Watchdoc.ServerId,
						CustomerId = this.Watchdoc.Server?.DomainId,
						Tags = [],
						Services = new()
						{
							["hello"] = [this.ActionUrl("Hello", null)]
						},
						Endpoints = this.Watchdoc.HttpServer.EndPoints
							.Select(ep => new ServerEndpointDescriptor()
							{
								Uri = KTL.FormatUri(ep.Secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, this.Watchdoc.ServerDns, ep.PublicPort),
								Name = ep.Secure ? "SecureEndpoint" : "UnsecureEndpoint",
							})
							.ToList(),
						ProductVersion = this.Watchdoc.ServerVersion
					}
				];
			}

			if (this.Watchdoc.Server != null)
			{
				respLdapHint = string.Join(";", this.Watchdoc.Server.AccountingHints.Select(x => x.Key + "=" + string.Join(",", x.Value)));
			}

			// Web stuff

			string? webPrintUri = this.Watchdoc.Settings.GetString("services.webprint.uri");
			if (!string.IsNullOrEmpty(webPrintUri))
			{
				respWebPrint = new WebPrintOptionsDescriptor()
				{
					Uri = webPrintUri,
				};
			}
			respGeoSites = this.Watchdoc.GeoSitesManager.EnumGeoSites().Where(gs => gs.IsRealGeoSite).ToDictionary(
				geoSite => geoSite.Name,
				geoSite => new GeoSiteDescriptor()
				{
					ServerId = geoSite.ServerId,
					Name = geoSite.Name,
					Directions = geoSite.Directions,
					Services = geoSite.Services.ToDictionary(
						v => v.Name,
						v => v.Options
					),
				}
			);

			// Certificates

			var customer = this.Watchdoc.Authentication.CurrentCustomer;
			if (customer != null)
			{
				foreach (var dir in customer.UserDirectories.Values)
				{
					var directory = new DirectoryDescriptor()
					{
						Id = dir.Id,
						Type = dir.Driver switch
						{
							UserDirectory.DriverTypeWindows => "WIN",
							UserDirectory.DriverTypeSqlPUK => "DB",
							UserDirectory.DriverTypeLDAP  => "LDAP",
							UserDirectory.DriverTypeAzureAD => "AZUREAD",
							UserDirectory.DriverTypeOIDCAD => "OIDC",
							_ => throw new InvalidOperationException($"Unsupported Driver {dir.Driver}"),
						},
						Target = dir.Target,
						Domain = dir.AuthenticationDomains,
						Literal = dir.Provider,
						DiscoveryDomains = dir.DiscoveryDomains,
						Rank = dir.Rank,
						HandlebarsTemplate = dir.DefaultLoginTemplate,

						AzureClientId = dir.AzureWindowsClientId,
						AzureTenantId = dir.AzureTenantId,

						OidcDiscoveryUrl = dir.OidcDiscoveryUrl,
						OidcClientId = dir.OidcWinClientId,
						TechnicalAccountLabel = dir.TechnicalAccountLabel,
						TechnicalAccountPassword = dir.TechnicalAccountPassword

					};

					respDirectories.Add(dir.Id, directory);
				}

				bool azureAdded = false;
				bool oidcAdded = false;
				bool loginPassAdded = false;

				foreach (var dir in customer.UserDirectories.Values)
				{
					if (dir.DisabledPrintApi)
						continue;

					switch (dir.AuthorityId)
					{
						case "AZUREADAUTH":
						{
							if (!string.IsNullOrEmpty(dir.AzureWindowsClientId))
							{
								if (!azureAdded)
								{
									respAuthModes.Add("AZURE");
									azureAdded = true;
								}

								respAzureDirectories.Add(new LoginModeAzureConfiguration()
								{
									Identifier = dir.Id,
									Label      = dir.AzureWindowsClientLabel,
									TenantId   = dir.AzureTenantId,
									ClientId   = dir.AzureWindowsClientId
								});
							}
							break;
						}
						case "OIDCADAUTH":
						{
							if (!oidcAdded)
							{
								respAuthModes.Add("OIDC");
								oidcAdded = true;
							}

							respOidcDirectories.Add(new LoginModeOIDCConfiguration()
							{
								Identifier           = dir.Id,
								Label                = dir.OidcWinClientLabel,
								DiscoveryUrl         = dir.OidcDiscoveryUrl,
								RedirectUrl          = dir.OidcWinClientRedirectUrl,
								ClientId             = dir.OidcWinClientId,
								AdditionalAuthParams = dir.OidcWinClientAdditionalParams
							});

							break;
						}
						case "SQLPUKAUTH":
						{
							break;
						}
						default:
						{
							//login/pass
							if (!loginPassAdded)
							{
								respAuthModes.Add("PASSWORD");
								loginPassAdded = true;
							}
							break;
						}
					}
				}
			}

			// Provide a token if the client is already authenticated
			TokenResponseDescriptor? createSession = null;

			var token = this.Token;
			if (token.HasValue)
			{
				createSession = new TokenResponseDescriptor()
				{
					Token = new RefreshToken(token.Value.ToString()!).Sign(this.Watchdoc.Settings.GetSymmetricKey()),
					Account = token.Value.Account,
					Domain = token.Value.Domain,
					DisplayName = token.Value.DisplayName,
					EMail = token.Value.EMail,
					TokenExpiration = token.Value.Expires,
					Origin = this.Watchdoc.ServerId
				};
				if (createSession.EMail != null)
				{
					createSession.EMailMd5 = this.Watchdoc.AuthBridge.GenerateGravatarId(createSession.EMail);
				}
			}

			// Push Messaging stuff

			if (!string.IsNullOrEmpty(req.PushRegistration?.Provider))
			{
				var service = this.Watchdoc.Settings.GetObject($"pushRegistration.{req.PushRegistration!.Provider}");
				if (service != null && !string.IsNullOrWhiteSpace(service.Key)) // is a provider enabled?
				{
					switch (service.Key)
					{

						case "PubNub":
						{ // Access to PubNub requires that we register every devices using a public key

							respHint = $"PubNub-{this.Watchdoc.Settings.GetString("pushRegistration.PubNub.Device")}";

							if (req.PushRegistration?.DeviceToken is { Length: not 0 } && req.PushRegistration?.ClientToken is { Length: not 0 })
							{
								string deviceId = req.PushRegistration!.DeviceToken;
								string clientToken = req.PushRegistration!.ClientToken;

								respPushRegistration ??= new PushRegistrationDescriptor();
								respPushRegistration.Success = await this.Watchdoc.PubNub.RegisterDeviceWithPublishKeyAsync(deviceId, clientToken, consolidate: true, ct: this.Cancellation);
							}

							respProviders["PubNub"] = new PubNubProviderDescriptor
							{
								Provider = "PubNub",
								IsPartnerPubNub = true,

								PublishKey = this.Watchdoc.Settings.GetString("pushRegistration.PubNub.PublishKey"),
								SubscribeKey = this.Watchdoc.Settings.GetString("pushRegistration.PubNub.SubscribeKey"),

								Namespace = this.Watchdoc.Settings.GetString("pushRegistration.PubNub.Namespace"),
								AnnouncementsChannel = this.Watchdoc.Settings.GetString("pushRegistration.PubNub.AnnouncementsChannel"),
							};

							break;
						}
					}
				}
			}

			// make the response

			return this.Success(
				nameof(ApiHello),
				new HelloResponse()
				{
					Etag = Guid.NewGuid().ToString(),
					Updated = this.Clock.GetCurrentInstant(),
					TimeToLive = default,
					Origin = respOrigin,
					Version = respVersion,

					Name = respName,
					Icon = respIcon,
					Url = respUrl,
					Hint = respHint,

					AuthModes = respAuthModes,
					AzureDirectories = respAzureDirectories,
					OidcDirectories = respOidcDirectories,
					LdapHint = respLdapHint,

					Directories = respDirectories,

					DevicePrefix = respDevicePrefix,

					Providers = respProviders,
					Servers = respServers,

					WebPrint = respWebPrint,
					GeoSites = respGeoSites,

					Session = createSession,

					PushRegistration = respPushRegistration,

					Ntlm = new()
				},
				correlationId
			);
		}

		[PrintApi("deviceFavorites", ApiVersion.v10)]
		[ApiAction(ApiActionType.Function), ApiHttp(HttpVerb.GET, "/api/print/1.0/deviceFavorites")]
		internal async Task<DspResult> ApiDeviceFavorites()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['deviceFavorites']() called by client at {this.Request.RemoteAddress}");

			if (!TryParseRequest<DeviceFavoritesRequest>("deviceFavorites", out var req, out var error, out var errorCode, out string? correlationId))
			{
				return error;
			}

			if (this.Watchdoc.UserSettings == null)
			{
				return MakeError(correlationId, "unsupported", "User Settings feature is disabled on this server");
			}

			var now = this.Clock.GetCurrentInstant();

			if (!TryVerifyUserRefreshToken(req.Token, now, out _, out var token, out var authError, out var unauthorizedCode))
			{
				return authError;
			}

			if (string.IsNullOrWhiteSpace(req.Operation))
			{
				return MissingParameter("deviceFavorites.operation");
			}

			bool? result;
			switch (req.Operation)
			{
				case "add":
				{
					if (req.Devices == null)
					{
						return MissingParameter("deviceFavorites.devices");
					}

					if (Sioux.IsInfo) Sioux.Info($"Adding queue(s) {string.Join(", ", req.Devices)} to the favorite devices for account '{token.Account}' ({token.EMail ?? "<no-email>"})");

					// if some of the devices fails, then we won't return an error directly, but we should return the something with false ?
					result = false;
					foreach (var deviceId in req.Devices)
					{
						if (string.IsNullOrWhiteSpace(deviceId)) return InvalidParameter("deviceFavorites.devices", "Id cannot be null or empty");
						bool r = await this.Watchdoc.UserSettings.AddToFavoriteQueueAsync(token.Domain, token.Name, deviceId, this.Cancellation);
						result = r; // override even if result was true
					}
					break;
				}
				case "remove":
				{
					if (req.Devices == null)
					{
						return MissingParameter("deviceFavorites.devices");
					}
					
					if (Sioux.IsInfo) Sioux.Info($"Removing queue(s) {string.Join(", ", req.Devices)} to the favorite devices for account '{token.Account}' ({token.EMail ?? "<no-email>"})");

					// if some of the devices fail, then we won't return an error directly, but we should return the something ?
					result = false;
					foreach (var deviceId in req.Devices)
					{
						if(string.IsNullOrWhiteSpace(deviceId)) return InvalidParameter("deviceFavorites.devices", "Id cannot be null or empty");
						bool r = await this.Watchdoc.UserSettings.RemoveFromFavoriteQueueAsync(token.Domain, token.Name, deviceId, this.Cancellation);
						if(r == true) result = r;
					}
					break;
				}
				case "query":
				{ // do nothing, but return the original list.
					result = null;
					break;
				}
				case "use":
				{
					if (req.Devices == null)
					{
						return MissingParameter("deviceFavorites.devices");
					}
					
					if (Sioux.IsInfo) Sioux.Info($"Record usage of queue(s) {string.Join(", ", req.Devices)} for account '{token.Account}' ({token.EMail ?? "<no-email>"})" + (req.Origin != null ? $" from origin '{req.Origin}'" : ""));

					result = false;
					foreach (var deviceId in req.Devices)
					{
						if(string.IsNullOrWhiteSpace(deviceId)) return InvalidParameter("deviceFavorites.devices", "Id cannot be null or empty");
						await this.Watchdoc.UserSettings.RegisterQueueUsage(token, new UserSettingsManager.UsageRecord()
						{
							Date = now,
							QueueId = deviceId,
							Delta = 1,
							Origin = req.Origin,
							Application = null
						}, this.Cancellation);
						result = true;
					}
					break;
				}
				default:
				{
					if(Sioux.IsError)    Sioux.Error($"Invalid operation type '{req.Operation}' requested from {this.Request.RemoteAddress} for account '{token.Account}' ({token.EMail ?? "<no-email>"})");
					return InvalidParameter("deviceFavorites.operation", "Unsupported operation type.");
				}
			}

			var queues = await this.Watchdoc.UserSettings.GetFavoriteQueuesAsync(token, this.Cancellation);

			var etag = Guid.NewGuid().ToString(); // force no caching

			return this.Success("deviceFavorites", new DeviceFavoritesResponse()
			{
				Etag = etag,
				Updated = now,
				TimeToLive = default,
				Origin = this.Watchdoc.ServerId,
				Devices = queues,
				Changed = result,
			}, correlationId);
		}

		#endregion

		#region Jobs...

		/// <summary>Retourne la liste de travaux d'une file spécifiée</summary>
		/// <returns>valeur de retour</returns>
		[PrintApi("jobList", ApiVersion.v10)]
		[ApiAction(ApiActionType.Function), ApiHttp(HttpVerb.GET, "/api/print/1.0/jobs/queue/{id}")]
		[DocRequestSample("request=&tkn=XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX", Description = "Return the list of jobs of a specified queue id")]
		internal async Task<DspResult> ApiJobList(
			[DocParameter("The name of the queue, or the queue id")]
			string id
		)
		{
			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['jobList']('{id}') called by {this.Request.RemoteAddress}");

			if (!TryParseRequest<JobsListRequest>("jobList", out var req, out var error, out var errorCode, out string? correlationId))
			{
				return error;
			}

			if(string.IsNullOrWhiteSpace(id)) return InvalidParameter("jobList.id", "Queue Id or Name cannot be null or empty");

			if (!TryVerifyUserRefreshToken(req.Token, this.Clock.GetCurrentInstant(), out _, out _, out var authError, out var unauthorizedCode))
			{
				return authError;
			}

			Guid queueId;

			//try to find queue from id or name
			var queue = !Guid.TryParse(id, out queueId) //is guid?
				? this.Watchdoc.SpoolQueueEx.FindByName(id)
				: this.Watchdoc.SpoolQueueEx.FindById(queueId);

			if (queue == null)
			{
				if(Sioux.IsWarning) Sioux.Warning("PrintAPI['jobList']: device " + id + " is unknown");
				return MakeError(correlationId, "ERR_NOTFOUND", $"This device {id} is unknown for this server", statusCode: HttpStatusCode.NotFound);
			}

			var trimmedJobs = queue.GetJobListSorted(true,true,true, true)
				.Where(x=> x.IsPrinting || x.IsPaused || x.IsHeld || x.IsQueued || x.IsReserved)
				.TakeLast(99);

			var queueGroup = this.Watchdoc.SpoolQueueEx.FindQueueGroupByCode(queue.QueueCode);

			return this.Success(nameof(ApiJobList), new JobsListResponse()
			{
				Etag = Guid.NewGuid().ToString(),
				Updated = this.Clock.GetCurrentInstant(),
				TimeToLive = default,
				Origin = this.Watchdoc.ServerId,
				Queue = new WesQueueDescriptor()
				{
					Alias = queue.Name,
					Infos = queue.GetIppOptions() ?? new WesQueueInfoExtend(),
					Description = queue.Comments,
					ESpoolQueueId = queue.QueueGuid.ToString(),
					Name = queue.Name,
					Priority = queue.UserPriority,
					QueueGroupId = queue.QueueCode,
					LanguageLevel = queue.PortLanguageLvl,
					PrinterBrand = queue.PrinterBrand,
					PrinterModel = queue.PrinterModel,
					OutputFormat = queue.OutputFormat.ToString(),
					QueueInfoEx = MakeWesQueueInfoEx(queue),
				},
				QueueGroup = queueGroup == null
					? null
					: this.ComputeQueueGroupDescriptor(queueGroup, minimal: false),
				Jobs = trimmedJobs.Select((j) =>
				{
					var jobFeatures = j.ComputeJobFeatures(queue);

					var ticket = j.SpoolTransformationTicket ?? new JobFinishingOptions();

					bool? colorMode = ticket.ColorMode != TargetColorMode.AsIs ? true : null;
					if (colorMode != true && j.JobConfiguration.Mono is true && jobFeatures.CanForceMono) colorMode = true;

					bool? isDuplex = ticket.DuplexMode == DuplexMode.ForceDuplex ? true : ticket.DuplexMode == DuplexMode.ForceSimplex ? false : (bool?) null;
					if (isDuplex != true && j.JobConfiguration.PlexingMode is PlexingMode.DuplexLongEdge or PlexingMode.DuplexShortEdge && jobFeatures.CanChangeDuplexMode) isDuplex = true;

					int? numCopies = ticket.CopiesMode.Mode == NbCopiesMode.AsIs ? null : ticket.CopiesMode.NbCopies;
					if (numCopies == null && j.JobConfiguration.NbCopies != null && jobFeatures.CanChangeCopies) numCopies = j.JobConfiguration.NbCopies;

					return new JobDescriptor()
					{
						Id = j.GlobalId,
						Type = j.Type,
						State = j.State.ToString(),
						Source = j.QueueId,
						Title = j.Title,
						TotalPages = j.LogicalPages,
						//ISSUE: the InSheets property is buggy because the "CountSheets" option is not always reported... So we just assume that Sheets = Pages/2 (rounded up)
						TotalSheets = isDuplex == true ? (int) Math.Ceiling(j.LogicalPages / 2m) : j.InSheets,
						Copies = numCopies ?? (!jobFeatures.CanChangeCopies ? j.Copies : j.JobConfiguration.NbCopies) ?? j.Copies,
						ColorMode = !(jobFeatures.CanForceMono && j.JobConfiguration.Mono is true) && j.GetIsColor(queue) ? "COLOR" : "MONOCHROME",
						DuplexMode = (j.JobConfiguration.PlexingMode is {} plexingMode && jobFeatures.CanChangeDuplexMode)
							? (plexingMode is PlexingMode.DuplexLongEdge or PlexingMode.DuplexShortEdge) ? "DUPLEX" : "SIMPLEX"
							: j.GetIsDuplex(queue) ? "DUPLEX" : "SIMPLEX",
						DelaySec = (int) Math.Round((DateTime.Now - j.Date).TotalSeconds)
					};
				}).ToList()
			}, correlationId);

		}

		[PrintApi("jobRelease", ApiVersion.v10)]
		[ApiAction(ApiActionType.Function), ApiHttp(HttpVerb.PUT, "/api/print/1.0/jobs")]
		internal async Task<DspResult> ApiJobRelease()
		{
			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['jobRelease']() called by {this.Request.RemoteAddress}");

			if (!TryParseRequest<JobsReleaseRequest>("jobs", out var request, out var error, out var errorCode, out string? correlationId))
			{
				return error;
			}

			CheckPayload();

			if (!TryVerifyUserRefreshToken(request.Token, this.Clock.GetCurrentInstant(), out var _, out var token, out var refreshError, out var refreshCode))
			{
				return refreshError;
			}

			bool useZip = request.Format switch
			{
				"json" => false,
				"zip" => true,
				_ => throw new HttpBadRequestException($"Invalid format '{request.Format}'")
			};

			List<JobsReleaseRequest.JobsReleaseItem> jobItems;

			if (!useZip)
			{
				if (request.JobsJson == null)
				{ // jobs missing from req
					return MissingParameter("jobs.jobs");
				}
				jobItems = request.JobsJson;
			}
			else
			{
				//note: Http.Request.GetFile() return the FORM file
				if (Http?.WebRequest.HasFile ?? false)
				{ // get from Request Body (Files)
					IDspFormFile? file = Http.WebRequest.GetFiles()?[0];
					if (file == null)
					{ // jobs missing from body (request.Files)
						return MissingParameter("jobs.jobs", "jobs missing in body of request");
					}

					RestApi.CheckFileUpload(file!);

					using var readstream = await file.OpenReadAsync();

					using var zipstream = new System.IO.Compression.GZipStream(readstream, System.IO.Compression.CompressionMode.Decompress);
					using var stream = new MimeBase64Stream(zipstream);

					var wj = new WatchdocSuiteJob();

					await wj.ReadStreamAsync(stream, this.Watchdoc);

					// les méthodes de jobs attendent un nom propre et unique comme idenfiant
					jobItems = wj.Job.AllJobs.Select((x,i) => new JobsReleaseRequest.JobsReleaseItem
					{
						Id = x.Value.Parameters.GlobalJobId ?? $"arrayId{i}", // NOTE: use a temporary id for now...
						Document = x.Value.DocFiles.FirstOrDefault().Value,
						JobOptions = wj.GenerateJobAttributes(x.Value, true).ToDictionary(x=>x.Name, x=>x.Value.ToCommaString()),
					}).ToList();
				}
				else
				{ // get from Router (PHP)
					throw new NotSupportedException("Cannot get the file from PHP Router");
				}
			}

			var wesRoutingOverrides = await this.Watchdoc.Http.AuthContext.Api.RoutingOverride.FindById<WesRoutingOverrides>($"victor/{token.UserId}", token.Domain);
			var clientDeviceMapping = wesRoutingOverrides?.clientDeviceMapping ?? new Dictionary<string, string>() { { "*", "1p" } }; //note: default to once protection when no protection rule defined

			// NOTE: until now, we used to create the properties on the jobs for "client_context"
			// however this required having the parse the JobOptions and understand which key was an actual "job context" property
			// unlike the old dsp which only used 2 keys for context properties: metaUser & metaUserCode
			// => we assume NO custom properties for jobs (client context/meta) (yet)
			var jobsContext = new JobsContextDescriptor() { properties = [] };

			var jobs = jobItems
				.Select(ji => (globalJobId: NewGlobalIdIfEmpty(ji.Id), jobOptions: ParseTicket(request.Format, ji.JobOptions, clientDeviceMapping, this.Cancellation)))
				.ToDictionary(x => x.globalJobId, x => x.jobOptions)!;

			var result = await this.Watchdoc.WinSpoolEx.ReleaseJobs(jobsContext, jobs, sendingSocketKey: correlationId, this.Cancellation);
			int nbJobsReleased = result.Item1;
			int maxJobs = result.Item2;
			if (nbJobsReleased < 0)
			{
				return MakeError(correlationId, "ERR_ACTION", result.Item3 ?? "Release jobs failed");
			}

			var now = this.Clock.GetCurrentInstant();

			var etag = result.Item4;

			return this.Success(nameof(ApiJobRelease), new JobsReleaseResponse()
			{
				Etag = etag,
				Updated = now,
				TimeToLive = default(TimeSpan?),
				Origin = this.Watchdoc.ServerId,
			}, correlationId);
		}

		[PrintApi("jobHold", ApiVersion.v10)]
		[ApiAction(ApiActionType.Function), ApiHttp(HttpVerb.PUT, "/api/print/1.0/jobs/hold")]
		internal async Task<DspResult> ApiJobHold()
		{
			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['jobHold']() called by client at {this.Request.RemoteAddress}");

			if (!TryParseRequest<JobsHoldRequest>("jobs", out var req, out var error, out var errorCode, out string? correlationId))
			{
				return error;
			}

			CheckPayload();

			var now = this.Clock.GetCurrentInstant();

			if (!TryVerifyUserRefreshToken(req.Token, now, out _, out var token, out var refreshError, out var refreshCode))
			{
				return refreshError;
			}

			if (req.Extensions?.Count > 0)
			{
				foreach (var ext in req.Extensions)
				{
					var extReq = ext.As<JobsHoldRequest>();
					if (extReq == null) continue;

					if (Sioux.IsDebug) Sioux.Debug($"Received jobsHold extension: {extReq.ToJsonCompact(UserSettingsExtensions.ExcludePassword)}");
				}
			}

			(int, int) result;
			if (req.Jobs != null)
			{
				result = await this.Watchdoc.WinSpoolEx.PreholdJobs(req.Jobs.Select(x => new KeyValuePair<string, JobReservationOptions?>(x, null)).ToDictionary(StringComparer.OrdinalIgnoreCase), exclude: null, sendingSocketKey: correlationId, Cancellation);
			}
			else
			{
				if (!TryParsePaginationParams(out var listParams, out var listError, out var listErrorCode))
				{
					return listError;
				}

				result = await this.Watchdoc.WinSpoolEx.PreholdJobByFilter(listParams, sendingSocketKey: correlationId, this.Cancellation);
			}

			return this.Success(nameof(JobsHoldResponse), new JobsHoldResponse()
			{
				Etag = Guid.NewGuid().ToString(),
				Updated = now,
				TimeToLive = default,
				Origin = this.Watchdoc.ServerId,
				Held = result.Item1,
				Failed = result.Item2
			}, correlationId);
		}

		[PrintApi("jobDelete", ApiVersion.v10)]
		[ApiAction(ApiActionType.Function), ApiHttp(HttpVerb.PUT, "/api/print/1.0/jobs")]
		internal async Task<DspResult> ApiJobDelete()
		{
			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['jobDelete']() called by client at {this.Request.RemoteAddress}");

			if (!TryParseRequest<JobsDeleteRequest>("jobDelete", out var req, out var error, out var errorCode, out string? correlationId))
			{
				return error;
			}

			CheckPayload();

			var now = this.Clock.GetCurrentInstant();

			if (!TryVerifyUserRefreshToken(req.Token, now, out _, out var token, out var tokenError, out var tokenCode))
			{
				return tokenError;
			}

			if (req.Extensions?.Count > 0)
			{
				foreach (var ext in req.Extensions)
				{
					var extReq = ext.As<JobsDeleteRequest>();
					if (extReq == null) continue;

					if (Sioux.IsDebug) Sioux.Debug($"Received JobsDelete extension: {extReq.ToJsonCompact(UserSettingsExtensions.ExcludePassword)}");
				}
			}

			JobExecutionResult result;
			if (req.Ids != null)
			{
				result = await this.Watchdoc.WinSpoolEx.DeleteJobs(req.Ids, null, correlationId);
			}
			else
			{
				if (!TryParsePaginationParams(out var listParams, out var listError, out var listErrorCode))
				{
					return listError;
				}

				result = await this.Watchdoc.WinSpoolEx.DeleteJobByFilter(listParams, correlationId);
			}

			return this.Success(nameof(JobsDeleteResponse), new JobsDeleteResponse()
			{
				Etag = Guid.NewGuid().ToString(),
				Updated = now,
				TimeToLive = default,
				Origin = this.Watchdoc.ServerId,
				Handled = result.Handled,
				Failed = result.Failed,
				Deleted = result.Deleted,
			}, correlationId);
		}

		#endregion

	}

}
