/*
 * Three POST endpoints on the PrintAPI v10 controller answer device queries: batch device info,
 * device redirections built from the user's recently used queues, and a single device lookup. Each
 * runs the same sequence: CORS headers, an optional debug log, request parsing, a check that the
 * user settings module exists, refresh-token verification against the current clock instant, and
 * then its own work. Any failing step returns the DspResult from a helper at once. Results go
 * through Success tagged with the request id. The two location-aware endpoints resolve the user
 * location to a geo site and then the client location, which falls back to the user's.
 */
using Renvolia.AsyncTools;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Linq;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Threading.Tasks.Channels;
using Renvolia.Web.Mvc;
using NodaTime;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Xml.Serialization;
using Renvolia.Authentication;
using Renvolia.Crypto.AuthTickets;
using Renvolia.Logging;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.Accounting;
using Renvolia.Watchdoc.Accounting.UserProfiles;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.Extensions;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.HAL.Controls;
using Renvolia.Watchdoc.HAL.Disk;
using Renvolia.Watchdoc.Languages;
using Renvolia.Watchdoc.Networking;
using Renvolia.Watchdoc.Networking.Snmp;
using Renvolia.Watchdoc.Orders;
using Renvolia.Watchdoc.PageCounting;
using Renvolia.Watchdoc.Plugins;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.Providers;
using Renvolia.Watchdoc.Printing.Security;
using Renvolia.Watchdoc.Prints;
using Renvolia.Watchdoc.Prints.Abstractions.Processing;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Reporting;
using Renvolia.Watchdoc.Services;
using Renvolia.Watchdoc.SpoolEditing.Events;
using Renvolia.Watchdoc.SpoolEditing.Graphools;
using Renvolia.Watchdoc.SpoolEditing.PrintFiles;
using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
using Renvolia.Watchdoc.SpoolMonitor.UI;
using Renvolia.Watchdoc.Spooling;
using Renvolia.Watchdoc.Spooling.API;
using Renvolia.Watchdoc.Spooling.Configuration;
using Renvolia.Watchdoc.Spooling.Initiators;
using Renvolia.Watchdoc.Spooling.Plugins;
using Renvolia.Watchdoc.Spooling.Processors;
using Renvolia.Watchdoc.Spooling.Processors.Finalize;
using Renvolia.Watchdoc.Spooling.Processors.Pipelines;
using Renvolia.Watchdoc.Spooling.Requests;
using Renvolia.Watchdoc.Spools;
using Renvolia.Watchdoc.Stamps;
using Renvolia.Watchdoc.SystemPlugins;
using Renvolia.Watchdoc.SystemPlugins.Pdf;
using Renvolia.Watchdoc.Toners;
using Renvolia.Watchdoc.LDAP;
using Renvolia.Watchdoc.Spooler;
using Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10.Protocol;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public partial class PrintApiController10 : MvcPerformanceController
	{

		#region REST methods

		/// <summary>Returns the most up to date information about multiple devices</summary>
		[HttpPost, NoXSRF]
		public async Task<DspResult> DevicesInfo()
		{
			// Called before any early return, so it runs on every path, including parse and
			// validation failures.
			AddCorsHeaders();

			// The message string is only built when debug logging is on.
			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['devicesInfo']() called by client at " + this.Request.RemoteAddress);

			// On failure, error already holds the response to send; id from parsing is echoed in
			// every later response.
			if (!TryParseRequest<DevicesInfoRequest>("devicesInfo", out var request, out var error, out var lang, out var id))
			{
				return error;
			}

			// Checked before the token, so a server without user settings rejects every call the
			// same way.
			if (this.Watchdoc.UserSettings == null)
			{ // si ce watchdoc n'a pas de module user settings, il faut les server lui-même.
				return MakeError(id, "unsupported", "User Settings feature is disabled on this server");
			}

			// Null or empty ids count as missing; a count equal to MAX_DEVICE_BATCH_SIZE is
			// accepted, and only counts above it fail.
			if (request.Ids == null || request.Ids.Length == 0)
			{
				return MissingParameter("devicesInfo.ids");
			}
			if (request.Ids.Length > MAX_DEVICE_BATCH_SIZE)
			{
				return InvalidParameter("devicesInfo.ids", $"Number of ids exceed the maximum allowed of {MAX_DEVICE_BATCH_SIZE} on this server");
			}

			// Captured once, so token expiry checks and the response's Updated timestamp use the
			// same instant.
			var now = this.Clock.GetCurrentInstant();

			// This is a client (device) token, not a user one; its ticket's DeviceId scopes the
			// map query below.
			if (!TryVerifyClientRefreshToken(request.Token, now, out var ticket, out error, out lang))
			{
				return error!;
			}

			// Defaults apply when the value is null or empty: format falls back to
			// TYPE_GOOGLE_CLOUD_PRINT, platform to "CHROME_EXT", and fields to DeviceFields.All;
			// culture is chosen from Accept-Language and the requested culture.
			var query = new MapQuery(this.Watchdoc) { DeviceId = ticket!.DeviceId, Channel = request.Channel };
			query.ExpectedFormat = !string.IsNullOrEmpty(request.Format) ? request.Format : TYPE_GOOGLE_CLOUD_PRINT;
			query.Platform = !string.IsNullOrEmpty(request.Platform) ? request.Platform : "CHROME_EXT";
			query.Culture = FindBestCulture(this.Request.AcceptLanguage, request.Culture);
			query.Fields = PrintApiController10.DecodeDeviceFields(request.DeviceFields, DeviceFields.All);

			// User Location
			var userLocation = request.UserLocation;
			// Whitespace-only values also count as missing.
			if (string.IsNullOrWhiteSpace(userLocation))
			{ // location key missing
				return MissingParameter("devicesInfo.userLocation");
			}

			// An unknown site gives a 400 whose details name the offending field and the reason
			// "not_found".
			query.UserGeoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(userLocation, false); // inclu les enfants
			if (query.UserGeoSite == null)
			{ // site non trouve
				return MakeError(id, "invalid_location", "The specified location does not exist.",
					new JsonObject
					{
						["userLocation"] = userLocation,
						["reason"] = "not_found"
					},
					HttpStatusCode.BadRequest
				);
			}

			query.GeoSiteMode = GeoSiteFilterMode.SelfAndAncestorsAndDescendants; // Peut imprimer sur le site lui meme, ses parents et ses enfants

			// Client Location
			var clientLocation = request.ClientLocation;
			// An absent client location means the client is treated as being at the user's site.
			if (string.IsNullOrWhiteSpace(clientLocation))
			{ // fallback to user location
				clientLocation = userLocation;
			}

			// Equal strings (ordinal comparison) reuse the resolved user site instead of a second
			// lookup; a name differing only in case is looked up again.
			if (clientLocation == userLocation)
			{
				query.ClientGeoSite = query.UserGeoSite;
			}
			else
			{
				query.ClientGeoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(clientLocation, false);  // inclue les enfants
				if (query.ClientGeoSite == null)
				{ // site non trouve
					return MakeError(id, "invalid_location", "The specified location does not exist.",
						new JsonObject
						{
							["clientLocation"] = clientLocation,
							["reason"] = "not_found"
						},
						HttpStatusCode.BadRequest
					);
				}
			}

			// One entry is added per requested id, so the response list is index-aligned with
			// request.Ids and the client matches results by position.
			var devices = new List<DeviceEntry>(request.Ids.Length);

			for (int i = 0; i < request.Ids.Length; i++)
			{
				// Find the queue by id
				var queue = this.Watchdoc.GetQueue(request.Ids[i]);
				// A null entry keeps the position of an unknown id rather than shortening the
				// list.
				if (queue == null)
				{ // can't be found, mark it as such
					devices.Add(null);
					continue;
				}

				// Build mini descriptor
				var d = await query.GetDeviceDescriptor(queue, null, this.Cancellation);

				// check if the client has the latest descriptor for this queue
				var lastEtag = request.Etags?[i];
				// Etags, when sent, are read at the same index as Ids. If the client's etag for a
				// queue equals the fresh descriptor's, only the etag is returned to confirm its
				// cache is current; a null etag always gets the full descriptor.
				if (lastEtag != null && lastEtag == d.Etag)
				{ // return simplified version
					devices.Add(new DeviceEntry() { Etag = d.Etag });
				}
				else
				{
					devices.Add(d);
				}
			}

			// Response (pas de "channel" ni de "timeToLive")
			return Success("devicesInfo", new DevicesInfoResponse()
			{
				Updated = now,
				TimeToLive = null,
				Origin = this.Watchdoc.ServerId,
				Devices = devices
			}, id);
		}

		/// <summary>Returns the device redirections for a list of devices</summary>
		[HttpPost, NoXSRF]
		public async Task<DspResult> DevicesRedirections()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['devicesRedirections']() called by client at " + this.Request.RemoteAddress);

			// Same parse-then-validate sequence as DevicesInfo.
			if (!TryParseRequest("devicesRedirections", out DevicesRedirectionsRequest request, out var error, out var lang, out var id))
			{
				return error;
			}

			if (this.Watchdoc.UserSettings == null)
			{ // si ce watchdoc n'a pas de module user settings, il faut les server lui-même.
				return MakeError(id, "unsupported", "User Settings feature is disabled on this server");
			}

			var now = this.Clock.GetCurrentInstant();
			// A user token is required here, because the user is needed to read queue usage.
			if (!TryVerifyUserRefreshToken(request.Token, now, out var ticket, out var user, out error, out lang))
			{
				return error;
			}

			// The missing parameter is reported under the name "map.userLocation".
			if (string.IsNullOrWhiteSpace(request.UserLocation))
			{ // location key missing
				return MissingParameter("map.userLocation");
			}

			var userGeoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(request.UserLocation, false); // inclu les enfants
			if (userGeoSite == null)
			{ // site non trouvé
				return MakeError(id, "invalid_location", "The specified location does not exist.",
					new JsonObject
					{
						["userLocation"] = request.UserLocation,
						["reason"] = "not_found"
					},
					HttpStatusCode.BadRequest
				);
			}

			GeoSite? clientGeoSite = null;
			var clientLocation = request.ClientLocation;
			// Same fallback and reuse rule as in DevicesInfo: a blank client location takes the
			// user location, and an identical string reuses the user site.
			if (string.IsNullOrWhiteSpace(clientLocation))
			{ // fallback to user location
				clientLocation = request.UserLocation;
			}

			if (clientLocation == request.UserLocation)
			{
				clientGeoSite = userGeoSite;
			}
			else
			{
				clientGeoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(clientLocation, false);  // inclue les enfants
				if (clientGeoSite == null)
				{ // site non trouvé
					return MakeError(id, "invalid_location", "The specified location does not exist.",
						new JsonObject
						{
							["clientLocation"] = clientLocation,
							["reason"] = "not_found"
						},
						HttpStatusCode.BadRequest
					);
				}
			}

			// Usage is read for the current user if set, otherwise for the token's user, under the
			// origin "WES".
			var usage = await (this.Watchdoc.UserSettings?.GetQueueUsageFromOrigin(this.CurrentUser ?? user!, "WES", this.Cancellation) ?? Task.FromResult<JsonObject?>(null));
			// Without usage data, every distinct source id maps to null and no device descriptors
			// are sent.
			if (usage == null)
			{
				return Success("devicesRedirections", new DevicesRedirectionsResponse()
				{
					Devices = null,
					Redirections = request.SourceDevicesId!
						.Distinct()
						.ToDictionary(sourceId => sourceId!, sourceId => (List<string>?) null),
					TimeToLive = null, // n'expire pas
					Origin = this.Watchdoc.ServerId
				}, id);
			}

			// Takes the "Queues" object and sorts its entries by LastUsed, newest first, with
			// entries lacking LastUsed sorting last as Instant.MinValue. Only the first 10 keys
			// are kept, so with 12 used queues the 2 oldest are dropped.
			var queues = usage.Get<JsonObject?>("Queues")
				?.OrderByDescending(kvp => kvp.Value.AsObject(false)?.Get<Instant>("LastUsed") ?? Instant.MinValue)
				.Select(kvp => kvp.Key)
				.Take(10)
				.ToList();
			// No "Queues" object gives the same empty answer as missing usage.
			if (queues == null)
			{
				return Success("devicesRedirections", new DevicesRedirectionsResponse()
				{
					Devices = null,
					Redirections = request.SourceDevicesId!
						.Distinct()
						.ToDictionary(sourceId => sourceId!, sourceId => (List<string>?) null),
					TimeToLive = null, // n'expire pas
					Origin = this.Watchdoc.ServerId
				}, id);
			}

			// Keyed by queue id; only queues whose spooling config could be found end up here.
			var devices = new Dictionary<string, DeviceRedirectionDescriptor>();
			foreach (var deviceId in queues)
			{
				SpoolingQueueConfig? sqc = null;
				string? name = null;

				// A local queue supplies both the spooling config and the display name.
				var queue = this.Watchdoc.GetQueue(deviceId);
				if (queue != null)
				{
					sqc = queue.ExtractSpoolingQueueConfig();
					name = queue.Name;
				}
				// The cluster is asked only when clustering is enabled and no local config was
				// found; it returns the config and name together.
				if (this.Watchdoc.ClusterEnabled && sqc == null)
				{ // not found locally, check in cluster
					(sqc, name, _) = await (this.Watchdoc.ClusterManager.ProxyQueueManager?.GetSpoolingQueueConfig(deviceId, this.Cancellation) ?? default);
				}
				// Ids resolved neither locally nor through the cluster are left out silently.
				if (sqc != null)
				{
					devices[deviceId] = DeviceRedirectionDescriptor.FromSpoolingQueueConfig(sqc, name);
				}
			}

			// Distinct is needed because ToDictionary throws on duplicate keys; each source id
			// maps to null, so no redirection list is filled in any path here.
			var redirections = request.SourceDevicesId
				.Distinct()
				.ToDictionary(
					sourceId => sourceId!,
					sourceId => (List<string>?) null
				);

			return Success("devicesRedirections", new DevicesRedirectionsResponse()
			{
				Devices = devices,
				TimeToLive = null, // n'expire pas
				Origin = this.Watchdoc.ServerId,
				// what Watchdoc instance is hosting each
				Redirections = redirections,
			}, id);
		}

		/// <summary>Returns the best matching redirection for the device</summary>
		[HttpPost, NoXSRF]
		public async Task<DspResult> DeviceLookup()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['deviceFavorites']() called by client at " + this.Request.RemoteAddress);

			// Same parse, feature and user-token checks as the other endpoints.
			if (!TryParseRequest<DeviceLookupRequest>("deviceLookup", out var request, out var error, out var lang, out var id))
			{
				return error;
			}

			if (this.Watchdoc.UserSettings == null)
			{ // si ce watchdoc n'a pas de module user settings, il faut les server lui-même.
				return MakeError(id, "unsupported", "User Settings feature is disabled on this server");
			}

			var now = this.Clock.GetCurrentInstant();
			if (!TryVerifyUserRefreshToken(request.Token, now, out var ticket, out var user, out error, out lang))
			{
				return error;
			}

			PrinterQueue? queue;
			// DeviceId takes priority over DeviceCode; both go through the same GetQueue lookup,
			// and the error names deviceId when both are blank.
			if (!string.IsNullOrWhiteSpace(request.DeviceId))
			{
				queue = this.Watchdoc.GetQueue(request.DeviceId);
			}
			else if (!string.IsNullOrWhiteSpace(request.DeviceCode))
			{
				queue = this.Watchdoc.GetQueue(request.DeviceCode);
			}
			else
			{ // device id missing
				return MissingParameter("deviceLookup.deviceId");
			}

			// lookup the device locally
			if (queue == null)
			{
				// An unknown device is not an error: the call succeeds with a null Result.
				return Success("deviceLookup", new DeviceLookupResponse()
				{
					// rien
					Result = null,
					// what Watchdoc instance is hosting this queue
					Origin = this.Watchdoc.ServerId
				}, id);
			}

			// Returns the queue's own Id, so a lookup by code yields the id the queue is known by.
			return Success("deviceLookup", new DeviceLookupResponse()
			{
				// renvoi le device ID
				Result = queue.Id,
				// what Watchdoc instance is hosting this queue
				Origin = this.Watchdoc.ServerId
			}, id);
		}

		#endregion

	}

}
