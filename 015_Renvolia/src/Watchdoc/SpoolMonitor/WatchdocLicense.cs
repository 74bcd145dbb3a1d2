using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Licensing;
using Renvolia.Networking;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor
{

	/// <summary>
	/// Wraps one verified licence. The debugger line shows its validity and key, both read through
	/// ActiveLicense.
	/// </summary>
	[DebuggerDisplay("Valid={" + nameof(ActiveLicense) + "." + nameof(IsValid) + "}, License={" + nameof(ActiveLicense) + "." + nameof(ActiveLicense.Key) + "}")]
	public class WatchdocLicense
	{

		public const long Disabled = 0L;
		public const long Infinite = -1L;

		/// <summary>List of named license counters (FIR, FIL, FIM, USR)</summary>
		private ReadOnlyDictionary<string, LicenseCounter> Counters { get; }

		/// <summary>List of named license variables (OEM, VENDOR, HWK, ...)</summary>
		private ReadOnlyDictionary<string, LicenseVariable> Variables { get; }

		/// <summary>List of named license features (Preview, experimental, ...)</summary>
		private ReadOnlyDictionary<string, LicenseFlag> Features { get; }

		private LicenseFlag DemoFlag { get; }

		private LicenseFlag ExperimentalFeatures { get; }

		/// <summary>Return the context in which the license was validated</summary>
		public WatchdocContext Context { get; }

		/// <summary>Gives access to the manager that actually handles usage clients and usage counters</summary>
		public LicenseUsageManager UsageManager { get; } = new LicenseUsageManager();

		/// <summary>Create a license object from an already verified license</summary>
		/// <param name="context">Context in which the license is used</param>
		/// <param name="license">License instance that was validated successfully</param>
		internal WatchdocLicense(WatchdocContext context, ILicense license)
		{
			// Both arguments are required. The rest of the constructor dereferences license
			// without further checks.
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(license, nameof(license));

			this.Context = context;

			// grab the good stuff

			var counters = license.GetCounters() ?? new Dictionary<string, LicenseCounter>(StringComparer.Ordinal);
			// Missing counter, variable or feature tables become empty ordinal maps, so every
			// lookup below falls back to its default instead of failing on null.
			var variables = license.GetVariables() ?? new Dictionary<string, LicenseVariable>(StringComparer.Ordinal);
			var features = license.GetFeatures() ?? new Dictionary<string, LicenseFlag>(StringComparer.Ordinal);

			string stype = license.Data.Get<string>("Family");
			// Family is parsed case-insensitively. A missing, empty or unrecognised value maps to
			// Unknown instead of throwing.
			if (string.IsNullOrEmpty(stype) || !Enum.TryParse<WatchdocFamilyCode>(stype, true, out var family))
			{
				this.FamilyCode = WatchdocFamilyCode.Unknown;
			}
			else
			{
				this.FamilyCode = family;
			}

			this.ClientName = license.Data.Get<string>("Customer");

			// Queue, remote and NetMon counts default to Disabled when absent, but USR defaults to
			// Infinite, so a licence that omits USR places no limit on users.
			this.QueueCount = counters.GetValueOrDefault("FIR", LicenseCounter.Disabled);
			this.RemoteCount = counters.GetValueOrDefault("FIL", LicenseCounter.Disabled);
			this.NetMonCount = counters.GetValueOrDefault("FIM", LicenseCounter.Disabled);
			this.UserCount = counters.GetValueOrDefault("USR", LicenseCounter.Infinite);
			
			// Check if the license is a demo
			this.DemoFlag = features.GetValueOrDefault("Demo", LicenseFlag.Denied);

			// Check if the license allows experimental features
			this.ExperimentalFeatures = features.GetValueOrDefault("Experimental", LicenseFlag.Denied);

			// ReadOnlyDictionary wraps the dictionaries rather than copying them, and the same
			// counters map is handed to the usage manager below.
			this.Counters = new ReadOnlyDictionary<string, LicenseCounter>(counters);
			this.Variables = new ReadOnlyDictionary<string, LicenseVariable>(variables);
			this.Features = new ReadOnlyDictionary<string, LicenseFlag>(features);

			// Creates one usage meter per counter category, plus the unlimited ProxyQueue
			// category.
			this.UsageManager.SetMeters(counters);
			this.ActiveLicense = license;

			// The licence counts as OEM only when the OEM variable exists and is not blank. A
			// whitespace-only value leaves IsOem false and OemCode null.
			if (this.Variables.TryGetValue("OEM", out var oem) && !string.IsNullOrWhiteSpace(oem.Value))
			{
				this.IsOem = true;
				this.OemCode = oem.Value;
			}
			else
			{
				this.IsOem = false;
				this.OemCode = null;
			}

		}

		/// <summary>
		/// Returns the read-only view, so callers cannot change the licence's features through it.
		/// </summary>
		public IEnumerable<KeyValuePair<string, LicenseFlag>> GetFeatures()
		{
			return this.Features;
		}

		public IEnumerable<KeyValuePair<string, LicenseVariable>> GetVariables()
		{
			return this.Variables;
		}

		public IEnumerable<KeyValuePair<string, LicenseCounter>> GetCounters()
		{
			return this.Counters;
		}

		/// <summary>Get the value of a license counter from this license</summary>
		/// <param name="category">License category to look for (only "FIM" documented so far)</param>
		/// <param name="missing">Counter value if missing</param>
		/// <returns>License counter value, or <paramref name="missing"/> counter</returns>
		public LicenseCounter GetCounter(string category, LicenseCounter missing = default(LicenseCounter))
		{
			// An invalid or expired licence reports the fallback for every category, even those it
			// lists.
			return this.IsUseable
				? this.Counters.GetValueOrDefault(category, missing)
				: missing;
		}

		/// <summary>Get the status of a feature on this license</summary>
		/// <param name="category">Feature category to look for ("Preview", "Expert", ...)</param>
		/// <param name="missing">Return value if missing</param>
		/// <returns>License featre status, or <paramref name="missing"/> flag</returns>
		public LicenseFlag GetFeature(string category, LicenseFlag missing = default(LicenseFlag))
		{
			// The fixed feature properties use their own defaults: Preview, Blocking, External and
			// ClientWebSite count as allowed when absent, while Demo, Experimental, Telemetry and
			// Paybox count as denied.
			return this.IsUseable
				? this.Features.GetValueOrDefault(category, missing)
				: missing;
		}

		/// <summary>Number of water queues this computer is allowed to manage</summary>
		public LicenseCounter QueueCount { get; }

		/// <summary>Number of remote queues this computer is allowed to manage</summary>
		public LicenseCounter RemoteCount { get; }

		/// <summary>Number of printers that can be monitored by NetMon</summary>
		public LicenseCounter NetMonCount { get; }

		/// <summary>Number of user accounts that can be handled by WebAdmin</summary>
		public LicenseCounter UserCount { get; }

		/// <summary>Number of Web Extensions PC that can connect to the Authenticator if IsWESEnabled=true (-1 if disabled)</summary>
		public LicenseCounter WebConsoleCount => this.GetCounter("WesPC");

		/// <summary>Number of Web Extensions Copicodes that can connect to the Authenticator if IsWESEnabled=true (-1 if disabled), or NULL if disabled</summary>
		[Obsolete("This value is replaced by individual WES counters")]
		public LicenseCounter NetPodCount => this.GetCounter("WesCopicode");

		/// <summary>Client company name</summary>
		public string ClientName { get; }

		/// <summary>Reseller company name</summary>
		public string ResellerName => this.ActiveLicense.Data.Get<string>("Reseller");

		/// <summary>License Key attributed to this customer</summary>
		public string SerialNumber => ActiveLicense.Key;

		/// <summary>Product version this license is for</summary>
		public string ProductVersion => this.ActiveLicense.ProductVersion;

		/// <summary>
		/// Set once in the constructor, which rejects null.
		/// </summary>
		public ILicense ActiveLicense { get; }

		/// <summary>Return the exact date when the license was generated</summary>
		public DateTime CreationDate => this.ActiveLicense.GenerationDate;

		/// <summary>Return the exact date after which this license will no longer be useable unless renewed</summary>
		public DateTime ExpirationDate => this.ActiveLicense.ExpirationDate;

		/// <summary>Tells if we the license is now passed its expiration date</summary>
		public bool IsExpired => this.ActiveLicense.IsExpired;

		/// <summary>Returns true if the license will expire, one day or another</summary>
		public bool WillExpire => this.ExpirationDate != DateTime.MaxValue;

		/// <summary>Tells us if the license is either expired, or will expire in less than a month</summary>
		public bool WillExpireSoon
		{
			get
			{
				// An expired licence always counts as expiring soon, whatever its date.
				if (this.IsExpired)
					return true;

				DateTime date = this.ExpirationDate;
				// MaxValue means no end date. The window uses local time: a licence ending in 31
				// days qualifies, one ending in 32 days does not.
				return date != DateTime.MaxValue && date <= DateTime.Now.AddDays(31);
			}
		}

		/// <summary>Forces the license to check itself if it's still valid.</summary>
		/// <returns>True if the license is still valid, false otherwise.</returns>
		public bool CheckIfStillValid()
		{
			return this.ActiveLicense.CheckExpiration();
		}

		/// <summary>Return the exact date after which we will no longer be able to obtain upgrades from the vendor</summary>
		/// <remarks>The license will continue to work beyond that date, but will not be able to download any newer update</remarks>
		public DateTime? UpgradeEndDate
		{
			get
			{
				var upd = this.ActiveLicense.UpgradeEndDate;
				// Both MaxValue and MinValue mean there is no upgrade end date, and both are
				// reported as null.
				if (upd == DateTime.MaxValue || upd == DateTime.MinValue) return null;
				return upd;
			}
		}

		/// <summary>Tells if the vendor will still provide free upgrades and patches for this license</summary>
		public bool IsUnderUpgrades => this.ActiveLicense.IsUnderUpgrades;

		/// <summary>
		/// True when the upgrade end date lies between 30 days ago and two months ahead. An end
		/// date 10 days ago gives true, 40 days ago gives false, and three months ahead gives
		/// false.
		/// </summary>
		public bool UpgradesExpireSoon
		{
			get
			{
				var dt = this.UpgradeEndDate;
				if (dt == null) return false;

				var now = DateTime.Now;
				if (dt <= now.AddMonths(2))
				{
					// not expired ?
					if (dt.Value.AddDays(+30) >= now)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>License Key calculated from the hardware (WorldSmart()) that this license is locked to</summary>
		public string ServerKey => ActiveLicense.SerialNumber;

		/// <summary>Tells if this license is valid, i.e. that a DSA Signature was verified</summary>
		/// <remarks>Always run checks on <see cref="IsValid"/> and <see cref="IsExpired"/> before using any license-protected feature</remarks>
		public bool IsValid => this.ActiveLicense?.IsValid ?? false;

		/// <summary>Code indiquant pourquoi la license n'est pas valide</summary>
		public LicenseStatusCode StatusCode => (this.ActiveLicense?.StatusCode) ?? LicenseStatusCode.Undefined;

		/// <summary>Return true if the license is both correct and not past its expiration date.</summary>
		/// <remarks>This (rather than <see cref="IsValid"/>) should be checked before using a protected feature</remarks>
		private bool IsUseable => this.IsValid && !this.IsExpired;

		/// <summary>Family de licence</summary>
		public WatchdocFamilyCode FamilyCode { get; }

		/// <summary>Check if the license allows the usage of "Preview" features</summary>
		public bool IsPreviewEnabled => this.IsUseable && this.Features.GetValueOrDefault("Preview", LicenseFlag.Allowed).Value;

		/// <summary>Check if the license allows multiple WatchDoc to work together.</summary>
		public bool IsClusterEnabled
		{
			get
			{
				if (!this.IsUseable)
				{
					return false;
				}

				// Clustering depends only on the family code, not on a feature flag.
				return this.FamilyCode == WatchdocFamilyCode.SE;
			}
		}

		/// <summary>Check if the license allows the usage of blocking ports and remote actions on ports</summary>
		/// <remarks>Feature "Blocking"</remarks>
		public bool IsBlockingEnabled => this.IsUseable && this.Features.GetValueOrDefault("Blocking", LicenseFlag.Allowed).Value;

		/// <summary>Check if the license allows the usage of remote proxy queues and ports</summary>
		/// <remarks>Feature "External"</remarks>
		public bool IsRemoteEnabled => this.IsUseable && this.Features.GetValueOrDefault("External", LicenseFlag.Allowed).Value;

		/// <summary>Check if the license allows the usage of the Client Site (IsWEBEnabled in C++)</summary>
		/// <remarks>Feature "ClientWebSite"</remarks>
		public bool IsClientEnabled => this.IsUseable && this.Features.GetValueOrDefault("ClientWebSite", LicenseFlag.Allowed).Value;

		/// <summary>Check if the license is a demo (demo licenses can not be upgraded or extended, and will automatically terminate after the expiration date.</summary>
		public bool IsDemoVersion => this.IsUseable && this.DemoFlag.Value;

		/// <summary>Check if the license allows the usage of experimental features</summary>
		public bool IsExperimentalFeaturesEnabled => this.IsUseable && this.ExperimentalFeatures.Value;

		/// <summary>Check if the license allows the the monitoring of telemetric data.</summary>
		public bool IsTelemetryEnabled => this.IsUseable && this.Features.GetValueOrDefault("Telemetry", LicenseFlag.Denied).Value;

		/// <summary>Check if the license allows the usage of Paybox.</summary>
		/// <remarks>Feature "Paybox"</remarks>
		public bool IsPayboxEnabled => this.IsUseable && this.Features.GetValueOrDefault("Paybox", LicenseFlag.Denied).Value;

		/// <summary>Message d'erreur de la license si l'activation a échoué</summary>
		public string ErrorMessage => this.ActiveLicense.LastError;

		/// <summary>Code d'erreur de la licence si l'activation a échouée </summary>
		public LicenseStatusCode ErrorCode => this.ActiveLicense.StatusCode;

		/// <summary>Check if the license is white-labled (OEMed/rebranded) for a Partner</summary>
		public bool IsOem { get; }

		/// <summary>Arbitrary long OEM license code that is added when printing some reports</summary>
		public string OemCode { get; }

		/// <summary>Display a string containing a human readable summary of the license</summary>
		/// <remarks>Will list the name of the customer, the validity period, and all granted license counters.</remarks>
		public string FriendlyText
		{
			get
			{
				// The prefix looks at IsValid first and only then at IsExpired.
				var sb = new StringBuilder(this.IsValid ? "License granted to "
					: this.IsExpired ? "Expired license for "
					: "Invalid license for ");

				sb.Append(ClientName);

				// MinValue and MaxValue stand for no known creation date and no expiry, and are
				// left out. Dates use the invariant yyyy-MM-dd format.
				if (this.CreationDate != DateTime.MinValue)
					sb.Append(" created the ").Append(this.CreationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
				if (this.ExpirationDate != DateTime.MaxValue)
					sb.Append(" expiring the ").Append(this.ExpirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

				// Allowances are omitted for TooEarly and Revoked licences.
				if (this.ActiveLicense.StatusCode != LicenseStatusCode.TooEarly
					&& this.ActiveLicense.StatusCode != LicenseStatusCode.Revoked)
				{

					if (this.IsOem)
					{
						sb.Append(" for ").Append(this.OemCode);
					}

					sb.Append(" allowing ");
					// The singular is kept for counts: 5 queues print as "5 FIR", unlimited as
					// "infinite FIRs", and empty as "no FIR".
					LicenseCounter fir = this.QueueCount;
					if (fir.IsInfinite)
						sb.Append("infinite FIRs");
					else if (fir.IsEmpty)
						sb.Append("no FIR");
					else
						sb.Append(fir.Value).Append(" FIR");

					sb.Append(" and ");
					LicenseCounter fil = this.RemoteCount;
					if (fil.IsInfinite)
						sb.Append("infinite FILs");
					else if (fil.IsEmpty)
						sb.Append("no FIL");
					else
						sb.Append(fil.Value).Append(" FIL");

					// FIM and USR appear only when they have a value, while FIR and FIL are always
					// printed.
					LicenseCounter fim = this.NetMonCount;
					if (fim.HasValue)
					{ // this is valid in the license
						sb.Append(" and ");
						if (fim.IsInfinite)
						{
							sb.Append("infinite FIMs");
						}
						else
						{
							sb.Append(fim.Value).Append(" FIM");
						}
					}

					// USR is always present, so do not output if already empty
					LicenseCounter usr = this.UserCount;
					if (usr.HasValue)
					{
						sb.Append(" and ");
						if (usr.IsInfinite)
						{
							sb.Append("infinite USRs");
						}
						else
						{
							sb.Append(usr.Value).Append(" USR");
						}
					}
				}

				// An invalid licence ends with its status code in brackets followed by the last
				// error. A valid one ends with the hardware-bound ServerKey.
				if (!this.IsValid)
				{
					sb.Append(": [").Append(this.ActiveLicense.StatusCode).Append("] ").Append(this.ErrorMessage);
				}
				else
				{
					sb.Append(" (key=").Append(this.ServerKey).Append(')');
				}

				return sb.ToString();
			}
		}

		/// <summary>Serialize the license to text</summary>
		public string Serialize()
		{
			return this.ActiveLicense?.Serialize();
		}

		public NetworkAdapterInfo[] ListNetworkAdaptors()
		{
			// Null outside Win32, not an empty array.
			return HardwareInfo.IsWin32 ? HardwareInfo.EnumNetworkAdapters() : null;
		}

	}

}
