/*
 * Loads a user's scan profiles from ScanProfileStore, rebuilds each child profile on top of its
 * parent chain, and saves new or edited child profiles that keep only the settings that differ
 * from their parent. Reading goes from GetProfiles to RecomposeProfiles, which walks the tree
 * downward from root profiles and calls CheckAndRecomposeProfile to merge each child with its
 * already merged parent. When the parent's version has moved on, DealWithParentUpgrate runs first.
 * Children whose parent is never reached are deleted as orphans. The public create and update
 * methods reload the profiles first, compare the parent's ProfileVersion with the child's
 * ParentProfileVersion where a parent is involved, trim the child, set its ProfileVersion and
 * store it. Nothing is cached between calls; the only shared state is the instance and its store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Runtime.Comparison;

namespace Renvolia.WES.Scan
{
	public class ScanProfileManager
	{
		/// <summary>
		/// Shared logging sink for every manager; each call site tests the level flag before
		/// building its message, so the interpolation costs nothing when that level is off.
		/// </summary>
		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("SCAN", nameof(ScanProfileManager));

		public WesInstance Instance { get; }

		/// <summary>
		/// Null when no instance was given, so log lines still format.
		/// </summary>
		public string InstanceId => this.Instance?.Id;

		public ScanProfileStore ScanProfileStore { get; }

		public ScanProfileManager(UserSettingsManager userSettings, WesInstance instance)
		{
			this.Instance = instance;
			// The store is bound to the same settings and instance for the life of this manager.
			this.ScanProfileStore = new ScanProfileStore(userSettings, instance);
		}

		/// <summary>
		/// Returns the full, merged profiles keyed by profile id, and never null. getDestinations
		/// is only called for root profiles and may be null, in which case the destination lists
		/// read from the store are kept. Reading has a side effect: any orphan child found is
		/// deleted from the store before the result is returned.
		/// </summary>
		public async Task<Dictionary<string, ScanProfile>> GetProfiles(Renvolia.Authentication.Token token, Func<ValueTuple<string, string>, ValueTuple<List<string>, List<string>>> getDestinations, string culture, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Instance[{this.InstanceId}] listing scanProfile for user={token}");

			var partialProfiles = await this.ScanProfileStore.GetAllProfilesForUser(token, ct);
			// Nothing to recompose, so an empty dictionary is returned without calling
			// RecomposeProfiles or deleting anything.
			if (partialProfiles == null || partialProfiles.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] found no profiles for user={token}");
				return new Dictionary<string, ScanProfile>();
			}

			var (result, orphans) = this.RecomposeProfiles(partialProfiles, getDestinations, culture);
			if (Sioux.IsDebug) Sioux.Debug($"Instance[{this.InstanceId}] found {partialProfiles.Count} profiles, {result?.Count ?? 0} full profiles and {orphans?.Count ?? 0} orphans");

			if (orphans.Count > 0)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] found {orphans.Count} orphan scan profiles in scanInstance={this.InstanceId} for user={token?.Account}, deleting it");
				// All orphans are removed in a single store call, each identified by its Id and
				// ProfileType pair.
				await this.ScanProfileStore.DeleteProfiles(token, orphans.Select(p => (p.Id, p.ProfileType)).ToList(), ct);

				// no need to delete orphan files, if ever found (one day), the second loading will delete them
			}

			return result;
		}

		/// <summary>
		/// Same as GetProfiles, then replaces labels that start with "$WML" by text from the web
		/// client language pack for culture.
		/// </summary>
		public async Task<Dictionary<string, ScanProfile>> GetProfilesTranslated(Renvolia.Authentication.Token token, Func<ValueTuple<string, string>, ValueTuple<List<string>, List<string>>> getDestinations, string culture, CancellationToken ct)
		{
			var profiles = await this.GetProfiles(token, getDestinations, culture, ct);

			this.TranslateProfiles(profiles, culture);

			return profiles;
		}

		private void TranslateProfiles(Dictionary<string, ScanProfile> profiles, string culture)
		{
			// A null culture falls back to the application's default culture, so a pack is always
			// looked up.
			var languagePackWeb = Globalization.Wml.WmlMessages.GetResolver("webclient").GetLanguagePack(culture ?? Globalization.Wml.WmlMessages.CurrentApplication.DefaultCulture, false);
			foreach ((var _, var scanProfile) in profiles)
			{
				this.TranslateProfile(languagePackWeb, scanProfile);
			}
		}

		private void TranslateProfile(Globalization.Wml.WmlLanguagePack pack, ScanProfile scanProfile)
		{
			var reference = scanProfile.Label;
			// Only labels starting with the ordinal "$WML" prefix are resource references; other
			// labels, and null ones, are left untouched.
			if (reference != null && reference.StartsWith("$WML", StringComparison.Ordinal))
			{
				// Substring(5) drops the four prefix characters plus the one that follows them,
				// and the remainder is used as the message key.
				reference = reference.Substring(5);
				var translation = pack.GetMessage(reference);
				// When the pack hands back the key itself, the label keeps its original prefixed
				// form instead of being replaced by the bare key.
				if (!string.Equals(translation, reference))
				{
					scanProfile.Label = translation;
				}
			}
		}

		/// <summary>
		/// Stores a profile as given after checks. It fails without storing when Values is null or
		/// empty, and a missing Id gets a plain GUID. The version becomes the stored version plus
		/// one, or 1 for a new id; for example, stored version 4 becomes 5. When a parent is named,
		/// it must exist among the user's profiles and the child is trimmed against it by
		/// CleanupProfile.
		/// </summary>
		public async Task<(bool Success, string Error)> CreateOrUpdateProfile(Renvolia.Authentication.Token token, ScanProfile profile, CancellationToken ct)
		{
			Contract.NotNull(profile);

			if (profile.Values == null || profile.Values.Count == 0)
			{
				if (Sioux.IsInfo) Sioux.Info($"Instance[{this.InstanceId}] cannot create or update profile, no profile values provided");
				return (false, "No profile values provided...");
			}

			if (string.IsNullOrEmpty(profile.Id))
			{
				profile.Id = Guid.NewGuid().ToString();
			}
			if (Sioux.IsDebug) Sioux.Debug($"Instance[{this.InstanceId}] will create or update profile[{profile.Id}]");

			// figure out the version of the other profile
			var oldProfiles = await this.GetProfiles(token, null, null, ct);
			if (oldProfiles.TryGetValue(profile.Id, out var originalProfile))
			{
				profile.ProfileVersion = originalProfile.ProfileVersion + 1;
			}
			else
			{
				profile.ProfileVersion = 1;
			}

			if (!string.IsNullOrEmpty(profile.ParentProfileId))
			{
				if (!oldProfiles.TryGetValue(profile.ParentProfileId, out var parentProfile))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] cannot create or update profile[{profile.Id}], could not find parent profile {profile.ParentProfileId}");
					return (false, $"Could not find parent profile[{profile.ParentProfileId}] referenced by profile[{profile.Id}].");
				}

				// CleanupProfile returns a new object, so from here on the stored profile is the
				// trimmed copy, not the caller's instance.
				profile = this.CleanupProfile(profile, parentProfile);
				if (profile == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] could not create new profile, could not clean it up...");
					return (false, "profileCleanup failed...");
				}
			}

			await this.ScanProfileStore.AddOrUpdateProfile(token, profile, ct);

			if (Sioux.IsInfo) Sioux.Info($"Instance[{this.InstanceId}] successfully created or updated profile[{profile.Id}]");

			return (true, null);
		}

		/// <summary>
		/// Creates a child profile whose settings are the defaultValues that differ from the
		/// parent. A missing Id gets a GUID with a "scn_" prefix. Before creating, every loaded
		/// profile has its CanBeInherited flag set from the second item of getProfileStatus, and
		/// those flags travel back in the returned dictionary.
		/// </summary>
		public async Task<(bool Success, string Error, string NewProfileId, Dictionary<string, ScanProfile> Profiles)> CreateUserProfileFromDefaultValues(Renvolia.Authentication.Token token, ScanProfile profile, JsonObject defaultValues, Func<ValueTuple<string, string>, ValueTuple<List<string>, List<string>>> getDestinations, Func<ScanProfile, string, ValueTuple<bool, bool, string>> getProfileStatus, string culture, CancellationToken ct)
		{
			Contract.NotNull(token);
			Contract.NotNull(profile);
			Contract.NotNull(defaultValues);

			if (string.IsNullOrEmpty(profile.Id))
			{
				profile.Id = $"scn_{Guid.NewGuid()}";
			}
			if (Sioux.IsDebug) Sioux.Debug($"Instance[{this.InstanceId}] will create a new profile[{profile.Id}] by applying {defaultValues.Count} defaultValues to parentProfile[{profile.ParentProfileId}]");

			var profiles = await this.GetProfiles(token, getDestinations, culture, ct);
			foreach (var p in profiles.Values)
			{
				var canBeInherited = getProfileStatus.Invoke(p, culture).Item2;
				p.CanBeInherited = canBeInherited;
			}

			// Starting at 0 means the shared path's increment stores the new profile with version
			// 1.
			profile.ProfileVersion = 0;

			// create the new profile...
			return await this.CreateOrUpdateProfileFromDefaultValues(token, profile, defaultValues, profiles, culture, ct);
		}

		/// <summary>
		/// Edits an existing profile. The profile is looked up among the merged profiles, given the
		/// caller's destination choices, and passed to the shared path. That path rebuilds its
		/// stored values from defaultValues alone and stores it with its current version plus one.
		/// On failure, the loaded profiles are still returned alongside the error.
		/// </summary>
		public async Task<(bool Success, string Error, string NewProfileId, Dictionary<string, ScanProfile> Profiles)> UpdateUserProfileWithDefaultValues(Renvolia.Authentication.Token token, string profileId, JsonObject defaultValues, Dictionary<string, ScanProfileDestination> changedDestinations, List<string> selectedDestinationIds, Func<ValueTuple<string, string>, ValueTuple<List<string>, List<string>>> getDestinations, string culture, CancellationToken ct)
		{
			Contract.NotNull(token);
			Contract.NotNull(profileId);
			Contract.NotNull(defaultValues);

			var profiles = await this.GetProfiles(token, getDestinations, culture, ct);
			if (!profiles.TryGetValue(profileId, out var originalProfile))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] Cannot update profile, could not find original profile with id={profileId}");
				return (false, $"could not find profile {profileId}", default(string), profiles);
			}
			if (Sioux.IsDebug) Sioux.Debug($"Instance[{this.InstanceId}] will update profile[{originalProfile.Id}] by applying {defaultValues.Count} defaultValues to parentProfile[{originalProfile.ParentProfileId}]");

			// keep a track of the selected destinations, those will be applied after the profile is validated
			originalProfile.SelectedDestinationIds = selectedDestinationIds;
			originalProfile.ModifiedDestinations = changedDestinations;

			// create the new profile...
			return await this.CreateOrUpdateProfileFromDefaultValues(token, originalProfile, defaultValues, profiles, culture, ct);
		}

		/// <summary>
		/// Shared create and update path. ParentProfileId must be set, because TryGetValue throws
		/// on a null key. The write is rejected when the parent is missing, or when the parent's
		/// ProfileVersion differs from the child's ParentProfileVersion, so values picked against
		/// an older parent are never saved. On success the profile is stored, merged with its
		/// parent again so the dictionary holds the full view under profile.Id, and every profile
		/// is translated.
		/// </summary>
		internal async Task<(bool Success, string Error, string NewProfileId, Dictionary<string, ScanProfile> Profiles)> CreateOrUpdateProfileFromDefaultValues(Renvolia.Authentication.Token token,  ScanProfile profile, JsonObject defaultValues, Dictionary<string, ScanProfile> profiles, string culture, CancellationToken ct)
		{
			Contract.NotNull(token);
			Contract.NotNull(profile);
			Contract.NotNull(profiles);
			Contract.NotNull(defaultValues);

			// ensure that the parentProfile exists
			if (!profiles.TryGetValue(profile.ParentProfileId, out var parentProfile))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] create or update profile failed, could not find parent profile {profile.ParentProfileId}");
				return (false, $"could not find parent profile {profile.ParentProfileId}", default(string), profiles);
			}

			// ensure that the parent profile has not changed
			if (parentProfile.ProfileVersion != profile.ParentProfileVersion)
			{
				// we've lost the parent information, when setting these values...
				if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] create or update profile failed, parent profile version does not match the one mentionned in profile...");
				return (false, "parent was updated", default(string), profiles);
			}

			// insert the default values into the profile
			profile = this.InsertDefaultValues(defaultValues, profile, parentProfile.Values);
			if (profile == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] create or update profile failed, error while setting default values");
				return (false, "profileCleanup failed...", default(string), profiles);
			}

			// check if the profile has at least 1 destination selected, if not, copy it from the parent profile
			if (profile.AvailableDestinationIds == null || profile.AvailableDestinationIds.Count == 0)
			{
				profile.AvailableDestinationIds = parentProfile.AvailableDestinationIds;
			}

			if (profile.SelectedDestinationIds == null || profile.SelectedDestinationIds.Count == 0)
			{
				// This assigns the parent's list instance itself, not a copy.
				profile.SelectedDestinationIds = parentProfile.SelectedDestinationIds;
			}

			// increment the version of the profile
			profile.ProfileVersion++;

			// The stored object is the trimmed one, holding only overrides.
			await this.ScanProfileStore.AddOrUpdateProfile(token, profile, ct);

			if (Sioux.IsInfo) Sioux.Info($"Instance[{this.InstanceId}] successfully created or updated profile[{profile.Id}]");

			// return the new profile
			profile = CheckAndRecomposeProfile(profile, parentProfile);
			profiles[profile.Id] = profile;

			this.TranslateProfiles(profiles, culture);

			return (true, null, profile.Id, profiles);
		}


		/// <summary>
		/// Deletes without loading or checking children; a child left without its parent is removed
		/// as an orphan on a later GetProfiles.
		/// </summary>
		public Task DeleteProfile(Renvolia.Authentication.Token token, string profileId, ProfileType profileType, CancellationToken ct)
		{
			Contract.NotNull(profileId);
			if (Sioux.IsInfo) Sioux.Info($"Instance[{this.InstanceId}] will delete profile[{profileId}] (profileType={profileType})");
			return this.ScanProfileStore.DeleteProfile(token, profileId, profileType, ct);
		}

		#region Internal

		/// <summary>
		/// Recompose profiles given by ScanProfileStore and separate orphans from profiles
		/// </summary>
		internal (Dictionary<string, ScanProfile> Profiles, List<ScanProfile> Orphans) RecomposeProfiles(Dictionary<string, ScanProfile> partialProfiles, Func<(string, string), (List<string>, List<string>)> getDestinations, string culture)
		{
			Contract.NotNull(partialProfiles);

			if (Sioux.IsDebug) Sioux.Debug($"Instance[{this.InstanceId}] trying to recompose {partialProfiles.Count} partial profile(s)");
			// cache maps a parent id to the children waiting to be merged, while fullProfiles
			// collects finished profiles keyed by their own Id; both use ordinal keys.
			var cache = new Dictionary<string, List<ScanProfile>>(partialProfiles.Count, StringComparer.Ordinal);
			var fullProfiles = new Dictionary<string, ScanProfile>(partialProfiles.Count, StringComparer.Ordinal);
			foreach ((var numberId, var profile) in partialProfiles)
			{
				// A profile without a parent is already complete; Add throws when two root
				// profiles share an Id.
				if (string.IsNullOrEmpty(profile.ParentProfileId))
				{
					if (getDestinations != null)
					{
						// only load the destinations for parent profiles
						var (available, selected) = getDestinations((profile.Id, culture));
						profile.AvailableDestinationIds = available;
						profile.SelectedDestinationIds = selected;
					}

					fullProfiles.Add(profile.Id, profile);
				}
				else if (!cache.TryGetValue(profile.ParentProfileId, out var brothers))
				{
					brothers = new List<ScanProfile>();
					cache[profile.ParentProfileId] = brothers;
					brothers.Add(profile);
				}
				else
				{
					brothers.Add(profile);
				}
			}

			// fullProfiles now contains all profiles that don't have parents
			// we're going to examine recursively examine subprofiles to reconstruct them

			// first pass will use parent profiles that don't have parents themselve
			var profileIds = fullProfiles.Keys.ToList();

			// use cache to merge the child profiles with adequate parent profiles
			while (profileIds.Count > 0 && cache.Count > 0)
			{
				var nextProfileIds = new List<string>();

				foreach (var profileId in profileIds)
				{
					if (cache.TryGetValue(profileId, out var children))
					{
						// we can merge these profiles, they have the same parent
						// we'll check that the children profiles match to the one mentionned in the parent one...
						cache.Remove(profileId);
						var subProfiles = fullProfiles[profileId];
						foreach (var child in children)
						{
							// The child's entry is keyed by its own Id, and that key is what the
							// next round looks up in cache.
							fullProfiles[child.Id] = this.CheckAndRecomposeProfile(child, subProfiles);

							// next iteration, try to merge it with subprofiles, if there are any
							nextProfileIds.Add(child.Id);
						}
					}
				}
				// The loop stops when a level has no children or when every waiting child has been
				// placed.
				profileIds = nextProfileIds;
			}

			// old child profile with parents that don't exist anymore, they will be deleted
			var orphans = cache.SelectMany(kvp => kvp.Value).ToList();

			return (fullProfiles, orphans);
		}

		/// <summary>
		/// Builds a new ByUser profile from profileShell's identity and destination fields. Its
		/// Values hold only the defaultValues entries that change something. A key is skipped when
		/// the parent lacks the setting, when the value equals the parent's default (a null or JSON
		/// null value counts as equal when the parent has no default), or when the parent does not
		/// allow the value. IsValid is always true on the result.
		/// </summary>
		internal ScanProfile InsertDefaultValues(JsonObject defaultValues, ScanProfile profileShell, Dictionary<string, ScanSettingValues> parentValues)
		{
			Contract.NotNull(defaultValues);
			Contract.NotNull(profileShell);
			Contract.NotNull(parentValues);

			var profileValues = new Dictionary<string, ScanSettingValues>();
			foreach ((var key, var value) in defaultValues)
			{
				if (!parentValues.TryGetValue(key, out var parentInfo))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Profile[{profileShell.Id}] Error while inserting default values, parentValues does not contains key " + key);
					continue;
				}

				var existingDefaultValue = parentInfo.GetDefaultValue();
				if (existingDefaultValue?.Equals(value) ?? ((value == null) || value.IsNull))
				{
					// identical -> skip
					continue;
				}

				// check if the default value is assignable...
				if (!parentInfo.IsValueAvailable(value))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Profile[{profileShell.Id}] Error while inserting default values, value {value} is not assignable in parent for key {key}");
					continue;
				}

				// The parent's setting, with its display flag and position, is handed to
				// ScanSettingsComputer.TryAssignDefaultValue to produce the child's entry.
				profileValues[key] = ScanSettingsComputer.TryAssignDefaultValue(parentInfo, value, parentInfo.ShouldBeDisplayed, parentInfo.DisplayPosition);
			}

			// create the updated profile
			return new ScanProfile()
			{
				Id = profileShell.Id,
				CanBeInherited = profileShell.CanBeInherited,
				IsValid = true,
				Label = profileShell.Label,
				ParentProfileId = profileShell.ParentProfileId,
				ParentProfileVersion = profileShell.ParentProfileVersion,
				ProfileType = ProfileType.ByUser,
				ProfileVersion = profileShell.ProfileVersion,
				SelectedDestinationIds = profileShell.SelectedDestinationIds,
				AvailableDestinationIds = profileShell.AvailableDestinationIds,
				ModifiedDestinations = profileShell.ModifiedDestinations,
				Values = profileValues,
			};
		}

		/// <summary>
		/// Returns a trimmed copy of a child profile edited against parentProfile. It returns null
		/// when parentProfile is not its parent, cannot be inherited, or has moved past the version
		/// the child was made from. Only keys present in both profiles and different from the
		/// parent are kept; keys found on one side only are dropped, so they come from the parent
		/// again on recomposition.
		/// </summary>
		internal ScanProfile CleanupProfile(ScanProfile profile, ScanProfile parentProfile)
		{
			Contract.NotNull(profile);
			Contract.NotNull(parentProfile);

			if (profile.ParentProfileId != parentProfile.Id)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot cleanup profile {profile.Id}, parentProfileId is invalid...");
				return null;
			}

			if (!parentProfile.CanBeInherited)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot cleanup profile {profile.Id}, parentProfile cannot be inherited");
				return null;
			}

			if (parentProfile.ProfileVersion != profile.ParentProfileVersion)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot cleanup profile {profile.Id}, parentProfile version differs from original profile version");
				return null;
			}

			var allKeys = parentProfile.Values.Keys.ToHashSet();
			foreach (var key in profile.Values.Keys)
			{
				allKeys.Add(key);
			}

			// cleanup profile should:
			// - keep the min & max for numeric profiles (-min and -max)
			// - remove the values that are not valid anymore for closed value profiles (-values)
			var profileValues = new Dictionary<string, ScanSettingValues>(StringComparer.Ordinal);
			foreach (var key in allKeys)
			{
				parentProfile.Values.TryGetValue(key, out var parentValues);
				profile.Values.TryGetValue(key, out var childValues);

				if (parentValues == null || childValues == null)
				{
					// nothing to do
					continue;
				}

				// Equal entries are dropped, so the stored child keeps only real overrides.
				if (ModelComparer.Equals<ScanSettingValues>(parentValues, childValues))
				{
					// nothing to do
					continue;
				}

				switch (childValues.Type)
				{
					case ScanSettingValues.ScanSettingType.ClosedSet:
					{
						// remove the available values that are not part of the parent set
						if (childValues.AvailableValues == null)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Key[{key}] profile value is invalid, using parent value...");
							continue;
						}

						// keeping track of default value
						int? newDefaultValue = null;
						var validValues = new List<JsonValue>(childValues.AvailableValues.Count);
						// Filters the child's list to the values the parent allows and finds the
						// default's position again in the filtered list. Example: the parent
						// allows 150, 300 and 600, and the child lists 300 and 1200 with default
						// 1200. The result is [300] with no default.
						foreach (var value in childValues.AvailableValues)
						{
							if (parentValues.IsValueAvailable(value))
							{
								validValues.Add(value);
								if (value != null && value.Equals(childValues.DefaultValue))
								{
									newDefaultValue = validValues.Count - 1;
								}
							}
						}

						// An empty filtered list is not rejected here; it is stored as it is.
						profileValues[key] = ScanSettingValues.FromValues(validValues, childValues.ShouldBeDisplayed, newDefaultValue, childValues.DisplayPosition);
						break;
					}

					case ScanSettingValues.ScanSettingType.RangeInteger:
					case ScanSettingValues.ScanSettingType.RangeFloat:
					{
						// remove min/max that are not acceptable for parent range
						if ((childValues.Min?.IsNull ?? true) || (childValues.Max?.IsNull ?? true) || childValues.Min > childValues.Max)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Key[{key}] profile value is invalid, using parent value...");
							continue;
						}

						// The range must fit the parent. A closed-set parent, an end the parent
						// does not allow, or a set default the parent does not allow each drop the
						// key.
						if (parentValues.Type == ScanSettingValues.ScanSettingType.ClosedSet || !parentValues.IsValueAvailable(childValues.Min) || !parentValues.IsValueAvailable(childValues.Max) || !(childValues.DefaultValue?.IsNull ?? true) && !parentValues.IsValueAvailable(childValues.DefaultValue))
						{
							if (Sioux.IsWarning) Sioux.Warning($"Key[{key}] child values are not fully available on parent values...");
							continue;
						}

						profileValues[key] = childValues;
						break;
					}

					default:
						// Any other setting type aborts the whole cleanup with an exception
						// instead of returning null.
						throw new InvalidOperationException($"Invalid profileType: {childValues.Type}");
				}
			}

			// The copy is stamped with the parent's current version and id, so it passes the
			// version check on the next recomposition.
			return new ScanProfile()
			{
				CanBeInherited = profile.CanBeInherited,
				Id = profile.Id,
				IsValid = true,
				Label = profile.Label,
				ParentProfileVersion = parentProfile.ProfileVersion,
				ParentProfileId = parentProfile.Id,
				ProfileType = profile.ProfileType,
				ProfileVersion = profile.ProfileVersion,
				Values = profileValues,
			};
		}

		/// <summary>
		/// Merges a child with its parent into a new profile. A mismatched parent id throws, and a
		/// child made against an older parent version is first sanitized by DealWithParentUpgrate.
		/// A key found only in the parent or only in the child is taken as it is, while a key in
		/// both goes through MergeValues. IsValid turns false if the child was already invalid or
		/// any merge fails. Available destinations always come from the parent.
		/// </summary>
		internal ScanProfile CheckAndRecomposeProfile(ScanProfile child, ScanProfile parent)
		{
			Contract.NotNull(child);
			Contract.NotNull(parent);

			if (child.ParentProfileId != parent.Id)
			{
				// invalid association
				throw new InvalidOperationException($"Cannot recompose profile, parentId is {child.ParentProfileId} while id of parent object is {parent.Id}");
			}

			// The passed child is changed in place here, so the merge loop below sees an empty set
			// of overrides.
			if (child.Values == null)
			{
				// ensure that it is not null
				child.Values = new Dictionary<string, ScanSettingValues>();
			}

			// check if the child profile refers to the parent profile's version
			if (child.ParentProfileVersion != parent.ProfileVersion)
			{
				// child is the wrong version!
				// we need to sanitize all the invalid values that are not part of parent anymore
				child = this.DealWithParentUpgrate(child, parent);
			}

			// MergeSelectedDestinations rejects null lists, so parent and child must both carry
			// destination lists by this point.
			var selectedDestinationIds = this.MergeSelectedDestinations(parent.AvailableDestinationIds, parent.SelectedDestinationIds, child.SelectedDestinationIds);

			var recomposed = new ScanProfile()
			{
				Id = child.Id,
				CanBeInherited = child.CanBeInherited,
				Label = child.Label,
				ParentProfileId = parent.Id,
				ParentProfileVersion = parent.ProfileVersion,
				ProfileVersion = child.ProfileVersion,
				ProfileType = child.ProfileType,
				InvalidValues = child.InvalidValues,
				AvailableDestinationIds = parent.AvailableDestinationIds,
				SelectedDestinationIds = selectedDestinationIds,
				ModifiedDestinations = child.ModifiedDestinations,
				Values = new Dictionary<string, ScanSettingValues>(StringComparer.Ordinal),
			};

			var isValid = child.IsValid;

			// Because every parent key is included, the result holds the parent's full set, and
			// the next level of children merges against it.
			var allSettings = parent.Values.Keys.ToHashSet();
			foreach (var key in child.Values.Keys)
			{
				allSettings.Add(key);
			}

			foreach (var key in allSettings)
			{
				parent.Values.TryGetValue(key, out var parentValues);
				child.Values.TryGetValue(key, out var childValues);

				if (parentValues == null && childValues == null)
				{
					continue;
				}

				if (childValues == null)
				{
					recomposed.Values[key] = parentValues; // nothing to merge, isValid = true
				}
				else if (parentValues == null)
				{
					recomposed.Values[key] = childValues;
				}
				else
				{
					// we have both values here, we'll check how to handle them
					var (newValues, newIsValid) = this.MergeValues(key, parentValues, childValues);
					recomposed.Values[key] = newValues;
					isValid = isValid && newIsValid;
				}
			}

			recomposed.IsValid = isValid;

			return recomposed;
		}

		/// <summary>
		/// Keeps the child's selected destinations that the parent offers, in the child's order;
		/// when none survive, it returns the parent's selection list itself. Example: the parent
		/// offers a, b and c and selects a. A child selecting b and z gets [b], and a child
		/// selecting only z gets [a]. All three lists must be non-null.
		/// </summary>
		internal List<string> MergeSelectedDestinations(List<string> parentAvailable, List<string> parentSelected, List<string> childSelected)
		{
			Contract.NotNull(parentAvailable);
			Contract.NotNull(parentSelected);
			Contract.NotNull(childSelected);

			var allAvailable = parentAvailable.ToHashSet();

			var validSelected = new List<string>(childSelected.Count);

			foreach (var selected in childSelected)
			{
				if (allAvailable.Contains(selected))
				{
					validSelected.Add(selected);
				}
			}

			if (validSelected.Count == 0)
			{
				validSelected = parentSelected;
			}

			return validSelected;
		}

		/// <summary>
		/// Sanitizes a child whose ParentProfileVersion differs from its parent's ProfileVersion.
		/// Keys the parent lacks, keys whose type changed, and malformed or out-of-bounds ranges
		/// are dropped and named in InvalidValues. The result is valid only when the parent is
		/// valid and no key was listed. It carries the parent's current version and id, and the
		/// child's destination lists.
		/// </summary>
		internal ScanProfile DealWithParentUpgrate(ScanProfile child, ScanProfile parent)
		{
			Contract.NotNull(child);
			Contract.NotNull(parent);

			var newSettings = new Dictionary<string, ScanSettingValues>(StringComparer.Ordinal);
			var invalid = new List<string>();
			foreach ((var key, var childSetting) in child.Values)
			{
				if (!parent.Values.TryGetValue(key, out var parentSettings))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] child defines {key}, but not parent, it will be skipped");
					invalid.Add(key);
					continue;
				}

				if (childSetting.Type != parentSettings.Type)
				{
					// this key should be skipped
					if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] value type has changed in parent for {key} parent is {parentSettings.Type} while child is {childSetting.Type}, fallingback to parent vals");
					invalid.Add(key);
					continue;
				}

				// the value is for the same type
				switch (childSetting.Type)
				{
					case ScanSettingValues.ScanSettingType.ClosedSet:
					{
						// figure out the corresponding values
						if (childSetting.AvailableValues == null)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] child values are invalid, fallingback to parent values");
							invalid.Add(key);
							continue;
						}

						// A closed set holding values the parent no longer allows is still kept in
						// filtered form, but its key is also listed as invalid.
						var childValuesAccepted = true;

						int? defaultValueIndex = null;
						var availableValues = new List<JsonValue>();
						for (int i = 0; i < childSetting.AvailableValues.Count; ++i)
						{
							var value = childSetting.AvailableValues[i];
							if (!parentSettings.IsValueAvailable(value))
							{
								// nope!
								childValuesAccepted = false;
							}
							else
							{
								availableValues.Add(value);
								if (value != null && value.Equals(childSetting.DefaultValue))
								{
									defaultValueIndex = availableValues.Count - 1;
								}
							}
						}

						if (!childValuesAccepted)
						{
							invalid.Add(key);
						}

						// The display flag and position come from the parent here, not from the
						// child as they do in CleanupProfile.
						newSettings.Add(key, ScanSettingValues.FromValues(availableValues, parentSettings.ShouldBeDisplayed, defaultValueIndex, parentSettings.DisplayPosition));
						break;
					}

					case ScanSettingValues.ScanSettingType.RangeInteger:
					case ScanSettingValues.ScanSettingType.RangeFloat:
					{
						// A range with an unset end, or with Min above Max, is dropped in favor of
						// the parent.
						if (childSetting.Min == null || childSetting.Max == null || childSetting.Min > childSetting.Max)
						{
							// meh!
							if (Sioux.IsWarning) Sioux.Warning($"Instance[{this.InstanceId}] child values are invalid, fallingback to parent values");
							invalid.Add(key);
							continue;
						}

						// see if the child range is part of the parent range.
						if (!parentSettings.IsValueAvailable(childSetting.Min) || !parentSettings.IsValueAvailable(childSetting.Max))
						{
							// nope!
							invalid.Add(key);
							continue;
						}

						// the new child setting are OK
						newSettings.Add(key, childSetting);
						break;
					}

					default:
						// Any other type aborts the whole recomposition with an exception.
						throw new InvalidOperationException($"Unknow value type {childSetting.Type}");
				}
			}

			return new ScanProfile()
			{
				ProfileType = child.ProfileType,
				CanBeInherited = child.CanBeInherited,
				Id = child.Id,
				IsValid = parent.IsValid && invalid.Count == 0,
				Label = child.Label,
				ParentProfileVersion = parent.ProfileVersion,
				ParentProfileId = parent.Id,
				ProfileVersion = child.ProfileVersion,
				Values = newSettings,
				InvalidValues = invalid,
				AvailableDestinationIds = child.AvailableDestinationIds,
				SelectedDestinationIds = child.SelectedDestinationIds,
			};
		}

		/// <summary>
		/// Merges one setting present in both profiles and reports whether the child's entry could
		/// be used. Every failure returns the parent's setting with false, so the recomposed
		/// profile still has a usable value. A closed-set child is reduced to the values the parent
		/// allows and fails when none remain. A range child needs a range parent and both ends set,
		/// must not be a float range under an integer parent, and must lie inside the parent's
		/// Min..Max. For example, parent 0..100 accepts child 10..50 but not 10..150.
		/// </summary>
		internal (ScanSettingValues MixedValues, bool IsValid) MergeValues(string key, ScanSettingValues parentValues, ScanSettingValues childValues)
		{
			Contract.NotNull(key);
			Contract.NotNull(parentValues);
			Contract.NotNull(childValues);

			// let's check the profile types
			switch (childValues.Type)
			{
				case ScanSettingValues.ScanSettingType.ClosedSet:
				{
					if (childValues.AvailableValues == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Key[{key}] childValues are invalid, using parent values");
						// invalid, we don't handle invalid values here, we just exclude them from the set
						return (parentValues, false);
					}

					// need to keep track of child default value
					var defaultValue = default(int?);
					var newVals = new List<JsonValue>();
					int index = 0;
					foreach (var childVal in childValues.AvailableValues)
					{
						// Same filtering and default re-indexing as in CleanupProfile: if the
						// parent allows 150, 300 and 600, and the child lists 300 and 1200 with
						// default 300, the result is [300] with default index 0.
						if (parentValues.IsValueAvailable(childVal))
						{
							newVals.Add(childVal);
							if (childVal != null && childVal.Equals(childValues.DefaultValue))
							{
								defaultValue = newVals.Count - 1;
							}
						}
						index++;
					}

					if (newVals.Count == 0)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Key[{key}] no child value was accessible in parent values, returning parent values...");
						// lookup parent values instead
						return (parentValues, false);
					}

					return (ScanSettingValues.FromValues(newVals, childValues.ShouldBeDisplayed, defaultValue, childValues.DisplayPosition), true);
				}

				case ScanSettingValues.ScanSettingType.RangeInteger:
				case ScanSettingValues.ScanSettingType.RangeFloat:
				{
					if (parentValues.Type == ScanSettingValues.ScanSettingType.ClosedSet)
					{
						// we can't fit a child range into a set of values
						if (Sioux.IsWarning) Sioux.Warning($"key[{key}] cannot merge profile, parent is closed set and child is range...");
						return (parentValues, false);
					}

					// check that the profile is valid
					if ((childValues.Min?.IsNull ?? true) || (childValues.Max?.IsNull ?? true))
					{
						if (Sioux.IsWarning) Sioux.Warning($"key[{key}] cannot merge profile, child profile is invalid...");
						return (parentValues, false);
					}

					if (childValues.Type == ScanSettingValues.ScanSettingType.RangeFloat && parentValues.Type == ScanSettingValues.ScanSettingType.RangeInteger)
					{
						if (Sioux.IsWarning) Sioux.Warning($"key[{key}] cannot merge profile, parent is integer range and child is float range...");
						return (parentValues, false);
					}

					// Once the checks above have passed, differing range types can only mean an
					// integer child under a float parent, and that pair is merged as an integer
					// range.
					var mergeType = childValues.Type == parentValues.Type ? childValues.Type : ScanSettingValues.ScanSettingType.RangeInteger;

					if (childValues.Min < parentValues.Min || childValues.Max > parentValues.Max)
					{
						if (Sioux.IsWarning) Sioux.Warning($"key[{key}] cannot merge profile, child range is not contained in parent range...");
						return (parentValues, false);
					}

					// The child's default is converted with AsNumberOrDefault and is not checked
					// against the range here.
					return (ScanSettingValues.FromRange(childValues.Min, childValues.Max, childValues.ShouldBeDisplayed, childValues.DefaultValue.AsNumberOrDefault(), mergeType, childValues.CanBeNull, childValues.DisplayPosition), true);
				}

				default:
					// Any other child type aborts the recomposition with an exception.
					throw new InvalidOperationException($"Invalid profileType: {childValues.Type}");
			}
		}

		#endregion Internal
	}
}
