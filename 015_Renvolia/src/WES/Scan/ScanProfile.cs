/*
 * Holds one scan profile: its identity and version, per-setting values, destination id lists,
 * lists of JsonValue keyed by setting id, invalid value names and parent profile link. Copy builds
 * a new profile whose collections are new instances, so the copy's lists and dictionaries can be
 * changed without touching the source.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Renvolia.WES.Scan
{
	[DebuggerDisplay("Id={" + nameof(ScanProfile.Id) + "}, Label={" + nameof(ScanProfile.Label) + "}")]
	public sealed class ScanProfile
	{
		public string Id { get; set; }
		public string Label { get; set; }
		public int ProfileVersion { get; set; }
		public bool DisabledByDefault { get; set; }

		public Dictionary<string, ScanSettingValues> Values { get; set; } //map<settingId,ScanSettingValues>

		public List<string> SelectedDestinationIds { get; set; }

		public List<string> AvailableDestinationIds { get; set; }

		public Dictionary<string, List<JsonValue>> MustBeSupportedSettings { get; set; }

		public Dictionary<string, List<JsonValue>> MustNotBeSupportedSettings { get; set; }
		public Dictionary<string, ScanProfileDestination> ModifiedDestinations { get; set; }

		public List<string> InvalidValues { get; set; }

		public bool CanBeInherited { get; set; }
		public ProfileType ProfileType { get; set; }

		public string ParentProfileId { get; set; }

		public int ParentProfileVersion { get; set; }

		public bool IsValid { get; set; }
		/// <summary>
		/// With changeId true the Id gets "_Copy" appended, e.g. "A4" becomes "A4_Copy". Otherwise
		/// the copy keeps the same Id and replaces the source in any dictionary keyed by Id. Null
		/// collections stay null. Lists are rebuilt from the same strings. Values and
		/// ModifiedDestinations entries go through each value's own Copy, and every JsonValue goes
		/// through Copy(true), while dictionary keys are reused.
		/// </summary>
		public ScanProfile Copy(bool changeId)
		{
			var other = new ScanProfile()
			{
				Id = changeId ? this.Id + "_Copy" : this.Id,
				Label = this.Label,
				ParentProfileId = this.ParentProfileId,
				ProfileType = this.ProfileType,
				ProfileVersion = this.ProfileVersion,
				ParentProfileVersion = this.ParentProfileVersion,
				AvailableDestinationIds = this.AvailableDestinationIds != null ? new List<string>(this.AvailableDestinationIds) : null,
				CanBeInherited = this.CanBeInherited,
				DisabledByDefault = this.DisabledByDefault,
				InvalidValues = this.InvalidValues != null ? new List<string>(this.InvalidValues) : null,
				IsValid = this.IsValid,
				Values = this.Values?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Copy()),
				MustBeSupportedSettings = this.MustBeSupportedSettings?.ToDictionary(kvp => kvp.Key, kvp => new List<JsonValue>(kvp.Value.Select(v => v.Copy(true)))),
				MustNotBeSupportedSettings = this.MustNotBeSupportedSettings?.ToDictionary(kvp => kvp.Key, kvp => new List<JsonValue>(kvp.Value.Select(v => v.Copy(true)))),
				ModifiedDestinations = this.ModifiedDestinations?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Copy()),

			};

			// Assigned outside the initializer but follows the same rule: a new list when the
			// source has one, null otherwise.
			other.SelectedDestinationIds = SelectedDestinationIds != null ? new List<string>(this.SelectedDestinationIds) : null;

			return other;
		}
	}


}
