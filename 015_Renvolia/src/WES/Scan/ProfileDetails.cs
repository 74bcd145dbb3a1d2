/*
 * Plain data holders with no logic of their own. ScanViewModel gathers the profiles on offer as
 * ProfileDetails keyed by string, the selected profile id, user settings and data, system keyword
 * values, constraints and a nonce. Each ProfileDetails carries a profile's identity, parent,
 * version, destinations, allowed setting values, validity state and chosen destinations.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

namespace Renvolia.WES.Scan
{
	[DebuggerDisplay("Selected={SelectedProfileId}")]
	public sealed class ScanViewModel
	{
		public Dictionary<string, ProfileDetails> AvailableProfileDetails { get; set; }
		public string SelectedProfileId { get; set; }
		public WesScanUserSettings UserSettings { get; set; }
		public Dictionary<string, string> User { get; set; }
		public Dictionary<string, string> SystemKeywordsData { get; set; }
		public List<Constraint> Constraints { get; set; }
		
		public string Nonce { get; set; }

	}
	
	[DebuggerDisplay("Id={Id}, Label={Label}, Type={ProfileType}, Parent={ParentProfileId}")]
	public sealed class ProfileDetails
	{
		public string Id { get; set; }
		public string Label { get; set; }
		public ProfileType ProfileType { get; set; }

		public bool CanBeInherited { get; set; }

		public int ProfileVersion { get; set; }

		public string ParentProfileId { get; set; }

		public Dictionary<string, ScanProfileDestination> AvailableDestinations { get; set; }
		/// <summary>
		/// Each entry describes, as a ScanSettingValues, the closed list or numeric range that one
		/// setting accepts, with its default.
		/// </summary>
		public Dictionary<string, ScanSettingValues> AvailableSettings { get; set; }

		public bool IsValid { get; set; }
		public List<string> InvalidValues { get; set; }

		public List<string> SelectedDestinationIds { get; set; }

		public List<Constraint> Constraints { get; set; }
	}
}
