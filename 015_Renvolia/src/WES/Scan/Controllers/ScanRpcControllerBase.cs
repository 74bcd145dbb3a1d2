/*
 * Serves the scan RPC actions of a device web session: listing scan profiles, creating, updating
 * and deleting user profiles, starting a scan and saving user settings, with replies sent as JSON
 * or JSONP. Before each action, OnBeforeActionAsync binds the device session through the abstract
 * GetSessionHandler, checks the license and settles the culture. The session-derived properties
 * (ScanHandler, ScanProfiles, Queue, Logger, UserToken) all read through that shared WesSession.
 * The actions call CheckLogin, which, when backup security is on, validates a nonce from the
 * X-WD-AUTH header and ends the session on mismatch or age. Profile-returning actions converge on
 * ReturnScanViewModel, and errors go through Error, which maps the error code to an HTTP status
 * before WesJson serializes the reply.
 */
namespace Renvolia.WES.Scan.Controllers
{

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Collections;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Web;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using Renvolia.WES.Models;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Hosting;
	using Renvolia.WES.Scan.ScanPostProcessing;
	using NodaTime;
	using CrystalWeb = Renvolia.Serialization.Json.CrystalJsonSettings;

	/// <summary>Remote service to perform scans</summary>
	public abstract class ScanRpcControllerBase : MvcController
	{

		public const string AUTH_COOKIE_NAME = "WESAuth";
		/// <summary>
		/// Request header from which CheckLogin reads the encrypted nonce token.
		/// </summary>
		public const string AUTH_HEADER_NAME = "X-WD-AUTH";

		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.RPC;

		/// <summary>Timeout of the nonce</summary>
		public static readonly Duration SESSION_VALIDITY = Duration.FromHours(1);

		/// <summary>
		/// One log sink shared by all instances. Each call below tests the matching level
		/// (IsWarning, IsInfo, IsProfile) before formatting, so interpolated messages are only
		/// built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", nameof(ScanRpcControllerBase));

		/// <summary>
		/// Resolves the device session for the current request. OnBeforeActionAsync calls it to set
		/// WesSession, and several actions call it again only to guess the culture.
		/// </summary>
		protected abstract ValueTask<WesDeviceSessionHandler> GetSessionHandler();

		/// <summary>
		/// Returns device-reported values per setting name, which ReturnScanViewModel and
		/// BuildProfileDetails compare profiles against. GetScanSettings turns a failure here into
		/// a ServerError reply, while CreateProfile and UpdateProfile let it reach
		/// OnUnhandledError.
		/// </summary>
		protected abstract Task<Dictionary<string, ScanSettingValues>> GetDeviceSupportedValues();

		/// <summary>
		/// Supplies the constraint set applied both to available settings and to the values a
		/// client submits in StartScanning. A null result skips both checks.
		/// </summary>
		protected abstract ConstraintSet GetConstraints();

		/// <summary>
		/// Performs the device-specific start of a scan for a ticket that the public StartScanning
		/// action has already stored. If the returned values object is neither null nor missing, it
		/// is sent to the client as-is and takes precedence over the boolean result.
		/// </summary>
		protected abstract Task<(bool res, string message, string ticketId, JsonObject values)> StartScanning(JsonObject userSelectedSettingsValues, List<SelectedScanProfileDestination> destinations, string ticketId, string hashToken, string fileSimu = null);

		/// <summary>
		/// Supplies the id of each new ScanTicket; it is fetched while the ticket object is built,
		/// before the ticket is stored.
		/// </summary>
		protected abstract Task<string> GetNewTicketId();

		/// <summary>
		/// Names the namespace whose enums GetLookupTable exports. A null or empty value yields an
		/// empty table.
		/// </summary>
		protected abstract string GetModelsNamespace();

		/// <summary>
		/// When true, Error writes its chosen status code to the response. When false, the response
		/// keeps its current status but the error body is still returned.
		/// </summary>
		protected bool m_useHttpStatusCode = true;



		/// <summary>Base constructor</summary>
		protected ScanRpcControllerBase(WatchdocContext watchdoc)
		{
			// A null context is rejected up front because the actions dereference it directly for
			// UserSettings, ScanPostProcessorManager, ScanDestinations and Server.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		/// <summary>Default Json Serialization settings for Watchdoc Web</summary>
		protected override CrystalWeb JsonSettings => CrystalWeb.JsonCompact.WithIso8601Dates().WithEnumAsStrings();

		/// <summary>Session associated with the current request</summary>
		protected WesDeviceSessionHandler WesSession { get; set; }

		/// <summary>Scan related parameters</summary>
		protected WesScanHandler ScanHandler => this.WesSession?.WesScanHandler;

		/// <summary>Scan profile related parameters maybe not loaded if the given device does not support WES scan</summary>
		protected ScanProfileManager ScanProfiles => this.ScanHandler?.ScanProfiles;

		/// <summary>Culture of the current device</summary>
		public string Culture { get; set; }

		/// <summary>Associated WatchDoc Context</summary>
		protected WatchdocContext Watchdoc { get; }

		/// <summary>Associated WatchDoc Job queue</summary>
		protected Renvolia.Watchdoc.Queues.JobQueue Queue => this.WesSession?.Queue;

		/// <summary>Queue that process the current WES request</summary>
		protected string QueueId => this.WesSession?.QueueId;

		/// <summary>Connected Token</summary>
		protected Token UserToken => this.WesSession.UserToken;

		/// <summary>Dedicated logger for the session</summary>
		protected WesLogger Logger => this.WesSession?.Logger;

		/// <summary>
		/// Write a View Model dump
		/// </summary>
		protected void DumpJsonResult(DspJsonResult res)
		{
			// Logs at RPC level through the session logger, so it can only be used after
			// OnBeforeActionAsync has set WesSession.
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
		}

		/// <summary>
		/// Runs before every action. The session is stored first because Logger, QueueId and the
		/// license check all read through WesSession.
		/// </summary>
		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			// initialize session
			var session = await this.GetSessionHandler();
			this.WesSession = session;

			// The request is dumped before the license check, so rejected calls are still traced.
			this.Logger?.DumpRequest(WesTraceLevel.RPC, this.Request);

			//check device license
			if (!this.WesSession.CheckLicenseValidity())
			{
				// An invalid license stops the pipeline with Unauthorized, before culture
				// resolution and before the base hook runs.
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] WES RPC call failed, invalid license");
				//Exit right now
				return DspResult.Unauthorized;
			}

			if (Sioux.IsProfile)
				Sioux.Profile($"Incomming request successfully mapped to Queue[{this.WesSession.QueueId}]");

			// The culture is resolved in this order: an explicit culture request parameter, then
			// the device language code, then the server default when the device reports AUTO. For
			// example, culture=fr wins outright, while no parameter plus device code AUTO gives
			// DefaultCultureCode.
			string culture = this.Request.Params["culture"];
			if (string.IsNullOrEmpty(culture))
			{
				// get culture from device
				culture = this.WesSession.WesInstance.LanguageCode;
				if (culture == "AUTO")
				{
					culture = this.Watchdoc.DefaultCultureCode;
				}
			}
			this.Culture = culture;
			// The base class hook runs only after the session, license and culture are settled.
			return await base.OnBeforeActionAsync(args);
		}

		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			// Only error results are dumped, and only when a session exists, so a failure inside
			// GetSessionHandler leaves WesSession null and skips the dump.
			if (result != null && result.IsError && this.WesSession != null)
			{
				this.Logger.DumpDspResponse(WesTraceLevel.RPC, result, this.Response);
			}
			return base.OnAfterAction(result, wasAborted);
		}

		/// <summary>
		/// Any exception escaping an action is marked handled and becomes a ServerError JSON reply
		/// without a JSONP callback. With m_useHttpStatusCode set, Error's mapping turns this into
		/// status 500.
		/// </summary>
		protected override DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			handled = true;
			return Error(WesError.ServerError(error), null);
		}

		protected DspJsonResult WesJson(object data, string callback, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver customResolver = null, string contentType = null)
		{
			var response = this.Response;

			// Plain JSON is chosen when callback is empty, and JSONP wrapped in the callback
			// otherwise. The status code and description are copied from the response at this
			// moment, which is why Error sets StatusCode before calling here.
			DspJsonResult res = string.IsNullOrEmpty(callback) ? 
				new DspJsonResult(data, (settings ?? this.JsonSettings), customResolver, contentType ?? response.ContentType, response.StatusCode, response.StatusDescription) : 
				new DspJsonPResult(callback, data, (settings ?? this.JsonSettings), customResolver, contentType ?? response.ContentType, response.StatusCode, response.StatusDescription);
			// Each reply built here is dumped to the session log when a logger exists.
			this.Logger?.DumpDspJsonResult(WesTraceLevel.RPC, res, response);
			return res;
		}

		protected DspJsonResult Error(WesError error, string callback = null, HttpStatusCode statusCode = 0)
		{
			// A statusCode of 0 means the status is chosen from the error code: ServerError and
			// ConfigError give 500, AuthenticationError gives 401, InvalidRequest and
			// InvalidOperation give 400, and any other code falls back to 500. A caller-supplied
			// non-zero status skips this mapping.
			if (statusCode == 0)
			{
				statusCode = error.Code switch
				{
					WesErrorCode.ServerError => HttpStatusCode.InternalServerError,
					WesErrorCode.AuthenticationError => HttpStatusCode.Unauthorized,
					WesErrorCode.InvalidRequest => HttpStatusCode.BadRequest,
					WesErrorCode.InvalidOperation => HttpStatusCode.BadRequest,
					WesErrorCode.ConfigError => HttpStatusCode.InternalServerError,
					_ => HttpStatusCode.InternalServerError
				};
			}

			if (this.m_useHttpStatusCode)
			{
				this.Response.StatusCode = statusCode;
			}
			// When backup security is on, the body pairs the error with a freshly generated nonce
			// of the kind CheckLogin later decrypts, so failed calls carry one too. Without a
			// session the nonce is null.
			return this.WesJson(
				new { error, Nonce = (this.WesSession?.IsBackupSecurityEnabled == true ? this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null) },
				callback
			);
		}

		/// <summary>Check if the current session has an active logged computer session</summary>
		internal virtual async Task<bool> CheckLogin(DspWebRequest req, Token token)
		{
			// A missing token always fails, even when backup security is off.
			if (token == null) return false;

			if (!this.WesSession.IsBackupSecurityEnabled)
			{
				// Do not check login
				return true;
			}

			// With backup security on, the nonce must arrive in the X-WD-AUTH header. An absent or
			// empty header fails the check without ending the session.
			string nonceToken = req.Headers.Get(ScanRpcControllerBase.AUTH_HEADER_NAME);
			if (string.IsNullOrEmpty(nonceToken))
			{
				//Exit right now
				return false;
			}

			// The decrypted nonce must name the same domain and login as the session token, pass
			// its counter check, and be no older than SESSION_VALIDITY. For example, a nonce
			// issued 65 minutes ago exceeds the one-hour limit. Any of these failures ends the
			// whole device session, not just this call.
			var (domain, login, since, counterOk) = this.WesSession.DecryptNonceToken(nonceToken);
			if (domain != token.Domain || login != token.Name || !counterOk || (SystemClock.Instance.GetCurrentInstant() - since) > ScanRpcControllerBase.SESSION_VALIDITY)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] killing current session:{this.UserToken} because header was login={login},domain={domain},date={since} counter was {(counterOk ? "OK" : "KO")}");
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds the reply shared by GetScanSettings, CreateProfile and UpdateProfile. It fetches
		/// the session again only to guess the culture, filters profiles by device support, then
		/// builds details for each surviving profile. Profiles that BuildProfileDetails rejects are
		/// dropped silently from the result.
		/// </summary>
		protected async Task<DspJsonResult> ReturnScanViewModel(Dictionary<string, ScanProfile> profiles, Dictionary<string, ScanSettingValues> supportedValues, string selectedProfileId = null)
		{
			Contract.NotNull(profiles, nameof(profiles));
			Contract.NotNull(supportedValues, nameof(supportedValues));

			var userToken = this.UserToken;
			var callback = this.Request.Params.AsString("callback");

			var session = await this.GetSessionHandler();
			var culture = session.GuessCulture();

			var details = new Dictionary<string, ProfileDetails>(StringComparer.Ordinal);

			//For each profile check constraints
			profiles = ScanSettingsComputer.GetFilteredProfiles(profiles, supportedValues);

			// The filtered dictionary replaces profiles, so the parent lookup below only finds
			// parents that survived filtering.
			foreach (var p in profiles)
			{
				if (p.Value.ProfileType == ProfileType.ByDefault)
				{
					// The instance gates default profiles: when the first flag is false, the
					// profile is hidden. The returned inheritance flag overrides the profile's own
					// CanBeInherited, and a post-processor id, when present, adds that processor's
					// settings to the details.
					var (id, canBeInherited, postProcessingId) = this.WesSession.WesInstance.GetScanProfileStatus(p.Value, culture);
					if (!id) continue;

					var d = BuildProfileDetails(p.Value, supportedValues);
					if (d == null) continue;
					
					d.CanBeInherited = canBeInherited;
					if (postProcessingId != null)
					{
						this.Watchdoc.ScanPostProcessorManager.AppendPostProcessorSettings(postProcessingId, d);
					}

					details[p.Key] = d;
				}
				else
				{
					// Any other profile type follows its chain of ParentProfileId links to the
					// nearest ByDefault ancestor and borrows that ancestor's post-processor.
					var d = BuildProfileDetails(p.Value, supportedValues);
					if (d == null) continue;

					//check parents post-processor
					ScanProfile subParent = null;
					var subP = p.Value;
					// Recording visited parent ids stops the walk on a cycle. For example, with
					// A→B→A, B and then A are recorded, and the third check finds B already
					// visited, so the loop ends with no ancestor and no post-processing.
					var processParentIds = new HashSet<string>();
					while (subParent == null && !processParentIds.Contains(subP.ParentProfileId))
					{
						var parentId = subP.ParentProfileId;
						processParentIds.Add(parentId);
						// A parent missing from the filtered set ends the walk with a warning. The
						// profile is still kept, just without inherited post-processing.
						if (!profiles.TryGetValue(parentId, out subP))
						{
							//cannot find parent
							if (Sioux.IsWarning)
								Sioux.Warning($"Profile[{p.Key}] Could not find parent profile[{parentId}], will not be applying post processing");
							//no parent post-processor
							break;
						}

						if (subP != null && subP.ProfileType == ProfileType.ByDefault)
						{
							subParent = subP;
						}
					}

					if (subParent != null)
					{
						// The ancestor's post-processor is looked up by the ancestor's id, and an
						// empty result adds nothing.
						var subPostProcessorId = this.WesSession.WesInstance.GetPostProcessorForProfile(subParent.Id);
						if (!string.IsNullOrEmpty(subPostProcessorId))
						{
							this.Watchdoc.ScanPostProcessorManager.AppendPostProcessorSettings(subPostProcessorId, d);
						}
					}

					details[p.Key] = d;
				}


			}

			// If every profile was filtered out or skipped, the reply is an error rather than an
			// empty view model.
			if (details.Count == 0)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] no valid scan profiles found after constraints application for user={userToken?.Account}");
				return Error(WesError.ServerError("NoScanProfile", "Could not find any valid scan profile after constraints application..."), callback);
			}

			//get user last profile id
			WesScanUserSettings userScanSettings;
			// With user settings storage, the stored sort order and panel state are used only when
			// present and when the instance allows storing display settings; otherwise the
			// instance defaults replace them. Without storage, both values come straight from the
			// instance.
			if (this.Watchdoc.UserSettings != null)
			{
				var settings = await this.Watchdoc.UserSettings.GetUserScanSettings(userToken.Domain, userToken.Name, this.ScanHandler.WesInstance.Id, this.Cancellation);
				userScanSettings = settings;
				if (!userScanSettings.SortOrder.HasValue || !this.WesSession.WesInstance.StoreUserScanDisplaySettings)
				{
					userScanSettings.SortOrder = this.WesSession.WesInstance.ScanProfilesDefaultSortOrder;
				}
				if (!userScanSettings.IsProfilePanelOpenned.HasValue || !this.WesSession.WesInstance.StoreUserScanDisplaySettings)
				{
					userScanSettings.IsProfilePanelOpenned = this.WesSession.WesInstance.IsScanProfilePanelOpenned;
				}
			}
			else
			{
				//get default user scan settings
				userScanSettings = new WesScanUserSettings()
				{
					SortOrder = this.WesSession.WesInstance.ScanProfilesDefaultSortOrder,
					IsProfilePanelOpenned = this.WesSession.WesInstance.IsScanProfilePanelOpenned
				};
			}

			//add user information
			var systemKeywordsData = new Dictionary<string, string>()
			{
				{"UserName", userToken.FullName},
				{"Email", userToken.EMail},
				{"Account", userToken.AliasedAccount ?? userToken.FullName },
				{"Date", DateTime.UtcNow.ToShortDateString()},
				{"LongDate", DateTime.UtcNow.ToString("yyyyMMddHHmmss") },
			};

			// When no id is given, SelectedProfileId falls back to the first key of details in
			// enumeration order; CreateProfile passes the new id and UpdateProfile the updated
			// one. LongDate is the current UTC time as fourteen digits, year through seconds, and
			// Account falls back to FullName when no alias exists. Constraints are flattened to
			// their values, or null when GetConstraints returns null.
			return WesJson(new ScanViewModel()
			{
				AvailableProfileDetails = details,
				SelectedProfileId = string.IsNullOrEmpty(selectedProfileId) ? details.First().Key : selectedProfileId,
				UserSettings = userScanSettings,
				User = new Dictionary<string, string>()
				{
					{"FullName", userToken.FullName},
					{"Email", userToken.EMail}
				},
				SystemKeywordsData = systemKeywordsData,
				Constraints = this.GetConstraints()?.Select(kvp => kvp.Value).ToList(),
				Nonce = (this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(userToken?.Domain, userToken?.Name) : null)
			}, callback);
		}

		/// <summary>
		/// Builds what the client sees for one profile. This is the settings left after combining
		/// handler defaults, the profile's own values, device support and constraints, plus the
		/// destinations the user may use. It returns null when the profile lists no destination
		/// ids, which ReturnScanViewModel treats as skip.
		/// </summary>
		public virtual ProfileDetails BuildProfileDetails(ScanProfile profile,
			Dictionary<string, ScanSettingValues> deviceSupportedValues)
		{
			Contract.NotNull(profile, nameof(profile));
			Contract.NotNull(deviceSupportedValues, nameof(deviceSupportedValues));

			var profileSupportedValues = ScanSettingsComputer.GetAvailableSettings(
				this.ScanHandler.DefaultScanValues,
				profile.Values,
				deviceSupportedValues,
				this.GetConstraints()
			);


			if (profile.AvailableDestinationIds == null)
			{
				//skip profile since no destination are specified.
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] no destinations available for profile[{profile.Id}] skipping it...");
				return null;
			}


			// Destination ids are first resolved for the current user, and the profile's saved
			// destination edits then replace resolved entries by id.
			var translatedDestinations = this.ScanHandler.ScanDestinationsManager.GetAvailableScanProfileDestination(profile.AvailableDestinationIds, this.UserToken);
			
			// An edited destination that was not resolved above is skipped with a warning rather
			// than added, so only ids resolved for this user can appear in AvailableDestinations.
			if (profile.ModifiedDestinations?.Count > 0)
			{
				foreach (var profileModifiedDestination in profile.ModifiedDestinations.Keys)
				{
					if (!translatedDestinations.ContainsKey(profileModifiedDestination))
					{
						if (Sioux.IsWarning)
							Sioux.Warning($"Queue[{QueueId}] The destination {profileModifiedDestination} was saved with changes in profile {profile.Id} but this destination is no longer available for this profile.");
						continue;
					}
					translatedDestinations[profileModifiedDestination] = profile.ModifiedDestinations[profileModifiedDestination];
				}
			}
			
			return new ProfileDetails()
			{
				AvailableDestinations = translatedDestinations,
				SelectedDestinationIds = profile.SelectedDestinationIds,
				AvailableSettings = profileSupportedValues,
				CanBeInherited = profile.CanBeInherited,
				Id = profile.Id,
				Label = profile.Label,
				ProfileVersion = profile.ProfileVersion,
				ProfileType = profile.ProfileType,
				ParentProfileId = profile.ParentProfileId,
				IsValid = profile.IsValid,
				InvalidValues = profile.InvalidValues
			};
		}

		/// <summary>
		/// Exports name-to-number pairs of the model enums, with each number wrapped as {Value: n},
		/// plus the table from BuildReverseLookupTable. Unlike the other actions, it performs no
		/// CheckLogin.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetLookupTable()
		{
			var callback = this.Request.Params.AsString("callback");

			var lookupTable = this.BuildEnumsLookupTable(this.GetModelsNamespace());
			var outputLookup = lookupTable.ToDictionary(kvp => kvp.Key, kvp => new { Value = kvp.Value });
			var reverseLookupTable = this.BuildReverseLookupTable();

			return this.WesJson(
				new
				{
					EnumsLookup = outputLookup,
					ReverseLookupTable = reverseLookupTable,
					Nonce = (this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null)
				},
				callback
			);
		}

		/// <summary>
		/// The login check comes before the scan-enabled check, so a logged-out caller gets an
		/// invalid-session error even on a queue without WES scan.
		/// </summary>
		[HttpGetOrPost]
		public virtual async Task<DspResult> GetScanSettings()
		{
			var userToken = this.UserToken;
			var callback = this.Request.Params.AsString("callback");
			var session = await this.GetSessionHandler();
			var culture = session.GuessCulture();
			//check if user is logged in
			var loggedIn = await this.CheckLogin(this.Request, this.UserToken);
			if (!loggedIn)
			{
				return this.Error(WesError.InvalidSessionId("Invalid session id, please login again"), callback);
			}

			if (this.ScanProfiles == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] WesScan seems disabled on queue...");
				return Error(WesError.ConfigError("WesScanDisabled", $"WES Scan does not seems to be enabled on {this.QueueId}"), callback, HttpStatusCode.InternalServerError);
			}

			// Profiles are translated to the guessed culture, and each profile's destinations come
			// from the instance's GetDestinationsForProfile callback.
			var profiles = await this.ScanProfiles.GetProfilesTranslated(this.UserToken, this.ScanHandler.WesInstance.GetDestinationsForProfile, culture: culture, this.Cancellation);

			if (profiles.Count == 0)
			{
				// An empty profile set always ends in a 500 ServerError. The two branches differ
				// only in their warning and message, and the first one applies when the server is
				// in a domain without cluster mode.
				if (this.Watchdoc.Server.IsMemberOfDomain && !this.Watchdoc.ClusterEnabled)
				{
					if (Sioux.IsWarning)
						Sioux.Warning($"Queue[{this.QueueId}] could not find any scan profiles in store for user={userToken?.Account}, Interserver database is not enabled, maybe this is root cause.");
					return Error(WesError.ServerError("NoScanProfiles", $"Could not find any scan profiles for {userToken?.Account}"), callback, HttpStatusCode.InternalServerError);
				}

				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] no scan profiles found in store for user={userToken?.Account}");
				return Error(WesError.ServerError("NoScanProfiles", $"Could not find any scan profiles for {userToken?.Account}, Maybe you should check the configuration of the interserver database."), callback, HttpStatusCode.InternalServerError);
			}

			Dictionary<string, ScanSettingValues> supportedValues;
			try
			{
				// A device query failure is caught here and returned as a ServerError carrying the
				// exception message, instead of reaching OnUnhandledError.
				supportedValues = await this.GetDeviceSupportedValues();
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] could not retrieve supported values from device due to {e.Message}");
				return Error(WesError.ServerError("RetreiveSupportedValues", e.Message), callback);
			}

			return await ReturnScanViewModel(profiles, supportedValues);
		}

		/// <summary>
		/// Creates a user profile derived from a parent. It runs the same destination validation as
		/// UpdateProfile before any call to the profile store.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> CreateProfile()
		{
			var callback = this.Request.Params.AsString("callback");
			var session = await this.GetSessionHandler();
			var culture = session.GuessCulture();

			//check if user is logged in
			var loggedIn = await this.CheckLogin(this.Request, this.UserToken);
			if (!loggedIn)
			{
				return this.Error(WesError.InvalidSessionId("Invalid session id, please login again"), callback);
			}

			if (this.ScanProfiles == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] WesScan seems disabled on queue...");
				return Error(WesError.ConfigError("WesScanDisabled", $"WES Scan does not seems to be enabled on {this.QueueId}"), callback, HttpStatusCode.InternalServerError);
			}

			var jsonBody = this.Request.GetBodyAsJson().AsObject();

			// The new profile is always ByUser, and its settings come separately from
			// DefaultValues below.
			var scanProfile = new ScanProfile
			{
				Label = jsonBody.Get<string>("Label", false),
				CanBeInherited = jsonBody.Get<bool>("CanBeInherited", false),
				ParentProfileId = jsonBody.Get<string>("ParentProfileId", true),
				ParentProfileVersion = jsonBody.Get<int>("ParentProfileVersion", true),
				SelectedDestinationIds = jsonBody.Get<List<string>>("SelectedDestinations", true),
				ProfileType = ProfileType.ByUser
			};

			var destinations = jsonBody.Get<Dictionary<string, ScanProfileDestination>>("AvailableDestinations");
			var unchangedUserDestinations = jsonBody.Get<Dictionary<string, ScanProfileDestination>>("AvailableUserDestinations");

			// Both destination maps are required and must have equal counts. Equal counts with
			// differing ids are caught later, when GetModifiedDestinations returns null.
			if (destinations == null || unchangedUserDestinations == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Unexpected null arguments in Update profile Service. [Params: AvailableDestinations, AvailableUserDestinations]");

				return Error(WesError.InvalidArgument("AvailableDestinations, AvailableUserDestinations", "no AvailableDestinations or AvailableUserDestinations provided"), callback);
			}

			if (destinations.Count != unchangedUserDestinations.Count)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Unexpected count of destinations. Expected [User destination count: {unchangedUserDestinations.Count}] = [Unchanged destinations count: {destinations.Count}]  [Params: AvailableDestinations, AvailableUserDestinations]");
				return Error(WesError.InvalidArgument("AvailableDestinations, AvailableUserDestinations", $"Unexpected count of destinations. Expected [User destination count: {unchangedUserDestinations.Count}] = [Unchanged destinations count: {destinations.Count}]  [Params: AvailableDestinations, AvailableUserDestinations]"), callback);
			}

			// Only destinations whose user copy differs from the available one are stored on the
			// profile as ModifiedDestinations.
			scanProfile.ModifiedDestinations = this.GetModifiedDestinations(destinations, unchangedUserDestinations);
			if (scanProfile.ModifiedDestinations == null)
			{
				return Error(WesError.InvalidArgument("AvailableDestinations, AvailableUserDestinations", "Unexpected destinations. AvailableDestinations and AvailableUserDestinations to have the same destinationIds but AvailableDestinations does not contains one of the " +
																	"modified destinations"), callback);
			}
			var userSelectedSettingsValues = jsonBody.GetObject("DefaultValues", true);

			// On success the store returns the whole updated profile set and the new profile's id,
			// which becomes the selected profile in the reply.
			var (res, message, id, profiles) = await this.ScanProfiles.CreateUserProfileFromDefaultValues(this.UserToken, scanProfile, userSelectedSettingsValues, this.ScanHandler.WesInstance.GetDestinationsForProfile, (p, c) => this.WesSession.WesInstance.GetScanProfileStatus(p, c), culture: culture, this.Cancellation);

			if (!res)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] could not create a new profile for user={this.UserToken?.Account}, {message}");
				return Error(WesError.ServerError("ProfileCreationFailed", message), callback);
			}

			// Unlike in GetScanSettings, a device failure here is not caught and ends in
			// OnUnhandledError's ServerError reply.
			var supportedValues = await this.GetDeviceSupportedValues();

			return await ReturnScanViewModel(profiles, supportedValues, id);
		}

		[HttpPost]
		public async Task<DspResult> UpdateProfile()
		{
			var callback = this.Request.Params.AsString("callback");
			var session = await this.GetSessionHandler();
			var culture = session.GuessCulture();
			
			//check if user is logged in
			var loggedIn = await this.CheckLogin(this.Request, this.UserToken);
			if (!loggedIn)
			{
				return this.Error(WesError.InvalidSessionId("Invalid session id, please login again"), callback);
			}
			if (this.ScanProfiles == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] WesScan seems disabled on queue...");
				return Error(WesError.ConfigError("WesScanDisabled", $"WES Scan does not seems to be enabled on {this.QueueId}"), callback, HttpStatusCode.InternalServerError);
			}

			// profileId comes from the request parameters, while everything else is read from the
			// JSON body.
			var profileId = this.Request.Params.AsString("profileId");
			
			if (string.IsNullOrEmpty(profileId))
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] update profile called with no profileId...");
				return Error(WesError.InvalidArgument("ProfileId", "no profileId provided"), callback);
			}

			var jsonBody = this.Request.GetBodyAsJson().AsObject();

			var userSelectedSettingsValues = jsonBody.GetObject("SelectedSettingsValues", true);
			// The raw SelectedDestinations value is also stored under DestinationIds inside the
			// settings object, alongside the parsed list that is passed separately.
			userSelectedSettingsValues.Add("DestinationIds", jsonBody.GetValue("SelectedDestinations"));
			
			var destinationIds = jsonBody.Get<List<string>>("SelectedDestinations", true);

			var destinations = jsonBody.Get<Dictionary<string, ScanProfileDestination>>("AvailableDestinations");
			var unchangedUserDestinations = jsonBody.Get<Dictionary<string, ScanProfileDestination>>("AvailableUserDestinations");

			if (destinations == null || unchangedUserDestinations == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Unexpected null arguments in Update profile Service. [Params: AvailableDestinations, AvailableUserDestinations]");

				return Error(WesError.InvalidArgument("AvailableDestinations, AvailableUserDestinations", "no AvailableDestinations or AvailableUserDestinations provided"), callback);
			}

			if (destinations.Count != unchangedUserDestinations.Count)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Unexpected count of destinations. Expected [User destination count: {unchangedUserDestinations.Count}] = [Unchanged destinations count: {destinations.Count}]  [Params: AvailableDestinations, AvailableUserDestinations]");
				return Error(WesError.InvalidArgument("AvailableDestinations, AvailableUserDestinations", $"Unexpected count of destinations. Expected [User destination count: {unchangedUserDestinations.Count}] = [Unchanged destinations count: {destinations.Count}]  [Params: AvailableDestinations, AvailableUserDestinations]"), callback);
			}

			var modifiedDestinations = this.GetModifiedDestinations(destinations, unchangedUserDestinations);
			if (modifiedDestinations == null)
			{
				return Error(WesError.InvalidArgument("AvailableDestinations, AvailableUserDestinations", "Unexpected destinations. AvailableDestinations and AvailableUserDestinations to have the same destinationIds but AvailableDestinations does not contains one of the " +
					"modified destinations"), callback);
			}

			// The updated profile stays selected in the returned view model.
			var (res, message, id, profiles) = await this.ScanProfiles.UpdateUserProfileWithDefaultValues(this.UserToken, profileId, userSelectedSettingsValues, modifiedDestinations, destinationIds, this.ScanHandler.WesInstance.GetDestinationsForProfile, culture: culture, this.Cancellation);

			if (!res)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] could not update profile[{profileId}] for user={this.UserToken?.Account}, {message}");
				return Error(WesError.ServerError("ProfileUpdateFailed", message), callback);
			}

			var supportedValues = await this.GetDeviceSupportedValues();

			return await ReturnScanViewModel(profiles, supportedValues, profileId);
		}

		[HttpPost]
		public async Task<DspResult> DeleteProfile()
		{
			var callback = this.Request.Params.AsString("callback");

			//check if user is logged in
			var loggedIn = await this.CheckLogin(this.Request, this.UserToken);
			if (!loggedIn)
			{
				return this.Error(WesError.InvalidSessionId("Invalid session id, please login again"), callback);
			}
			if (this.ScanProfiles == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] WesScan seems disabled on queue...");
				return Error(WesError.ConfigError("WesScanDisabled", $"WES Scan does not seems to be enabled on {this.QueueId}"), callback, HttpStatusCode.InternalServerError);
			}

			var profileId = this.Request.Params.AsString("profileId");
			// profileType accepts whatever Enum.TryParse accepts, such as a member name or a
			// numeric string. A null or unparsable value is rejected only after profileId has been
			// checked.
			var profileTypeAsString = this.Request.Params.AsString("profileType");
			if (string.IsNullOrEmpty(profileId))
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] delete profile called with no profileId...");
				return this.Error(WesError.InvalidArgument("ProfileId", "no profileId provided"), callback);
			}

			if (!Enum.TryParse(profileTypeAsString, out ProfileType profileType))
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] delete profile called with invalid profileType {profileTypeAsString}...");
				return this.Error(WesError.InvalidArgument("ProfileType", "invalid profileType"), callback);
			}

			// The reply only echoes the id; no view model is rebuilt after deletion.
			await this.ScanProfiles.DeleteProfile(this.UserToken, profileId, profileType, this.Cancellation);

			return this.WesJson(
				new { ProfileId = profileId, Nonce = (this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null) },
				callback
			);
		}

		[HttpPost]
		public async Task<DspResult> StartScanning()
		{
			var callback = this.Request.Params.AsString("callback");

			//check if user is logged in
			var loggedIn = await this.CheckLogin(this.Request, this.UserToken);
			if (!loggedIn)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] StartScanning called but cannot continue, session lost...");
				return this.Error(WesError.InvalidSessionId("Invalid session id, please login again"), callback);
			}

			// This guard checks ScanTicketManager itself, because a ticket is created before the
			// device is asked to scan.
			if (this.ScanHandler?.ScanTicketManager == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] WesScan seems disabled on queue...");
				return Error(WesError.ConfigError("WesScanDisabled", $"WES Scan does not seems to be enabled on {this.QueueId}"), callback, HttpStatusCode.InternalServerError);
			}

			if (Sioux.IsInfo)
				Sioux.Info($"Queue[{this.QueueId}] StartScanning called...");

			var requestBody = this.Request.GetBodyAsJson().AsObject();

			//Get Test image from body
			var fileSimu = requestBody.Get<string>("FileSimu", false);

			// Submitted settings are evaluated against the constraints, and any violation aborts
			// with 400 before anything is stored. With no constraint set, nothing is evaluated.
			var userSelectedSettingsValues = requestBody.GetObject("SelectedSettingsValues");
			var constraints = this.GetConstraints();
			var constraintResults = constraints?.Evaluate(userSelectedSettingsValues);
			if (constraints != null && constraintResults.Count > 0)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{this.QueueId}] Received invalid settings that doesnt respect {constraintResults.Count} constraint.");
					foreach (var constraint in constraintResults)
					{
						Sioux.Warning($"Queue[{this.QueueId}] Invalid setting [{constraint.Setting}]. Value selected: {(userSelectedSettingsValues.ContainsKey(constraint.Setting) ? userSelectedSettingsValues[constraint.Setting] : "null")}");
					}
				}
				this.Response.StatusCode = HttpStatusCode.BadRequest;
				return Error(WesError.InvalidArgument("Settings", "Scan settings provided are invalid..."), callback, HttpStatusCode.BadRequest);
			}

			var destinations = requestBody.Get<List<SelectedScanProfileDestination>>("Destinations");
			// At least one destination is required; null and empty lists are both rejected.
			if (destinations == null || destinations.Count == 0)
			{
				return Error(WesError.MissingArgument("Destination", "no destination params returned... [Param: Destinations]"), callback);
			}

			// When user settings storage exists, profile usage is recorded with the current time
			// and each destination's entered values are saved. All of this happens before the
			// ticket is created.
			if (this.Watchdoc.UserSettings != null)
			{
				var profileId = requestBody.Get<string>("SelectedProfile");
				if (!string.IsNullOrEmpty(profileId))
				{
					await this.Watchdoc.UserSettings.AddOrUpdateScanProfileUsage(this.UserToken, this.WesSession.WesInstance.Id, profileId, SystemClock.Instance.GetCurrentInstant(), this.Cancellation);
				}

				var saveSettingsTasks = new Task[destinations.Count];

				for (var i = 0; i < destinations.Count; i++)
				{
					var selectedDestination = destinations[i];
					var destSettings = new DestinationSettings();

					// Every saved destination value is paired with this fixed priority.
					const int PRIO = 10;

					var mail = selectedDestination.Mail;
					if (mail != null)
					{
						destSettings.CcMails = (mail.CopyMails.ToList(jv => jv.As<string>()), PRIO);
						destSettings.FileName = (mail.FileName.As<string>(), PRIO);
						destSettings.MailBody = (mail.BodyMessage.As<string>(), PRIO);
						destSettings.MailObject = (mail.MailObject.As<string>(), PRIO);
						destSettings.ToMails = (mail.ToMails.ToList(jv => jv.As<string>()), PRIO);
					}

					var folder = selectedDestination.Folder;
					if (folder != null)
					{
						// When a destination carries both mail and folder parts, the folder's
						// FileName overwrites the one set from mail.
						destSettings.FileName = (folder.FileName.As<string>(), PRIO);
						destSettings.Subfolder = (folder.Subfolder.As<string>(), PRIO);
					}

					saveSettingsTasks[i] = this.Watchdoc.UserSettings.AddOrUpdateScanDestinationSettings(this.UserToken, destSettings, this.Cancellation);
				}

				// The per-destination saves run concurrently. WhenAll waits for all of them and
				// surfaces any failure, which then reaches OnUnhandledError.
				await Task.WhenAll(saveSettingsTasks);
			}

			var propertiesObject = new JsonObject();
			string hashToken = string.Empty;
			// The ticket's hash token is a nonce built from domain and Account, whereas the reply
			// nonces use Name. With no user token, it stays empty and no FullName is logged.
			if (this.UserToken != null)
			{
				hashToken = this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Account);
				propertiesObject.Set("FullName", this.UserToken.FullName);
			}
			string fileName = null;
			// The base file name comes from the first Mail or Folder destination whose FileName is
			// non-empty. Other destination types leave the search running.
			foreach (var selectedDestination in destinations)
			{
				switch (selectedDestination.SelectedDestinationType)
				{
					case DestinationType.Mail:
					{
						var scanToMail = selectedDestination.Mail;
						fileName = scanToMail?.FileName.As<string>();

						break;
					}
					case DestinationType.Folder:
					{
						var scanToFolder = selectedDestination.Folder;
						fileName = scanToFolder?.FileName.As<string>();

						break;
					}
				}

				if (!string.IsNullOrEmpty(fileName)) break;
			}
			// A whitespace-only name stops the search above but is replaced by Scan here, as is a
			// missing one.
			if(string.IsNullOrWhiteSpace(fileName)) fileName = "Scan";
			fileName = ScanFileSender.GetCustomFileName(fileName, WesAction.Scan.ToString(),
				this.Queue.Id, this.UserToken);

			// The post-processor id travels inside the submitted settings and is copied onto the
			// ticket.
			var newScanTicket = new ScanTicket
			{
				Id = await this.GetNewTicketId(),
				HashToken = hashToken,
				QueueId = this.QueueId,
				Status = ScanTicket.STATUS_STARTED,
				BaseFileName = fileName,
				Destinations = destinations,
				HalLogEntry = propertiesObject,
				UserSelectedSettings = userSelectedSettingsValues,
				PostProcessingId = userSelectedSettingsValues.Get<string>(ScanPostProcessor.Tokens.PostProcessorIdKey)
			};

			// The ticket is stored with STATUS_STARTED before the device call, so it exists even
			// if the device step then fails.
			await this.ScanHandler.ScanTicketManager.CreateScanTicketAsync(newScanTicket.Id, newScanTicket, this.UserToken, this.Cancellation);

			//Start Scanning
			var (res, message, id, jsonDialog) = await this.StartScanning(userSelectedSettingsValues, destinations, newScanTicket.Id, hashToken, fileSimu);

			// A dialog object from the device step takes precedence over the result flag. It is
			// returned with a fresh nonce, and the ticket id is not sent.
			if (!jsonDialog.IsNullOrMissing())
			{
				jsonDialog.Add("Nonce", this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null);
				return WesJson(jsonDialog, callback);
			}

			// A failure without a dialog becomes InvalidOperation, which Error maps to 400.
			if (!res)
			{
				var error = new WesError { Code = WesErrorCode.InvalidOperation, Reason = message, Message = message };
				return this.Error(error, callback);
			}

			return this.WesJson(
				new { ScanTicketId = newScanTicket.Id, Nonce = (this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null) },
				callback
			);
		}

		[HttpPost]
		public async Task<DspResult> SaveUserSettings()
		{
			var callback = this.Request.Params.AsString("callback");

			var loggedIn = await this.CheckLogin(this.Request, this.UserToken);
			if (!loggedIn)
			{
				return Error(WesError.InvalidSessionId("Invalid session id, please login again"), callback);
			}

			// Only the handler is required here, not its profile manager or ticket manager.
			if (this.ScanHandler == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] WesScan seems disabled on queue...");
				return Error(WesError.ConfigError("WesScanDisabled", $"WES Scan does not seems to be enabled on {this.QueueId}"), callback, HttpStatusCode.InternalServerError);
			}

			var requestBody = this.Request.GetBodyAsJson().AsObject();

			// "Settings" : ["Setting1", "Setting2"] 
			var settingsToKeep = requestBody.GetArray("Settings").ToList<string>();
			var storedSettings = new JsonObject();
			foreach (var setting in settingsToKeep)
			{
				if (string.IsNullOrEmpty(setting)) continue;
				var value = requestBody.GetValue(setting);
				storedSettings.Add(setting, value);
			}

			await this.ScanHandler.StoreUserSettings(this.UserToken, storedSettings, this.Cancellation);

			// This reply uses Json rather than WesJson, so no JSONP callback is applied and the
			// reply is not dumped to the session log.
			return this.Json(new
			{
				Success = true,
				Nonce = (this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null)
			});
		}

		/// <summary>
		/// Collects every enum type declared in the given namespace inside the assembly that
		/// contains this method, since GetExecutingAssembly refers to that assembly and not to a
		/// derived controller's assembly.
		/// </summary>
		public Dictionary<string, int> BuildEnumsLookupTable(string modelsNamespace)
		{
			if (string.IsNullOrEmpty(modelsNamespace)) return new Dictionary<string, int>();
			var enums = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.Namespace == modelsNamespace && typeof(Enum).IsAssignableFrom(t)).ToList();
			return BuildEnumsLookupTable(enums);
		}

		public virtual Dictionary<string, ReverseLookUpTableSettingOutput> BuildReverseLookupTable()
		{
			return new Dictionary<string, ReverseLookUpTableSettingOutput>();
		}

		public Dictionary<string, int> BuildEnumsLookupTable(List<Type> enums)
		{
			Contract.NotNull(enums, nameof(enums));
			
			var table = new Dictionary<string, int>();
			// Enums are merged into one flat table keyed by member name. When two enums share a
			// member name, the one processed later overwrites the earlier number.
			foreach (var theEnum in enums)
			{
				AddToLookupTable(theEnum, table);
			}
			return table;
		}

		/// <summary>
		/// Non-enum types throw. The cast to int unboxes the enum value, which requires int as the
		/// underlying type, so an enum over another integral type throws InvalidCastException.
		/// </summary>
		public void AddToLookupTable(Type theEnum, Dictionary<string, int> table)
		{
			if (!typeof(Enum).IsAssignableFrom(theEnum))
			{
				throw new InvalidOperationException("only enums are supported");
			}

			var values = Enum.GetValues(theEnum);
			foreach (var val in values)
			{
				var name = val.ToString();
				var num = (int)val;
				table[name] = num;
			}
		}

		/// <summary>
		/// For each key of the second dictionary, the result keeps that dictionary's entry whenever
		/// ScanDestinations.AreEqual says it differs from the first dictionary's entry under the
		/// same key. A key absent from the first dictionary makes the whole result null. Callers
		/// pass AvailableDestinations first and AvailableUserDestinations second; for example, keys
		/// {a, b} where only b differs yield {b}.
		/// </summary>
		private Dictionary<string, ScanProfileDestination> GetModifiedDestinations(
			Dictionary<string, ScanProfileDestination> unchangedDestinations, Dictionary<string, ScanProfileDestination> maybeChangedDestinations)
		{
			var modifiedDestinations = new Dictionary<string, ScanProfileDestination>();
			foreach (var destinationId in maybeChangedDestinations.Keys)
			{
				if (!unchangedDestinations.ContainsKey(destinationId))
				{
					if (Sioux.IsWarning)
						Sioux.Warning($"Unexpected destinations. AvailableDestinations and AvailableUserDestinations to have the same destinationIds but AvailableDestinations does not contains destination of id '{destinationId}'");
					return null;
				}

				var isEqual = this.Watchdoc.ScanDestinations.AreEqual(maybeChangedDestinations[destinationId],
					unchangedDestinations[destinationId]);
				if (!isEqual)
				{
					modifiedDestinations.Add(destinationId, maybeChangedDestinations[destinationId]);
				}
			}

			return modifiedDestinations;
		}
	}
}
