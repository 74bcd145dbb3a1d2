/*
 * Sends scan profile reads, writes and deletes to UserSettingsManager, with every call scoped to
 * ScanInstanceId. Admin profiles are stored under the fixed account AdminDomain/AdminLogin, and
 * user profiles under the caller's token. Writes and deletes choose the account from ProfileType,
 * and user-type operations need a non-null token. Reading merges admin profiles with the user's
 * own profiles into one dictionary keyed by Id, and a user profile replaces an admin profile that
 * has the same Id.
 */
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Sioux = Renvolia.Diagnostics.SiouxSink;
using Renvolia.Watchdoc.SpoolMonitor;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.WES.Scan
{
	/// <summary>
	/// Class responsible for scan profile operations in DB
	/// </summary>
	public class ScanProfileStore
	{
		private static readonly Sioux Sioux = new Sioux("SCAN", nameof(ScanProfileStore));

		/// <summary>The account used for admin scan profiles</summary>
		/// <remarks>
		/// <para><b>\$GLOBAL\$ADMIN</b></para>
		/// </remarks>
		public const string AdminDomain = "$GLOBAL";

		/// <summary>Name of the account used for admin scan profiles</summary>
		public const string AdminLogin = "$ADMIN";

		public Renvolia.Watchdoc.Instances.WesInstance Instance { get; }

		/// <summary>
		/// Null when Instance is null, and passed unchanged to every UserSettings call.
		/// </summary>
		public string ScanInstanceId => Instance?.Id;

		public UserSettingsManager UserSettings { get; }

		public ScanProfileStore(UserSettingsManager userSettings, WesInstance instance)
		{
			this.Instance = instance;
			this.UserSettings = userSettings;
		}

		/// <summary>
		/// The token check runs before the switch, so a ByUser call without a token fails before
		/// the store is reached. For ByAdmin the token is ignored. Any other ProfileType value
		/// throws.
		/// </summary>
		public Task OverrideProfiles(Token token, List<ScanProfile> profiles, ProfileType profilesType, CancellationToken ct)
		{
			Contract.NotNull(profiles, nameof(profiles));

			if (profilesType == ProfileType.ByUser && token == null)
			{
				throw new InvalidOperationException("Cannot insert userProfile without a userToken");
			}

			switch (profilesType)
			{
				case ProfileType.ByAdmin:
					return this.UserSettings.OverrideScanProfiles(AdminDomain, AdminLogin, this.ScanInstanceId, profiles, ct);
				case ProfileType.ByUser:
					return this.UserSettings.OverrideScanProfiles(token, this.ScanInstanceId, profiles, ct);
				default:
					throw new InvalidOperationException($"Unknown profileType {profilesType}");
			}
		}

		/// <summary>
		/// The target account comes from the profile's own ProfileType, not from a parameter, so
		/// the same token can write either kind of profile.
		/// </summary>
		public Task AddOrUpdateProfile(Token token, ScanProfile profile, CancellationToken ct)
		{
			Contract.NotNull(profile, nameof(profile));

			if (profile.ProfileType == ProfileType.ByUser && token == null)
			{
				throw new InvalidOperationException("Cannot insert userProfile without a userToken");
			}

			switch (profile.ProfileType)
			{
				case ProfileType.ByAdmin:
					return this.UserSettings.AddOrUpdateScanProfile(AdminDomain, AdminLogin, this.ScanInstanceId, profile, ct);
				case ProfileType.ByUser:
					return this.UserSettings.AddOrUpdateScanProfile(token, this.ScanInstanceId, profile, ct);
				default:
					throw new InvalidOperationException($"Unknown profileType {profile.ProfileType}");
			}
		}

		/// <summary>
		/// With admin profiles A and B and user profiles B and C, the result holds A, the user's B
		/// and C. Every returned profile object gets IsValid set to true.
		/// </summary>
		public async Task<Dictionary<string, ScanProfile>> GetAllProfilesForUser(Token token, CancellationToken ct)
		{
			List<ScanProfile> profiles;

			//the profiles administrators created for all users
			profiles = await UserSettings.GetUserScanTemplates(AdminDomain, AdminLogin, this.ScanInstanceId, ct);
			// The local files are read only when the store holds no admin profiles. A failure
			// while loading them is only logged, and the null check that follows turns a null list
			// into an empty one.
			if (profiles == null || profiles.Count == 0)
			{
				try
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("could not find any admin scanProfiles for instance[" + this.ScanInstanceId + "], falling back on profiles from the local files...");
					}

					profiles = Renvolia.Watchdoc.Instances.WesInstance.GetRenvoliaProfiles(this.Instance.Type.ToString(), this.Instance.Context.ConfigGeneral);
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Could not retrieve default scan profiles from file, caugth " + ex.Message);
					}
				}
			}

			if (profiles == null)
			{
				profiles = new List<ScanProfile>();
			}

			List<ScanProfile> userScanProfiles = null;
			//the profiles users created for themselves
			if (token != null)
			{
				userScanProfiles = await UserSettings.GetUserScanTemplates(token, this.ScanInstanceId, ct);
			}

			// Ordinal comparison makes Ids that differ only in case separate entries.
			var result = new Dictionary<string, ScanProfile>(profiles.Count + (userScanProfiles?.Count ?? 0), StringComparer.Ordinal);

			foreach (var profile in profiles)
			{
				profile.IsValid = true;
				// If two admin profiles share an Id, the later one wins.
				result[profile.Id] = profile;
			}

			if (userScanProfiles != null)
			{
				foreach (var profile in userScanProfiles)
				{
					profile.IsValid = true;
					// Overwrites any admin entry with the same Id, which gives user profiles
					// priority.
					result[profile.Id] = profile;
				}
			}

			return result;
		}

		public Task DeleteProfile(Token token, string profileId, ProfileType profileType, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(profileId, nameof(profileId));

			// A null or empty id is rejected here, but ids inside the list given to DeleteProfiles
			// are not checked.
			return this.DeleteProfiles(token, new List<(string id, ProfileType profileType)> { (profileId, profileType) }, ct);
		}

		public async Task DeleteProfiles(Token token, List<(string id, ProfileType profileType)> toDelete, CancellationToken ct)
		{
			Contract.NotNull(toDelete, nameof(toDelete));

			// Entries with a ProfileType other than ByUser or ByAdmin fall into groups that are
			// never looked up, so they are not deleted.
			var groups = toDelete.GroupBy(p => p.profileType).ToDictionary(ig => ig.Key, ig => ig.Select(p => p.id).ToList());

			// User deletions run first, so a missing token throws before any admin profile is
			// removed. A store failure here also skips the admin deletions.
			if (groups.TryGetValue(ProfileType.ByUser, out var byUserList))
			{
				if (token == null)
				{
					throw new InvalidOperationException("cannot delete user profiles with no user token....");
				}

				// Uses token.Domain and token.Name, while the other user operations pass the token
				// itself.
				await this.UserSettings.RemoveScanTemplates(token.Domain, token.Name, this.ScanInstanceId, byUserList, ct);
			}

			if (groups.TryGetValue(ProfileType.ByAdmin, out var byAdminList))
			{
				await this.UserSettings.RemoveScanTemplates(AdminDomain, AdminLogin, this.ScanInstanceId, byAdminList, ct);
			}
		}

	}
}
