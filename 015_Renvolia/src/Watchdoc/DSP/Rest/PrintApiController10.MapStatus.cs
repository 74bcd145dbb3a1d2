/*
 * Handles two REST POST endpoints on the print API controller. The map endpoint parses the
 * request, verifies the user's refresh token and builds a MapQuery from the platform, format,
 * locations, field selections and tag filter. It can then list visible devices, build a ranking
 * from stored user settings, and describe either this server or every reachable domain member,
 * trimming server fields to what was asked. The status endpoint returns server identity, uptime
 * and clock, plus a fresh access token once the current ticket nears expiry. MakeMemberDescriptor
 * supplies the map's server entries when this node is a domain member.
 */
namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Collections.Caching;
	using Renvolia.Crypto;
	using Renvolia.Crypto.AuthTickets;
	using Renvolia.Diagnostics;
	using Renvolia.Integration;
	using Renvolia.Runtime;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Web.Client;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Soap;
	using NodaTime;
	using Renvolia.Serialization;
	using Renvolia.Web.Mvc;
	using System.Diagnostics;
	using System.Linq;
	using System.Net;
	using System.Runtime.InteropServices;
	using System.Runtime.Serialization.Json;
	using System.Web;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Security.Certificates;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.Tags.Expressions;
	using SecurityProtocolType = System.Net.SecurityProtocolType;

	using Renvolia.Watchdoc.Tags;
	using Renvolia.Watchdoc.Statistics;
	using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
	using ServerDescriptor = Renvolia.Watchdoc.Abstractions.PrintApi.V10.ServerDescriptor;

	/// <summary>The API controller provides REST operations to query informations about the available printers, ongoing jobs, and queue rankings.</summary>
	public partial class PrintApiController10 : MvcPerformanceController
	{

		/// <summary>
		/// Each failure returns a DspResult rather than throwing. Checks run in a fixed order
		/// (parse, token, platform, format, user location, client location, site eligibility), so
		/// the first bad value decides the error returned.
		/// </summary>
		[Route("map"), HttpPost, DSPWeb(DSPWebMode.Rest)]
		public async Task<DspResult> GetMap10()
		{
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['map'] called by client at {this.Request.RemoteAddress}");

			DspResult failure;
			// The correlationId obtained here is passed to every MakeError call and to the final
			// Success, so all replies to one request carry it.
			if (!this.TryParseRequest<MapRequest>("map", out var req, out failure, out _, out var correlationId))
			{
				return failure;
			}

			// A single instant serves token verification, the ranking timeslot and the response's
			// Updated field, so all three agree.
			var now = this.Clock.GetCurrentInstant();

			// The ticket supplies the device id for the query; the token supplies the account used
			// for device listing, settings lookup and logging.
			if (!this.TryVerifyUserRefreshToken(req.Token, now, out var ticket, out var token, out failure, out _))
			{ // Unauthorized!
				return failure;
			}

			var query = new MapQuery(this.Watchdoc)
			{
				DeviceId = ticket.DeviceId,
				Token = token,
				Channel = req.Channel
			};

			// Platform and format use IsNullOrEmpty, so a whitespace-only value passes here, while
			// the location checks below use IsNullOrWhiteSpace.
			if (string.IsNullOrEmpty(req.Platform))
			{
				return MissingParameter("map.platform");
			}
			query.Platform = req.Platform;

			if (string.IsNullOrEmpty(req.Format))
			{
				return MissingParameter("map.format");
			}
			query.ExpectedFormat = req.Format;

			if (string.IsNullOrWhiteSpace(req.UserLocation))
			{
				return MissingParameter("map.userLocation");
			}

			// An unknown user location gives a 400 invalid_location error whose details name
			// userLocation with reason not_found.
			var userSite = this.Watchdoc.GeoSitesManager.GetGeoSite(req.UserLocation, false);
			if (userSite == null)
			{
				return this.MakeError(correlationId, code: "invalid_location", reason: $"The specified location does not exist.", details: new JsonObject
				{
					["userLocation"] = req.UserLocation,
					["reason"] = "not_found"
				}, statusCode: HttpStatusCode.BadRequest);
			}
			query.UserGeoSite = userSite;
			// This wide default is narrowed later when maintenance mode is CITRIX.
			query.GeoSiteMode = GeoSiteFilterMode.SelfAndAncestorsAndDescendants;

			// A blank client location falls back to the user location. When the two strings are
			// equal, the already resolved site is reused instead of doing a second lookup. For
			// example, ClientLocation blank and UserLocation "A" gives where = "A", and
			// ClientGeoSite becomes UserGeoSite.
			var where = req.ClientLocation;
			if (String.IsNullOrWhiteSpace(where))
			{
				where = req.UserLocation;
			}
			if (where == req.UserLocation)
			{
				query.ClientGeoSite = query.UserGeoSite;
			}
			else
			{
				query.ClientGeoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(where, false);
				if (query.ClientGeoSite == null)
				{
					return this.MakeError(correlationId, code: "invalid_location", reason: $"The specified location does not exist.", details: new JsonObject
					{
						["clientLocation"] = where,
						["reason"] = "not_found"
					}, statusCode: HttpStatusCode.BadRequest);
				}
			}

			ServerFields serverFields;
			// A null list or exactly ["*"] selects all fields, and an empty list selects none.
			// Otherwise only the exact strings "metadata" and "endpoints" count. For example,
			// ["*","metadata"] yields Metadata only, and ["endpoints","x"] yields Endpoints only.
			if (req.ServerFields == null || (req.ServerFields.Length == 1 && req.ServerFields[0] == "*"))
			{
				serverFields = ServerFields.All;
			}
			else if (req.ServerFields.Length == 0)
			{
				serverFields = ServerFields.None;
			}
			else
			{
				serverFields = ServerFields.None
					| (req.ServerFields.Contains("metadata") ? ServerFields.Metadata : 0)
					| (req.ServerFields.Contains("endpoints") ? ServerFields.Endpoints : 0);
			}

			// The resulting query.Fields decides below both whether devices are listed and whether
			// a ranking is built.
			query.Fields = DecodeDeviceFields(req.DeviceFields, DeviceFields.Metadata | DeviceFields.Ranking | DeviceFields.Redirections | DeviceFields.Servers);

			// The culture is chosen from the request's Accept-Language header together with the
			// culture named in the body.
			query.Culture = this.FindBestCulture(this.Request.AcceptLanguage, req.Culture);

			if (!string.IsNullOrWhiteSpace(req.Filter))
			{
				query.Tags = TagExpression.Parse(req.Filter.Trim());
			}
			var mode = req.MaintenanceMode;
			// The match is exact and case-sensitive. CITRIX mode skips the AllowDevices and
			// device-count checks, limits the search to the site and its ancestors, and excludes
			// physical queues.
			if (mode == "CITRIX")
			{ // special mode: only show local queues ...
				query.GeoSiteMode = GeoSiteFilterMode.SelfAndAncestorsOnly;
				query.ExcludePhysical = true;
			}
			else
			{
				if (!query.UserGeoSite.AllowDevices)
				{
					Sioux.Warning(
						$"Cannot generate map for geosite '{query.UserGeoSite.Id}' ({query.UserGeoSite.Name}) for account '{token.Account}' because this node does not allow physical queues!");

					return this.MakeError(correlationId, code: "invalid_location",
						reason: $"The specified location cannot be selected by a user.",
						details: new JsonObject
						{
							["location"] = query.UserGeoSite.Id,
							["reason"] = "invalid_type",
						},
						statusCode: HttpStatusCode.BadRequest);
				}

				// validate the number of queues available for this geosite

				int count = query.UserGeoSite.GetDeviceCount(true);
				// Only a count strictly above the limit is rejected; a count equal to
				// MAX_DEVICES_PER_GEOSITE is accepted.
				if (count > MAX_DEVICES_PER_GEOSITE)
				{
					Sioux.Warning($"Cannot generate map for geosite '{query.UserGeoSite.Id}' ({query.UserGeoSite.Name}) for account '{token.Account}' because this node has {count:N0} devices which exceeds the maximum allowed of {MAX_DEVICES_PER_GEOSITE:N0} devices!");
					return this.MakeError(correlationId, code: "invalid_location",
						reason: $"The specified location cannot be selected by a user.",
						details: new JsonObject
						{
							["location"] = query.UserGeoSite.Id,
							["reason"] = "too_many_devices",
						},
						statusCode: HttpStatusCode.BadRequest);
				}
			}

			Sioux.Verbose($"Generating device map for account '{token.Account}' ({token.EMail ?? "<no-email>"}): platform={query.Platform}, format={query.ExpectedFormat}, geosite={query.UserGeoSite.Id} ({query.GeoSiteMode}), serverFields={serverFields}, deviceFields={query.Fields}, tags={query.Tags?.ToString() ?? "<none>"}");

			List<DeviceEntry> devices;

			// With no device fields requested, devices stays null. The response then has no device
			// list, and no ranking is built because the Ranking flag is absent too.
			if (query.Fields != 0)
			{
				devices = await query.ListVisibleDevicesAndDrivers(token, this.Cancellation);
			}
			else
			{
				devices = null;
			}
			
			RankingInfo ranking = null;

			// The ranking is built only when requested and when user settings exist; otherwise the
			// response's Ranking is null.
			if (query.Fields.HasFlag(DeviceFields.Ranking) && this.Watchdoc.UserSettings != null)
			{
				// lock down the timestamp
				int ts = this.Watchdoc.UserSettings.GetUsageTimeslotKey(now);

				ranking = new RankingInfo
				{
					Favorites = new List<string>(),
					Devices = new List<DeviceRecordInfo>(),
					Applications = new List<ApplicationRecordInfo>(),
				};

				// Settings are read only if there are devices to mark as favorites or an origin
				// whose app usage is wanted. Otherwise the ranking is returned with its three
				// lists empty.
				if (devices != null || !String.IsNullOrWhiteSpace(req.Origin))
				{ // add all of this user's favorite queues
					try
					{
						// Any non-fatal exception from here on is only logged. The ranking keeps
						// whatever entries were added before the failure.
						var (userPreferences, favoriteDeviceIds) = await this.Watchdoc.UserSettings.GetQueueUsagesAndFavorite(token, this.Cancellation);

						// add the list of favorite applications
						if (!string.IsNullOrWhiteSpace(req.Origin))
						{
							if (userPreferences != null)
							{
								if (userPreferences.TryGetObject("Origins", out var origins))
								{
									// Queue records come from every origin, not just the requested
									// one. Non-object values are skipped, and each record's Usage
									// array is ordered hourly, daily, weekly.
									foreach (var kvOriginApp in origins)
									{
										var appKey = kvOriginApp.Key;
										if (!(kvOriginApp.Value is JsonObject origin)) continue;
										if (origin.TryGetObject("Queues", out var qs))
										{
											foreach (var kvQueueState in qs)
											{
												var queueKey = kvQueueState.Key;
												if (!(kvQueueState.Value is JsonObject queue)) continue;
												var lastUsed = queue.Get<Instant?>("LastUsed");
												this.Watchdoc.UserSettings.ComputeUsageCounters(queue, ts, out long hourly, out long daily, out long weekly);
												ranking.Devices.Add(new DeviceRecordInfo()
												{
													Origin = appKey,
													Device = queueKey,
													LastUsed = lastUsed,
													Usage = new[]
													{
														hourly,
														daily,
														weekly
													}
												});
											}
										}

										// last used queue for this app
										if (appKey == req.Origin)
										{
											// Only the origin whose key equals req.Origin
											// contributes application entries, each holding that
											// app's last used queue and time.
											if (origin.TryGetObject("Apps", out var apps))
											{
												foreach (var appUsage in apps)
												{
													var app = appUsage.Key;
													if (!(appUsage.Value is JsonObject usage)) continue;
													var lastUsed = usage.Get<Instant?>("LastUsed");
													string lastQueue = usage.Get<string>("LastQueue");
													ranking.Applications.Add(new ApplicationRecordInfo()
													{
														Application = app,
														Device = lastQueue,
														LastUsed = lastUsed
													});
												}
											}
										}
									}
								}
							}
						}

						// if there are devices, identity which ones are favorite ids 
						if (devices != null)
						{
							// Favorites are reported only for devices in the visible list, in that
							// list's order, compared ordinally. Entries without a Device are
							// skipped, so a favorite not visible to this query is left out.
							var favoriteDevices = new HashSet<string>(favoriteDeviceIds, StringComparer.Ordinal);
							foreach (var dev in devices)
							{
								if (dev.Device == null) continue;
								if (favoriteDevices.Contains(dev.Device.Id))
								{
									ranking.Favorites.Add(dev.Device.Id);
								}
							}
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// The warning names the token and client address, and the map is still
						// returned.
						if (Sioux.IsWarning) Sioux.Warning($"Failed to query favorite queues for {token} from {this.Request.RemoteAddress}: [{e.GetType()}] {e.Message}");
					}
				}
			}


			#region Servers...

			var servers = new List<ServerDescriptor>();

			var server = this.Watchdoc.Server;
			if (!(server is MemberServer member))
			{
				var s = new ServerDescriptor
				{
					Id = this.Watchdoc.ServerId,
					Name = this.Watchdoc.Server.Name,
					CustomerId = this.Watchdoc.ServerId,
					Services = new Dictionary<string, string[]>
					{
						["hello"] = new[] { this.ActionUrl(nameof(Hello), default) }
					},
					Endpoints = this.Server.EndPoints.Select(ep => new ServerEndpointDescriptor(
							$"{(ep.Secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp)}://{ep.Address}:{ep.PublicPort}" // default
						)
					).ToList(),
					ProductVersion = this.Watchdoc.ServerVersion,
				};

				servers.Add(s);
			}
			else
			{
				// A member server lists every domain member through MakeMemberDescriptor; members
				// without a Uri come back null and are dropped.
				servers.AddRange(
					member.DomainController.Members
						.Select(m => MakeMemberDescriptor(m))
						.Where(s => s != null)
				);
			}

			// Fields are trimmed after the descriptors are built. Id, CustomerId, Services and
			// Tags are always kept; Endpoints, Name and ProductVersion are nulled unless their
			// flag was requested.
			foreach (var sd in servers)
			{
				if ((serverFields & ServerFields.Endpoints) == 0)
				{
					sd.Endpoints = null;
				}
				if ((serverFields & ServerFields.Metadata) == 0)
				{
					sd.Name = null;
					sd.ProductVersion = null;
				}
			}

			#endregion

			// A new random GUID serves as both the Etag and the log identifier, so the Etag
			// differs on every call even when the content is unchanged.
			var correlation = Guid.NewGuid().ToString();
			Sioux.Info($"Generated device map '{correlation}' for account '{token.Account}' ({token.EMail ?? "<no-email>"}): {servers.Count} server(s){(devices != null ? $", {devices.Count} device(s)" : "")}, platform={query.Platform}, format={query.ExpectedFormat}, geosite={query.UserGeoSite.Id} ({query.GeoSiteMode}), serverFields={serverFields}, deviceFields={query.Fields}, tags={query.Tags?.ToString() ?? "<none>"}");

			return this.Success("map", new MapResponse
			{
				Etag = correlation,
				Updated = now,
				TimeToLive = null,
				Origin = this.Watchdoc.ServerId,
				Servers = servers,
				DeviceFormat = query.ExpectedFormat,
				Devices = devices,
				Ranking = ranking
			}, correlationId);
		}

		/// <summary>
		/// Only a parsable request body is required here; no refresh token is checked, and the
		/// current access ticket, if any, is read from this.Ticket.
		/// </summary>
		[Route("status"), HttpPost, DSPWeb(DSPWebMode.Rest)]
		public async Task<DspResult> GetStatus10()
		{
			this.AddCorsHeaders();

			DspResult failure;
			string errorCode, correlationId;
			if (!this.TryParseRequest<StatusRequest>("status", out var req, out failure, out errorCode, out correlationId))
			{
				return failure;
			}

			// The token stays null, and the response carries none, when there is no ticket, no
			// expiry, or the refresh window has not been reached.
			string token = null;
			if (this.Ticket?.ExpiresAt != null)
			{
				var now = this.Clock.GetCurrentInstant();
				double totalMinutes = (this.Ticket.ExpiresAt.Value - this.Ticket.CreatedAt).TotalMinutes;
				double elapsedMinutes = (now - this.Ticket.CreatedAt).TotalMinutes;
				// For a 60-minute ticket, 50 minutes elapsed refreshes (50 < 60, 50 ≥ 1, 50 ≥ 45),
				// while 30 or 61 minutes does not. A ticket lasting one minute or less is never
				// refreshed, because elapsed time cannot be both ≥ 1 and below its lifespan.
				if (elapsedMinutes < totalMinutes
					&& elapsedMinutes >= 1 /* grace period after login before we refresh the token */
					&& elapsedMinutes >= totalMinutes * 0.75 /* refresh the token after 75% of its lifespan has elapsed. i.e: more than 45 minutes for the default 1h lifespan */
				) {
					// The replacement ticket keeps the current user and device ids and starts its
					// lifetime at now.
					var newTicket = this.CreateAccessTicket(now, this.Ticket.UserId, this.Ticket.DeviceId);

					if (Sioux.IsVerbose) Sioux.Verbose($"Created new Access Token '{newTicket.Serial}' replacing previous '{this.Ticket.Serial}' for user {newTicket.UserId} from device {newTicket.DeviceId} (exp={newTicket.ExpiresAt})");

					token = this.EncodeAccessToken(newTicket);
				}
			}

			// The etag is always null in status responses.
			string etag = null;

			// SystemTime reads the clock again, so it can differ slightly from the instant used
			// for the refresh decision.
			return this.Success("status", new StatusResponse
			{
				Etag = etag,
				ServerId = this.Watchdoc.ServerId,
				ServerVersion = this.Watchdoc.ServerVersion,
				ServerUptime = this.Watchdoc.ServiceUptime,
				SystemTime = this.Clock.GetCurrentInstant(),
				Token = token,
			}, correlationId);
		}

		/// <summary>Describes another member of the domain for the map; a member with no known address is left out (null)</summary>
		private ServerDescriptor? MakeMemberDescriptor(IDomainMemberView member)
		{
			// A member with no known Uri cannot be reached, so it is dropped from the map.
			if (member.Uri == null) return null;
			// The hello URL is resolved against the member's Uri using standard Uri combining, and
			// the member's single endpoint is that Uri itself.
			return new ServerDescriptor
			{
				Id = member.Id,
				Name = member.Name,
				CustomerId = member.DomainId,
				Tags = member.Tags?.ToArray(),
				Services = new Dictionary<string, string[]>
				{
					["hello"] = new[] { new Uri(member.Uri, this.ActionUrl(nameof(Hello), default)).ToString() }
				},
				Endpoints = new List<ServerEndpointDescriptor> { new ServerEndpointDescriptor { Uri = member.Uri.ToString() } },
				ProductVersion = member.Version,
			};
		}
	}
}
